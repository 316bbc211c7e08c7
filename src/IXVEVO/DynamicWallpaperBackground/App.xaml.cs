/*
 * Runs a background process that sets a static wallpaper picked by the primary screen's aspect
 * ratio. It then shows a dynamic wallpaper window (PlayerView) unless the device is in tablet-like
 * mode or the display topology is EXTERNAL. Startup allows one instance per machine through a
 * named mutex and exits if the aspect ratio is not 16:9 or 16:10. After startup, two triggers keep
 * the player in step with the device: DisplaySettingsChanged, whose handler runs one at a time
 * under a semaphore, and a hidden window that hooks WM_SETTINGCHANGE for ConvertibleSlateMode. All
 * of these paths share the _playerView field, which goes back to null when the window closes.
 * Cleanup runs at most once, from either the user-set-wallpaper event or OnExit, and saves
 * IsDynamicWallpaperOn as false.
 */
using IXVEVO.DynamicWallpaper.AppData;
using IXVEVO.DynamicWallpaper.Logging;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace IXVEVO.DynamicWallpaperBackground
{
    public partial class App : Application
    {
        #region Private Fields

        /// <summary>
        /// Static and never released in the shown code, so the mutex stays owned for the whole life
        /// of the process and later instances see createdNew as false.
        /// </summary>
        private static Mutex _singleInstanceMutex;
        /// <summary>
        /// The Global\ prefix puts the mutex name in the machine-wide kernel namespace, so the
        /// single-instance check also covers other user sessions.
        /// </summary>
        private const string MutexName = @"Global\IXVEVO.DynamicWallpaperBackground.SingleInstance";

        /// <summary>
        /// Relative asset folder such as Assets\16_9. It stays null until
        /// ConfigAssetPathByMonitorResolution matches a ratio, and every later EnsurePlayerView
        /// call passes it on.
        /// </summary>
        private string _assetPath;
        private WallpaperHelper? _helper;
        private PlayerView? _playerView;
        private SlateModeMonitorWindow? _slateMonitorWindow;
        private string _staticImage = @"static.jpg";
        /// <summary>
        /// Absolute path built from the application base directory, _assetPath and _staticImage. It
        /// is set only when a supported ratio is found.
        /// </summary>
        private string _staticWallpaperPath;
        /// <summary>
        /// Initial and maximum count of 1, so overlapping DisplaySettingsChanged events run their
        /// bodies one after another. Cleanup disposes it.
        /// </summary>
        private readonly SemaphoreSlim _sem = new(1, 1);
        /// <summary>
        /// Set on the first Cleanup call so that a second call (for example, OnExit after
        /// App_UserSetWindowsWallpaper has already cleaned up) returns at once.
        /// </summary>
        private bool _isCleaningUp;

        #endregion

        #region Application Lifecycle

        /// <summary>
        /// An async void event handler: the outer catch logs any exception from the awaited steps
        /// and shuts down with -1, so none of them reaches the dispatcher unhandled.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // initiallyOwned is true, so the first process takes ownership atomically. Any
                // later process gets createdNew false for the same name.
                _singleInstanceMutex = new Mutex(true, MutexName, out bool createdNew);
                if (!createdNew)
                {
                    LogHelper.WriteBgLog(message: "Another instance is already running. Exiting.",
                                         logname: LogType.BgWarn);
                    // Exit code 0 because a duplicate launch is not an error. The return is needed
                    // because Shutdown does not stop this method from continuing.
                    Shutdown(0);
                    return;
                }
                // Runs only after the single-instance check passes, so a duplicate copy never
                // raises its own priority. AboveNormal leaves input and system threads room to run.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal;
                // Must come before anything else uses _assetPath or _staticWallpaperPath, since
                // both are set only here.
                var supported = ConfigAssetPathByMonitorResolution();
                if (!supported)
                {
                    LogHelper.WriteBgLog(message: $"Unsupported monitor aspect ratio. Exiting application.",
                                 logname: LogType.BgError);
                    Shutdown(-1);
                    return;
                }

                // Persisted settings are read once here. Cleanup reads them again before it
                // writes.
                var appData = DynamicWallpaperStorageDataHelper.GetAppData();
                LogHelper.WriteBgLog(message: $"App started. IsFirstRun: {appData.IsFirstRun}",
                                     logname: LogType.BgInfo);

                // First run
                if (appData.IsFirstRun)
                {
                    // Minimize all desktop icons for better wallpaper experience
                    IconStatusHelper.MinimizeAll();
                    // Saving the flag as false makes the icon minimizing happen only on the first
                    // launch.
                    appData.IsFirstRun = false;
                    DynamicWallpaperStorageDataHelper.SetAppData(appData);
                }

                // Created only after the ratio check passes, so a failed start never builds a
                // helper.
                _helper = new WallpaperHelper();
                // Immediately apply static wallpaper
                await _helper.SetStaticWallpaperToFitAsync(_staticWallpaperPath);

                // Tablet / slate mode: skip dynamic wallpaper playback
                var isTabletMode = NotebookShapeHelper.IsInTabletLikeMode();
                // Nullable: null means the topology could not be read. The branches below then
                // treat it like a non-external mode.
                var projectionMode = ProjectionModeHelper.GetCurrentProjectionMode();
                if (isTabletMode)
                {
                    LogHelper.WriteBgLog(message: "Device is in tablet-like mode, skipping dynamic wallpaper application.", logname: LogType.BgInfo);
                }
                else
                {
                    // Decision table: tablet-like goes to no player; EXTERNAL goes to no player;
                    // unknown (null) or any other topology goes to EnsurePlayerView.
                    if (projectionMode.HasValue && projectionMode.Value == NativeMethods.DISPLAYCONFIG_TOPOLOGY_ID.EXTERNAL)
                    {
                        LogHelper.WriteBgLog(message: "Current projection mode is EXTERNAL, skipping dynamic wallpaper application.", logname: LogType.BgInfo);
                    }
                    else if (!projectionMode.HasValue)
                    {
                        LogHelper.WriteBgLog(message: "Failed to get projection mode, applying dynamic wallpaper as default behavior.", logname: LogType.BgWarn);
                        EnsurePlayerView(_assetPath);
                    }
                    else
                    {
                        EnsurePlayerView(_assetPath);
                    }
                }
                // Created in every branch, including tablet and EXTERNAL, so a later exit from
                // tablet mode can still start playback.
                EnsureSlateMonitor();
                // Subscribed last, after _helper and _assetPath exist, because the handler depends
                // on both.
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
            }
            catch (Exception ex)
            {
                // Any failure above, including the static wallpaper call, ends the process with
                // exit code -1.
                LogHelper.WriteBgLog(message: $"Startup failure: " + ex,
                                     logname: LogType.BgError);
                Shutdown(-1);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Returns true and sets the asset paths only for about 16:9 or 16:10. It returns false for
        /// any other ratio or on an exception. Example: 1920/1200 = 1.6 picks Assets\16_10, while
        /// 2560/1080 ≈ 2.370 matches neither and returns false.
        /// </summary>
        private bool ConfigAssetPathByMonitorResolution()
        {
            try
            {
                // Calculate current screen aspect ratio
                double screenAspectRatio = SystemParameters.PrimaryScreenWidth / SystemParameters.PrimaryScreenHeight;

                // Target aspect ratios for 16:9 and 16:10
                const double targetRatio16_9 = 16.0 / 9.0;    // ≈ 1.7777777777777777
                const double targetRatio16_10 = 16.0 / 10.0;  // = 1.6

                // Allow for minor floating point differences
                if (Math.Abs(screenAspectRatio - targetRatio16_9) < 0.01)  // 16:9 aspect ratio, use 16x9 assets
                {
                    _assetPath = @"Assets\16_9";
                }
                else if (Math.Abs(screenAspectRatio - targetRatio16_10) < 0.01)  // 16:10 aspect ratio, use 16x10 assets
                {
                    _assetPath = @"Assets\16_10";
                }
                else
                {
                    // Unsupported aspect ratio
                    return false;
                }
                // Combine yields BaseDirectory\Assets\16_9\static.jpg or the 16_10 equivalent.
                _staticWallpaperPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _assetPath, _staticImage);
                LogHelper.WriteBgLog(logname: LogType.BgInfo, message: _staticWallpaperPath);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog(message: $"{ex}",
                                     logname: LogType.BgError);
                return false;
            }
        }

        /// <summary>
        /// Idempotent: a second call keeps the existing monitor window. If construction fails, the
        /// field may keep a window whose Initialize logged its own error.
        /// </summary>
        private void EnsureSlateMonitor()
        {
            if (_slateMonitorWindow != null)
                return;

            try
            {
                // Passes this App so the monitor can read and change _playerView, _assetPath and
                // EnsurePlayerView directly.
                _slateMonitorWindow = new SlateModeMonitorWindow(this);
                _slateMonitorWindow.Initialize();
            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog(
                    logname: LogType.BgError,
                    message: $"Failed to create SlateModeMonitorWindow in App: {ex}");
            }
        }

        /// <summary>
        /// Shared by startup, the slate monitor and the display-change path. It drops a stale
        /// reference, creates the window through the helper if none exists, and otherwise only
        /// makes sure the existing one is visible.
        /// </summary>
        internal void EnsurePlayerView(string assetPath)
        {
            // If existing PlayerView was closed, drop its reference
            if (_playerView is not null && !_playerView.IsLoaded)
            {
                try
                {
                    _playerView.UserSetWindowsWallpaper -= App_UserSetWindowsWallpaper;
                    _playerView.Closed -= PlayerView_Closed;
                }
                catch
                {
                }

                _playerView = null;
                LogHelper.WriteBgLog(message: "EnsurePlayerView: existing PlayerView is closed, reset to null.", logname: LogType.BgInfo);
            }

            // _helper is null before startup creates it and after Cleanup clears it. In both
            // states no window is created.
            if (_helper is null)
            {
                LogHelper.WriteBgLog(message: "EnsurePlayerView called but _helper is null.", logname: LogType.BgError);
                return;
            }

            // Case 1: no PlayerView instance, create and show
            if (_playerView is null)
            {
                // SetDynamicWallpaper can return null. The field then stays null, and the next
                // call tries to create the window again.
                _playerView = _helper.SetDynamicWallpaper(assetPath);
                if (_playerView is not null)
                {
                    // Both handlers are attached here and detached in PlayerView_Closed, in
                    // Cleanup or above, so each window is subscribed only once.
                    _playerView.UserSetWindowsWallpaper += App_UserSetWindowsWallpaper;
                    _playerView.Closed += PlayerView_Closed;
                    LogHelper.WriteBgLog(message: "PlayerView created by EnsurePlayerView.", logname: LogType.BgInfo);
                }
                else
                {
                    LogHelper.WriteBgLog(message: "EnsurePlayerView failed: SetDynamicWallpaper returned null.", logname: LogType.BgError);
                }
                return;
            }

            // Case 2: PlayerView instance exists, ensure it is visible
            try
            {
                // An existing but hidden window (for example, hidden by tablet or EXTERNAL
                // handling) is shown again rather than rebuilt.
                if (!_playerView.IsVisible)
                {
                    _playerView.Show();
                    LogHelper.WriteBgLog(message: "EnsurePlayerView: existing PlayerView shown.", logname: LogType.BgInfo);
                }
                else
                {
                    LogHelper.WriteBgLog(message: "EnsurePlayerView: PlayerView already visible, no action.", logname: LogType.BgInfo);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog(message: "EnsurePlayerView: error when showing existing PlayerView: " + ex, logname: LogType.BgError);
            }
        }

        /// <summary>
        /// Used after a display change when the topology is not EXTERNAL. It ensures a window
        /// exists and is visible, then resizes it to the current screens. Any exception is logged
        /// and not rethrown.
        /// </summary>
        private void HandleNonExternalProjectionMode(string assetPath)
        {
            try
            {
                if (_playerView is null || !_playerView.IsLoaded)
                {
                    EnsurePlayerView(assetPath);
                }
                if (!_playerView.IsVisible)
                {
                    _playerView.Show();
                }
                // In this scenario, we also would like to resize as the session is Remote or connect to change.
                _helper!.UpdateDynamicWallpaperWindowSize(_playerView);

            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog(message: $"{ex}", logname: LogType.BgError);
            }
        }

        /// <summary>
        /// Raised when the player window closes on its own. Clearing the field makes the next
        /// EnsurePlayerView create a fresh window instead of showing a dead one.
        /// </summary>
        private void PlayerView_Closed(object? sender, EventArgs e)
        {
            try
            {
                if (_playerView is not null)
                {
                    _playerView.UserSetWindowsWallpaper -= App_UserSetWindowsWallpaper;
                    _playerView.Closed -= PlayerView_Closed;
                }
            }
            catch
            {
            }

            _playerView = null;
            LogHelper.WriteBgLog(message: "PlayerView_Closed: _playerView set to null.", logname: LogType.BgInfo);
        }

        /// <summary>
        /// Raised by the player when the user picks their own wallpaper. Cleanup runs before
        /// Shutdown, so OnExit's later Cleanup call returns at once because of _isCleaningUp.
        /// </summary>
        private void App_UserSetWindowsWallpaper(object? sender, EventArgs e)
        {
            try
            {
                LogHelper.WriteBgLog(
                    message: "User set their own wallpaper, closing PlayerView...",
                    logname: LogType.BgInfo);

                Cleanup();
                Shutdown();
            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog(
                    message: "Error in App_UserSetWindowsWallpaper: " + ex,
                    logname: LogType.BgError);
            }
        }

        /// <summary>
        /// Re-evaluates tablet state and topology after any display change, then hides the player
        /// or shows, resizes and reattaches it.
        /// </summary>
        private async void SystemEvents_DisplaySettingsChanged(object? sender, EventArgs e)
        {
            try
            {
                LogHelper.WriteBgLog(message: "Display settings changed, reapplying wallpaper...", logname: LogType.BgInfo);

                // Wait for the previous render or other operations to complete to avoid race conditions
                await _sem.WaitAsync().ConfigureAwait(true);
                try
                {
                    // Wait a bit for the system screen configuration to stabilize
                    await Task.Delay(500).ConfigureAwait(true);

                    // First refresh the monitor information
                    try
                    {
                        // Refreshes first so that the later resize and reattach use the updated
                        // monitor list.
                        _helper?.RefreshScreens();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteBgLog(
                            message: "Error refreshing screens after display change: " + ex,
                            logname: LogType.BgError);
                    }

                    var isTabletMode = NotebookShapeHelper.IsInTabletLikeMode();
                    LogHelper.WriteBgLog(message: "IsTabletMode after display change: " + isTabletMode, logname: LogType.BgInfo);

                    var projectionMode = ProjectionModeHelper.GetCurrentProjectionMode();

                    if (!isTabletMode)
                    {
                        // With EXTERNAL topology the window is only hidden, not closed, so
                        // switching back can show it again without re-creating it.
                        if (projectionMode.HasValue && projectionMode.Value == NativeMethods.DISPLAYCONFIG_TOPOLOGY_ID.EXTERNAL)
                        {
                            LogHelper.WriteBgLog(message: "Current projection mode is EXTERNAL after display change, skipping dynamic wallpaper application.", logname: LogType.BgInfo);

                            try
                            {
                                if (_playerView is not null && _playerView.IsVisible)
                                {
                                    _playerView.Hide();
                                }
                            }
                            catch (Exception hideEx)
                            {
                                LogHelper.WriteBgLog(
                                    message: "Error hiding PlayerView after display change: " + hideEx,
                                    logname: LogType.BgError);
                            }

                            // Returning inside the try still runs the finally block, so the
                            // semaphore is always released.
                            return;
                        }

                        if (!projectionMode.HasValue)
                        {
                            LogHelper.WriteBgLog(message: "Failed to get projection mode after display change, applying dynamic wallpaper as default behavior.", logname: LogType.BgWarn);
                        }

                        // _assetPath was set during startup before this handler was subscribed.
                        HandleNonExternalProjectionMode(_assetPath!);

                        try
                        {
                            // Runs after HandleNonExternalProjectionMode so that it receives the
                            // window that method created or showed.
                            _helper?.ReattachDynamicWallpaper(_playerView);
                        }
                        catch (Exception reEx)
                        {
                            LogHelper.WriteBgLog(
                                message: "Error reattaching wallpaper after display change: " + reEx,
                                logname: LogType.BgError);
                        }
                    }
                    else
                    {
                        // In tablet-like mode the player is hidden, not closed. The slate monitor
                        // shows it again when the mode flips back.
                        LogHelper.WriteBgLog(message: "Device is in tablet-like mode after display change, skipping dynamic wallpaper application.", logname: LogType.BgInfo);
                        try
                        {
                            if (_playerView is not null && _playerView.IsVisible)
                            {
                                _playerView.Hide();
                            }
                        }
                        catch (Exception hideEx)
                        {
                            LogHelper.WriteBgLog(
                                message: "Error hiding PlayerView after display change: " + hideEx,
                                logname: LogType.BgError);
                        }
                    }
                }
                finally
                {
                    // The release sits in finally so an exception or early return cannot leave
                    // later display-change events waiting forever. The returned previous count is
                    // discarded.
                    _ = _sem.Release();
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog(
                    message: "DisplaySettingsChanged handler error: " + ex,
                    logname: LogType.BgError);
            }
        }

        /// <summary>
        /// Invisible window that listens for ConvertibleSlateMode changes in the App process.
        /// </summary>
        private sealed class SlateModeMonitorWindow : Window
        {
            /// <summary>
            /// Back-reference to the owning App, used to reach its private player state from the
            /// message hook.
            /// </summary>
            private readonly App _app;
            private System.Windows.Interop.HwndSource? _source;
            /// <summary>
            /// WM_SETTINGCHANGE is the Win32 message broadcast when a system setting changes. Its
            /// lParam may point to a string naming the changed area.
            /// </summary>
            private const int WM_SETTINGCHANGE = 0x001A;

            /// <summary>
            /// A zero-size, fully transparent window parked at -10000,-10000 and hidden, so the
            /// Show in Initialize creates a handle without anything appearing on screen. WPF
            /// requires WindowStyle.None when AllowsTransparency is true.
            /// </summary>
            public SlateModeMonitorWindow(App app)
            {
                _app = app ?? throw new ArgumentNullException(nameof(app));
                ShowInTaskbar = false;
                WindowStyle = WindowStyle.None;
                AllowsTransparency = true;
                Opacity = 0;
                Width = 0;
                Height = 0;
                Top = -10000;
                Left = -10000;
                Visibility = Visibility.Hidden;
            }

            /// <summary>
            /// Handlers are attached before Show so that SourceInitialized fires during Show and
            /// installs the hook. Show then Hide creates the HWND and keeps it alive while the
            /// window stays hidden.
            /// </summary>
            public void Initialize()
            {
                try
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    SourceInitialized += OnSourceInitialized;
                    Closed += OnClosed;
                    Loaded += OnLoaded;

                    // Show and immediately hide so the window handle is created.
                    Show();
                    Hide();

                    // Apply initial mode state based on current registry value.
                    ApplySlateMode(NotebookShapeHelper.IsInTabletLikeMode());
                }
                catch (Exception ex)
                {
                    LogHelper.WriteBgLog(
                        logname: LogType.BgError,
                        message: $"SlateModeMonitorWindow (App) init failed: {ex}");
                }
            }

            private void OnLoaded(object? sender, RoutedEventArgs e)
            {
                // Nothing special here; we keep the window hidden.
            }

            /// <summary>
            /// Runs once the HWND exists; the hook then receives every message for that window.
            /// </summary>
            private void OnSourceInitialized(object? sender, EventArgs e)
            {
                _source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                _source?.AddHook(WndProc);
            }

            /// <summary>
            /// Removes the hook and the window's own handlers. Errors from RemoveHook are ignored
            /// so the unsubscribing still happens.
            /// </summary>
            private void OnClosed(object? sender, EventArgs e)
            {
                try
                {
                    _source?.RemoveHook(WndProc);
                }
                catch
                {
                }

                SourceInitialized -= OnSourceInitialized;
                Loaded -= OnLoaded;
                Closed -= OnClosed;
            }

            /// <summary>
            /// Reacts only to WM_SETTINGCHANGE whose area string is ConvertibleSlateMode, compared
            /// case-insensitively. A zero lParam gives a null string that does not match.
            /// </summary>
            private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
            {
                if (msg == WM_SETTINGCHANGE)
                {
                    var area = Marshal.PtrToStringAuto(lParam);
                    if (string.Equals(area, "ConvertibleSlateMode", StringComparison.OrdinalIgnoreCase))
                    {
                        var isTabletMode = NotebookShapeHelper.IsInTabletLikeMode();
                        LogHelper.WriteBgLog(
                          
                            logname: LogType.BgInfo,
                            message: $"[App SlateMonitor] ConvertibleSlateMode changed. IsTabletMode={isTabletMode}");
                        ApplySlateMode(isTabletMode);
                        // Marked handled only for the slate-mode area. Every message returns
                        // IntPtr.Zero, and other messages keep handled unchanged.
                        handled = true;
                    }
                }

                return IntPtr.Zero;
            }

            /// <summary>
            /// Tablet-like mode hides a visible player and never creates one. Non-tablet mode
            /// creates a player if none is loaded, or else shows the existing one.
            /// </summary>
            private void ApplySlateMode(bool isTabletMode)
            {
                try
                {
                    if (_app is null) return;

                    if (isTabletMode)
                    {
                        // Tablet-like: hide dynamic wallpaper if it is visible
                        if (_app._playerView is not null)
                        {
                            try
                            {
                                if (_app._playerView.IsVisible)
                                {
                                    _app._playerView.Hide();
                                    LogHelper.WriteBgLog(
                                        
                                        logname: LogType.BgInfo,
                                        message: "[App SlateMonitor] Hide PlayerView due to tablet-like mode.");
                                }
                            }
                            catch (Exception exHide)
                            {
                                LogHelper.WriteBgLog(
                                   
                                    logname: LogType.BgError,
                                    message: $"[App SlateMonitor] Error hiding PlayerView: {exHide}");
                            }
                        }
                        else
                        {
                            LogHelper.WriteBgLog(
                               
                                logname: LogType.BgInfo,
                                message: "[App SlateMonitor] In tablet-like mode and PlayerView not created. No action.");
                        }
                    }
                    else
                    {
                        // Non tablet-like: ensure dynamic wallpaper is shown
                        if (_app._playerView is null || !_app._playerView.IsLoaded)
                        {
                            LogHelper.WriteBgLog(
                               
                                logname: LogType.BgInfo,
                                message: "[App SlateMonitor] Non-tablet mode and PlayerView is null or closed. Creating PlayerView...");

                            _app.EnsurePlayerView(_app._assetPath!);
                        }
                        else
                        {
                            try
                            {
                                _app._playerView.Show();
                                LogHelper.WriteBgLog(
                                 
                                    logname: LogType.BgInfo,
                                    message: "[App SlateMonitor] Non-tablet mode: showing existing PlayerView.");
                            }
                            catch (Exception exShow)
                            {
                                LogHelper.WriteBgLog(
                                    
                                    logname: LogType.BgError,
                                    message: $"[App SlateMonitor] Error showing existing PlayerView: {exShow}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.WriteBgLog(
                        
                        logname: LogType.BgError,
                        message: $"[App SlateMonitor] ApplySlateMode error: {ex}");
                }
            }
        }

        /// <summary>
        /// Cleanup runs inside try/finally so base.OnExit always runs, even if Cleanup throws.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                Cleanup();
            }
            finally
            {
                base.OnExit(e);
            }
        }

        /// <summary>
        /// Tears down in order: system event first, then monitor window, then player, semaphore and
        /// helper, and finally the saved setting. Every step except the settings save swallows or
        /// logs its own exception so the rest still run.
        /// </summary>
        private void Cleanup()
        {
            if (_isCleaningUp)
                return;

            _isCleaningUp = true;

            LogHelper.WriteBgLog(
                message: "App cleanup initiated.",
                logname: LogType.BgInfo);

            // Unsubscribe from system events
            try
            {
                // Unsubscribed first because SystemEvents is static and would otherwise keep
                // calling this App during and after cleanup.
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
            }
            catch { }


            // Close monitors created by this application instance
            try
            {
                _slateMonitorWindow?.Close();
                _slateMonitorWindow = null;
            }
            catch { }

            // Clean up PlayerView
            if (_playerView is not null)
            {
                try
                {
                    // Handlers are detached before Close so PlayerView_Closed does not run during
                    // cleanup. The field is cleared below instead.
                    _playerView.UserSetWindowsWallpaper -= App_UserSetWindowsWallpaper;
                }
                catch { }

                try
                {
                    _playerView.Closed -= PlayerView_Closed;
                }
                catch { }

                try
                {
                    if (_playerView.IsLoaded)
                    {
                        _playerView.Close();
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.WriteBgLog(
                        message: "Error closing PlayerView: " + ex,
                        logname: LogType.BgError);
                }

                _playerView = null;
            }

            // Release semaphore
            try
            {
                // Disposed only after the display-change handler is unsubscribed, so no new
                // handler can start waiting on it.
                _sem.Dispose();
            }
            catch { }

            // Clean up WallpaperHelper
            _helper = null;

            // Reset startup setting: only the dynamic wallpaper state is reset
            var appData = DynamicWallpaperStorageDataHelper.GetAppData();
            // Settings are re-read rather than reused from startup. Only IsDynamicWallpaperOn
            // changes; every other field is written back as read.
            if (appData is not null)
            {
                appData.IsDynamicWallpaperOn = false;
                DynamicWallpaperStorageDataHelper.SetAppData(appData);
            }

            LogHelper.WriteBgLog(
                message: "App cleanup completed.",
                logname: LogType.BgInfo);
        }
        #endregion
    }
}
