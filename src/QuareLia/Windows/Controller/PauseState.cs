namespace QuareLia.Windows.Controller;

using System;

/// <summary>Holds whether the app and keyboard are paused.</summary>
public sealed class PauseState
{
    private readonly GatingStore? gating;
    private bool sessionPaused;
    private bool wasPaused;

    /// <summary>Creates the session-only pause buffer used by tests and non-runtime callers.</summary>
    public PauseState()
    {
    }

    /// <summary>Creates the pause-state model backed by the durable gating store.</summary>
    internal PauseState(GatingStore gating)
    {
        this.gating = gating;
        // Seeds the last seen paused value so the first store change only raises PausedChanged if
        // the effective state really differs.
        this.wasPaused = gating.IsPaused(null, null);
        // Every store change raises Changed, but PausedChanged fires only when the global paused
        // value flips.
        gating.Changed += (_, _) =>
        {
            Changed?.Invoke(this, EventArgs.Empty);
            this.RaiseIfPausedChanged();
        };
    }

    /// <summary>Raised when the pause state changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Raised only when the effective paused boundary changes.</summary>
    public event EventHandler? PausedChanged;

    /// <summary>Whether the current or durable session is paused indefinitely.</summary>
    public bool IsPaused => this.gating?.IsPaused(null, null) ?? this.sessionPaused;

    /// <summary>
    /// Without a store the status is "indefinitely" while paused and empty otherwise.
    /// </summary>
    internal string StatusDescription => this.gating is null
        ? (this.sessionPaused ? "indefinitely" : string.Empty)
        : this.gating.GlobalPauseStatus;

    /// <summary>Pauses until resumed.</summary>
    public void Pause()
    {
        this.Pause(PauseDuration.Indefinite);
    }

    /// <summary>Pauses for the selected duration.</summary>
    public void Pause(PauseDuration duration)
    {
        if (this.gating is not null)
        {
            this.gating.Pause(PauseScope.Global, duration);
        }
        else
        {
            this.SetSessionPaused(true);
        }
    }

    /// <summary>Resumes immediately.</summary>
    public void Resume()
    {
        if (this.gating is not null)
        {
            this.gating.Resume(PauseScope.Global);
        }
        else
        {
            this.SetSessionPaused(false);
        }
    }

    internal void PruneExpired() => this.gating?.PruneExpiredPauses();

    private void SetSessionPaused(bool paused)
    {
        // Repeating the current value raises neither event.
        if (this.sessionPaused == paused)
        {
            return;
        }

        this.sessionPaused = paused;
        this.Changed?.Invoke(this, EventArgs.Empty);
        this.RaiseIfPausedChanged();
    }

    private void RaiseIfPausedChanged()
    {
        var paused = this.IsPaused;
        // Keeps PausedChanged from firing when only durations or other scopes change.
        if (paused == this.wasPaused)
        {
            return;
        }

        this.wasPaused = paused;
        this.PausedChanged?.Invoke(this, EventArgs.Empty);
    }
}
