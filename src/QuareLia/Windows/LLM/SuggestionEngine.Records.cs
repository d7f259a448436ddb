/*
 * Declares nested record types for the suggestion engine: a parse result for primary and alternate
 * proactive text with tags, a pair of integers, a positioned word, and a bundle of per-paragraph
 * word-form arrays.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.LLM;

internal sealed partial class SuggestionEngine : ISuggestionEngine, IDisposable {
    internal readonly partial record struct HiddenEmoji;

    internal sealed record ProactiveVariants(
        bool Parsed,
        bool Malformed,
        string Primary = "",
        string Alternate = "",
        string PrimaryTag = "",
        string AlternateTag = "") {
        /// <summary>
        /// Both flags are false and every string keeps its empty default.
        /// </summary>
        internal static readonly ProactiveVariants NotVariants =
            new(false, false);
        /// <summary>
        /// Only Malformed is true, so callers can tell this apart from NotVariants while all
        /// strings stay empty.
        /// </summary>
        internal static readonly ProactiveVariants Unparseable =
            new(false, true);
    }

    private record struct MatchPair(int Left, int Right);

    private readonly record struct Word(string Value, int Index, int Length);

    /// <summary>
    /// The record holds only array references, so copies of it share and see changes to the same
    /// arrays.
    /// </summary>
    private readonly record struct ParagraphWordForms(
        string[] Lower,
        string[] Folded,
        string[] Deapostrophed,
        int[] LowerCount);
}
