/*
 * Declares the user32 functions, constants, callbacks and structs that the wallpaper helpers call.
 * They cover finding and reparenting windows, placing them, setting the wallpaper, enumerating
 * monitors and reading the display topology. The struct layouts and constant values must stay as
 * user32 expects them, because the marshaller passes them unchanged to native code.
 */
namespace IXVEVO.DynamicWallpaperBackground
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The user32 declarations and constants that the wallpaper windows and helpers call.
    /// </summary>
    internal static class NativeMethods
    {
        public const int SW_HIDE = 0;
        public const int SM_CONVERTIBLESLATEMODE = 0x2003;
        /// <summary>
        /// WallpaperHelper ORs the two SPIF flags with this action. One flag writes the new
        /// wallpaper to the user profile; the other broadcasts the change.
        /// </summary>
        public const uint SPI_SETDESKWALLPAPER = 0x0014;
        public const uint SPIF_UPDATEINIFILE = 0x01;
        public const uint SPIF_SENDWININICHANGE = 0x02;
        /// <summary>
        /// IconStatusHelper sends this to the taskbar window, with the command number in wParam and
        /// zero in lParam.
        /// </summary>
        public const uint WM_COMMAND = 0x0111;
        /// <summary>
        /// ProjectionModeHelper passes the same flag to both GetDisplayConfigBufferSizes and
        /// QueryDisplayConfig. The buffer sizes then match the query, and the query fills the
        /// topology id.
        /// </summary>
        public const uint QDC_DATABASE_CURRENT = 0x00000004;
        /// <summary>
        /// ProjectionModeHelper repeats the size-and-query pair while QueryDisplayConfig returns
        /// this code.
        /// </summary>
        public const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// PlaceOnInternalDisplay ORs these flags, so the window moves and resizes but keeps its
        /// z-order and focus.
        /// </summary>
        public const uint SWP_NOZORDER = 0x0004;
        public const uint SWP_NOACTIVATE = 0x0010;

        /// <summary>
        /// Enumeration goes on while the callback returns true and stops at the first false.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// The monitor's rectangle arrives by reference and needs no copy.
        /// </summary>
        public delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

        [Flags]
        public enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0,
        }

        /// <summary>
        /// Why auto-rotation is or is not available; AR_ENABLED means it is on.
        /// </summary>
        [Flags]
        public enum AR_STATE
        {
            /// <summary>
            /// AR_ENABLED is zero. Enum.HasFlag(AR_ENABLED) is therefore true for every state, so
            /// test for it with equality instead.
            /// </summary>
            AR_ENABLED = 0x0,
            AR_DISABLED = 0x1,
            AR_SUPPRESSED = 0x2,
            AR_REMOTESESSION = 0x4,
            AR_MULTIMON = 0x8,
            AR_NOSENSOR = 0x10,
            AR_NOT_SUPPORTED = 0x20,
            AR_DOCKED = 0x40,
            AR_LAPTOP = 0x80,
        }

        /// <summary>
        /// The display topology that QueryDisplayConfig reports for the current database.
        /// </summary>
        public enum DISPLAYCONFIG_TOPOLOGY_ID : uint
        {
            /// <summary>
            /// Each topology is a single bit.
            /// </summary>
            INTERNAL = 0x1,
            CLONE = 0x2,
            EXTEND = 0x4,
            EXTERNAL = 0x8,
        }

        /// <summary>
        /// The width is Right minus Left. For example, Left 1920 and Right 3840 give 1920 pixels.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// With the Unicode char set, szDevice is a 32-character inline buffer. The field order and
        /// that size set the marshalled size that cbSize must hold.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice;
        }

        /// <summary>
        /// DISPLAYCONFIG_PATH_INFO, only sized: the topology is all that is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 72)]
        public struct DISPLAYCONFIG_PATH_INFO
        {
        }

        /// <summary>
        /// DISPLAYCONFIG_MODE_INFO, only sized: the topology is all that is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 64)]
        public struct DISPLAYCONFIG_MODE_INFO
        {
        }

        /// <summary>
        /// The callback delegate only needs to live for the duration of this call, because
        /// EnumWindows calls it before it returns.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowTextLength(IntPtr hWnd);

        /// <summary>
        /// A null class or title matches any window.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string? lpszClass, string? lpszWindow);

        /// <summary>
        /// This overload takes the title as a pointer, so IntPtr.Zero can be passed for it.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string? lpszClass, IntPtr lpszWindow);

        /// <summary>
        /// The call returns the previous parent, or zero on failure. Because SetLastError is set,
        /// Marshal.GetLastWin32Error can then give the cause.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, SendMessageTimeoutFlags fuFlags, uint uTimeout, out IntPtr lpdwResult);

        /// <summary>
        /// The SetWindowLongPtr export exists only in 64-bit user32, and 32-bit processes must call
        /// SetWindowLong instead. That is why there are two entry points, chosen by process
        /// bitness.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr SetWindowLongPtr64(HandleRef hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int SetWindowLong32(HandleRef hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetAutoRotationState(out AR_STATE pState);

        /// <summary>
        /// The wallpaper path is passed as pvParam and marshalled as a Unicode string.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, string pvParam, uint fWinIni);

        /// <summary>
        /// With a zero device context and clip rectangle, every monitor of the desktop is
        /// enumerated.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

        /// <summary>
        /// The call returns 0 on success and a Win32 error code otherwise.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

        /// <summary>
        /// The counts go in as the array lengths and come back as the number of entries used. The
        /// [Out] attribute makes the filled array contents copy back to managed code.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int QueryDisplayConfig(
            uint flags,
            ref uint numPathArrayElements,
            [Out] DISPLAYCONFIG_PATH_INFO[] pathArray,
            ref uint numModeInfoArrayElements,
            [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray,
            out DISPLAYCONFIG_TOPOLOGY_ID currentTopologyId);
    }
}
