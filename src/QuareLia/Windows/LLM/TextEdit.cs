/*
 * Turns an original and a corrected string into TextEdit replacements over the original, in UTF-16
 * code units. Minimal builds an LCS table and walks it into a keep/delete/insert script. Unchanged
 * runs of at least minimumKeep characters separate edits; shorter runs are folded into the
 * replacement. Contiguous trims the common prefix and suffix to give at most one edit, and Minimal
 * uses it for inputs over 2000 characters. ContiguousComposed does the same, but first moves both
 * ends onto composed-character boundaries reported by SwiftText.
 */
using System.Text;

namespace QuareLia.Windows.LLM;

/// <summary>A replacement in UTF-16 code-unit coordinates.</summary>
internal readonly record struct TextEdit(int Location, int Length, string Replacement)
{
    /// <summary>
    /// checked makes an overflowing Location + Length throw OverflowException instead of wrapping
    /// negative.
    /// </summary>
    internal int End => checked(Location + Length);
}

/// <summary>Minimal and contiguous edits between an original and a corrected text.</summary>
internal static class TextEdits
{
    /// <summary>
    /// Keep and Delete positions index the original; Insert positions index the corrected text.
    /// </summary>
    private enum OperationKind
    {
        Keep,
        Delete,
        Insert,
    }

    /// <summary>Longest common subsequence over UTF-16 code units. Unchanged runs
    /// shorter than minimumKeep are folded into the surrounding edit; longer
    /// unchanged runs separate edits.</summary>
    internal static IReadOnlyList<TextEdit> Minimal(
        string original, string corrected, int minimumKeep = 3)
    {
        int n = original.Length;
        int m = corrected.Length;
        if (n == 0 && m == 0)
            return Array.Empty<TextEdit>();
        // The table holds (n + 1)(m + 1) ints, so the 2000 cap keeps it near four million entries.
        if (n > 2000 || m > 2000)
        {
            // Inputs too large for the quadratic table become one contiguous edit.
            return Contiguous(original, corrected) is { } edit
                ? new[] { edit }
                : Array.Empty<TextEdit>();
        }

        // dp[i, j] = LCS of suffixes original[i..] and corrected[j..].
        int[,] dp = new int[n + 1, m + 1];
        // Filled backward from the ends; row n and column m keep their default 0 as the
        // empty-suffix cases.
        for (int i = n - 1; i >= 0; i--)
        {
            for (int j = m - 1; j >= 0; j--)
            {
                dp[i, j] = original[i] == corrected[j]
                    ? dp[i + 1, j + 1] + 1
                    : Math.Max(dp[i + 1, j], dp[i, j + 1]);
            }
        }

        var operations = new List<(OperationKind Kind, int Position)>(n + m);
        int oldIndex = 0;
        int newIndex = 0;
        while (oldIndex < n && newIndex < m)
        {
            if (original[oldIndex] == corrected[newIndex])
            {
                operations.Add((OperationKind.Keep, oldIndex));
                oldIndex++;
                newIndex++;
            }
            else if (dp[oldIndex + 1, newIndex] >= dp[oldIndex, newIndex + 1])
            {
                operations.Add((OperationKind.Delete, oldIndex));
                oldIndex++;
            }
            else
            {
                operations.Add((OperationKind.Insert, newIndex));
                newIndex++;
            }
        }

        while (oldIndex < n)
            operations.Add((OperationKind.Delete, oldIndex++));
        while (newIndex < m)
            operations.Add((OperationKind.Insert, newIndex++));

        // True for each Keep in a run of at least minimumKeep; those Keeps are skipped and split
        // edits, while shorter runs are absorbed into the neighbouring edit. With minimumKeep 1 or
        // less, every Keep separates.
        var combine = new bool[operations.Count];
        for (int index = 0; index < operations.Count;)
        {
            if (operations[index].Kind != OperationKind.Keep)
            {
                index++;
                continue;
            }

            int runEnd = index;
            while (runEnd < operations.Count && operations[runEnd].Kind == OperationKind.Keep)
                runEnd++;

            if (runEnd - index >= minimumKeep)
                for (int kept = index; kept < runEnd; kept++)
                    combine[kept] = true;

            index = runEnd;
        }

        var edits = new List<TextEdit>();
        int anchor = 0;
        for (int index = 0; index < operations.Count;)
        {
            if (combine[index])
            {
                // anchor is the original index just after the last Keep or Delete consumed; it
                // locates an edit made only of insertions.
                anchor = operations[index].Position + 1;
                index++;
                continue;
            }

            int editAnchor = anchor;
            int minOriginalIndex = int.MaxValue;
            int maxOriginalIndex = -1;
            var replacement = new StringBuilder();
            // With minimumKeep 3, "abcdef" to "abXdef" gives Keep a, Keep b, Delete c, Insert X,
            // then Keep d, e, f. Only "def" separates, so this group yields TextEdit(0, 3, "abX").
            while (index < operations.Count && !combine[index])
            {
                (OperationKind kind, int position) = operations[index];
                switch (kind)
                {
                    case OperationKind.Keep:
                        minOriginalIndex = Math.Min(minOriginalIndex, position);
                        maxOriginalIndex = Math.Max(maxOriginalIndex, position);
                        // Kept characters go into the replacement, so replacing the widened span
                        // preserves them.
                        replacement.Append(original[position]);
                        anchor = position + 1;
                        break;
                    case OperationKind.Delete:
                        minOriginalIndex = Math.Min(minOriginalIndex, position);
                        maxOriginalIndex = Math.Max(maxOriginalIndex, position);
                        anchor = position + 1;
                        break;
                    case OperationKind.Insert:
                        replacement.Append(corrected[position]);
                        break;
                }
                index++;
            }

            string replacementText = replacement.ToString();
            // Any Keep or Delete spans from the smallest to the largest original position touched.
            // Inserts alone become an insertion at editAnchor: with minimumKeep 3, "abc" to "abcX"
            // gives TextEdit(3, 0, "X").
            if (maxOriginalIndex >= minOriginalIndex)
            {
                edits.Add(new TextEdit(
                    minOriginalIndex,
                    maxOriginalIndex - minOriginalIndex + 1,
                    replacementText));
            }
            else if (replacementText.Length > 0)
            {
                // A pure insertion at the current anchor.
                edits.Add(new TextEdit(editAnchor, 0, replacementText));
            }
        }
        return edits;
    }

    /// <summary>Replaces only the changed middle span between the longest common
    /// prefix and suffix, as at most one replacement.</summary>
    internal static TextEdit? Contiguous(string original, string corrected)
    {
        int prefix = 0;
        while (prefix < original.Length && prefix < corrected.Length && original[prefix] == corrected[prefix])
            prefix++;

        int suffix = 0;
        // Bounded by what the prefix leaves so the two never overlap; "aa" to "aaa" gives prefix
        // 2, suffix 0 and TextEdit(2, 0, "a").
        while (suffix < original.Length - prefix &&
               suffix < corrected.Length - prefix &&
               original[^(suffix + 1)] == corrected[^(suffix + 1)])
        {
            suffix++;
        }

        // "abcd" to "abXd" gives prefix 2, suffix 1 and TextEdit(2, 1, "X"); equal texts give
        // null.
        int length = original.Length - prefix - suffix;
        string replacement = corrected[prefix..^suffix];
        return length == 0 && replacement.Length == 0
            ? null
            : new TextEdit(prefix, length, replacement);
    }

    /// <summary>Contiguous replacement whose exposed boundaries never split a
    /// UTF-16 pair or a default UAX #29/Swift composed character.</summary>
    internal static TextEdit? ContiguousComposed(string original, string corrected)
    {
        static int Start(int index, string text)
        {
            if (index >= text.Length)
                return index;
            (int location, _) = SwiftText.ComposedCharacterRange(text, index);
            return location;
        }
        // If the reported range begins at or after index, index is kept; otherwise index lies
        // inside a character and moves to that character's end.
        static int End(int index, string text)
        {
            if (index >= text.Length)
                return index;
            (int location, int length) = SwiftText.ComposedCharacterRange(text, index);
            return location >= index ? index : location + length;
        }

        int prefix = 0;
        while (prefix < original.Length && prefix < corrected.Length && original[prefix] == corrected[prefix])
            prefix++;

        // Move the prefix back to a composed-character boundary in both texts.
        while (true)
        {
            // Moving back for one text can land inside a character of the other, so the smaller
            // start is taken until it equals prefix. If "e" plus a combining accent is one
            // character at 0 and only the accent differs, a prefix of 1 moves to 0.
            int composed = Math.Min(Start(prefix, original), Start(prefix, corrected));
            if (composed == prefix)
                break;
            prefix = composed;
        }

        int suffix = 0;
        while (suffix < original.Length - prefix &&
               suffix < corrected.Length - prefix &&
               original[^(suffix + 1)] == corrected[^(suffix + 1)])
        {
            suffix++;
        }

        while (suffix > 0)
        {
            // Each text's adjusted start is turned back into a suffix length, and the shorter is
            // kept; this repeats until both texts agree.
            int composed = Math.Min(
                original.Length - End(original.Length - suffix, original),
                corrected.Length - End(corrected.Length - suffix, corrected));
            if (composed == suffix)
                break;
            suffix = composed;
        }

        int length = original.Length - prefix - suffix;
        string replacement = corrected[prefix..^suffix];
        return length == 0 && replacement.Length == 0
            ? null
            : new TextEdit(prefix, length, replacement);
    }
}
