namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Tracks an app-owned native selection followed by a host-performed Copy, and
/// whether the borrowed clipboard may be restored. It invalidates on source
/// loss or an externally observed clipboard write.
/// </summary>
internal sealed class NativeCanvasReadOwnership
{
    private readonly object sync = new();
    private NativeCanvasReadOrigin origin;
    private bool eligible = true;
    private bool selectionOwned;
    private bool cleanupSubmitted;
    private bool copyPending;
    private bool clipboardBorrowed;
    private bool clipboardReplacedExternally;
    private NativeClipboardVersion? copiedVersion;

    public NativeCanvasReadOwnership(NativeCanvasReadOrigin origin) => this.origin = origin;
    internal bool SourceEligible { get { lock (sync) return eligible; } }
    internal bool NeedsSelectionCleanup { get { lock (sync) return selectionOwned; } }
    internal bool CopyPending { get { lock (sync) return copyPending; } }
    /// <summary>
    /// Original input may go through only once no selection, Copy or borrowed clipboard is
    /// outstanding.
    /// </summary>
    internal bool CanDeliverOriginalInput { get { lock (sync) return !selectionOwned && !copyPending && !clipboardBorrowed; } }
    internal bool CanStartAppOwnedPaste { get { lock (sync) return CanDeliverOriginalInput; } }

    internal bool BeginSelection(NativeCanvasSourceIdentity source)
    {
        lock (sync)
        {
            // A second selection is refused while an earlier selection, Copy or clipboard loan is
            // unresolved.
            if (!eligible || source != origin.Source || !CanDeliverOriginalInput) return false;
            selectionOwned = true;
            cleanupSubmitted = false;
            return true;
        }
    }

    internal bool TryBeginCopy()
    {
        lock (sync)
        {
            // Copy needs an owned selection and sets the borrow before the host writes, so an
            // external write seen meanwhile is still recorded.
            if (!eligible || copyPending || clipboardBorrowed || !selectionOwned) return false;
            copyPending = true;
            clipboardBorrowed = true;
            clipboardReplacedExternally = false;
            return true;
        }
    }

    internal void CompleteCopy(NativeClipboardVersion version)
    {
        lock (sync)
        {
            // An owner of zero cannot later be compared against the clipboard, so the Copy is not
            // accepted as complete.
            if (!copyPending || version.Owner == 0) throw new InvalidOperationException("No pending native Copy or materialized owner");
            copyPending = false;
            copiedVersion = version;
        }
    }

    internal void InvalidateSource() { lock (sync) eligible = false; }

    internal void ObserveExternalClipboardWrite()
    {
        // Any outside clipboard write also ends source eligibility, blocking further selections
        // and copies.
        lock (sync) { eligible = false; clipboardReplacedExternally = true; }
    }

    internal bool TrySubmitCleanup(NativeCanvasSourceIdentity source)
    {
        lock (sync)
        {
            // Cleanup is submitted at most once per selection and only for the original source.
            if (!selectionOwned || cleanupSubmitted || source != origin.Source) return false;
            cleanupSubmitted = true;
            return true;
        }
    }

    internal bool ConfirmSelectionCleanup(NativeCanvasReadOrigin current)
    {
        lock (sync)
        {
            // The selection counts as released only if caret and viewport are back where the read
            // began.
            if (!cleanupSubmitted || current.Source != origin.Source || current.Caret != origin.Caret
                || current.Viewport != origin.Viewport) return false;
            selectionOwned = false;
            return true;
        }
    }

    internal bool CanRestoreClipboard(NativeClipboardVersion current)
    {
        // Restore is allowed only while the clipboard still holds exactly the version our Copy
        // produced.
        lock (sync)
            return !copyPending && clipboardBorrowed && !clipboardReplacedExternally
                   && copiedVersion == current;
    }

    internal void ConfirmClipboardRestored(NativeClipboardVersion copiedVersionBeforeRestore)
    {
        lock (sync)
        {
            // Checked again under the lock so a version change between check and restore throws
            // instead of clearing the loan.
            if (!CanRestoreClipboard(copiedVersionBeforeRestore))
                throw new InvalidOperationException("The captured native Copy no longer owns the clipboard");
            clipboardBorrowed = false;
            copiedVersion = null;
        }
    }

    internal void FinishClipboardAfterExternalReplacement()
    {
        lock (sync)
        {
            // Without a restore, the loan may be dropped only after the Copy completed and an
            // outside write replaced it.
            if (copyPending || !clipboardReplacedExternally)
                throw new InvalidOperationException("Native Copy completion is still outstanding");
            clipboardBorrowed = false;
            copiedVersion = null;
        }
    }
}

internal readonly record struct NativeClipboardVersion(uint Sequence, long Owner);
