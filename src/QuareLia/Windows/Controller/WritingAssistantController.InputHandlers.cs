/*
 * Input and event handlers of the writing assistant controller. Mouse wheel and click events
 * cancel the current rephrase session when the popover's source window scrolls or is clicked.
 * Keyboard accept and close are run on the window's dispatcher thread, and the memory helpers pass
 * provider queries through, falling back when there is no provider.
 * StartGoogleDocsCanvasRephraseAsync copies the selection, re-reads and checks the context on
 * Google Docs document pages, then starts a rephrase session in Improve mode. Handlers share the
 * rephraseSession and readableCanvasApplyCancellation fields, reading them through Volatile or
 * Interlocked.
 */
using System.Diagnostics;
using System.Threading;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Memory;
using QuareLia.Windows.Monitoring;
using QuareLia.Windows.UI;

namespace QuareLia.Windows.Controller;

internal sealed partial class WritingAssistantController : IDisposable, IShortcutHost
{
    internal enum FieldLeftSend
    {
        None,
        MailSent,
        Gone,
        UsedUp,
    }

    private void MouseWheelHandler(MainWindow window, int x, int y)
    {
        // The interceptor is told about every wheel event, before any check on the session.
        interceptor.MouseWheel();
        // The session is read once, so every later check in this handler sees the same instance.
        var session = Volatile.Read(ref rephraseSession);
        if (session?.Origin.Snapshot.SelectionPopover is null)
        {
            return;
        }

        long scrolledWindow = WindowAtPoint(x, y);
        if (!NativePopoverPresentation.SourceScrollInvalidates(
            true,
            session.Origin.Snapshot.Field.WindowHandle,
            scrolledWindow))
        {
            return;
        }

        // A pending canvas apply is cancelled right away. Only the session cancel waits for the
        // dispatcher.
        CancelReadableCanvasApplyOnInput(
            Volatile.Read(ref readableCanvasApplyCancellation));
        window.Dispatcher.BeginInvoke(() =>
        {
            // The check is repeated on the dispatcher because the session may have been replaced
            // after the wheel event was queued.
            if (ReferenceEquals(session, rephraseSession)
                && NativePopoverPresentation.SourceScrollInvalidates(
                    true,
                    session.Origin.Snapshot.Field.WindowHandle,
                    scrolledWindow))
            {
                CancelSuggestions("selection_source_scroll", true);
            }
        });
    }

    private void SelectRephraseModeFromMenu(RephraseMode mode) => SelectRephraseMode(mode);

    private void RequestCustomRephrase(string instructions)
    {
        RequestRephrase(RephraseMode.Custom, instructions);
    }

    private void AcceptFromKeyboard(MainWindow window)
    {
        // On the UI thread the accept runs at once. From any other thread it is queued, with an
        // empty completion callback.
        if (window.Dispatcher.CheckAccess())
        {
            TryAcceptFromTab(() => { });
            return;
        }

        window.Dispatcher.BeginInvoke(() => TryAcceptFromTab(() => { }));
    }

    private void CloseFromKeyboard(MainWindow window)
    {
        if (window.Dispatcher.CheckAccess())
        {
            DismissFromClose();
            return;
        }

        window.Dispatcher.BeginInvoke(new Action(DismissFromClose));
    }

    private void ProactiveTimerElapsed(object? sender, EventArgs e) => TimedRefresh();

    private bool LearnsInMemory(AppIdentity application)
        => gating.MemoryLearnsIn(application, null);

    private void ProactiveClick(
        int x,
        int y,
        RephraseSession? owner,
        long clickedWindow,
        long pressedAt)
    {
        // A click cancels the session only if the session is still current and the click counts as
        // invalidating its source window. The first argument is true only when the session has a
        // selection popover.
        if (owner != null
            && ReferenceEquals(owner, rephraseSession)
            && NativePopoverPresentation.SourceScrollInvalidates(
                owner.Origin.Snapshot.SelectionPopover is not null,
                owner.Origin.Snapshot.Field.WindowHandle,
                clickedWindow))
        {
            CancelSuggestions("selection_source_click", true);
        }

        // Proactive click handling runs whether or not the session was cancelled.
        ProactiveClick(x, y, pressedAt);
    }

    /// <summary>
    /// Returns (address, name, kind). Name and kind are null when there is no provider.
    /// </summary>
    private static (string?, string?, ChatKind?) MemoryChatIdentity(
        WritingContext context,
        IAppContextProvider? provider,
        ProviderRead read)
        => (MemoryChatAddress(context), provider?.MemoryChatName(read), provider?.MemoryChatKind(read));

    private static (string?, bool) MemoryChatPerson(IAppContextProvider? provider, ProviderRead read)
        => (provider?.MemoryChatPerson(read), provider?.MemoryChatIsBot(read) ?? false);

    private static string? MemoryThreadHeading(IAppContextProvider? provider, ProviderRead read)
        => provider?.MemoryThreadHeading(read);

    private static bool DraftIsAutoMention(IAppContextProvider provider, string? value, ProviderRead read)
        => provider.DraftIsAutoMention(value, read);

    private static string? MemoryDraft(IAppContextProvider provider, ProviderRead read, string? value)
        => provider.MemoryDraft(read, value);

    private static bool SuppressesProactive(IAppContextProvider provider, ProviderRead read, string? value)
        => provider.SuppressesProactive(read, value);

    /// <summary>
    /// The shown code returns true when the attempt is finished or abandoned (cancelled, field
    /// changed, disposed, no presentation). It returns null on a failure or an unusable copy.
    /// </summary>
    private async Task<bool?> StartGoogleDocsCanvasRephraseAsync(WritingContext origin)
    {
        long started = Stopwatch.GetTimestamp();
        HostTextColors? verifiedColors = null;
        bool canvas = GoogleDocsContextProvider.IsDocumentPage(
            origin.Snapshot.Application.BrowserPath);
        WritingContext? context = origin;
        using CancellationTokenSource currentCanvasApplyCancellation = new();
        if (canvas)
        {
            Volatile.Write(ref readableCanvasApplyCancellation, currentCanvasApplyCancellation);
        }

        string? copiedText;
        try
        {
            if (canvas)
            {
                CopiedSelection? rawCopy = await monitor
                    .CopySelectionWithFlavoursAsync(currentCanvasApplyCancellation.Token);
                copiedText = rawCopy?.Plain;
                if (rawCopy != null)
                {
                    // The plain and HTML copy flavours together give the verified source text
                    // colours used by the canvas presentation.
                    verifiedColors = VerifiedSourceColors.FromCopy(rawCopy.Plain, rawCopy.Html);
                }
            }
            else
            {
                copiedText = await monitor.CopySelectionAsync(currentCanvasApplyCancellation.Token);
            }

            // Turns a cancellation that arrived after the copy into an OperationCanceledException,
            // which the catch below maps to true.
            currentCanvasApplyCancellation.Token.ThrowIfCancellationRequested();
            if (canvas)
            {
                context = await monitor.ReadAsync(currentCanvasApplyCancellation.Token);
                currentCanvasApplyCancellation.Token.ThrowIfCancellationRequested();
                TextSnapshot? snapshot = context?.Snapshot;
                // The re-read context must still be a canvas text target with the same process,
                // window, browser host and path as the origin. Otherwise the rephrase is dropped.
                if (snapshot?.FieldSignals is not { CanvasTextTarget: true }
                    || snapshot.Field.ProcessId != origin.Snapshot.Field.ProcessId
                    || snapshot.Field.WindowHandle != origin.Snapshot.Field.WindowHandle
                    || snapshot.Application.BrowserHost != origin.Snapshot.Application.BrowserHost
                    || snapshot.Application.BrowserPath != origin.Snapshot.Application.BrowserPath)
                {
                    return true;
                }
            }
        }
        catch (OperationCanceledException)
        {
            return true;
        }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.Failure(
                "rephrase.context",
                exception,
                started);
            return null;
        }
        finally
        {
            // The shared field is cleared only while it still holds this call's source, so a newer
            // call's source is not removed.
            Interlocked.CompareExchange(
                ref readableCanvasApplyCancellation,
                null,
                currentCanvasApplyCancellation);
        }

        if (copiedText == null || !RephraseSelection.IsUsable(copiedText))
        {
            return null;
        }

        if (canvas
            && !CanvasSelectionPopover.HasCurrentCopy(
                context != null,
                true,
                !currentCanvasApplyCancellation.IsCancellationRequested))
        {
            return true;
        }

        // The starting flag is cleared before the disposed check, so it is reset even when the
        // method returns early.
        rephraseStarting = false;
        if (disposed)
        {
            return true;
        }

        // The pointer position anchors the presentation only on the non-canvas path.
        var pointer = System.Windows.Forms.Cursor.Position;
        observedInput = origin;
        WritingContext? presentationContext;
        if (!canvas)
        {
            presentationContext = RephraseSelection.PointerAnchored(origin, pointer.X, pointer.Y);
        }
        else
        {
            // The verified colours are attached to the re-read snapshot. A null canvas
            // presentation ends the attempt with true.
            TextSnapshot? canvasSnapshot = RephraseSelection.CanvasPresentation(
                context!.Snapshot with { VerifiedSourceTextColors = verifiedColors });
            presentationContext = canvasSnapshot == null
                ? null
                : context with { Snapshot = canvasSnapshot };
        }

        if (presentationContext == null)
        {
            return true;
        }

        // The session origin is built from the presentation context and the copied text. The
        // selection holds the same copied text with a null second value.
        rephraseSession = new RephraseSession(
            RephraseSelection.SessionOrigin(presentationContext, copiedText))
        {
            Selection = new RephraseSelection(copiedText, (string?)null),
        };
        rephraseCoachmark.RecordUsed(true, DateTimeOffset.Now);
        DevelopmentDiagnostics.Notice(
            "rephrase.session",
            "started",
            $"app={origin.Snapshot.Application.Id} selectionChars={copiedText.Length} canvas=true");
        // Improve mode is requested right after the session is stored, so the request works on
        // this new session.
        RequestRephrase(RephraseMode.Improve, null);
        return true;
    }
}
