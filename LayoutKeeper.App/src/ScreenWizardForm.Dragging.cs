using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using LayoutKeeper.Core;
using Sides = LayoutKeeper.Core.FreeEdit.Sides;

namespace LayoutKeeper.App;

internal sealed partial class ScreenWizardForm : Form, ILiveWizard
{
	private sealed partial class WizardCanvas : Control
	{
		/// <summary>
		/// The cursor for a grab at the given edges.
		/// </summary>
		private static Cursor CursorFor(Edges e) => e is (Edges.Left | Edges.Top) or (Edges.Right | Edges.Bottom)
			? Cursors.SizeNWSE
			: e is (Edges.Top | Edges.Right) or (Edges.Left | Edges.Bottom) ? Cursors.SizeNESW
			: e is Edges.Left or Edges.Right ? Cursors.SizeWE
			: e is Edges.Top or Edges.Bottom ? Cursors.SizeNS
			: e == Edges.Move ? Cursors.SizeAll
			: Cursors.Default;

		private void StartGrab((Drawn Screen, WizardWindow Window, Edges Edges, bool Zone, RectangleF Rect) at, Point p)
		{
			(Drawn screen, WizardWindow window, Edges mode, bool zone, RectangleF rect) = at;
			var start = zone && window.Zone is { } z
				? ScreenWizard.ZoneVisible(screen.Screen, z)
				: ScreenWizard.VisibleOf(window, screen.Screen.Monitor);
			_grab = new Grab
			{
				Window = window,
				Screen = screen,
				Edges = mode,
				Down = p,
				Start = start,
				Grid = zone ? screen.Screen.Grid : null
			};
			Capture = true;
		}

		/// <summary>
		/// Drag to move or resize the window. The screen is only changed
		/// when the drag counts, so a click does not move anything.
		/// </summary>
		private void MoveGrab(Grab g, Point p, bool final)
		{
			if (!g.Started)
			{
				Size min = SystemInformation.DragSize;
				// Below the system drag size a press is still a click, so nothing is moved or
				// remembered until the pointer leaves that box.
				if (!final && Math.Abs(p.X - g.Down.X) < min.Width && Math.Abs(p.Y - g.Down.Y) < min.Height)
					return;
				// A release before the drag ever started was a click: it changes nothing and
				// leaves no undo step.
				if (final)
					return;
				g.Started = true;
				_form.HoverOver(null, this, System.Drawing.Rectangle.Empty);
			}
			Drawn d = g.Screen;
			WizardWindow w = g.Window;
			bool isZone = g.Grid != null;

			// A spot move only changes anything when it is dropped, and the drop remembers on its
			// own, so remembering here would leave an empty undo step.
			if (!g.Remembered && !(g.Edges == Edges.Move && isZone))
			{
				_form.Remember();
				g.Remembered = true;
			}

			if (g.Edges == Edges.Move)
			{
				Point screen = PointToScreen(p);
				WizardScreen? strip = ClientRectangle.Contains(p) ? null : _form.StripAt(screen, !final);
				if (final)
				{
					_form.ClearStripHot();
					_dropAt = null;
					// Dropped somewhere on another screen: move there.
					if (strip != null && strip != d.Screen)
					{
						WizardScreen target = strip;
						// The step remembered for this drag is forgotten, since the drop onto
						// another screen runs as its own edit.
						if (g.Remembered)
							_form.ForgetLast();
						// Posted rather than called, so the drop runs after this mouse handler and
						// the capture have finished.
						_form.BeginInvoke(() => _form.DropOnStrip(w, target));
						return;
					}
					if (isZone)
					{
						// On the draw area it lands in a spot.
						DropPoint? into = DropPointAt(p, w);
						if (into != null && (into.Screen != d.Screen || into.Zone != w.Zone))
						{
							_form.BeginInvoke(() => _form.DropAt(w, into));
							return;
						}
						// Nothing changes, so nothing is undone.
						_form.Status(L.T("{0} is already in this spot. Drop it on another spot or window to move it, or drag its edges to resize it.", _form.DisplayName(w)), false);
						Invalidate();
						return;
					}
					_form.FreeDone(w, moved: true);
				}
				else
				{
					if (isZone)
					{
						// On the draw area, highlight the spot it would
						// drop in. Otherwise just follow the window.
						_dropAt = strip == null ? DropPointAt(p, w) : null;
						Invalidate();
					}
					else if (strip == null)
						Free(g, p, Sides.Left | Sides.Top | Sides.Right | Sides.Bottom);
				}
				return;
			}
			if (isZone)
			{
				ResizeSpot(g, p, final);
				return;
			}
			// A free window's edges follow the pointer by where they were
			// pressed, and touching windows are padded out of the way.
			Free(g, p, (g.Edges.HasFlag(Edges.Left) ? Sides.Left : 0)
				| (g.Edges.HasFlag(Edges.Right) ? Sides.Right : 0)
				| (g.Edges.HasFlag(Edges.Top) ? Sides.Top : 0)
				| (g.Edges.HasFlag(Edges.Bottom) ? Sides.Bottom : 0));
			if (final)
			{
				_form.FreeDone(w, moved: false);
				if (g.Note is { } note)
					_form.Status(note, true);
			}
		}

		/// <summary>
		/// Move or size a free window, padding out any window it touches.
		/// A move drags the whole thing without resizing it.
		/// </summary>
		private void Free(Grab g, Point p, Sides sides)
		{
			Drawn d = g.Screen;
			MonitorSnapshot m = d.Screen.Monitor;
			// Pointer travel in canvas pixels divided by the preview scale gives screen pixels: at
			// scale 0.1, a 30 px drag is 300 px.
			int dx = (int)Math.Round((p.X - g.Down.X) / d.Scale);
			int dy = (int)Math.Round((p.Y - g.Down.Y) / d.Scale);
			// Holding Alt snaps with no padding. Otherwise 8
			// logical units are scaled up to screen pixels, with the scale floored at 0.05 to keep
			// the division bounded.
			int pad = (System.Windows.Forms.Control.ModifierKeys & Keys.Alt) != 0
				? 0 : (int)Math.Round(this.LogicalToDeviceUnits(8) / Math.Max(0.05f, d.Scale));
			(int minW, int minH) = ScreenWizard.MinimumOn(Plan, g.Window, m) ?? (0, 0);

			// The other windows on this screen, and which of them the
			// dragged edges touch, are worked out once per drag.
			if (g.Others == null)
			{
				g.Others = Plan.On(m.DeviceName)
					.Where(o => o != g.Window && !o.Waiting && !o.Minimized)
					.ToList();
				g.OtherStarts = g.Others.Select(o => ScreenWizard.VisibleOf(o, m)).ToList();
				// A plain move never pushes neighbours. Only an edge drag with neighbour resizing
				// switched on finds the windows touching the dragged sides.
				g.Touch = sides != (Sides.Left | Sides.Top | Sides.Right | Sides.Bottom) && _form.ResizeNeighbours
					? FreeEdit.Touching(g.Start, sides, g.OtherStarts) : [];
			}
			g.Note = null;
			Rect r;
			bool clamped;
			if (g.Touch is { Count: > 0 } t)
			{
				List<(int MinW, int MinH)> others = g.Others
					.Select(o => ScreenWizard.MinimumOn(Plan, o, m) ?? (0, 0)).ToList();
				r = FreeEdit.ApplyWithNeighbours(g.Start, sides, dx, dy, m.WorkArea, (minW, minH), g.OtherStarts, others, t, pad,
					out clamped, out Rect[] rects, out int? stopped);
				// Only the neighbours that actually changed are written back, which leaves the
				// plan untouched for ones still at their start.
				foreach ((int i, _) in t)
					if (rects[i] != ScreenWizard.VisibleOf(g.Others[i], m))
						WizardEdits.DropFree(Plan, g.Others[i], d.Screen, rects[i]);
				if (stopped is { } s)
				{
					Sides blocked = t.First(x => x.Index == s).Sides;
					bool width = blocked is Sides.Left or Sides.Right;
					// The note shows at least 120 px, which matches the floor the neighbour is
					// held to when it has no larger minimum.
					int at = width ? Math.Max(FreeEdit.Floor, others[s].MinW) : Math.Max(FreeEdit.Floor, others[s].MinH);
					g.Note = width
						? L.T("{0} can't get narrower than {1} px", _form.DisplayName(g.Others[s]), at)
						: L.T("{0} can't get shorter than {1} px", _form.DisplayName(g.Others[s]), at);
				}
			}
			else
				r = FreeEdit.Apply(g.Start, sides, dx, dy, m.WorkArea, (minW, minH), g.OtherStarts, pad,
					out clamped);
			g.Clamped = clamped;
			WizardEdits.DropFree(Plan, g.Window, d.Screen, r);
			_form.FreeLive();
		}

		/// <summary>
		/// Move a spot's divider. The mouse is only followed to the edge
		/// it is pointing at, so the two spots on either side never
		/// overlap; they are stopped when one reaches its minimum size.
		/// </summary>
		private void ResizeSpot(Grab g, Point p, bool final)
		{
			Drawn d = g.Screen;
			ScreenGrid? grid = g.Grid;
			// A window with no spot, or a spot index past the grid after an edit, has nothing to
			// resize.
			if (grid == null || g.Window.Zone is not { } at || at >= grid.Zones.Count)
				return;

			Rect workArea = d.Screen.Monitor.WorkArea;
			(int x, int y) = ToScreen(d, p);
			Zone zone = grid.Zones[at];
			ScreenGrid edited = grid;
			bool clamped = false;

			if (g.Edges.HasFlag(Edges.Left) || g.Edges.HasFlag(Edges.Right))
			{
				// A left edge is the divider before the spot's first column, and a right edge is
				// the one after its last spanned column. Rows below follow the same rule.
				int col = g.Edges.HasFlag(Edges.Left) ? zone.Col : zone.Col + zone.ColSpan;
				// The pointer as a fraction of the work area, with the width kept at least 1 so an
				// empty area cannot divide by zero.
				double fraction = (double)(x - workArea.Left) / Math.Max(1, workArea.Width);
				edited = LiveZones.MoveDivider(edited, new Divider(true, col), GridBuilder.SnapFraction(fraction), MinimumsOf(d, edited, true));
				// If the divider ends more than 0.4% away from the pointer, snapping or a minimum
				// held it, and the drag counts as stopped.
				clamped |= Math.Abs(edited.ColumnEdge(col) - fraction) > .004;
			}
			if (g.Edges.HasFlag(Edges.Top) || g.Edges.HasFlag(Edges.Bottom))
			{
				int row = g.Edges.HasFlag(Edges.Top) ? zone.Row : zone.Row + zone.RowSpan;
				double fraction = (double)(y - workArea.Top) / Math.Max(1, workArea.Height);
				// The row move starts from the grid the column move already gave, so a corner drag
				// moves both dividers in one edit.
				edited = LiveZones.MoveDivider(edited, new Divider(false, row), GridBuilder.SnapFraction(fraction), MinimumsOf(d, edited, false));
				clamped |= Math.Abs(edited.RowEdge(row) - fraction) > .004;
			}
			g.Clamped = clamped;
			g.Note = clamped ? StoppedBy(d, edited, g.Window) : null;
			_form.DividerMoved(d.Screen, edited, final);
			if (final && g.Note is { } note)
				_form.Status(note, true);
		}

		/// <summary>
		/// What stopped a divider short, by name: the first window on the
		/// screen that is at its minimum width or height.
		/// </summary>
		private string? StoppedBy(Drawn d, ScreenGrid grid, WizardWindow? dragged = null)
		{
			int gap = ScreenWizard.ScaledGap(d.Screen.Gap, d.Screen.Monitor);
			foreach (WizardWindow other in Plan.On(d.Screen.Monitor.DeviceName)
				.Where(w => w.Zone is { } z && z < grid.Zones.Count && !w.Waiting))
			{
				if (ScreenWizard.MinimumOn(Plan, other, d.Screen.Monitor) is not (var minW, var minH))
					continue;
				Rect r = ScreenWizard.ZoneRect(d.Screen.Monitor.WorkArea, grid, grid.Zones[other.Zone!.Value], gap);
				// The 3 px slack allows for rounding when fractions are turned into pixels, so a
				// spot stopped at its minimum still counts as there.
				if (minW > 0 && r.Width <= minW + 3)
					return L.T("{0} can't get narrower than {1} px", _form.DisplayName(other), minW);
				if (minH > 0 && r.Height <= minH + 3)
					return L.T("{0} can't get shorter than {1} px", _form.DisplayName(other), minH);
			}
			return null;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			g.Clear(Theme.Background);
			g.SmoothingMode = SmoothingMode.AntiAlias;
			List<Drawn> screens = Screens();
			PlaceSnaps(screens);

			// A hidden text summarising each screen's geometry and counts. It is set only when it
			// changes, to avoid needless text updates on every paint.
			string measures = "geometry " + string.Join(";", screens.Select(d =>
			{
				(int moving, int waiting, int open, int home) = _form.Counts(d.Screen);
				return $"{_form.IndexOf(d.Screen) + 1}:{(int)d.Rect.X},{(int)d.Rect.Y},{(int)d.Rect.Width},{(int)d.Rect.Height},{moving},{waiting},{open},{home},{Tiles(d).Count}";
			}));
			if (_marker.Text != measures)
				_marker.Text = measures;

			using Font bold = new(Font, FontStyle.Bold);
			foreach (Drawn d in screens)
			{
				if (_isStrip)
					PaintSmall(g, d, bold);
				else
					PaintBig(g, d, bold);
			}
		}

		/// <summary>One screen as a small, non-interactive preview.</summary>
		private void PaintSmall(Graphics g, Drawn d, Font bold)
		{
			WizardScreen screen = d.Screen;
			bool selected = screen == _form.SelectedScreen;
			Theme.Fill(g, d.Rect, this.LogicalToDeviceUnits(4), Theme.Panel);

			if (Wallpaper.Value is { } wallpaper)
			{
				// The wallpaper, scaled to fill and clipped to the screen.
				GraphicsState save = g.Save();
				using (GraphicsPath clip = Theme.Rounded(d.Rect, this.LogicalToDeviceUnits(4)))
					g.SetClip(clip);
				// Max of the two ratios covers the whole screen. For a 100×60 screen and a
				// 1920×1080 picture, fit is max(0.052, 0.056) = 0.056, and the overflow is centred
				// and clipped.
				float fit = Math.Max(
					d.Rect.Width / wallpaper.Width,
					d.Rect.Height / wallpaper.Height);
				SizeF size = new(wallpaper.Width * fit, wallpaper.Height * fit);
				g.InterpolationMode = InterpolationMode.HighQualityBilinear;
				g.DrawImage(wallpaper,
					new RectangleF(d.Rect.X + (d.Rect.Width - size.Width) / 2f,
						d.Rect.Y + (d.Rect.Height - size.Height) / 2f, size.Width, size.Height));
				// Restoring the saved state drops the rounded clip before the tiles are drawn.
				g.Restore(save);
			}

			// Each window as a tile: its picture when there is one,
			// otherwise its own colour and icon.
			foreach ((WizardWindow w, RectangleF t, bool _) in Tiles(d))
			{
				// Tiles under 4 px are skipped, as nothing readable fits in them.
				if (t.Width < 4 || t.Height < 4)
					continue;
				if (w.Minimized)
				{
					// Dashed, so a minimised window isn't mistaken for one
					// that will open.
					using Pen away = new(Theme.PreviewWindow, 1f) { DashStyle = DashStyle.Dash };
					g.DrawRectangle(away, t.X, t.Y, t.Width, t.Height);
					continue;
				}
				// The colour comes from the app key hashed without regard to case, so a window of
				// the same app gets the same tint here. Math.Abs keeps the index from going
				// negative.
				Color tint = Theme.TileColors[Math.Abs(StringComparer.OrdinalIgnoreCase
					.GetHashCode(AppLauncher.AppKey(w.Window))) % Theme.TileColors.Length];
				// The window's own picture, when there is one.
				if (_form.PictureFor(w) is { } real)
				{
					g.InterpolationMode = InterpolationMode.HighQualityBilinear;
					g.DrawImage(real, t);
					using (Pen edge = new(Color.FromArgb(160, Theme.DarkText), 1f))
						g.DrawRectangle(edge, t.X, t.Y, t.Width, t.Height);
					continue;
				}
				Theme.Fill(g, t, 2, Blend(tint, Theme.Background, 0.45f));
				using (Pen border = new(tint, 1f))
					g.DrawRectangle(border, t.X, t.Y, t.Width, t.Height);
				// The icon is at most 20 logical units and leaves 2 px on each side inside the
				// tile. Under 8 px it is left out.
				int fit = (int)Math.Min(this.LogicalToDeviceUnits(20), Math.Min(t.Width, t.Height) - 4);
				if (fit >= 8 && MonitorPreview.Icon(w.Window, fit) is { } icon)
					g.DrawImage(icon, t.X + (t.Width - fit) / 2f, t.Y + (t.Height - fit) / 2f, fit, fit);
			}

			if (screen.Locked)
				using (SolidBrush lockfog = new(Color.FromArgb(70, Theme.SoftText)))
					g.FillRectangle(lockfog, d.Rect);
			if (_hot == screen)
			{
				// Where a dragged window would go.
				Theme.Fill(g, d.Rect, this.LogicalToDeviceUnits(4), Color.FromArgb(150, Theme.Highlight));
				TextRenderer.DrawText(g, L.T("Drop to move here"), bold,
					Rectangle.Round(d.Rect), Theme.DarkText,
					TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
			}
			if (selected)
			{
				using Pen pen = new(Selected, this.LogicalToDeviceUnits(2));
				using GraphicsPath path = Theme.Rounded(RectangleF.Inflate(d.Rect, 2, 2), this.LogicalToDeviceUnits(5));
				g.DrawPath(pen, path);
			}

			// The lock.
			RectangleF lockRect = LockRect(d);
			Theme.Fill(g, lockRect, this.LogicalToDeviceUnits(4),
				screen.Locked ? Theme.Highlight : Color.FromArgb(200, Theme.Background));
			using (Font state = SideNav.IconFont(8f))
				TextRenderer.DrawText(g, SideNav.Icon(screen.Locked ? LockGlyph : UnlockGlyph), state,
					Rectangle.Round(lockRect), screen.Locked ? Theme.DarkText : Theme.SoftText,
					TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);

			// Below the screen: its number and name, then its counts.
			string place = ScreenWizardForm.ScreenLabel(screen);
			string title = $"{_form.IndexOf(screen) + 1} · {(place.Length > 0 ? place : _form.ScreenName(screen))}";
			int rowHeight = Font.Height + 1;
			Color ink = selected ? Selected : Theme.SoftText;
			TextFormatFlags single = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
			// The labels are 10 px wider than the screen on each side, so short screens still show
			// some of their name before the ellipsis.
			TextRenderer.DrawText(g, title, selected ? bold : Font, new Rectangle((int)d.Rect.Left - 10, (int)d.Rect.Bottom + 2, (int)d.Rect.Width + 20, rowHeight), ink, single);
			TextRenderer.DrawText(g, _form.CountText(screen), Font, new Rectangle((int)d.Rect.Left - 10, (int)d.Rect.Bottom + 2 + rowHeight, (int)d.Rect.Width + 20, rowHeight), ink, single);
		}
	}
}
