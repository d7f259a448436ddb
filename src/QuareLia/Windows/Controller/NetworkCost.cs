namespace QuareLia.Windows.Controller;

using System.Runtime.InteropServices;

/// <summary>
/// Bounds an optional native metered/roaming/over-limit query without ever
/// leaving a COM object for the finalizer.
/// </summary>
internal static class NetworkCost
{
    private const uint Fixed = 0x00000002;
    private const uint Variable = 0x00000004;
    private const uint OverDataLimit = 0x00010000;
    private const uint Roaming = 0x00040000;
    private const uint ApproachingDataLimit = 0x00080000;
    /// <summary>
    /// Any of these cost bits marks the connection as expensive; an unrestricted connection sets
    /// none of them.
    /// </summary>
    private const uint ObservationRestriction = Fixed | Variable | OverDataLimit | Roaming | ApproachingDataLimit;
    private static readonly Guid NetworkListManagerClsid =
        new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

    [ComImport]
    [Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkCostManager
    {
        void GetCost(out uint cost, nint destination);
    }

    /// <summary>
    /// Windows names connection classes that carry charges, roaming or a
    /// nearly exhausted data limit.
    /// </summary>
    internal static bool IsExpensive(uint cost) => (cost & ObservationRestriction) != 0;

    internal static async Task<bool> IsExpensiveAsync(TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // Setting this variable to exactly "1" skips the native query and treats the network as
        // cheap.
        if (Environment.GetEnvironmentVariable("QUARELIA_IGNORE_NETWORK_COST") == "1") return false;
        // The COM query runs on a pool thread so a slow or hung call cannot block the caller past
        // the timeout.
        var query = Task.Run(ReadCost);
        try
        {
            var cost = await query.WaitAsync(timeout ?? TimeSpan.FromSeconds(2), cancellationToken)
                .ConfigureAwait(false);
            // An unreadable cost counts as not expensive.
            return cost is { } value && IsExpensive(value);
        }
        catch (Exception exception) when (exception is TimeoutException or OperationCanceledException)
        {
            // Let the native call finish and release its private apartment without blocking the caller.
            return false;
        }
    }

    private static uint? ReadCost()
    {
        object? managerObject = null;
        try
        {
            managerObject = Activator.CreateInstance(Type.GetTypeFromCLSID(NetworkListManagerClsid, true)!)!;
            // A failed cast yields null rather than an exception, and the finally block still
            // releases the object.
            if (managerObject is not INetworkCostManager manager) return null;
            // A zero destination asks for the machine-wide cost rather than one destination's.
            manager.GetCost(out var cost, 0);
            return cost;
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException or TypeLoadException
            or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
        finally
        {
            // Inside this private MTA, exactly release the activation reference.
            // Never call GC.Collect, so no unrelated runtime RCW can be finalized off-apartment.
            if (managerObject is not null && Marshal.IsComObject(managerObject)) Marshal.ReleaseComObject(managerObject);
        }
    }
}
