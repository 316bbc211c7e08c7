using System.Windows;

namespace DynamicWallpaper;

/// <summary>
/// Interaction logic for App.xaml: its StartupUri opens the OptionPlus window.
/// </summary>
public partial class App : Application
{
}
