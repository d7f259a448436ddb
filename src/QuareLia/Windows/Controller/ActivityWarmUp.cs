namespace QuareLia.Windows.Controller;

// Warms the connection, and the focused target's model, when the user moves into a field or
// writes in it. Model warm-ups come at most once every MinimumGap, unless a newly focused
// field's model is not loaded.
/// <param name="modelsLoaded">Whether the model for the browser or the other target is loaded.</param>
/// <param name="warmModels">Warms that target's model only.</param>
/// <param name="warmConnection">Warms the connection to the proofreading backend.</param>
/// <param name="focusHeld">Told whether a field holds focus, whenever that changes.</param>
sealed class ActivityWarmUp(
    Func<bool, bool> modelsLoaded,
    Action<bool> warmModels,
    Action warmConnection,
    TimeProvider? clock = null,
    Action<bool>? focusHeld = null)
{
    /// <summary>The least time between two model warm-ups, unless a newly focused field's model
    /// is not loaded.</summary>
    internal static readonly TimeSpan MinimumGap = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The focusHeld callback runs under the lock, so it must not call back into this instance.
    /// </summary>
    readonly Action<bool>? focusHeld = focusHeld;
    readonly TimeProvider clock = clock ?? TimeProvider.System;
    readonly object sync = new();
    long? lastWarmAt;
    object? focusedField;
    bool focusedInBrowser;

    /// <summary>Called when the focused field changes. A change to no field warms nothing.</summary>
    internal bool NoteFocus(object? field, bool browser)
    {
        lock (sync)
        {
            // The same field again changes nothing and keeps its browser flag.
            if (Equals(field, focusedField))
            {
                return false;
            }

            // Report only a change between no field and some field.
            if ((field is null) != (focusedField is null))
            {
                // Moving directly from one field to another does not report anything, because
                // focus never left a field.
                focusHeld?.Invoke(field is not null);
            }

            focusedField = field;
            // The browser flag is stored before the null check, but NoteUserText never reads it
            // while no field holds focus.
            focusedInBrowser = browser;
            if (field is null)
            {
                return false;
            }

            // The user just moved into a field: warm the connection, and the model when due.
            warmConnection();
            return WarmModelsIfDue(fieldMoved: true, browser);
        }
    }

    /// <summary>The user just wrote something: warms the connection, and the model when due,
    /// while a field holds focus.</summary>
    internal bool NoteUserText()
    {
        lock (sync)
        {
            // Typing with no focused field warms neither the connection nor the model.
            if (focusedField is null)
            {
                return false;
            }

            warmConnection();
            return WarmModelsIfDue(fieldMoved: false, focusedInBrowser);
        }
    }

    /// <summary>One warm-up per <see cref="MinimumGap"/>, except that a newly focused field warms
    /// its target's model when that model is not loaded.</summary>
    bool WarmModelsIfDue(bool fieldMoved, bool browser)
    {
        var now = clock.GetTimestamp();
        // The first warm-up always runs. Example: warm-ups at 0 s and 4 s give only the first,
        // unless the 4 s call is a focus move whose model is not loaded; at 10 s the next one is
        // due.
        var warm = lastWarmAt is not { } last ||
            clock.GetElapsedTime(last, now) >= MinimumGap ||
            (fieldMoved && !modelsLoaded(browser));
        if (!warm)
        {
            return false;
        }

        // Every warm-up restarts the gap, including one forced by an unloaded model.
        lastWarmAt = now;
        warmModels(browser);
        return true;
    }
}
