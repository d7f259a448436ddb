/*
 * Turns the accessibility tree of a mail web page into prompt context and memory evidence, limited
 * to the thread around the focused reply field. MessagesList first finds the thread: an enclosing
 * content list, then an ancestor that owns message rows, then the window's content list with the
 * most timestamped rows. Each message row gives a sender from its first image description and a
 * body from filtered static text. The sender becomes "[USER]" when IsUserHead matches the identity
 * read from the account button. ExtractContext renders SENDER|MESSAGE lines, while ReadMail builds
 * participant evidence that is cached per ProviderRead so the memory getters share one read.
 * SuppressesProactive runs before every memory read.
 */
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace QuareLia.Windows.Context;

/// <summary>
/// Supplies only the selected Yahoo Mail draft's own `content-list` thread.
/// Other threads, folders, search results, and the account switcher never
/// enter the prompt.
/// </summary>
internal sealed class YahooMailContextProvider(Func<string>? systemUserName = null) : IAppContextProvider
{
    /// <summary>
    /// Called again on each UserIdentityIn call that asks for the system name, so that name is read
    /// when needed and not at construction.
    /// </summary>
    private readonly Func<string> systemUserName = systemUserName ?? (() => SystemAccountName.Current);

    /// <summary>
    /// Returns false for every application and signal set.
    /// </summary>
    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) => false;

    public IReadOnlySet<string> SupportedHosts { get; } = new HashSet<string>(StringComparer.Ordinal) { "mail.yahoo.com" };

    public bool RequiresConfirmedEmptyDraft => true;

    public AppBehaviorOverrides BehaviorOverrides { get; } = new(Proactive: new(false),
        Rendering: new(CmIndependentRenders: true),
        Placeholder: new(PlaceholderProfile.Standard));

    public WindowsHostOverrides HostOverrides { get; } = new(
        Apply: new(RichParagraphViaHtmlClipboard: true, YahooWholeParagraphPlainReplace: true, SkipForcedRefresh: true, CmUseScaledCaretPrefixCount: true, CmUseAppKitOffset: true, CmInjectLeadingContext: true));

    /// <summary>
    /// A header timestamp frame shorter than this disables the header-line test in ExtractBody.
    /// </summary>
    private const double MinimumMeasurableLineHeight = 4;
    /// <summary>
    /// One or two digits, a colon or dot, then two digits, with no digit on either side: "9:41" and
    /// "14.05" match, but "123:45" and "9:415" do not.
    /// </summary>
    private const string TimePattern = @"(?<!\d)\d{1,2}[:.]\d{2}(?!\d)";
    /// <summary>
    /// Five or more hyphens in a row count as a forwarded-message separator in the draft.
    /// </summary>
    private const string ForwardedSeparatorPattern = "-{5,}";

    /// <summary>
    /// Needs both a root and a focused element; a read missing either gives an empty context.
    /// </summary>
    public string ExtractContext(ProviderRead read) =>
        read.Tree is { Root: { } window, Focused: { } focused } ? ExtractContext(window, focused) : "";

    string ExtractContext(AccessibilityElement window, AccessibilityElement focused)
    {
        // Without a thread list there is nothing to supply, so folders and search results never
        // produce context.
        if (MessagesList(focused, window) is not { } list) return "";
        var identity = UserIdentityIn(window);
        var chips = RecipientChips(focused, list);
        var turns = new List<(string Sender, string Body)>();
        // IsMessageRow drops the row that holds the focused field, so the draft being written
        // never appears as a turn.
        foreach (var row in list.Children.Where(row => IsMessageRow(row, focused)))
            if (Message(row, identity, chips) is (_, { Length: > 0 }) message) turns.Add(message);
        if (turns.Count == 0) return "";
        // All-caps tokens of four or more letters that appear in at least three distinct bodies
        // are treated as repeated banners and removed from every body.
        var banners = RepeatedAllCapsTokens(turns.Select(turn => turn.Body), 3);
        var lines = new List<string> { "SENDER|MESSAGE" };
        foreach (var (sender, body) in turns)
        {
            // The regex pass is skipped when no banner qualified; a body emptied by stripping is
            // dropped.
            var text = banners.Count == 0 ? body : Stripping(banners, body);
            if (text.Length == 0) continue;
            var line = ContextGrammar.Line(sender, text);
            // Each line is compared only with the one before it, so consecutive identical turns
            // collapse to one line, while repeats further apart stay.
            if (!SwiftText.CanonicallyEqual(line, lines[^1])) lines.Add(line);
        }
        // If only the header line remains, the result is empty rather than a bare header.
        return lines.Count <= 1 ? "" : string.Join("\n", lines);
    }

    /// <summary>
    /// True only when at least one timestamped row outside the focused field exists in the thread
    /// list.
    /// </summary>
    public bool IsComposingReply(ProviderRead read) =>
        read.Tree?.Focused is { } focused
            && MessagesList(focused, focused.Window!) is { } list
            && list.Children.Any(row => IsMessageRow(row, focused));

    public bool SuppressesProactive(ProviderRead read, string? body)
    {
        // With no focused element nothing is suppressed; the checks below need the focused field
        // to locate the thread.
        if (read.Tree?.Focused is not { } focused) return false;
        // The draft text is checked first, so a forwarded draft is suppressed even when a thread
        // is present; a null body skips this check.
        if (body is not null && IcuRegex.IsMatch(body, ForwardedSeparatorPattern))
        {
            DevelopmentDiagnostics.DevNoticeLineFor("yahoo-ctx", () => "suppressesProactive: suppress (forwarded-body separator in draft)");
            return true;
        }
        // A composer with no message rows above it, such as a fresh compose window, is also
        // suppressed.
        if (MessagesList(focused, focused.Window!) is not { } list || !list.Children.Any(row => IsMessageRow(row, focused)))
        {
            DevelopmentDiagnostics.DevNoticeLineFor("yahoo-ctx", () => "suppressesProactive: suppress (no thread above composer)");
            return true;
        }
        return false;
    }

    public ChatKind? MemoryChatKind(ProviderRead read) => MailReadOf(read).Kind;
    public string? MemoryChatPerson(ProviderRead read) => MailReadOf(read).Person;

    /// <summary>
    /// Keyed by the ProviderRead reference, so an entry lives only as long as that read and
    /// MemoryChatKind and MemoryChatPerson reuse one ReadMail result.
    /// </summary>
    readonly ConditionalWeakTable<ProviderRead, MemoryChatEvidence.MailRead> mailReads = new();

    MemoryChatEvidence.MailRead MailReadOf(ProviderRead read) => mailReads.GetValue(
        read,
        ReadMail);

    MemoryChatEvidence.MailRead ReadMail(ProviderRead read)
    {
        // The focused field's value is the draft body passed to SuppressesProactive; a suppressed
        // read yields MailRead.None.
        if (read.Tree?.Focused is not { } focused || SuppressesProactive(read, focused.Value))
            return MemoryChatEvidence.MailRead.None;
        var window = read.Tree.Root ?? focused.Window!;
        if (MessagesList(focused, window) is not { } list)
            return MemoryChatEvidence.MailRead.None;
        // Only the account button's name and email identify the user here; the system account name
        // is left out of memory evidence.
        var identity = UserIdentityIn(window, withSystemName: false);
        var chips = RecipientChips(focused, list);
        var receives = new List<MemoryChatEvidence.MailParty>();
        // Recipients are the chips that IsUser does not match; a chip whose address equals the
        // known email is excluded even if its name differs.
        foreach (var chip in chips)
            if (!identity.IsUser(chip.Name, chip.Address))
                if (MemoryChatEvidence.MailParty.Of(chip.Name, chip.Address) is { } party) receives.Add(party);
        // Counts every row with a non-empty body, the user's own messages included.
        var resolvableBodies = 0;
        var sends = new List<MemoryChatEvidence.MailParty>();
        // Seeded with the account party when MailParty.Of accepts it; OfType drops a null result,
        // leaving the list empty.
        var authors = new List<MemoryChatEvidence.MailParty>(
            new[] { MemoryChatEvidence.MailParty.Of(identity.AccountName, identity.Email) }.OfType<MemoryChatEvidence.MailParty>());
        foreach (var row in list.Children.Where(row => IsMessageRow(row, focused)))
        {
            var head = SenderName(row);
            // A row whose head is judged to be the user adds that head as another author name, so
            // alternate spellings of the user are collected.
            if (head is not null && IsUserHead(row, head, identity, chips))
                if (MemoryChatEvidence.MailParty.Of(head, null) is { } self) authors.Add(self);
            if (Message(row, identity, chips) is (var sender, { Length: > 0 } _))
            {
                resolvableBodies++;
                // Senders exclude the user's own rows, which Message has already relabelled
                // "[USER]".
                if (sender != "[USER]" && MemoryChatEvidence.MailParty.Of(sender, null) is { } party) sends.Add(party);
            }
        }
        var kind = MemoryChatEvidence.MailKind(receives, sends, resolvableBodies, identity.Email is not null, authors);
        // The person is chosen from the same non-user chips as the recipients, keeping names
        // paired with addresses.
        var others = new List<(string? Name, string Address)>();
        others.AddRange(chips.Where(chip => !identity.IsUser(chip.Name, chip.Address)));
        return new(kind, MemoryChatEvidence.MailPerson(others));
    }

    public string? MemoryChatName(ProviderRead read)
    {
        // Returns null under the same suppression rules as ReadMail, so no name is produced for
        // forwarded drafts or threadless composers.
        if (read.Tree?.Focused is not { } focused || SuppressesProactive(read, focused.Value))
            return null;
        var window = read.Tree.Root ?? focused.Window!;
        // A name needs a thread list, a subject heading and at least one recipient chip; the first
        // chip names the other party.
        if (MessagesList(focused, window) is not { } list
            || ThreadSubject(focused, list) is not { } subject
            || RecipientChips(focused, list) is not [var other, ..])
            return null;
        var (raw, address) = other;
        // Uses the collapsed display name when the chip has one, else the bare address; an empty
        // result gives null.
        var who = raw is { } given ? MemoryChatEvidence.Collapsed(given) : address;
        return who is { Length: > 0 } ? $"{subject} — {who}" : null;
    }

    public string? MemoryThreadHeading(ProviderRead read)
    {
        if (read.Tree?.Focused is not { } focused) return null;
        var window = read.Tree.Root ?? focused.Window!;
        // The subject search starts from the list itself, so only landmarks enclosing the list are
        // considered.
        return MessagesList(focused, window) is { } list ? ThreadSubject(list, list) : null;
    }

    /// The open thread's own heading: the first heading inside a main
    /// landmark above the message list that differs from the landmark's
    /// own title and description.
    static string? ThreadSubject(AccessibilityElement from, AccessibilityElement list)
    {
        // Walks outward through the ancestors; if the nearest main landmark has no usable heading,
        // the next enclosing landmark is tried.
        for (var node = from.Parent; node is not null; node = node.Parent)
        {
            if (node.Subrole != "AXLandmarkMain") continue;
            // The landmark's own non-empty title and description, collapsed, are excluded so the
            // page or section label is not taken for the subject.
            var own = new[] { node.Title, node.Description }.Select(text => MemoryChatEvidence.Collapsed(text ?? "")).Where(text => text.Length > 0).ToList();
            string? found = null;
            void Visit(AccessibilityElement element, int depth)
            {
                // Stops at the first heading found, below depth 40, and never descends into the
                // message list, so headings inside messages are ignored.
                if (found is not null || depth > 40 || ReferenceEquals(element, list)) return;
                if (element.Role == "AXHeading")
                {
                    // Removes every "^_" sequence before collapsing; a heading that is empty
                    // afterwards is skipped.
                    var text = MemoryChatEvidence.Collapsed((element.Title ?? "").Replace("^_", "", StringComparison.Ordinal));
                    if (text is { Length: > 0 } && !own.Contains(text, StringComparer.Ordinal)) found = text;
                }
                foreach (var child in element.Children) Visit(child, depth + 1);
            }
            Visit(node, 0);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Used to treat no-break spaces as whitespace in RecipientIsSelfReferent and CleanBody.
    /// </summary>
    static readonly string NoBreakSpace = "\u00A0";

    /// Recipient chips near the composer: descriptions ending in a bracketed
    /// address, searched up to 12 levels above the focused field and never
    /// inside the message list.
    static List<(string? Name, string Address)> RecipientChips(AccessibilityElement focused, AccessibilityElement list)
    {
        var chips = new List<string>();
        var node = focused.Parent;
        // Widens the search one ancestor at a time and stops at the first level that yields any
        // chip, after 12 levels, or on reaching the list.
        for (var levels = 0; node is not null && chips.Count == 0 && levels < 12 && !ReferenceEquals(node, list); levels++, node = node.Parent)
            Visit(node, 0);
        return chips.Select(chip =>
        {
            // Removes the trailing angle-bracketed address; a label of only whitespace, as in a
            // bare "<local@domain>", leaves the name null.
            var label = IcuRegex.Replace(chip, @"\s*<[^<>]*>\s*$", "");
            var name = SwiftText.TrimmingWhitespaces(label).Length == 0 ? null : label;
            return (name, MemoryChatEvidence.BareAddress(chip));
        }).ToList();

        void Visit(AccessibilityElement element, int depth)
        {
            // Each subtree search is limited to 12 levels below the ancestor being visited.
            if (depth >= 12) return;
            // The description must end with angle brackets around one address with no whitespace;
            // image elements are ignored.
            if (element.Description is { } description
                && element.Role != "AXImage"
                && IcuRegex.IsMatch(description, @"<[^<>@\s]+@[^<>\s]+>\s*$"))
            {
                chips.Add(description);
                // A matching element is not searched further, so nested descriptions under one
                // chip are not counted twice.
                return;
            }
            foreach (var child in element.Children) Visit(child, depth + 1);
        }
    }

    /// The thread's message list: the enclosing content list or row-owning
    /// container, else the window's content list with the most timestamped rows.
    static AccessibilityElement? MessagesList(AccessibilityElement focused, AccessibilityElement window)
    {
        // Priority 0: enclosing AXContentList that already holds timestamped rows.
        if (EnclosingContentList(focused) is { } enclosing) return enclosing;

        // Priority 1: nearest ancestor that owns message rows.
        if (EnclosingThreadContainer(focused) is { } threadContainer) return threadContainer;

        // Fallback: the content list in the window with the most timestamped rows.
        AccessibilityElement? best = null;
        // Starting at zero means a content list without any timestamped child can never be chosen.
        var bestCount = 0;
        ForEachElement(window, 0, element =>
        {
            if (element?.Role != "AXList" || element.Subrole != "AXContentList") return;
            var count = element.Children.Count(HasTimestamp);
            // Strictly greater keeps the first list in pre-order when two lists tie.
            if (count <= bestCount) return;
            best = element;
            bestCount = count;
        });
        return bestCount >= 1 ? best : null;
    }

    /// <summary>
    /// Accepts an ancestor content list only if some child holds a timestamp somewhere in its
    /// subtree.
    /// </summary>
    static AccessibilityElement? EnclosingContentList(AccessibilityElement element) =>
        WebProviderSupport.NearestAncestor(element, 80, candidate => candidate.Role == "AXList"
                                                  && candidate.Subrole == "AXContentList"
                                                  && candidate.Children.Any(HasTimestamp));

    /// <summary>
    /// Checks each ancestor's children against the original focused element, so the row around the
    /// composer never counts.
    /// </summary>
    static AccessibilityElement? EnclosingThreadContainer(AccessibilityElement element) =>
        WebProviderSupport.NearestAncestor(element, 80, candidate => candidate.Children.Any(row => IsMessageRow(row, element)));

    /// <summary>
    /// A row qualifies if any static text in it is a bare timestamp and it does not hold the
    /// focused element.
    /// </summary>
    static bool IsMessageRow(AccessibilityElement row, AccessibilityElement focused) => HasTimestamp(row) && !Contains(row, focused);

    /// <summary>
    /// Compares by reference and searches the whole subtree without a depth limit.
    /// </summary>
    static bool Contains(AccessibilityElement root, AccessibilityElement target) =>
        ReferenceEquals(root, target) || root.Children.Any(child => Contains(child, target));

    static (string Sender, string Body)? Message(AccessibilityElement row, UserIdentity identity, IReadOnlyList<(string? Name, string Address)> chips)
    {
        // A row without a sender or with an empty body yields null, so it adds no turn and no
        // resolvable body.
        if (SenderName(row) is not { } head) return null;
        var body = ExtractBody(row);
        return body.Length == 0 ? null : (IsUserHead(row, head, identity, chips) ? "[USER]" : head, body);
    }

    /// Precedence: an address — the head's own, or that of the recipient chip
    /// the head names — decides when the user's email is known; otherwise the
    /// head must match the user's names and the row must not read as
    /// self-referent.
    static bool IsUserHead(AccessibilityElement row, string head, UserIdentity identity, IReadOnlyList<(string? Name, string Address)> chips)
    {
        // When the head is not itself an address, the address comes from the first chip whose
        // comparable name equals the head; with no such chip the tuple default gives a null
        // address.
        var shown = MemoryChatEvidence.Comparable(head);
        var address = MemoryChatEvidence.BareAddress(head)
            ?? chips.FirstOrDefault(chip => chip.Name is not null && MemoryChatEvidence.Comparable(chip.Name) == shown).Address;
        // A known address and a non-empty user email decide the answer on their own, so the name
        // rules below are never consulted.
        if (address is { } mailbox && identity.Email is { Length: > 0 })
            return SwiftText.ComparesSameIgnoringCase(mailbox, identity.Email);
        return identity.Matches(head) && !RecipientIsSelfReferent(row);
    }

    /// True when the first text after a "To…:" label is a short,
    /// all-lowercase word.
    static bool RecipientIsSelfReferent(AccessibilityElement row)
    {
        // seenTo stays set across elements until real text follows the "To…:" label, so label and
        // value may sit in separate nodes.
        var seenTo = false;
        var result = false;
        void Visit(AccessibilityElement element)
        {
            if (result) return;
            // Example: "To:" then "me" gives true; "To:" then "Team" fails the lowercase test and
            // clears seenTo, so later texts are not checked.
            if (element.Role == "AXStaticText" && element.Value is { } raw)
            {
                var text = SwiftText.TrimmingWhitespaces(raw);
                if (SwiftText.HasPrefix(text, "To") && SwiftText.HasSuffix(text, ":")) seenTo = true;
                else if (seenTo && text.Length > 0)
                {
                    // Text made only of whitespace or no-break spaces leaves seenTo set, so the
                    // next text is the one tested.
                    if (!SwiftText.Characters(text).All(character => SwiftText.IsWhitespace(character) || character == NoBreakSpace))
                    {
                        // Three characters or fewer that equal their own lowercase form count;
                        // digits pass the lowercase test too.
                        var trimmed = SwiftText.TrimmingWhitespaces(text);                        if (trimmed.Length > 0 && SwiftText.Count(trimmed) <= 3 && SwiftText.CanonicallyEqual(trimmed, SwiftText.Lowercased(trimmed))) result = true;
                        seenTo = false;
                    }
                }
            }
            foreach (var child in element.Children) Visit(child);
        }
        Visit(row);
        return result;
    }

    static string? SenderName(AccessibilityElement row)
    {
        // Takes the first image description in pre-order whose trimmed length is at least two
        // characters; shorter ones, such as single initials, are passed over.
        string? found = null;
        void Visit(AccessibilityElement element)
        {
            if (found is not null) return;
            if (element.Role == "AXImage" && element.Description is { } raw)
            {
                var text = SwiftText.TrimmingWhitespacesAndNewlines(raw);
                if (SwiftText.Count(text) >= 2)
                {
                    found = text;
                    return;
                }
            }
            foreach (var child in element.Children) Visit(child);
        }
        Visit(row);
        return found;
    }

    static string ExtractBody(AccessibilityElement row)
    {
        // Consecutive static texts that ContinuesInline joins are gathered into piece; Flush moves
        // each trimmed piece into parts.
        var parts = new List<string>();
        var stop = false;
        StringBuilder? piece = null;
        AccessibilityElement? lastText = null;
        // A row without a frame has width zero, which turns off the preview and off-canvas tests
        // below.
        var rowFrame = row.Frame ?? default;
        var rowWidth = rowFrame.Width;
        // Found once per row; texts sharing the header line with this timestamp are treated as
        // header, not body.
        var headerStamp = HeaderTimestampFrame(row);
        void Flush()
        {
            if (piece is null) return;
            var text = SwiftText.TrimmingWhitespacesAndNewlines(piece.ToString());
            piece = null;
            if (text.Length > 0) parts.Add(text);
        }
        // Collapsed history previews span most of the row's width; narrower
        // buttons are chrome.
        bool IsCollapsedPreview(AccessibilityElement element) =>
            rowWidth > 0 && element.Frame is { } frame && frame.Width / rowWidth >= 0.6;
        // Text whose frame lies wholly left or right of the row is off canvas.
        bool IsOffCanvas(AccessibilityElement element) =>
            rowWidth > 0 && element.Frame is { } frame
            && (frame.MaxX <= rowFrame.MinX || frame.MinX >= rowFrame.MaxX);
        // Example: a stamp at Y 100 with height 20 has midpoint 110; an element with midpoint 125
        // is 15 away, under 20, so it is skipped.
        bool IsOnHeaderLine(AccessibilityElement element) =>
            headerStamp is { Height: >= MinimumMeasurableLineHeight } stamp
            && element.Frame is { } frame
            && Math.Abs(MidY(frame) - MidY(stamp)) < stamp.Height;
        void Visit(AccessibilityElement element)
        {
            if (stop) return;
            switch (element.Role)
            {
                // Buttons narrower than 60 percent of the row are skipped along with their
                // children; with a 500-wide row, a 320-wide button (0.64) is descended instead.
                case "AXButton" or "AXMenuButton" when !IsCollapsedPreview(element):
                case "AXListMarker":
                case "AXCheckBox":
                case "AXTextArea":
                case "AXComboBox":
                case "AXMenuItem":
                case "AXPopUpButton":
                case "AXImage":
                case "AXTextField":
                case "AXHeading":
                    break;
                // Reached only for wide buttons, whose text is read as part of the body.
                case "AXButton" or "AXMenuButton":
                    foreach (var child in element.Children) Visit(child);
                    break;
                case "AXStaticText":
                {
                    var text = element.Value is { } raw ? SwiftText.TrimmingWhitespacesAndNewlines(raw) : "";
                    // lastText updates for every static text, even skipped ones, so continuation
                    // is always judged against the element just before.
                    var continues = piece is not null && WindowText.ContinuesInline(lastText, element);
                    lastText = element;
                    if (continues && !ContainsQuotedAddress(text))
                    {
                        // The raw value is appended untrimmed, keeping the spacing between inline
                        // fragments.
                        piece!.Append(element.Value);
                        break;
                    }
                    Flush();
                    if (text.Length == 0) break;
                    // Texts two points wide or narrower are dropped.
                    if ((element.Frame?.Width ?? 0) <= 2) break;
                    if (IsOffCanvas(element)) break;
                    // A "<…@…>" text ends collection for the whole row, excluding that text; later
                    // texts, whatever they hold, never reach the body.
                    if (ContainsQuotedAddress(text)) stop = true;
                    else if (IsTimestampText(text)) break;
                    else if (HasTimestampSibling(element)) break;
                    else if (IsOnHeaderLine(element)) break;
                    else piece = new(element.Value);
                    break;
                }
                default:
                    foreach (var child in element.Children) Visit(child);
                    break;
            }
        }
        Visit(row);
        // Flushes the last open piece; the parts are joined with single spaces before cleaning.
        Flush();
        return CleanBody(string.Join(" ", parts));
    }

    /// Vertical centre of a frame — the "header line" the timestamp sits on.
    static double MidY(ElementFrame frame) => frame.Y + frame.Height / 2;

    /// <summary>
    /// Returns the frame of the first bare-timestamp text in pre-order, or null when none exists or
    /// it has no frame.
    /// </summary>
    static ElementFrame? HeaderTimestampFrame(AccessibilityElement row)
    {
        ElementFrame? found = null;
        void Visit(AccessibilityElement element)
        {
            if (found is not null) return;
            if (element.Role == "AXStaticText" && element.Value is { } raw && IsBareTimestamp(raw))
            {
                found = element.Frame;
                return;
            }
            foreach (var child in element.Children) Visit(child);
        }
        Visit(row);
        return found;
    }

    /// <summary>
    /// Only direct siblings under the same parent are checked.
    /// </summary>
    static bool HasTimestampSibling(AccessibilityElement element) =>
        element.Parent is { } parent && parent.Children.Any(sibling =>
            !ReferenceEquals(sibling, element)
            && sibling.Role == "AXStaticText"
            && sibling.Value is { } raw && IsBareTimestamp(raw));

    UserIdentity UserIdentityIn(AccessibilityElement window, bool withSystemName = true)
    {
        // Names are gathered in order: the account name first, then the system name when asked
        // for.
        var names = new List<string>();
        string? email = null;
        // Priority 1: the account button whose label reads "Name (address)"
        // gives the user's name and email.
        if (FirstElement(window, element =>
            element.Role is "AXButton" or "AXPopUpButton" or "AXMenuButton"
            && AccountLabel(element) is not null) is { } accountElement
            && AccountLabel(accountElement) is { } accountLabel
            && ParseAccountLabel(accountLabel) is var (accountName, accountEmail))
        {
            // An empty parsed name is not added, but the email is still kept.
            if (accountName.Length > 0) names.Add(accountName);
            email = accountEmail;
        }
        // Taken before the system name is appended, so AccountName is only ever the account
        // button's name.
        var account = names.FirstOrDefault();
        // Priority 2: the system account name, when requested.
        var system = withSystemName ? systemUserName() : "";
        // An empty system name adds nothing.
        if (system.Length > 0) names.Add(system);
        return new(names, email, AccountName: account);
    }

    /// <summary>
    /// Looks at the description before the title and returns the first one holding parentheses
    /// around text with an @ followed later by a dot.
    /// </summary>
    static string? AccountLabel(AccessibilityElement element)
    {
        foreach (var text in new[] { element.Description, element.Title })
            if (text is not null && SwiftRegex.Matches(text, @"\([^)]*@[^)]*\.[^)]*\)")) return text;
        return null;
    }

    /// <summary>
    /// Searches the whole subtree without a depth limit.
    /// </summary>
    static bool HasTimestamp(AccessibilityElement row)
    {
        if (row.Role == "AXStaticText" && row.Value is { } raw && IsBareTimestamp(raw)) return true;
        return row.Children.Any(HasTimestamp);
    }

    static bool IsBareTimestamp(string value)
    {
        var text = SwiftText.TrimmingWhitespaces(value);
        // The 40-character limit keeps long sentences that merely mention a time from counting as
        // a row's timestamp.
        return SwiftText.Count(text) <= 40 && IsTimestampText(text);
    }

    static bool IsTimestampText(string value) => IcuRegex.IsMatch(value, TimePattern);

    /// <summary>
    /// Matches angle brackets enclosing text that has an @.
    /// </summary>
    static bool ContainsQuotedAddress(string value) => SwiftRegex.Matches(value, "<[^<>]*@[^<>]*>");

    /// Depth-first, pre-order, bounded to 120 levels.
    static AccessibilityElement? FirstElement(AccessibilityElement root, Func<AccessibilityElement, bool> predicate, int depth = 0)
    {
        // The predicate is tested before the depth check, so a node at depth 120 is still tested
        // but its children are not.
        if (predicate(root)) return root;
        if (depth >= 120) return null;
        foreach (var child in root.Children)
            if (FirstElement(child, predicate, depth + 1) is { } found) return found;
        return null;
    }

    static void ForEachElement(AccessibilityElement root, int depth, Action<AccessibilityElement> visit)
    {
        // Like FirstElement, visits the node at depth 120 but none of its children.
        visit(root);
        if (depth >= 120) return;
        foreach (var child in root.Children) ForEachElement(child, depth + 1, visit);
    }

    static string CleanBody(string text)
    {
        // No-break spaces become plain spaces, whitespace runs shrink to one space, and the ends
        // are trimmed.
        var ns = SwiftText.TrimmingWhitespaces(IcuRegex.Replace(SwiftText.ReplacingOccurrences(text, NoBreakSpace, " "), @"\s+", " "));
        // Everything from the first "<…@…>" on, with its leading whitespace, is cut off, so
        // "thanks <…@…> more" becomes "thanks".
        if (SwiftRegex.RangeOf(ns, @"\s*<[^<>]*@[^<>]*>") is (var index, _))
            ns = SwiftText.TrimmingWhitespaces(ns[..index]);
        return ns;
    }

    static (string Name, string? Email) ParseAccountLabel(string raw)
    {
        var value = raw;
        // Only text after the first colon is parsed, dropping any label prefix.
        var colon = SwiftText.IndexOfCharacter(value, ':');
        if (colon >= 0) value = value[(colon + 1)..];
        value = SwiftText.TrimmingWhitespaces(value);
        string? email = null;
        if (SwiftRegex.RangeOf(value, @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}") is (var i, var length))
            email = value.Substring(i, length - i);
        // The name is the value with its first-to-last parenthesised span removed, trimmed of
        // spaces, brackets and angle brackets.
        return (IcuRegex.Replace(value, @"\s*\(.*\)\s*", "").Trim(' ', '(', ')', '<', '>'), email);
    }

    /// <summary>
    /// True when every account token appears among the sender's tokens: account "alpha beta" is
    /// subsumed by sender "Beta, Alpha (work)"; empty token lists never match.
    /// </summary>
    static bool NameSubsumes(string account, string sender)
    {
        var accountTokens = Tokens(account);
        var senderTokens = Tokens(sender).Select(SwiftText.Canonical).ToHashSet(StringComparer.Ordinal);
        return accountTokens.Count > 0 && senderTokens.Count > 0 && accountTokens.All(token => senderTokens.Contains(SwiftText.Canonical(token)));
    }

    /// <summary>
    /// Lowercases, splits on every non-letter and drops one-letter tokens, so "A. Beta" yields only
    /// "beta".
    /// </summary>
    static List<string> Tokens(string value) =>
        SwiftText.SplitWhere(SwiftText.Lowercased(value), character => !SwiftText.IsLetter(character)).Where(token => SwiftText.Count(token) >= 2).ToList();

    static IReadOnlyCollection<string> RepeatedAllCapsTokens(IEnumerable<string> bodies, int minRepeats)
    {
        var counts = new Dictionary<string, (string First, int Count)>(StringComparer.Ordinal);
        foreach (var body in bodies)
        {
            // Tokens are deduplicated within a body, so a token counts once per body however often
            // it repeats there.
            var unique = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var token in SwiftText.SplitWhere(body, character => !SwiftText.IsLetter(character)))
                if (SwiftText.Count(token) >= 4
                    && SwiftText.CanonicallyEqual(token, SwiftText.Uppercased(token))
                    && !SwiftText.CanonicallyEqual(token, SwiftText.Lowercased(token)))
                    unique.TryAdd(SwiftText.Canonical(token), token);
            foreach (var (canonical, first) in unique)
                counts[canonical] = counts.TryGetValue(canonical, out var entry)
                    ? (entry.First, entry.Count + 1)
                    : (first, 1);
        }
        // Returns the first spelling seen for each token found in at least minRepeats bodies.
        return counts.Values.Where(entry => entry.Count >= minRepeats).Select(entry => entry.First).ToArray();
    }

    static string Stripping(IEnumerable<string> banners, string body)
    {
        var result = body;
        foreach (var banner in banners)
            result = IcuRegex.Replace(result, @"(?<![\p{L}])" + SwiftRegex.EscapedPattern(banner) + @"(?![\p{L}])", "");
        return SwiftText.TrimmingWhitespaces(IcuRegex.Replace(result, @"\s+", " "));
    }

    /// <summary>
    /// Holds the user's names in priority order, the account email if found, and the account
    /// button's name.
    /// </summary>
    sealed record UserIdentity(
        IReadOnlyList<string> Names,
        string? Email,
        string? AccountName = null)
    {
        /// An exact email match is decisive; otherwise the sender is the user
        /// when every token of one of the user's names appears in it.
        internal bool Matches(string sender)
        {
            var name = SwiftText.TrimmingWhitespaces(sender);
            // An email equal to the trimmed sender, ignoring case, decides at once; otherwise any
            // name subsuming the sender matches.
            if (Email is { Length: > 0 } email && SwiftText.ComparesSameIgnoringCase(name, email)) return true;
            return Names.Any(account => NameSubsumes(account, name));
        }

        /// An address decides when the user's email is known; otherwise the
        /// name is matched by the rules above.
        internal bool IsUser(string? name, string? address) =>
            address is { } mailbox && Email is { Length: > 0 } email
                ? SwiftText.ComparesSameIgnoringCase(mailbox, email)
                : name is { } given && Matches(given);
    }
}
