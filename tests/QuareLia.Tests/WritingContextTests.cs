using System.Text.Json.Nodes;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Monitoring;
using Xunit;

namespace QuareLia.Tests;

/// The context read around a draft, on hand-made accessibility trees, through
/// AppContextRegistry.WritingContext as the reader asks for it.
public class WritingContextTests
{
    static AccessibilityElement E(string role, string? value = null, ElementFrame? frame = null,
        string? subrole = null, string? title = null, string? description = null, string? url = null,
        params AccessibilityElement[] children) =>
        new(children)
        {
            Role = role, Value = value, Frame = frame, Subrole = subrole, Title = title,
            Description = description, Url = url,
        };

    static ElementFrame At(double x, double y, double width, double height) => new(x, y, width, height);

    static TextSnapshot Draft(AppIdentity application, string text, ElementFrame field) =>
        new(new FieldIdentity(4242, "42.7", 0x1001), application.Name, text, text.Length, 0, text.Length,
            new ScreenRect(field.X, field.Y, field.Width, field.Height),
            new ScreenRect(field.X + 10, field.Y, 1, 16))
        {
            Application = application,
            FieldSignals = new AccessibilityFieldSignals("Edit"),
        };

    static WritingContext Read(TextSnapshot draft, AccessibilityElement window,
        AccessibilityElement composer) =>
        AppContextRegistry.WritingContext(draft, CompositionState.Inactive,
            new AccessibilityTree([]) { Root = window, Focused = composer })!;

    [Fact]
    public void AChatConversationBecomesATranscriptWithTheUsersOwnTurns()
    {
        var composer = E("AXTextArea", frame: At(200, 700, 600, 40));
        var window = E("AXWindow", title: "#general", frame: At(0, 0, 1000, 800), children:
        [
            // The status landmark names the signed-in user.
            E("AXGroup", subrole: "AXLandmarkRegion", children:
                [E("AXCheckBox"), E("AXStaticText", "Bob", At(20, 760, 60, 16))]),
            E("AXGroup", frame: At(200, 60, 600, 600), children:
            [
                E("AXGroup", subrole: "AXDocumentArticle", frame: At(200, 100, 600, 40),
                    title: "Alice , Are we still on for Friday? , 10:02"),
                E("AXGroup", subrole: "AXDocumentArticle", frame: At(200, 150, 600, 40),
                    title: "Bob , Yes, 7pm at the usual place , 10:05"),
                // A message in another column is a virtual copy, not part of this conversation.
                E("AXGroup", subrole: "AXDocumentArticle", frame: At(820, 200, 150, 40),
                    title: "Carol , unrelated , 09:00"),
            ]),
            composer,
        ]);
        var draft = Draft(new AppIdentity("discord", "Discord", "#general"), "See you", At(200, 700, 600, 40));

        var context = Read(draft, window, composer);

        Assert.Equal("SENDER|MESSAGE\nAlice|Are we still on for Friday?\n[USER]|Yes, 7pm at the usual place\nIS_GROUP|true",
            context.Context);
        Assert.Equal(new ConversationContext("#general", context.Context, true, true),
            context.Conversation);
    }

    [Fact]
    public void APostBeingAnsweredIsMarkedAsAPublicComment()
    {
        var composer = E("AXTextArea", frame: At(100, 500, 700, 80));
        var page = E("AXWebArea", url: "https://www.reddit.com/r/dotnet/comments/abc/", frame: At(0, 0, 1000, 900), children:
        [
            E("AXPopUpButton", description: "Expand user menu u/bob"),
            E("AXGroup", subrole: "AXLandmarkMain", frame: At(0, 0, 1000, 900), children:
            [
                E("AXLink", children: [E("AXStaticText", "u/alice")]),
                E("AXHeading", children: [E("AXStaticText", "Which test runner do you use?")]),
                E("AXStaticText", "I am choosing between xunit and NUnit for a new project."),
                E("AXStaticText", "5h"),
                composer,
            ]),
        ]);
        var application = new AppIdentity("chrome", "Google Chrome", "Which test runner do you use? : r/dotnet")
        {
            BrowserHost = "www.reddit.com",
            BrowserPath = "/r/dotnet/comments/abc/",
        };

        var context = Read(Draft(application, "I use", At(100, 500, 700, 80)), page, composer);

        Assert.Equal("SENDER|MESSAGE\nalice|Which test runner do you use? I am choosing between xunit and NUnit for a new project.\nIS_GROUP|false\nPUBLIC_COMMENT|post",
            context.Context);
        Assert.False(context.Conversation!.LastMessageIsFromUser);
    }

    [Fact]
    public void AMailThreadNamesItsSendersAndTheMessageBeingAnswered()
    {
        var composer = E("AXTextArea", frame: At(300, 600, 600, 120));
        var page = E("AXWebArea", url: "https://mail.google.com/mail/u/0/#inbox/FMfcgzQXJWDsKmnr", frame: At(0, 0, 1200, 900), children:
        [
            E("AXButton", description: "Google Account: Bob Stone (bob@example.com)"),
            E("AXList", subrole: "AXContentList", children:
            [
                E("AXGroup", children:
                [
                    E("AXStaticText", "Alice Reed"), E("AXStaticText", "Mon 9:14"),
                    E("AXStaticText", "Could you send me the quarterly numbers?"),
                ]),
                E("AXGroup", children:
                [
                    E("AXStaticText", "Bob Stone"), E("AXStaticText", "Mon 10:02"),
                    E("AXStaticText", "Sure, I will have them by Wednesday."),
                ]),
                E("AXGroup", children:
                [
                    E("AXStaticText", "Alice Reed"), E("AXStaticText", "Tue 8:30"),
                    E("AXStaticText", "Thanks! Please include the regional split."),
                    composer,
                ]),
            ]),
        ]);
        var application = new AppIdentity("chrome", "Google Chrome", "Quarterly numbers - bob@example.com - Gmail")
        {
            BrowserHost = "mail.google.com",
            BrowserPath = "/mail/u/0/",
        };

        var context = Read(Draft(application, "Will do", At(300, 600, 600, 120)), page, composer);

        Assert.Equal("SENDER|MESSAGE\nAlice Reed|Could you send me the quarterly numbers?\n[USER]|Sure, I will have them by Wednesday.\n"
            + "Alice Reed|Thanks! Please include the regional split.\nREPLY_TARGET|Thanks! Please include the regional split.\nIS_GROUP|false",
            context.Context);
    }

    [Fact]
    public void ADocumentGivesTheBlocksOfTheEditorsColumnInReadingOrder()
    {
        var composer = E("AXTextArea", "And the launch is on", At(300, 400, 600, 30));
        var window = E("AXWindow", title: "Launch plan", frame: At(0, 0, 1200, 900), children:
        [
            // The sidebar sits outside the editor's column.
            E("AXGroup", frame: At(0, 0, 240, 900), children: [E("AXTextArea", "Private pages", At(10, 100, 220, 30))]),
            E("AXGroup", frame: At(300, 0, 600, 900), children:
            [
                E("AXTextArea", "The press kit is ready.", At(300, 300, 600, 30)),
                E("AXTextArea", "Launch plan", At(300, 100, 600, 40)),
                E("AXTextArea", "We ship the beta to everyone on the waiting list.", At(300, 200, 600, 30)),
                composer,
            ]),
        ]);
        var draft = Draft(new AppIdentity("notion", "Notion", "Launch plan"), "And the launch is on", At(300, 400, 600, 30));

        var context = Read(draft, window, composer);

        Assert.Equal("Launch plan\nWe ship the beta to everyone on the waiting list.\nThe press kit is ready.", context.Context);
        Assert.Null(context.Conversation);
    }

    [Fact]
    public void ProvidersAreRoutedByHostAndPathElseByTheWindowTitle()
    {
        static string? Routed(string id, string title, string? host = null, string? path = null) =>
            AppContextRegistry.ProviderFor(Draft(new AppIdentity(id, id, title) { BrowserHost = host, BrowserPath = path },
                "hi", At(0, 0, 400, 30)))?.GetType().Name;

        Assert.Equal("GmailContextProvider", Routed("chrome", "Inbox", "mail.google.com", "/mail/u/0/"));
        Assert.Equal("SlackWebContextProvider", Routed("msedge", "general", "app.slack.com", "/client/T1/C1"));
        // Docs answers only for its editor pages, Instagram only for its conversations.
        Assert.Equal("GoogleDocsContextProvider", Routed("chrome", "Notes", "docs.google.com", "/document/d/1x/edit"));
        Assert.Null(Routed("chrome", "Form", "docs.google.com", "/forms/d/1x/edit"));
        Assert.Null(Routed("chrome", "Instagram", "www.instagram.com", "/explore/"));
        // A host that nothing reads is not routed by its title.
        Assert.Null(Routed("chrome", "Reddit - Google Chrome", "example.com", "/"));
        // Desktop apps by their identity.
        Assert.Equal("SignalContextProvider", Routed("signal", "Signal"));
        Assert.Equal("TeamsContextProvider", Routed("ms-teams", "Chat | Microsoft Teams"));
        // With no host, a supported site's name in the title routes, but not a bare "web".
        Assert.Equal("RedditContextProvider", Routed("chrome", "Which test runner? : r/dotnet - Reddit"));
        Assert.Null(Routed("chrome", "My web page"));
    }

    [Fact]
    public void ACorrectedSlackParagraphKeepsItsFormattingOnTheClipboard()
    {
        const string delta = """{"ops":[{"insert":"Helo team","attributes":{"bold":true}},{"insert":", the deploy is done\n"}]}""";
        var copied = SlackDelta.WebCustomData([(SlackDelta.PlainTextEntry, "Helo team, the deploy is done"), (SlackDelta.DeltaEntry, delta)]);

        var written = SlackDelta.ReplacedWebCustomData(copied, "Helo team, the deploy is done", "Hello team, the deploy is done")!;

        var entries = SlackDelta.Entries(written)!;
        Assert.Equal((SlackDelta.PlainTextEntry, "Hello team, the deploy is done"), entries[0]);
        // The corrected words keep the bold run they replace; the line break stays its own insert.
        Assert.Equal("""[{"insert":"Hello team","attributes":{"bold":true}},{"insert":", the deploy is done"},{"insert":"\n"}]""",
            JsonNode.Parse(entries[1].Value)!["ops"]!.ToJsonString());
    }

    [Fact]
    public void ACorrectedNotionLinkKeepsItsAddress()
    {
        var html = NotionRichText.ReformattedHtml("""<a href="https://example.com/?a=1&amp;b=2">the tem page</a>""", "the team page");

        Assert.Equal("""<a href="https://example.com/?a=1&amp;b=2">the team page</a>""", html);
    }

    [Fact]
    public void ACorrectedSlackQuoteStaysAQuote()
    {
        const string delta = """{"ops":[{"insert":"Helo team"},{"insert":"\n","attributes":{"blockquote":true}}]}""";
        var copied = SlackDelta.WebCustomData([(SlackDelta.PlainTextEntry, "Helo team"), (SlackDelta.DeltaEntry, delta)]);

        var written = SlackDelta.ReplacedWebCustomData(copied, "Helo team", "Hello team")!;

        Assert.Equal("""[{"insert":"Hello team"},{"insert":"\n","attributes":{"blockquote":true}}]""",
            JsonNode.Parse(SlackDelta.Entries(written)![1].Value)!["ops"]!.ToJsonString());
    }
}
