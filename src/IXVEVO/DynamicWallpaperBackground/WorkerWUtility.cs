namespace IXVEVO.DynamicWallpaperBackground
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using IXVEVO.DynamicWallpaper.Logging;

    /// <summary>
    /// Puts a window behind the desktop icons, over the internal display.
    /// </summary>
    internal class WorkerWUtility
    {
        private const string InternalDisplayName = @"\\.\DISPLAY1";

        /// <summary>
        /// Parents the window to the WorkerW behind the icons and places it over the internal
        /// display. A failure is logged; nothing is thrown.
        /// </summary>
        /// <param name="hwnd">The window to attach.</param>
        /// <param name="screens">All monitors of the desktop.</param>
        public void AttachToDesktop(IntPtr hwnd, List<DisplayMonitor> screens)
        {
            try
            {
                var workerw = NativeMethodsWrapper.CreateWorkerW();
                if (workerw == IntPtr.Zero || !NativeMethodsWrapper.TrySetParentWorkerW(hwnd, workerw))
                {
                    LogHelper.WriteBgLog(message: $"Cannot attach window 0x{hwnd:X} to WorkerW 0x{workerw:X}.", logname: LogType.BgError);
                    return;
                }

                PlaceOnInternalDisplay(hwnd, screens);
            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog(message: "AttachToDesktop failed: " + ex, logname: LogType.BgError);
            }
        }

        /// <summary>
        /// Moves an attached window over the internal display (\\.\DISPLAY1, else the first
        /// monitor). The WorkerW's client area begins at the top-left corner of all monitors, so
        /// the bounds are given relative to it.
        /// </summary>
        public void PlaceOnInternalDisplay(IntPtr hwnd, List<DisplayMonitor> screens)
        {
            var display = screens.FirstOrDefault(s => s.DeviceName == InternalDisplayName) ?? screens.FirstOrDefault();
            if (display == null)
            {
                LogHelper.WriteBgLog(message: "No monitor to place the wallpaper window on.", logname: LogType.BgError);
                return;
            }

            var bounds = display.Bounds;
            var originLeft = screens.Min(s => s.Bounds.Left);
            var originTop = screens.Min(s => s.Bounds.Top);
            if (!NativeMethods.SetWindowPos(
                hwnd,
                IntPtr.Zero,
                bounds.Left - originLeft,
                bounds.Top - originTop,
                bounds.Right - bounds.Left,
                bounds.Bottom - bounds.Top,
                NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE))
            {
                LogHelper.WriteBgLog(message: $"Cannot place window 0x{hwnd:X} on {display.DeviceName}.", logname: LogType.BgError);
            }
        }
    }
}
