using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using QuareLia.Windows.Controller;
using Velopack;
using WinForms = System.Windows.Forms;

namespace QuareLia.Windows;

/// <summary>Entry point: checks the system, then starts.</summary>
internal static class Program
{
	[STAThread]
	private static int Main(string[] args)
	{
		VelopackApp.Build().Run();
		// The update and crash helpers are this same executable started in a helper mode.
		if (Supervisor.Parse(args) is { } mode)
		{
			Supervisor.Run(mode);
			return 0;
		}
		if (RollbackRunner.RollbackTarget(args) is var (canonical, build))
		{
			return RollbackRunner.ExitCodeFor(RollbackRunner.PerformRollback(canonical, build));
		}
		if (!RunsOnThisWindows())
		{
			return 1;
		}
		// A second launch, typically the browser's quarelia:// hand-back, goes to the running app.
		var callback = SingleInstance.CallbackIn(args);
		using var instance = SingleInstance.TryClaim();
		if (instance is null)
		{
			if (callback is not null)
				SingleInstance.Forward(callback);
			return 0;
		}
		if (!RollbackRunner.ProceedsToApp(RollbackRunner.ResolveLaunch(), AppRelaunch.LaunchRollback,
			() => new UpdateRollback().ClearProbation()))
		{
			return 0;
		}
		CrashWatchdog.Install();
		var app = new App(callback);
		instance.Listen(uri => app.Dispatcher.InvokeAsync(() => app.HandleCallback(uri)));
		Start(app);
		return 0;
	}

	private static void Start(App app)
	{
		WinForms.Application.EnableVisualStyles();
		app.InitializeComponent();
		app.Run();
	}

	/// <summary>Stops the launch, saying so, on a Windows release older than the floor.</summary>
	private static bool RunsOnThisWindows()
	{
		// With no floor set, any release passes; otherwise the running system must meet it.
		if (SystemSupport.BuildFloor is not { } floor
			|| AppUpdater.SystemMeets(floor, null))
		{
			return true;
		}
		// The message names both the floor and the running release, so the user sees how far short
		// the system falls.
		System.Windows.MessageBox.Show(
			$"QuareLia needs {SystemSupport.FloorRequirement(floor)}. This PC " +
				$"is running {SystemSupport.VersionString(SystemSupport.Running)}.",
			"QuareLia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
		return false;
	}
}

/// <summary>Appends log lines to a size-capped file, rolling older ones into numbered archives.</summary>
internal sealed partial class RollingLogWriter(string path, long maximumBytes, int archives)
{
	private readonly object queueSync = new();
	private readonly object writeSync = new();
	private readonly AutoResetEvent signal = new(false);
	private Queue<string> queue = new();
	private Queue<string> spare = new();
	private FileStream? stream;
	private Thread? thread;

	/// <summary>
	/// True on an STA thread, the kind a UI thread runs on.
	/// </summary>
	internal static bool DefersOnThisThread =>
		Thread.CurrentThread.GetApartmentState() == ApartmentState.STA;

	/// <summary>Queues one line and wakes the background writer.</summary>
	internal void Enqueue(string line)
	{
		// Only the queue is locked here; the file is written under writeSync, so enqueuing never
		// waits on disk.
		lock (queueSync)
			queue.Enqueue(line);
		EnsureThread();
		signal.Set();
	}

	/// <summary>
	/// Writes on the caller's thread, ahead of anything the background writer has not yet drained.
	/// </summary>
	internal void WriteNow(string line)
	{
		lock (queueSync)
			queue.Enqueue(line);
		Drain();
	}

	internal void Drain()
	{
		lock (writeSync)
			DrainLocked();
	}

	internal void Close()
	{
		lock (writeSync)
		{
			// Pending lines are written before the stream is disposed, so nothing queued before
			// Close is lost.
			DrainLocked();
			stream?.Dispose();
			stream = null;
		}
	}

	/// <summary>Writes every queued line through <see cref="Append"/>; the caller holds writeSync.</summary>
	private void DrainLocked()
	{
		Queue<string> lines;
		// The queues are swapped under the queue lock, so Enqueue goes on filling the other one while
		// the taken lines are written.
		lock (queueSync)
		{
			lines = queue;
			queue = spare;
			spare = lines;
		}
		if (lines.Count == 0)
			return;
		while (lines.TryDequeue(out var line))
			Append(line);
		stream?.Flush();
	}

	private void EnsureThread()
	{
		// Fast path without the lock; the check is repeated under the lock so two callers never
		// start two threads.
		if (Volatile.Read(ref thread) is not null)
			return;
		lock (queueSync)
		{
			if (thread is not null)
				return;
			var created = new Thread(Run) { IsBackground = true, Name = "QuareLia log writer" };
			created.Start();
			// Published only after Start, so a reader that sees the field sees a running thread.
			Volatile.Write(ref thread, created);
		}
	}

	private void Run()
	{
		while (true)
		{
			// AutoResetEvent collapses several Sets into one wake; Drain takes everything queued,
			// so no line is left behind.
			signal.WaitOne();
			Drain();
		}
	}

	private void Append(string line)
	{
		var data = Encoding.UTF8.GetBytes(line + Environment.NewLine);
		var file = Open();
		var position = file.Seek(0, SeekOrigin.End);
		// A line that would overflow the file starts a fresh one.
		if (position > 0 && position + data.Length > maximumBytes)
		{
			file.Flush();
			file.Dispose();
			stream = null;
			// The current file must be closed before it is moved into the first archive.
			ShiftArchives(path, archives);
			file = Open();
		}
		file.Write(data);
	}

	private FileStream Open()
	{
		if (stream is not null)
			return stream;
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// Another running instance may share the same log file.
		return stream = new FileStream(path, FileMode.Append, FileAccess.Write,
			FileShare.ReadWrite | FileShare.Delete, 0x4000);
	}

	internal static void ShiftArchives(string path, int archives)
	{
		// Runs from the oldest slot down so each file moves into a slot already emptied; with 3
		// archives, .2 to .3, .1 to .2, then the log to .1, and the old .3 is overwritten.
		for (var index = archives; index >= 1; index--)
		{
			var source = index == 1 ? path : path + "." + (index - 1);
			var destination = path + "." + index;
			if (File.Exists(source))
				File.Move(source, destination, overwrite: true);
		}
	}
}
