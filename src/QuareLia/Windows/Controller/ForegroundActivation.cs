using System;
using System.IO;

namespace QuareLia.Windows.Controller;

/// True while QuareLia is the active application.
///
/// The message pump's foreground detection: when the foreground
/// window changes to a different process, the previous application
/// resigns and the new one becomes active. Our own windows are our
/// own process and are transparent to it.
///
/// One rule decides which windows count as chrome, and it decides
/// from the window class: a shell owned class never includes an app.
/// `CoreWindow` is the one class either of them wears: a Modern app
/// paints its surfaces into one, but the shell builds its surfaces
/// of them too. So the window's image is the tiebreak. A window that
/// is not shown, or that is a floating tool, counts as a menu.
///
/// Every classification answers from a foreground window it was handed.
/// No window is followed, no query of its own is made, and nothing is
/// cached.
internal sealed class ForegroundActivation
{
    private uint ownProcess;
    private const int Topmost = 0x8;
    private const int ToolWindow = 0x80;
    private const int AppWindow = 0x40000;

    private uint previous;

    public ForegroundActivation(uint own)
    {
        this.ownProcess = own;
    }

    /// The controller is the foreground window.
    internal bool Active { get; private set; }

    /// Whether process is the controller's own.
    internal bool IsOwn(uint process) => process == ownProcess;

    /// The process of the application the activation followed to.
    internal uint Application => previous;

    /// Whether a class is one the shell owns: the Start menu, the
    /// taskbar, the notification area's overflow, Alt+Tab and the
    /// quick settings flyouts. `Windows.UI.Core.CoreWindow` is decided
    /// by the window's image, since it is also a Modern app's core
    /// window.
    internal static bool IsShellChrome(string className, Func<string> imagePath)
    {
        // The image path is a delegate so that it is read only when the class is the shared
        // CoreWindow class. Every other class answers from its name alone.
        return className switch
        {
            /// The taskbars and the notification area's overflow.
            "Shell_TrayWnd" => true,
            "Shell_SecondaryTrayWnd" => true,
            "TopLevelWindowForOverflowXamlIsland" => true,
            "NotifyIconOverflowWindow" => true,
            /// The island hosting the Start menu; Alt+Tab; the ForegroundStaging
            /// behind it.
            "XamlExplorerHostIslandWindow" => true,
            "MultitaskingViewFrame" => true,
            "ForegroundStaging" => true,
            /// The battery, network, and volume flyouts, and the quick settings.
            "ControlCenterWindow" => true,
            "Windows.UI.Core.CoreWindow" => IsShellApp(imagePath()),
            _ => false,
        };
    }

    /// Whether a `CoreWindow` belongs to the shell and not to an
    /// application, going by the program the window answers to: the
    /// shell's own live in the `SystemApps` directory under the
    /// Windows folder.
    internal static bool IsShellApp(string path)
    {
        if (path is not null)
        {
            string windows = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
            // An empty Windows folder would make the prefix just SystemApps plus a separator, so
            // such a path is never counted as the shell.
            if (windows != null && windows.Length > 0)
            {
                // The trailing separator keeps a sibling folder whose name merely begins with
                // SystemApps from matching. With a Windows folder of C:\Windows, the prefix is
                // C:\Windows\SystemApps\.
                return path.StartsWith(
                    System.IO.Path.Combine(windows, "SystemApps") + System.IO.Path.DirectorySeparatorChar,
                    System.StringComparison.OrdinalIgnoreCase
                );
            }
        }
        return false;
    }

    /// Whether an extended style is a topmost tool window that is not
    /// an app window.
    internal static bool IsFloatingTool(int extendedStyle)
        => (extendedStyle & (Topmost | ToolWindow | AppWindow)) == (Topmost | ToolWindow);

    /// A foreground window as the query reports it.
    internal readonly record struct ForegroundWindow(
        uint Process,
        bool OwnAppWindow,
        string ClassName,
        bool Shown = true,
        int ExtendedStyle = 0,
        Func<string> ImagePath = null
    );

    /// A window's kind, decided from the window itself, by the one
    /// rule above. Exposed so the rule can be tested as a rule.
    internal WindowKind Classify(ForegroundWindow window)
    {
        // Only a window from another process can be shell chrome, so the helper's own windows
        // never reach the class check. A missing image path becomes a delegate returning null,
        // which IsShellApp treats as not the shell.
        bool shellChrome = window.Process != ownProcess && IsShellChrome(window.ClassName, window.ImagePath ?? (() => null));
        return shellChrome
            ? WindowKind.ShellChrome
            : window.Process != ownProcess
                ? window.Shown && !IsFloatingTool(window.ExtendedStyle)
                    ? WindowKind.Application
                    : WindowKind.Menu
                : window.OwnAppWindow ? WindowKind.QuareLia : WindowKind.QuareLiaChrome;
    }

    /// Where the machine was first found, counting nothing as an
    /// activation. An application seeds the previous process;
    /// QuareLia's own window seeds it as active. Chrome seeds
    /// nothing.
    internal void Seed(ForegroundWindow window)
    {
        switch (Classify(window))
        {
            case WindowKind.Application:
                // A process of zero is never recorded, so previous keeps whatever it held before.
                if (window.Process != 0) previous = window.Process;
                break;
            case WindowKind.QuareLia:
                Active = true;
                previous = ownProcess;
                break;
        }
    }

    /// The moment a foreground change makes. QuareLia's own window
    /// becomes active once; chrome and menus change nothing; any other
    /// window resigns QuareLia and records the application it
    /// followed to.
    internal Moment Next(uint process, WindowKind kind)
    {
        switch (kind)
        {
            case WindowKind.QuareLia:
                // Activation is reported once. A second foreground change to the helper's own
                // window while it is already active yields nothing.
                if (Active) return Moment.None;
                Active = true;
                previous = ownProcess;
                return Moment.ApplicationActivated | Moment.BecameActive;
            case WindowKind.QuareLiaChrome:
            case WindowKind.ShellChrome:
            case WindowKind.Menu:
                return Moment.None;
        }

        // Only an Application kind gets this far. It resigns the helper if the helper was active,
        // and it reports an activation only when the process differs from the one last recorded.
        Moment moment = Moment.None;
        if (Active)
        {
            Active = false;
            moment |= Moment.ResignedActive;
        }
        // Returning from the helper to the same application it left resigns without reporting
        // ApplicationActivated, because previous still holds that process only if the helper never
        // became active in between. Becoming active sets previous to the helper's own process.
        if (process != 0 && process != previous)
        {
            previous = process;
            moment |= Moment.ApplicationActivated;
        }
        return moment;
    }

    /// <summary>
    /// The values are bits so that a single change can carry both ResignedActive and
    /// ApplicationActivated.
    /// </summary>
    [Flags]
    internal enum Moment
    {
        None = 0,
        ApplicationActivated = 1,
        BecameActive = 2,
        ResignedActive = 4,
    }

    internal enum WindowKind
    {
        Application,
        QuareLia,
        QuareLiaChrome,
        ShellChrome,
        Menu,
    }

}
