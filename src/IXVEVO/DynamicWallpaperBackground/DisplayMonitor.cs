namespace IXVEVO.DynamicWallpaperBackground
{
    /// <summary>
    /// One monitor of the desktop.
    /// </summary>
    internal class DisplayMonitor
    {
        /// <summary>
        /// The device name as Windows gives it, such as \\.\DISPLAY1.
        /// </summary>
        public string DeviceName { get; set; } = string.Empty;

        /// <summary>
        /// The device name without its \\.\ prefix, in the form Display1.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// The monitor's rectangle on the desktop, in pixels.
        /// </summary>
        public NativeMethods.RECT Bounds { get; set; }
    }
}
