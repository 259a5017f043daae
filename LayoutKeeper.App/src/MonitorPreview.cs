using System.ComponentModel;
using System.Drawing.Drawing2D;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// Draws a layout's monitors scaled into the control, each with its screenshot crop or window
/// outlines, and raises hover popups and lock clicks on top of that picture.
/// </summary>
internal sealed class MonitorPreview : Control
{
	private Layout _layout;
	private Bitmap _picture;
	/// <summary>
	/// Shared by every preview and never cleared. Keyed by app id (or process path) and pixel size,
	/// so one program drawn at two sizes holds two bitmaps. A null entry is cached too, so a
	/// program with no icon is not asked again.
	/// </summary>
	private static readonly Dictionary<(string, int), Bitmap> Icons = [];

	private readonly System.Windows.Forms.Timer _showTimer = new() { Interval = 500 };
	private readonly System.Windows.Forms.Timer _hideTimer = new() { Interval = 300 };
	private ScreenContentsPopup? _popup;
	private MonitorSnapshot? _pending;
	private string? _contentsMonitor;

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string? ContentsHeading { get; set; }
	/// <summary>Offer a lock control on each monitor in the picture.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public bool ShowScreenLocks { get; set; }
	public event Action<MonitorSnapshot>? ScreenLockClicked;

	private string? _lockTipMonitor;
	private string? _hoverMonitor;
	private MonitorSnapshot? _lockPressed;
	private readonly ToolTip _lockTip = new() { ShowAlways = true };

	/// <summary>The control drawn on a monitor.</summary>
	private RectangleF LockRect(RectangleF monitor)
	{
		// Capped at half the monitor's shorter side, so on a tiny monitor the lock shrinks instead
		// of covering it. DrawLock skips it once it falls under 10 logical units.
		int size = Math.Min(this.LogicalToDeviceUnits(20), (int)Math.Min(monitor.Width, monitor.Height) / 2);
		int inset = this.LogicalToDeviceUnits(3);
		return new RectangleF(monitor.Right - size - inset, monitor.Top + inset, size, size);
	}

	private MonitorSnapshot? LockAt(Point point)
	{
		if (!ShowScreenLocks) return null;
		int pad = this.LogicalToDeviceUnits(10);
		// Must use the same padding and inset as OnPaint, or clicks would land beside the lock
		// that is drawn.
		return LayoutPreview.Compute(_layout, Width - pad * 2, Height - pad * 2)
			.FirstOrDefault(m => LockRect(ToRect(m.Rect, pad, this.LogicalToDeviceUnits(2))).Contains(point))?.Monitor;
	}

	private void DrawLock(Graphics g, MonitorSnapshot monitor, RectangleF rect)
	{
		if (!ShowScreenLocks) return;
		bool locked = ScreenWizard.IsLocked(_layout, monitor.DeviceName);
		// A control that lingers over the whole picture, on monitors that cannot lock, is a lot of
		// chrome for a thing nobody is doing. Unlocked monitors show it only while hovered.
		if (!locked && _hoverMonitor != monitor.DeviceName) return;
		RectangleF control = LockRect(rect);
		// Too small to hold a readable glyph, so it is left out rather than squeezed.
		if (control.Width < this.LogicalToDeviceUnits(10)) return;
		Theme.Fill(g, control, this.LogicalToDeviceUnits(4), locked ? Theme.Highlight : Color.FromArgb(220, Theme.Background));
		using var icon = SideNav.IconFont(8.5f);
		TextRenderer.DrawText(g, SideNav.Icon(locked ? ScreenWizardForm.LockGlyph : ScreenWizardForm.UnlockGlyph),
			icon, Rectangle.Round(control), locked ? Theme.DarkText : Theme.SoftText,
			TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
	}

	/// <summary>Tracks which monitor the mouse is over, for the lock controls, and the lock's tooltip.</summary>
	private void TrackLocks(Point point)
	{
		if (!ShowScreenLocks) return;
		string? hover = MonitorAt(point)?.DeviceName;
		if (hover != _hoverMonitor)
		{
			_hoverMonitor = hover;
			Invalidate();
		}

		// The tip says what the lock does, for whichever monitor the pointer is on.
		MonitorSnapshot? monitor = LockAt(point);
		// Setting the tooltip again for the same monitor would restart it on every mouse move.
		if (monitor?.DeviceName == _lockTipMonitor) return;
		_lockTipMonitor = monitor?.DeviceName;
		_lockTip.SetToolTip(this, monitor is null ? null
			: ScreenWizard.IsLocked(_layout, monitor.DeviceName)
				? L.T("Locked: this screen's windows stay as saved when the layout updates. Click to unlock.")
				: L.T("Lock this screen: its windows stay as saved when the layout updates."));
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		// Remembered on press so that OnClick only acts when press and release fall on the same
		// monitor's lock.
		_lockPressed = e.Button == MouseButtons.Left ? LockAt(e.Location) : null;
		base.OnMouseDown(e);
	}

	public Button Reload { get; } = new IconButton(0xE72C);
	public IconButton Wizard { get; } = new(ScreenWizardForm.WizardGlyph) { Visible = false };
	public IconButton Pin { get; } = new(ScreenWizardForm.LockGlyph) { Toggle = true, OffGlyph = ScreenWizardForm.UnlockGlyph };

	public MonitorPreview(Layout layout, Bitmap picture)
	{
		_layout = layout;
		_picture = picture;
		Cursor = Cursors.Hand;

		Reload.AccessibleName = Reload.Text = "Take a new screenshot of " + layout.Name;
		Controls.Add(Reload);
		Pin.AccessibleName = Pin.Text = "Keep " + layout.Name + " as saved";
		Pin.On = layout.Protected;
		Controls.Add(Pin);
		Wizard.AccessibleName = Wizard.Text = "Screen Wizard for " + layout.Name;
		Controls.Add(Wizard);

		_showTimer.Tick += (_, _) => OnShowTimer();
		_hideTimer.Tick += (_, _) => OnHideTimer();

		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
			| ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
	}

	/// <summary>The buttons sit over the picture, bottom-right, where they do not hide the monitors.</summary>
	protected override void OnLayout(LayoutEventArgs levent)
	{
		base.OnLayout(levent);
		int inset = this.LogicalToDeviceUnits(6);
		int size = this.LogicalToDeviceUnits(26);
		int step = size + this.LogicalToDeviceUnits(4);
		int top = Height - size - inset;
		// Stacked upward from the bottom-right corner in this order. A hidden button keeps its
		// bounds but frees its slot for the next one.
		foreach (Control button in new Control[] { Reload, Pin, Wizard })
		{
			button.Bounds = new Rectangle(Width - size - inset, top, size, size);
			if (button.Visible) top -= step;
		}
	}

	/// <summary>The Screen Wizard's picture is created with it hidden and shown later, so its buttons
	/// are placed when it appears rather than when it is made.</summary>
	protected override void OnVisibleChanged(EventArgs e)
	{
		base.OnVisibleChanged(e);
		PerformLayout();
	}

	public void ShowLayout(Layout layout, Bitmap picture)
	{
		// The preview owns the bitmap it is given and disposes the old one here and in Dispose, so
		// callers must not reuse a bitmap after handing it over.
		_picture?.Dispose();
		_layout = layout;
		_picture = picture;
		// The open popup lists the previous layout's windows, so it is closed.
		HideContents();
		Invalidate();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			_picture?.Dispose();
			_showTimer.Dispose();
			_hideTimer.Dispose();
			_popup?.Dispose();
			_lockTip.Dispose();
		}

		base.Dispose(disposing);
	}

	/// <summary>The open windows, as the window that called this captured them: matching and actions
	/// must use the same snapshot as the rows below.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public Func<Layout, IReadOnlyList<OpenWindow>>? OpenNow { get; set; }

	private void OnShowTimer()
	{
		_showTimer.Stop();
		// The pointer may have left the control before the delay ran out. In that case nothing is
		// shown.
		if (_pending is { } monitor && ClientRectangle.Contains(PointToClient(Cursor.Position)))
			ShowContents(monitor);
	}

	private void OnHideTimer()
	{
		// Kept open while the pointer is on the popup, or still on the same monitor in the
		// picture. Otherwise the hide timer closes it.
		if (_popup is { HasMouse: true }) return;
		if (ClientRectangle.Contains(PointToClient(Cursor.Position))
			&& MonitorAt(PointToClient(Cursor.Position))?.DeviceName == _contentsMonitor)
			return;
		HideContents();
	}

	private void ShowContents(MonitorSnapshot monitor)
	{
		Form? owner = FindForm();
		if (owner is null) { HideContents(); return; }
		var rows = ContentsOf(monitor);
		// A monitor with no saved windows shows no popup.
		if (rows is null) { HideContents(); return; }
		_contentsMonitor = monitor.DeviceName;
		_popup ??= CreatePopup();
		var reading = LayoutPreview.ReadingOrder(_layout.Monitors).ToList();
		// Numbered by reading order, 1-based. IndexOf returns -1 when the monitor is not in the
		// list, which would give "Screen 0".
		string heading = ContentsHeading ?? L.T("Screen {0}", reading.IndexOf(monitor) + 1);
		_popup.ShowContents(owner, Font, heading, rows, Cursor.Position);
		// Closed by the hover timer only: moving the mouse onto the popup must not dismiss it.
		_hideTimer.Start();
	}

	private ScreenContentsPopup CreatePopup()
	{
		var popup = new ScreenContentsPopup(Font);
		// Leaving the popup starts the hide check again. OnHideTimer then decides whether the
		// pointer came back to the same monitor.
		popup.MouseLeave += (_, _) => _hideTimer.Start();
		return popup;
	}

	private void HideContents()
	{
		_showTimer.Stop();
		_hideTimer.Stop();
		_contentsMonitor = null;
		_popup?.HideContents();
	}

	private MonitorSnapshot? MonitorAt(Point point)
	{
		int pad = this.LogicalToDeviceUnits(10);
		return LayoutPreview.Compute(_layout, Width - pad * 2, Height - pad * 2)
			.FirstOrDefault(m => ToRect(m.Rect, pad, 0).Contains(point))?.Monitor;
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		TrackLocks(e.Location);
		var monitor = MonitorAt(e.Location);
		// Still over the monitor whose contents are open: a new show timer would only reopen the
		// same popup.
		if (monitor is not null && monitor.DeviceName == _contentsMonitor)
		{
			_showTimer.Stop();
			return;
		}
		_pending = monitor;
		_showTimer.Stop();
		if (monitor is null) return;
		// Once one screen's contents are shown, moving to the next shows them after a shorter delay.
		_showTimer.Interval = _popup is { Visible: true } ? 400 : 500;
		_showTimer.Start();
	}

	protected override void OnMouseLeave(EventArgs e)
	{
		base.OnMouseLeave(e);
		if (_hoverMonitor is not null)
		{
			_hoverMonitor = null;
			Invalidate();
		}

		_pending = null;
		_showTimer.Stop();
		// Left over the contents popup rather than the picture: keep it. It closes by timer, or
		// when the mouse comes back to rest on the picture.
	}

	protected override void OnClick(EventArgs e)
	{
		HideContents();
		// The lock is the only thing on the picture that reacts to a click. One on another screen's
		// control would otherwise open that screen's contents.
		if (_lockPressed is { } pressed
			&& LockAt(PointToClient(Cursor.Position))?.DeviceName == pressed.DeviceName)
		{
			_lockPressed = null;
			ScreenLockClicked?.Invoke(pressed);
			return;
		}

		base.OnClick(e);
	}

	private List<ScreenContentsRow>? ContentsOf(MonitorSnapshot monitor)
	{
		static string Flat(string text) => text.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
		// Remote windows are named as such and show their current title. Names are flattened to one line.
		var open = OpenNow?.Invoke(_layout);
		var rows = new List<ScreenContentsRow>();
		for (int i = 0; i < _layout.Windows.Count; i++)
		{
			var window = _layout.Windows[i];
			if (window.MonitorDeviceName != monitor.DeviceName) continue;
			// Open windows are matched to saved ones by index. This holds only if OpenNow returns
			// one entry per layout window in the same order; past its end, the saved snapshot is
			// shown.
			var live = open is not null && i < open.Count ? open[i] : null;
			var shown = live?.Snapshot ?? window;
			bool remote = RemoteDesktop.IsRemote(window);
			var name = remote ? L.T("Remote Desktop") : window.Label ?? ShellApps.NameOf(window);
			string? title = remote && RemoteDesktop.IsRemoteTitle(shown.Title) ? RemoteDesktop.Name : shown.Title;
			rows.Add(new ScreenContentsRow(Flat(name), Flat(title), shown.State == WindowState.Minimized, live));
		}
		// Null instead of an empty list, so callers have one test for "nothing to show".
		return rows.Count == 0 ? null : rows;
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		g.Clear(Theme.Background);
		// One pixel less than the size, so the rounded edge on the right and bottom stays inside
		// the client area.
		var outer = new RectangleF(0, 0, Width - 1, Height - 1);
		Theme.Fill(g, outer, this.LogicalToDeviceUnits(12), Theme.Panel);

		int pad = this.LogicalToDeviceUnits(10);
		int windowInset = this.LogicalToDeviceUnits(2);
		int radius = this.LogicalToDeviceUnits(4);
		foreach (var monitor in LayoutPreview.Compute(_layout, Width - pad * 2, Height - pad * 2))
		{
			var area = ToRect(monitor.Rect, pad, windowInset);
			Theme.Fill(g, area, radius, Theme.Background);

			// Clip the screen picture to the monitor's boundaries: the window layer can hold
			// windows whose real screen is another one.
			var state = g.Save();
			using (var clip = Theme.Rounded(area, radius))
				g.SetClip(clip);
			if (PictureOf(monitor.Monitor) is { } source)
			{
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.PixelOffsetMode = PixelOffsetMode.HighQuality;
				// DrawIcons runs only in this branch: the outline fallback draws its own icons in
				// DrawWindow.
				g.DrawImage(_picture, area, source, GraphicsUnit.Pixel);
				DrawIcons(g, monitor, pad);
			}
			else
			{
				// Without a screenshot, the window layer stays the illustration.
				foreach (var window in monitor.Windows)
					DrawWindow(g, window, pad);
			}
			if (monitor.Windows.Any(w => RemoteDesktop.IsRemote(w.Window))) DrawRemoteBadge(g, area);
			g.Restore(state);

			// Drawn after Restore, outside the clip, so the lock is not cut by the monitor's
			// rounded corners.
			DrawLock(g, monitor.Monitor, area);
		}
	}

	/// <summary>A remote-desktop window is hard to find in the picture: what is on it is the remote
	/// machine's, not the program's.</summary>
	private void DrawRemoteBadge(Graphics g, RectangleF monitor)
	{
		string text = L.T("Remote");
		var size = TextRenderer.MeasureText(g, text, Font);
		int pad = this.LogicalToDeviceUnits(4);
		var badge = new RectangleF(monitor.X + pad, monitor.Y + pad, size.Width + pad, size.Height);
		Theme.Fill(g, badge, this.LogicalToDeviceUnits(3), Theme.Highlight);
		TextRenderer.DrawText(g, text, Font, Rectangle.Round(badge), Theme.DarkText,
			TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
	}

	/// <summary>The screenshot on a monitor, or null when the shot does not cover the layout's
	/// geometry (another resolution, another picture).</summary>
	private RectangleF? PictureOf(MonitorSnapshot monitor)
	{
		if (_picture is null) return null;
		int left = _layout.Monitors.Min(m => m.Bounds.Left);
		int top = _layout.Monitors.Min(m => m.Bounds.Top);
		float width = _layout.Monitors.Max(m => m.Bounds.Right) - left;
		float height = _layout.Monitors.Max(m => m.Bounds.Bottom) - top;
		// Only the aspect ratio is compared, with a tolerance of 0.05. For example, a 3840x1080
		// shot against monitors spanning 1920x1080 gives 3.56 against 1.78, so it is rejected. A
		// shot at half the resolution but the same shape is accepted and scaled.
		if (Math.Abs(_picture.Width / (float)_picture.Height - width / height) > 0.05f) return null;
		// Pixels per desktop unit. It is also used for the vertical axis, which only works because
		// the aspect ratio already matches.
		float ratio = _picture.Width / width;
		return new RectangleF(
			(monitor.Bounds.Left - left) * ratio,
			(monitor.Bounds.Top - top) * ratio,
			monitor.Bounds.Width * ratio,
			monitor.Bounds.Height * ratio);
	}

	/// <summary>The app icon of each window that shows on this monitor, drawn on the picture.</summary>
	private void DrawIcons(Graphics g, PreviewMonitor monitor, int pad)
	{
		// The extra pixel keeps the area inside the one-pixel border drawn around each window.
		int inset = this.LogicalToDeviceUnits(2) + 1;
		int platePad = this.LogicalToDeviceUnits(3);
		var areas = monitor.Windows.Select(w => ToRect(w.Rect, pad, inset)).ToList();
		for (int i = 0; i < areas.Count; i++)
		{
			var area = areas[i];
			var center = new PointF(area.X + area.Width / 2, area.Y + area.Height / 2);
			// A window stacked over this one draws on top: its icon is the one the user sees.
			if (areas.Skip(i + 1).Any(above => above.Contains(center))) continue;
			// Leaves room for the plate padding on both sides. Under 10 logical units, no icon is
			// drawn.
			int size = Math.Min(this.LogicalToDeviceUnits(18), (int)Math.Min(area.Width, area.Height) - platePad * 2);
			if (size < this.LogicalToDeviceUnits(10)) continue;
			var icon = Icon(monitor.Windows[i].Window, size);
			if (icon is null) continue;
			float x = center.X - size / 2f, y = center.Y - size / 2f;
			// A plate behind the app icon, so it stands out from the window rectangle.
			Theme.Fill(g, new RectangleF(x - platePad, y - platePad, size + platePad * 2, size + platePad * 2),
				this.LogicalToDeviceUnits(4), Color.FromArgb(200, Theme.Background));
			g.DrawImage(icon, x, y, size, size);
		}
	}

	/// <summary>The Windows app icon of a window, cached per program at each size. Null when the
	/// shell has no icon for it.</summary>
	internal static Bitmap? Icon(WindowSnapshot w, int size)
	{
		// Windows of one program share an icon. Those with no app id fall back to the executable
		// path.
		var key = (w.AppUserModelId ?? w.ProcessPath, size);
		if (!Icons.TryGetValue(key, out var bitmap))
			Icons[key] = bitmap = ShellApps.IconOf(w, size) is { } icon ? ShellIconBitmap.ToBitmap(icon) : null;
		return bitmap;
	}

	/// <summary>A small fallback rectangle, for saved states with no screenshot.</summary>
	private void DrawWindow(Graphics g, PreviewWindow window, int pad)
	{
		int inset = this.LogicalToDeviceUnits(2) + 1;
		var area = ToRect(window.Rect, pad, inset);
		// Below 3 pixels the fill and border would only smear.
		if (area.Width < 3 || area.Height < 3) return;
		Theme.Fill(g, area, this.LogicalToDeviceUnits(2), Theme.PreviewWindow);
		using (var border = new Pen(Theme.Background))
			g.DrawRectangle(border, area.X, area.Y, area.Width, area.Height);

		int iconSize = Math.Min(this.LogicalToDeviceUnits(18), (int)Math.Min(area.Width, area.Height) - 2);
		if (iconSize >= this.LogicalToDeviceUnits(10) && Icon(window.Window, iconSize) is { } icon)
			g.DrawImage(icon, area.X + (area.Width - iconSize) / 2, area.Y + (area.Height - iconSize) / 2,
				iconSize, iconSize);
	}

	/// <summary>
	/// Negative sizes are clamped to zero, so an inset bigger than a tiny window gives an empty
	/// rectangle rather than a flipped one.
	/// </summary>
	private static RectangleF ToRect(PreviewRect r, int pad, int inset) => new(
		(float)(r.X + pad + inset),
		(float)(r.Y + pad + inset),
		(float)Math.Max(0, r.Width - inset * 2),
		(float)Math.Max(0, r.Height - inset * 2));

	/// <summary>A flat icon button drawn over the picture, optionally a toggle with its own glyph when off.</summary>
	internal sealed class IconButton : Button
	{
		private readonly int _glyph;
		private bool _hover;
		private bool _on;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool On
		{
			get => _on;
			set
			{
				_on = value;
				Invalidate();
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int? OffGlyph { get; init; }

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Toggle { get; init; }

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Quiet { get; init; }

		private readonly Font _icon = SideNav.IconFont(12f);

		public IconButton(int glyph)
		{
			_glyph = glyph;
			FlatStyle = FlatStyle.Flat;
			FlatAppearance.BorderSize = 0;
			Cursor = Cursors.Hand;
			SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
				| ControlStyles.UserPaint, true);
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			_hover = true;
			Invalidate();
			base.OnMouseEnter(e);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			_hover = false;
			Invalidate();
			base.OnMouseLeave(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(Theme.Panel);
			// `&&` binds tighter than `||`: hover lights the button only while enabled, but On
			// lights it even when disabled.
			bool lit = _hover && Enabled || _on;
			// A Quiet button has no background until it is hovered or on.
			if (lit || !Quiet)
				Theme.Fill(e.Graphics, ClientRectangle, this.LogicalToDeviceUnits(6), lit ? Theme.Highlight : Theme.PanelHover);
			// When off, a toggle shows its OffGlyph if one is set. Otherwise the same glyph is
			// shown and only the colour changes.
			int glyph = !_on && OffGlyph is { } off ? off : _glyph;
			TextRenderer.DrawText(e.Graphics, SideNav.Icon(glyph), _icon, ClientRectangle,
				!Enabled ? Theme.SoftText : lit ? Theme.DarkText : Toggle ? Theme.SoftText : Theme.Text,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_icon.Dispose();
			base.Dispose(disposing);
		}
	}
}
