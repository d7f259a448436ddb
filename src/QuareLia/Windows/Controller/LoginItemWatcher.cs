using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Follows the two places Windows records a sign-in item while the app is open.
///
/// The Run value is what re-launches the app, and the StartupApproved subkey is
/// where Task Manager disables and enables it. Each key is watched on its own,
/// subtree off, for values being created, deleted or rewritten, and every
/// notification is passed on so the caller can reconcile.
/// </summary>
sealed class LoginItemWatcher : IDisposable
{
    readonly List<KeyWatch> watches = [];

    internal LoginItemWatcher(Action changed)
        : this(AppIntegration.RegistryTargets.ForScheme(AppURLScheme.Current), changed) { }

    internal LoginItemWatcher(AppIntegration.RegistryTargets targets, Action changed)
    {
        foreach (var path in new[] { targets.RunKeyPath, targets.StartupApprovedKeyPath })
        {
            var watch = KeyWatch.Start(path, changed);
            // A key that could not be opened or armed is skipped; the watcher may end up following
            // one key or none.
            if (watch is not null) watches.Add(watch);
        }
    }

    public void Dispose()
    {
        foreach (var watch in watches)
            watch.Dispose();
        watches.Clear();
    }

    /// <summary>
    /// One key's notifications: RegNotifyChangeKeyValue signals an event that a
    /// thread-pool wait picks up. Armed for value create/delete/rewrite only, and
    /// re-armed each time it fires.
    /// </summary>
    sealed class KeyWatch : IDisposable
    {
        const uint ValueChanged = 0x04;            // REG_NOTIFY_CHANGE_LAST_SET
        /// <summary>
        /// Lets the notification outlive the thread that armed it, since thread-pool callbacks
        /// re-arm on whichever worker they happen to run on.
        /// </summary>
        const uint ThreadAgnostic = 0x10000000;    // REG_NOTIFY_THREAD_AGNOSTIC

        [DllImport("advapi32.dll")]
        static extern int RegNotifyChangeKeyValue(
            SafeRegistryHandle key, bool watchSubtree, uint filter, SafeWaitHandle signal, bool asynchronous);

        readonly object gate = new();
        readonly RegistryKey key;
        readonly AutoResetEvent signal;
        readonly Action changed;
        readonly RegisteredWaitHandle wait;
        bool disposed;

        KeyWatch(RegistryKey key, AutoResetEvent signal, Action changed)
        {
            this.key = key;
            this.signal = signal;
            this.changed = changed;
            wait = ThreadPool.RegisterWaitForSingleObject(signal, OnSignal, null, Timeout.Infinite, executeOnlyOnce: false);
        }

        internal static KeyWatch? Start(string path, Action changed)
        {
            RegistryKey key;
            try
            {
                // CreateSubKey opens the key, or creates it when absent, so a missing
                // StartupApproved key can still be watched; access or I/O failures leave that key
                // unwatched instead of throwing.
                key = Registry.CurrentUser.CreateSubKey(path, writable: false);
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException
                                                          or System.IO.IOException
                                                          or System.Security.SecurityException)
            {
                return null;
            }

            var signal = new AutoResetEvent(false);
            if (!Arm(key, signal))
            {
                // Notification could not be armed, so this key goes unwatched.
                signal.Dispose();
                key.Dispose();
                return null;
            }

            return new KeyWatch(key, signal, changed);
        }

        static bool Arm(RegistryKey key, AutoResetEvent signal)
            => RegNotifyChangeKeyValue(
                   key.Handle,
                   watchSubtree: false,
                   filter: ValueChanged | ThreadAgnostic,
                   signal: signal.SafeWaitHandle,
                   asynchronous: true) == 0;

        void OnSignal(object? state, bool timedOut)
        {
            // Holding the gate makes re-arming and disposal exclusive, so a callback never arms a
            // key that Dispose is about to close.
            lock (gate)
            {
                if (disposed) return;
                // RegNotifyChangeKeyValue fires once per arming, so it is re-armed before the
                // callback runs; a change that lands while the caller reconciles still signals
                // again.
                Arm(key, signal);
            }

            // Called outside the gate so a slow or re-entrant handler cannot hold up Dispose.
            changed();
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
            }

            // The key and the signal stay alive until every callback that waits
            // on them has finished.
            using var gone = new ManualResetEvent(false);
            // Unregister with an event makes the wait report when pending callbacks finish; when
            // it returns false nothing is waited for.
            if (wait.Unregister(gone)) gone.WaitOne();
            key.Dispose();
            signal.Dispose();
        }
    }
}
