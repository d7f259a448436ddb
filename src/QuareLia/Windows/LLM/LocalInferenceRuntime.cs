/*
 * Opens ONNX Runtime inference sessions on DirectML or CPU and tracks loads in progress so
 * shutdown can wait for them. Load tries DirectML when the preference allows it and the runtime
 * lists the provider, and falls back to CPU if that attempt throws; LoadOnGpu has no fallback.
 * Both run through Initializing, which counts in-flight loads under one lock and keeps a reset
 * event clear until the count returns to zero, and FinishPreparation and a process-exit handler
 * wait on that event.
 */
using Microsoft.ML.OnnxRuntime;
namespace QuareLia.Windows.LLM;
internal static class LocalInferenceRuntime
{
    internal enum Preference
    {
        Automatic,
        PreferGpu,
        Cpu,
    }
    private static readonly object InitializationGate = new();
    /// <summary>
    /// Starts signaled so waiting returns at once when no load is running.
    /// </summary>
    private static readonly ManualResetEventSlim Initialized = new(initialState: true);
    private static int activeInitializations;
    private static bool exitHandlerRegistered;
    private static bool stopping;
    internal const int MaximumAcceleratedTokens = 128;
    internal const Preference ApplicationPreference = Preference.PreferGpu;

    internal static void FinishPreparation()
    {
        // Setting stopping under the gate makes any load that has not yet counted itself throw, so
        // the wait below covers only loads already under way.
        lock (InitializationGate) { stopping = true; }
        Initialized.Wait();
    }
    internal static InferenceSession Load(string modelPath, Preference preference = Preference.Automatic) =>
        Initializing(() => Select(AllowsHardware(preference, OrtEnv.Instance().GetAvailableProviders().Contains("DmlExecutionProvider")),
            () =>
            {
                var session = DirectMl(modelPath);
                DevelopmentDiagnostics.NoticeLineFor("local-inference", "local inference provider=DirectML GPU");
                return session;
            },
            () =>
            {
                using var options = Options();
                var session = new InferenceSession(modelPath, options);
                DevelopmentDiagnostics.NoticeLineFor("local-inference", "local inference provider=CPU");
                return session;
            }));

    internal static InferenceSession LoadOnGpu(string modelPath) => Initializing(() => DirectMl(modelPath));

    private static InferenceSession DirectMl(string modelPath)
    {
        using var options = Options();
        // The DirectML provider does not support memory pattern or parallel execution, so both are
        // turned off before it is appended.
        options.EnableMemoryPattern = false;
        options.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
        options.AppendExecutionProvider_DML();
        return new(modelPath, options);
    }

    private static T Initializing<T>(Func<T> load)
    {
        lock (InitializationGate)
        {
            if (stopping) throw new InvalidOperationException("Local inference is shutting down.");
            activeInitializations++;
            Initialized.Reset();
        }
        try
        {
            var value = load();
            lock (InitializationGate)
            {
                if (!exitHandlerRegistered)
                {
                    // Registered once, after the first load that succeeds, so a process exit waits
                    // for any load still running.
                    AppDomain.CurrentDomain.ProcessExit += (_, _) => Initialized.Wait();
                    exitHandlerRegistered = true;
                }
            }
            return value;
        }
        finally
        {
            // Runs even when the load throws; with two overlapping loads the first to finish
            // leaves the count at one and the event stays reset.
            lock (InitializationGate) if (--activeInitializations == 0) Initialized.Set();
        }
    }

    // A driverless machine can expose an inference provider without exposing a device
    // it can finish a model on. Failure to acquire that device falls through to CPU.
    internal static bool AllowsHardware(Preference preference, bool providerAvailable)
        => preference != Preference.Cpu && providerAvailable;
    /// <summary>
    /// Any exception but OutOfMemoryException from the accelerated factory is logged by type name
    /// and answered with the CPU factory; a CPU failure is not caught.
    /// </summary>
    internal static T Select<T>(bool accelerate, Func<T> accelerated, Func<T> cpu)
    {
        if (accelerate)
            try { return accelerated(); }
            catch (Exception error) when (error is not OutOfMemoryException)
            { DevelopmentDiagnostics.NoticeLineFor("local-inference", "hardware inference unavailable; retrying CPU: " + error.GetType().Name); }
        return cpu();
    }

    private static SessionOptions Options() => new() { IntraOpNumThreads = 2 };
}
