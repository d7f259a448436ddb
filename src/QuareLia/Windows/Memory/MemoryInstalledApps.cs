/*
 * Turns app identifiers into display names, and typed app names into identifiers, using running
 * processes, the Start menu's Apps folder and package manifests. Display names come through a
 * shared AppNames cache whose lookups run in the background, so the first request for an id
 * returns null and a later one returns the found name. A lookup first reads the version resource
 * of a running process with that name. It falls back to Start menu names, which are read over
 * late-bound Shell COM on a dedicated STA thread and cached for ten minutes. AppId is the one rule
 * that maps a Start menu entry to an identifier, shared by both directions.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace QuareLia.Windows.Memory;

internal static class MemoryInstalledApps
{
    /// <summary>
    /// Manifest EntryPoint value that marks a packaged desktop app; Entry treats it as full trust.
    /// </summary>
    private const string FullTrustEntryPoint = "Windows.FullTrustApplication";

    /// <summary>
    /// One Apps folder entry: display name, shell parsing path, shortcut target path, package
    /// install folder and shortcut arguments, the last three possibly null.
    /// </summary>
    internal sealed record StartApp(
        string Name,
        string ParsingPath,
        string? LinkTarget,
        string? PackageInstallPath,
        string? LinkArguments = null);

    /// <summary>
    /// Process-wide name cache behind DisplayName, wired to the real lookup and the UTC wall clock.
    /// </summary>
    private static readonly AppNames Shared = new(
        Lookup,
        () => DateTime.UtcNow);

    /// <summary>
    /// Start menu names by app id and the time they were read; unset until the first successful
    /// read, and replaced whole once StartMenuLifetime has passed.
    /// </summary>
    private static (IReadOnlyDictionary<string, string> Names, DateTime When)? startMenu;
    private static readonly TimeSpan StartMenuLifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Caches looked-up names per lowercased app id; lookup and clock are injected, so the timing
    /// depends only on the given clock.
    /// </summary>
    internal sealed class AppNames(Func<string, Task<string?>> lookup, Func<DateTime> clock)
    {
        /// <summary>
        /// How long a null result is kept before Get tries the lookup again; found names are kept
        /// for good.
        /// </summary>
        internal static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(5);

        private readonly Func<string, Task<string?>> lookup = lookup;
        private readonly Func<DateTime> clock = clock;
        private readonly ConcurrentDictionary<string, (string? Name, DateTime When)> names = new(StringComparer.Ordinal);
        /// <summary>
        /// Ids with a lookup in flight; the atomic TryAdd lets concurrent Get calls start at most
        /// one lookup per id.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> looking = new(StringComparer.Ordinal);
        /// <summary>
        /// Latest lookup task per id, kept after completion so Lookup can hand it out.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task> lookups = new(StringComparer.Ordinal);

        internal string? Get(string appId)
        {
            // Ids are lowercased so differently cased ids share one entry.
            var id = appId.ToLowerInvariant();
            var now = clock();
            // A found name is served for good; a null is served until RetryAfter has passed since
            // the Get that started the lookup, e.g. a null from a lookup started at minute 0 is
            // served until minute 5, then retried.
            if (names.TryGetValue(id, out var known) && (known.Name is not null || now - known.When < RetryAfter)) return known.Name;
            // Another caller already started this lookup; return null rather than start a second
            // one.
            if (!looking.TryAdd(id, 0)) return null;
            // The lookup runs in the background and this call always returns null; the name shows
            // up on a later Get once the task has stored it.
            lookups[id] = Task.Run(async () =>
            {
                string? name = null;
                // Failures are logged and stored as null, so they also wait RetryAfter; the entry
                // is written before the id leaves looking, so a concurrent Get sees either the
                // marker or the result.
                try { name = Shown(await lookup(id)); }
                catch (Exception error) { DevelopmentDiagnostics.DevNoticeLineFor("memory", () => "memory: app name not read: " + error.GetType().Name); }
                finally { names[id] = (name, now); looking.TryRemove(id, out _); }
            });
            return null;
        }

        /// <summary>
        /// Returns the latest lookup task started for the id, or a completed task if none was
        /// started, so callers can wait for Get's background work.
        /// </summary>
        internal Task Lookup(string appId) => lookups.TryGetValue(appId.ToLowerInvariant(), out var task) ? task : Task.CompletedTask;

        internal static string? Shown(string? name)
        {
            // Drops bidirectional marks before MemoryText.Strip; null and text that ends up empty
            // both give null.
            var shown = MemoryText.Strip(new string((name ?? "").Where(c => !MemoryText.IsBidiMark(c)).ToArray()));
            return shown.Length > 0 ? shown : null;
        }
    }

    internal static Task<(string AppId, string Name)?> Find(string typed) => Find(typed, StartApps);

    /// <summary>
    /// Matching runs on an STA thread because the app list may come from Shell COM objects; a
    /// failure there yields null.
    /// </summary>
    internal static Task<(string AppId, string Name)?> Find(string typed, Func<IEnumerable<StartApp>> apps) =>
        OnStaThread(() => Match(typed, apps(), ReadManifest));

    /// <summary>
    /// Null on the first call for an id and while its lookup is pending; see AppNames.Get.
    /// </summary>
    internal static string? DisplayName(string appId) => Shared.Get(appId);

    private static async Task<string?> Lookup(string id)
    {
        // The id is used as a process name; a packaged exe, or no usable name, defers to the Start
        // menu, whose name wins when found, else the process name is kept.
        var (program, inPackage) = ProgramName(id);
        if (inPackage || program is null)
        {
            if (await StartMenuName(id) is { } shown) return shown;
        }
        return program;
    }

    /// <summary>
    /// Takes the first of description and product that is non-empty after stripping and does not
    /// end in .exe, e.g. description Tool.exe and product Tool Suite give Tool Suite.
    /// </summary>
    internal static string? VersionName(string? description, string? product)
    {
        foreach (var field in new[] { description, product })
        {
            var text = MemoryText.Strip(field ?? "");
            if (text.Length > 0 && !text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return text;
        }
        return null;
    }

    private static (string? Name, bool InPackage) ProgramName(string processName)
    {
        var processes = Process.GetProcessesByName(processName);
        try
        {
            // Processes with a main window are tried first; the first whose module path can be
            // read decides, and processes that deny access or have exited are skipped.
            foreach (var process in processes.OrderByDescending(process => SafeHasWindow(process)))
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    if (path is not { Length: > 0 }) continue;
                    var version = FileVersionInfo.GetVersionInfo(path);
                    return (VersionName(version.FileDescription, version.ProductName), InPackage(path));
                }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException or NotSupportedException or IOException or UnauthorizedAccessException) { }
            }
            return (null, false);
        }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    /// <summary>
    /// Looks for AppxManifest.xml in the exe's folder and its two parents, e.g. for
    /// Root\Pkg\bin\x.exe it checks Root\Pkg\bin, Root\Pkg and Root.
    /// </summary>
    internal static bool InPackage(string programPath)
    {
        var folder = Path.GetDirectoryName(programPath);
        for (var level = 0; level < 3 && !string.IsNullOrEmpty(folder); level++, folder = Path.GetDirectoryName(folder))
            if (File.Exists(Path.Combine(folder, "AppxManifest.xml"))) return true;
        return false;
    }

    private static bool SafeHasWindow(Process process)
    {
        // MainWindowHandle throws for an exited process; that counts as having no window.
        try { return process.MainWindowHandle != IntPtr.Zero; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Enumerates all apps and returns the name of the first whose id matches exactly; an empty
    /// name gives null.
    /// </summary>
    internal static Task<string?> StartMenuName(string appId, Func<IEnumerable<StartApp>> apps) => OnStaThread(() =>
        apps().FirstOrDefault(app => AppId(app, ReadManifest) == appId)?.Name is { Length: > 0 } name ? name : null);

    private static async Task<string?> StartMenuName(string appId)
    {
        IReadOnlyDictionary<string, string> names;
        // Cached names are reused for up to ten minutes; the field is a plain static, so
        // concurrent callers may each read the Start menu.
        if (startMenu is { } cached && DateTime.UtcNow - cached.When <= StartMenuLifetime)
        {
            names = cached.Names;
        }
        else
        {
            // A failed read returns null without touching the cache, so the next call reads again.
            if (await OnStaThread(() => StartMenuNames(StartApps(), ReadManifest)) is not { } fresh) return null;
            startMenu = (fresh, DateTime.UtcNow);
            names = fresh;
        }
        return names.TryGetValue(appId, out var name) ? name : null;
    }

    /// <summary>
    /// Builds the id-to-name map; entries with no name or no id are skipped, and when two entries
    /// share an id the first keeps it.
    /// </summary>
    internal static Dictionary<string, string> StartMenuNames(IEnumerable<StartApp> apps, Func<string, string?> manifest)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var app in apps)
        {
            if (app.Name.Length > 0 && AppId(app, manifest) is { } id) names.TryAdd(id, app.Name);
        }
        return names;
    }

    /// <summary>
    /// Runs read on a new background STA thread, as the Shell COM objects need; the task never
    /// faults, since an exception is logged and the result becomes default.
    /// </summary>
    private static Task<T?> OnStaThread<T>(Func<T?> read)
    {
        // Continuations run asynchronously so awaiting code does not resume on the short-lived STA
        // thread.
        var done = new TaskCompletionSource<T?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // TrySetResult in finally does nothing after success and supplies default after an
            // exception.
            try { done.TrySetResult(read()); }
            catch (Exception error) { DevelopmentDiagnostics.DevNoticeLineFor("memory", () => "memory: Start menu not read: " + error.GetType().Name); }
            finally { done.TrySetResult(default); }
        }) { IsBackground = true, Name = "Memory Start menu" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// <summary>
    /// Compares MemoryText.Key of the typed text and of each name; the first entry with an equal
    /// key and a resolvable id wins, and text with an empty key matches nothing.
    /// </summary>
    internal static (string AppId, string Name)? Match(string typed, IEnumerable<StartApp> apps, Func<string, string?> manifest)
    {
        var wanted = MemoryText.Key(typed);
        if (wanted.Length == 0) return null;
        foreach (var app in apps)
        {
            if (MemoryText.Key(app.Name) != wanted) continue;
            if (AppId(app, manifest) is { } id) return (id, app.Name);
        }
        return null;
    }

    /// <summary>
    /// Order matters: a shortcut to update.exe goes through SquirrelApp, any other shortcut to an
    /// exe uses that exe's name, a packaged entry uses its manifest, and otherwise the parsing path
    /// must itself name an exe.
    /// </summary>
    internal static string? AppId(StartApp app, Func<string, string?> manifest)
    {
        if (ProcessName(app.LinkTarget) == "update") return SquirrelApp(app);
        if (ProcessName(app.LinkTarget) is { } direct) return direct;
        // Packaged entries have parsing paths of the form family!application; a separator at
        // position 0 is not accepted.
        var separator = app.ParsingPath.IndexOf('!');
        if (separator > 0 && !string.IsNullOrEmpty(app.PackageInstallPath))
        {
            var packageName = app.ParsingPath[..separator].ToLowerInvariant();
            // Example: Pkg_x!Main with a full-trust Main whose Executable is bin\Tool.exe gives
            // tool; if Main is not full trust, has no exe or its manifest can't be read, pkg_x.
            return Entry(manifest(Path.Combine(app.PackageInstallPath, "AppxManifest.xml")), app.ParsingPath[(separator + 1)..]) is { } entry
                && entry.FullTrust ? ProcessName(entry.Executable) ?? packageName : packageName;
        }
        return ProcessName(app.ParsingPath);
    }

    /// <summary>
    /// Prefers the exe named by --processStart in the shortcut arguments, else the last dot segment
    /// of a com.squirrel. parsing path, e.g. com.squirrel.Chat.Chat gives chat.
    /// </summary>
    private static string? SquirrelApp(StartApp app)
    {
        if (ProcessStart(app.LinkArguments) is { } launch && ProcessName(launch) is { } launched) return launched;
        if (!app.ParsingPath.StartsWith("com.squirrel.", StringComparison.OrdinalIgnoreCase)) return null;
        var suffix = app.ParsingPath[(app.ParsingPath.LastIndexOf('.') + 1)..];
        // The length check needs a segment between prefix and suffix, so com.squirrel.Chat gives
        // null.
        return suffix.Length > 0 && app.ParsingPath.Length > "com.squirrel.".Length + suffix.Length ? suffix.ToLowerInvariant() : null;
    }

    /// <summary>
    /// Finds --processStart, any case, followed by = or whitespace, then reads a quoted value or
    /// the text up to the next space or tab, e.g. --processStart=Chat.exe --x gives Chat.exe.
    /// </summary>
    internal static string? ProcessStart(string? arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments)) return null;
        var index = arguments!.IndexOf("--processStart", StringComparison.OrdinalIgnoreCase);
        if (index < 0) return null;
        var rest = arguments[(index + "--processStart".Length)..];
        // Rejects longer options that merely start with --processStart, such as
        // --processStartArgs.
        if (rest.Length == 0 || (rest[0] != '=' && !char.IsWhiteSpace(rest[0]))) return null;
        rest = rest[1..].TrimStart();
        if (rest.StartsWith('"'))
        {
            var close = rest.IndexOf('"', 1);
            // An empty or unclosed quote gives null.
            return close > 1 ? rest[1..close] : null;
        }
        var end = rest.IndexOfAny([' ', '\t']);
        var value = end < 0 ? rest : rest[..end];
        return value.Length > 0 ? value : null;
    }

    /// <summary>
    /// Lowercased file name without .exe, e.g. C:\Apps\Tool.EXE gives tool; anything not ending in
    /// .exe, or a bare .exe, gives null.
    /// </summary>
    private static string? ProcessName(string? path)
    {
        if (string.IsNullOrEmpty(path) || !path!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
        var start = path.LastIndexOfAny(['\\', '/']) + 1;
        var name = path[start..^4];
        return name.Length > 0 ? name.ToLowerInvariant() : null;
    }

    private static (string? Executable, bool FullTrust)? Entry(string? manifest, string applicationId)
    {
        if (string.IsNullOrEmpty(manifest)) return null;
        try
        {
            // Elements are matched by local name, so any manifest namespace works; the first
            // Application with the wanted Id is used.
            if (XDocument.Parse(manifest!).Descendants()
                    .FirstOrDefault(element => element.Name.LocalName == "Application" && (string?)element.Attribute("Id") == applicationId) is not { } entry)
                return null;
            var behavior = entry.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "RuntimeBehavior")?.Value;
            // Full trust means the desktop entry point or a RuntimeBehavior of packagedClassicApp
            // or win32App, read from any namespace; malformed XML gives null.
            return ((string?)entry.Attribute("Executable"),
                (string?)entry.Attribute("EntryPoint") == FullTrustEntryPoint || behavior is "packagedClassicApp" or "win32App");
        }
        catch (XmlException) { return null; }
    }

    private static string? ReadManifest(string path)
    {
        // Missing or unreadable manifests give null, which AppId treats like a non-full-trust
        // entry.
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Must run on an STA thread; a missing Shell.Application class gives an empty list, while COM
    /// errors propagate to OnStaThread.
    /// </summary>
    private static List<StartApp> StartApps()
    {
        var apps = new List<StartApp>();
        var type = Type.GetTypeFromProgID("Shell.Application");
        if (type is null || Activator.CreateInstance(type) is not { } shell) return apps;
        object? folder = null;
        object? items = null;
        // Each item is released right after reading, then items, folder and shell in reverse order
        // of creation.
        try
        {
            folder = Call(shell, "NameSpace", "shell:AppsFolder");
            if (folder is null) return apps;
            items = Call(folder, "Items");
            // Items are fetched by index up to Count; a null item is skipped.
            var count = items is null ? 0 : Convert.ToInt32(Get(items, "Count"), CultureInfo.InvariantCulture);
            for (var index = 0; index < count; index++)
            {
                if (Call(items!, "Item", index) is not { } item) continue;
                try
                {
                    var name = Get(item, "Name") as string ?? "";
                    var path = Get(item, "Path") as string ?? "";
                    // ExtendedProperty reads shell property values by canonical name; non-string
                    // results become null.
                    var target = Call(item, "ExtendedProperty", "System.Link.TargetParsingPath") as string;
                    var package = Call(item, "ExtendedProperty", "System.AppUserModel.PackageInstallPath") as string;
                    var arguments = Call(item, "ExtendedProperty", "System.Link.Arguments") as string;
                    apps.Add(new StartApp(name, path, target, package, arguments));
                }
                finally { Release(item); }
            }
        }
        finally { Release(items); Release(folder); Release(shell); }
        return apps;
    }

    /// <summary>
    /// Late-bound property read and method call through reflection, which reach COM objects via
    /// IDispatch.
    /// </summary>
    private static object? Get(object target, string name) => target.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, target, null);
    private static object? Call(object target, string name, params object?[] arguments) => target.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, target, arguments);
    /// <summary>
    /// Only COM wrappers are released; other values are ignored.
    /// </summary>
    private static void Release(object? value) { if (value is not null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value); }
}
