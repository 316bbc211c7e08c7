/*
 * Hosts a WebView2 that plays an HTML player page from a local asset folder, and watches window
 * messages and session events around it. The constructor stores the asset folder and subscribes to
 * SourceInitialized and Loaded. SourceInitialized installs a window-procedure hook that, on each
 * WM_SETTINGCHANGE, compares the registry wallpaper path with the app's static image. Loaded
 * creates the WebView2 environment, maps the asset folder to a virtual host and navigates to
 * player.html. Each successful navigation raises WebViewInitialized and subscribes to session
 * switches so the video replays on unlock, while JSON messages from the page can undo a
 * minimize-all when the video ends.
 */
namespace IXVEVO.DynamicWallpaperBackground
{
    #region Using Directives

    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Interop;

    using IXVEVO.DynamicWallpaper.Logging;

    using Microsoft.Win32;
    using Microsoft.Web.WebView2.Wpf;
    using Microsoft.Web.WebView2.Core;
    using Newtonsoft.Json;
    #endregion

    /// <summary>
    /// Interaction logic for PlayerView.xaml.
    /// </summary>
    public partial class PlayerView : Window
    {
        /// <summary>
        /// The file name joined to the base directory and asset path to form the wallpaper path
        /// this app counts as its own.
        /// </summary>
        private string _staticImage = "static.jpg";
        private string _dynamicVideo = "dynamic.webm";
        /// <summary>
        /// Guards InitializeWebViewAsync so the event handlers and host mapping are set up only
        /// once per window.
        /// </summary>
        private bool _webViewInitialized = false;
        private bool _isClosing = false;

        // Raised when the user sets their own Windows wallpaper
        public event EventHandler UserSetWindowsWallpaper;
        /// <summary>
        /// Raised from NavigationCompleted, so it fires again after every successful re-navigation
        /// to player.html, such as the restart after a render process failure.
        /// </summary>
        public event EventHandler WebViewInitialized;

        private const int WM_SETTINGCHANGE = 0x001A;
        private const int WM_WINDOWPOSCHANGED = 0x0047;

        private string _assetPath;
        /// <summary>
        /// Starts with one slot, so session-switch handlers run one at a time even when events
        /// arrive while a script call is still pending.
        /// </summary>
        private SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        public PlayerView(string assetPath)
        {
            InitializeComponent();
            _assetPath = assetPath;

            SourceInitialized += PlayerView_SourceInitialized;
            Loaded += PlayerView_Loaded;
        }

        /// <summary>
        /// The catch is needed because an exception escaping this async void handler would be
        /// rethrown on the dispatcher.
        /// </summary>
        private async void PlayerView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await InitializeWebViewAsync();
            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog($"WebView2 init failed: {ex}");
            }
        }

        private void PlayerView_SourceInitialized(object sender, EventArgs e)
        {
            // Add hook to intercept settings change
            var source = PresentationSource.FromVisual(this) as HwndSource;
            // If the presentation source is not an HwndSource, no hook is added and wallpaper
            // changes go unnoticed.
            source?.AddHook(WndProcHook);
        }

        private IntPtr WndProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SETTINGCHANGE)
            {
                var wallpaperPath = GetCurrentWallpaperPath();
                // The comparison is an ordinal string match, so a path that differs only in case
                // or separators still counts as a user-set wallpaper.
                var appWallpaperPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _assetPath, _staticImage);

                if (wallpaperPath != appWallpaperPath)
                {
                    LogHelper.WriteBgLog($"[{DateTime.Now:HH:mm:ss}] User set their owned wallpaper");
                    UserSetWindowsWallpaper?.Invoke(this, EventArgs.Empty);
                }
            }

            // Returns zero without setting handled, so WPF and other hooks still process every
            // message.
            return IntPtr.Zero;
        }

        private string GetCurrentWallpaperPath()
        {
            const string KEY_PATH = @"Control Panel\Desktop";
            const string VALUE_NAME = "Wallpaper";

            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(KEY_PATH))
                {
                    if (key != null)
                    {
                        // A missing Wallpaper value yields "No config", which never equals the app
                        // path, so the event fires.
                        return key.GetValue(VALUE_NAME)?.ToString() ?? "No config";
                    }
                }
            }
            catch (Exception e)
            {
                // The exception text is returned in place of a path, so a failed registry read
                // also makes the caller raise UserSetWindowsWallpaper.
                return e.Message ?? "";
            }

            return "Cannot read";
        }

        private async Task InitializeWebViewAsync()
        {
            // Set only after the core has been created, so a failed attempt may be run again.
            if (_webViewInitialized)
            {
                return;
            }

            // Log runtime availability
            try
            {
                var version = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
                LogHelper.WriteBgLog("WebView2 runtime: " + (version ?? "not found"));
            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog($"GetAvailableBrowserVersionString failed: {ex}");
            }

            // Explicit user data folder in LocalAppData (WOW-safe)
            var userDataDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "IXVEVO.DynamicWallpaperBackground", "WebView2UserData");
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(userDataDir);

            // Helpful flags
            var options = new CoreWebView2EnvironmentOptions(
                additionalBrowserArguments: "--disable-session-crashed-bubble " +
                                            "--incognito " +
                                            "--disable-restore-session-state " +
                                            "--disable-http-cache " +
                                            "--disable-accelerated-video-decode");

            // A null browser folder makes WebView2 use the installed runtime rather than a fixed
            // one.
            var env = await CoreWebView2Environment.CreateAsync(null, userDataDir, options);

            // Begin init with env and wait with timeout
            var initTask = webView.EnsureCoreWebView2Async(env);
            // If the 20 s timeout wins, initTask is still awaited, so the handlers and navigation
            // are set up once it completes.
            var completed = await Task.WhenAny(initTask, Task.Delay(TimeSpan.FromSeconds(20)));
            if (completed != initTask)
            {
                await initTask;
            }

            if (webView?.CoreWebView2 == null)
            {
                return;
            }

            _webViewInitialized = true;

            // Attached only on this first successful pass, because the flag set above stops later
            // calls from reaching here.
            webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            webView.CoreWebView2.NavigationCompleted += (s, e) =>
            {
                if (!e.IsSuccess)
                {
                    LogHelper.WriteBgLog($"WebView2 navigation to player.html failed with error code {e.WebErrorStatus}", LogType.Exception);
                    return;
                }

                // Navigation successful, notify that WebView is ready
                WebViewInitialized?.Invoke(this, EventArgs.Empty);
                // Removing before adding keeps exactly one subscription even though this runs
                // after every successful navigation.
                SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
                SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            };

            // Restart player.html (keeps WebView alive)
            webView.CoreWebView2.ProcessFailed += async (s, args) =>
            {
                LogHelper.WriteBgLog($"WebView2 ProcessFailed: Kind={args.ProcessFailedKind}, Reason={args.Reason}", LogType.Exception);
                // Other failure kinds, such as a browser process exit, are only logged, with no
                // restart.
                if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                    args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive ||
                    args.ProcessFailedKind == CoreWebView2ProcessFailedKind.FrameRenderProcessExited)
                {
                    // Marshals the navigation onto the window's dispatcher, which CoreWebView2
                    // calls require.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        webView.CoreWebView2.Navigate("https://app.assets.local/player.html");
                    });
                }
            };

            // Map as a trusted folder so navigation isn’t blocked
            var assetFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _assetPath);
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "app.assets.local", assetFolder, CoreWebView2HostResourceAccessKind.Allow);

            webView.CoreWebView2.Navigate("https://app.assets.local/player.html");
        }

        /// <inheritdoc/>
        protected override void OnClosed(EventArgs e)
        {
            _isClosing = true;
            // SystemEvents is static and keeps a reference to its handlers, so unsubscribing here
            // lets the closed window be released.
            SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            SourceInitialized -= PlayerView_SourceInitialized;
            Loaded -= PlayerView_Loaded;
            base.OnClosed(e);
        }

        private async void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Acquired before the try block, so the finally always has a slot to give back.
            await _semaphoreSlim.WaitAsync();
            try
            {
                if (e.Reason == SessionSwitchReason.SessionUnlock)
                {
                    if (webView?.CoreWebView2 != null)
                    {
                        await webView.CoreWebView2.ExecuteScriptAsync("replayVideo();");
                    }

                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog(ex.ToString());
            }
            finally
            {
                // The count check prevents releasing more than the single slot, which would throw
                // SemaphoreFullException.
                if (_semaphoreSlim.CurrentCount == 0)
                {
                    _semaphoreSlim.Release();
                }
            }
        }

        public IntPtr GetWindowHandle()
        {
            // Returns IntPtr.Zero until the native window has been created.
            return new WindowInteropHelper(this).Handle;
        }

        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Throws if the page posted a non-string message; the catch below logs that case.
                var message = e.TryGetWebMessageAsString();
                LogHelper.WriteBgLog("Received message from WebView: " + message);

                // Parse the message and handle any messages from the WebView
                dynamic messageObject = Newtonsoft.Json.JsonConvert.DeserializeObject(message);

                // Check if it's the video ended event
                if (messageObject?.type == "event" && messageObject?.name == "videoEnded")
                {
                    LogHelper.WriteBgLog("Video ended event received from player.html");
                    // Handle video ended event

                    if (IconStatusHelper.IsMinimizedAll())
                    {
                        // Runs only when IconStatusHelper reports that all windows are minimized.
                        IconStatusHelper.UndoMinimizeAll();
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteBgLog("Error processing WebView message: " + ex.Message, LogType.Exception);
            }
        }
    }
}
