using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;
using Xunit;

namespace QuareLia.Tests;

/// The focused field read through AccessibilityReader, built as the program builds it, over a
/// recorded capture of the field and its window.
public class AccessibilityReaderTests
{
    static AccessibilityElement E(string role, ElementFrame? frame = null, string? subrole = null,
        string? title = null, params AccessibilityElement[] children) =>
        new(children) { Role = role, Frame = frame, Subrole = subrole, Title = title };

    static AccessibilityObservation Read(AppIdentity application, ProviderCapture field,
        AccessibilityFieldSignals? signals = null, AccessibilityTree? tree = null)
    {
        var read = new AccessibilitySourceRead("Captured", new AccessibilityCapture(new FieldIdentity(4242, "42.7", 0x1001),
            application, signals ?? new AccessibilityFieldSignals("Edit"), field, 0x1001, Tree: tree));
        using var reader = new AccessibilityReader(new RecordedAccessibilitySource(read), (_, _) => CompositionState.Inactive,
            (app, _) => AppAllowlist.IsAllowed(app.Id), AppContextRegistry.HasProvider, WindowScreen.OnScreen);
        return reader.Read();
    }

    static ProviderCapture Field(string text, string caretPrefix, ElementFrame at, string? tail = null) =>
        new(text, caretPrefix, "", caretPrefix, new ScreenRect(at.X, at.Y, at.Width, at.Height),
            new ScreenRect(at.X + 10, at.Y, 1, 16), "test", DocumentTail: tail);

    // A Discord channel: two messages above a composer 40 high in a window 800 high.
    static AccessibilityTree Channel(ElementFrame composerAt)
    {
        var composer = E("AXTextArea", composerAt);
        var window = E("AXWindow", new(0, 0, 1000, 800), title: "#general", children:
        [
            E("AXGroup", subrole: "AXDocumentArticle", frame: new(200, 100, 600, 40),
                title: "Alice , Are we still on for Friday? , 10:02"),
            E("AXGroup", subrole: "AXDocumentArticle", frame: new(200, 150, 600, 40),
                title: "Bob , Yes, 7pm at the usual place , 10:05"),
            composer,
        ]);
        return new AccessibilityTree([]) { Root = window, Focused = composer };
    }

    static readonly AppIdentity Discord = new("discord", "Discord", "#general");
    const string Transcript = "SENDER|MESSAGE\nAlice|Are we still on for Friday?\nBob|Yes, 7pm at the usual place\nIS_GROUP|true";

    [Fact]
    public void TheFieldsTextCaretAndSelectionAreRead()
    {
        var field = new ProviderCapture("Hello wrold, how are you", "Hello ", "wrold", "Hello wrold",
            new ScreenRect(100, 100, 400, 30), new ScreenRect(180, 100, 1, 16), "test");

        var observation = Read(new AppIdentity("notepad", "Notepad", "notes.txt"), field);

        Assert.Equal("Supported", observation.Category);
        var snapshot = observation.Snapshot!;
        Assert.Equal(("Hello wrold, how are you", 6, 5, 11), (snapshot.Text, snapshot.SelectionStart, snapshot.SelectionLength, snapshot.CaretOffset));
        Assert.Equal((nint)0x1001, observation.NativeFieldHandle);
        // An app no provider reads gets no window text.
        Assert.Equal("", observation.Context!.Context);
    }

    [Fact]
    public void TheConversationAroundTheFieldIsRead()
    {
        var at = new ElementFrame(200, 700, 600, 40);

        var observation = Read(Discord, Field("See you", "See you", at), tree: Channel(at));

        Assert.Equal(Transcript, observation.Context!.Context);
        Assert.True(observation.Context.Conversation!.IsGroup);
    }

    [Fact]
    public void ADocumentTailIsTheContextOnlyOnTheDocumentBranch()
    {
        const string tail = "Minutes\r\n\r\n\r\nWe ship on Friday.";
        // A composer owning little of its window stays on the chat branch though its tail was read...
        var small = new ElementFrame(200, 700, 600, 40);
        Assert.Equal(Transcript, Read(Discord, Field("See you", "See you", small, tail), tree: Channel(small)).Context!.Context);
        // ...a field owning most of it reads as a document.
        var tall = new ElementFrame(200, 60, 600, 700);
        Assert.Equal("Minutes\n\nWe ship on Friday.", Read(Discord, Field("See you", "See you", tall, tail), tree: Channel(tall)).Context!.Context);
    }

    [Fact]
    public void APasswordFieldIsRefused()
    {
        var observation = Read(new AppIdentity("chrome", "Google Chrome", "Sign in") { BrowserHost = "example.com" },
            Field("", "", new ElementFrame(100, 100, 300, 30)), new AccessibilityFieldSignals("Edit", IsPassword: true));

        Assert.Equal("SecureField", observation.Category);
        Assert.Null(observation.Context);
        Assert.Equal(CompositionState.Unknown, observation.Composition);
    }
}
