using System.Collections.Generic;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// What a copy put on the clipboard: its plain text, its HTML and its other flavours.
/// </summary>
internal sealed record CopiedSelection(string Plain)
{
	/// <summary>
	/// Null when the copy carried no HTML.
	/// </summary>
	internal string? Html { get; init; }

	/// <summary>
	/// The custom-format flavours a copy offered besides text and HTML, restored verbatim.
	/// Empty when the copy carried none, which makes the restore a plain text-and-HTML write.
	/// </summary>
	internal IReadOnlyList<ClipboardFlavour> CopySource { get; init; } = [];

	/// <summary>
	/// Clipboard markers captured with the copy.
	/// </summary>
	internal IReadOnlyList<ClipboardFlavour> SourceMarkers { get; init; } = [];

	/// <summary>
	/// Raw custom data captured with the copy; absent when the copy carried none.
	/// </summary>
	internal byte[]? CustomData { get; init; }

	/// <summary>
	/// Whether <see cref="CustomData"/> came from Gecko (Firefox).
	/// </summary>
	internal bool CustomDataFromGecko { get; init; }

}
