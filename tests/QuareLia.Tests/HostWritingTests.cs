using System.Text;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;
using Xunit;

namespace QuareLia.Tests;

public class HostWritingTests
{
    private const int Tab = 0x09;

    /// <summary>
    /// Another app's text field with its selection, the keys pressed in it, its RichEdit messages,
    /// the clipboard and what UI Automation reads of it, all over one string.
    /// </summary>
    private sealed class Field(string text) : ITextSelection, ISynthesizedKeys, IClipboardTransport, IRichEditTransport,
        IAccessibilitySource
    {
        private const uint PlainFormat = 13, HtmlFormat = 0xC0DE;
        private List<ClipboardFlavour> flavours = [];
        private string? pending;

        internal string Text = text;
        internal int Start, Length;
        /// <summary>The HTML the host's own copy gives the selected text, if any.</summary>
        internal Func<string, string>? CopyHtml;
        /// <summary>Whether a paste lands only when the test says.</summary>
        internal bool PasteLater;
        internal readonly List<string?> WrittenHtml = [];

        public int SequenceNumber { get; private set; }

        internal void Set(params ClipboardFlavour[] content)
        {
            flavours = [.. content];
            SequenceNumber++;
        }

        /// <summary>A paste held back by <see cref="PasteLater"/> arrives in the field.</summary>
        internal void Land()
        {
            if (pending is null) return;
            Text = Text[..Start] + pending + Text[(Start + Length)..];
            Start += pending.Length;
            Length = 0;
            pending = null;
        }

        // The selection UI Automation offers.
        public bool Select(int start, int length, string fieldText)
        {
            if (start < 0 || length < 0 || start + length > Text.Length) return false;
            (Start, Length) = (start, length);
            return true;
        }

        public string SelectedText() => Text.Substring(Start, Length);

        public string FieldText() => Text;

        // The keys.
        public void SelectAll() => (Start, Length) = (0, Text.Length);

        public void Copy()
        {
            var selected = SelectedText();
            Write(CopyHtml is null ? null : ClipboardHtml.Envelope(CopyHtml(selected)), selected);
        }

        public void Paste()
        {
            pending = ReadPlain() ?? "";
            if (!PasteLater) Land();
        }

        public void Backspace(int count)
        {
            if (Length > 0)
            {
                Text = Text.Remove(Start, Length);
                Length = 0;
                count--;
            }
            for (; count > 0 && Start > 0; count--) Text = Text.Remove(--Start, 1);
        }

        public void Right(int count)
        {
            if (Length > 0 && count > 0)
            {
                Start += Length;
                Length = 0;
                count--;
            }
            Start = Math.Min(Text.Length, Start + count);
        }

        public void ShiftLeft(int count)
        {
            var end = Start + Length;
            Start = Math.Max(0, Start - count);
            Length = end - Start;
        }

        // The clipboard.
        public IReadOnlyList<ClipboardFlavour> Capture() => [.. flavours];

        public void Clear() => Set();

        public string? ReadHtml() => Read(HtmlFormat) is { } data ? Encoding.UTF8.GetString(data) : null;

        public string? ReadPlain() => Read(PlainFormat) is { } data ? Encoding.Unicode.GetString(data) : null;

        public void Restore(IReadOnlyList<ClipboardFlavour> saved) => Set([.. saved]);

        public void Write(string? html, string plain)
        {
            WrittenHtml.Add(html);
            Set([.. html is null ? [] : new[] { new ClipboardFlavour(HtmlFormat, Encoding.UTF8.GetBytes(html)) },
                new ClipboardFlavour(PlainFormat, Encoding.Unicode.GetBytes(plain))]);
        }

        private byte[]? Read(uint format) => flavours.FirstOrDefault(flavour => flavour.Format == format)?.Data;

        // RichEdit's messages.
        public bool TryReadSelection(nint field, out int start, out int end)
        {
            (start, end) = (Start, Start + Length);
            return true;
        }

        public bool SetSelection(nint field, int start, int end) => Select(start, end - start, Text);

        public bool ReplaceSelection(nint field, string replacement)
        {
            Text = Text[..Start] + replacement + Text[(Start + Length)..];
            (Start, Length) = (Start + replacement.Length, 0);
            return true;
        }

        public IDisposable? BeginUndoGroup(nint field) => null;

        public bool StopGroupTyping(nint field) => true;

        // What UI Automation reads: a Notepad RichEdit field, focused.
        internal static readonly FieldIdentity Identity = new(4242, "42.7", 0x5150);
        internal const nint Handle = 0x5151;
        internal AppIdentity App = new("notepad", "Notepad", "notes.txt - Notepad");
        internal AccessibilityFieldSignals Signals = new("Document", "RichEditD2DPT", WindowClassName: "Notepad", Multiline: true);

        public AccessibilitySourceRead Capture(Func<AppIdentity, AccessibilityFieldSignals, bool> shouldRead,
            Func<AppIdentity, bool> readsWindowContext)
        {
            var caret = new ScreenRect(100, 100, 1, 16);
            return new AccessibilitySourceRead("Captured", new AccessibilityCapture(Identity,
                App, Signals,
                new ProviderCapture(Text, Text[..Start], SelectedText(), Text[..(Start + Length)],
                    new ScreenRect(0, 0, 800, 600), caret, "test", DocumentOffset: 0),
                Handle, CompositionState.Inactive));
        }

        public bool IsFocusedField(FieldIdentity field, nint nativeFieldHandle) => field == Identity;

        public bool IsField(FieldIdentity field, nint nativeFieldHandle) => field == Identity;

        public void Dispose() { }
    }

    [Fact]
    public void APlainFieldsCorrectionIsWrittenBackByTheWriterTheRegistryPicks()
    {
        var field = new Field("Teh cat sat on teh mat.\nSecond line.") { Start = 23 };
        using var reader = new AccessibilityReader(field, (_, _) => CompositionState.Inactive);
        var live = reader.Read();
        var origin = live.Context!;
        const string corrected = "The cat sat on the mat.";

        Assert.Equal("Win32 RichEdit EM_REPLACESEL", HostInputAdapterRegistry.Mechanism(live.Snapshot!, origin, corrected));
        var edit = new ParagraphEdit(new CorrectionAnalysisRequest(1, origin), corrected, []);
        Assert.Equal(EditOutcome.Applied,
            RichEditTextAdapter.ApplyForTesting(reader, live, edit, CancellationToken.None, field));
        Assert.Equal("The cat sat on the mat.\nSecond line.", field.Text);
        Assert.Equal((23, 0), (field.Start, field.Length));

        // A field the user has typed in since the read is left alone.
        field.Text = "Teh cat sat on teh mat!\nSecond line.";
        Assert.Equal(EditOutcome.Rejected,
            RichEditTextAdapter.ApplyForTesting(reader, live, edit, CancellationToken.None, field));
        Assert.Equal("Teh cat sat on teh mat!\nSecond line.", field.Text);
    }

    [Fact]
    public void NotionsAndYahooMailsCorrectionsReachTheirOwnWriters()
    {
        var notion = new Field("Teh plan is ready.\nNext steps.") { Start = 18, App = new("notion", "Notion", "Launch plan"),
            Signals = new("Document", "Chrome_RenderWidgetHostHWND", Multiline: true) };
        var yahoo = new Field("Teh plan is ready.\nNext steps.") { Start = 18,
            App = new("msedge", "Microsoft Edge", "Yahoo Mail") { BrowserHost = "mail.yahoo.com" },
            Signals = new("Document", "Chrome_RenderWidgetHostHWND", Multiline: true) };
        string Mechanism(Field field)
        {
            using var reader = new AccessibilityReader(field, (_, _) => CompositionState.Inactive);
            var live = reader.Read();
            return HostInputAdapterRegistry.Mechanism(live.Snapshot!, live.Context!, "The plan is ready.");
        }

        Assert.Equal("the paragraph backspaced and the rewrite pasted as plain text", Mechanism(notion));
        Assert.StartsWith("an addition pasted at the caret, else the paragraph selected, its own HTML copied", Mechanism(yahoo));
    }

    [Fact]
    public void ARephrasedParagraphIsPastedAsHtmlRebuiltFromTheFieldsOwnCopy()
    {
        const string before = "Hi team,\nThe meeting is tomorow at noon.\nThanks";
        var field = new Field(before) { CopyHtml = selected => $"<b>The meeting</b>{selected["The meeting".Length..]}" };
        const string rephrased = "The meeting is tomorrow at noon.";

        var outcome = ParagraphHtmlPaste.Apply(before, new TextRange(9, 31), rephrased, true, field, field, field,
            () => field.Text, _ => { }, CancellationToken.None);

        Assert.Equal(EditOutcome.Applied, outcome);
        Assert.Equal("Hi team,\nThe meeting is tomorrow at noon.\nThanks", field.Text);
        var pasted = ClipboardHtml.Fragment(field.WrittenHtml.Last(html => html is not null))!;
        var runs = RichRunHtml.ParseRuns(pasted, true);
        Assert.Equal(rephrased, string.Concat(runs.Select(run => run.Text)));
        Assert.True(runs[0].Style.Bold);
        Assert.Equal("The meeting", runs[0].Text);
    }

    [Fact]
    public void ThePastesClipboardRoundTripGivesTheUsersClipboardBackButNeverOverANewerCopy()
    {
        ClipboardFlavour[] users = [new(13, Encoding.Unicode.GetBytes("the user's own copy")), new(0xC123, [1, 2, 3])];
        var field = new Field("Ths is it") { Start = 0, Length = 9 };
        field.Set(users);
        var outcome = ComposerPaste.PasteAndRestoreWhenLanded("This is it", () => field.Text == "This is it", field, field,
            _ => { });
        Assert.Equal(EditOutcome.Applied, outcome);
        Assert.Equal("This is it", field.Text);
        Assert.Equal(users.Select(f => (f.Format, Convert.ToHexString(f.Data))),
            field.Capture().Select(f => (f.Format, Convert.ToHexString(f.Data))));

        // Someone copies something else while the paste is still on its way: theirs stays.
        var slow = new Field("Ths is it") { Start = 0, Length = 9, PasteLater = true };
        slow.Set(users);
        var polls = 0;
        outcome = ComposerPaste.PasteAndRestoreWhenLanded("This is it", () => slow.Text == "This is it", slow, slow, _ =>
        {
            if (++polls != 1) return;
            slow.Set(new ClipboardFlavour(13, Encoding.Unicode.GetBytes("newer")));
            slow.Land();
        });
        Assert.Equal(EditOutcome.Applied, outcome);
        Assert.Equal("This is it", slow.Text);
        Assert.Equal("newer", slow.ReadPlain());
    }

    [Fact]
    public void CharactersABackspaceRunLeftAtTheFieldsStartAreBackspacedBeforeThePaste()
    {
        // The paragraph starts the field; three of its characters survived the backspaces.
        Assert.Equal(new ParagraphBackspacePaste.Repair(3, ""),
            ParagraphBackspacePaste.PostDeleteRepair("Hel", "", "Hello world, see you soon."));
        Assert.Equal(new ParagraphBackspacePaste.Repair(0, ""),
            ParagraphBackspacePaste.PostDeleteRepair("", "", "Hello world, see you soon."));
    }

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
