/*
 * Paints one screen drawn large inside the wizard canvas, plus the window tiles on it. PaintBig
 * lays down the layers in order, and each later layer covers the earlier ones: header and lock
 * box, screen panel, zone outlines, tiles from DrawTile, the drop mark, spot X marks, handles, the
 * live size badge from DrawGrabSize, the banner, and last the locked overlay. Hover, drag and drop
 * state come from the shared _grab, _dropAt and the cursor position, which are read again on every
 * paint. Blend and Faded are small colour and image helpers used by DrawTile.
 */
using System.Drawing.Drawing2D;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>The screen wizard.</summary>
sealed partial class ScreenWizardForm : Form, ILiveWizard
{
    /// <summary>Draws the screens and the windows on them.</summary>
    sealed partial class WizardCanvas : Control
    {
        /// <summary>One screen drawn large, with its header, spots and windows.</summary>
        void PaintBig(Graphics g, Drawn d, Font bold)
        {
            var screen = d.Screen;
            var b = screen.Monitor.Bounds;
            var model = ScreenLabel(screen);
            // The model part and its separator are added only when ScreenLabel gives a non-empty
            // string. With an empty model and bounds of 1920 by 1080, the label is the screen name
            // followed directly by " · 1920 × 1080".
            var label = _form.ScreenName(screen) + (model.Length > 0 ? " · " + model : "") + $" · {b.Width} × {b.Height}";         
            // The header's two text rows sit in the HeaderHeight band just above the screen
            // rectangle.
            var rowY = d.Rect.Top - HeaderHeight;
            // Header text has to stop before the Snap switch. When _snaps has no switch for this
            // screen, the left edge of the lock box is the limit instead.
            var left = _snaps.TryGetValue(screen, out var sw) ? sw.Left : (int)LockRect(d).Left;
            var snapText = L.T("Snap");
            var snapSize = TextRenderer.MeasureText(snapText, Font);
            // Leaves room for the "Snap" label plus a 12-unit gap to the left of that limit.
            var rightEdge = left - snapSize.Width - this.LogicalToDeviceUnits(12);
            // Clamped to zero so a narrow screen gives an empty text box instead of a negative
            // width. For example, with the limit at 400, a label 40 wide, a 12-unit gap at 96 dpi
            // and the screen's left at 100, the width is 248.
            var headMaxW = Math.Max(0, rightEdge - (int)d.Rect.Left);

            // The header font is bold and 15% larger than the control font; it is created for each
            // paint and disposed right after the draw.
            using (var headFont = new Font(Font.FontFamily, Font.Size * 1.15f, FontStyle.Bold))
                TextRenderer.DrawText(g, label, headFont, new Rectangle((int)d.Rect.Left, (int)rowY, headMaxW, this.LogicalToDeviceUnits(26)),
                    Theme.DarkText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            // Locked is checked before Snap, so a locked screen shows the locked text whatever its
            // Snap setting.
            var status = screen.Locked ? L.T("Locked: this screen stays as saved")
                : screen.Snap ? L.T("Snap on: windows sit in spots. Drag a window onto another, or drag its edges to resize the spots.")
                : L.T("Snap off: windows go anywhere. Drag to move, drag edges to resize; hold Alt to stop lining up.");
            // The second row sits 26 units below the first. ShapeName gets the grid only when Snap
            // is on, and null otherwise.
            TextRenderer.DrawText(g, status + " · " + ShapeName(screen.Snap ? screen.Grid : null), Font,
                new Rectangle((int)d.Rect.Left, (int)rowY + this.LogicalToDeviceUnits(26), headMaxW, this.LogicalToDeviceUnits(22)),
                Theme.SoftText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            // The "Snap" label is vertically centred on the switch, 2 units to its left, and
            // greyed while the switch is disabled.
            if (sw is not null)
                TextRenderer.DrawText(g, snapText, Font, new Point(sw.Left - snapSize.Width - this.LogicalToDeviceUnits(2), sw.Top + (sw.Height - snapSize.Height) / 2),
                    sw.Enabled ? Theme.DarkText : Theme.SoftText, TextFormatFlags.NoPrefix);
            var box = LockRect(d);
            Theme.Fill(g, box, this.LogicalToDeviceUnits(5), screen.Locked ? Theme.Highlight : Theme.Panel);
            TextRenderer.DrawText(g, SideNav.Icon(screen.Locked ? LockGlyph : UnlockGlyph), _icon, Rectangle.Round(box),
                screen.Locked ? Theme.DarkText : Theme.SoftText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            // The panel is filled after the header and before the zones, so the zone outlines and
            // tiles draw on top of it.
            Theme.Fill(g, d.Rect, this.LogicalToDeviceUnits(6), Theme.Panel);

            var rows = Zones(d);
            // The cursor is read once here for this method's hover states; DrawTile reads it again
            // for its own buttons.
            var mouse = PointToClient(Cursor.Position);
            // With Snap off, each zone only gets a faint dashed outline inset by 2 pixels, with no
            // label and no drop fill.
            if (!screen.Snap)
            {
                using (var dash = new Pen(Color.FromArgb(90, Theme.PreviewWindow), 1.0f) { DashStyle = DashStyle.Dash })
                    foreach (var (_, q, _) in rows)
                        g.DrawRectangle(dash, q.X + 2, q.Y + 2, q.Width - 4, q.Height - 4);
            }
            else
            {
                // Zone indices held by windows on this monitor that have a zone and are not
                // Waiting. Only the cells outside this set get the empty-zone frame.
                var taken = Plan.On(screen.Monitor.DeviceName).Where(w => w.Zone.HasValue && !w.Waiting).Select(w => w.Zone!.Value).ToHashSet();
                foreach (var (i, q, zone) in rows.Where(z => !taken.Contains(z.Index)))
                {
                    var cell = RectangleF.Inflate(q, -3, -3);
                    // The empty cell that a pending drop aims at gets a translucent highlight
                    // under its frame.
                    if (_dropAt is { } d2 && ReferenceEquals(d2.Screen, screen) && d2.Zone == i)
                        Theme.Fill(g, cell, this.LogicalToDeviceUnits(5), Color.FromArgb(90, Theme.Highlight));
                    // The frame turns to the accent colour while _form.Armed is set. A new pen is
                    // made for each cell and disposed at the end of that pass of the loop.
                    using var dash = new Pen(_form.Armed is not null ? Theme.Accent : Theme.PreviewWindow, 1.5f) { DashStyle = DashStyle.Dash };
                    g.DrawRectangle(dash, cell.X, cell.Y, cell.Width, cell.Height);
                    // The label counts from one, so index 0 reads "Empty zone 1".
                    TextRenderer.DrawText(g, L.T("Empty zone {0}", i + 1), Font, Rectangle.Round(cell), Theme.SoftText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                }
            }

            // Tiles are drawn after the zone frames, so a window covers the frame of the spot it
            // sits in.
            foreach (var (w, r, ok) in Tiles(d))
                DrawTile(g, d, w, r, ok);

            // After the windows, so the mark shows over them instead of behind a window.
            // An empty spot fills whole; a spot that holds another window fills only on the side the drop will take.
            if (_dropAt is { Zone: int aim } && ReferenceEquals(_dropAt.Screen, screen))
            {
                // FirstOrDefault on the tuple gives a default with zero width when no row has that
                // index, and the width check below then skips the mark.
                var cell = rows.FirstOrDefault(z => z.Index == aim);
                if (cell.Rect.Width > 0f)
                {
                    var target = cell.Rect;                    
                    using var brush = new SolidBrush(Color.FromArgb(120, Theme.Highlight));
                    var take = target;
                    // The mark is halved only when a different window already sits in the aimed
                    // zone; an empty zone, or the dragged window's own zone, fills whole. For
                    // example, a target at X 50 and 200 wide with side Right fills from X 150 with
                    // width 100.
                    if (ScreenWizard.InZone(Plan, screen, aim) is { } onIt && !ReferenceEquals(onIt, _grab?.Window))
                        take = _dropAt.Side switch
                        {
                            DropSide.Left => new RectangleF(target.X, target.Y, target.Width / 2, target.Height),
                            DropSide.Right => new RectangleF(target.X + target.Width / 2, target.Y, target.Width / 2, target.Height),
                            DropSide.Top => new RectangleF(target.X, target.Y, target.Width, target.Height / 2),
                            DropSide.Bottom => new RectangleF(target.X, target.Y + target.Height / 2, target.Width, target.Height / 2),
                            _ => target
                        };
                    g.FillRectangle(brush, take);
                }
            }

            // A spot's X under the mouse shows red.
            // Otherwise, with more than one spot, an empty spot under the mouse offers its X, so the spot can be taken out.
            if (_grab is null && SpotXAt(mouse) is { } hit && ReferenceEquals(hit.D.Screen, screen))
            {
                Theme.Fill(g, hit.X, this.LogicalToDeviceUnits(4), Color.FromArgb(232, 17, 35));
                TextRenderer.DrawText(g, SideNav.Icon(CloseGlyph), _icon, Rectangle.Round(hit.X),
                    Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
            else if (_grab is null && screen.Snap && !screen.Locked && (screen.Grid?.Zones.Count ?? 0) > 1)
            {
                // Like taken above, this set holds the occupied zones, so only an unoccupied cell
                // under the cursor gets its X.
                var free = Plan.On(screen.Monitor.DeviceName).Where(w => w.Zone.HasValue && !w.Waiting).Select(w => w.Zone!.Value).ToHashSet();
                foreach (var (_, q, _) in rows.Where(z => !free.Contains(z.Index) && z.Rect.Contains(mouse)))
                {
                    var cell = q;
                    var x = CloseRect(RectangleF.Inflate(cell, -3, -3));
                    Theme.Fill(g, x, this.LogicalToDeviceUnits(4), Color.FromArgb(210, Theme.Background));
                    TextRenderer.DrawText(g, SideNav.Icon(CloseGlyph), _icon, Rectangle.Round(x),
                        Theme.DarkText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                }
            }

            // Handles go over the tiles and marks so they stay reachable.
            DrawHandles(g, d);
            // "New size" and the clamp warning are live, so they only show while that window is actually being moved.
            if (_grab is { Started: true } grabbed && ReferenceEquals(grabbed.Screen.Screen, screen))
                DrawGrabSize(g, d, grabbed, bold);
            // The banner is hidden during any grab.
            if (BannerOf(d) is { } banner && _grab is null)
                DrawBanner(g, banner);

            // The locked overlay comes last, so it dims everything already drawn on the screen,
            // tiles and handles included.
            if (screen.Locked)
                using (var dim = new SolidBrush(Color.FromArgb(110, Theme.SoftText)))
                {
                    g.FillRectangle(dim, d.Rect);
                    var word = L.T("Locked: this screen stays as saved");
                    var ws = TextRenderer.MeasureText(word, bold);
                    // The box is centred horizontally with 14 pixels of padding on each side. Its
                    // height is the text height plus 12, and its bottom edge lies 2 pixels above
                    // the screen's vertical centre.
                    var wordRect = new RectangleF(d.Rect.X + (d.Rect.Width - ws.Width) / 2 - 14, d.Rect.Y + d.Rect.Height / 2 - ws.Height - 14,
                        ws.Width + 28, ws.Height + 12);
                    Theme.Fill(g, wordRect, this.LogicalToDeviceUnits(6), Theme.Background);
                    TextRenderer.DrawText(g, word, bold, Rectangle.Round(wordRect),
                        Theme.DarkText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    // The Unlock button turns to the accent colour with white text while the
                    // cursor is over it.
                    var unlock = UnlockRect(d);
                    Theme.Fill(g, unlock, this.LogicalToDeviceUnits(5), unlock.Contains(mouse) ? Theme.Accent : Theme.Highlight);
                    TextRenderer.DrawText(g, L.T("Unlock"), Font, Rectangle.Round(unlock),
                        unlock.Contains(mouse) ? Color.White : Theme.DarkText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                }
        }

        /// <summary>
        /// Shows the pixel size of the area being dragged, or a clamp note, as a badge centred on
        /// that area.
        /// </summary>
        void DrawGrabSize(Graphics g, Drawn d, Grab grab, Font bold)
        {
            // Moving a window within a grid shows no badge.
            if (grab.Edges == Edges.Move && grab.Grid is not null)
                return;
            var w = grab.Window;
            // A zoned window on a snap screen shows its zone's visible area; otherwise the
            // window's visible part of the monitor is shown.
            var show = w.Zone is { } z && d.Screen.Snap ? ScreenWizard.ZoneVisible(d.Screen, z) : ScreenWizard.VisibleOf(w, d.Screen.Monitor);
            var cell = ToCanvas(d, show);
            var text = $"{show.Width} × {show.Height}";
            // When clamped, the grab's Note is shown first, then the minimum size text if there is
            // one; in any other case the plain size stays.
            if (grab.Clamped && grab.Note is { } note)
                text = note;
            else if (grab.Clamped && ScreenWizard.MinimumOn(Plan, w, d.Screen.Monitor) is { } min)
                text = _form.MinimumText(min);
            var size = TextRenderer.MeasureText(text, bold);
            // The badge is centred on the area, with 10 pixels of padding at the sides and 5 at
            // the top and bottom.
            var badge = new RectangleF(cell.X + (cell.Width - size.Width) / 2 - 10, cell.Y + (cell.Height - size.Height) / 2 - 5,
                size.Width + 20, size.Height + 10);
            // A red fill marks a clamped size.
            Theme.Fill(g, badge, this.LogicalToDeviceUnits(6), grab.Clamped ? Color.FromArgb(232, 17, 35) : Theme.DarkText);
            TextRenderer.DrawText(g, text, bold, Rectangle.Round(badge), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        /// <summary>A miniature in the app's colour, with the window's picture where there is one and the app's icon otherwise.</summary>
        void DrawTile(Graphics g, Drawn d, WizardWindow w, RectangleF r, bool inSpot)
        {
            // A tile smaller than 6 pixels in either direction is skipped entirely.
            if (r.Width < 6 || r.Height < 6)
                return;
            var radius = this.LogicalToDeviceUnits(5);
            if (w.Minimized)
            {
                // Kept in place, so it gets its own frame instead of an empty patch; the app's icon stands in for its picture, which does not exist while it is gone.
                using (var dash = new Pen(Theme.PreviewWindow, 1.5f) { DashStyle = DashStyle.Dash })
                    g.DrawRectangle(dash, r.X, r.Y, r.Width, r.Height);
                // A 20-unit faded icon sits 8 units below the top of the frame.
                var icon = this.LogicalToDeviceUnits(20);
                if (MonitorPreview.Icon(w.Window, icon) is { } glyph)
                    using (var faded = Faded(glyph))
                        g.DrawImage(faded, r.X + (r.Width - icon) / 2, r.Y + this.LogicalToDeviceUnits(8), icon, icon);
                var mark = _form.DisplayName(w) + "\n" + (inSpot ? L.T("Minimized, keeps this spot") : L.T("Minimized"));
                // The text band runs from the UndoSteps offset below the top down to the restore
                // bar, and its height is clamped at zero.
                var band = new RectangleF(r.X, r.Y + this.LogicalToDeviceUnits(UndoSteps), r.Width, Math.Max(0, RestoreRect(r).Top - r.Y - this.LogicalToDeviceUnits(UndoSteps)));
                TextRenderer.DrawText(g, mark, Font, Rectangle.Round(band), Theme.SoftText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                // Restore gets its own bar where there is room for it.
                var restore = RestoreRect(r);
                // The restore bar is drawn only when its top lies below that same offset.
                if (restore.Top > r.Top + this.LogicalToDeviceUnits(UndoSteps))
                {
                    Theme.Fill(g, restore, this.LogicalToDeviceUnits(4), restore.Contains(PointToClient(Cursor.Position)) ? Theme.Highlight : Theme.Background);
                    TextRenderer.DrawText(g, L.T("Restore"), Font, Rectangle.Round(restore), Theme.DarkText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                }
                // Minimized tiles stop here: no coloured face, picture, badges or close button.
                return;
            }
            // The colour comes from a case-insensitive hash of the app key, so windows whose keys
            // differ only in case share a colour.
            var fill = Theme.TileColors[Math.Abs(StringComparer.OrdinalIgnoreCase.GetHashCode(AppLauncher.AppKey(w.Window))) % Theme.TileColors.Length];
            // Moving means a started grab of this window; holding narrows that to a move rather
            // than an edge resize.
            var moving = _grab is { Started: true } g0 && ReferenceEquals(g0.Window, w);
            var holding = moving && _grab!.Edges == Edges.Move;
            // The face fades while a window in a spot is being moved.
            Theme.Fill(g, r, radius, Color.FromArgb(holding && inSpot ? 200 : 255, Blend(fill, Theme.Background, 0.55f)));
            // While the tile moves, its border is thicker and drawn in the Selected colour.
            using (var pen = new Pen(moving ? Selected : fill, moving ? 2.5f : 1.5f))
            using (var path = Theme.Rounded(r, radius))
                g.DrawPath(pen, path);
            // Each line goes only where it fits: the name needs 1.6 lines of height, the size 2.6.
            var line = Font.Height + this.LogicalToDeviceUnits(4);
            // For example, with a Font.Height of 15 at 96 dpi the line is 19. The name then needs
            // a height above 30.4 and a width above 46, and the size needs above 49.4 and 70.
            var showName = r.Height > line * 1.6 && r.Width > this.LogicalToDeviceUnits(46);
            var showSize = r.Height > line * 2.6 && r.Width > this.LogicalToDeviceUnits(70);
            var picture = _form.PictureFor(w);
            var pad = this.LogicalToDeviceUnits(3);
            // This is the height taken by the text rows. The size row overlaps the name row by 4
            // units, so it adds 4 less than a full line.
            var offered = (showName ? line : 0) + (showSize ? line - this.LogicalToDeviceUnits(4) : 0);
            var box = new RectangleF(r.X + pad, r.Y + pad + offered, r.Width - pad * 2, r.Height - pad * 2 - offered);
            // Given the room, the window's real picture goes in; the icon stands in where there is none or there is no room.
            if (picture is not null && box.Width > 8 && box.Height > 8)
            {
                // One scale for both sides keeps the picture's shape. For example, a 400 by 300
                // picture in a 200 by 100 box scales by one third to about 133 by 100 and is
                // centred with about 33 pixels on each side.
                var scale = Math.Min(box.Width / picture.Width, box.Height / picture.Height);
                var sized = new SizeF(picture.Width * scale, picture.Height * scale);              
                // The interpolation mode stays set on g for the rest of the paint.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(picture, new RectangleF(box.X + (box.Width - sized.Width) / 2, box.Y + (box.Height - sized.Height) / 2, sized.Width, sized.Height));
            }
            else
            {
                // The icon is at most 28 units and 4 less than the box's shorter side. Below 10
                // units no icon is drawn.
                var icon = (int)Math.Min(this.LogicalToDeviceUnits(28), Math.Min(box.Width, box.Height) - this.LogicalToDeviceUnits(4));
                if (icon >= this.LogicalToDeviceUnits(10) && MonitorPreview.Icon(w.Window, icon) is { } glyph)
                    g.DrawImage(glyph, box.X + (box.Width - icon) / 2, box.Y + (box.Height - icon) / 2, icon, icon);
            }
            if (showName)
            {
                // The first row stops 22 units short of the right edge, where the close button
                // sits.
                var firstLine = new RectangleF(r.X + pad, r.Y + pad, r.Width - pad * 2 - this.LogicalToDeviceUnits(22), line);
                var iconSize = Math.Min(this.LogicalToDeviceUnits(16), line - 2);
                var x = firstLine.X + 2;
                if (MonitorPreview.Icon(w.Window, iconSize) is { } appIcon)
                {
                    g.DrawImage(appIcon, x, firstLine.Y + (firstLine.Height - iconSize) / 2, iconSize, iconSize);
                    x += iconSize + this.LogicalToDeviceUnits(4);
                }
                // "Starting..." takes priority over the admin mark.
                var mark = (_form.IsStarting(w) ? " · " + L.T("Starting...") : !_form.CanMove(w) ? " · " + L.T("admin") : "");
                TextRenderer.DrawText(g, _form.DisplayName(w) + mark, Font, Rectangle.Round(new RectangleF(x, firstLine.Y, firstLine.Right - x, firstLine.Height)), Theme.DarkText,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);                
                if (showSize)
                {
                    // The size comes from the zone's area only when the tile is drawn in a spot
                    // and the window has a zone.
                    var show = inSpot && w.Zone is { } z ? ScreenWizard.ZoneVisible(d.Screen, z) : ScreenWizard.VisibleOf(w, d.Screen.Monitor);
                    TextRenderer.DrawText(g, $"{show.Width} × {show.Height}", Font,
                        Rectangle.Round(new RectangleF(firstLine.X + 2, firstLine.Bottom - this.LogicalToDeviceUnits(4), firstLine.Width, line)), Theme.SoftText,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                }
            }
            // The need badge sits at the bottom left, only on tiles taller than 2.5 lines, and its
            // width is capped to the tile.
            if (_form.NeedsText(w) is { } need && r.Height > line * 2.5)
            {
                var size = TextRenderer.MeasureText(need, Font);
                var badge = new RectangleF(r.X + pad, r.Bottom - pad - size.Height - this.LogicalToDeviceUnits(4), Math.Min(size.Width + this.LogicalToDeviceUnits(10), r.Width - pad * 2), size.Height + this.LogicalToDeviceUnits(4));
                Theme.Fill(g, badge, this.LogicalToDeviceUnits(4), Theme.Highlight);
                TextRenderer.DrawText(g, need, Font, Rectangle.Round(badge), Theme.DarkText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            }
            // A window that is not open gets a faded cover, its own mark and an Open button, while it is still drawn where it is planned.
            if (_form.IsNotOpen(w) && r.Height > this.LogicalToDeviceUnits(56) && r.Width > this.LogicalToDeviceUnits(60))
            {
                using (var cover = new SolidBrush(Color.FromArgb(150, Theme.Background)))
                    g.FillRectangle(cover, r);
                var mark = L.T("Not open");
                var ms = TextRenderer.MeasureText(mark, Font);
                // The "Not open" text sits 4 units above the Open button, centred across the tile.
                TextRenderer.DrawText(g, mark, Font, new Point((int)(r.X + (r.Width - ms.Width) / 2), (int)(OpenRect(r).Top - ms.Height - this.LogicalToDeviceUnits(4))), Theme.SoftText, TextFormatFlags.NoPrefix);
                var open = OpenRect(r);
                var hot = open.Contains(PointToClient(Cursor.Position));
                Theme.Fill(g, open, this.LogicalToDeviceUnits(4), hot ? Theme.Accent : Theme.Highlight);
                TextRenderer.DrawText(g, L.T("Open"), Font, Rectangle.Round(open), hot ? Color.White : Theme.DarkText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
            // A close button in the corner.
            if (r.Width > this.LogicalToDeviceUnits(40) && r.Height > this.LogicalToDeviceUnits(28))
            {
                var x = CloseRect(r);
                var hot = x.Contains(PointToClient(Cursor.Position));
                Theme.Fill(g, x, this.LogicalToDeviceUnits(4), hot ? Color.FromArgb(232, 17, 35) : Color.FromArgb(210, Theme.Background));
                TextRenderer.DrawText(g, SideNav.Icon(CloseGlyph), _icon, Rectangle.Round(x),
                    hot ? Color.White : Theme.DarkText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }

        /// <summary>
        /// Mixes the two colours channel by channel, and the cast truncates. For example, with t
        /// 0.55, red 200 towards 0 gives 90. Alpha is dropped, so the result is opaque.
        /// </summary>
        static Color Blend(Color a, Color b, float t) => Color.FromArgb(
            (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));

        /// <summary>
        /// Returns a new copy of the icon with its alpha scaled to 0.45, leaving the other channels
        /// unchanged. The caller owns the returned bitmap; DrawTile disposes it after drawing.
        /// </summary>
        static Bitmap Faded(Bitmap icon)
        {
            var shade = new Bitmap(icon.Width, icon.Height);
            using var g = Graphics.FromImage(shade);
            using var attributes = new System.Drawing.Imaging.ImageAttributes();
            attributes.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = 0.45f });
            g.DrawImage(icon, new Rectangle(0, 0, icon.Width, icon.Height), 0, 0, icon.Width, icon.Height, GraphicsUnit.Pixel, attributes);
            return shade;
        }
    }
}
