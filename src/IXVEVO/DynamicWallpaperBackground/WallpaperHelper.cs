namespace IXVEVO.DynamicWallpaperBackground
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using IXVEVO.DynamicWallpaper.Logging;

    using Microsoft.Win32;

    /// <summary>
    /// Sets the still wallpaper and keeps the video wallpaper window on the desktop.
    /// </summary>
    internal class WallpaperHelper
    {
        private readonly WorkerWUtility _worker = new WorkerWUtility();
        private List<DisplayMonitor> _screens = new List<DisplayMonitor>();

        public WallpaperHelper()
        {
            RefreshScreens();
        }

        /// <summary>
        /// Sets the image as the desktop wallpaper in Fit style. The path is stored as given, so
        /// that it can be told apart from a wallpaper of the user's own choice.
        /// </summary>
        public Task SetStaticWallpaperToFitAsync(string path)
        {
            return Task.Run(() =>
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true))
                {
                    key?.SetValue("WallpaperStyle", "6");
                    key?.SetValue("TileWallpaper", "0");
                }

                if (!NativeMethods.SystemParametersInfo(NativeMethods.SPI_SETDESKWALLPAPER, 0, path, NativeMethods.SPIF_UPDATEINIFILE | NativeMethods.SPIF_SENDWININICHANGE))
                {
                    LogHelper.WriteBgLog(message: "SystemParametersInfo could not set the wallpaper " + path, logname: LogType.BgError);
                }
            });
        }

        /// <summary>
        /// Creates and shows the player window and puts it behind the desktop icons; returns null,
        /// after a log line, when that throws. An attach that fails is logged by the worker, and
        /// a display change attaches the window again.
        /// </summary>
        public PlayerView? SetDynamicWallpaper(string assetPath)
        {
            PlayerView? view = null;
            try
            {
                view = new PlayerView(assetPath);
                view.Show();
                var handle = view.GetWindowHandle();
                NativeMethodsWrapper.SetWindowStyles(handle);
                _worker.AttachToDesktop(handle, _screens);
                return view;
            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog(message: "SetDynamicWallpaper failed: " + ex, logname: LogType.BgError);
                view?.Close();
                return null;
            }
        }

        /// <summary>
        /// Reads the monitors again, left to right.
        /// </summary>
        public void RefreshScreens()
        {
            _screens = DisplayMonitorHelper.GetAllMonitors().OrderBy(s => s.Bounds.Left).ToList();
        }

        /// <summary>
        /// Fits the player window to the internal display's current bounds.
        /// </summary>
        public void UpdateDynamicWallpaperWindowSize(PlayerView playerView)
        {
            _worker.PlaceOnInternalDisplay(playerView.GetWindowHandle(), _screens);
        }

        /// <summary>
        /// Attaches the player window to the desktop again; the WorkerW may be new after a display
        /// change.
        /// </summary>
        public void ReattachDynamicWallpaper(PlayerView? playerView)
        {
            if (playerView is null)
            {
                return;
            }

            _worker.AttachToDesktop(playerView.GetWindowHandle(), _screens);
        }
    }
}
