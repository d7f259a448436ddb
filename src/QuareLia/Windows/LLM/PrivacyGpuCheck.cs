using System.Diagnostics;
using PIIMasker;

namespace QuareLia.Windows.LLM;

/// <summary>
/// Lowest-priority check when the privacy model is installed: the DirectML session must produce the same
/// masking as the CPU on representative text and be faster than it, otherwise detection stays on the CPU. A
/// wrong detection exposes personal data, so the bar is exact agreement, not just speed.
/// </summary>
internal static class PrivacyGpuCheck
{
    internal static readonly string[] Sentences =
    [
        "Email me at jane.doe@example.com or call 415-555-0142, my IP is 192.168.4.21.",
        "hey [USER], can you forward the invite to someone@example.com?",
        "hey @[USER], following up on the handoff specs, are we still good for this sprint?",
        "Call Ana Popescu at +40 721 234 567 tomorrow after lunch.",
        "Lunch at noon works for me, see you there.",
    ];

    private static readonly object gate = new();
    private static (string Directory, long Generation)? checking;
    private static bool? verdict;

    /// <summary>
    /// The answer for this install, or null while the comparison has not produced one yet.
    /// </summary>
    internal static bool? Verdict(string? directory, long generation)
    {
        lock (gate)
        {
            // A verdict counts only for the exact directory and generation that started the check;
            // asking about any other install gets null, which Decision reports as not finished and
            // keeps on the CPU.
            return checking is { } current && current.Directory == directory && current.Generation == generation ? verdict : null;
        }
    }

    internal static string Decision(bool? gpuAgrees) => gpuAgrees switch
    {
        true => "privacy model: GPU check passed, using DirectML for inputs up to 128 tokens",
        false => "privacy model: GPU check failed, using the CPU",
        null => "privacy model: GPU check not finished, using the CPU",
    };

    internal static Task Start(
        string? directory,
        long generation,
        Func<string, IPrivacyFilter> cpu,
        Func<string, IPrivacyFilter> gpu)
    {
        if (directory is null)
        {
            return Task.CompletedTask;
        }

        lock (gate)
        {
            // A repeat call for the install already being checked (or already decided) starts no
            // second thread and returns a finished task, so a caller awaiting it does not wait for
            // the first run.
            if (checking is { } current && current.Directory == directory && current.Generation == generation)
            {
                return Task.CompletedTask;
            }

            checking = (directory, generation);
            // Cleared so a verdict from the previous install is never read as the answer for the
            // new one.
            verdict = null;
        }

        // Continuations run asynchronously so awaiting code is not resumed on the lowest-priority
        // check thread inside SetResult.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            // SetResult sits in finally so the returned task completes even if Check throws, for
            // example on OutOfMemoryException, which its catch does not take.
            try { Check(directory, generation, cpu, gpu); }
            finally { done.SetResult(); }
        })
        { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "QuareLia privacy GPU check" }.Start();
        return done.Task;
    }

    private static void Check(string directory, long generation, Func<string, IPrivacyFilter> cpu, Func<string, IPrivacyFilter> gpu)
    {
        IPrivacyFilter? cpuFilter = null;
        IPrivacyFilter? gpuFilter = null;
        bool passed;
        string line;
        try
        {
            cpuFilter = cpu(directory);
            gpuFilter = gpu(directory);
            // Blocking here is acceptable because this runs on its own dedicated thread rather
            // than a pool or UI thread.
            var (differing, cpuMs, gpuMs) = CompareAsync(cpuFilter, gpuFilter).GetAwaiter().GetResult();
            passed = Passes(differing, cpuMs, gpuMs);
            line = $"privacy model: GPU check {(passed ? "passed" : "failed")}: "
                   + $"{Sentences.Length - differing} of {Sentences.Length} sentences masked as on the CPU, "
                   + $"DirectML mean {gpuMs:0.0} ms {(gpuMs < cpuMs ? "<" : ">=")} CPU mean {cpuMs:0.0} ms, "
                   + $"using {(passed ? "DirectML" : "the CPU")}";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            passed = false;
            line = $"privacy model: GPU check failed ({ex.GetType().Name}), using the CPU";
        }
        finally
        {
            // Filters are disposed before the verdict is published, and a failure to dispose is
            // logged without changing the verdict.
            DisposeQuietly(gpuFilter);
            DisposeQuietly(cpuFilter);
        }

        lock (gate)
        {
            // A newer Start for another directory or generation may have replaced checking while
            // this ran; the stale result is then dropped so it cannot stand as the verdict for the
            // new install.
            if (checking is { } current && current.Directory == directory && current.Generation == generation)
            {
                verdict = passed;
            }
        }

        DevelopmentDiagnostics.NoticeLineFor("model-install", line);
    }

    private static void DisposeQuietly(IPrivacyFilter? filter)
    {
        try { (filter as IDisposable)?.Dispose(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DevelopmentDiagnostics.NoticeLineFor(
                "model-install", "privacy model: GPU check cleanup failed (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Same answers on every sentence, and the GPU mean (mask plus restore) strictly under the CPU mean.
    /// </summary>
    internal static bool Passes(int differing, double cpuMs, double gpuMs) => differing == 0 && gpuMs < cpuMs;

    /// <summary>
    /// How many sentences the GPU filter masked differently from the CPU filter, and the two mean times in
    /// milliseconds. If either filter gives no answer on the warm-up sentence, every sentence counts as
    /// differing and both times are zero.
    /// </summary>
    internal static async Task<(int Differing, double CpuMs, double GpuMs)> CompareAsync(
        IPrivacyFilter cpu,
        IPrivacyFilter gpu,
        CancellationToken token = default)
    {
        // Load both models before the first measurement, so neither side pays the other one's cold costs.
        if (await cpu.MaskAsync([Sentences[0]], token).ConfigureAwait(false) is null
            || await gpu.MaskAsync([Sentences[0]], token).ConfigureAwait(false) is null)
        {
            // Both results are 0 here, so the strict gpuMs < cpuMs test in Passes is false and the
            // check fails even though differing is also set to every sentence.
            return (Sentences.Length, 0, 0);
        }

        int differing = 0;
        double cpuMs = 0;
        double gpuMs = 0;
        foreach (var sentence in Sentences)
        {
            // CPU and GPU run one after the other on the same sentence so they never compete for
            // the machine during a timing.
            var (cpuAnswer, cpuTime) = await TimedAsync(cpu, sentence, token).ConfigureAwait(false);
            var (gpuAnswer, gpuTime) = await TimedAsync(gpu, sentence, token).ConfigureAwait(false);
            cpuMs += cpuTime;
            gpuMs += gpuTime;
            if (!Same(cpuAnswer, gpuAnswer))
            {
                differing++;
            }
        }

        // Means over all five sentences; for example GPU totals of 40 ms against CPU totals of 60
        // ms give 8.0 and 12.0 ms.
        return (differing, cpuMs / Sentences.Length, gpuMs / Sentences.Length);
    }

    private static async Task<(PrivacyMaskResult?, double Milliseconds)> TimedAsync(IPrivacyFilter filter, string sentence, CancellationToken token)
    {
        long start = Stopwatch.GetTimestamp();
        var answer = await filter.MaskAsync([sentence], token).ConfigureAwait(false);
        return (answer, Stopwatch.GetElapsedTime(start).TotalMilliseconds);
    }

    /// <summary>
    /// A null answer from either side always counts as a difference. Restore maps must hold the
    /// same keys with equal values; order is ignored there, but Fields must match in order.
    /// </summary>
    private static bool Same(PrivacyMaskResult? cpu, PrivacyMaskResult? gpu)
        => cpu is not null && gpu is not null
           && cpu.Fields.SequenceEqual(gpu.Fields, StringComparer.Ordinal)
           && cpu.Restore.Count == gpu.Restore.Count
           && cpu.Restore.All(pair => gpu.Restore.TryGetValue(pair.Key, out var value) && value == pair.Value);
}
