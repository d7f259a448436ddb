using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace QuareLia.Windows;

/// <summary>One normalized, local rolling diagnostics log: never a message
/// body, suggestion text, file contents, or credentials.</summary>
internal static class DevelopmentDiagnostics
{
    internal const string Subsystem = "com.quarelia.QuareLia";

    /// <summary>Maximum size before <see cref="LogArchives"/> previous files are preserved.</summary>
    internal const long MaximumLogBytes = 2 * 1024 * 1024;

    /// <summary>How many rotated logs to keep alongside the current <see cref="LogPath"/>.</summary>
    internal const int LogArchives = 3;
    internal enum LogLevel
    {
        Debug,
        Notice,
        Error,
        Fault,
    }

    private static readonly object LogSync = new();
    /// <summary>
    /// Lazy means no file or directory is created until the first line is written. The exit hooks
    /// are registered at that same moment.
    /// </summary>
    private static readonly Lazy<RollingLogWriter> Writer = new(() =>
    {
        var writer = new RollingLogWriter(LogPath, MaximumLogBytes, LogArchives);
        // Normal process exit closes the writer so queued lines reach the file. The writer is only
        // hooked once it exists, because the Lazy runs this factory a single time.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => writer.Close();
        // Flush synchronously when an unhandled exception is about to end the process.
        AppDomain.CurrentDomain.UnhandledException += (_, _) => writer.Drain();
        return writer;
    });

    /// <summary>
    /// Computed once per process, so changing the environment variable later has no effect.
    /// </summary>
    internal static string LogPath { get; } = ConfiguredLogPath();

    internal static void Started(
        string operation,
        string? details = null,
        [CallerFilePath] string sourceFile = "") =>
        Emit(LogLevel.Notice, operation, "started", details: details, sourceFile: sourceFile);

    internal static void Completed(
        string operation,
        long startedAt,
        string? details = null,
        [CallerFilePath] string sourceFile = "") => Emit(
            LogLevel.Notice,
            operation,
            "ok",
            Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds,
            details,
            sourceFile: sourceFile);

    /// <summary>
    /// Only the exception's type name is logged, never its message, which could carry user text.
    /// </summary>
    internal static void Failure(
        string operation,
        Exception exception,
        long startedAt,
        string? details = null,
        [CallerFilePath] string sourceFile = "") => Emit(
            LogLevel.Error,
            operation,
            "failed",
            Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds,
            JoinDetails("error=" + exception.GetType().Name, details),
            sourceFile: sourceFile);

    internal static void State(
        string operation,
        string message,
        string? details = null,
        [CallerFilePath] string sourceFile = "") =>
        Emit(LogLevel.Notice, operation, message, details: details, sourceFile: sourceFile);

    internal static void Notice(
        string operation,
        string message,
        string? details = null,
        [CallerFilePath] string sourceFile = "") =>
        Emit(LogLevel.Notice, operation, message, details: details, sourceFile: sourceFile);

    internal static void Debug(
        string operation,
        string message,
        string? details = null,
        [CallerFilePath] string sourceFile = "") =>
        Emit(LogLevel.Debug, operation, message, details: details, sourceFile: sourceFile);

    /// <summary>Human-oriented informational line — the day-to-day workbench. The category tag is the
    /// code file, so grep-by-source-file still works across these lines and the <c>[op]</c> debug
    /// lines. Emits regardless of the build tier since it carries no message body / credentials.</summary>
    internal static void NoticeLine(string message, [CallerFilePath] string sourceFile = "") =>
        EmitLine(LogLevel.Notice, Category(string.Empty, sourceFile), Details(message));

    /// <summary>A notice carrying an explicit category instead of the code file — for boundaries that
    /// span several source files (one user brand, or one cross-process boundary) so the reader sees
    /// one chronology instead of one category per file.</summary>
    internal static void NoticeLineFor(string category, string message) =>
        EmitLine(LogLevel.Notice, Token(category), Details(message));

    /// <summary>A debug line with an explicit category, written only in a development tier
    /// (<see cref="DebugLog.IsEnabled"/>).</summary>
    internal static void DebugLineFor(string category, string message)
    {
        if (DebugLog.IsEnabled)
        {
            EmitLine(LogLevel.Debug, Token(category), Details(message));
        }
    }

    /// <summary>A debug line whose category tag is the code file.</summary>
    internal static void DebugLine(string message, [CallerFilePath] string sourceFile = "") =>
        EmitLine(LogLevel.Debug, Category(string.Empty, sourceFile), Details(message));

    /// <summary>An error line whose category tag is the code file.</summary>
    internal static void ErrorLine(string message, [CallerFilePath] string sourceFile = "") =>
        EmitLine(LogLevel.Error, Category(string.Empty, sourceFile), Details(message));

    /// <summary>An error line carrying an explicit category instead of the code file.</summary>
    internal static void ErrorLineFor(string category, string message) =>
        EmitLine(LogLevel.Error, Token(category), Details(message));

    /// <summary><see cref="NoticeLineFor"/> for closures that must not distinguish build
    /// compositions: this is deep development detail, so the closure — and its side-effecting
    /// scans — must not even run outside a development tier (<see cref="DebugLog.IsEnabled"/>).
    /// Never problem notices or invariant guards, which need the always-on companions.</summary>
    internal static void DevNoticeLineFor(string category, Func<string> message)
    {
        if (DebugLog.IsEnabled)
        {
            // The closure is invoked only inside this check, so its cost and side effects never
            // occur when debug output is off.
            EmitLine(LogLevel.Notice, Token(category), Details(message()));
        }
    }

    internal static void Skipped(
        string operation,
        string reason,
        string? details = null,
        [CallerFilePath] string sourceFile = "") =>
        Emit(
            LogLevel.Notice,
            operation,
            "skipped",
            details: JoinReason(reason, details),
            sourceFile: sourceFile);

    internal static void Skipped(
        string operation,
        string reason,
        double durationMs,
        string? details = null,
        [CallerFilePath] string sourceFile = "") => Emit(
            LogLevel.Notice,
            operation,
            "skipped",
            durationMs,
            JoinReason(reason, details),
            sourceFile);

    internal static void Error(
        string operation,
        string message,
        string? details = null,
        [CallerFilePath] string sourceFile = "") =>
        Emit(LogLevel.Error, operation, message, details: details, sourceFile: sourceFile);

    internal static void Measured(
        string operation,
        string message,
        double durationMs,
        string? details = null,
        [CallerFilePath] string sourceFile = "") => Emit(
            LogLevel.Notice,
            operation,
            message,
            durationMs,
            details,
            sourceFile);

    /// <summary>The closing line of an insertion:
    /// <c>applied &lt;action&gt; via &lt;channel&gt;</c> with the character delta and the elapsed
    /// time.</summary>
    internal static void Applied(
        string action,
        string mechanism,
        int changedCharacters,
        long startedAt,
        [CallerFilePath] string sourceFile = "") => EmitLine(
            LogLevel.Notice,
            Category("apply", sourceFile),
            $"applied {action} via {mechanism} ({changedCharacters:+0;-0;0} chars)",
            Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);

    internal static void Fault(
        string operation,
        string message,
        string? details = null,
        [CallerFilePath] string sourceFile = "") =>
        Emit(LogLevel.Fault, operation, message, details: details, sourceFile: sourceFile);

    /// <summary>A defense-in-depth invariant tripped. This line (grep <c>REGRESSION-ALARM</c>) is the
    /// production signal, because the continue-degraded path otherwise leaves no trace.</summary>
    internal static void RegressionAlarm(
        string operation,
        string impossibleState,
        string? details = null,
        [CallerFilePath] string sourceFile = "")
    {
        var detail = Details(details);
        // The fixed prefix is the grep target. The impossible-state token is humanized like any
        // other message.
        var alarm = "REGRESSION-ALARM: " + Humanize(impossibleState);
        EmitLine(
            LogLevel.Error,
            Category(operation, sourceFile),
            detail.Length == 0 ? alarm : alarm + " — " + detail);
    }

    /// <summary>Writes one explanatory debug line under the <c>debug.&lt;group&gt;</c>
    /// category.</summary>
    internal static void DebugText(string group, string message) =>
        EmitLine(LogLevel.Notice, "debug." + Token(group), message);

    private static void Emit(
        LogLevel level,
        string operation,
        string message,
        double? durationMs = null,
        string? details = null,
        string sourceFile = "")
    {
        var category = Category(operation, sourceFile);
        Write(level, category, Format(operation, message, durationMs, details, category));
    }

    private static void EmitLine(LogLevel level, string category, string message, double? durationMs = null)
    {
        var line = durationMs is { } elapsed
            ? message + " (" + Math.Round(elapsed).ToString(CultureInfo.InvariantCulture) + "ms)"
            : message;
        Write(level, category, line);
    }

    private static void Write(LogLevel level, string category, string line)
    {
        var formatted = FormattedLine(level, category, line, DateTimeOffset.Now);
        // The timestamp and category are rendered here, before the line is queued. A deferred
        // write therefore keeps the time of the call, not the time the background drain reaches
        // it.
        if (RollingLogWriter.DefersOnThisThread)
        {
            Writer.Value.Enqueue(formatted);
            return;
        }

        Writer.Value.WriteNow(formatted);
    }

    /// <summary>Flushes already-rendered lines. Called once when the process is ending, not per
    /// log.</summary>
    internal static void CloseLog()
    {
        // Checking IsValueCreated avoids creating a writer, and with it a log file, at shutdown
        // when nothing was ever logged.
        if (Writer.IsValueCreated)
        {
            Writer.Value.Close();
        }
    }

    /// <summary>The one line-shape every rolling destination uses — clock-only timestamp first. The
    /// caller supplies it (rendered at call time), so a deferred write cannot drift the timestamp or
    /// the category across the background drain.</summary>
    internal static string FormattedLine(
        LogLevel level,
        string category,
        string message,
        DateTimeOffset timestamp) =>
        $"{timestamp:HH:mm:ss.fff} [{category}] {LevelName(level)}: {message}";

    /// <summary>Appends one line to a rolling diagnostics file, rotating first when the file
    /// would exceed <paramref name="maximumBytes"/>.</summary>
    internal static void AppendRolling(string path, string line, long maximumBytes, int archives)
    {
        // The size counts UTF-8 bytes including the newline, not characters, so multi-byte text is
        // measured as it will be stored.
        var lineBytes = Encoding.UTF8.GetByteCount(line + Environment.NewLine);
        // One lock serializes the rotate-then-append pair across threads. Without it, two writers
        // could both rotate or interleave partial lines.
        lock (LogSync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Rotation happens before the append, whenever the append would push the file past the
            // limit. For example, with a 2,097,100-byte file and a 100-byte line, 2,097,200
            // exceeds 2,097,152, so the archives shift first. A single line larger than the limit
            // is still appended, alone, to the fresh file.
            if (File.Exists(path) && new FileInfo(path).Length + lineBytes > maximumBytes)
            {
                RollingLogWriter.ShiftArchives(path, archives);
            }
            // UTF8Encoding(false) writes no byte-order mark, so appending to an existing file
            // never inserts a mark in the middle of it.
            File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
        }
    }

    private static string ConfiguredLogPath()
    {
        var configured = Environment.GetEnvironmentVariable("QUARELIA_LOG_PATH");
        // An empty or whitespace-only variable falls back to the default location. A relative
        // override is resolved against the current directory once, when the type initializes.
        return string.IsNullOrWhiteSpace(configured)
            ? AppPaths.Combine("Logs", "QuareLia.log")
            : Path.GetFullPath(configured);
    }

    internal static string Format(
        string operation,
        string message,
        double? durationMs = null,
        string? details = null,
        string? category = null)
    {
        var phase = Phase(operation, category ?? Category(operation));
        var humanMessage = Humanize(message);
        var text = phase.Length == 0 ? humanMessage : $"{phase}: {humanMessage}";
        var detail = Details(details);
        if (detail.Length > 0)
        {
            // Skip reasons are set off with an em dash. Every other detail follows after a plain
            // space.
            text = humanMessage == "skipped" ? text + " — " + detail : text + " " + detail;
        }

        // Durations are rounded to whole milliseconds with the invariant culture, so 12.5 prints
        // as "12ms" (banker's rounding) on every locale.
        return durationMs is { } elapsed
            ? text + " (" + Math.Round(elapsed).ToString(CultureInfo.InvariantCulture) + "ms)"
            : text;
    }

    internal static string Category(string operation, string sourceFile = "")
    {
        // The root is the text before the first dot after sanitizing. An operation without a dot
        // is its own root.
        var root = Token(operation).Split('.')[0];
        // The "visibility" operation family always gets its own category, whatever file it is
        // logged from.
        if (root == "visibility")
        {
            return "visibility";
        }
        var fileName = Path.GetFileName(sourceFile);
        // A known source file decides the category first. The operation root is consulted only for
        // unlisted files or an empty caller path.
        return fileName is { Length: > 0 } ? fileName switch
        {
            "App.xaml.cs" or "AuthSession.cs" or "DevelopmentProtocolRegistration.cs"
                or "TokenStore.cs" => "auth",
            "BackendClient.cs" => "backend",
            "CompletionPipeline.cs" => "completion",
            "CorrectionPipeline.cs" => "correction",
            "InputMonitor.cs" => "monitor",
            "KeystrokeInterceptor.cs" => "intercept",
            "LLMProxy.cs" or "SuggestionEngine.cs" => "llm",
            "RichEditTextAdapter.cs" => "synth",
            "UiaAccessibilitySource.cs" => "ax",
            "GhostRenderer.cs" => "renderer",
            "TrayIcon.cs" or "HotReloadReporter.cs" or "MainWindow.xaml.cs"
                or "WritingAssistantController.cs" =>
                "controller",
            _ => FallbackCategory(root),
        } : FallbackCategory(root);
    }

    private static string FallbackCategory(string root) => root switch
    {
        "application" or "hot_reload" or "instance" or "protocol" or "shutdown" or "startup"
            or "version" or "tray" or "ui" or "window" => "controller",
        "keyboard" => "intercept",
        "observation" or "uia" => "ax",
        "probe" => "ax",
        "rephrase" or "proactive" => "controller",
        "suggestion" => "llm",
        "writing" => "controller",
        _ => root,
    };

    private static string Phase(string operation, string category)
    {
        var parts = Token(operation).Split('.', 2);
        var root = parts[0];
        var expected = FallbackCategory(root);
        // The root segment is dropped only when the category is exactly what that root would fall
        // back to. For example, "keyboard.hook_installed" under "intercept" reads "hook
        // installed". The same operation logged from BackendClient.cs lands in "backend", so its
        // root is kept and it reads "keyboard hook installed".
        return Humanize(parts.Length > 1 && expected == category ? parts[1] : Token(operation));
    }

    private static string JoinReason(string reason, string? details)
    {
        var text = Humanize(reason);
        var detail = Details(details);
        return detail.Length == 0 ? text : $"{text} {detail}";
    }

    private static string JoinDetails(string first, string? second) => string.Join(
        ' ',
        new[] { Details(first), Details(second) }.Where(value => value.Length > 0));

    /// <summary>
    /// Both underscores and dots become spaces, so "hot_reload.begin" reads "hot reload begin".
    /// </summary>
    private static string Humanize(string value) => Token(value).Replace('_', ' ').Replace('.', ' ');

    /// <summary>
    /// Tokens are cut to 120 characters and anything other than a letter, digit, '-', '.' or '_'
    /// becomes '_'. So "a b/c" becomes "a_b_c". Letters outside ASCII are kept.
    /// </summary>
    private static string Token(string value) => new(value
        .Take(120)
        .Select(character => char.IsLetterOrDigit(character)
            || character is '-' or '.' or '_'
                ? character
                : '_')
        .ToArray());

    internal static string Details(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        // A log entry is one physical line.
        return new string(value.Take(800).Select(character => char.IsControl(character)
                ? ' '
                : character)
            .ToArray()).Trim();
    }

    private static string LevelName(LogLevel level) => level switch
    {
        LogLevel.Debug => "debug",
        LogLevel.Notice => "notice",
        LogLevel.Error => "error",
        LogLevel.Fault => "fault",
        _ => "notice",
    };
}

/// <summary>Single-owner state for "at most one consecutive identical failure per operation": a
/// condition poll or timer re-enters its failure branch forever, and the grep-friendly log must
/// carry the transition, not the loop. The owner logs <see cref="Enter"/> once per distinct
/// failure; <see cref="Recover"/> returns whether a prior failure just cleared, so the owner can
/// log recovery once too.</summary>
internal sealed class FailureTransitionTracker
{
    private readonly object sync = new();
    /// <summary>
    /// Operation keys compare ordinally, so names differing only in case are tracked separately.
    /// </summary>
    private readonly Dictionary<string, string> failures = new(StringComparer.Ordinal);

    internal bool IsActive(string operation)
    {
        lock (sync)
        {
            return failures.ContainsKey(operation);
        }
    }

    /// <returns>True when <paramref name="failure"/> differs from the operation's previous
    /// failure — the transition to report.</returns>
    internal bool Enter(string operation, string failure)
    {
        lock (sync)
        {
            // A repeat of the same failure text returns false, so a polling loop logs only once. A
            // different failure replaces the stored one and is reported as a new transition.
            if (failures.TryGetValue(operation, out var previous) && previous == failure)
            {
                return false;
            }

            failures[operation] = failure;
            return true;
        }
    }

    /// <returns>True when an active failure cleared — the recovery transition to report.</returns>
    internal bool Recover(string operation)
    {
        lock (sync)
        {
            // Remove returns false when no failure was active, so recovery is reported only after
            // a recorded failure.
            return failures.Remove(operation);
        }
    }
}

/// <summary>Explanatory diagnostics lines, written only when <see cref="IsEnabled"/>; the message
/// closures are not invoked otherwise.</summary>
internal static class DebugLog
{
    internal enum Group
    {
        Context,
        Popup,
        Suggestions,
        Privacy,
    }

    internal static readonly bool IsEnabled;

    internal static void Context(Func<string> message) => Write("context", message);
    internal static void Popup(Func<string> message) => Write("popup", message);
    internal static void Suggestions(Func<string> message) => Write("suggestions", message);
    internal static void Privacy(Func<string> message) => Write("privacy", message);
    internal static void Benchmark(Func<string> message) => Write("benchmark", message);

    /// <summary>
    /// Two decimals in the invariant culture, so 1.5 ms prints "1.50" regardless of locale.
    /// </summary>
    internal static string Milliseconds(long startedAt) =>
        Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds.ToString(
            "F2",
            CultureInfo.InvariantCulture);

    /// <summary>Splits a large capture (full document, prompt blob) across several debug lines
    /// — development composition only: each line carries the chunk index and total length instead
    /// of truncating.</summary>
    internal static void Chunked(Group group, string label, Func<string> message, int chunkSize = 800)
    {
        if (!DebugLog.IsEnabled)
        {
            return;
        }
        // The group is resolved before the message closure runs, so an unknown member throws
        // without doing the capture work.
        var groupToken = group switch
        {
            Group.Context => "context",
            Group.Popup => "popup",
            Group.Suggestions => "suggestions",
            Group.Privacy => "privacy",
            // A new Group member must extend this switch deliberately — never clamp unknown
            // members into e.g. privacy, which would silently mis-file future diagnostics.
            _ => throw new ArgumentOutOfRangeException(nameof(group)),
        };
        var text = message();
        // An empty capture still leaves one "<empty>" line, so the absence of content is visible
        // rather than silent.
        if (text.Length == 0)
        {
            DevelopmentDiagnostics.DebugText(groupToken, $"[{groupToken}] {label}: <empty>");
            return;
        }

        // Chunks are numbered from 1. For example, 2,000 characters with chunkSize 800 give chunks
        // 1, 2 and 3, of 800, 800 and 400 characters, each labelled "(2000 total)".
        for (var offset = 0; offset < text.Length; offset += chunkSize)
        {
            var length = Math.Min(chunkSize, text.Length - offset);
            DevelopmentDiagnostics.DebugText(
                groupToken,
                $"[{groupToken}] {label} [{offset / chunkSize + 1}]"
                + $" ({text.Length} total):\n" + text.Substring(offset, length));
        }
    }

    /// <returns>True for the development tiers — local, test and dev.</returns>
    internal static bool IsDevelopmentTier(string? tier) =>
        tier is not null
        && (tier.Equals("local", StringComparison.OrdinalIgnoreCase)
            || tier.Equals("test", StringComparison.OrdinalIgnoreCase)
            || tier.Equals("dev", StringComparison.OrdinalIgnoreCase));

    private static void Write(string group, Func<string> message)
    {
        if (IsEnabled)
        {
            DevelopmentDiagnostics.DebugText(group, message());
        }
    }
}
