namespace IXVEVO.DynamicWallpaperBackground
{
    using System;
    using System.Runtime.InteropServices;
    using IXVEVO.DynamicWallpaper.Logging;

    /// <summary>
    /// Static helpers around the Win32 calls used to place the player window on the desktop; every
    /// method takes and returns raw window handles and does not own them.
    /// </summary>
    internal class NativeMethodsWrapper
    {
        /// <summary>
        /// Sets the styles of the window.
        /// </summary>
        /// <param name="windowHandle">The windows handle.</param>
        public static void SetWindowStyles(IntPtr windowHandle)
        {
            // 直接使用原始常量定义，不依赖外部API变量名
            const int GWL_STYLE = -16;
            const int GWL_EXSTYLE = -20;

            // 定义我们需要的样式：WS_VISIBLE | WS_CLIPSIBLINGS
            const int WS_VISIBLE = 0x10000000;
            const int WS_CLIPSIBLINGS = 0x04000000;

            // 直接计算整数值（避免枚举位运算）
            int desiredStyleInt = WS_VISIBLE | WS_CLIPSIBLINGS;

            const int WS_EX_TOOLWINDOW = 0x00000080;
            const int WS_EX_NOACTIVATE = 0x08000000;
            const int WS_EX_APPWINDOW = 0x00040000;

            // Tool-window plus no-activate keeps the window off the taskbar and Alt+Tab and stops
            // clicks from taking focus from other windows.
            var extendedWindowStyleInt = WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE; // 计算整数值
            // Clearing a bit that was never set leaves the value unchanged; the result is still
            // tool-window | no-activate.
            extendedWindowStyleInt &= ~WS_EX_APPWINDOW; // 使用按位与操作符

            // The style is replaced outright, not merged, so any caption, border or child bit the
            // window had before is dropped; only visible and clip-siblings remain.
            SetWindowLongPtr(windowHandle, GWL_STYLE, new IntPtr(desiredStyleInt));

            SetWindowLongPtr(windowHandle, GWL_EXSTYLE, new IntPtr(extendedWindowStyleInt));
        }

        /// <summary>
        /// Returns the first visible, titled top-level window of the process, or IntPtr.Zero when
        /// none matches; with several candidates, which one comes first is decided by the
        /// enumeration order.
        /// </summary>
        public static IntPtr FindMainWindowForProcess(uint processId)
        {
            IntPtr targetHwnd = IntPtr.Zero;

            // 枚举所有窗口，筛选出属于指定进程的主窗口
            NativeMethods.EnumWindows(
                (hWnd, lParam) =>
                {
                    // 获取窗口的进程ID
                    NativeMethods.GetWindowThreadProcessId(hWnd, out var windowProcessId);

                    // 筛选条件：1. 进程ID匹配 2. 窗口可见 3. 窗口有标题（非工具窗口）
                    if (
                        windowProcessId == processId
                        && NativeMethods.IsWindowVisible(hWnd)
                        && NativeMethods.GetWindowTextLength(hWnd) > 0
                    )
                    {
                        targetHwnd = hWnd;
                        // Returning false ends EnumWindows at the first match, so later windows of
                        // the same process are never looked at.
                        return false; // 找到第一个有效窗口后停止枚举
                    }

                    return true; // 继续枚举
                },
                IntPtr.Zero
            );

            return targetHwnd;
        }

        /// <summary>
        /// Wrapper of the FindWindow function.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <param name="windowName">Name of the window.</param>
        /// <returns>The window handle we are searching for.</returns>
        public static IntPtr ManagedFindWindow(string className, string windowName)
        {
            return NativeMethods.FindWindow(className, windowName);
        }

        /// <summary>
        /// Managed wrapper of the SetParent api call.
        /// </summary>
        /// <param name="childHwnd">The child windows handle.</param>
        /// <param name="parentHwnd">The parent windows handle.</param>
        /// <returns>The result of the SetParent call.</returns>
        public static IntPtr ManagedSetParent(IntPtr childHwnd, IntPtr parentHwnd)
        {
            return NativeMethods.SetParent(childHwnd, parentHwnd);
        }

        /// <summary>
        /// Wrapper of the FindWindowEx function.
        /// </summary>
        /// <param name="parentHwnd">Parent Window Handle.</param>
        /// <param name="childHwndAfter">Child WIndow Handle.</param>
        /// <param name="className">Name of the class.</param>
        /// <param name="windowName">Name of the window.</param>
        /// <returns>Window of window we are interested in.</returns>
        public static IntPtr ManagedFindWindowEx(IntPtr parentHwnd, IntPtr childHwndAfter, string className, string windowName)
        {
            return NativeMethods.FindWindowEx(parentHwnd, childHwndAfter, className, windowName);
        }

        /// <summary>
        /// Wrapper of the SendMessage function.
        /// </summary>
        /// <param name="hWnd">Handle of the window we are targetting.</param>
        /// <param name="Msg">Message to send.</param>
        /// <param name="wParam">Message dependent param detailing action to take.</param>
        /// <param name="lParam">Message dependent param detailing action to take.</param>
        /// <returns>Result of the SendMessage operation.</returns>
        public static IntPtr ManagedSendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam)
        {
            return NativeMethods.SendMessage(hWnd, Msg, wParam, lParam);
        }

		/// <summary>
		/// Tries to get the desktop window.
		/// </summary>
		/// <returns>Window handle for the desktop window.</returns>
        public static IntPtr GetDesktopHandle()
        {
            /* Setting the wallpaper directly on the desktop by finding the window "SysListView32" / "FolderView" and attaching it as the parent of the given window */

            /* First of all the "Program Manager"-Window is captured (its handle is intrinsically saved anyway, too) */
            var desktopHandle = NativeMethods.FindWindow("Progman", null);
            // Zero here means no Progman window was found; the calls below then also return zero.
            LogHelper.WriteBgLog("Progman Handle: 0x" + desktopHandle.ToString("X"));

            /* In this child window of desktopHandle we are searching for a window with the class "SHELLDLL_DefView" */
            var classNameShellDefView = "SHELLDLL_DefView";
            // Zero when the icon view has been moved under a WorkerW, which makes the final lookup
            // return zero as well.
            IntPtr shellDllDefViewOut = NativeMethods.FindWindowEx(desktopHandle, IntPtr.Zero, classNameShellDefView, null);
            LogHelper.WriteBgLog("SHELLDLL_DefView Handle: 0x" + shellDllDefViewOut.ToString("X"));

            /* In this child window of shellDllDefViewOut - SHELLDLL_DefView - we are searching for a window with the class "SysListView32" */
            var classNameSysListView32 = "SysListView32";

            // 只依赖 progman 和 SHELLDLL_DefView，查找桌面Icons窗口
            return NativeMethods.FindWindowEx(shellDllDefViewOut, IntPtr.Zero, classNameSysListView32, null);
		}

        /// <summary>
        /// On 64-bit processes SetWindowLong would cut the value to 32 bits, so the Ptr entry point
        /// is used; on 32-bit it is missing and the plain export is called. The previous value
        /// comes back, or zero on failure.
        /// </summary>
        public static IntPtr SetWindowLongPtr(IntPtr handle, int nIndex, IntPtr dwNewLong)
        {
            return IntPtr.Size == 8
                ? NativeMethods.SetWindowLongPtr64(new HandleRef(null, handle), nIndex, dwNewLong)
                : new IntPtr(NativeMethods.SetWindowLong32(new HandleRef(null, handle), nIndex, dwNewLong.ToInt32()));
        }

        /// <summary>
        /// Returns the WorkerW that sits behind the icons, or IntPtr.Zero when neither search finds
        /// one.
        /// </summary>
        public static IntPtr CreateWorkerW()
        {
            IntPtr progman = NativeMethods.FindWindow("Progman", null);
            LogHelper.WriteBgLog("Progman Handle: " + progman.ToString("X"));

            // Message 0x052C to Progman asks the shell to create the WorkerW layer between
            // wallpaper and icons. The 1000 ms timeout keeps a hung shell from blocking this
            // thread; the result is not checked, and the search below simply finds nothing when it
            // failed.
            NativeMethods.SendMessageTimeout(progman, 0x052C, new IntPtr(0xD), new IntPtr(0x1), NativeMethods.SendMessageTimeoutFlags.SMTO_NORMAL, 1000, out _);

            IntPtr workerw = IntPtr.Zero;

            // The enumeration is never stopped early, so if more than one top-level window holds
            // SHELLDLL_DefView, the last one seen decides workerw.
            NativeMethods.EnumWindows(
                (tophandle, topparamhandle) =>
                {
                    IntPtr shellDllDefView = NativeMethods.FindWindowEx(tophandle, IntPtr.Zero, "SHELLDLL_DefView", IntPtr.Zero);
                    if (shellDllDefView != IntPtr.Zero)
                    {
                        // The WorkerW wanted is the next sibling after the top-level window that
                        // holds the icons, not a child of it, hence the zero parent and tophandle
                        // as the start point.
                        workerw = NativeMethods.FindWindowEx(IntPtr.Zero, tophandle, "WorkerW", IntPtr.Zero);
                        LogHelper.WriteBgLog($@"SHELLDLL_DefView handle: 0x{shellDllDefView.ToString("X")}");
                        LogHelper.WriteBgLog($@"First try to get workerw handle: 0x{workerw.ToString("X")}");
                    }

                    return true;
                }, IntPtr.Zero);

            if (workerw == IntPtr.Zero) // https://www.codemeal.cn/details/11347 就是 win 10 桌面的图标被移动到 workerw 下面的一个 view 里面，
                                        // NativeMethods.EnumWindows 的枚举方式上面的图标 workerw 永远不会包含 SHELLDLL_DefView 窗口
                                        // win 11 不会有这个问题，但是 win 10 有， 图标直接是 progman下直接的子窗口  FolderView， workerw 放在这个FolderView 上下面合适的位置
            {
                // Fallback when the icon host has no WorkerW sibling: the first WorkerW child of
                // Progman.
                workerw = NativeMethods.FindWindowEx(progman, IntPtr.Zero, "WorkerW", IntPtr.Zero);
                LogHelper.WriteBgLog($@"Second try to get workerw handle: 0x{workerw.ToString("X")}");
            }

            return workerw;
        }

        /// <summary>
        /// Tries to set the parent of our window to the WorkerW window.
        /// https://stackoverflow.com/questions/5821851/
        /// </summary>
        /// <param name="windowHandle">The window handle for the window to attach.</param>
        /// <param name="workerw">Reference to the WorkerW object.</param>
        /// <returns>True when the window has been given its new parent.</returns>
        public static bool TrySetParentWorkerW(IntPtr windowHandle, IntPtr workerw)
        {
            // Major 6, minor 1 is the Windows 7 version number; there the window goes under
            // Progman itself, and a separate WorkerW is hidden so it does not cover the wallpaper.
            if (Environment.OSVersion.Version.Major == 6 &&
                Environment.OSVersion.Version.Minor == 1)
            {
                var progman = NativeMethods.FindWindow("Progman", null);
                if (!workerw.Equals(progman))
                {
                    NativeMethods.ShowWindow(workerw, NativeMethods.SW_HIDE);
                }

                var res = NativeMethods.SetParent(windowHandle, progman);

                // SetParent returns the old parent, and zero on failure, so zero is read as
                // failure in both branches.
                if (res.Equals(IntPtr.Zero))
                {
                    return false;
                }

                // Only the local copy changes; the caller's value stays the same.
                workerw = progman;
            }
            else
            {
                var res = NativeMethods.SetParent(windowHandle, workerw);
                if (res.Equals(IntPtr.Zero))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
