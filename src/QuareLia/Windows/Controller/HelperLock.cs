using System.Threading;

namespace QuareLia.Windows.Controller;

/// <summary>
/// One named lock per helper job and scheme, shared by every process of the user's session, so two
/// helpers never carry out the same handoff or roll-back at once.
/// </summary>
internal static class HelperLock
{
    /// <summary>The lock, or null when another holder has it. The returned hold releases it on Dispose.</summary>
    internal static IDisposable? TryTake(string name, string? scope)
    {
        var mutex = new Mutex(false, $"Local\\QuareLia.{scope ?? AppURLScheme.Current}.{name}");
        bool taken;
        try
        {
            taken = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // Its holder died; the work it guarded is no longer under way.
            taken = true;
        }

        if (taken)
        {
            return new Hold(mutex);
        }

        mutex.Dispose();
        return null;
    }

    /// <summary>Whether another holder has the lock right now.</summary>
    internal static bool IsHeld(string name, string? scope)
    {
        using var hold = TryTake(name, scope);
        return hold is null;
    }

    private sealed class Hold(Mutex mutex) : IDisposable
    {
        public void Dispose()
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
