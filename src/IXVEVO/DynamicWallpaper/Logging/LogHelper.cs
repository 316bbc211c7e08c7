namespace IXVEVO.DynamicWallpaper.Logging
{
    using System;
    using System.IO;

    /// <summary>
    /// Appends timestamped lines to one log file a <see cref="LogType"/>, in the Logs folder of the
    /// background program's local application data.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// Serializes the writes of the UI thread and of the system-event threads.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Appends one line, the local time and the message, to the file of the given kind. A write
        /// that fails is dropped: logging never stops the caller.
        /// </summary>
        /// <param name="message">The text of the line.</param>
        /// <param name="logname">The kind of line, which names its file.</param>
        public static void WriteBgLog(string message, LogType logname = LogType.BgInfo)
        {
            try
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "IXVEVO.DynamicWallpaperBackground", "Logs");
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}";
                lock (SyncRoot)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, logname + ".log"), line);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
