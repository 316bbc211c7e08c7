/*
 * Lets the user pick one of four wallpaper themes kept under Assets in the application folder,
 * each with a static.jpg and a dynamic.mp4. The window is its own DataContext, so XAML bindings
 * read the four preview paths from Source1–Source4. A button click sets the theme's image as the
 * Windows desktop wallpaper, starts a video player for its clip, finds the player's main window
 * and hands it to WorkerWUtility to attach to the desktop. The click also subscribes to session
 * switches, so that unlocking the session restarts the player with the last chosen clip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using DynamicWallpaper.Properties;

namespace DynamicWallpaper;

/// <summary>
/// Interaction logic for OptionPlus.xaml
/// </summary>
public partial class OptionPlus : Window, INotifyPropertyChanged
{
    /// <summary>
    /// The running player, kept so the next start can kill it; null until the first theme is
    /// chosen.
    /// </summary>
    private Process playerProcess;
    private string _source1;
    /// <summary>
    /// Each Source setter raises PropertyChanged so the bound preview image refreshes.
    /// </summary>
    public string Source1
    {
        get { return _source1; }
        set
        {
            _source1 = value;
            OnPropertyChanged("Source1");
        }
    }
    private string _source2;
    public string Source2
    {
        get { return _source2; }
        set
        {
            _source2 = value;
            OnPropertyChanged("Source2");
        }
    }

    private string _source3;
    public string Source3
    {
        get { return _source3; }
        set
        {
            _source3 = value;
            OnPropertyChanged("Source3");
        }
    }

    private string _source4;
    public string Source4
    {
        get { return _source4; }
        set
        {
            _source4 = value;
            OnPropertyChanged("Source4");
        }
    }

    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Replaced by a new instance each time a player window is attached.
    /// </summary>
    private IXVEVO.DynamicWallpaperBackground.WorkerWUtility worker = new IXVEVO.DynamicWallpaperBackground.WorkerWUtility();
    /// <summary>
    /// Both paths are set only by a button click; the unlock handler reads dynamicWallpaperPath, so
    /// it is null before any click.
    /// </summary>
    string staticWallpaperPath;
    string dynamicWallpaperPath;

    string assetPath = "Assets";

    public OptionPlus()
    {
        InitializeComponent();
        DataContext = this;
        // With the application base folder as root this gives Assets\Concept1\static.jpg beneath
        // it.
        Source1 = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, assetPath, "Concept1", "static.jpg");
        Source2 = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, assetPath, "Concept2", "static.jpg");
        Source3 = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, assetPath, "Concept3", "static.jpg");
        Source4 = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, assetPath, "Concept4", "static.jpg");
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        Button btn = (Button)sender;
        // CommandParameter names the theme folder, e.g. "Concept3" gives
        // Assets\Concept3\static.jpg and Assets\Concept3\dynamic.mp4; a non-string parameter
        // becomes null, which Path.Combine rejects with ArgumentNullException.
        staticWallpaperPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assetPath, btn.CommandParameter as string, "static.jpg");
        dynamicWallpaperPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assetPath, btn.CommandParameter as string, "dynamic.mp4");
        SetStaticWallpaperToFit(staticWallpaperPath);
        SetDynamicWallpaper(dynamicWallpaperPath);
        // Removing before adding keeps exactly one subscription across repeated clicks; removing a
        // handler that is not subscribed does nothing.
        SystemEvents.SessionSwitch -= new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
        SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
    }

    private List<IXVEVO.DynamicWallpaperBackground.DisplayMonitor> GetAllScreensInfo()
    {
        // Monitors are ordered left to right by their left bound.
        return IXVEVO.DynamicWallpaperBackground.DisplayMonitorHelper.GetAllMonitors().OrderBy(s => s.Bounds.Left).ToList();
    }
    private void CreateLiveWallpaperOnInternalDisplay(List<IXVEVO.DynamicWallpaperBackground.DisplayMonitor> orderScreens, IntPtr hwnd)
    {
        IXVEVO.DynamicWallpaperBackground.NativeMethodsWrapper.SetWindowStyles(hwnd);
        // Attaching happens only when a monitor named \\.\DISPLAY1 exists; otherwise the window
        // styles are changed but the window is not attached.
        var mainDisplay = orderScreens.FirstOrDefault(s => s.DeviceName == @"\\.\DISPLAY1");
        if (mainDisplay != null)
        {
            worker = new IXVEVO.DynamicWallpaperBackground.WorkerWUtility();
            worker.AttachToDesktop(hwnd, orderScreens);
        }
    }

    private void SetStaticWallpaperToFit(string wallpaperPath)
    {
        // First call sets the image and saves the setting to the user profile.
        IXVEVO.DynamicWallpaperBackground.NativeMethods.SystemParametersInfo(IXVEVO.DynamicWallpaperBackground.NativeMethods.SPI_SETDESKWALLPAPER, 0, wallpaperPath, IXVEVO.DynamicWallpaperBackground.NativeMethods.SPIF_UPDATEINIFILE);

        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true))
        {
            // The style value is written after the wallpaper has been set, so the following
            // SystemParametersInfo call sets the wallpaper again to apply these registry values.
            key?.SetValue(@"WallpaperStyle", "6");
            key?.SetValue(@"TileWallpaper", "0");
        }
        // Second call adds SPIF_SENDWININICHANGE so running programs are told the setting changed.
        IXVEVO.DynamicWallpaperBackground.NativeMethods.SystemParametersInfo(IXVEVO.DynamicWallpaperBackground.NativeMethods.SPI_SETDESKWALLPAPER, 0, wallpaperPath, IXVEVO.DynamicWallpaperBackground.NativeMethods.SPIF_UPDATEINIFILE | IXVEVO.DynamicWallpaperBackground.NativeMethods.SPIF_SENDWININICHANGE);

    }

    private bool SetDynamicWallpaper(string wallpaperPath)
    {

        var orderScreens = GetAllScreensInfo();
        // Find returns null when no display name contains "Display1", and that null goes to the
        // player unchanged.
        var locationDisplay = orderScreens.Find(d => d.DisplayName.Contains("Display1"));
        IXVEVO.DynamicWallpaperBackground.VideoMpvPlayer player = new IXVEVO.DynamicWallpaperBackground.VideoMpvPlayer(wallpaperPath, locationDisplay);
        // A new theme or an unlock replaces the player that is still running.
        if (playerProcess != null && !playerProcess.HasExited)
        {
            playerProcess.Kill();
        }
        playerProcess = player.Start();
        // Waits up to 2 seconds for the player to become idle, then 500 ms more, blocking the
        // calling UI thread, so its window exists before it is searched for.
        playerProcess.WaitForInputIdle(2000);
        Task.Delay(500).Wait();
        Console.WriteLine(string.Format("Process handle: {0}", playerProcess.SafeHandle));
        IntPtr playerWindowHandle = IXVEVO.DynamicWallpaperBackground.NativeMethodsWrapper.FindMainWindowForProcess((uint)playerProcess.Id);
        // When no window is found the method returns false and the player keeps running without
        // being attached.
        if (!playerWindowHandle.Equals(IntPtr.Zero))
        {
            CreateLiveWallpaperOnInternalDisplay(orderScreens, playerWindowHandle);
            return true;
        }
        return false;
    }

    private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // An exception raised while restarting the player is logged, not shown to the user.
        try
        {
            // Only SessionUnlock acts; every other reason leaves the current player as it is.
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionUnlock:
                    // Reuses the clip path from the last button click.
                    SetDynamicWallpaper(dynamicWallpaperPath);
                    break;
                case SessionSwitchReason.ConsoleConnect:
                    break;
                case SessionSwitchReason.ConsoleDisconnect:
                    break;
                case SessionSwitchReason.RemoteConnect:
                    break;
                case SessionSwitchReason.RemoteDisconnect:
                    break;
                case SessionSwitchReason.SessionLogon:
                    break;
                case SessionSwitchReason.SessionLogoff:
                    break;
                case SessionSwitchReason.SessionLock:
                    break;
                case SessionSwitchReason.SessionRemoteControl:
                    break;
            }
        }
        catch (Exception ex)
        {
            IXVEVO.DynamicWallpaper.Logging.LogHelper.WriteBgLog("Restarting the player on unlock failed: " + ex, IXVEVO.DynamicWallpaper.Logging.LogType.BgError);
        }
    }
}
