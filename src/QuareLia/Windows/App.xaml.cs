using System.Windows;

namespace QuareLia.Windows;

/// <summary>The tray application: creates the app's services on the UI thread and disposes them on exit.</summary>
public partial class App : Application
{
}
