using System.Globalization;
using System.Text;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// CF_HTML is a transport: four byte offsets, then the fragment, and nothing in
/// it may be read or built by scanning for its markers as text.
/// </summary>
internal static class ClipboardHtml
{
  private const string StartFragment = "<!--StartFragment-->";
  private const string EndFragment = "<!--EndFragment-->";

  /// <summary>
  /// The fragment by its markers when the source wrote them, otherwise whatever follows
  /// the header's <c>Name:value</c> lines, otherwise nothing at all.
  /// </summary>
  internal static string? Fragment(string? clipboard)
  {
    if (string.IsNullOrEmpty(clipboard))
      return null;

    // This takes the first start marker and the last end marker, so an end marker that appears
    // inside the fragment stays part of it.
    var markerStart = clipboard.IndexOf(StartFragment, StringComparison.Ordinal);
    var markerEnd = clipboard.LastIndexOf(EndFragment, StringComparison.Ordinal);
    if (markerStart >= 0 && markerEnd > markerStart)
      return clipboard[(markerStart + StartFragment.Length)..markerEnd];

    // A header with nothing after it counts as no fragment, the same as an empty clipboard.
    return AfterHeader(clipboard) is { Length: > 0 } html ? html : null;
  }

  /// <summary>
  /// The Description section's byte offsets include the leading "Version:0.9\r\n" line, so they
  /// count line endings as two bytes as well — measured against the real UTF-8 encoding, not
  /// against one newline byte per `\n`. Every offset is therefore a running total of the exact
  /// bytes that precede it, and the four numbers are written into a header whose own length is
  /// measured first.
  /// </summary>
  internal static string Envelope(string html)
  {
    return EnvelopeDocument("<html><body><!--StartFragment-->", html, "<!--EndFragment--></body></html>");
  }

  /// <summary>
  /// A complete CF_HTML document: the description header, then any characters that precede
  /// the fragment, the fragment itself, and whatever follows it.
  /// </summary>
  internal static string EnvelopeDocument(string before, string fragment, string after)
  {
    const string template = "StartHTML:{0}\r\nEndHTML:{1}\r\nStartFragment:{2}\r\nEndFragment:{3}\r\n";
    // The ten-zero placeholders are as wide as the D10 offsets, so the header measured here is
    // byte-for-byte as long as the one written below.
    var description = "Version:0.9\r\n"
      + string.Format(CultureInfo.InvariantCulture, template, new object[] { "0000000000", "0000000000", "0000000000", "0000000000" });
    var headerLength = Encoding.UTF8.GetByteCount(description);
    var startHtml = headerLength;
    // Offsets count UTF-8 bytes, not chars. A `before` of "é" moves StartFragment by 2.
    var startFragment = startHtml + Encoding.UTF8.GetByteCount(before);
    var endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
    var endHtml = endFragment + Encoding.UTF8.GetByteCount(after);

    // The offsets are positions from the start of this string, so the header must be followed
    // directly by `before` with nothing inserted.
    return "Version:0.9\r\n"
      + string.Format(CultureInfo.InvariantCulture, template, new object[] { Offset(startHtml), Offset(endHtml), Offset(startFragment), Offset(endFragment) }) + before + fragment + after;
  }

  /// <summary>
  /// Every offset is exactly ten digits, so the header length never depends on the values. For
  /// example, 105 is written as 0000000105.
  /// </summary>
  private static string Offset(int value) => value.ToString("D10", CultureInfo.InvariantCulture);

  /// <summary>
  /// A CF_HTML clipboard is a short header of <c>Name:value</c> lines, then the document
  /// itself, which a browser leads with a tag. Read the header that way when the markers
  /// are not there, and hand back nothing when the header runs to the end: a line with no
  /// colon, a colon at its start, or a leading tag ends the header.
  /// </summary>
  private static string? AfterHeader(string clipboard)
  {
    var index = 0;
    while (index < clipboard.Length)
    {
      var end = clipboard.IndexOf('\n', index);
      var line = (end < 0 ? clipboard[index..] : clipboard[index..end]).TrimEnd('\r');
      // A line with no colon or with one at position 0 is not a header line. A tag ends the header
      // even if it contains a colon.
      if (line.IndexOf(':', StringComparison.Ordinal) <= 0 || line.StartsWith('<'))
        break;
      // When the last line is still a header line, nothing follows the header. The empty result
      // becomes null in Fragment.
      if (end < 0)
        return "";
      index = end + 1;
    }
    return clipboard[index..];
  }
}
