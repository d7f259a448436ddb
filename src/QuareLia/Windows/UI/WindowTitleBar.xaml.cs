/*
 * Gives the enclosing window minimize and close buttons and lets callers show or hide the
 * wordmark.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuareLia.Windows.UI;

/// <summary>Custom title bar with minimize and close buttons and an optional wordmark.</summary>
public partial class WindowTitleBar : UserControl
{
    public WindowTitleBar()
    {
        InitializeComponent();
    }

    public bool ShowsWordmark
    {
        get => Wordmark.Visibility == Visibility.Visible;
        // The setter shows or hides Rule together with the wordmark; the getter reads only the
        // wordmark.
        set => Wordmark.Visibility = Rule.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnMinimize(object sender, RoutedEventArgs e)
    {
        // Does nothing when the control is not inside a window.
        if (Window.GetWindow(this) is { } window) window.WindowState = WindowState.Minimized;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // Closes the window through the system command rather than by setting its state.
        if (Window.GetWindow(this) is { } window) SystemCommands.CloseWindow(window);
    }
}
