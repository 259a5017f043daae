namespace LayoutKeeper.App;

/// <summary>The .NET 4.7 DPI members Mono's Windows Forms lacks, read from the screen.</summary>
internal static class DpiExtensions
{
    /// <summary>The screen's DPI once a control with a handle has read it; 0 until then.</summary>
    private static int _screenDpi;

    extension(Control control)
    {
        /// <summary>The DPI the control is drawn at: its graphics' DpiX, or 96 before it has a handle.</summary>
        public int DeviceDpi
        {
            get
            {
                if (_screenDpi == 0 && control.IsHandleCreated)
                    using (var g = control.CreateGraphics()) _screenDpi = (int)Math.Round(g.DpiX);
                return _screenDpi == 0 ? 96 : _screenDpi;
            }
        }

        /// <summary>Logical pixels at 96 DPI turned into the control's device pixels.</summary>
        public int LogicalToDeviceUnits(int value) => (int)Math.Round(value * control.DeviceDpi / 96.0);

        /// <summary>Windows raises this when a window moves to a screen of another DPI; under Mono
        /// that never happens, so a handler added here is never called.</summary>
        public EventHandler? DpiChanged { get => null; set { } }
    }
}
