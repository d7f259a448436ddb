using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;
using Xunit;

namespace QuareLia.Tests;

public class HostWritingTests
{
    private const int Tab = 0x09;

    /// <summary>The controller's side of the shortcuts: what it offers, and what it was asked to do.</summary>
    private sealed class Host(params AssistShortcutAction[] offered) : IShortcutHost
    {
        internal readonly List<AssistShortcutAction> Performed = [];
        internal bool Declines;
        internal object Field = "field";

        public bool EditorOwnsKeyboard => false;

        public object Context() => Field;

        public IReadOnlySet<AssistShortcutAction> Available(IReadOnlyList<AssistShortcutAction> candidates) =>
            candidates.Where(offered.Contains).ToHashSet();

        public bool Perform(AssistShortcutAction action, Action replay)
        {
            Performed.Add(action);
            return !Declines;
        }
    }

    /// <summary>A router over a hand-set clock, run inline, whose timers fire when the test says.</summary>
    private sealed class Keyboard
    {
        internal TimeSpan Now;
        internal readonly List<Action> Timers = [];
        internal readonly List<(int? Key, int Presses)> Replayed = [];
        internal readonly ShortcutRouter Router;

        internal Keyboard(IShortcutHost host) =>
            Router = new ShortcutRouter(host, () => Now, action => action(),
                (_, fire) => { Timers.Add(fire); return new Cancel(() => Timers.Remove(fire)); },
                (shortcut, presses) => Replayed.Add((shortcut.VirtualKey, presses)));

        internal bool Press(int key, int atMilliseconds)
        {
            Now = TimeSpan.FromMilliseconds(atMilliseconds);
            return Router.KeyDown(key, KeyModifiers.None, false);
        }

        private sealed class Cancel(Action cancel) : IDisposable
        {
            public void Dispose() => cancel();
        }
    }

    [Fact]
    public void TabReachesTheHostAsTheAcceptOnOfferAndIsGivenBackWhenDeclined()
    {
        var host = new Host(AssistShortcutAction.AcceptCorrection);
        var keyboard = new Keyboard(host);

        Assert.True(keyboard.Press(Tab, 0));
        Assert.Equal([AssistShortcutAction.AcceptCorrection], host.Performed);
        Assert.Empty(keyboard.Replayed);

        host.Declines = true;
        Assert.True(keyboard.Press(Tab, 1000));
        Assert.Equal([(Tab, 1)], keyboard.Replayed);

        // With nothing on offer the key is not taken at all.
        var idle = new Keyboard(new Host());
        Assert.False(idle.Press(Tab, 0));
    }

    [Fact]
    public void ASecondTabInsideTheWindowPerformsTheDoubleAndALoneOneResolvesToTheSingle()
    {
        var host = new Host(AssistShortcutAction.AcceptCorrection, AssistShortcutAction.Rephrase);
        var keyboard = new Keyboard(host);

        // The first Tab is held for its pair; the second, 300 ms later, is the double press.
        Assert.True(keyboard.Press(Tab, 0));
        Assert.Empty(host.Performed);
        Assert.True(keyboard.Press(Tab, 300));
        Assert.Equal([AssistShortcutAction.Rephrase], host.Performed);
        Assert.Empty(keyboard.Timers);

        // A Tab nobody pairs resolves to the single action when its window closes.
        host.Performed.Clear();
        Assert.True(keyboard.Press(Tab, 5000));
        Assert.Single(keyboard.Timers);
        keyboard.Timers[0]();
        Assert.Equal([AssistShortcutAction.AcceptCorrection], host.Performed);

        // One whose field changed meanwhile does nothing.
        host.Performed.Clear();
        Assert.True(keyboard.Press(Tab, 9000));
        host.Field = "another field";
        keyboard.Timers[^1]();
        Assert.Empty(host.Performed);
    }
}
