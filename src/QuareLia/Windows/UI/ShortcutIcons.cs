using System.IO;
using System.Runtime.InteropServices;
using QuareLia.Windows.Controller;
using Velopack.Windows;
using Windows.Win32;
using Windows.Win32.UI.Shell;

namespace QuareLia.Windows.UI;

/// <summary>
/// Keeps the Start-menu and taskbar shortcut icons on the app icon that
/// matches the theme.
///
/// Only the icon is edited: target, arguments and everything else on a
/// shortcut stay as the installer wrote them.
/// </summary>
static class ShortcutIcons
{
    /// <summary>
    /// Lets one walk over the shortcuts run at a time, so two theme changes in
    /// quick succession do not edit the same shortcuts at once.
    /// </summary>
    static readonly object Gate = new object();

    /// <summary>
    /// Points the installed app's shortcuts at this theme's icon, and keeps
    /// pointing them every time the theme changes. When the app is not
    /// installed, this does nothing.
    /// </summary>
    internal static void Follow(WindowsTheme theme)
    {
        var layout = InstallLayout.Current;
        if (!layout.IsInstalled)
            return;
        // Every executable an install's shortcuts may start: the launcher and
        // the installed executable.
        var targets = new[] { AppIntegration.LauncherPath, layout.Executable };
        void onTheme(object? sender, EventArgs e) =>
            Task.Run(() =>
            {
                lock (Gate)
                { // run off the UI thread
                    var icon = Path.Combine(layout.AppDirectory, ThemeIconResources.AppIconFile(theme.IsDark));
                    try
                    {
                        var edited = Point(Folders(), targets, icon);
                        foreach (var path in edited)
                            Notify(path);
                        if (edited.Count > 0)
                            DevelopmentDiagnostics.NoticeLineFor("shortcuts",
                                $"pointed {edited.Count} at {Path.GetFileName(icon)}");
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    {
                        DevelopmentDiagnostics.ErrorLineFor("shortcuts",
                            "could not look for shortcuts: " + error.GetType().Name);
                    }
                }
            });
        onTheme(null, EventArgs.Empty);
        theme.Changed += onTheme;
    }

    /// <summary>
    /// The folders that hold the app's shortcuts, with whether each is walked
    /// recursively: the Start-menu programs tree, and the taskbar pins folder
    /// on its own.
    /// </summary>
    static IEnumerable<(string Path, bool Recurse)> Folders()
    {
        return
        [
            (Environment.GetFolderPath(Environment.SpecialFolder.Programs), true),
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar"), false),
        ];
    }

    /// <summary>
    /// Every shortcut under the folders whose target is one of the install's
    /// executables, pointed at the icon file that holds the theme's icon,
    /// returning the shortcuts that were edited. Shortcuts that already point
    /// at the icon, and all others, are left untouched.
    /// </summary>
    internal static List<string> Point(IEnumerable<(string Path, bool Recurse)> folders,
        IReadOnlyCollection<string> targets, string icon)
    {
        var edited = new List<string>();
        var walk = new EnumerationOptions { IgnoreInaccessible = true };
        foreach (var (folder, recurse) in folders)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                continue;
            walk.RecurseSubdirectories = recurse;
            foreach (var path in Directory.EnumerateFiles(folder, "*.lnk", walk))
            {
                try
                {
                    using var link = new ShellLink(path);
                    if (!targets.Any(target => InstallLayout.SamePath(link.Target, target)))
                        continue;
                    if (InstallLayout.SamePath(link.IconPath, icon) && link.IconIndex == 0)
                        continue;
                    link.IconPath = icon;
                    link.IconIndex = 0;
                    link.Save();
                    edited.Add(path);
                }
                catch (Exception error) when (error is
                    COMException or IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // A shortcut that is locked or gone does not stop the walk.
                    DevelopmentDiagnostics.ErrorLineFor("shortcuts",
                        $"could not point {Path.GetFileName(path)} at the icon: " + error.GetType().Name);
                }
            }
        }
        return edited;
    }

    /// <summary>
    /// Tells the shell a shortcut changed, so it shows the new icon.
    /// </summary>
    private static unsafe void Notify(string path)
    {
        fixed (char* p = path)
            PInvoke.SHChangeNotify(SHCNE_ID.SHCNE_UPDATEITEM, SHCNF_FLAGS.SHCNF_PATHW, p, null);
    }
}
