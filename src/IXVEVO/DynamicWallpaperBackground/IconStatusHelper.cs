namespace IXVEVO.DynamicWallpaperBackground
{
    using System;

    /// <summary>
    /// Minimizes all windows, and undoes it, as the taskbar's own commands do.
    /// </summary>
    internal static class IconStatusHelper
    {
        private const int MinimizeAllCommand = 419;
        private const int UndoMinimizeAllCommand = 416;

        private static volatile bool _isMinimizedAll;

        /// <summary>
        /// Minimizes all windows so that the desktop, and its wallpaper, is seen.
        /// </summary>
        public static void MinimizeAll()
        {
            SendTrayCommand(MinimizeAllCommand);
            _isMinimizedAll = true;
        }

        /// <summary>
        /// Restores the windows that <see cref="MinimizeAll"/> minimized.
        /// </summary>
        public static void UndoMinimizeAll()
        {
            SendTrayCommand(UndoMinimizeAllCommand);
            _isMinimizedAll = false;
        }

        /// <summary>
        /// True from a <see cref="MinimizeAll"/> of this process until its undo.
        /// </summary>
        public static bool IsMinimizedAll()
        {
            return _isMinimizedAll;
        }

        private static void SendTrayCommand(int command)
        {
            var tray = NativeMethodsWrapper.ManagedFindWindow("Shell_TrayWnd", null!);
            NativeMethodsWrapper.ManagedSendMessage(tray, NativeMethods.WM_COMMAND, new IntPtr(command), IntPtr.Zero);
        }
    }
}
