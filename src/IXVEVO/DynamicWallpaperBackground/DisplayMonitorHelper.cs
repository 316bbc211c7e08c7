/*
 * Lists the desktop's monitors by asking EnumDisplayMonitors to call back once per monitor. The
 * callback reads each monitor's device name and bounds and adds them to a list. The callback runs
 * during the enumerate call itself, so the list is complete when GetAllMonitors returns it.
 */
namespace IXVEVO.DynamicWallpaperBackground
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Lists the monitors of the desktop.
    /// </summary>
    internal static class DisplayMonitorHelper
    {
        /// <summary>
        /// The prefix is removed only when the device name starts with it; any other name is kept
        /// as it is.
        /// </summary>
        private const string DevicePrefix = @"\\.\";

        /// <summary>
        /// Returns every monitor, in the order that Windows enumerates them.
        /// </summary>
        public static List<DisplayMonitor> GetAllMonitors()
        {
            var monitors = new List<DisplayMonitor>();
            NativeMethods.EnumDisplayMonitors(
                IntPtr.Zero,
                IntPtr.Zero,
                (IntPtr hMonitor, IntPtr hdcMonitor, ref NativeMethods.RECT lprcMonitor, IntPtr dwData) =>
                {
                    // cbSize must hold the marshalled size of the EX form; only then does
                    // GetMonitorInfo fill szDevice.
                    var info = new NativeMethods.MONITORINFOEX { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFOEX>() };
                    // A monitor whose info cannot be read is skipped, not added.
                    if (NativeMethods.GetMonitorInfo(hMonitor, ref info))
                    {
                        // For example, \\.\DISPLAY2 becomes DISPLAY2 here, and then Display2
                        // below. An empty name is kept empty, so name[0] is never read on it.
                        var name = info.szDevice.StartsWith(DevicePrefix, StringComparison.Ordinal)
                            ? info.szDevice.Substring(DevicePrefix.Length)
                            : info.szDevice;
                        monitors.Add(new DisplayMonitor
                        {
                            DeviceName = info.szDevice,
                            DisplayName = name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name.Substring(1).ToLowerInvariant(),
                            Bounds = info.rcMonitor,
                        });
                    }

                    // Returning true asks Windows to go on to the next monitor.
                    return true;
                },
                IntPtr.Zero);
            return monitors;
        }
    }
}
