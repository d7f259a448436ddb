/*
 * Each observation tick, VisibilityTick gathers readings about the pending suggestion and passes
 * them, with the stored tracker state, to SuggestionVisibilityPolicy.Tick. It keeps the returned
 * state and turns the returned action into hiding, clearing, putting away a stale proactive reply,
 * or marking a restore. RestoreCompletion later repaints a completion only once its anchor matches
 * the live text again. Clicks reported on the monitor thread hold or release a proactive
 * conversation's return. TryAcceptFromTab decides whether Tab is consumed, trying the pending
 * proactive reply, rephrase, completion and retained completion before a correction. Fields such
 * as tracker, lastRenderedFrame, staleRenderRetries, lastScrollAt and heldClick carry state from
 * one call to the next.
 */
using System.Diagnostics;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;
using QuareLia.Windows.UI;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuareLia.Windows.Controller;

internal sealed partial class WritingAssistantController
{
    /// <summary>
    /// Returns true when this tick cancelled, hid or cleared something. It returns false for Stop,
    /// Restore and any other action.
    /// </summary>
    private unsafe bool VisibilityTick(ObservationSample sample, bool fresh)
    {
        var now=Now;var readings=new SuggestionVisibilityPolicy.Readings();
        // With nothing pending, readings keeps its default values and the policy still runs below,
        // so the tracker advances every tick.
        if(VisibilityPendingNow() is{} pending)
        {
            var field=pending.Origin.Field;
            // A popover suggestion is tied to the window bounds captured with it. A moved or
            // resized window, or a failed GetWindowRect, cancels it and clears the observed state.
            if(pending.Origin.SelectionPopover!=null&&!SelectionSlotWindowCurrent(pending.Origin)){CancelSuggestions("selection_window_moved",true);return true;}
            var current=sample.Observation.Snapshot;
            // On a canvas target, a fresh read whose browser host or path differs from the
            // origin's means the page changed under the selection.
            if(pending.Origin.SelectionPopover!=null&&fresh&&current?.FieldSignals is{CanvasTextTarget:true}
                &&(current.Application.BrowserHost!=pending.Origin.Application.BrowserHost||current.Application.BrowserPath!=pending.Origin.Application.BrowserPath))
            {
                CancelSuggestions("selection_page_changed",true);return true;
            }
            var canvasTarget=pending.Origin.FieldSignals.CanvasTextTarget;
            // A stale sample gives Unknown. A fresh sample with no snapshot falls back to the
            // observation category. The same field gives Pending, and so does a canvas target in
            // the same window and process even when the element differs. Anything else gives
            // Other.
            var now2=fresh ? (current is{} live ? (live.Field==field||canvasTarget&&live.FieldSignals.CanvasTextTarget
                &&live.Field.WindowHandle==field.WindowHandle&&live.Field.ProcessId==field.ProcessId ? VisibilityFocus.Pending : VisibilityFocus.Other) : SuggestionVisibilityPolicy.FocusFromCategory(sample.Observation.Category)) : VisibilityFocus.Unknown;
            // This refreshes pendingWindowTitle only for a proactive reply whose field still has
            // focus. The asked context comes from the pending request, or from loadingContext
            // while loading. An empty title later makes ConversationVerifiable false.
            if(pending.IsProactive&&now2==VisibilityFocus.Pending&&sample.Observation.Context is{}watchedContext
                &&(pendingProactive?.Request.Origin.Context??loadingContext)is{}askedContext)
            {
                var request=pendingProactive;
                pendingWindowTitle=SuggestionVisibilityPolicy.ProactiveWindowTitle(
                    pendingWindowTitle,watchedContext.Snapshot.Application.WindowTitle,askedContext,watchedContext.Context,
                    proactiveDetector.TitleNamesStoredTwin(watchedContext.Snapshot.Application.WindowTitle,askedContext,
                        request==null ? proactiveAskedSurfaceKey : ProactiveReturnKey(request),now));
            }
            var hwnd=new HWND((nint)field.WindowHandle);
            // The foreground window's process id is compared with the field's process at
            // readings.PendingAppFrontmost.
            var foreground=PInvoke.GetForegroundWindow();PInvoke.GetWindowThreadProcessId(foreground,out var foregroundProcess);
            var liveText="";var beforeCaret="";var afterCaret="";int caretOffset=0;ScreenRect liveFrame=default;string?selectionText=null;
            // Outside Pending focus, the live values stay empty: empty strings, caret 0, a default
            // frame and a null selection.
            if(now2==VisibilityFocus.Pending&&current is not null) // hide the moment the pending element's own text changes
            {
                // liveText has the byte order mark removed, but beforeCaret slices the raw text
                // when the caret is in range. For a caret of -1, caretOffset becomes 0, and both
                // beforeCaret and afterCaret hold the whole stripped text.
                liveText=current.Text.Replace(ParagraphSuggestionPolicy.ByteOrderMark,"",StringComparison.Ordinal);
                var caret=current.SelectionStart;
                // Clamping keeps the slice valid. A caret of 12 on 10 characters gives 10, so
                // afterCaret is empty.
                caretOffset=Math.Clamp(caret,0,liveText.Length);
                beforeCaret=caret>=0&&caret<=current.Text.Length ? current.Text[..caret] : liveText;
                afterCaret=liveText[caretOffset..];
                liveFrame=FieldFrameInPoints(current);selectionText=RephraseSelection.LiveText(current);
            }
            // Every request type other than "correction" counts as a pending completion.
            readings.HasPendingCompletion=pending.RequestType!="correction";readings.HasPendingIssues=pending.HasIssues;
            readings.PendingIsRephrase=pending.IsRephrase;readings.IsPendingProactive=pending.IsProactive;readings.IsLoadingIndicator=pending.IsLoading;
            // The second argument is true only for a rephrase whose origin is not a readable
            // canvas document.
            readings.SuppressesContentCheck=SuggestionVisibilityPolicy.CanvasSuppressesContentCheck(pending.Origin.FieldSignals,
                pending.IsRephrase&&!pending.Origin.FieldSignals.ReadableCanvasDocument);
            readings.SuppressesFrameMotion=canvasTarget;
            readings.RequiresReadableDraft=pending.Origin.FieldSignals.ReadableCanvasDocument;
            readings.LiveReadableDraft=current?.FieldSignals.ReadableCanvasDocument==true;
            readings.AnchorIsBeforeCaret=SuggestionVisibilityPolicy.VisibilityAnchorIsBeforeCaret(pending.RequestType,pending.CompletionIsEmpty);
            // TimeSpan.MaxValue stands for no keystroke yet, so any quiet-time comparison sees
            // typing as long quiet.
            readings.SinceKeystroke=lastKeystrokeAt is{} at ? now-at : TimeSpan.MaxValue;
            readings.TypingQuiet=Context.AppContextRegistry.Profile(pending.Origin).Timing.TypingQuiet;
            // A handle that is no longer a window reads as Gone, and a minimized one as Minimized.
            readings.Window=!PInvoke.IsWindow(hwnd)?PendingWindow.Gone:(PInvoke.IsIconic(hwnd)?PendingWindow.Minimized:PendingWindow.Present);
            // The pending app counts as frontmost when the foreground window belongs to the
            // field's process or is the field's own window.
            readings.PendingAppFrontmost=(int)foregroundProcess==field.ProcessId||(long)foreground.Value==field.WindowHandle;
            readings.Focus=now2;
            readings.LiveWindowMinimized=fresh&&current is{}live2&&PInvoke.IsIconic(new HWND((nint)live2.Field.WindowHandle));
            readings.PopupVisible=renderer.IsPresented;
            readings.Anchor=pending.IsRephrase ? pending.OriginalText : SuggestionVisibilityPolicy.VisibilityAnchorText(pending.RequestType,pending.CompletionIsEmpty,pending.OriginalText,pending.AnchorText);
            readings.LiveText=liveText;readings.LiveCaret=caretOffset;readings.BeforeCaret=beforeCaret;readings.AfterCaret=afterCaret;
            readings.LiveFrame=liveFrame;
            readings.LastRenderedFrame=lastRenderedFrame;
            readings.SinceScroll=lastScrollAt is{} scrollAt ? now-scrollAt : TimeSpan.MaxValue;
            // The scroll check walks the observation tree only for a proactive reply with Pending
            // focus whose profile requires the latest message to be visible. The short-circuit
            // skips that walk in all other cases.
            readings.ScrolledAwayFromLatest=pending.IsProactive&&now2==VisibilityFocus.Pending
                &&Context.AppContextRegistry.Profile(pending.Origin).Proactive.RequireLatestMessageVisible
                &&Context.LatestMessageVisibility.IsScrolledAway(sample.Observation.Tree,Context.AppContextRegistry.Profile(pending.Origin));
            readings.ConversationVerifiable=pendingWindowTitle.Length>0;
            readings.PendingWindowTitle=pendingWindowTitle;readings.LiveWindowTitle=now2==VisibilityFocus.Pending&&current is{}live3?live3.Application.WindowTitle:"";
            // The pending reply answers a website when the asked context starts with the ordinal
            // prefix "WEBSITE_OBSERVATION\n".
            readings.PendingAnswersWebsite=pending.IsProactive&&(pendingProactive?.Request.Origin.Context??loadingContext) is{}askedSurface
                &&askedSurface.StartsWith("WEBSITE_OBSERVATION\n",StringComparison.Ordinal);
            readings.PendingSelection=pending.IsRephrase?rephraseSession?.Selection?.FieldText:null;
            readings.LiveSelection=selectionText;
        }
        // The tracker is replaced every tick. A rendered frame is kept and becomes
        // LastRenderedFrame on the next tick.
        var result=SuggestionVisibilityPolicy.Tick(readings,tracker,now);tracker=result.State;
        if(result.RenderedFrame is{} frame)lastRenderedFrame=frame;
        switch(result.Action)
        {
            // Stop clears both the restore request and the released-keys flag.
            case VisibilityAction.Stop:restorePending=keysReleased=false;return false;
            case VisibilityAction.Hide:renderer.Dismiss();DevelopmentDiagnostics.State("visibility","hidden","reason="+result.Reason);return true;
            case VisibilityAction.HideAndClear:HideAndClear(result.Reason??"visibility");return true;
            case VisibilityAction.ProactiveStale:PutAwayStaleProactive(result.Reason??"proactive_stale",SuggestionVisibilityPolicy.ProactiveStaleCauseOf(result.Reason));return true;
            // Restore resets staleRenderRetries, so RestoreCompletion counts lagging anchors from
            // zero.
            case VisibilityAction.Restore:
                restorePending=true;staleRenderRetries=0;
                DevelopmentDiagnostics.State("visibility","restoring","reason="+result.Reason);
                return false;
            default:return false;
        }
    }

    /// <summary>A stale proactive reply is put away rather than destroyed: when <paramref name="cause"/> and the
    /// conversation allow it, the reply is saved under its return key; either way the suggestion is hidden, the
    /// stale reply is forgotten and proactive checking starts again.</summary>
    private void PutAwayStaleProactive(string reason,ProactiveStaleCause cause)
    {
        // keep and returnKey are worked out from pendingProactive before HideAndClear runs, so
        // both describe the reply being put away.
        var replyShown=ReplyShownForReturn(pendingProactive);
        // The asked context falls back from the pending request to ProactiveAskedContext and then
        // to an empty string. The last argument is true when no proactive draft was typed.
        var keep=ProactiveStaleKeepsHandled(cause,pendingProactive?.Request.Origin.Context??ProactiveAskedContext??"",
            replyShown,!ProactiveDraftTyped);
        var returnKey=pendingProactive is{} usedReply?ProactiveReturnKey(usedReply):proactiveAskedSurfaceKey;
        DevelopmentDiagnostics.State("proactive.return",keep?"kept":"reset",
            $"cause={cause} replyShown={replyShown.ToString().ToLowerInvariant()} "+
            $"draftEmpty={(!ProactiveDraftTyped).ToString().ToLowerInvariant()}");
        // A kept reply is saved for its return first and then forgotten as cancelled.
        // ForgetStaleReply also receives keep, so it can tell the two outcomes apart.
        if(keep){SaveProactiveForReturn();ForgetCancelledProactive();}
        HideAndClear(reason);ForgetStaleReply(proactiveDetector,returnKey,keep);
        StartProactiveBurst();
    }

    /// <summary>
    /// Returns the root ancestor of the window under the screen point, as a long handle.
    /// </summary>
    private static unsafe long WindowAtPoint(int x,int y)=>(long)PInvoke.GetAncestor(PInvoke.WindowFromPoint(new(x,y)),GET_ANCESTOR_FLAGS.GA_ROOT).Value;

    /// <summary>A selection popover's suggestion stays valid only while its window still has the bounds it was
    /// captured with.</summary>
    private static bool SelectionSlotWindowCurrent(TextSnapshot source)
    {
        // Without popover geometry there is nothing to compare, so the slot counts as current.
        // Otherwise the rect becomes x, y, width, height: left 100 and right 400 give width 300.
        if(source.SelectionPopover is not{}geometry) return true;
        return PInvoke.GetWindowRect(new HWND((nint)source.Field.WindowHandle),out var rect)&&geometry.WindowBounds==new ScreenRect(
            rect.left,rect.top,rect.right-rect.left,rect.bottom-rect.top);
    }

    /// <summary>A press on the monitor thread. A click back into the held page releases the return hold; a click
    /// that leaves the watched composer puts a shown reply away and holds the conversation's return.</summary>
    private unsafe void ProactiveClick(int x,int y,long pressedAt)
    {
        // Clicks that arrive after disposal are ignored.
        if(disposed) return;
        var clickedWindow=(nint)PInvoke.GetAncestor(PInvoke.WindowFromPoint(new(x,y)),GET_ANCESTOR_FLAGS.GA_ROOT).Value;
        // heldClick was stored by an earlier click that left the composer. A click judged to be
        // back in that page ends the hold and stops here.
        if(heldClick is (var heldHost,var heldBrowser,var heldFrame)
            &&ClickReleasesReturnHold(true,(nint)DetachedWebView.HostWindow(clickedWindow,heldHost,heldBrowser),heldHost,heldFrame,x,y))
        {heldClick=null;proactiveDetector.ReleaseReturnHold();return;} // back into the page — the hold ends
        // The observed context comes from the monitor's latest sample. Failing that, it comes from
        // the shortcut candidate, but only while that candidate is within MaximumAcceptanceAge;
        // otherwise it is null.
        var observed=monitor.Latest?.Observation.Context??(monitor.ShortcutCandidate is{}candidate&&Stopwatch.GetElapsedTime(candidate.StartedAt)<=ObservationFreshness.MaximumAcceptanceAge ? candidate.Observation.Context : null);
        var watched=ClickComposer(pendingProactive,observed);
        // Without a watched composer, the click does not affect any proactive return.
        if(watched is not{})return;
        var snapshot=watched.Snapshot;var host=(nint)PInvoke.GetAncestor(new HWND((nint)snapshot.Field.WindowHandle),GET_ANCESTOR_FLAGS.GA_ROOT).Value;
        // The host is the root ancestor of the composer field's window. Only a click judged to
        // leave the composer continues past here.
        if(!ClickPutsReplyAway(true,(nint)DetachedWebView.HostWindow(clickedWindow,host,snapshot.ContentWindowHandle),host,snapshot.FieldBounds,x,y)) return;
        // The observed context is preferred over the watched composer for the return key and
        // context.
        var uc=observed??watched;
        var replyBeingDropped=pendingProactive!=null;
        // A shown reply is put away as if focus left. The return hold below is recorded whether or
        // not a reply existed, with the press time measured from clockOrigin.
        if(replyBeingDropped) PutAwayStaleProactive("click_outside_composer",ProactiveStaleCause.FocusLeft);
        proactiveDetector.HoldReturnAfterClick(WebsiteSurfaceKey(uc),uc.Context,Stopwatch.GetElapsedTime(clockOrigin,pressedAt));
        // Stored so the next click can be tested for a return into this page.
        heldClick=(host,snapshot.ContentWindowHandle,snapshot.FieldBounds);
        DevelopmentDiagnostics.State("proactive.return","held_after_click","replyShown="+replyBeingDropped.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Cancels first, then drops the retained completion and the ghost, then disarms under the same
    /// reason.
    /// </summary>
    private void HideAndClear(string reason,bool clearObserved=false) // rejected/expired ghost never lingers on screen
    {
        CancelSuggestions(reason,clearObserved);
        retainedCompletion=null; // a rejection must not leave a stale ghost to steal Tab from other controls
        // An empty ghost makes RestoreCompletion fall back to an empty anchor.
        ghost=new("","","",false);
        Disarm(reason);
    }

    private void RestoreCompletion(CompletionEdit completion,WritingContext live)
    {
        if(!FieldVisibleForPaint(live.Snapshot))return; // never re-paint a gone/minimized field
        var before=BeforeCaret(live);
        // The ghost's original text stands in when no anchor was recorded.
        var anchor=ghost.Anchor.Length>0 ? ghost.Anchor : ghost.Original;
        // Document composition compares the text as is. Other apps strip newlines from both sides
        // first, so "ab\ncd" and "abcd" compare as the same text.
        var outcome=AppBehaviorRegistry.IsDocumentComposition(live.Snapshot.Application,null)
            ? CompletionAnchorPolicy.DocumentAnchorState(before,anchor)
            : CompletionAnchorPolicy.AnchorState(before.Replace("\n","",StringComparison.Ordinal),anchor.Replace("\n","",StringComparison.Ordinal));
        switch(outcome)
        {
            case CompletionAnchorState.Lagging:
                // A lagging anchor waits for up to the profile's retry limit. With a limit of 3,
                // three calls only count up to 3, and the fourth lagging call resets the counter
                // and drops the completion.
                if(staleRenderRetries<AppContextRegistry.Profile(live.Snapshot).Timing.MaximumStaleRenderRetries){staleRenderRetries++;return;}
                staleRenderRetries=0;
                DropPendingCompletion("anchor_never_settled");return;
            case CompletionAnchorState.Diverged:
                staleRenderRetries=0;
                DropPendingCompletion("anchor_diverged");return;
        }
        // Any settled state clears the retry counter before the content check.
        staleRenderRetries=0;
        // Check against the live text, not the text the request started from: a mismatch hides rather than paints.
        var content=SuggestionVisibilityPolicy.CheckContent(ghost.Anchor,live.Snapshot.Text.Replace(ParagraphSuggestionPolicy.ByteOrderMark,"",StringComparison.Ordinal),
            live.Snapshot.SelectionStart,completion.PendingIssues.Count>0,false,false);
        // Divergence drops the completion only when the check produced a non-empty original key.
        if(content.Verdict==ContentVerdict.Diverged&&content.OrigKey.Length>0)
        {DropPendingCompletion("render_gate_diverged");return;}
        // Painted is recorded only after the renderer has shown the completion.
        renderer.ShowCompletion(live.Snapshot,completion,false);
        Painted(live.Snapshot);
    }

    /// <summary>
    /// lastScrollRead is replaced on every call, so each read is compared only with the read just
    /// before it.
    /// </summary>
    private void NoteScroll(TextSnapshot snapshot)
    {
        var now=Now;
        // A caret that moves while the field, its text and its selection stay put is a scroll; so is a canvas
        // caret that moves with no keystroke to explain it.
        if(lastScrollRead is{} prior&&prior.Field==snapshot.Field&&prior.FieldBounds==snapshot.FieldBounds&&prior.CaretBounds!=snapshot.CaretBounds
            &&prior.CaretOffset==snapshot.CaretOffset&&prior.SelectionStart==snapshot.SelectionStart&&prior.SelectionLength==snapshot.SelectionLength
            &&prior.DocumentOffset==snapshot.DocumentOffset&&string.Equals(prior.Text,snapshot.Text,StringComparison.Ordinal))
        {
            lastScrollAt=now;
        }
        else if(lastScrollRead is{} earlier&&CanvasCaretMovedUnprompted(earlier,snapshot))
        {
            lastScrollAt=now;
        }
        lastScrollRead=snapshot;
        lastScrollReadAt=now;
    }

    /// <summary>A canvas caret that moved within the same window with no keystroke since the last read, and no
    /// canvas keys sent within the settle time.</summary>
    private bool CanvasCaretMovedUnprompted(TextSnapshot before,TextSnapshot now)
    {
        // Both reads must be canvas targets in the same window with valid, differing caret bounds.
        // A keystroke counts as an explanation only if it came after the previous read.
        if(before.FieldSignals.CanvasTextTarget&&now.FieldSignals.CanvasTextTarget
            &&before.Field.WindowHandle==now.Field.WindowHandle
            &&before.CaretBounds.IsValid&&now.CaretBounds.IsValid&&before.CaretBounds!=now.CaretBounds
            &&(lastKeystrokeAt is not{} typed||typed<lastScrollReadAt))
            return canvasKeysSentAt==0||Stopwatch.GetElapsedTime(canvasKeysSentAt)>CanvasKeysSettle;
        return false;
    }

    /// <summary>
    /// Unlike AnyRequestInFlight, this counts a presented popup and ignores proactive work.
    /// </summary>
    internal bool HasWorkInFlight=>renderer.IsPresented||(completionPipeline?.InFlight??false)||(correctionPipeline?.InFlight??false);
    private bool AnySuggestionPending=>pendingEdit!=null||pendingCompletion!=null||pendingRephrase!=null||pendingProactive!=null||rephraseSession!=null||rephraseStarting;
    private bool AnyRequestInFlight=>(completionPipeline?.InFlight??false)||(correctionPipeline?.InFlight??false)||proactiveWork is{}&&!proactiveWork.IsCompleted;

    /// <summary>Drops a loading indicator that no pending suggestion, request or loading state still owns.</summary>
    private void DropOrphanedLoadingIndicator()
    {
        // The policy decides whether anything still owns the indicator. Reveal, hold and handoff
        // loading states all count as owners.
        if(!SuggestionLoadingPolicy.IndicatorIsOrphaned(renderer.IsPresented,AnySuggestionPending,AnyRequestInFlight,
            loadingReveal!=null,loadingHold!=null,loadingHandoff))return;
        // loadingShownAt is reset so the next indicator starts its own timing.
        loadingShownAt=0;renderer.Dismiss();
        DevelopmentDiagnostics.State("loading.indicator","orphaned_dropped");
    }

    private void EndLoadingHandoff()
    {
        // The watchdog is cancelled, then disposed, then released, and the handoff flag is cleared
        // last.
        loadingHandoffWatchdog?.Cancel();loadingHandoffWatchdog?.Dispose();
        loadingHandoffWatchdog=null;loadingHandoff=false;
    }

    /// <summary>A result the quota doesn't allow can't be applied, so it is discarded and logged.</summary>
    private bool RejectedByQuota(string id)
    {
        // Returns true when the result was refused. A discard is then recorded under the
        // "client_rejected" reason.
        if(auth.AllowsResult(id))return false;
        suggestionEvents.RecordDiscard(id,"client_rejected");
        return true;
    }

    /// <summary>Tab is consumed only when there is something to apply; otherwise it belongs to the host.</summary>
    private bool TryAcceptFromTab(Action replayTab)
    {
        // Calls from other threads are run synchronously on the window's dispatcher, and that
        // result is returned.
        if(!window.Dispatcher.CheckAccess())return window.Dispatcher.Invoke(()=>TryAcceptFromTab(replayTab));
        // An applicable suggestion that the quota refuses hides everything and clears the observed
        // state.
        if(ApplicableSuggestionId is{}offered&&!auth.AllowsResult(offered))
        {
            // Over quota everything is hidden; Tab stays consumed only while a selection's rephrase is on screen.
            var consume=rephraseSession?.Selection!=null&&renderer.IsPresented;
            HideAndClear("quota_blocked",true);
            return consume;
        }
        // Order of precedence: proactive reply, rephrase, completion, retained completion,
        // display-only rephrase, then correction.
        if(pendingProactive is{}proactive) return TryAcceptProactive(proactive,replayTab);
        if(pendingRephrase is{}rephrase)return TryAcceptRephrase(rephrase,replayTab);
        if(pendingCompletion is{}completion)return TryAcceptCompletion(completion,replayTab);
        // A retained completion consumes Tab only if it can be accepted after typing; otherwise
        // the checks continue.
        if(retainedCompletion is{}retained&&TryAcceptTypedPast(retained,replayTab,false))return true;
        if(SuggestionLifecyclePolicy.ShouldConsumeDisplayOnlyRephraseTab(renderer.OwnsKeyboard,rephraseSession!=null,pendingRephrase!=null,renderer.IsPresented)) {DevelopmentDiagnostics.Skipped("keyboard.tab","display_only_rephrase");return true;}
        if(pendingEdit is not{}edit){DevelopmentDiagnostics.Skipped("keyboard.tab","no_pending_suggestion");return false;}
        // The final text is passed through SlackRichText.ApplicableFinalText before any check or
        // write uses it.
        var textEdit=edit with {FinalText=SlackRichText.ApplicableFinalText(edit.FinalText)};
        var hasIssues=ParagraphPreviewPolicy.Renderable(textEdit.Issues).Count>0;
        if(hasIssues)suppression.RecordCorrectionAccepted();
        var current=ForegroundValue(PInvoke.GetForegroundWindow());
        var sample=AcceptanceSample(current);
        // When the acceptance read is still pending, CanAcceptElsewhere is used. Otherwise
        // CanAccept also weighs the sample's age.
        var liveOrigin=NativeAcceptanceContext(AcceptanceRead(sample,textEdit.Request.Origin,current,out var tabReadPending),textEdit.Request.Origin);
        var apply=liveOrigin is not null&&gating.IsEnabled(AssistFeature.Correction,liveOrigin.Snapshot)
            &&(tabReadPending
                ?CorrectionPresentationPolicy.CanAcceptElsewhere(textEdit,liveOrigin,state.IsPaused,auth.AllowsResult(textEdit.SuggestionId),current)
                :CorrectionPresentationPolicy.CanAccept(textEdit,liveOrigin,state.IsPaused,auth.AllowsResult(textEdit.SuggestionId),current,Stopwatch.GetElapsedTime(sample.StartedAt)));
        // Returning false leaves Tab to the host. Native canvas drafts also log why, with
        // sampleAgeMs set to -1 when there is no sample.
        if(!apply){DevelopmentDiagnostics.Skipped("keyboard.tab","correction_not_applicable");
            if(textEdit.Request.Origin.Snapshot.NativeCanvasDraft is not null)
                DevelopmentDiagnostics.Notice("native_canvas.accept","not_applicable",
                    $"sample={sample is not null} sampleAgeMs={(sample is null?-1:(long)Stopwatch.GetElapsedTime(sample.StartedAt).TotalMilliseconds)} "+
                    $"liveDraft={sample?.Observation.Snapshot?.NativeCanvasDraft is not null} elsewhere={tabReadPending} "+
                    $"sameField={sample?.Observation.Context?.Snapshot.Field==textEdit.Request.Origin.Snapshot.Field} "+
                    $"foreground={sample?.Observation.Context?.Snapshot.Field.WindowHandle==current}");return false;}
        textEdit=textEdit with {LiveOrigin=liveOrigin};
        // The pending edit is cleared and the popup dismissed before applying, so a second Tab has
        // nothing left to accept.
        pendingEdit=null;renderer.Dismiss();correctionPipeline?.Cancel();CancelLoadingState();Disarm("accepted");
        // Each apply gets a fresh cancellation source, and any earlier apply is cancelled first.
        applyCancellation?.Cancel();applyCancellation?.Dispose();applyCancellation=new CancellationTokenSource();
        applying=true;DevelopmentDiagnostics.Notice("correction.accept","requested",$"app={liveOrigin.Snapshot.Application.Id} originalChars={textEdit.Length} finalChars={textEdit.FinalText.Length}");AccountWriteStarted("correction",hasIssues,"",textEdit.FinalText,textEdit.Request.Origin.Paragraph.ParagraphText,textEdit.SuggestionId);
            // ApplyAsync is not awaited, so Tab is reported as consumed while the write continues.
            ApplyAsync(textEdit,applyCancellation!.Token,replayTab);
        return true;
    }

    private void AccountWriteStarted(string type,bool issues,string ghost,string finalText,string original,string? suggestionId=null)
    {
        CancelRephraseCoachmark();
        // The accounting policy decides from the write-started exit, the issue flag and whether a
        // ghost was shown.
        var accounting=TabApplyPolicy.Accounting(AcceptExit.WriteStarted,issues,ghost.Length>0);
        if(accounting.ResetsSuppression)suppression.ResetOnAccept();
        // acceptanceWork holds the recording task, or a completed task when there is no engine.
        if(accounting.RecordsAccepted)acceptanceWork=engine?.RecordAcceptedAsync(type,TabApplyPolicy.SavedCharacters(type,finalText,ghost,original),suggestionId)??Task.CompletedTask;
    }
}
