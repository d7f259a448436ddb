/*
 * Parses a small regular-expression grammar into a tree of nodes, caches one tree per pattern and
 * word-boundary mode, and matches text against it by backtracking over grapheme clusters. A call
 * to FirstMatch wraps the text in a Subject that holds the cluster array, the UTF-16 offset of
 * each cluster, a lowercase cache and a lazily built word-boundary set. Match then walks the tree
 * in continuation-passing style: each node consumes clusters and hands the position it reached to
 * a `next` callback, and a false return makes the caller try its next choice. Cluster indices are
 * turned back into UTF-16 offsets only when a match is reported. Patterns outside the grammar
 * raise FormatException while they are parsed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QuareLia.Windows.LLM;

// A backtracking matcher for the regular-expression patterns this program writes: literals,
// character classes with ranges and a few Unicode properties, shorthand classes, anchors, word
// boundaries and counted repetition. Text is matched character by character, where a character is
// a whole grapheme cluster. Every quantifier is greedy; lazy and possessive forms are rejected.
sealed class SwiftRegex
{
    /// <summary>
    /// Keyed by pattern and boundary mode, so the same pattern compiled for each mode gets its own
    /// entry. If parsing throws, GetOrAdd stores nothing, so a bad pattern is parsed again and
    /// throws again on every call.
    /// </summary>
    static readonly ConcurrentDictionary<(string Pattern, WordBoundaryKind WordBoundaries), SwiftRegex> Compiled = new();

    /// <summary>
    /// Parsing happens once per key. The parsed tree holds no per-text state, so one instance
    /// serves any number of texts.
    /// </summary>
    internal static SwiftRegex Of(string pattern, WordBoundaryKind wordBoundaries = WordBoundaryKind.Default) =>
        Compiled.GetOrAdd((pattern, wordBoundaries), static key => new SwiftRegex(new Parser(key.Pattern).Parse(), key.WordBoundaries));

    readonly Node root;
    readonly WordBoundaryKind wordBoundaries;

    SwiftRegex(Node root, WordBoundaryKind wordBoundaries)
    {
        this.root = root;
        this.wordBoundaries = wordBoundaries;
    }

    // First leftmost match in UTF-16 coordinates, backtracked through quantifier alternatives in order.
    internal static (int Start, int End)? RangeOf(string text, string pattern, bool caseInsensitive = false) =>
        Of(pattern, WordBoundaryKind.Simple).FirstMatch(text, caseInsensitive);

    /// <summary>
    /// Uses the same Simple word-boundary mode as RangeOf, not the Default mode that Of uses when
    /// no mode is given.
    /// </summary>
    internal static bool Matches(string text, string pattern, bool caseInsensitive = false) =>
        RangeOf(text, pattern, caseInsensitive).HasValue;

    /// <summary>
    /// Start positions run from 0 through Count inclusive, so a pattern that can match empty text
    /// still finds the end of the text. For example, "$" against "ab" returns (2, 2). The first
    /// success stops the search, so the end returned is the first one reached in greedy priority
    /// order, which need not be the longest.
    /// </summary>
    internal (int Start, int End)? FirstMatch(string text, bool caseInsensitive)
    {
        var subject = new Subject(text, caseInsensitive, wordBoundaries);
        for (var start = 0; start <= subject.Count; start++)
        {
            // Only read after Match has returned true, by which point the continuation has
            // overwritten it.
            var end = -1;
            if (Match(root, subject, start, reached => { end = reached; return true; }))
                return (subject.Offset(start), subject.Offset(end));
        }
        return null;
    }

    /// <summary>
    /// Single-character nodes check the bound themselves, test the cluster at `at`, and continue
    /// from at + 1. Assertions consume nothing. A node type missing from this switch fails with
    /// InvalidOperationException.
    /// </summary>
    static bool Match(Node node, Subject subject, int at, Func<int, bool> next) => node switch
    {
        Literal literal => at < subject.Count && subject.Equals(at, literal) && next(at + 1),
        CharacterClass characterClass => at < subject.Count && characterClass.Contains(subject, at) && next(at + 1),
        Builtin builtin => at < subject.Count && builtin.Holds(subject.Characters[at]) && next(at + 1),
        Assertion assertion => assertion.Holds(subject, at) && next(at),
        Sequence sequence => MatchSequence(sequence.Items, 0, subject, at, next),
        Alternation alternation => MatchAlternatives(alternation.Alternatives, subject, at, next),
        Repeat repeat => MatchRepeat(repeat, subject, at, 0, next),
        _ => throw new InvalidOperationException(node.GetType().Name),
    };

    static bool IsSingleCharacter(Node node) => node is Literal or CharacterClass or Builtin;

    /// <summary>
    /// Callers must guarantee at &lt; subject.Count. Nodes that are not single characters report
    /// false here.
    /// </summary>
    static bool MatchesOneCharacter(Node node, Subject subject, int at) => node switch
    {
        Literal literal => subject.Equals(at, literal),
        CharacterClass characterClass => characterClass.Contains(subject, at),
        Builtin builtin => builtin.Holds(subject.Characters[at]),
        _ => false,
    };

    /// <summary>
    /// Recursion threads the continuation: item i passes its reached position on to item i + 1, and
    /// the last item passes it to `next`. An empty item list calls next(at) at once, so an empty
    /// pattern matches empty text at 0.
    /// </summary>
    static bool MatchSequence(IReadOnlyList<Node> items, int index, Subject subject, int at, Func<int, bool> next)
    {
        if (index == items.Count) return next(at);
        return Match(items[index], subject, at, reached => MatchSequence(items, index + 1, subject, reached, next));
    }

    /// <summary>
    /// Alternatives are tried in order, and the first whose continuation succeeds wins. For
    /// example, "a|ab" against "ab" returns (0, 1).
    /// </summary>
    static bool MatchAlternatives(IReadOnlyList<Node> alternatives, Subject subject, int at, Func<int, bool> next)
    {
        foreach (var alternative in alternatives)
            if (Match(alternative, subject, at, next)) return true;
        return false;
    }

    static bool MatchRepeat(Repeat repeat, Subject subject, int at, int count, Func<int, bool> next)
    {
        // A repeated single character needs no recursion: take as many as possible, then give back.
        if (count == 0 && IsSingleCharacter(repeat.Item))
        {
            // Example: `\d{2,4}` on "12345" stops taking at 4, then tries next at 4, 3 and 2
            // before failing. This branch runs only when count is 0, so a single-character item
            // never enters the recursive path below.
            var taken = 0;
            while (taken < repeat.Most && at + taken < subject.Count && MatchesOneCharacter(repeat.Item, subject, at + taken)) taken++;
            for (; taken >= repeat.Least; taken--)
                if (next(at + taken)) return true;
            return false;
        }

        // An iteration that consumes nothing is only taken while the minimum is not yet reached.
        if (count < repeat.Most && Match(repeat.Item, subject, at,
                reached => (reached != at || count < repeat.Least) && MatchRepeat(repeat, subject, reached, count + 1, next)))
            return true;
        // Greedy order: one more iteration is tried above before stopping here, and stopping is
        // allowed only once Least iterations have been made.
        return count >= repeat.Least && next(at);
    }

    /// <summary>
    /// Prefixes each metacharacter of this grammar with a backslash, '/' included. The parser reads
    /// any escaped non-alphanumeric character back as itself, so Of(EscapedPattern(s)) matches s
    /// literally. The text is scanned one UTF-16 unit at a time, and other units are copied
    /// unchanged.
    /// </summary>
    internal static string EscapedPattern(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (c is '$' or '(' or ')' or '*' or '+' or '.' or '/' or '?' or '[' or ']' or '\\' or '^' or '{' or '|' or '}')
                builder.Append('\\');
            builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Per-call view of one text. It is built fresh by each FirstMatch, so its caches never outlive
    /// a single search.
    /// </summary>
    sealed class Subject
    {
        readonly string text;
        /// <summary>
        /// offsets[i] is the UTF-16 start of cluster i, and offsets[Count] is the sum of all
        /// cluster lengths. For clusters "a", "é" (two units) and "b", the offsets are 0, 1, 3 and
        /// 4.
        /// </summary>
        readonly int[] offsets;
        /// <summary>
        /// Filled one cluster at a time by Lowered, only when a case-insensitive literal comparison
        /// needs it.
        /// </summary>
        readonly string[] lowered;
        readonly WordBoundaryKind wordBoundaries;
        /// <summary>
        /// Built only on the first Default-mode query strictly inside the text, then reused for the
        /// rest of the search.
        /// </summary>
        SortedSet<int> boundaries;

        internal Subject(string text, bool caseInsensitive, WordBoundaryKind wordBoundaries)
        {
            this.text = text;
            this.wordBoundaries = wordBoundaries;
            CaseInsensitive = caseInsensitive;
            Characters = SwiftText.Characters(text);
            offsets = new int[Characters.Length + 1];
            for (var i = 0; i < Characters.Length; i++) offsets[i + 1] = offsets[i] + Characters[i].Length;
            lowered = new string[Characters.Length];
        }

        internal string[] Characters { get; }
        internal bool CaseInsensitive { get; }
        internal int Count => Characters.Length;

        internal int Offset(int index) => offsets[index];

        /// <summary>
        /// Case-insensitive mode compares the lowercased subject cluster with the literal's cached
        /// lowercase form. Otherwise both sides are compared as given, and in both cases through
        /// canonical equality.
        /// </summary>
        internal bool Equals(int at, Literal literal) => CaseInsensitive
            ? SwiftText.CanonicallyEqual(Lowered(at), literal.Lowered)
            : SwiftText.CanonicallyEqual(Characters[at], literal.Character);

        string Lowered(int at) => lowered[at] ??= SwiftText.Lowercased(Characters[at]);

        /// <summary>
        /// In Default mode both ends of the text count as boundaries, even for empty text. Interior
        /// positions are looked up by their UTF-16 offset in the set that SwiftWordBoundaries
        /// computes for the whole text.
        /// </summary>
        internal bool IsWordBoundary(int at)
        {
            if (wordBoundaries == WordBoundaryKind.Simple)
            {
                // \b holds between a word character and a non-word one.
                if (Count == 0) return false;
                // For example, at 0 in " ab" this is false, while at 1 it is true because ' ' and
                // 'a' differ.
                if (at == 0) return Builtin.IsWordCharacter(Characters[0]);
                if (at == Count) return Builtin.IsWordCharacter(Characters[Count - 1]);
                return Builtin.IsWordCharacter(Characters[at - 1]) != Builtin.IsWordCharacter(Characters[at]);
            }
            if (at == 0 || at == Count) return true;
            boundaries ??= SwiftWordBoundaries.Of(text);
            return boundaries.Contains(offsets[at]);
        }
    }

    /// <summary>
    /// Marker base for the parsed tree. Match dispatches on the concrete type, so a new node kind
    /// also needs an arm there.
    /// </summary>
    abstract class Node
    {
    }

    /// <summary>
    /// Holds one whole grapheme cluster taken from the pattern. Its lowercase form is computed on
    /// first use and kept, because the node lives in the shared cache.
    /// </summary>
    sealed class Literal : Node
    {
        public Literal(string character) => Character = character;
        internal string Character { get; }
        string lowered;
        internal string Lowered => lowered ??= SwiftText.Lowercased(Character);
    }

    sealed class Sequence : Node
    {
        public Sequence(IReadOnlyList<Node> items) => Items = items;
        internal IReadOnlyList<Node> Items { get; }
    }

    sealed class Alternation : Node
    {
        public Alternation(IReadOnlyList<Node> alternatives) => Alternatives = alternatives;
        internal IReadOnlyList<Node> Alternatives { get; }
    }

    /// <summary>
    /// Least and Most are inclusive counts. Most is int.MaxValue for *, + and {n,}.
    /// </summary>
    sealed class Repeat : Node
    {
        public Repeat(Node item, int least, int most) { Item = item; Least = least; Most = most; }
        internal Node Item { get; }
        internal int Least { get; }
        internal int Most { get; }
    }

    enum AssertionKind { Start, End, WordBoundary, NotWordBoundary }
    sealed class Assertion : Node
    {
        public Assertion(AssertionKind kind) => this.kind = kind;
        readonly AssertionKind kind;

        /// <summary>
        /// The fallback arm covers NotWordBoundary, which is simply the negation of the
        /// mode-dependent boundary test.
        /// </summary>
        internal bool Holds(Subject subject, int at) => kind switch
        {
            AssertionKind.Start => at == 0,
            AssertionKind.End => at == subject.Count,
            AssertionKind.WordBoundary => subject.IsWordBoundary(at),
            _ => !subject.IsWordBoundary(at),
        };
    }

    enum BuiltinKind { Digit, Whitespace, Word, Letter, DecimalNumber, SpaceSeparator, AnyButNewline }
    /// <summary>
    /// A shorthand class or Unicode property, optionally negated. Negation is applied in Holds by
    /// comparing with `negated`, so the \D of "x" is true.
    /// </summary>
    sealed class Builtin : Node
    {
        public Builtin(BuiltinKind kind, bool negated)
        {
            this.kind = kind;
            this.negated = negated;
        }
        readonly BuiltinKind kind;
        readonly bool negated;

        internal bool Holds(string character) => Test(character) != negated;

        /// <summary>
        /// Letter, DecimalNumber and SpaceSeparator look only at the first scalar of the cluster.
        /// An 'e' followed by a combining accent therefore counts as a letter.
        /// </summary>
        bool Test(string character) => kind switch
        {
            BuiltinKind.Digit => SwiftText.IsNumber(character),
            BuiltinKind.Whitespace => SwiftText.IsWhitespace(character),
            BuiltinKind.Word => IsWordCharacter(character),
            BuiltinKind.Letter => FirstCategory(character) is UnicodeCategory.UppercaseLetter
                or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter,
            BuiltinKind.DecimalNumber => FirstCategory(character) == UnicodeCategory.DecimalDigitNumber,
            BuiltinKind.SpaceSeparator => FirstCategory(character) == UnicodeCategory.SpaceSeparator,
            _ => !SwiftText.IsNewline(character),
        };

        /// <summary>
        /// True for '_', for clusters SwiftText treats as numbers, and for clusters whose first
        /// scalar is alphabetic. Both word boundary modes and \w rely on it.
        /// </summary>
        internal static bool IsWordCharacter(string character) =>
            character == "_" || SwiftText.IsNumber(character) || UnicodeProperties.IsAlphabetic(IcuRegexSemantics.CodePointAt(character, 0).CodePoint);

        static UnicodeCategory FirstCategory(string character) => CharUnicodeInfo.GetUnicodeCategory(IcuRegexSemantics.CodePointAt(character, 0).CodePoint);
    }

    sealed class CharacterClass : Node
    {
        public CharacterClass(
            IReadOnlyList<Literal> literals,
            IReadOnlyList<(int Lower, int Upper)> ranges,
            IReadOnlyList<Builtin> builtins,
            bool negated)
        {
            this.literals = literals;
            this.ranges = ranges;
            this.builtins = builtins;
            this.negated = negated;
        }
        readonly IReadOnlyList<Literal> literals;
        readonly IReadOnlyList<(int Lower, int Upper)> ranges;
        readonly IReadOnlyList<Builtin> builtins;
        readonly bool negated;

        internal bool Contains(Subject subject, int at) => Member(subject, at) != negated;

        // A class is one character here: it matches a cluster whole.
        bool Member(Subject subject, int at)
        {
            // Members are checked in the order literals, builtins, ranges, and the first hit
            // decides. Negation is applied afterwards by Contains.
            foreach (var literal in literals) if (subject.Equals(at, literal)) return true;
            var character = subject.Characters[at];
            foreach (var builtin in builtins) if (builtin.Holds(character)) return true;
            if (ranges.Count == 0) return false;
            var scalar = IcuRegexSemantics.CodePointAt(character, 0);
            // Ranges apply only to clusters made of one scalar. A decomposed "é" (e plus a
            // combining mark) never falls in [a-z].
            if (scalar.Width != character.Length) return false;
            foreach (var (lower, upper) in ranges)
            {
                if (scalar.CodePoint >= lower && scalar.CodePoint <= upper) return true;
                // Case folding widens each range. With case-insensitive matching, [A-Z] accepts
                // "q" because its uppercase "Q" is in the range.
                if (subject.CaseInsensitive)
                {
                    var loweredScalar = IcuRegexSemantics.CodePointAt(SwiftText.Lowercased(character), 0).CodePoint;
                    var upperScalar = IcuRegexSemantics.CodePointAt(SwiftText.Uppercased(character), 0).CodePoint;
                    if ((loweredScalar >= lower && loweredScalar <= upper) || (upperScalar >= lower && upperScalar <= upper)) return true;
                }
            }
            return false;
        }
    }

    // Translates a pattern token by token; anything outside the supported grammar is refused.
    sealed class Parser
    {
        readonly string pattern;
        /// <summary>
        /// Cursor in UTF-16 units into the pattern, shared by all the recursive-descent methods and
        /// advanced only past consumed input.
        /// </summary>
        int position;

        public Parser(string pattern) => this.pattern = pattern;

        /// <summary>
        /// ParseAlternation stops at ')', so an unmatched ')' at the top level is reported here as
        /// unexpected.
        /// </summary>
        internal Node Parse()
        {
            var node = ParseAlternation();
            if (position != pattern.Length) throw new FormatException($"unexpected '{pattern[position]}' at {position} in {pattern}");
            return node;
        }

        /// <summary>
        /// Alternation binds loosest: "ab|cd" yields two sequences, "ab" and "cd".
        /// </summary>
        Node ParseAlternation()
        {
            var alternatives = new List<Node> { ParseSequence() };
            while (position < pattern.Length && pattern[position] == '|')
            {
                position++;
                alternatives.Add(ParseSequence());
            }
            return alternatives.Count == 1 ? alternatives[0] : new Alternation(alternatives);
        }

        /// <summary>
        /// Stops at '|' or ')' without consuming them. An empty branch, as in "a|", becomes a
        /// Sequence with no items, which matches the empty string.
        /// </summary>
        Node ParseSequence()
        {
            var items = new List<Node>();
            while (position < pattern.Length && pattern[position] != ')' && pattern[position] != '|')
            {
                // A quantifier binds to the atom just before it. In "ab*", only b is repeated.
                items.Add(ParseQuantified(ParseAtom()));
            }
            return items.Count == 1 ? items[0] : new Sequence(items);
        }

        Node ParseQuantified(Node atom)
        {
            if (position >= pattern.Length) return atom;
            int least, most;
            switch (pattern[position])
            {
                case '*': least = 0; most = int.MaxValue; position++; break;
                case '+': least = 1; most = int.MaxValue; position++; break;
                case '?': least = 0; most = 1; position++; break;
                // If the braces are not a valid count, the atom is returned with position
                // unchanged. ParseAtom then meets '{' and refuses it, so "a{x}" is an error.
                case '{' when TryBraces(out least, out most): break;
                default: return atom;
            }

            // A second quantifier character right after the first is refused. A third form such as
            // "a**" fails instead in ParseAtom.
            if (position < pattern.Length && pattern[position] is '+' or '?')
                throw new FormatException("lazy or possessive quantifier in " + pattern);

            return new Repeat(atom, least, most);
        }

        /// <summary>
        /// Accepts {n}, {n,} and {n,m}. NumberStyles.None rejects signs and spaces, and an empty
        /// lower bound as in {,3} or a value beyond int fails TryParse. Position moves past '}'
        /// only on success.
        /// </summary>
        bool TryBraces(out int least, out int most)
        {
            least = most = 0;
            var close = pattern.IndexOf('}', position);
            if (close < 0) return false;
            var body = pattern[(position + 1)..close];
            var comma = body.IndexOf(',');
            if (comma < 0)
            {
                if (!int.TryParse(body, NumberStyles.None, CultureInfo.InvariantCulture, out least)) return false;
                most = least;
            }
            else
            {
                if (!int.TryParse(body[..comma], NumberStyles.None, CultureInfo.InvariantCulture, out least)) return false;
                var upper = body[(comma + 1)..];
                if (upper.Length == 0) most = int.MaxValue;
                else if (!int.TryParse(upper, NumberStyles.None, CultureInfo.InvariantCulture, out most)) return false;
            }
            position = close + 1;
            return true;
        }

        Node ParseAtom()
        {
            var c = pattern[position];
            switch (c)
            {
                // Plain and "(?:" groups both only group; neither captures. Any other "(?" form is
                // refused.
                case '(':
                    position++;
                    if (pattern.AsSpan(position).StartsWith("?:".AsSpan())) position += 2;
                    else if (position < pattern.Length && pattern[position] == '?') throw new FormatException("unsupported group in " + pattern);
                    var inner = ParseAlternation();
                    Expect(')');
                    return inner;
                case '[':
                    return ParseClass();
                case '.':
                    position++;
                    return new Builtin(BuiltinKind.AnyButNewline, false);
                case '^':
                    position++;
                    return new Assertion(AssertionKind.Start);
                case '$':
                    position++;
                    return new Assertion(AssertionKind.End);
                case '\\':
                    position++;
                    return ParseEscape(false) ?? throw new FormatException("\\b outside its place in " + pattern);
                // These characters cannot start an atom. '{' reaches here only when TryBraces did
                // not accept it as a count.
                case ')' or '*' or '+' or '?' or ']' or '{' or '}':
                    throw new FormatException($"unexpected '{c}' at {position} in {pattern}");
                default:
                    return new Literal(TakeCharacter());
            }
        }

        /// <summary>
        /// Takes a whole grapheme cluster, so a pattern literal lines up with one subject cluster.
        /// </summary>
        string TakeCharacter()
        {
            var length = SwiftText.CharacterLength(pattern, position);
            var character = pattern.Substring(position, length);
            position += length;
            return character;
        }

        /// <summary>
        /// Inside a class, \b and \B skip their cases and are refused below as unsupported letter
        /// escapes. For \p and \P, only the names L, Nd and Zs are known, and the uppercase form
        /// negates.
        /// </summary>
        Node ParseEscape(bool inClass)
        {
            if (position >= pattern.Length) throw new FormatException("trailing \\ in " + pattern);
            var c = pattern[position++];
            switch (c)
            {
                case 'd': return new Builtin(BuiltinKind.Digit, false);
                case 'D': return new Builtin(BuiltinKind.Digit, true);
                case 's': return new Builtin(BuiltinKind.Whitespace, false);
                case 'S': return new Builtin(BuiltinKind.Whitespace, true);
                case 'w': return new Builtin(BuiltinKind.Word, false);
                case 'W': return new Builtin(BuiltinKind.Word, true);
                case 'b' when !inClass: return new Assertion(AssertionKind.WordBoundary);
                case 'B' when !inClass: return new Assertion(AssertionKind.NotWordBoundary);
                case 'P' or 'p':
                {
                    Expect('{');
                    var close = pattern.IndexOf('}', position);
                    var name = pattern[position..close];
                    position = close + 1;
                    var kind = name switch
                    {
                        "L"  => BuiltinKind.Letter,
                        "Nd" => BuiltinKind.DecimalNumber,
                        "Zs" => BuiltinKind.SpaceSeparator,
                        _ => throw new FormatException("unsupported property " + name + " in " + pattern),
                    };
                    return new Builtin(kind, c == 'P');
                }
                case 'n': return new Literal("\n");
                case 'r': return new Literal("\r");
                case 't': return new Literal("\t");
            }
            // An escaped letter or digit that is not recognised above is refused; any other escaped
            // character stands for itself.
            if (char.IsAsciiLetterOrDigit(c)) throw new FormatException($"unsupported escape \\{c} in {pattern}");
            // Steps back onto the escaped character so it is read as a full cluster. For example,
            // "\." becomes the literal ".".
            position--;
            return new Literal(TakeCharacter());
        }

        /// <summary>
        /// A '^' right after '[' negates the class. "[]" parses as an empty class, which matches
        /// nothing, or any cluster when negated. A missing ']' fails in Expect.
        /// </summary>
        Node ParseClass()
        {
            Expect('[');
            var negated = false;
            if (position < pattern.Length && pattern[position] == '^')
            {
                negated = true;
                position++;
            }
            var literals = new List<Literal>();
            var ranges = new List<(int Lower, int Upper)>();
            var builtins = new List<Builtin>();
            while (position < pattern.Length && pattern[position] != ']')
            {
                Node member;
                if (pattern[position] == '\\')
                {
                    position++;
                    member = ParseEscape(true);
                }
                else
                {
                    member = new Literal(TakeCharacter());
                }
                // A '-' forms a range only after a literal and before a character other than ']'.
                // "[a-]" therefore holds the literals a and -, and "[\d-x]" holds \d, - and x.
                if (member is Literal lower && position + 1 < pattern.Length && pattern[position] == '-' && pattern[position + 1] != ']')
                {
                    position++;
                    // The tuple moves position past the backslash before ParseEscape runs. An
                    // escaped upper bound must come out as a literal, such as \n.
                    var upper = pattern[position] == '\\'
                        ? (position++, ParseEscape(true)).Item2 as Literal ?? throw new FormatException("range to a class in " + pattern)
                        : new Literal(TakeCharacter());
                    // Bounds are stored as scalars without an order check. A range written z-a is
                    // kept and never contains a scalar.
                    ranges.Add((Scalar(lower.Character), Scalar(upper.Character)));
                }
                else switch (member)
                {
                    case Literal literal: literals.Add(literal); break;
                    case Builtin builtin: builtins.Add(builtin); break;
                    default: throw new FormatException("unsupported class member in " + pattern);
                }
            }
            Expect(']');
            return new CharacterClass(literals, ranges, builtins, negated);
        }

        /// <summary>
        /// Range bounds must be single scalars. A multi-scalar cluster bound is refused here.
        /// </summary>
        int Scalar(string character)
        {
            var scalar = IcuRegexSemantics.CodePointAt(character, 0);
            if (scalar.Width != character.Length) throw new FormatException("range bound of more than one scalar in " + pattern);
            return scalar.CodePoint;
        }

        void Expect(char unit)
        {
            if (position >= pattern.Length || pattern[position] != unit) throw new FormatException($"expected '{unit}' at {position} in {pattern}");
            position++;
        }
    }

    /// <summary>
    /// Simple is used by RangeOf and Matches. Default applies when Of is called without a mode, and
    /// defers interior boundaries to SwiftWordBoundaries.
    /// </summary>
    internal enum WordBoundaryKind { Default, Simple }
}
