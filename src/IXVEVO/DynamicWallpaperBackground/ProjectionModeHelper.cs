namespace IXVEVO.DynamicWallpaperBackground
{
    using System;

    using IXVEVO.DynamicWallpaper.Logging;

    /// <summary>
    /// Reads the current display topology (internal, clone, extend or external only).
    /// </summary>
    internal static class ProjectionModeHelper
    {
        /// <summary>
        /// Returns the topology of the current display configuration, or null when it can't be
        /// read.
        /// </summary>
        public static NativeMethods.DISPLAYCONFIG_TOPOLOGY_ID? GetCurrentProjectionMode()
        {
            try
            {
                int result;
                // The configuration may grow between the two calls; QueryDisplayConfig then asks
                // for bigger buffers, and both calls are made again.
                do
                {
                    result = NativeMethods.GetDisplayConfigBufferSizes(NativeMethods.QDC_DATABASE_CURRENT, out var pathCount, out var modeCount);
                    if (result != 0)
                    {
                        break;
                    }

                    var paths = new NativeMethods.DISPLAYCONFIG_PATH_INFO[pathCount];
                    var modes = new NativeMethods.DISPLAYCONFIG_MODE_INFO[modeCount];
                    result = NativeMethods.QueryDisplayConfig(NativeMethods.QDC_DATABASE_CURRENT, ref pathCount, paths, ref modeCount, modes, out var topology);
                    if (result == 0)
                    {
                        return topology;
                    }
                }
                while (result == NativeMethods.ERROR_INSUFFICIENT_BUFFER);

                LogHelper.WriteBgLog(message: $"Cannot read the display topology, error {result}.", logname: LogType.BgWarn);
            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog(message: "Cannot read the display topology: " + ex, logname: LogType.BgError);
            }

            return null;
        }
    }
}
