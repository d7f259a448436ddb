/*
 * Reads a mail client's accessibility tree to recover the thread the user is replying to and who
 * takes part in it. FormatDocumentBody and FormatContext turn either an expanded quote in a text
 * area or a collapsed thread list on screen into a "SENDER|MESSAGE" table. A SparkIdentity built
 * from the sending-account pop-up, the recipient chips and the system account name decides which
 * senders become "[USER]". MemoryChatKind and MemoryChatPerson share one MailRead per
 * ProviderRead, cached weakly, and MemoryChatName reads the live reply composer.
 * SuppressesProactive lets suggestions fire only once the window is confirmed as a reply, and
 * every tree walk stops MaxWalkDepth levels below its start.
 */
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using QuareLia.Windows.Accessibility;

namespace QuareLia.Windows.Context;

/// Reads Spark Desktop's mail composer: quoted threads, on-screen threads and recipients.
internal sealed class SparkContextProvider(Func<string>? systemUserName = null) : IAppContextProvider
{
    /// <summary>
    /// Supports compares this id without regard to case, so the application id matches in any
    /// casing.
    /// </summary>
    internal const string ApplicationId = "spark desktop";

    /// <summary>
    /// Kept as a delegate, so the default reads the current account name at each call; a caller may
    /// pass a fixed name instead.
    /// </summary>
    private readonly Func<string> systemUserName = systemUserName ?? (() => SystemAccountName.Current);

    /// <summary>
    /// The accessibility signals are ignored: only the application id decides support.
    /// </summary>
    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) =>
        string.Equals(application.Id, ApplicationId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the proactive slot and the placeholder slot are set; the placeholder rules are the
    /// standard profile plus the trailing-newline chrome rule, and every other slot is null.
    /// </summary>
    public AppBehaviorOverrides BehaviorOverrides { get; } = new(
        null,
        null,
        new ProactiveOverrides(false, null),
        null,
        null,
        new PlaceholderOverrides([.. PlaceholderProfile.Standard, PlaceholderRule.TrailingNewlineChrome]),
        null,
        null,
        null,
        null);

    /// <summary>
    /// Only the first flag of the caret overrides and the first two flags of the apply overrides
    /// are set; every other slot is null.
    /// </summary>
    public WindowsHostOverrides HostOverrides { get; } = new(
        new CaretOverrides(true, null, null, null, null, null, null),
        null,
        new ApplyOverrides(true, true, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null, null),
        null);

    /// <summary>
    /// Keyed by the ProviderRead reference, so an entry lives only as long as its read.
    /// MemoryChatKind and MemoryChatPerson on the same read share one ReadMail result, and a new
    /// read is computed afresh.
    /// </summary>
    private readonly ConditionalWeakTable<ProviderRead, MemoryChatEvidence.MailRead> mailReads = new();

    public bool FormatsDocumentBody => true;

    public bool NativeMailCompose { get; } = true;

    /// <summary>
    /// The draft text is returned unchanged.
    /// </summary>
    public string MemoryDraft(ProviderRead read, string text) => text;

    /// <summary>
    /// Always empty; the thread text is built from the tree by FormatDocumentBody instead.
    /// </summary>
    public string ExtractContext(ProviderRead read) => "";

    /// <summary>
    /// No window is available here, so the identity holds only the system user name, with no
    /// account email and no recipients.
    /// </summary>
    public string FormatContext(string raw) => Format(raw, SparkIdentity.User(systemUserName()));

    /// <summary>
    /// The raw text is ignored; the body is rebuilt from the tree.
    /// </summary>
    public string FormatDocumentBody(string raw, ProviderRead read)
    {
        // Without a root there is nothing to read, so the result is empty.
        var window = read.Tree?.Root;
        if (window is null) return "";
        // An expanded quote wins over the thread list on screen.
        if (QuoteText(window) is { } appleQuote) return Format(appleQuote, ComposeIdentity(window));
        // ThreadOnScreen needs a reply subject, so an empty subject yields no thread.
        if (ThreadOnScreen(window, SubjectText(window) ?? "") is { } thread)
            return FormatThread(thread, ComposeIdentity(window));
        // Neither a quote nor a thread: empty.
        return "";
    }

    /// The conversation line names the reply's subject and who the user writes to.
    public string? MemoryChatName(ProviderRead read) =>
        ReplyComposer(read) is { } reply && FirstToRecipient(reply.Composer) is { } to
            ? reply.Subject + " — " + to
            : null;

    /// <summary>
    /// Example for the chat name: a subject "Re: Fwd: Plan" whose first chip reads "Ann" gives
    /// "Plan — Ann", because ReplyComposer returns the topic with every known prefix stripped.
    /// </summary>
    public string? MemoryChatPerson(ProviderRead read) => MailReadOf(read).Person;

    /// <summary>
    /// GetValue runs ReadMail only on the first request for a given read; later calls return the
    /// stored MailRead.
    /// </summary>
    private MemoryChatEvidence.MailRead MailReadOf(ProviderRead read) =>
        mailReads.GetValue(read, ReadMail);

    /// <summary>
    /// Computes kind and person together, so one tree read answers both memory probes.
    /// </summary>
    private MemoryChatEvidence.MailRead ReadMail(ProviderRead read)
    {
        // `kept` caches the identity of the window both probes read.
        (AccessibilityElement Window, SparkIdentity Identity)? kept = null;
        // Both probes usually resolve the same root, so ComposeIdentity runs once. The flag false
        // leaves the system name out, so here only the From account's display name can name the
        // user.
        SparkIdentity IdentityIn(AccessibilityElement window)
        {
            // The cache holds a single window, compared by reference; a different window replaces
            // it.
            if (kept is { } k && ReferenceEquals(k.Window, window)) return k.Identity;
            var identity = ComposeIdentity(window, false);
            kept = (window, identity);
            return identity;
        }
        // KindOf runs before PersonOf, and both use the same identity lookup.
        return new(KindOf(read, IdentityIn), PersonOf(read, IdentityIn));
    }

    /// The person a reply is written to, read from the reply composer's chips.
    private string? PersonOf(ProviderRead read, Func<AccessibilityElement, SparkIdentity> identityIn)
    {
        // No reply composer means no person.
        if (ReplyComposer(read) is not { } reply) return null;
        // Falls back to the composer's own window when the tree has no root.
        var window = read.Tree?.Root ?? reply.Composer.Window;
        // Forwards and unconfirmed replies yield no person.
        if (!IsReply(read, window)) return null;
        // Lowercased so it can be compared with the lowercased chip addresses in ReplyRecipients.
        var account = identityIn(window).UserEmail is { } email ? SwiftText.Lowercased(email) : null;
        return MemoryChatEvidence.MailPerson(ReplyRecipients(reply.Composer, account));
    }

    /// A rendered quote header or a reply subject prefix, and never a confirmed
    /// forward.
    private bool IsReply(ProviderRead read, AccessibilityElement window)
    {
        // Without an expanded quote the subject alone decides: it needs a reply prefix and no
        // forward prefix. With a quote, this defers to the proactive verdict, which reads the
        // focused element's window.
        if (QuoteText(window) is null)
            return SubjectText(window) is { } subject && SubjectIsReply(subject) && !SubjectIsForward(subject);
        return !SuppressesProactive(read, null);
    }

    /// The reply's own chips, the signature account dropped.
    private static List<(string? Name, string? Email)> ReplyRecipients(
        AccessibilityElement composer, string? account)
    {
        // Each chip gives one entry; chips without an address keep their whole text as the name.
        var recipients = new List<(string?, string?)>();
        foreach (var chip in ChipRecipients(composer))
        {
            var address = MemoryChatEvidence.BareAddress(chip);
            // The chip that carries the sending account's own address is skipped.
            if (address is not null && account is not null && SwiftText.Lowercased(address) == account) continue;
            recipients.Add((address is null ? chip : NameByStrippingEmails(chip) is { Length: > 0 } name ? name : null, address));
        }
        return recipients;
    }

    /// The recipient entries in a composer's row of chips.
    private static List<string> ChipRecipients(AccessibilityElement composer)
    {
        // Entries are gathered in tree order from every innermost chip row below the composer.
        var recipients = new List<string>();
        void Visit(AccessibilityElement element, int depth)
        {
            // Pop-up buttons and everything under them are skipped.
            if (depth >= MaxWalkDepth || element.Role == "AXPopUpButton") return;
            // A chip row is a button whose title and value start with a short label and colon.
            // Only the innermost such button is taken; HoldsChip searches from this depth, so the
            // nested search keeps within the same depth cap.
            if (element.Role == "AXButton" && RowText(element) is not null && !HoldsChip(element, depth))
            {
                var texts = new List<string>();
                ForEachElement(element, 0, part =>
                {
                    if (part.Role == "AXStaticText")
                    {
                        var text = SwiftText.TrimmingWhitespaces(part.Value ?? "");
                        if (text is { Length: > 0 }) texts.Add(text);
                    }
                });
                // A button with no static text falls back to splitting its own title and value row
                // by row.
                if (texts.Count == 0) recipients.AddRange(RowParts(element));
                for (var i = 0; i < texts.Count; i++)
                {
                    // Label texts such as "To:" and a lone colon are dropped.
                    if (IcuRegex.FirstMatch(texts[i], LabelColonPattern, false) is not null) continue;
                    // A word followed by a lone colon is a label split from its colon. Example:
                    // ["To", ":", "Ann,", "Bob"] yields "Ann" and "Bob".
                    if (i + 1 < texts.Count && IcuRegex.FirstMatch(texts[i + 1], "^[:：]$", false) is not null) continue;
                    var entry = SwiftText.TrimmingWhitespaces(texts[i].TrimEnd(',', ';'));
                    if (entry is { Length: > 0 }) recipients.Add(entry);
                }
                // The chip's children are never visited, so nested text is not counted twice.
                return;
            }
            foreach (var child in element.Children) Visit(child, depth + 1);
        }
        Visit(composer, 0);
        return recipients;
    }

    /// The live reply composer: the nearest common ancestor of the subject field
    /// before the focused body, and the subject's topic.
    private (AccessibilityElement Composer, string Subject)? ReplyComposer(ProviderRead read)
    {
        // The focused element must be a text area, taken as the reply body.
        var focused = read.Tree?.Focused;
        if (focused is not { Role: "AXTextArea" }) return null;
        var root = read.Tree!.Root ?? focused.Window;
        if (root is null) return null;
        (AccessibilityElement Element, string Text)? field = null;
        var reachedField = false;
        // Pre-order walk that stops at the focused body; the subject is the first non-empty
        // one-line text area before it that holds no quote header.
        ForEachElement(root, 0, element =>
        {
            if (reachedField) return;
            if (ReferenceEquals(element, focused)) { reachedField = true; return; }
            if (field is null && element.Role == "AXTextArea" && ValueOf(element) is { } value)
            {
                var text = SwiftText.TrimmingWhitespaces(value);
                if (text.Length > 0 && AppleReplyHeaders(text).Count == 0 && !SwiftText.ContainsCharacters(text, "\n"))
                    field = (element, text);
            }
        });
        // No match if the walk never reached the focused element, no subject was found, or the
        // subject starts with a forward prefix.
        if (!reachedField || field is not { } found || SubjectIsForward(found.Text)) return null;
        var (composer, subject) = found;
        // A value that only repeats the field's own description or title is not taken as a
        // subject.
        if (subject == SwiftText.TrimmingWhitespaces(composer.Description ?? "")
            || subject == SwiftText.TrimmingWhitespaces(composer.Title ?? "")) return null;
        // Example: "Re: AW: Plan" gives "Plan"; a subject made only of prefixes gives an empty
        // topic and no composer.
        if (SubjectTopic(subject) is not { Length: > 0 } topic) return null;
        // The nearest ancestor shared by the subject field and the body is treated as the
        // composer.
        if (CommonAncestor(composer, focused) is not { } ancestor) return null;
        return (ancestor, topic);
    }

    /// The first recipient chip in a composer.
    internal static string? FirstToRecipient(AccessibilityElement composer)
    {
        // Takes the first innermost chip row in pre-order, under the same rules as ChipRecipients.
        AccessibilityElement? found = null;
        void FindChip(AccessibilityElement element, int depth)
        {
            if (found is not null || depth >= MaxWalkDepth || element.Role == "AXPopUpButton") return;
            if (element.Role == "AXButton" && RowText(element) is not null && !HoldsChip(element, depth))
            { found = element; return; }
            foreach (var child in element.Children) FindChip(child, depth + 1);
        }
        FindChip(composer, 0);
        // The whole row is the text after the label, up to the next row label.
        if (found is not { } button || RowText(button) is not { } whole) return null;
        var texts = new List<string>();
        ForEachElement(button, 0, element =>
        {
            if (element.Role == "AXStaticText")
            {
                var text = SwiftText.TrimmingWhitespaces(element.Value ?? "");
                if (text is { Length: > 0 }) texts.Add(text);
            }
        });
        // When a label text is followed by an entry that starts the row, only that entry is
        // returned. Example: title "To: Ann, Bob" with texts ["To:", "Ann,", "Bob"] gives "Ann";
        // otherwise the whole row "Ann, Bob" is returned.
        var label = texts.FindIndex(text => IcuRegex.FirstMatch(text, LabelColonPattern, false) is not null);
        if (label >= 0 && label + 1 < texts.Count
            && texts[label + 1].TrimEnd(',', ';') is { Length: > 0 } first
            && SwiftText.HasPrefix(whole, first))
            return first;
        return whole;
    }

    /// <summary>
    /// Returns the nearest ancestor of the second element that is also an ancestor of the first,
    /// each element counting as its own ancestor; null if they share no root.
    /// </summary>
    private static AccessibilityElement? CommonAncestor(AccessibilityElement first, AccessibilityElement second)
    {
        // Compared by reference, so distinct nodes with equal values are never merged.
        var ancestors = new HashSet<AccessibilityElement>(ReferenceEqualityComparer.Instance);
        for (var element = first; element is not null; element = element.Parent) ancestors.Add(element);
        for (var element = second; element is not null; element = element.Parent)
            if (ancestors.Contains(element)) return element;
        return null;
    }

    /// Every recipient of a labelled chip row, split at each following row label.
    private static List<string> RowParts(AccessibilityElement button)
    {
        // Example: "To: Ann, Bob Cc: Carl" gives "Ann, Bob" and "Carl"; commas inside a row are
        // kept, and only trailing commas and semicolons are trimmed.
        var parts = new List<string>();
        void AddPart(string part)
        {
            var content = SwiftText.TrimmingWhitespaces(part.TrimEnd(',', ';'));
            if (content is { Length: > 0 }) parts.Add(content);
        }
        // Title and value are joined with a space, null parts are dropped, and whitespace is
        // normalized and collapsed.
        var label = Collapse(OutlookQuotedThread.NormalizeWhitespace(string.Join(" ", new[] { button.Title, button.Value }.OfType<string>())));
        if (IcuRegex.FirstMatch(label, ChipLabelPattern, false) is not { } match) return parts;
        // The rest starts just after the label's colon.
        var rest = label[(match.Index + match.Length)..];
        var start = 0;
        // Each later label ends the current row, and its own text is skipped.
        foreach (var boundary in IcuRegex.Matches(rest, NextRowPattern, false))
        {
            AddPart(rest[start..boundary.Index]);
            start = boundary.Index + boundary.Length;
        }
        AddPart(rest[start..]);
        return parts;
    }

    /// The first row of a labelled chip, up to the next row label.
    private static string? RowText(AccessibilityElement button)
    {
        // With the same text as RowParts, "To: Ann, Bob Cc: Carl" gives "Ann, Bob".
        var label = Collapse(OutlookQuotedThread.NormalizeWhitespace(string.Join(" ", new[] { button.Title, button.Value }.OfType<string>())));
        if (IcuRegex.FirstMatch(label, ChipLabelPattern, false) is not { } match) return null;
        var rest = label[(match.Index + match.Length)..];
        var cut = IcuRegex.FirstMatch(rest, NextRowPattern, false) is { } next ? next.Index : rest.Length;
        var content = SwiftText.TrimmingWhitespaces(rest[..cut]);
        // Null when no label starts the text or nothing follows it.
        return content.Length == 0 ? null : content;
    }

    /// Whether a button nests another chip row inside it.
    private static bool HoldsChip(AccessibilityElement button, int depth)
    {
        // Only descendants are tested, never the button itself; the search stops at the first
        // nested chip row.
        var found = false;
        void Visit(AccessibilityElement element, int level)
        {
            if (found || level >= MaxWalkDepth) return;
            foreach (var child in element.Children)
            {
                if (child.Role == "AXButton" && RowText(child) is not null) { found = true; return; }
                Visit(child, level + 1);
            }
        }
        // Starting at the caller's depth makes the nested search respect the same MaxWalkDepth as
        // the outer walk.
        Visit(button, depth);
        return found;
    }

    /// <summary>
    /// Shares the cached MailRead with MemoryChatPerson.
    /// </summary>
    public ChatKind? MemoryChatKind(ProviderRead read) => MailReadOf(read).Kind;

    /// The kind of conversation a reply belongs to, from its chipped recipients
    /// and the senders of the quoted or on-screen thread.
    private ChatKind? KindOf(ProviderRead read, Func<AccessibilityElement, SparkIdentity> identityIn)
    {
        // Same gate as IsReply: a focused text area, then either a confirmed reply subject or an
        // expanded quote that does not suppress proactive suggestions.
        var focused = read.Tree?.Focused;
        if (focused is not { Role: "AXTextArea" }) return null;
        var window = read.Tree!.Root ?? focused.Window;
        var quote = QuoteText(window);
        var subject = quote is null ? SubjectText(window) : null;
        if (quote is null
            ? subject is not { } subjectText || !SubjectIsReply(subjectText) || SubjectIsForward(subjectText)
            : SuppressesProactive(read, null)) return null;
        // Built without the system name, so only the From account's email and display name can
        // identify the user.
        var identity = identityIn(window);
        var account = identity.UserEmail is { } userEmail ? SwiftText.Lowercased(userEmail) : null;
        var to = new List<MemoryChatEvidence.MailParty>();
        // Recipients come from every chip in the window, not just the composer's.
        foreach (var (name, email) in ChipParties(window, account))
            if (MemoryChatEvidence.MailParty.Of(name, email) is { } party) to.Add(party);
        var from = new List<MemoryChatEvidence.MailParty>();
        var quotedParties = quote is null
            ? new List<OutlookQuotedThread.QuoteHeader>()
            : QuoteHeaders(StripTimezoneOffsets(OutlookQuotedThread.NormalizeWhitespace(quote)));
        // Quoted senders that resolve to "[USER]" are left out of the senders list.
        foreach (var header in quotedParties)
            if (Sender(header.Name, header.Email, identity) != "[USER]"
                && MemoryChatEvidence.MailParty.Of(header.Name, header.Email) is { } party) from.Add(party);
        // Counts every quoted header, the user's own included.
        var signedOff = quotedParties.Count;
        // No expanded quote: the thread Spark shows on screen stands in for it.
        if (quote is null && ThreadOnScreen(window, subject!) is { } thread)
        {
            // The count of on-screen messages replaces the header count.
            signedOff = thread.Count;
            // Without an account display name no name can match the user, so a sender outside the
            // recipients could be the user.
            var accountNamed = FromAccount(window) is { Name: { Length: > 0 } };
            foreach (var (name, _) in thread)
            {
                if (Sender(name, null, identity) == "[USER]") continue;
                if (MemoryChatEvidence.MailParty.Of(name, null) is not { } party) continue;
                // In that case every non-user sender on screen must match a chipped recipient, or
                // no kind is given.
                if (!accountNamed && !to.Any(recipient =>
                        MemoryChatEvidence.SameMailParty(recipient, party) == true))
                    return null;
                from.Add(party);
            }
        }
        var accountName = FromAccount(window)?.Name;
        // The sending account is passed as a list of at most one party.
        return MemoryChatEvidence.MailKind(to, from, signedOff, account is not null,
            [.. new[] { MemoryChatEvidence.MailParty.Of(accountName is { Length: > 0 } ? accountName : null, account) }
                .OfType<MemoryChatEvidence.MailParty>()]);
    }

    /// Every chipped party in the window, the signature account dropped.
    private static List<(string? Name, string? Email)> ChipParties(AccessibilityElement window, string? account)
    {
        // Every button counts, not only innermost rows; labelled buttons are split row by row as
        // in RowParts.
        var parties = new List<(string?, string?)>();
        ForEachElement(window, 0, element =>
        {
            if (element.Role != "AXButton") return;
            var label = Collapse(OutlookQuotedThread.NormalizeWhitespace(string.Join(" ", new[] { element.Title, element.Value }.OfType<string>())));
            if (IcuRegex.FirstMatch(label, ChipLabelPattern, false) is { } match)
            {
                var rest = label[(match.Index + match.Length)..];
                var start = 0;
                foreach (var boundary in IcuRegex.Matches(rest, NextRowPattern, false))
                {
                    ChipPart(rest[start..boundary.Index], account, parties);
                    start = boundary.Index + boundary.Length;
                }
                ChipPart(rest[start..], account, parties);
                return;
            }
            // An unlabelled button counts only if it holds an email address.
            if (Emails(label).Count > 0) ChipPart(label, account, parties);
        });
        return parties;
    }

    private static void ChipPart(string part, string? account, List<(string?, string?)> parties)
    {
        // Addresses other than the account, sorted ordinally so the order is stable.
        var addresses = Emails(part).Where(address => address != account).Order(StringComparer.Ordinal).ToList();
        // Without any address, the part becomes a name-only party.
        if (Emails(part).Count == 0)
        {
            var name = CleanName(SwiftText.TrimmingWhitespaces(part.TrimEnd(',', ';')));
            if (name is { Length: > 0 }) parties.Add((name, null));
            return;
        }
        // The name is the part with emails removed, passed through CleanName.
        var named = CleanName(SwiftText.TrimmingWhitespaces(IcuRegex.Replace(part, EmailPattern, "", false)));
        foreach (var email in addresses)
            parties.Add((addresses.Count == 1 && named.Length > 0 ? named : null, email));
    }

    /// <summary>
    /// True when the body holds any non-whitespace text; never null.
    /// </summary>
    public bool? HasDraftAboveHistory(string body) => SwiftText.TrimmingWhitespacesAndNewlines(body).Length > 0;

    /// Proactive suggestions fire only for a reply: a thread on screen, a quoted
    /// thread addressed to a recipient, or a reply subject prefix.
    public bool SuppressesProactive(ProviderRead read, string? body)
    {
        // No focused element lets suggestions fire.
        var focused = read.Tree?.Focused;
        if (focused is null) { Log("fire (no window)"); return false; }
        // Uses the focused element's window, not the tree root.
        var window = focused.Window;
        var quote = QuoteText(window);
        if (quote is null)
        {
            // Without a quote, only a thread on screen under a reply subject lets suggestions
            // fire.
            if (ThreadOnScreen(window, SubjectText(window) ?? "") is not null)
            { Log("fire (reply to the thread on screen)"); return false; }
            Log("suppress (no expanded reply quote)");
            return true;
        }
        var subject = SubjectText(window) ?? "";
        // The forward check comes first, so a forward that quotes its recipient stays suppressed.
        if (SubjectIsForward(subject))
        { Log("suppress (forward subject prefix)"); return true; }
        // Fires when a chipped recipient appears in the quoted history.
        if (RecipientHandles(window) is { } document
            && DraftRepliesToHistory(document.Emails, document.Names, quote))
        { Log("fire (recipient in quoted thread)"); return false; }
        // A reply prefix also confirms a quoted reply.
        if (SubjectIsReply(subject))
        { Log("fire (reply subject prefix)"); return false; }
        Log("suppress (reply not confirmed)");
        return true;
    }

    /// The suppression verdict's witness — which clause decided it, logged once
    /// per change of decision.
    private static void Log(string decision)
    {
        // Exchange stores the new decision and returns the previous one, so a repeat of the same
        // decision logs nothing. The field is static and shared by every instance.
        if (Interlocked.Exchange(ref lastDecision, decision) == decision) return;
        // The message is built lazily by the lambda.
        DevelopmentDiagnostics.DevNoticeLineFor("spark-ctx", () => "suppressesProactive: " + decision);
    }
    private static string? lastDecision;

    internal static bool DraftRepliesToHistory(
        IReadOnlyCollection<string> recipientEmails, IReadOnlyList<string> recipientNames, string history) =>
        OutlookQuotedThread.DraftRepliesToHistory(recipientEmails, recipientNames, history);

    /// <summary>
    /// Only the first prefix token is checked, so "Re: Fwd: x" counts as a reply, not a forward.
    /// </summary>
    internal static bool SubjectIsForward(string subject) => MatchesPrefix(subject, ForwardPrefixes);

    internal static bool SubjectIsReply(string subject) => MatchesPrefix(subject, ReplyPrefixes);

    /// <summary>
    /// Example: "RE[2]: x" yields the token "RE", because the pattern allows a bracketed counter
    /// before the colon; "Re : x" also matches, since spaces may precede the colon.
    /// </summary>
    private static bool MatchesPrefix(string subject, string[] prefixes)
    {
        var trimmed = SwiftText.TrimmingWhitespaces(subject);
        if (IcuRegex.FirstMatch(trimmed, PrefixTokenPattern, false) is not { } match) return false;
        // The token is uppercased and trimmed before canonical comparison with the prefix list.
        var token = SwiftText.TrimmingWhitespaces(SwiftText.Uppercased(match.Group(trimmed, 1)));
        return prefixes.Any(prefix => SwiftText.CanonicallyEqual(prefix, token));
    }

    /// <summary>
    /// Entries are uppercase because the token is uppercased before comparison; SubjectTopic strips
    /// these as well as reply prefixes.
    /// </summary>
    static readonly string[] ForwardPrefixes =
    [
        "FWD", "FW", "WG", "TR", "RV", "ENC", "ENCAMINHADA", "I", "INOLTRA", "VL", "VB", "PD",
        "İLT", "ILT", "ПЕРЕСЛ", "转发", "轉寄", "轉發", "전달", "転送",
    ];

    static readonly string[] ReplyPrefixes =
    [
        "RE", "AW", "ANTW", "RÉP", "REP", "RÉF", "REF", "RES", "SV", "VS", "ODP", "YN", "YNT",
        "ОТВ", "ОТВЕТ", "回复", "回覆", "回復", "答复", "답장", "返信",
    ];

    /// <summary>
    /// One to twelve letters at the start, optional spaces, then an ASCII or full-width colon, as
    /// in "To:" or "Cc :".
    /// </summary>
    const string ChipLabelPattern = @"^\p{L}{1,12}\s*[:：]";

    /// <summary>
    /// A whole text that is a label with its colon, or a lone colon.
    /// </summary>
    const string LabelColonPattern = @"^(?:\p{L}{1,12}\s*)?[:：]$";

    /// <summary>
    /// A later label must follow whitespace, so the label at the start of a row is never a row
    /// boundary.
    /// </summary>
    const string NextRowPattern = @"\s\p{L}{1,12}\s*[:：]";

    /// <summary>
    /// The number of ancestors ShowsTopic inspects above a list.
    /// </summary>
    const int MaxTitleClimb = 6;

    /// <summary>
    /// The depth below its start at which each tree walk stops descending.
    /// </summary>
    const int MaxWalkDepth = 80;

    /// <summary>
    /// Group 1 captures the prefix token; an optional bracketed number may sit between the token
    /// and the colon.
    /// </summary>
    const string PrefixTokenPattern = @"^(\p{L}{1,12})\s*(?:\[\d+\])?\s*[:：]";

    /// <summary>
    /// ASCII addresses with a top-level part of at least two letters.
    /// </summary>
    const string EmailPattern = @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}";

    /// The first text area holding a rendered quote header.
    internal static string? QuoteText(AccessibilityElement window)
    {
        // Text areas are tried in pre-order; the first whose text yields a quote header after
        // whitespace and timezone normalization is returned untrimmed.
        foreach (var element in TextAreas(window))
        {
            if (ValueOf(element) is not { } value || value.Length == 0) continue;
            if (AppleReplyHeaders(value).Count == 0) continue;
            return value;
        }
        return null;
    }

    /// The message subject: the first one-line text area without a quote header.
    internal static string? SubjectText(AccessibilityElement window)
    {
        // The subject is returned trimmed.
        if (SubjectField(window) is { } field) return field.Subject;
        return null;
    }

    /// <summary>
    /// A one-line, non-empty text area without a quote header; the first in pre-order wins, so the
    /// body may be picked when the subject is empty and the body has a single line.
    /// </summary>
    private static (AccessibilityElement Field, string Subject)? SubjectField(AccessibilityElement window)
    {
        foreach (var element in TextAreas(window))
        {
            if (ValueOf(element) is not { } value) continue;
            var text = SwiftText.TrimmingWhitespaces(value);
            if (text.Length == 0) continue;
            if (AppleReplyHeaders(text).Count > 0) continue;
            if (SwiftText.ContainsCharacters(text, "\n")) continue;
            return (element, text);
        }
        return null;
    }

    /// Every `AXButton` chip both ways — exact emails and `CleanName`d text.
    internal static (IReadOnlySet<string> Emails, IReadOnlyList<string> Names)? RecipientHandles(AccessibilityElement window)
    {
        // The account address is read from the From pop-up so it can be dropped from the recipient
        // emails.
        var account = FromAccount(window)?.Email;
        var emails = new HashSet<string>(StringComparer.Ordinal);
        var names = new List<string>();
        ForEachElement(window, 0, element =>
        {
            if (element.Role != "AXButton") return;
            // Buttons without any address contribute neither an email nor a name.
            var whole = string.Join(" ", new[] { element.Title, element.Value }.OfType<string>());
            var addresses = OutlookQuotedThread.Emails(whole);
            if (addresses.Count == 0) return;
            emails.UnionWith(addresses);
            var name = NameByStrippingEmails(whole);
            if (name.Length > 0 && SwiftText.Lowercased(name) is not ("to" or "cc")) names.Add(name);
        });
        // The account email is already lowercased by ParseAccountValue.
        if (account is not null) emails.Remove(SwiftText.Lowercased(account));
        // Null when no chip yields anything.
        return emails.Count == 0 && names.Count == 0 ? null : ((IReadOnlySet<string>)emails, (IReadOnlyList<string>)names);
    }

    internal static IReadOnlySet<string> Emails(string text) => OutlookQuotedThread.Emails(text);

    /// Spark's collapsed thread under a reply subject: one dated header row and
    /// one body row per message.
    internal static IReadOnlyList<(string Name, string Body)>? ThreadOnScreen(AccessibilityElement window, string subject)
    {
        // Only a reply subject with a non-empty topic can have a thread on screen.
        if (!SubjectIsReply(subject)) return null;
        var topic = SubjectTopic(subject);
        if (topic.Length == 0) return null;
        var lists = new List<AccessibilityElement>();
        ForEachElement(window, 0, element => { if (element.Role == "AXList") lists.Add(element); });
        // The first list with article rows and a matching title decides: its thread, or null, is
        // returned and later lists are never tried.
        foreach (var list in lists)
        {
            var rows = Articles(list);
            if (rows.Count == 0) continue;
            if (!ShowsTopic(list, topic)) continue;
            var thread = new List<(string, string)>();
            // A header row must be followed by a non-header row. Example: rows [H, B, H, H, B]
            // pair rows 0–1, skip row 2 because row 3 is also a header, then pair rows 3–4.
            for (var index = 0; index + 1 < rows.Count;)
            {
                if (!IsDatedHeader(rows[index]) || IsDatedHeader(rows[index + 1])) { index++; continue; }
                var raw = Collapse(FirstText(rows[index]));
                var name = CleanName(raw);
                var body = Collapse(TextOf(rows[index + 1]));
                // Pairs with an empty name or body are dropped, and the index still moves past
                // both rows.
                if (name.Length > 0 && body.Length > 0) thread.Add((name, body));
                index += 2;
            }
            return thread.Count > 0 ? thread : null;
        }
        return null;
    }

    static string SubjectTopic(string subject)
    {
        // Strips known prefixes one after another. Example: "Re: AW: Fwd: Plan" gives "Plan";
        // "Note: Plan" stops at the unknown token and stays whole.
        var trimmed = SwiftText.TrimmingWhitespaces(subject);
        while (true)
        {
            if (IcuRegex.FirstMatch(trimmed, PrefixTokenPattern, false) is not { } match) break;
            var token = SwiftText.TrimmingWhitespaces(SwiftText.Uppercased(match.Group(trimmed, 1)));
            if (!ReplyPrefixes.Concat(ForwardPrefixes).Any(prefix => SwiftText.CanonicallyEqual(prefix, token))) break;
            trimmed = SwiftText.TrimmingWhitespaces(trimmed[(match.Index + match.Length)..]);
        }
        return Collapse(trimmed);
    }

    /// Whether an ancestor within a few climbs titles the list with the topic,
    /// stopping at one that holds a text area.
    static bool ShowsTopic(AccessibilityElement list, string topic)
    {
        // Starts at the list's parent and inspects at most MaxTitleClimb ancestors.
        var element = list.Parent;
        for (var climbs = 0; element is not null && climbs < MaxTitleClimb; climbs++, element = element.Parent)
        {
            var holdsTextArea = false;
            var titled = false;
            ForEachElement(element, 0, candidate =>
            {
                // A text area anywhere under this level ends the climb with false, even if a title
                // is also present.
                if (candidate.Role == "AXTextArea") holdsTextArea = true;
                else if (!titled && candidate is { Role: "AXStaticText", Value: { } text }
                    && Collapse(text).Contains(topic, StringComparison.OrdinalIgnoreCase))
                    titled = SwiftText.ComparesSameIgnoringCase(SubjectTopic(text), topic);
            });
            if (holdsTextArea) return false;
            if (titled) return true;
        }
        return false;
    }

    /// Message rows of a list — never past a message's own article.
    static List<AccessibilityElement> Articles(AccessibilityElement list)
    {
        // Rows are elements with the article subrole, and their insides are never searched for
        // more rows.
        var rows = new List<AccessibilityElement>();
        void Visit(AccessibilityElement element, int depth)
        {
            if (element.Subrole == "AXDocumentArticle") { rows.Add(element); return; }
            if (depth >= MaxWalkDepth) return;
            foreach (var child in element.Children) Visit(child, depth + 1);
        }
        // The list's children start at depth 1.
        foreach (var column in list.Children) Visit(column, 1);
        return rows;
    }

    /// A header row: a group whose description ends with a time it shows.
    static bool IsDatedHeader(AccessibilityElement row)
    {
        // Any group in the row counts, nested groups included.
        var dated = false;
        ForEachElement(row, 0, group =>
        {
            if (dated || group.Role != "AXGroup" || group.Description is not { Length: > 0 } desc) return;
            var label = SwiftText.TrimmingWhitespaces(desc);
            ForEachElement(group, 0, element =>
            {
                if (dated || element is not { Role: "AXStaticText", Value: { } value }) return;
                var time = SwiftText.TrimmingWhitespaces(value);
                // Example: a group described as "Ann Lee, 10:42" holding the text "10:42" is a
                // dated header; the time must contain a digit and be shorter than the description.
                if (time.Length > 0 && time.Length < label.Length && time.Any(char.IsDigit))
                    dated = label.EndsWith(time, StringComparison.Ordinal);
            });
        });
        return dated;
    }

    static string FirstText(AccessibilityElement element)
    {
        // The first non-blank static text in pre-order is returned with its value unchanged.
        string? first = null;
        ForEachElement(element, 0, descendant =>
        {
            if (first is null && descendant is { Role: "AXStaticText", Value: { } value }
                && SwiftText.TrimmingWhitespacesAndNewlines(value).Length > 0)
                first = value;
        });
        return first ?? "";
    }

    /// Consecutive fragments join like running prose — a space except before
    /// punctuation.
    static string TextOf(AccessibilityElement element)
    {
        // Example: fragments "Hello", "world", "!" join as "Hello world!".
        var text = new StringBuilder();
        ForEachElement(element, 0, descendant =>
        {
            if (descendant is not { Role: "AXStaticText", Value: { } value } || value.Length == 0) return;
            if (text.Length > 0 && !char.IsWhiteSpace(text[text.Length - 1])
                && !char.IsWhiteSpace(value[0]) && !ClosesText(value[0])) text.Append(' ');
            text.Append(value);
        });
        return text.ToString();
    }

    /// <summary>
    /// Close punctuation and final quotes also attach without a space.
    /// </summary>
    static bool ClosesText(char unit) =>
        unit is '!' or ',' or '.' or ':' or ';' or '?'
        || char.GetUnicodeCategory(unit) is UnicodeCategory.ClosePunctuation or UnicodeCategory.FinalQuotePunctuation;

    /// <summary>
    /// Senders are resolved by name only, since on-screen rows carry no email.
    /// </summary>
    static string FormatThread(IReadOnlyList<(string Name, string Body)> thread, SparkIdentity identity)
    {
        var lines = new List<string> { "SENDER|MESSAGE" };
        foreach (var (name, body) in thread)
            lines.Add(ContextGrammar.Line(Sender(name, null, identity), body));
        return string.Join("\n", lines);
    }

    static string Format(string raw, SparkIdentity identity)
    {
        // Text already in table form is returned unchanged, so formatting twice gives the same
        // result.
        if (SwiftText.HasPrefix(raw, "SENDER|MESSAGE\n")) return raw;  // Format idempotence
        var thread = ParseThread(raw, identity);
        // Empty when no header yields content.
        if (thread.Count == 0) return "";
        var lines = new List<string> { "SENDER|MESSAGE" };
        foreach (var message in thread) lines.Add(ContextGrammar.Line(message.Sender, message.Content));
        return string.Join("\n", lines);
    }

    /// The thread parser over a literal user name.
    internal static IReadOnlyList<OutlookQuotedThread.ParsedMessage> ParseThread(string body, string userName) =>
        ParseThread(body, SparkIdentity.User(userName));

    /// <summary>
    /// Text before the first header, the draft itself, is not part of any message.
    /// </summary>
    static IReadOnlyList<OutlookQuotedThread.ParsedMessage> ParseThread(string body, SparkIdentity identity)
    {
        var normalized = StripTimezoneOffsets(OutlookQuotedThread.NormalizeWhitespace(body));
        var headers = QuoteHeaders(normalized);
        if (headers.Count == 0) return [];
        var thread = new List<OutlookQuotedThread.ParsedMessage>();
        for (var i = 0; i < headers.Count; i++)
        {
            var header = headers[i];
            var sender = Sender(header.Name, header.Email, identity);
            // Each message runs from the end of its header to the start of the next header, or to
            // the end of the text.
            var start = header.Location + header.Length;
            var end = i + 1 < headers.Count ? headers[i + 1].Location : normalized.Length;
            // Spans that are empty or overlap are skipped.
            if (end <= start) continue;
            var raw = normalized[start..end];
            // Drops a leftover ", verb:" that trails a header.
            var content = Collapse(StripLeadingWroteVerb(raw));
            if (content.Length != 0) thread.Add(new(sender, content));
        }
        // Headers come in reading order, newest reply first, so reversing gives oldest first.
        thread.Reverse();  // walked nearest-first, emitted oldest-first.
        return thread;
    }

    /// Apple and block quote headers in reading order, overlapping hits dropped.
    static List<OutlookQuotedThread.QuoteHeader> QuoteHeaders(string normalized)
    {
        // Both detectors' hits are sorted by start; OrderBy is stable, so at an equal start the
        // Apple hit is kept and the block hit is dropped.
        var hits = new List<OutlookQuotedThread.QuoteHeader>();
        hits.AddRange(OutlookQuotedThread.AppleQuoteHeaders(normalized));
        hits.AddRange(OutlookQuotedThread.BlockHeaders(normalized));
        var headers = new List<OutlookQuotedThread.QuoteHeader>();
        foreach (var header in hits.OrderBy(hit => hit.Location))
        {
            // A hit that starts inside the last kept header overlaps it and is dropped.
            if (headers.Count > 0 && header.Location < headers[^1].Location + headers[^1].Length) continue;
            headers.Add(header);
        }
        return headers;
    }

    /// <summary>
    /// Normalized the same way as ParseThread, so detection agrees with parsing.
    /// </summary>
    static IReadOnlyList<OutlookQuotedThread.QuoteHeader> AppleReplyHeaders(string text) =>
        OutlookQuotedThread.AppleQuoteHeaders(StripTimezoneOffsets(OutlookQuotedThread.NormalizeWhitespace(text)));

    /// The sender a single quote header line names.
    internal static string? ReplySender(string line, string userName)
    {
        // Only the first header in the line is used.
        if (OutlookQuotedThread.AppleQuoteHeaders(StripTimezoneOffsets(OutlookQuotedThread.NormalizeWhitespace(line))) is not [var header, ..]) return null;
        return Sender(header.Name, header.Email, SparkIdentity.User(userName));
    }

    /// Removes `+hh:mm` offsets that follow a clock time.
    internal static string StripTimezoneOffsets(string text)
    {
        // The builder is created only on the first removal, so text without offsets is returned as
        // the same string.
        StringBuilder? stripped = null;
        var start = 0;
        var index = 0;
        // The loop also probes the position at the end of the text, where no offset can start.
        while (index <= text.Length)
        {
            if (TimezoneOffsetEnd(text, index) is { } end)
            {
                (stripped ??= new(text.Length)).Append(text, start, index - start);
                start = index = end;
            }
            else if (index == text.Length)
            {
                break;
            }
            else
            {
                // Advances by whole code points so surrogate pairs are never split.
                index += IcuRegexSemantics.CodePointAt(text, index).Item2;
            }
        }
        return stripped is null ? text : stripped.Append(text, start, text.Length - start).ToString();
    }

    /// The offset's end index when a timezone offset starts here.
    static int? TimezoneOffsetEnd(string text, int start)
    {
        // An offset may follow a digit or an AM/PM marker. Example: "10:42 +02:00 wrote" becomes
        // "10:42 wrote", and the whitespace before the sign is removed with it.
        if (start == 0 || (!IsDecimalDigit(IcuRegexSemantics.CodePointBefore(text, start).Item1) && !FollowsClockMarker(text, start))) return null;
        var index = start;
        while (index < text.Length && IsWhiteSpace(IcuRegexSemantics.CodePointAt(text, index).Item1))
            index += IcuRegexSemantics.CodePointAt(text, index).Item2;
        if (index >= text.Length || text[index] is not ('+' or '-')) return null;
        if (Digits(text, index + 1, 2) is not { } hour) return null;
        index = hour;
        // The colon is optional, so "+0200" also matches.
        if (index < text.Length && text[index] == ':') index++;
        if (Digits(text, index, 2) is not { } end) return null;
        // The word boundary rejects longer digit runs such as "+02:001".
        if (!IcuRegexSemantics.IsWordBoundary(text, end)) return null;
        return end;
    }

    /// Whether an AM/PM marker after a digit ends here.
    static bool FollowsClockMarker(string text, int end)
    {
        // Walks back over an optional dot, M, optional space, optional dot, A or P, optional
        // space, then needs a digit; "5 p.m." and "5pm" both match.
        var index = end;
        if (index > 0 && text[index - 1] == '.') index--;
        if (index == 0 || text[index - 1] is not ('M' or 'm')) return false;
        index--;
        index = BeforeOptionalWhiteSpace(text, index);
        if (index > 0 && text[index - 1] == '.') index--;
        if (index == 0 || text[index - 1] is not ('A' or 'P' or 'a' or 'p')) return false;
        index--;
        index = BeforeOptionalWhiteSpace(text, index);
        return index > 0 && IsDecimalDigit(IcuRegexSemantics.CodePointBefore(text, index).Item1);
    }

    static int BeforeOptionalWhiteSpace(string text, int end)
    {
        // Skips at most one whitespace code point.
        if (end == 0) return end;
        var (value, length) = IcuRegexSemantics.CodePointBefore(text, end);
        return IsWhiteSpace(value) ? end - length : end;
    }

    /// <summary>
    /// Requires exactly count decimal digits of any script and returns the index just after them,
    /// or null.
    /// </summary>
    static int? Digits(string text, int start, int count)
    {
        var index = start;
        for (var digit = 0; digit < count; digit++)
        {
            if (index >= text.Length) return null;
            var (value, length) = IcuRegexSemantics.CodePointAt(text, index);
            if (!IsDecimalDigit(value)) return null;
            index += length;
        }
        return index;
    }

    static bool IsDecimalDigit(int codePoint) => CharUnicodeInfo.GetUnicodeCategory(codePoint) == UnicodeCategory.DecimalDigitNumber;

    /// <summary>
    /// Code points beyond the basic plane are never treated as whitespace.
    /// </summary>
    static bool IsWhiteSpace(int codePoint) => codePoint <= 0xFFFF && char.IsWhiteSpace((char)codePoint);

    static string StripLeadingWroteVerb(string text)
    {
        // Example: ", said: Fine" becomes " Fine"; text not starting with such a verb is
        // unchanged.
        if (IcuRegex.FirstMatch(text, LeadingVerbPattern, false) is { } match && match.Index == 0)
            return text[match.Length..];
        return text;
    }

    const string LeadingVerbPattern = @"^\s*,\s*\p{L}{1,20}\s*:";

    /// `[USER]` for the user, else display name, first email local part or `Unknown`.
    static string Sender(string name, string? email, SparkIdentity identity)
    {
        // The recipient is checked first because names match fuzzily: with user "Ann" and
        // recipient "Ann Lee", the header "Ann Lee" matches both and keeps its own name.
        if (identity.MatchesRecipient(name, email)) return DisplayName(name, email);
        if (identity.MatchesUser(name, email)) return "[USER]";
        return DisplayName(name, email);
    }

    static string DisplayName(string name, string? email)
    {
        if (name.Length > 0) return name;
        if (email is not null && SwiftText.Split(email, '@').FirstOrDefault(part => part.Length > 0) is { } local)
            return local;
        return "Unknown";
    }

    /// The user's and the addressed recipient's identity in a window.
    private SparkIdentity ComposeIdentity(AccessibilityElement window, bool withSystemName = true)
    {
        // The user's names are the account display name plus, when asked, the system name.
        var account = FromAccount(window);
        var document = RecipientHandles(window);
        var names = new List<string>();
        if (account is { Name: { Length: > 0 } accountName }) names.Add(accountName);
        var systemName = withSystemName ? systemUserName() : "";
        if (systemName.Length > 0) names.Add(systemName);
        return new SparkIdentity(
            UserNames: names,
            UserEmail: account?.Email,
            RecipientNames: document?.Names ?? [],
            RecipientEmail: document?.Emails.OrderBy(email => email, StringComparer.Ordinal).FirstOrDefault());
    }

    /// The sending account shown in the From pop-up.
    static (string Name, string? Email)? FromAccount(AccessibilityElement window)
    {
        (string Name, string? Email)? result = null;
        // The first pop-up in pre-order whose text contains "@" is taken.
        ForEachElement(window, 0, element =>
        {
            if (result is not null || element.Role != "AXPopUpButton") return;
            var raw = string.Join(" ", new[] { element.Title, element.Value }.OfType<string>());
            if (!SwiftText.ContainsCharacters(raw, "@")) return;
            result = ParseAccountValue(raw);
        });
        return result;
    }

    static (string Name, string? Email) ParseAccountValue(string raw)
    {
        // Text with an "@" but no full address keeps the whole cleaned text as the name.
        if (IcuRegex.FirstMatch(raw, EmailPattern, false) is not { } match)
            return (CleanName(raw), null);
        var email = SwiftText.Lowercased(raw.Substring(match.Index, match.Length));
        var name = CleanName(raw.Remove(match.Index, match.Length));
        return (name, email);
    }

    static string NameByStrippingEmails(string raw) => CleanName(IcuRegex.Replace(raw, EmailPattern, "", false));

    /// <summary>
    /// Trims spaces, quotes, parentheses, angle brackets, commas, colons, no-break spaces and
    /// dashes.
    /// </summary>
    static string CleanName(string value) =>
        OutlookQuotedThread.TrimmingUnits(value, unit => unit is ' ' or '"' or '\'' or '(' or ')' or ',' or ':' or '<' or '>' or '\u00A0' or '–' or '—');

    /// An element's value, else the text of its static-text descendants.
    static string? ValueOf(AccessibilityElement element)
    {
        // A direct value is returned even when empty.
        if (element.Value is { } direct) return direct;
        var text = new StringBuilder();
        ForEachElement(element, 0, descendant =>
        {
            // Fallback texts are joined with no separator.
            if (!ReferenceEquals(descendant, element) && descendant.Role == "AXStaticText") text.Append(descendant.Value);
        });
        return text.Length == 0 ? null : text.ToString();
    }

    static List<AccessibilityElement> TextAreas(AccessibilityElement window)
    {
        var areas = new List<AccessibilityElement>();
        ForEachElement(window, 0, element => { if (element.Role == "AXTextArea") areas.Add(element); });
        return areas;
    }

    /// Collapses every whitespace run to one space and trims the ends.
    static string Collapse(string text)
    {
        // Example: "  a \n b " gives "a b".
        var parts = new List<string>();
        var start = 0;
        for (var index = 0; index <= text.Length; index++)
        {
            if (index >= text.Length || SwiftText.IsWhitespaceOrNewline(text[index]))
            {
                if (index > start) parts.Add(text[start..index]);
                start = index + 1;
            }
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Pre-order walk; the root is always visited, and children are visited only while depth is
    /// below MaxWalkDepth.
    /// </summary>
    static void ForEachElement(AccessibilityElement root, int depth, Action<AccessibilityElement> visit)
    {
        visit(root);
        if (depth >= MaxWalkDepth) return;
        foreach (var child in root.Children) ForEachElement(child, depth + 1, visit);
    }

    /// Who the user and the addressed recipient are, for naming quoted senders.
    private sealed record SparkIdentity(
        IReadOnlyList<string> UserNames,
        string? UserEmail,
        IReadOnlyList<string> RecipientNames,
        string? RecipientEmail)
    {
        /// <summary>
        /// An empty or null name gives no user names.
        /// </summary>
        internal static SparkIdentity User(string? userName) => new(
            UserNames: userName is { Length: > 0 } ? [userName] : [],
            UserEmail: null,
            RecipientNames: [],
            RecipientEmail: null);

        internal bool MatchesUser(string? name, string? email) => Matches(name, email, UserNames, UserEmail);

        internal bool MatchesRecipient(string? name, string? email) => Matches(name, email, RecipientNames, RecipientEmail);

        /// <summary>
        /// An email match, ignoring case, wins first; otherwise any fuzzy name match counts.
        /// </summary>
        private static bool Matches(string? name, string? email, IReadOnlyList<string> names, string? accountEmail)
        {
            if (email is { Length: > 0 } actual && accountEmail is { Length: > 0 } expected
                && SwiftText.ComparesSameIgnoringCase(actual, expected)) return true;
            return names.Any(candidate => FuzzyNameMatch(name ?? "", candidate));
        }

        /// <summary>
        /// Either lowercased name containing the other counts, so "ann" matches "joanna"; an empty
        /// side never matches.
        /// </summary>
        private static bool FuzzyNameMatch(string lhs, string rhs)
        {
            var left = SwiftText.Lowercased(lhs);
            var right = SwiftText.Lowercased(rhs);
            if (left.Length == 0 || right.Length == 0) return false;
            return SwiftText.CanonicallyEqual(left, right) || SwiftText.ContainsCharacters(left, right) || SwiftText.ContainsCharacters(right, left);
        }
    }
}
