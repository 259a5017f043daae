/*
 * Holds the per-monitor controls and hit-testing of the wizard canvas: snap switches beside each
 * monitor's lock pill, a suggestion banner, close markers on free zones, grid dividers and window
 * edges. Every entry point returns early or returns null when _isStrip is set. The hit-tests
 * return nullable tuples that name the Drawn monitor and what sits under the point. MoveDivider
 * takes a DividerAt result and sends the new grid back through _form.DividerMoved. BannerOf only
 * lays out rectangles, and DrawBanner paints from a Banner built by it.
 */
using System.Drawing;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

internal sealed partial class ScreenWizardForm : Form, ILiveWizard
{
    private sealed partial class WizardCanvas : Control
    {
        /// <summary>
        /// Makes one ToggleSwitch per screen the first time that screen is seen and keeps it in
        /// _snaps keyed by screen, then repositions and syncs every visible switch on each call.
        /// _placing stays set for the whole pass so that setting Checked from the model does not
        /// send SetSnap back to the form, and the finally clears it even if a step throws.
        /// </summary>
        private void PlaceSnaps(List<Drawn> screens)
        {
            if (_isStrip) return;
            _placing = true;
            try
            {
                // Hide switches of screens that are no longer there (monitor unplugged mid-dialog).
                foreach (var (s, sw) in _snaps.Where(kv => screens.All(d => d.Screen != kv.Key)).ToList()) sw.Visible = false;
                foreach (var d in screens)
                {
                    if (!_snaps.TryGetValue(d.Screen, out var sw))
                    {
                        // The handler below captures this screen and this switch, so each switch
                        // always reports for its own screen.
                        var screen = d.Screen;
                        sw = new ToggleSwitch
                        {
                            Text = "Snap " + _form.ScreenName(screen),
                            AccessibleName = "Snap " + _form.ScreenName(screen),
                            Size = new Size(this.LogicalToDeviceUnits(36), this.LogicalToDeviceUnits(20)),
                            Anchor = AnchorStyles.None
                        };
                        sw.CheckedChanged += (_, _) =>
                        {
                            // BeginInvoke posts SetSnap to run after the switch's CheckedChanged
                            // has returned, instead of inside it.
                            if (!_placing) _form.BeginInvoke(() => _form.SetSnap(screen, sw.Checked));
                        };
                        Controls.Add(sw);
                        _snaps[screen] = sw;
                    }
                    sw.Visible = true;
                    var rect = LockRect(d);
                    // Sits on the monitor, just to the left of the lock pill.
                    var loc = new Point((int)(rect.Left - this.LogicalToDeviceUnits(14) - sw.Width), (int)(rect.Top + (rect.Height - sw.Height) / 2));
                    // Each property is written only when it differs, so repeated calls with
                    // nothing changed cause no moves, check events or tooltip resets.
                    if (sw.Location != loc) sw.Location = loc;
                    if (sw.Checked != d.Screen.Snap) sw.Checked = d.Screen.Snap;
                    // Enabled should be the inverse of Locked, and equality between them is
                    // exactly the mismatched case.
                    if (sw.Enabled == d.Screen.Locked) sw.Enabled = !d.Screen.Locked;
                    var tip = d.Screen.Locked ? L.T("Locked: stays as saved") : L.T("Snap: windows sit in their spots, and windows you drag onto this screen drop into one (hold Ctrl to place one freely). Off: windows stay where you put them.");
                    if (_tip.GetToolTip(sw) != tip) _tip.SetToolTip(sw, tip);
                }
            }
            finally { _placing = false; }
        }

        /// <summary>
        /// Returns null in strip mode, when there is no suggestion, or when the monitor is drawn
        /// shorter than 80 logical units. The box height is three text lines plus a button row plus
        /// three pads, capped at the monitor height minus two pads. Example with Font.Height 15 at
        /// 100%: pad 6, rowH 23, h = min(height - 12, 45 + 23 + 18 = 86).
        /// </summary>
        private Banner? BannerOf(Drawn d)
        {
            if (_isStrip) return null;
            var suggestion = _form.SuggestionFor(d.Screen);
            if (suggestion == null || d.Rect.Height < this.LogicalToDeviceUnits(80)) return null;
            var pad = this.LogicalToDeviceUnits(6);
            var rowH = Font.Height + this.LogicalToDeviceUnits(8);
            var h = Math.Min(d.Rect.Height - pad * 2, Font.Height * 3 + rowH + pad * 3);
            var box = new RectangleF(d.Rect.X + pad, d.Rect.Y + pad, d.Rect.Width - pad * 2, h);
            var previewH = Math.Min(box.Height - pad * 2, this.LogicalToDeviceUnits(48));
            // The preview keeps the work area's aspect ratio, so a 48-high preview of a 1920×1040
            // area is about 88.6 wide. Math.Max guards a zero height. With no grid, both the
            // preview and the Change button get width 0.
            var previewW = suggestion.Grid != null ? previewH * d.Screen.Monitor.WorkArea.Width / Math.Max(1, d.Screen.Monitor.WorkArea.Height) : 0;
            var preview = new RectangleF(box.Right - pad - previewW, box.Y + pad, previewW, previewH);
            var textWidth = box.Width - pad * 3 - previewW;
            var text = new RectangleF(box.X + pad, box.Y + pad, textWidth, h - rowH - pad * 3);
            var keepW = TextRenderer.MeasureText(L.T("Keep as is"), Font).Width + this.LogicalToDeviceUnits(16);
            var changeW = suggestion.Grid != null ? TextRenderer.MeasureText(L.T("Change Layout"), Font).Width + this.LogicalToDeviceUnits(16) : 0;
            var rowY = box.Bottom - pad - rowH;
            var change = new RectangleF(box.X + pad, rowY, changeW, rowH);
            // Keep follows Change with a pad gap, and starts at the box's left pad when Change has
            // width 0.
            var keep = new RectangleF(change.Right + (changeW > 0 ? pad : 0), rowY, keepW, rowH);
            return new Banner(d, box, text, preview, change, keep);
        }

        private void DrawBanner(Graphics g, Banner b)
        {
            // The null-forgiving operator relies on BannerOf, which builds a banner only when
            // SuggestionFor is non-null.
            var suggestion = _form.SuggestionFor(b.Screen.Screen)!;
            Theme.Fill(g, b.Box, this.LogicalToDeviceUnits(6), Color.FromArgb(255, 243, 214));
            using (var pen = new Pen(Theme.Accent, 1.5f)) using (var path = Theme.Rounded(b.Box, this.LogicalToDeviceUnits(6))) g.DrawPath(pen, path);
            var (w, hh) = suggestion.Need;
            var fit = L.T("{0} needs at least {1} × {2}. It doesn't fit this spot.", _form.DisplayName(suggestion.Window), w, hh);
            var suggested = suggestion.Grid != null
                ? (suggestion.Shape != null ? " " + L.T("Suggested: {0}.", ScreenWizard.DisplayName(suggestion.Shape)) : " " + L.T("Suggested: make its spot bigger."))
                : " " + L.T("No shape fits every window here: move one to another screen.");
            TextRenderer.DrawText(g, fit + suggested, Font, Rectangle.Round(b.Text), Theme.DarkText, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            // Skipped when there is no grid or the preview is 4 px wide or less.
            if (suggestion.Grid is { } grid && b.Preview.Width > 4)
            {
                Theme.Fill(g, b.Preview, 3, Theme.Background);
                var wa = new Rect(0, 0, b.Screen.Screen.Monitor.WorkArea.Width, b.Screen.Screen.Monitor.WorkArea.Height);
                // One scale from the width serves both axes because the preview keeps the work
                // area's ratio. Example: 88.6 / 1920 ≈ 0.046. Each zone is then inset by 1 px per
                // side.
                var scale = b.Preview.Width / Math.Max(1, wa.Width);
                foreach (var z in grid.Zones)
                {
                    var zr = ScreenWizard.ZoneRect(wa, grid, z);
                    Theme.Fill(g, new RectangleF(b.Preview.X + zr.Left * scale + 1, b.Preview.Y + zr.Top * scale + 1, zr.Width * scale - 2, zr.Height * scale - 2), 2, Theme.Highlight);
                }
            }
            // Hover colours come from the cursor position at paint time, so they change only when
            // the canvas repaints.
            var mouse = PointToClient(Cursor.Position);
            if (b.Change.Width > 0)
            {
                Theme.Fill(g, b.Change, this.LogicalToDeviceUnits(4), b.Change.Contains(mouse) ? Theme.Accent : Theme.Highlight);
                TextRenderer.DrawText(g, L.T("Change Layout"), Font, Rectangle.Round(b.Change), b.Change.Contains(mouse) ? Color.White : Theme.DarkText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
            Theme.Fill(g, b.Keep, this.LogicalToDeviceUnits(4), b.Keep.Contains(mouse) ? Theme.PanelHover : Theme.Background);
            TextRenderer.DrawText(g, L.T("Keep as is"), Font, Rectangle.Round(b.Keep), Theme.DarkText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// Returns the close marker of a free zone under p. Only snapping, unlocked screens with
        /// more than one zone count, and only zones that no placed, non-waiting window holds. The
        /// marker comes from the zone area shrunk by 3 px per side, and the first hit in Screens()
        /// order wins.
        /// </summary>
        private (Drawn D, int Z, RectangleF X)? SpotXAt(Point p)
        {
            if (_isStrip) return null;
            foreach (var d in Screens().Where(d => d.Screen is { Snap: true, Locked: false, Grid.Zones.Count: > 1 }))
            {
                var taken = Plan.On(d.Screen.Monitor.DeviceName).Where(w => w.Zone is { } && !w.Waiting).Select(w => w.Zone!.Value).ToHashSet();
                foreach (var (z, area, _) in Zones(d).Where(z => !taken.Contains(z.Item1)))
                {
                    var x = CloseRect(RectangleF.Inflate(area, -3, -3));
                    if (x.Contains(p)) return (d, z, x);
                }
            }
            return null;
        }

        /// <summary>
        /// Column lines are tested before row lines, so near a crossing the column line wins. A
        /// line counts only where a zone that starts or ends at edge i also spans p's other
        /// coordinate, so a line that ends at a spanning zone can't be grabbed across that zone.
        /// </summary>
        private (Drawn D, Divider Line)? DividerAt(Point p)
        {
            if (_isStrip) return null;
            var margin = this.LogicalToDeviceUnits(5);
            foreach (var d in Screens())
            {
                if (d.Screen.Snap && !d.Screen.Locked && d.Screen.Grid is { } grid && d.Rect.Contains(p))
                {
                    var wa = d.Screen.Monitor.WorkArea;
                    var zones = Zones(d);
                    for (var i = 1; i < grid.Cols; i++)
                    {
                        // The line's x is the monitor's drawn left, plus the work-area offset
                        // inside the monitor bounds, plus ColumnEdge(i) of the work width, all
                        // scaled. Example: Rect.X 100, offset 0, edge 0.5, width 1920, scale 0.1
                        // give 100 + 96 = 196.
                        var x = d.Rect.X + (wa.Left - d.Screen.Monitor.Bounds.Left + grid.ColumnEdge(i) * wa.Width) * d.Scale;
                        if (Math.Abs(p.X - x) <= margin && grid.Zones.Select((z, i) => (z, i)).Any(t => (t.z.Col == i || t.z.Col + t.z.ColSpan == i) && zones[t.i].Item2.Top <= p.Y && p.Y <= zones[t.i].Item2.Bottom))
                            return (d, new Divider(true, i));
                    }
                    for (var i = 1; i < grid.Rows; i++)
                    {
                        var y = d.Rect.Y + (wa.Top - d.Screen.Monitor.Bounds.Top + grid.RowEdge(i) * wa.Height) * d.Scale;
                        if (Math.Abs(p.Y - y) <= margin && grid.Zones.Select((z, i) => (z, i)).Any(t => (t.z.Row == i || t.z.Row + t.z.RowSpan == i) && zones[t.i].Item2.Left <= p.X && p.X <= zones[t.i].Item2.Right))
                            return (d, new Divider(false, i));
                    }
                }
            }
            return null;
        }

        private void DrawHandles(Graphics g, Drawn d)
        {
            // Draws a pill-shaped grip on each inner column line at the monitor's vertical middle,
            // and on each inner row line at its horizontal middle, using the same edge formula as
            // DividerAt.
            if (_isStrip || d.Screen is not { Snap: true, Locked: false, Grid: { } grid }) return;
            // Only while the pointer is over the monitor.
            if (!d.Rect.Contains(PointToClient(Cursor.Position))) return;
            var wa = d.Screen.Monitor.WorkArea;
            var span = this.LogicalToDeviceUnits(26);
            var thick = this.LogicalToDeviceUnits(6);
            using var color = new SolidBrush(Color.FromArgb(220, ScreenWizardForm.Selected));
            for (var i = 1; i < grid.Cols; i++)
            {
                var x = d.Rect.X + (wa.Left - d.Screen.Monitor.Bounds.Left + grid.ColumnEdge(i) * wa.Width) * d.Scale;
                using var h = Theme.Rounded(new RectangleF((float)x - thick / 2f, d.Rect.Y + d.Rect.Height / 2 - span / 2f, thick, span), thick / 2f);
                g.FillPath(color, h);
            }
            for (var i = 1; i < grid.Rows; i++)
            {
                var y = d.Rect.Y + (wa.Top - d.Screen.Monitor.Bounds.Top + grid.RowEdge(i) * wa.Height) * d.Scale;
                using var v = Theme.Rounded(new RectangleF(d.Rect.X + d.Rect.Width / 2 - span / 2f, (float)y - thick / 2f, span, thick), thick / 2f);
                g.FillPath(color, v);
            }
        }

        private void MoveDivider((Drawn D, Divider Line) at, Point p, bool final)
        {
            // Inverts the edge formula to turn the pointer into a fraction of the work area along
            // the divider's axis. With the numbers from DividerAt, p.X = 196 gives (196 - 100 - 0)
            // / 192 = 0.5. LiveZones.MoveDivider then applies the zone minimums without pushing
            // neighbouring lines.
            var (d, divider) = at;
            if (d.Screen.Grid is not { } grid) return;
            var wa = d.Screen.Monitor.WorkArea;
            var pos = divider.Vertical
                ? (float)(p.X - d.Rect.X - (wa.Left - d.Screen.Monitor.Bounds.Left) * d.Scale) / (wa.Width * d.Scale)
                : (float)(p.Y - d.Rect.Y - (wa.Top - d.Screen.Monitor.Bounds.Top) * d.Scale) / (wa.Height * d.Scale);
            var next = LiveZones.MoveDivider(grid, divider, pos, MinimumsOf(d, grid, divider.Vertical), push: false);
            // Say when the shape stops the line (so letting go leaves it put).
            var stopped = Math.Abs((divider.Vertical ? next.ColumnEdge(divider.Index) : next.RowEdge(divider.Index)) - pos) > 0.004
                ? StoppedBy(d, next)
                : null;
            _form.DividerMoved(d.Screen, next, final);
            if (final && stopped is { } reason) _form.Status(reason, true);
        }

        /// <summary>What each zone of this grid needs to fit its windows, as fractions of the screen.</summary>
        private IReadOnlyList<double> MinimumsOf(Drawn d, ScreenGrid grid, bool vertical)
        {
            // Zones held by placed, non-waiting windows. For each zone, the callback returns the
            // minimum size of that zone's window on this monitor, or null when no window is in it.
            var covered = Plan.On(d.Screen.Monitor.DeviceName).Where(w => w.Zone is { } && !w.Waiting).Select(w => w.Zone!.Value).ToHashSet();
            return LiveZones.Minimums(grid, d.Screen.Monitor.WorkArea, vertical, z =>
            {
                var w = ScreenWizard.InZone(Plan, d.Screen, z);
                return w == null ? null : ScreenWizard.MinimumOn(Plan, w, d.Screen.Monitor);
            }, covered.Contains);
        }

        /// <summary>
        /// Skips locked screens, and tests each monitor's rectangle grown by 8 px, so a grab can
        /// start just outside the drawn monitor. Points on a tile's close marker never grab.
        /// </summary>
        private (Drawn D, WizardWindow W, Edges Edges, bool InZone, RectangleF Area)? GrabAt(Point p)
        {
            if (_isStrip) return null;
            foreach (var d in Screens())
            {
                if (d.Screen.Locked || !RectangleF.Inflate(d.Rect, 8, 8).Contains(p)) continue;
                var margin = this.LogicalToDeviceUnits(8);
                var tiles = Tiles(d);
                // First, an edge of a window; a window in a zone keeps the edges on the screen's border fixed.
                for (var i = tiles.Count - 1; i >= 0; i--)
                {
                    var (w, area, inZone) = tiles[i];
                    if (w.Minimized || !_form.CanMove(w) || !RectangleF.Inflate(area, margin, margin).Contains(p) || CloseRect(area).Contains(p)) continue;
                    var edges = Edges.None;
                    // When a tile is narrower or shorter than two margins, left wins over right
                    // and top over bottom. Near a corner, both flags are set.
                    if (Math.Abs(p.X - area.Left) <= margin) edges |= Edges.Left; else if (Math.Abs(p.X - area.Right) <= margin) edges |= Edges.Right;
                    if (Math.Abs(p.Y - area.Top) <= margin) edges |= Edges.Top; else if (Math.Abs(p.Y - area.Bottom) <= margin) edges |= Edges.Bottom;
                    // Edges of a zone that sit on the grid's outer border are cleared, because
                    // that is the screen border. A zone index past the grid's zone count keeps all
                    // of its edges.
                    if (inZone && d.Screen.Grid is { } grid && w.Zone is { } zone && zone < grid.Zones.Count)
                    {
                        var z = grid.Zones[zone];
                        if (z.Col == 0) edges &= ~Edges.Left;
                        if (z.Col + z.ColSpan == grid.Cols) edges &= ~Edges.Right;
                        if (z.Row == 0) edges &= ~Edges.Top;
                        if (z.Row + z.RowSpan == grid.Rows) edges &= ~Edges.Bottom;
                    }
                    if (edges != Edges.None) return (d, w, edges, inZone, area);
                }
                // Then the topmost whole window under the pointer moves, unless it can't.
                for (var i = tiles.Count - 1; i >= 0; i--)
                {
                    var (w, area, inZone) = tiles[i];
                    if (!area.Contains(p)) continue;
                    // The first tile containing p decides. If it can't move, or p is on its close
                    // marker, the result is null rather than a tile underneath.
                    if (w.Minimized || !_form.CanMove(w) || CloseRect(area).Contains(p)) return null;
                    return (d, w, Edges.Move, inZone, area);
                }
            }
            return null;
        }
    }
}
