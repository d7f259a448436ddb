using System.Runtime.InteropServices;
using QuareLia.Windows.Controller;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// The assistant's keyboard input. This class takes nothing
/// from Windows itself. <see cref="PlatformMonitor"/> owns the
/// hook; this class owns what to do with what it delivers, so
/// that it can be tested without one.
/// </summary>
internal sealed class ShortcutRouter
{
    private readonly IShortcutHost host;
    private readonly Func<TimeSpan> clock;

    // Every action goes through the host's thread. The router
    // comes back from that call stack knowing that matters, and
    // still carrying on: something the user did must never be hung
    // on this class's own integrity.
    private readonly Action<Action> post;
    private readonly Func<TimeSpan, Action, IDisposable> startTimer;
    private readonly Action<AssistShortcut, int> replay;

    private readonly object gate = new();
    private readonly TabGesture gesture = new();

    private AssistShortcutConfiguration configuration = AssistShortcutConfiguration.Default;
    private Dictionary<(int, KeyModifiers), AssistShortcutAction[]> bound = Bind(AssistShortcutConfiguration.Default);
    private bool suspended;

    /// <summary>
    /// Volatile because the hook thread reads it without taking the gate, while Configure writes it
    /// under the gate.
    /// </summary>
    private volatile bool hasModifierTaps;

    // The event filter calls this from its own thread: checking
    // the whole bound table on every key press when no modifier
    // action exists would cost something every keystroke.
    internal bool HasModifierTaps => hasModifierTaps;
    private Held? held;
    private IDisposable? heldTimer;

    // What a modifier toggles, held back to see whether a second
    // tap follows it. Toggling a setting on one tap and off on a
    // second would leave every typing application's layout
    // disagreeing about where the key goes.
    private HeldTap? heldTap;
    private IDisposable? heldTapTimer;
    private long lastTapId;

    /// <summary>
    /// Carries also whether the press offered two things, decided
    /// then rather than read again when the window closes.
    /// </summary>
    private sealed record Held(
        TabGesture.HeldTab Hold,
        AssistShortcut Binding,
        AssistShortcutAction? Single,
        object? Context);

    /// <summary>
    /// What a second press of the same double will perform, when
    /// the window closes. The binding is what was configured when
    /// the pair was pressed: loading another profile between the
    /// two presses must not change which input the assembled word
    /// becomes.
    /// </summary>
    private sealed record Pairing(
        AssistShortcut Binding,
        AssistShortcutAction Action,
        object? Context);

    private sealed record HeldTap(
        long Id,
        int Key,
        TimeSpan At,
        object? Context,
        AssistShortcutAction? Single,
        AssistShortcutAction Double);

    /// <param name="post">
    /// Runs a function on the window's thread. The one work item a
    /// timer styles through <see cref="startTimer"/> still passes
    /// through here, so nothing in this class touches the window
    /// itself.
    /// </param>
    /// <param name="startTimer">
    /// Invokes an action once after a delay, on the thread that
    /// <paramref name="post"/> runs functions on, and returns
    /// something that cancels it. That is what stops a single press
    /// being delayed indefinitely when the user needed to do
    /// nothing but wait.
    /// </param>
    /// <param name="replay">
    /// Sends an input that was suppressed and turned out to belong
    /// to someone else: the key that did not complete a pair, or
    /// one tenth of a shortcut everything before it returned. How
    /// many copies and in which sequence is the caller's question:
    /// replaying the first of two silently may spend what was meant
    /// for something else, so that decides per sequence and asks of
    /// no key it must not deliver.
    /// </param>
    internal ShortcutRouter(
        IShortcutHost host,
        Func<TimeSpan> clock,
        Action<Action> post,
        Func<TimeSpan, Action, IDisposable> startTimer,
        Action<AssistShortcut, int> replay,
        Action<AssistShortcut, int?>? deliverAhead = null)
    {
        this.host = host;
        this.clock = clock;
        this.post = post;
        this.startTimer = startTimer;
        this.replay = replay;
        this.deliverAhead = deliverAhead;
    }

    /// <summary>
    /// Whether a second press that lands before a held first press
    /// resolves may deliver both, the held one immediately and what
    /// it was waiting for after it. Only where the held press had no
    /// single action of its own and no modifier is down.
    /// </summary>
    internal static bool DeliversAhead(AssistShortcutAction? single, AssistShortcut binding) =>
        single is null &&
        (binding.Modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Windows)) == 0;
    /// <summary>
    /// When this is null, a held press that a foreign key ends is replayed instead, and that key
    /// passes through on its own.
    /// </summary>
    private readonly Action<AssistShortcut, int?>? deliverAhead;

    internal void Configure(AssistShortcutConfiguration value, bool suspend = false)
    {
        lock (gate)
        {
            configuration = value;
            bound = Bind(value);

            // Checked once per configure rather than per key press, on
            // the hook's thread.
            hasModifierTaps = AssistShortcutActions.All.Any(action => value[action].IsModifierTap);
            // While suspended, every lookup returns no match, so keys pass straight through.
            suspended = suspend;
            gesture.Reset();

            // A press or tap held under the old bindings is dropped. Their timers are disposed,
            // and any callback that still runs finds no matching id.
            ReleaseHeld();
            ReleaseHeldTap();
        }
    }

    // At the page, an open palette, a dialog: nothing here can
    // deliver what the action describes, and holding the press back
    // would spend the second tap of a pair on something otherwise
    // complete the moment before.
    internal bool KeyDown(int key, KeyModifiers modifiers, bool repeat)
        => KeyDown(key, modifiers, repeat, out _);

    internal bool KeyDown(int key, KeyModifiers modifiers, bool repeat, out bool resent)
    {
        resent = false;

        IReadOnlyList<AssistShortcutAction> matches;

        lock (gate)
        {
            // What the modifier being released meant does not
            // survive it: a letter pressed now is a letter
            // whether the user toggled since or not.
            ReleaseHeldTap();

            // Only these four modifier flags take part in the lookup, matching the keys Bind
            // builds. Any other flags on the press are ignored.
            matches = suspended
                || !bound.TryGetValue((key, modifiers & (KeyModifiers.Shift | KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Windows)), out var found)
                ? []
                : found;

            var heldNow = held;
            // Checked before the lookup result is used. An auto-repeat of the very key being held
            // must not drop its own pending pair.
            var heldMatch = heldNow is not null && heldNow.Binding.Matches(key, modifiers);

            if (matches.Count == 0)
            {
                // The key goes on to the application unless EndPair delivered the held press ahead
                // of it. In that case it is suppressed and resent is true.
                return resent = EndPair(key);
            }

            // What the editor can do, not what a pointer could do
            // here. At the page there is already a page button.
            var available = host.EditorOwnsKeyboard
                ? new HashSet<AssistShortcutAction>()
                : host.Available(matches);

            var effective = matches.Where(available.Contains).ToArray();

            if (effective.Length == 0)
            {
                return resent = EndPair(key);
            }

            if (repeat)
            {
                // Auto-repeat is the user asking for the same thing
                // again, not a second press. Dropping the pair lets
                // one press resolve normally when it is released.
                if (!heldMatch)
                {
                    DropPair();
                }

                // Repeats are always swallowed once a bound, available action matches, including
                // while a pair is held.
                return true;
            }

            // Casting to nullable makes "no match" come out as null rather than the enum's default
            // member.
            var single = effective.Cast<AssistShortcutAction?>().FirstOrDefault(a => configuration[a!.Value].Presses == 1);
            var doubled = effective.Cast<AssistShortcutAction?>().FirstOrDefault(b => configuration[b!.Value].Presses == 2);

            if (doubled is not null)
            {
                var action = doubled.Value;
                var binding = configuration[action];

                // The context is captured at the press. Resolution compares it with the context at
                // that later moment and does nothing if the field changed.
                var context = host.Context();

                var gap = gesture.SinceHeld(clock());

                // The pairing is decided now, while what is on the
                // page and what the foreground is are what answered.
                // The answer arrives when the window closes, and by
                // then anything may have moved on.
                var pairing = new Pairing(binding, action, context);

                var answer = gesture.Press(clock(), pairing);

                // A non-zero count means the gesture gave up an earlier hold, so that hold's timer
                // and record are dropped before a new one may be stored.
                if (answer.Discarded != 0)
                {
                    ReleaseHeld();
                }

                if (answer.Tap == TabGesture.Tap.DoubleTap)
                {
                    DevelopmentDiagnostics.Notice("keyboard.shortcut", "double_press", $"action={AssistShortcutActions.WireName(action)} gapMs={Milliseconds(gap)}");

                    // The press count is taken now. If the action declines later, it is compared
                    // again, so a replay cannot land after keys typed in the meantime.
                    long keys = answer.Keys;

                    Post(binding, 2, () => PerformDouble(action, binding, keys));

                    return true;
                }

                DevelopmentDiagnostics.Debug("keyboard.shortcut", "held", $"action={AssistShortcutActions.WireName(action)} gapMs={Milliseconds(gap)} " +
                                                                          $"windowMs={(long)TabGesture.Window.TotalMilliseconds}");

                held = new Held(answer.Hold!.Value, binding, single, context);

                // The window closes on its own: the action would
                // otherwise wait indefinitely for a second press
                // that may never come.
                var id = answer.Hold!.Value.Id;

                // The delay is the hold's own deadline minus the time now, so the timer fires when
                // the pair window ends rather than a full window after this line runs. Resolve
                // checks the id again, so a timer that fires after its hold was replaced does
                // nothing.
                heldTimer = startTimer(
                    answer.Hold.Value.Due - clock(),
                    () => Post(binding, 1, () => Resolve(id)));

                return true;
            }

            // This is reached only when no double-press action matched. Here effective is
            // non-empty, so single is expected to be set.
            var action2 = single!.Value;
            var pressed = configuration[action2];

            // A single press can no longer become a pair: the
            // modifier went up first. Whatever was waiting for it
            // must not be spent on something else entirely.
            DropPair();

            long keysAtPress = gesture.Keys;

            Post(pressed, 1, () => PerformSingle(action2, pressed, keysAtPress));

            return true;
        }
    }

    /// <summary>
    /// A key that no longer modifies anything, looked at as a
    /// shortcut of its own: a lone Alt, Windows alone on its side,
    /// Shift just at its edge. True when one of them is asking to
    /// do something, so the system menu that would come after its
    /// release in Alt's case never sees it.
    ///
    /// One tap of Alt belongs to the system, and two belong to this
    /// application. Tapped once, what it does is decided only when
    /// the window closes, and a second tap inside that window
    /// becomes its all instead: a setting toggled on one tap and
    /// off on the second would leave every typing application's
    /// layout disagreeing about where Tab goes.
    /// </summary>
    internal bool ModifierTap(int key)
    {
        lock (gate)
        {
            // Only bindings with no modifiers are looked up, because the tapped key itself is the
            // shortcut.
            var matches = suspended || host.EditorOwnsKeyboard || !bound.TryGetValue((key, KeyModifiers.None), out var found)
                ? []
                : found;

            var effective = matches.Length == 0
                ? (AssistShortcutAction[])[]
                : matches.Where(host.Available(matches).Contains).ToArray();

            if (effective.Length == 0)
            {
                ReleaseHeldTap();
                // With nothing to act on, the tap is not taken. False lets the system treat it as
                // usual.
                return false;
            }

            var single = effective.Cast<AssistShortcutAction?>().FirstOrDefault(a => configuration[a!.Value].Presses == 1);
            var doubled = effective.Cast<AssistShortcutAction?>().FirstOrDefault(b => configuration[b!.Value].Presses == 2);

            var context = host.Context();
            var now = clock();

            DevelopmentDiagnostics.Debug("keyboard.shortcut", "modifier_tap", $"key={AssistShortcut.NameOf(key)}");

            // A tap pairs with the held one only when all of these hold: same key, same double
            // action, same context, and still inside the window. Any mismatch ends the held tap,
            // and this tap starts over.
            if (heldTap is { } first &&
                first.Key == key &&
                doubled == first.Double &&
                Equals(context, first.Context) &&
                now - first.At < TabGesture.Window)
            {
                ReleaseHeldTap();

                // The completing tap performs the double action with a no-op for declined, because
                // a modifier tap has nothing to replay.
                PostTap(() => host.Perform(first.Double, () => {}));

                return true;
            }

            ReleaseHeldTap();

            if (doubled is not null)
            {
                // Each held tap gets a new id. A timer from an earlier tap then fails the id check
                // in ResolveTap and does nothing.
                var id = ++lastTapId;

                heldTap = new HeldTap(id, key, now, context, single, doubled.Value);

                // The tap window always runs the full Window from now. The tap path keeps no Due
                // of its own.
                heldTapTimer = startTimer(TabGesture.Window, () => PostTap(() => ResolveTap(id)));

                // The tap is taken: a second one may follow, and must
                // not be read as a tap of its own in between.
                return true;
            }

            var action = single!.Value;

            PostTap(() => host.Perform(action, () => {}));

            return true;
        }
    }

    // A character written while Alt is still down between the two
    // taps of its pair.
    internal void EndHeldTap()
    {
        lock (gate)
        {
            ReleaseHeldTap();
        }
    }

    private void ResolveTap(long id)
    {
        HeldTap? resolving;

        lock (gate)
        {
            if (heldTap is not { } waiting || waiting.Id != id)
            {
                return;
            }

            resolving = waiting;

            ReleaseHeldTap();
        }

        // This runs outside the lock, on the post thread. The lock only protects taking the held
        // tap, so host calls never run while the hook thread waits on the gate.
        if (!Equals(host.Context(), resolving.Context))
        {
            DevelopmentDiagnostics.Skipped("keyboard.shortcut", "held_tap_field_changed");

            return;
        }

        // Availability is asked again at resolution, because what was offered at the tap may have
        // closed since.
        if (resolving.Single is { } single && host.Available([single]).Contains(single))
        {
            host.Perform(single, () => {});
        }
    }

    /// <summary>
    /// Unlike Post, a failure here is only logged. A modifier tap has no suppressed key to give
    /// back.
    /// </summary>
    private void PostTap(Action action) => post(() =>
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            DevelopmentDiagnostics.Error("keyboard.shortcut", "action_failed", $"error={exception.GetType().Name}");
        }
    });

    /// <summary>
    /// The timer is disposed before the record is cleared. A callback already queued still fails
    /// the id check because heldTap is null.
    /// </summary>
    private void ReleaseHeldTap()
    {
        heldTapTimer?.Dispose();

        heldTapTimer = null;
        heldTap = null;
    }

    /// <summary>
    /// A second press of the Tab being held, arriving on its own
    /// thread. True when the pair completes: the word being assembled
    /// skips the character and is spoken still alive, not left dead
    /// on the next Backspace.
    /// </summary>
    internal bool TrySecondPressOfHeldTab()
    {
        lock (gate)
        {
            // The second press counts only when the held binding is plain Tab, the gesture still
            // holds a pairing, and its window is open. Otherwise the caller handles the key as
            // usual.
            if (held is not { Binding.IsPlainTab: true } current || gesture.HeldPairing is not Pairing pairing || !gesture.PairOpen(clock()))
            {
                return false;
            }

            // The press that completes the pair never began one of its
            // own: a third one begins another.
            var answer = gesture.Press(clock(), pairing);

            // The hold is released before posting, so its pending timer finds no held press and
            // Resolve returns without acting.
            ReleaseHeld();

            long keys = answer.Keys;

            Post(current.Binding, 2, () => PerformDouble(pairing.Action, current.Binding, keys));

            return true;
        }
    }

    /// <summary>
    /// -1 in the log means no earlier press was being held.
    /// </summary>
    private static long Milliseconds(TimeSpan? span) => span is null ? -1 : (long)span.Value.TotalMilliseconds;

    /// <summary>
    /// Several actions may share one key and modifier set, so each entry holds an array. Only
    /// enabled actions are bound, and each one must have a VirtualKey, or this throws.
    /// </summary>
    private static Dictionary<(int Key, KeyModifiers Modifiers), AssistShortcutAction[]> Bind(AssistShortcutConfiguration value) =>
        AssistShortcutActions.All
            .Where(action => value[action].Enabled)
            .GroupBy(action => (value[action].VirtualKey!.Value, value[action].Modifiers))
            .ToDictionary(group => group.Key, group => group.ToArray());

    internal void Stop()
    {
        lock (gate)
        {
            // Stop clears the same state as Configure but leaves the bindings and suspension as
            // they are.
            gesture.Reset();

            ReleaseHeld();
            ReleaseHeldTap();
        }
    }

    private void Post(AssistShortcut binding, int presses, Action action) => post(() => {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            // The key matched an assistant setting, so
            // suppressing it and then doing nothing about
            // it would cost the press entirely.
            DevelopmentDiagnostics.Error("keyboard.shortcut", "action_failed", $"error={exception.GetType().Name}");

            // The key was suppressed at the hook, so a failed action replays it as many times as
            // it was pressed, to avoid losing the input.
            replay(binding, presses);
        }
    });

    private void PerformSingle(AssistShortcutAction action, AssistShortcut binding, long keysAtPress)
    {
        // Decided back on the hook's thread, under the gate, while
        // nothing else had moved.
        Action declined = () =>
        {
            lock (gate)
            {
                // A press of the same shortcut at the page is
                // enrolling the word in the dictionary: its
                // character belongs to the editor, and the
                // exit key notices the pending word rather
                // than answering that press itself.
                if (gesture.Keys != keysAtPress)
                {
                    DevelopmentDiagnostics.Skipped("keyboard.shortcut", "declined_press_overtaken");

                    return;
                }
            }

            replay(binding, 1);
        };

        // A false result means the host will not call declined, so it is called here once. On
        // true, the host may call declined later, or never.
        if (!host.Perform(action, declined))
        {
            // Nothing was written: the word is left as it was.
            declined();
        }
    }

    private void PerformDouble(AssistShortcutAction action, AssistShortcut binding, long keysAtPress)
    {
        // Same shape as the single press, and for the same reason.
        Action declined = () =>
        {
            lock (gate)
            {
                // The gesture decides whether the two presses are still the latest input. Only
                // then are both copies replayed.
                if (!gesture.Declined(keysAtPress))
                {
                    DevelopmentDiagnostics.Skipped("keyboard.shortcut", "declined_presses_overtaken");

                    return;
                }
            }

            replay(binding, 2);
        };

        if (!host.Perform(action, declined))
        {
            declined();
        }
    }

    /// <summary>
    /// The window has closed and nothing else came: the first
    /// press does what it was waiting to do.
    /// </summary>
    private void Resolve(long id)
    {
        Held? resolving;

        lock (gate)
        {
            // All three checks must pass: a hold is present, it is the one this timer was started
            // for, and the gesture agrees it expired. Otherwise a pair, a reconfigure or a later
            // press already took it.
            if (held is not { Hold: var hold } current || hold.Id != id || !gesture.Expire(id))
            {
                return;
            }

            resolving = current;

            ReleaseHeld();
        }

        // What was on the page when the press was delivered is what
        // the action did a word of. If the foreground moved since, a
        // word committed there now would be spoken by an application
        // that heard none of it.
        if (!Equals(host.Context(), resolving.Context))
        {
            DevelopmentDiagnostics.Skipped("keyboard.shortcut", "held_press_field_changed");

            return;
        }

        // Nothing here is anything the actions could answer: decided
        // then, with the press delivered back exactly as it was.
        // What closed since is asked now, when the word is
        // committed, which is all that CanSpeakWord asks of it
        // and not what the press meant to do then.
        if (resolving.Single is { } single &&
            host.Available([single]).Contains(single) &&
            host.Perform(single, () => replay(resolving.Binding, 1)))
        {
            return;
        }

        replay(resolving.Binding, 1);
    }

    /// <summary>
    /// A key that is not part of the shortcut has arrived. Returns
    /// whether the held press was delivered ahead of it.
    /// </summary>
    private bool EndPair(int key)
    {
        // Whether the key that ends the pair is the one the press
        // opened with is what decides what to do with it, and that
        // is only knowable while the press can still say so.
        AssistShortcut? deliver =
            held is { } ahead && DeliversAhead(ahead.Single, ahead.Binding) && Equals(host.Context(), ahead.Context)
                ? ahead.Binding
                : null;

        // The next key might be another one of an otherwise
        // current pair, in which case what was being waited for
        // was never a shortcut at all.
        if (gesture.OtherKey() == 0)
        {
            return false;
        }

        ReleaseHeld();

        if (deliver is null)
        {
            return false;
        }

        DevelopmentDiagnostics.Notice("keyboard.shortcut", "held_press_delivered_first");

        // With no deliverAhead callback, the held press is replayed and false lets the current key
        // reach the application by itself, after the replay.
        if (deliverAhead is null)
        {
            replay(deliver, 1);

            return false;
        }

        // The press goes first and the character after it, where the
        // application can see them in that order. The same single
        // press as if it had come back at the same position, for the
        // word on its page and what it delivered after that, and
        // without its character again.
        deliverAhead(deliver, key);

        return true;
    }

    /// <summary>
    /// The pair being waited on will not come: drops the press that
    /// was held for it.
    /// </summary>
    private void DropPair()
    {
        // Release happens only when the gesture reports it discarded something. Otherwise the held
        // press keeps waiting for its window.
        if (gesture.OtherKey() != 0)
        {
            ReleaseHeld();
        }
    }

    /// <summary>
    /// Drops the press that was being held in case more came: its
    /// window has gone and nothing behind it will use it.
    /// </summary>
    private void ReleaseHeld()
    {
        heldTimer?.Dispose();

        heldTimer = null;
        held = null;
    }
}
