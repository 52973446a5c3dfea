using System.Windows;

namespace StorageDocks;

/// <summary>
/// The start: App.xaml opens MainWindow, which reads "--scan &lt;path&gt;" itself.
/// </summary>
public partial class App : Application
{
}
