using System.Text;

namespace QuareLia.Windows.Accessibility;

/// <summary>
/// A field value whose inline images (emoji drawn as pictures) are spelled out as text, built from
/// the field's runs. One field is counted three ways: the value as read (an image is one U+FFFC,
/// or nothing where the value omits images; a block break is its newline, or nothing where the
/// value drops them), Text (each image spelled, each block break a newline) and the selection
/// spelling, in which the host counts its caret and selections (each image one U+FFFC, each block
/// break one newline).
/// </summary>
internal sealed class InlineImageText
{
    /// <summary>
    /// How an image is spelled in Text: Bare writes its descriptor as it is; HiddenShortcode writes
    /// the emoji the descriptor names, or the hidden unresolved-image mark when it names none.
    /// </summary>
    internal enum Spelling { Bare, HiddenShortcode }

    private enum PieceKind { Text, Image, BlockBreak }

    /// <summary>
    /// One run of the field with its start and length in each counting.
    /// </summary>
    private readonly record struct Piece(
        PieceKind Kind, int Value, int ValueLength, int Text, int TextLength, int Selection, int SelectionLength);

    private readonly string value;
    private readonly IReadOnlyList<Piece> pieces;
    private readonly string countingText;

    // After InTextPatternSpelling the host's selections count in the value itself.
    private readonly bool patternSpelling;

    private InlineImageText(string value, string text, string countingText, IReadOnlyList<Piece> pieces, bool patternSpelling)
    {
        this.value = value;
        Text = text;
        this.countingText = countingText;
        this.pieces = pieces;
        this.patternSpelling = patternSpelling;
    }

    internal string Text { get; }

    /// <summary>
    /// The field's text as the host's selections count it.
    /// </summary>
    internal string SelectionText => patternSpelling ? value : countingText;

    /// <summary>
    /// Lays the runs over the value: each text run must follow on exactly, an image takes one
    /// U+FFFC when imagesInValue, a block break its newline when blockBreaksInValue. Null when the
    /// runs hold no image or do not cover the value exactly.
    /// </summary>
    internal static InlineImageText? Build(
        string value, IReadOnlyList<InlineEmojiRepair.Run> runs, Spelling spelling,
        bool blockBreaksInValue, bool imagesInValue = false)
    {
        if (!runs.Any(static run => run.Kind == InlineEmojiRepair.RunKind.Image)) return null;
        var text = new StringBuilder(value.Length);
        var counting = new StringBuilder(value.Length);
        var pieces = new List<Piece>(runs.Count);
        var cursor = 0;

        void Add(PieceKind kind, int valueLength, string spelled, string counted)
        {
            pieces.Add(new Piece(kind, cursor, valueLength, text.Length, spelled.Length, counting.Length, counted.Length));
            cursor += valueLength;
            text.Append(spelled);
            counting.Append(counted);
        }

        foreach (var run in runs)
        {
            switch (run.Kind)
            {
                case InlineEmojiRepair.RunKind.Text when run.Text.Length > 0:
                    if (!value.AsSpan(cursor).StartsWith(run.Text, StringComparison.Ordinal)) return null;
                    Add(PieceKind.Text, run.Text.Length, run.Text, run.Text);
                    break;
                case InlineEmojiRepair.RunKind.Image:
                    if (imagesInValue && (cursor >= value.Length || value[cursor] != '\uFFFC')) return null;
                    Add(PieceKind.Image, imagesInValue ? 1 : 0, Spelled(run.Text, spelling), "\uFFFC");
                    break;
                case InlineEmojiRepair.RunKind.BlockBreak:
                    if (!blockBreaksInValue)
                    {
                        Add(PieceKind.BlockBreak, 0, "\n", "\n");
                        break;
                    }
                    // A CRLF pair is one break; Text keeps the value's own line break.
                    var length = value.AsSpan(cursor).StartsWith("\r\n", StringComparison.Ordinal) ? 2
                        : cursor < value.Length && value[cursor] is '\n' or '\r' ? 1 : 0;
                    if (length == 0) return null;
                    Add(PieceKind.BlockBreak, length, value.Substring(cursor, length), "\n");
                    break;
            }
        }
        return cursor == value.Length
            ? new InlineImageText(value, text.ToString(), counting.ToString(), pieces, false)
            : null;
    }

    private static string Spelled(string descriptor, Spelling spelling) => spelling switch
    {
        Spelling.Bare => descriptor,
        _ => InlineEmojiRepair.Emoji(descriptor) ?? InlineEmojiRepair.UnresolvedImagePlaceholder,
    };

    /// <summary>
    /// The same transcript, with the host's selections counted in value, the text the host's text
    /// pattern read. Null when value is not the value it was built from.
    /// </summary>
    internal InlineImageText? InTextPatternSpelling(string value) =>
        string.Equals(value, this.value, StringComparison.Ordinal)
            ? new InlineImageText(this.value, Text, countingText, pieces, true)
            : null;

    /// <summary>
    /// Maps an offset in the value to Text. An offset where the value omits an image or a break
    /// lands after it.
    /// </summary>
    internal int TextIndex(int valueIndex) =>
        Map(valueIndex, static piece => (piece.Value, piece.ValueLength), static piece => (piece.Text, piece.TextLength));

    /// <summary>
    /// Maps a caret that counts each image and each block break as one unit to Text.
    /// </summary>
    internal int TextIndexForImageCountingCaret(int caret) =>
        Map(caret, static piece => (piece.Selection, piece.SelectionLength), static piece => (piece.Text, piece.TextLength));

    /// <summary>
    /// Maps a range of Text to SelectionText. Null when either end falls inside a spelled image.
    /// </summary>
    internal TextRange? SelectionRange(TextRange range)
    {
        Func<Piece, (int, int)> to = patternSpelling
            ? static piece => (piece.Value, piece.ValueLength)
            : static piece => (piece.Selection, piece.SelectionLength);
        foreach (var piece in pieces)
        {
            if (piece.Kind != PieceKind.Text &&
                (Inside(range.Location, piece) || Inside(range.End, piece))) return null;
        }
        var start = Map(range.Location, static piece => (piece.Text, piece.TextLength), to);
        var end = Map(range.End, static piece => (piece.Text, piece.TextLength), to);
        return new TextRange(start, end - start);

        static bool Inside(int offset, Piece piece) => offset > piece.Text && offset < piece.Text + piece.TextLength;
    }

    /// <summary>
    /// Inside a text run offsets map one for one; inside an image or a break they map to its start
    /// or, past its start, its end. Pieces that take no room in the source counting come before an
    /// offset at their position.
    /// </summary>
    private int Map(int index, Func<Piece, (int Start, int Length)> from, Func<Piece, (int Start, int Length)> to)
    {
        var (sourceEnd, targetEnd) = (0, 0);
        foreach (var piece in pieces)
        {
            var (start, length) = from(piece);
            var (target, targetLength) = to(piece);
            if (index < start + length)
            {
                if (index <= start) return target - (start - index);
                return piece.Kind == PieceKind.Text ? target + (index - start) : target + targetLength;
            }
            (sourceEnd, targetEnd) = (start + length, target + targetLength);
        }
        return targetEnd + (index - sourceEnd);
    }
}
