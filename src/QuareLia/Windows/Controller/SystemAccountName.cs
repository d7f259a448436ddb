/*
 * Reads the account holder's displayed name once per process and caches it. The first read of
 * Current runs Read on a thread-pool task and waits at most two seconds. A timeout or a faulted
 * task yields an empty string, and that empty string is cached just like a real name. Read tries
 * the local account's full name through NetUserGetInfo and calls WindowsDisplayName only when that
 * comes back empty. The remaining declarations are native entry points, interface identifiers and
 * v-table slot numbers for COM calls.
 */
using System.Runtime.InteropServices;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The account holder's displayed name for the assistant's fallback "me", read once with a
/// two-second limit. The local account's full name wins; otherwise the Windows display name is used.
/// </summary>
internal static partial class SystemAccountName
{
    /// <summary>
    /// ExecutionAndPublication lets only one thread run ReadWithin; concurrent callers block until
    /// it finishes and then all get the same string.
    /// </summary>
    static readonly Lazy<string> Value = new(ReadWithin, LazyThreadSafetyMode.ExecutionAndPublication);

    internal static string Current => Value.Value;

    static string ReadWithin()
    {
        try
        {
            var read = Task.Run(Read);
            // On timeout the task keeps running and its later result is dropped; if Read faulted
            // within the limit, Wait throws AggregateException.
            return read.Wait(TimeSpan.FromSeconds(2)) ? read.Result : "";
        }
        catch (AggregateException)
        {
            return "";
        }
    }

    static string Read()
    {
        var localFullName = LocalFullName();
        return localFullName.Length > 0 ? localFullName : WindowsDisplayName();
    }

    // The local account's full name at user-info level 10; any failure gives an empty name.
    static unsafe string LocalFullName()
    {
        // A null server name queries the local computer; only a zero status reaches the try, so
        // the buffer is freed only after a successful call.
        if (NetUserGetInfo(null, Environment.UserName, 10, out var buffer) != 0)
            return "";
        try
        {
            var info = Marshal.PtrToStructure<UserInfo10>(buffer);
            // FullName points into the same buffer, so it is copied here before NetApiBufferFree
            // in the finally block releases it.
            return Marshal.PtrToStringUni(info.FullName) ?? "";
        }
        finally
        {
            NetApiBufferFree(buffer);
        }
    }

    static readonly Guid UserStatics = new("155eb23b-242a-45e0-a2e9-3171fc6a7fdd");
    static readonly Guid AsyncInfo = new("00000036-0000-0000-c000-000000000046");
    static readonly Guid PropertyValue = new("4bd682dd-7554-40e9-9a9b-82654ede7e62");

    [DllImport("netapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern uint NetUserGetInfo(string? serverName, string userName, uint level, out IntPtr buffer);
    [DllImport("netapi32.dll", ExactSpelling = true)]
    static extern uint NetApiBufferFree(IntPtr buffer);
    [DllImport("combase.dll", ExactSpelling = true)]
    static extern int RoInitialize(int initType);
    [DllImport("combase.dll", ExactSpelling = true)]
    static extern void RoUninitialize();
    [DllImport("combase.dll", ExactSpelling = true)]
    static extern int RoGetActivationFactory(IntPtr activatableClassId, in Guid iid, out IntPtr factory);
    [DllImport("combase.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int WindowsCreateString(string source, int length, out IntPtr text);
    [DllImport("combase.dll", ExactSpelling = true)]
    static extern int WindowsDeleteString(IntPtr text);
    [DllImport("combase.dll", ExactSpelling = true)]
    static unsafe extern char* WindowsGetStringRawBuffer(IntPtr text, out uint length);

    /// <summary>
    /// Gives IntPtr.Zero when creation fails, so callers must check the handle before use.
    /// </summary>
    static IntPtr String(string value) =>
        WindowsCreateString(value, value.Length, out var text) >= 0 ? text : IntPtr.Zero;

    /// <summary>The method slot of a COM object: its v-table pointer, then the slot times one
    /// pointer.</summary>
    static unsafe IntPtr Method(IntPtr instance, int slot) =>
        ((IntPtr*)*(IntPtr*)instance)[slot];

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct UserInfo10
    {
        /// <summary>
        /// The field order must match the native level-10 structure, because PtrToStructure reads
        /// the fields by position.
        /// </summary>
        public IntPtr Name, Comment, UserComment, FullName;
    }

    const int FindAllAsyncSlot = 7;
    const int GetPropertyAsyncSlot = 9;
    const int GetResultsSlot = 8;
    const int StatusSlot = 7;
    const int GetAtSlot = 6;
    const int SizeSlot = 7;
    const int GetStringSlot = 19;
    const int Completed = 1;
}
