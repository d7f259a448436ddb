using System.Text;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Monitoring;
using Xunit;

namespace QuareLia.Tests;

public class ClipboardHtmlTests
{
    [Fact]
    public void TheEnvelopeOffsetsCountUtf8BytesAndTheFragmentReadsBack()
    {
        var html = "<b>Grüße</b> – é";
        var envelope = ClipboardHtml.Envelope(html);
        var bytes = Encoding.UTF8.GetBytes(envelope);
        int Offset(string name) => int.Parse(envelope.Split("\r\n").Single(l => l.StartsWith(name + ":"))[(name.Length + 1)..]);

        Assert.Equal("<!--StartFragment-->", Encoding.UTF8.GetString(bytes, Offset("StartFragment") - 20, 20));
        Assert.Equal(html, Encoding.UTF8.GetString(bytes, Offset("StartFragment"), Offset("EndFragment") - Offset("StartFragment")));
        Assert.Equal(bytes.Length, Offset("EndHTML"));
        Assert.Equal(html, ClipboardHtml.Fragment(envelope));
    }

    [Fact]
    public void WithoutMarkersTheFragmentIsWhatFollowsTheHeader()
    {
        Assert.Equal("<p>hi</p>", ClipboardHtml.Fragment("Version:0.9\r\nStartHTML:1\r\n<p>hi</p>"));
        Assert.Null(ClipboardHtml.Fragment("Version:0.9\r\nStartHTML:1"));
        Assert.Null(ClipboardHtml.Fragment(""));
    }

    [Fact]
    public void AMentionInACopyWithoutBlockTagsIsStillATag()
    {
        const string html = "Thanks <span contenteditable=\"false\">@Ana Pop</span> for teh notes";
        var line = Assert.Single(SelectionFormat.CopiedTags(html)!);
        Assert.Equal([new TextRange(7, 8)], line);
        Assert.Equal([new TextRange(7, 8)], InPlaceEdits.TagsIn("Thanks @Ana Pop for teh notes", html));
    }
}
