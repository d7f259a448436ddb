//
//  UpdateStore.cs
//  QuareLia
//

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

using PIIMasker;

namespace QuareLia.Windows.Controller;

// One JSON record per update scheme ({AppPaths}/update.{scheme}.json), guarded by one named mutex per scheme. A missing or corrupt file
// reads as a fresh, empty record; writes go to a temporary file that is then moved over the record.
internal sealed class UpdateStore
{
	internal const string ProbationKey = "update.probation";
	internal const string FailedBuildsKey = "update.failedBuilds";
	internal const string ApplyFailedKey = "update.applyFailed";
	internal const string ModelProbationKey = "modelUpdate.probation";
	internal const string ModelFailedVersionsKey = "modelUpdate.failedVersions";

	internal static string FileName(string scheme) => $"update.{scheme}.json";

	// Thrown when the record can be neither read nor written — an answer that is neither true nor false.
	internal sealed class UnavailableException : Exception
	{
		public UnavailableException(string message) : base(message) { }
	}

	// The model rollback markers, stored as string values in this record.
	internal sealed class ModelRecords(UpdateStore store) : PIIMasker.IRollbackStore
	{
		public string Read(string key) => store.Read(key) is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

		public void Write(string key, string value) => store.Write(
			key,
			value is null ? null : JsonValue.Create(value)
		);

		internal static PIIMasker.ModelRollback.SettingsKeys Keys { get; } =
			new PIIMasker.ModelRollback.SettingsKeys(ModelProbationKey, ModelFailedVersionsKey);
	}

	private readonly string path;
	private readonly string mutexName;

	internal UpdateStore(string path, string scope)
	{
		this.path = path;
		Scope = scope;
		mutexName = $"Local\\QuareLia.{scope}.update-store";
	}

	internal string Scope { get; }
	internal string FilePath => path;

	/// <summary>
	/// Returns a deep copy, so a caller changing the node cannot alter the loaded record or a later
	/// read.
	/// </summary>
	internal JsonNode Read(string key) => Locked(() => Load().TryGetPropertyValue(key, out var node) ? node?.DeepClone() : null);

	internal void Write(string key, JsonNode value) => Update(all =>
	{
		if (value is null)
		{
			all.Remove(key);
		}
		else
		{
			// Stores a copy, so a node the caller keeps or reuses cannot be attached to two
			// parents or change the record afterwards.
			all[key] = value.DeepClone();
		}
	});

	// Whole-record write under ONE lock hold: re-read, change, persist.
	internal void Update(Action<JsonObject> change) => Locked(() =>
	{
		var all = Load();
		change(all);
		Persist(all);
		return true;
	});

	// Same, but skips the write when nothing changed
	internal void UpdateIfChanged(Func<JsonObject, bool> change) => Locked(() =>
	{
		var all = Load();
		if (change(all))
		{
			Persist(all);
		}
		return true;
	});

	/// <summary>
	/// The mutex is opened by name, so every process of the same scope shares one lock; a wait
	/// longer than 10 seconds throws UnavailableException.
	/// </summary>
	private T Locked<T>(Func<T> body)
	{
		using var mutex = new Mutex(false, mutexName);
		var acquired = false;
		try
		{
			try
			{
				acquired = mutex.WaitOne(TimeSpan.FromSeconds(10));
			}
			catch (AbandonedMutexException)
			{
				acquired = true; // a process died holding it — the next writer legitimately takes over
			}
			if (!acquired)
			{
				throw new UnavailableException("the update state is locked by another process");
			}
			return body();
		}
		finally
		{
			if (acquired)
			{
				// Released only when acquired, because releasing a mutex this thread does not own
				// throws.
				mutex.ReleaseMutex();
			}
		}
	}

	private JsonObject Load()
	{
		for (var attempt = 0; ; attempt += 1)
		{
			try
			{
				// Sharing ReadWrite and Delete lets another reader, or the move that replaces the
				// record, run while this read is open.
				using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				using var reader = new StreamReader(source);
				return (JsonNode.Parse(reader.ReadToEnd()) as JsonObject) ?? [];
			}
			catch (FileNotFoundException) { return []; } // missing = fresh
			catch (DirectoryNotFoundException) { return []; }
			catch (JsonException) { return []; } // corrupt = fresh
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				// Four attempts in all (0 to 3), 50 ms apart, before a locked or unreadable file
				// becomes UnavailableException.
				if (attempt >= 3)
				{
					throw new UnavailableException(exception.Message);
				}
				Thread.Sleep(50);
			}
		}
	}

	private void Persist(JsonObject all)
	{
		try
		{
			var directory = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}
			var temporary = path + ".tmp";
			try
			{
				using (var destination = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					destination.Write(Encoding.UTF8.GetBytes(all.ToJsonString()));
					// Flushing to disk before the move means the renamed file already holds the
					// full record, so a crash leaves the old or the new record, never a partial
					// one.
					destination.Flush(true);
				}
				MoveIntoPlace(temporary, path);
			}
			finally
			{
				if (File.Exists(temporary))
				{
					File.Delete(temporary); // a failed temp from an attempt that did not persist — File.Move consumes a successful one's source
				}
			}
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			throw new UnavailableException(exception.Message);
		}
	}

	// Replace the destination, retrying transient sharing and access failures every 50 ms for up to 40 retries before rethrowing.
	internal static void MoveIntoPlace(string temporary, string path)
	{
		for (var attempt = 0; ; attempt++)
		{
			try
			{
				// 40 retries at 50 ms waits about two seconds; the 41st failure propagates to
				// Persist, which turns it into UnavailableException.
				File.Move(temporary, path, overwrite: true);
				return;
			}
			catch (Exception exception) when ((exception is IOException or UnauthorizedAccessException) && attempt < 40)
			{
				Thread.Sleep(50);
			}
		}
	}

	internal static UpdateStore Default { get; } = new(AppPaths.Combine(FileName(AppURLScheme.Current)), scope: AppURLScheme.Current);
}
