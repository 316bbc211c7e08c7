namespace IXVEVO.DynamicWallpaperBackground
{
    using System.Diagnostics;
    using System.Globalization;

    /// <summary>
    /// Plays a video once in the outside player mpv, found on the PATH: muted, with no border and
    /// no on-screen controls, at the bounds of the given monitor.
    /// </summary>
    internal class VideoMpvPlayer
    {
        private readonly string _videoPath;
        private readonly DisplayMonitor? _monitor;

        /// <param name="videoPath">The video file to play.</param>
        /// <param name="monitor">The monitor to open on, or null for mpv's own placement.</param>
        public VideoMpvPlayer(string videoPath, DisplayMonitor? monitor)
        {
            _videoPath = videoPath;
            _monitor = monitor;
        }

        /// <summary>
        /// Starts mpv and returns its process. Its window is titled, so that it can be found
        /// among the process's visible windows.
        /// </summary>
        public Process Start()
        {
            var startInfo = new ProcessStartInfo("mpv") { UseShellExecute = false };
            foreach (var argument in new[] { "--no-border", "--mute=yes", "--osc=no", "--osd-level=0", "--loop-file=no", "--keep-open=no", "--force-window=immediate", "--title=DynamicWallpaper" })
            {
                startInfo.ArgumentList.Add(argument);
            }

            if (_monitor != null)
            {
                var bounds = _monitor.Bounds;
                startInfo.ArgumentList.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "--geometry={0}x{1}+{2}+{3}",
                    bounds.Right - bounds.Left,
                    bounds.Bottom - bounds.Top,
                    bounds.Left,
                    bounds.Top));
            }

            startInfo.ArgumentList.Add("--");
            startInfo.ArgumentList.Add(_videoPath);
            return Process.Start(startInfo)!;
        }
    }
}
