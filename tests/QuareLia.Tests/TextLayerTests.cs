using QuareLia.Windows.LLM;
using Xunit;

namespace QuareLia.Tests;

public class TextLayerTests
{
    [Fact]
    public void TheLanguageSentWithARequestComesFromTheDraftOrElseTheRecentContext()
    {
        var languages = new LanguageDecision(LanguageRecognizers.Default);
        const string context = "SENDER|MESSAGE\nAna|Thanks for yesterday, it was great fun\nMark|Ich habe heute leider keine Zeit, vielleicht morgen?";
        Assert.Equal("French", languages.FromDraft("Merci pour l'invitation, je serai là demain soir", LanguageDecision.CompletionDraftConfidence, context, "completion"));
        // A draft too short to read falls back to the latest message of the context.
        Assert.Equal("German", languages.FromDraft("ok", LanguageDecision.CompletionDraftConfidence, context, "completion"));
        Assert.Equal("Russian", languages.DetectLanguage("Я приеду к тебе вечером, если успею на поезд."));
        Assert.Equal("Japanese", languages.DetectLanguage("明日の朝、電車で着きます。よろしくお願いします。"));
        Assert.Null(languages.DetectLanguage("#hashtag https://example.com/a 12345"));
    }

    [Fact]
    public void EmojiShortcodesAndSpokenNamesFoldToTheGlyph()
    {
        Assert.Equal("see you 👋 and a ❤️", EmojiShortcodes.FoldToEmoji("see you :waving_hand: and a red heart emoji"));
        Assert.Equal("🇫🇷 :not_an_emoji:", EmojiShortcodes.Restore(":flag_france: :not_an_emoji:"));
        Assert.Equal("👍", EmojiShortcodes.FoldSpacedCodes(":thumbs up:"));
        Assert.Equal("👍🏽", EmojiShortcodes.SkinTonedEmoji("thumbs_up_tone3"));
    }

    [Fact]
    public void WordBoundariesFollowUax29()
    {
        Assert.Equal([0, 5, 6, 10, 11, 12, 16, 17, 20], SwiftWordBoundaries.Of("can't stop, 3.14 now"));
        // A trailing full stop breaks off; two regional-indicator pairs are two flags.
        Assert.Equal([0, 3, 4], SwiftWordBoundaries.Of("abc."));
        Assert.Equal([0, 4, 8], SwiftWordBoundaries.Of("🇫🇷🇩🇪"));
        // CR LF stays one piece, and a ZWJ sequence one word.
        Assert.Equal([0, 2, 4, 5], SwiftWordBoundaries.Of("\r\nhi!"));
        Assert.Equal([0, 5], SwiftWordBoundaries.Of("👩\u200D💻"));
    }

    [Fact]
    public void CaseFoldingAndCaseMappingUseTheUnicodeTables()
    {
        Assert.Equal("strasse", UnicodeCaseFolding.FullFold("Straße"));
        Assert.Equal(0x00DF, UnicodeCaseFolding.SimpleFold(0x1E9E));
        Assert.Equal("σσ", UnicodeCaseFolding.FullFold("Σς"));
        Assert.Equal("abc", SwiftText.FoldingCaseAndWidth("ＡＢＣ"));
        Assert.Equal("STRASSE", "Straße".Uppercased());
        Assert.Equal("i\u0307stanbul", "İstanbul".Lowercased());
        Assert.True("straße".ComparesSameIgnoringCase("STRASSE"));
        Assert.True("É".IsUppercase());
        Assert.False("é".IsUppercase());
        Assert.True("Ⅻ".IsNumber());
    }

    [Fact]
    public void UserNameMaskHidesTheUsersNameButNotTheSenderColumn()
    {
        const string transcript = "SENDER|MESSAGE\nAna Pop|Hi Mark, see you at eight?\nMark|Sure, tell Ana that Pop, Ana and A. Pop are one person.\nMark|Ana Maria is someone else.";
        Assert.Equal(
            "SENDER|MESSAGE\nAna Pop|Hi Mark, see you at eight?\nMark|Sure, tell [USER] that [USER] and [USER] are one person.\nMark|Ana Maria is someone else.",
            UserNameMask.MaskContext(transcript, "Ana", "Pop", "SENDER|MESSAGE"));
        Assert.Equal("Thanks, [USER]! Ana said hi.",
            UserNameMask.Mask("Thanks, ana  pop! Ana said hi.", "Ana", "Pop", UserNameMask.Scope.FullNameOnly));
    }
    [Fact]
    public void ATranscriptSplitsIntoSendersAndTextsAndJoinsBackWithTheNamesKeptButNotTheContacts()
    {
        const string context = "SENDER|MESSAGE\nAna|See you at eight?\nwith a second line\n[USER]|Sure\nBob|Mail [EMAIL_1] please";
        var lines = TranscriptMasking.Lines.Split(context)!;
        Assert.Equal(["Ana", "Bob"], lines.Senders);
        Assert.Equal(["See you at eight?\nwith a second line", "Sure", "Mail [EMAIL_1] please"], lines.Texts);

        var restore = new Dictionary<string, string> { ["[NAME_1]"] = "Bob", ["[EMAIL_1]"] = "bob@example.org" };
        Assert.Equal(
            "SENDER|MESSAGE\nAna|See you at eight?\nwith a second line\n[USER]|Sure thing\nBob|Mail [EMAIL_1] please",
            lines.Joined(["See you at eight?\nwith a second line", "Sure thing", "Mail [EMAIL_1] please"], ["Ana", "[NAME_1]"], restore));
        Assert.Null(lines.Joined(["only one"], ["Ana", "[NAME_1]"], restore));
        Assert.Null(TranscriptMasking.Lines.Split("just a draft"));

        var map = new Dictionary<string, string> { ["[NAME_1]"] = "Ana" };
        Assert.Equal("[NAME_1] and [NAME_2]",
            TranscriptMasking.Merged("[NAME_1] and [NAME_2]", new Dictionary<string, string> { ["[NAME_1]"] = "Ana", ["[NAME_2]"] = "Bob" }, map, new HashSet<string>()));
        Assert.Equal("Bob", map["[NAME_2]"]);
    }
}
