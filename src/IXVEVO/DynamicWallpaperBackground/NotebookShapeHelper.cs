namespace IXVEVO.DynamicWallpaperBackground
{
    #region Using Directives

    using System;
    using System.Windows;

    using IXVEVO.DynamicWallpaper.Logging;

    #endregion

    /// <summary>
    /// Notebook Shape Helper Class file.
    /// </summary>
    internal class NotebookShapeHelper
    {
        #region Public Methods

        /// <summary>
        /// This method checks whether user is using a 2-in-1 shape and in tab or laptop mode.
        /// </summary>
        /// <returns>user is using tablet with keyboard detached or tablet.</returns>
        public static bool IsInTabletLikeMode()
        {
            // Any exception gives false, so a failed check counts as not tablet-like.
            try
            {
                // Ensure we're on the correct thread - just check if dispatcher exists
                if (Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
                {
                    // Invoke blocks this thread until the UI thread has computed the result.
                    return Application.Current.Dispatcher.Invoke(() => ComputeTabletMode());
                }

                return ComputeTabletMode();
            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog("Error checking system state: " + ex.Message);
            }

            return false;
        }

        private static bool ComputeTabletMode()
        {
            // Zero from SM_CONVERTIBLESLATEMODE is read here as slate mode; any other value counts
            // as laptop.
            var metricConvertibleSlateMode = NativeMethods.GetSystemMetrics(NativeMethods.SM_CONVERTIBLESLATEMODE);
            LogHelper.WriteBgLog($"GetSystemMetrics(SM_CONVERTIBLESLATEMODE) returned: {metricConvertibleSlateMode}");

            var isSlateMode = metricConvertibleSlateMode == 0;
            // If GetAutoRotationState fails, isAutoRotationOff stays true and the result is always
            // false.
            var isAutoRotationOff = true;

            if (NativeMethods.GetAutoRotationState(out var state))
            {
                LogHelper.WriteBgLog($"GetAutoRotationState returned: {state}");
                isAutoRotationOff = state != NativeMethods.AR_STATE.AR_ENABLED;
            }
            else
            {
                LogHelper.WriteBgLog("GetAutoRotationState failed or not supported.");
            }

            // True only when the metric is 0 and the rotation state is AR_ENABLED; e.g. metric 0
            // with rotation disabled gives false.
            return isSlateMode && !isAutoRotationOff;
        }

        #endregion
    }
}
