/*
 * Turns the accessibility tree of Outlook on the web into conversation context for the focused
 * reply composer, and uses the same reading to judge reply state, the user's identity and the
 * memory chat kind. Context comes first from the messages group that MessagesGroup picks: each
 * timestamped unit gives a sender and a body, the user's own units are relabelled "[USER]", and
 * the result is emitted as "SENDER|MESSAGE" lines. When no group yields turns, quoted thread text
 * near the composer is passed to OutlookQuotedThread instead. IdentityIn gathers account names and
 * addresses from address controls, the page title, a top-right account button and an injected
 * system user name, and both paths use it. Mail classification is cached per ProviderRead, so
 * MemoryChatKind and MemoryChatPerson share one ReadMail pass.
 */
using System.Text;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Context;

/// <summary>
/// Most members are stateless tree walks. The only state is the injected user-name source, the
/// per-read cache, and a static log counter that all instances share.
/// </summary>
internal sealed class OutlookWebContextProvider : IAppContextProvider
{
    /// <summary>
    /// Supports compares this id without regard to case, so "OLK" also matches.
    /// </summary>
    internal const string ApplicationId = "olk";
    /// <summary>
    /// Called on each IdentityIn that asks for the system name. A non-empty result joins the
    /// identity's names, so a sender shown under the local account name counts as the user.
    /// </summary>
    private readonly Func<string> systemUserName;
    /// <summary>
    /// Keyed by the ProviderRead instance itself. Each read is classified at most once, and its
    /// entry goes away when the read is collected.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<ProviderRead, MemoryChatEvidence.MailRead> mailReads = new();

    internal OutlookWebContextProvider(Func<string>? systemUserName = null)
    {
        // The default delegate reads SystemAccountName.Current on every call rather than once
        // here, so a later change to that value is seen.
        this.systemUserName = systemUserName ?? (() => SystemAccountName.Current);
    }

    /// <summary>
    /// Only the application id decides support; the accessibility signals are not consulted.
    /// </summary>
    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals)
        => string.Equals(application.Id, ApplicationId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ordinal comparison, so a host must match one of these entries exactly, including lower case.
    /// </summary>
    public IReadOnlySet<string> SupportedHosts { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "outlook.office.com",
        "outlook.office365.com",
        "outlook.live.com",
    };

    public AppBehaviorOverrides BehaviorOverrides { get; } = new()
    {
        Proactive = new ProactiveOverrides(false),
        DraftReconcile = new DraftReconcileOverrides(true),
        Placeholder = new PlaceholderOverrides(PlaceholderProfile.Standard),
        Selection = new SelectionOverrides(true, true),
    };

    public WindowsHostOverrides HostOverrides { get; } = new()
    {
        Apply = new ApplyOverrides(null, null, null, null, null, null, null, true, true),
    };

    public bool FormatsDocumentBody => false;

    public bool SelfSufficientColumnExtraction => true;

    /// <summary>
    /// Both the tree root and the focused element must be present; without either there is nothing
    /// to anchor the search, and the result is an empty string.
    /// </summary>
    public string ExtractContext(ProviderRead read)
    {
        if (read.Tree is { } tree && tree.Root is { } window && tree.Focused is { } focused)
        {
            return ExtractContext(window, focused);
        }
        return "";
    }

    private string ExtractContext(AccessibilityElement window, AccessibilityElement focused)
    {
        // Passing focused lets MessagesGroup prefer the group that encloses the composer and drop
        // groups lying left of it.
        var group = MessagesGroup(window, focused);
        if (group != null)
        {
            // Empty when every unit is the draft, a saved draft or bodyless, so an empty result
            // falls through to the quote search below.
            var fromPane = ReadingPaneContext(group, window, focused);
            if (fromPane.Length > 0)
            {
                return fromPane;
            }
        }
        // Looks first at the composer and up to five of its ancestors, then at the smallest quoted
        // subtree of the whole window.
        var quote = SiblingQuoteText(focused, window);
        if (quote is { Length: > 0 })
        {
            // Identity without a group, so the page title's middle part is not checked against a
            // thread subject here.
            var id = IdentityIn(window);
            var formatted = OutlookQuotedThread.FormatQuotedThread(quote, id.Names, id.Email,
                id.RecipientNames, id.RecipientEmail);
            DevelopmentDiagnostics.DevNoticeLineFor("outlook-ctx",
                () => $"Outlook expanded-compose quote read as {SwiftText.Count(formatted)} chars");
            return formatted;
        }
        DevelopmentDiagnostics.DevNoticeLineFor("outlook-ctx", () => "Outlook found no messages group and no quote beside the composer");
        return "";
    }

    /// <summary>
    /// Shared by every instance and thread. Interlocked.Exchange stores the new turn count and
    /// returns the previous one, so the log line fires only when the count differs from the last
    /// one logged. The initial -1 lets the first non-empty read log.
    /// </summary>
    private static int lastLoggedTurns = -1;

    public string FormatDocumentBody(string raw, ProviderRead read)
    {
        // Text already in the reading-pane grammar is returned unchanged, which keeps a second
        // formatting pass from altering it.
        if (SwiftText.HasPrefix(raw, "SENDER|MESSAGE"))
        {
            return raw;
        }
        var window = read.Tree?.Root;
        // Raw text with no quoted header block is discarded and rebuilt from the tree, and an
        // empty string comes back when there is no focus or root.
        if (OutlookQuotedThread.BlockHeaders(raw).Count == 0)
        {
            return read.Tree?.Focused is { } focused && window != null
                ? ExtractContext(window, focused)
                : "";
        }
        // With a null root, IdentityIn finds no controls or title, so the identity holds only the
        // system user name.
        var id = IdentityIn(window);
        return OutlookQuotedThread.FormatQuotedThread(raw, id.Names, id.Email, id.RecipientNames, id.RecipientEmail);
    }

    private string ReadingPaneContext(AccessibilityElement group, AccessibilityElement window, AccessibilityElement focused)
    {
        // Passing the group lets TitleAccount ignore a page title that starts with the thread
        // subject.
        var identity = IdentityIn(window, group);
        // The composer and its ancestors up to the group. A unit on this chain contains the draft
        // being written, so it must not be read back as a message.
        var composerChain = Ancestors(focused, group);
        var turns = new List<(string Sender, string Body)>();
        foreach (var unit in MessageUnits(group))
        {
            if (composerChain.Any(element => element == unit) || IsSavedDraft(unit))
            {
                continue;
            }
            // Message returns null when no sender is found or the body cleans down to nothing. The
            // length check is a second guard.
            if (Message(unit, identity) is { } message && message.Body.Length != 0)
            {
                turns.Add(message);
            }
        }
        if (turns.Count == 0)
        {
            return "";
        }
        // The header line is what FormatDocumentBody later recognises to pass the text through
        // untouched.
        var lines = new List<string> { "SENDER|MESSAGE" };
        foreach (var (sender, body) in turns)
        {
            lines.Add(ContextGrammar.Line(sender, body));
        }
        // Log only when the count changes.
        if (Interlocked.Exchange(ref lastLoggedTurns, turns.Count) != turns.Count)
        {
            DevelopmentDiagnostics.DevNoticeLineFor("outlook-ctx",
                () => $"Outlook reading pane read as {turns.Count} turns");
        }
        return string.Join("\n", lines);
    }

    public bool? IsGroupChat(ProviderRead read)
        => read.Tree?.Focused is { } focused && HasThread(focused.Window, focused)
            ? false
            : null;

    public bool IsComposingReply(ProviderRead read)
        => read.Tree?.Focused is { } focused && HasThread(focused.Window, focused);

    public bool SuppressesProactive(ProviderRead read, string body)
    {
        // With no focus there is nothing to judge, so proactive behaviour is not suppressed.
        if (read.Tree?.Focused is not { } focused)
        {
            return false;
        }
        var window = focused.Window;
        var group = MessagesGroup(window, focused);
        // Suppresses when neither a messages group nor a quoted thread is visible, which treats
        // the composer as a fresh message.
        if (group == null && !QuotedThreadPresent(window))
        {
            DevelopmentDiagnostics.DevNoticeLineFor("outlook-ctx", () => "Outlook proactive suppressed: no thread on screen");
            return true;
        }
        // A quote with no group gives no participants, so the check below returns false and does
        // not suppress.
        var participants = ThreadParticipants(group);
        // A null group frame makes the bounds zero, so every address text in the window is
        // considered before the topmost is dropped.
        var recipients = ComposeRecipients(window, group?.Frame);
        // Without both lists the reply question cannot be decided, and nothing is suppressed.
        if (recipients.Count == 0 || participants.Count == 0)
        {
            return false;
        }
        // Suppresses only when no recipient matches any participant by full text, display name or
        // address. Example: participants ["Support"], recipient "Support <…@…>" matches by display
        // name, so this is a reply and the method returns false.
        bool isReply = recipients.Any(recipient => RecipientMatchesParticipant(recipient, participants));
        DevelopmentDiagnostics.DevNoticeLineFor("outlook-ctx", () => "Outlook proactive reply=" + isReply.ToString().ToLowerInvariant());
        return !isReply;
    }

    // A chat is named after the thread subject, only on a chat address and only when the
    // composer sits inside the messages group.
    public string? MemoryChatName(ProviderRead read)
    {
        if (read.Tree?.Focused is not { } focused)
        {
            return null;
        }
        // Without a recognised chat address in the page URL, no chat name is produced.
        if (MemoryText.ChatAddress(ChatEvidence.PageUrl(read)) == null)
        {
            return null;
        }
        // The root is preferred over the focused element's window. The composer must also be a
        // descendant of the chosen group, so a group beside a detached compose window gives no
        // name.
        if (MessagesGroup(read.Tree.Root ?? focused.Window, focused) is not { } group || !IsWithin(focused, group))
        {
            return null;
        }
        return ThreadSubject(group);
    }

    private static bool IsWithin(AccessibilityElement element, AccessibilityElement container)
    {
        // The element itself counts, so IsWithin(group, group) is true.
        for (var node = element; node != null; node = node.Parent)
        {
            if (node == container)
            {
                return true;
            }
        }
        return false;
    }

    // The thread's subject: a heading before the first timestamped unit, else a heading
    // just above the group among up to three ancestors' earlier children.
    private static string? ThreadSubject(AccessibilityElement group)
    {
        // Only children before the first timestamped child are searched. Headings after that
        // belong to messages, where SenderName reads labelled headings.
        foreach (var element in group.Children)
        {
            if (HasTimestamp(element))
            {
                break;
            }
            if (HeadingText(element, 0, _ => true) is { } subject)
            {
                return subject;
            }
        }
        // The ancestor search relies on the group's frame to place headings, so a frameless group
        // has no subject beyond the first loop.
        if (group.Frame is not { } box)
        {
            return null;
        }
        var ancestor = group;
        // Climbs at most three levels. At each level only siblings that precede the current
        // ancestor are searched, so a heading after the group never counts.
        for (var step = 0; step < 3; step++)
        {
            if (ancestor.Parent is not { } parent)
            {
                return null;
            }
            foreach (var child in parent.Children)
            {
                if (child == ancestor)
                {
                    break;
                }
                // The heading must end at most 1 pt below the group's top and start no more than 8
                // pt left of its left edge, before its right edge. Example: group x 300–900, top
                // 200. A heading at x 295 ending at y 199 fits; one at x 290 does not.
                if (HeadingText(child, 0, element => element.Frame is { } frame
                    && frame.MaxY <= box.MinY + 1
                    && frame.MinX >= box.MinX - 8
                    && frame.MinX < box.MaxX) is { } subject)
                {
                    return subject;
                }
            }
            ancestor = parent;
        }
        return null;
    }

    internal static string? HeadingText(AccessibilityElement element, int depth, Func<AccessibilityElement, bool> fits)
    {
        // Counts depth from the caller's starting element, so at most 40 levels below it are
        // searched.
        if (depth >= 40)
        {
            return null;
        }
        // Preorder search. A heading that fails fits or has a blank title still has its children
        // searched.
        if (element.Role == "AXHeading" && fits(element)
            && SwiftText.TrimmingWhitespacesAndNewlines(element.Title ?? "") is { Length: > 0 } title)
        {
            return title;
        }
        foreach (var child in element.Children)
        {
            if (HeadingText(child, depth + 1, fits) is { } subject)
            {
                return subject;
            }
        }
        return null;
    }

    // A title "Folder - account - Outlook" names the account in its middle part, unless the
    // title starts with the open thread's subject.
    internal static string? TitleAccount(string? title, string? subject = null)
    {
        if (title == null)
        {
            return null;
        }
        var trimmed = SwiftText.TrimmingWhitespaces(title);
        // Exactly three parts split on " - " with a last part equal to "Outlook", case-sensitive.
        // "Inbox - Account - Outlook" gives "Account"; a subject containing " - " adds parts and
        // yields null.
        var parts = SwiftText.ComponentsSeparatedBy(trimmed, " - ").ToList();
        if (parts.Count != 3 || parts[2] != "Outlook")
        {
            return null;
        }
        if (subject != null)
        {
            var subjectTrimmed = SwiftText.TrimmingWhitespaces(subject);
            // When the trimmed title begins with the trimmed subject, the middle part is not taken
            // as the account.
            if (subjectTrimmed != null && subjectTrimmed.Length > 0 && SwiftText.HasPrefix(trimmed, subjectTrimmed))
            {
                return null;
            }
        }
        var middle = SwiftText.TrimmingWhitespaces(parts[1]);
        // A blank middle part yields null rather than an empty account.
        return middle.Length != 0 ? middle : null;
    }

    /// <summary>
    /// Both memory accessors read the same cached MailRead, so the second call reuses the first
    /// one's tree walk.
    /// </summary>
    public ChatKind? MemoryChatKind(ProviderRead read) => MailReadOf(read).Kind;

    public string? MemoryChatPerson(ProviderRead read) => MailReadOf(read).Person;

    private MemoryChatEvidence.MailRead MailReadOf(ProviderRead read)
        => mailReads.GetValue(read, ReadMail);

    private MemoryChatEvidence.MailRead ReadMail(ProviderRead read)
    {
        // A read with no focus, or one where SuppressesProactive holds (no thread on screen, or a
        // new message to non-participants), is classified as MailRead.None.
        if (read.Tree?.Focused is not { } focused || SuppressesProactive(read, focused.Value))
        {
            return MemoryChatEvidence.MailRead.None;
        }
        var window = focused.Window;
        var group = MessagesGroup(window, focused);
        // The system user name is left out here, so only names and addresses visible on the page
        // mark the user.
        var identity = IdentityIn(window, group, withSystemName: false);
        var recipients = new List<MemoryChatEvidence.MailParty>();
        // Reply recipients that are not the user, as (display name, address) pairs; either part
        // may be null.
        var otherRecipients = OtherRecipients(window, focused, identity);
        foreach (var (name, address) in otherRecipients)
        {
            if (MemoryChatEvidence.MailParty.Of(name, address) is { } recipient)
            {
                recipients.Add(recipient);
            }
        }
        // Counts every unit with a sender and a body, including the user's own units, which are
        // skipped only after counting.
        var senders = 0;
        var others = new List<MemoryChatEvidence.MailParty>();
        if (group != null)
        {
            var composerChain = Ancestors(focused, group);
            foreach (var unit in MessageUnits(group))
            {
                // Besides the draft and saved drafts, units whose right edge lies within 8 pt of
                // the composer's left edge are skipped. Example: composer at x 400; a unit ending
                // at 405 is skipped, one ending at 409 is read.
                if (composerChain.Any(element => element == unit) || IsSavedDraft(unit) || (
                    unit.Frame is { } frame && focused.Frame is { } composer
                    && frame.MaxX <= composer.MinX + 8))
                {
                    continue;
                }
                if (Message(unit, identity) is not { } message || message.Body.Length == 0)
                {
                    continue;
                }
                var (sender, body) = message;
                senders++;
                // When the sender text holds an address, that address is used and the name is
                // dropped. Otherwise the name is kept and the unit's bracketed address, if any, is
                // looked up.
                var mine = Address(sender) == null;
                var address = Address(sender) ?? ShownAddress(unit);
                // Units already labelled "[USER]", units IsUserIn matches, and units MailParty.Of
                // cannot build a party from are left out of the other authors.
                if (sender == "[USER]"
                    || IsUserIn(identity, mine ? sender : null, address)
                    || MemoryChatEvidence.MailParty.Of(mine ? sender : null, address) is not { } author)
                {
                    continue;
                }
                others.Add(author);
            }
        }
        // Falls back to quoted header blocks only when no unit was counted. Each header counts as
        // a sender even when it is the user's own.
        if (senders == 0 && SiblingQuoteText(focused, window) is { } quote)
        {
            foreach (var header in OutlookQuotedThread.BlockHeaders(quote))
            {
                senders++;
                if (IsUserIn(identity, header.Name, header.Email))
                {
                    continue;
                }
                if (MemoryChatEvidence.MailParty.Of(header.Name, header.Email) is { } author)
                {
                    others.Add(author);
                }
            }
        }
        var names = new List<MemoryChatEvidence.MailParty>();
        // Holds at most one party, built from the page account name and account email; OfType
        // drops the null when MailParty.Of yields none.
        names.AddRange(new[] { MemoryChatEvidence.MailParty.Of(identity.AccountName, identity.Email) }.OfType<MemoryChatEvidence.MailParty>());
        // The fourth argument is true only when both the account email and the page display name
        // were found.
        var kind = MemoryChatEvidence.MailKind(recipients, others, senders,
            identity.Email != null && identity.AccountName != null, names);
        // The person is derived from the raw recipient pairs, before the MailParty filtering
        // applied to the recipients list.
        return new MemoryChatEvidence.MailRead(kind, MemoryChatEvidence.MailPerson(otherRecipients));
    }

    // An address decides when the account or title address is known; otherwise the name does.
    private static bool IsUserIn(Identity identity, string? name, string? address)
    {
        // A matching address settles the question at once, compared to the account email and the
        // title address without regard to case.
        if (address != null && (
            (identity.Email is { } email && SwiftText.ComparesSameIgnoringCase(address, email))
            || (identity.TitleAddress is { } titleAddress && SwiftText.ComparesSameIgnoringCase(address, titleAddress))))
        {
            return true;
        }
        // A known account or title address that did not match means not the user, even if the name
        // matches. Example: Email set, address differs, name equals the page name, so the result
        // is false.
        if (address != null && (identity.Email != null || identity.TitleAddress != null))
        {
            return false;
        }
        // Only when no address can decide does the name go through Identity.Matches.
        return name != null && identity.Matches(name);
    }

    private static List<(string? Name, string? Address)> OtherRecipients(
        AccessibilityElement window, AccessibilityElement focused, Identity identity) =>
        ReplyRecipients(window, focused)
            .Select(raw => (Name: NamedAddress(raw)?.Text, Address: Address(raw)))
            .Where(recipient => !IsUserIn(identity, recipient.Name, recipient.Address))
            .ToList();

    // Address controls above and beside the composer; the recipients are those below the
    // lowest labelled row.
    private static List<string> ReplyRecipients(AccessibilityElement window, AccessibilityElement focused)
    {
        // Without a composer frame there is no reference area, so the result is empty.
        if (focused.Frame is not { } field)
        {
            return new List<string>();
        }
        var controls = new List<(double MinY, string Text, bool From)>();
        void Add(AccessibilityElement e, string t, bool from)
        {
            // Keeps controls taller than 4 pt whose bottom is no more than 1 pt below the
            // composer's top and whose left edge lies between 60 pt left of the composer and its
            // right edge. Example: composer x 200–800, top 300. A control at x 150 ending at y 290
            // is kept; one at x 130 is not.
            if (e.Frame is not { } frame || frame.Height <= 4
                || frame.MaxY > field.MinY + 1
                || frame.MinX < field.MinX - 60
                || frame.MinX > field.MaxX)
            {
                return;
            }
            controls.Add((frame.MinY, t, from));
        }
        // Returns whether this subtree produced or held address text, so that ancestors do not add
        // the same text again. The walk stops at MaxDepth.
        bool Visit(AccessibilityElement element, int depth)
        {
            if (depth >= MaxDepth)
            {
                return false;
            }
            // Takes the first of description, value and title that contains "@".
            var text = new[] { element.Description, element.Value, element.Title }
                .FirstOrDefault(candidate => candidate != null && SwiftText.ContainsCharacters(candidate, "@"));
            // An address button or pop-up is added as a From row when its text is a labelled bare
            // address, and its children are not visited.
            if (text != null && IsAddressControl(element))
            {
                Add(element, text, LabelledBareAddress(text) != null);
                return true; // A button's inner text repeats its label.
            }
            var covered = false;
            foreach (var child in element.Children)
            {
                covered |= Visit(child, depth + 1);
            }
            // Other elements add their own text only when no descendant was added, they are not
            // editable fields, and the text is a bare address or ends in an address in angle
            // brackets.
            if (text != null && !covered && element.Role is not ("AXTextField" or "AXTextArea" or "AXComboBox")
                && IsRecipientText(text))
            {
                Add(element, text, false);
            }
            // Address text that was rejected still marks the subtree as covered, which keeps a
            // parent's combined label from being added.
            return covered || text != null;
        }
        Visit(window, 0);
        (double MinY, string Text, bool From)? row = null;
        // The From row is the lowest labelled row, the one with the largest top; on equal tops the
        // earlier control is kept.
        foreach (var control in controls.Where(control => control.From))
        {
            if (row == null || row.Value.MinY < control.MinY)
            {
                row = control;
            }
        }
        // Without a From row the list is empty. Otherwise it holds the non-From controls strictly
        // below that row, sorted top to bottom.
        return row is { } fromRow
            ? controls.Where(control => !control.From && control.MinY > fromRow.MinY)
                .OrderBy(control => control.MinY).Select(control => control.Text).ToList()
            : new List<string>();
    }

    private static bool IsRecipientText(string raw)
    {
        // Zero-width no-break spaces (U+FEFF) are trimmed along with whitespace, since they can
        // pad accessibility text.
        static bool Around(char unit) => SwiftText.IsWhitespaceOrNewline(unit) || unit == '\uFEFF';
        var bounds = (Start: 0, End: raw.Length);
        while (bounds.Start < bounds.End && Around(raw[bounds.Start]))
        {
            bounds.Start++;
        }
        while (bounds.End > bounds.Start && Around(raw[bounds.End - 1]))
        {
            bounds.End--;
        }
        var probe = raw[bounds.Start..bounds.End];
        // Accepts text that is one whole address, or text ending in an address in angle brackets.
        // An address without a dot and a suffix of two or more letters never matches.
        return SwiftRegex.Matches(probe, "^[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\\.[A-Za-z]{2,}$")
            || SwiftRegex.Matches(probe, "<[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\\.[A-Za-z]{2,}>$");
    }

    public bool? HasDraftAboveHistory(string body)
        => OutlookQuotedThread.HasDraftAboveHistory(body);

    // A reply composer exists when a messages group or a quoted thread is on screen.
    private static bool HasThread(AccessibilityElement window, AccessibilityElement? focused)
        => MessagesGroup(window, focused) != null || QuotedThreadPresent(window);

    /// <summary>
    /// A quoted subtree at or under this many characters is accepted without looking deeper.
    /// </summary>
    private const int QuotedThreadIdealLength = 4000;
    /// <summary>
    /// A subtree above this length is rejected when none of its children qualifies. Example: a
    /// 5000-char subtree with no qualifying child is returned; a 9000-char one yields null.
    /// </summary>
    private const int QuotedThreadMaxLength = 8000;

    // The quoted thread around the composer: the text of up to six ancestors, else the
    // smallest quoted subtree of the window.
    private static string? SiblingQuoteText(AccessibilityElement? focused, AccessibilityElement window)
    {
        var cursor = focused;
        // Step 0 is the composer itself, and the nearest element whose text holds a header block
        // wins, so the least surrounding text is returned.
        for (var step = 0; step < 6 && cursor != null; step++, cursor = cursor.Parent)
        {
            // AllText walks at most 40 levels below each candidate and orders runs by vertical
            // position.
            var text = AllText(cursor, maxDepth: 40);
            if (OutlookQuotedThread.BlockHeaders(text).Count > 0)
            {
                return text;
            }
        }
        return SmallestQuotedSubtreeText(window, 0);
    }

    // The first subtree with a header block that is short enough; a subtree too long to
    // be a quote yields nothing.
    private static string? SmallestQuotedSubtreeText(AccessibilityElement root, int depth)
    {
        if (depth >= 40)
        {
            return null;
        }
        var text = AllText(root, maxDepth: 40);
        // A subtree whose text has no header block yields null and its children are not searched.
        if (OutlookQuotedThread.BlockHeaders(text).Count == 0)
        {
            return null;
        }
        var length = SwiftText.Count(text);
        // Short enough to be a quote, so it is returned before any child is tried.
        if (length <= QuotedThreadIdealLength)
        {
            return text;
        }
        // Children are tried in order, and the first that yields text wins even if a later child's
        // text is shorter.
        foreach (var child in root.Children)
        {
            if (SmallestQuotedSubtreeText(child, depth + 1) is { } nested)
            {
                return nested;
            }
        }
        if (length > QuotedThreadMaxLength)
        {
            DevelopmentDiagnostics.DevNoticeLineFor("outlook-ctx",
                () => $"Outlook's smallest quoted subtree is {length} chars, too big to be a quote");
            return null;
        }
        // No child qualified and the text is at most 8000 chars, so the whole subtree is used.
        return text;
    }

    private Identity IdentityIn(AccessibilityElement? window, AccessibilityElement? group = null, bool withSystemName = true)
    {
        // Addresses from address controls that are not labelled rows; these become the recipient
        // names and the first recipient email.
        var recipients = new List<string>();
        var pairs = new List<(string Name, string Address)>();
        var accountRows = new List<(double MinY, string Address)>();
        // Web areas are the pages; each wide button remembers the pages that enclose it.
        var areas = new List<(AccessibilityElement Element, ElementFrame? Frame)>();
        var buttons = new List<(ElementFrame Frame, string[] Labels, AccessibilityElement[] Pages)>();
        var enclosingPages = new List<AccessibilityElement>();
        // One preorder walk collects named address pairs, labelled account rows, recipient
        // controls, web areas and wide buttons. Each web area is pushed before its children are
        // walked and popped after, so enclosingPages always holds the web areas enclosing the
        // current element.
        void Walk(AccessibilityElement element, int depth)
        {
            var web = element.Role == "AXWebArea";
            if (web)
            {
                areas.Add((element, element.Frame));
                enclosingPages.Add(element);
            }
            // Buttons narrower than 24 pt are never recorded, so small icons cannot become the
            // account button.
            if (element.Role == "AXButton" && element.Frame is { } buttonFrame && buttonFrame.Width >= 24)
            {
                buttons.Add((buttonFrame, new[] { element.Description, element.Title }, enclosingPages.ToArray()));
            }
            void TakeText(string raw)
            {
                // A named pair is recorded from any element whose text has "@", control or not.
                if (NamedAddress(raw) is { } pair)
                {
                    pairs.Add(pair);
                }
                // A labelled bare address on a control becomes an account row. A control with no
                // frame is placed at top 0, which loses to any row lower on the page.
                if (IsAddressControl(element) && LabelledBareAddress(raw) is { } bare)
                {
                    accountRows.Add((element.Frame?.MinY ?? 0, bare));
                    return;
                }
                // Only address controls contribute recipients, and only when their text holds an
                // address-shaped run.
                if (!IsAddressControl(element) || Address(raw) == null)
                {
                    return;
                }
                recipients.Add(raw);
            }
            if (new[] { element.Description, element.Value, element.Title }
                .FirstOrDefault(candidate => candidate != null && SwiftText.ContainsCharacters(candidate, "@")) is { } found)
            {
                TakeText(found);
            }
            // Past MaxDepth the element itself is still read, but its children are not walked.
            if (depth < MaxDepth)
            {
                foreach (var child in element.Children)
                {
                    Walk(child, depth + 1);
                }
            }
            if (web)
            {
                enclosingPages.RemoveAt(enclosingPages.Count - 1);
            }
        }
        if (window != null)
        {
            Walk(window, 0);
        }
        // The lowest labelled address control holds the account's own address.
        string? accountEmail = null;
        {
            double topY = 0;
            foreach (var row in accountRows)
            {
                // The row with the largest top wins, and the null check lets the first row win
                // even when its top is negative. On equal tops the earlier row is kept.
                if (accountEmail == null || topY < row.MinY)
                {
                    (accountEmail, topY) = (row.Address, row.MinY);
                }
            }
        }
        var names = new List<string>();
        var pageName = window == null ? null : AccountDisplayName(window, areas, buttons);
        // The thread subject is passed only when a group is known, so a title that starts with it
        // is not read as the account.
        var titleAccount = window == null ? null : TitleAccount(PageTitle(window, areas), group == null ? null : ThreadSubject(group));
        var titleAddress = titleAccount == null ? null : Address(titleAccount);
        if (pageName == null)
        {
            // A title middle part is used as the page name only when it holds no address. Example:
            // "Inbox - Account - Outlook" with no account button gives page name "Account" and no
            // title address.
            pageName = titleAddress == null ? titleAccount : null;
        }
        if (pageName != null)
        {
            names.Add(pageName);
        }
        if (titleAddress != null)
        {
            names.Add(titleAddress);
        }
        if (accountEmail != null)
        {
            // Display names paired with the account email anywhere in the window join the names,
            // compared without regard to case.
            names.AddRange(pairs.Where(pair => SwiftText.ComparesSameIgnoringCase(pair.Address, accountEmail)).Select(pair => pair.Name));
            names.Add(accountEmail);
        }
        // With withSystemName false the empty string is skipped, so ReadMail's identity holds only
        // on-screen evidence.
        var accountName = withSystemName ? systemUserName() : "";
        if (accountName.Length > 0)
        {
            names.Add(accountName);
        }
        // AccountName carries the page display name, not the system user name. RecipientEmail is
        // the first recipient text with an address-shaped run.
        return new Identity(names, accountEmail,
            [.. recipients.Select(NamedAddress).OfType<(string Text, string Address)>().Select(pair => pair.Text)],
            recipients.Select(Address).FirstOrDefault(address => address != null), pageName, titleAddress);
    }

    private static string? PageTitle(AccessibilityElement window, List<(AccessibilityElement Element, ElementFrame? Frame)> areas)
    {
        // The largest web area by frame area ranks first; a missing frame counts as zero area.
        var ranked = areas.Count == 0 ? null
            : areas.MaxBy(area => area.Frame is { } frame ? frame.Width * frame.Height : 0).Element;
        // Tries the ranked page's title, then its description, then the window title. With no web
        // areas this becomes window title, window description, window title.
        foreach (var candidate in new[] { ranked?.Title ?? window.Title, ranked?.Description ?? window.Description, window.Title })
        {
            if (candidate != null && SwiftText.TrimmingWhitespaces(candidate).Length > 0)
            {
                return candidate;
            }
        }
        return null;
    }

    // The account's display name: the right-most square button at the top-right of the
    // largest page whose label the page title contains.
    private static string? AccountDisplayName(AccessibilityElement window,
        List<(AccessibilityElement Element, ElementFrame? Frame)> areas,
        List<(ElementFrame Frame, string[] Labels, AccessibilityElement[] Pages)> buttons)
    {
        double Size(ElementFrame? frame) => frame is { } box ? box.Width * box.Height : 0;
        (AccessibilityElement Element, ElementFrame? Frame)? ranked = null;
        // Among several web areas the largest wins; the strict comparison keeps the earlier area
        // on equal size.
        if (areas.Count > 1)
        {
            ranked = areas[0];
            foreach (var area in areas.Skip(1))
            {
                if (Size(ranked.Value.Frame) < Size(area.Frame))
                {
                    ranked = area;
                }
            }
        }
        else if (areas.Count == 1)
        {
            ranked = areas[0];
        }
        // Falls back to the window frame when there is no ranked page. A missing frame or zero
        // width gives no name.
        if ((ranked?.Frame ?? window.Frame) is not { } frame || frame.Width <= 0)
        {
            return null;
        }
        // The first non-blank of the page title, page description and window title. A button's
        // label must appear in this text.
        var candidate = new[] { ranked?.Element.Title ?? window.Title, ranked?.Element.Description ?? window.Description, window.Title }
            .FirstOrDefault(text => text != null && SwiftText.TrimmingWhitespaces(text).Length > 0) ?? "";
        if (candidate.Length == 0)
        {
            return null;
        }
        (double MinX, string Value)? best = null;
        foreach (var (buttonFrame, labels, pages) in buttons)
        {
            var found = ranked;
            // When a page was ranked, the button must lie inside that web area; buttons from other
            // pages are ignored.
            if (found is { } known && !Array.Exists(pages, page => page == known.Element))
            {
                continue;
            }
            // The button must be nearly square (width and height within max(4, 20% of width)), its
            // top at most one button height below the page top, and its right edge within one
            // button width of the page's right edge. Example: page top 0 and right edge 1200; a
            // 32×32 button at x 1170, y 10 passes all three tests.
            if (Math.Abs(buttonFrame.Width - buttonFrame.Height) > Math.Max(4, buttonFrame.Width * 0.2)
                || buttonFrame.MinY > frame.MinY + buttonFrame.Height
                || buttonFrame.MaxX < frame.MaxX - buttonFrame.Width)
            {
                continue;
            }
            // The description is preferred over the title; the first non-blank trimmed label is
            // used.
            if (labels.Where(label => label != null).Select(label => SwiftText.TrimmingWhitespacesAndNewlines(label!))
                .FirstOrDefault(label => label.Length > 0) is not { } value)
            {
                continue;
            }
            var count = SwiftText.Count(value);
            // Labels of 2–80 chars that contain no "@" and are not timestamps remain candidates.
            if (count < 2 || count > 80 || SwiftText.ContainsCharacters(value, "@") || IsTimestampText(value))
            {
                continue;
            }
            // Locale-aware, case-insensitive containment in the page title ties the button label
            // to the account named there.
            if (!SwiftText.LocalizedCaseInsensitiveContains(candidate, value))
            {
                continue;
            }
            // The right-most qualifying button wins; on equal left edges the first one found is
            // kept.
            if (buttonFrame.MinX > (best?.MinX ?? double.MinValue))
            {
                best = (buttonFrame.MinX, value);
            }
        }
        return best?.Value;
    }

    private static bool IsAddressControl(AccessibilityElement element)
        => element.Role is "AXPopUpButton" or "AXButton";

    // A labelled bare address ("From: name@host"), with no brackets or display name.
    private static string? LabelledBareAddress(string raw)
    {
        var trimmed = SwiftText.TrimmingWhitespacesAndNewlines(raw);
        // The text after the first ASCII or fullwidth colon must have no "<" or space and must
        // contain "@".
        if (AfterFirstColon(trimmed) is not { } rest
            || SwiftText.ContainsCharacters(rest, "<")
            || SwiftText.ContainsCharacters(rest, " ")
            || !SwiftText.ContainsCharacters(rest, "@"))
        {
            return null;
        }
        // The rest must still match AddressPattern, which needs a dot and a suffix of two or more
        // letters after "@"; otherwise the result is null.
        return Address(rest);
    }

    // A short label such as "3 Messages": a count and one word.
    internal static bool IsCountedTitle(string? raw)
    {
        if (raw == null)
        {
            return false;
        }
        var trimmed = SwiftText.TrimmingWhitespacesAndNewlines(raw);
        // At most 40 chars, made of digits, whitespace and one run of letters. "3 Messages"
        // matches; "3 new messages" does not.
        return SwiftText.Count(trimmed) <= 40 && SwiftRegex.Matches(trimmed, "^\\d+\\s+\\p{L}+$");
    }

    // Message units: described groups carrying a timestamp, or else the group's own
    // timestamped children.
    private static List<AccessibilityElement> MessageUnits(AccessibilityElement group)
    {
        var units = new List<AccessibilityElement>();
        void Visit(AccessibilityElement element)
        {
            var hasDescription = SwiftText.TrimmingWhitespacesAndNewlines(element.Description ?? "").Length > 0;
            // The walk stops at the first described group that has a timestamp, so units are never
            // nested inside each other.
            if (element.Role == "AXGroup" && hasDescription && HasTimestamp(element))
            {
                units.Add(element);
                return;
            }
            foreach (var child in element.Children)
            {
                Visit(child);
            }
        }
        foreach (var child in group.Children)
        {
            var before = units.Count;
            Visit(child);
            // A direct child that contains no described unit but does carry a timestamp becomes a
            // unit itself.
            if (units.Count == before && HasTimestamp(child))
            {
                units.Add(child);
            }
        }
        return units;
    }

    // A unit whose every timestamp carries a label ("Saved: 10:15") is a saved draft.
    private static bool IsSavedDraft(AccessibilityElement unit)
    {
        var stamps = new List<string>();
        ForEachElement(unit, 0, element =>
        {
            // Only static text values are checked for timestamps.
            if (element.Role != "AXStaticText" || element.Value == null)
            {
                return;
            }
            var value = SwiftText.TrimmingWhitespacesAndNewlines(element.Value);
            if (IsTimestampText(value))
            {
                stamps.Add(value);
            }
        });
        // A unit with no timestamps is not a saved draft, and a single unlabelled timestamp is
        // enough to treat it as a message.
        return stamps.Count > 0 && stamps.All(IsLabelledTimestamp);
    }

    private static bool IsLabelledTimestamp(string value)
    {
        // Works on SwiftText characters, so the index counts characters rather than UTF-16 units.
        var units = SwiftText.Characters(value);
        var colon = Array.FindIndex(units, IsColon);
        if (colon < 0)
        {
            return false;
        }
        // The text before the first colon must be at least two letters or spaces. "Saved: 10:15"
        // gives "Saved" and is labelled; "10:15" gives "10" and is not.
        var rest = SwiftText.TrimmingWhitespaces(string.Concat(units[..colon]));
        return SwiftText.Count(rest) >= 2 && SwiftText.Characters(rest).All(
            unit => SwiftText.IsLetter(unit) || SwiftText.IsWhitespace(unit));
    }

    /// <summary>
    /// Compares whole characters, accepting the ASCII colon and the fullwidth colon (U+FF1A).
    /// </summary>
    private static bool IsColon(string character) => character == ":" || character == FullwidthColon;
    private static readonly string FullwidthColon = '：'.ToString();

    private (string Sender, string Body)? Message(AccessibilityElement unit, Identity identity)
    {
        // A unit with no sender gives no message, even if it has body text.
        if (SenderName(unit) is not { } sender)
        {
            return null;
        }
        // The sender is passed so that the first body piece equal to the sender's name is dropped
        // from the body.
        var body = ExtractBody(unit, sender);
        if (body.Length == 0)
        {
            return null;
        }
        var shown = ShownAddress(unit);
        // The bracketed address shown in the unit, when one exists, decides whether the sender is
        // the user.
        return (identity.IsUser(sender, shown) ? "[USER]" : sender, body);
    }

    // The address a unit shows on its own between angle brackets, if any.
    private static string? ShownAddress(AccessibilityElement unit)
    {
        string? shown = null;
        ForEachElement(unit, 0, element =>
        {
            // The callback keeps running over the whole unit, but once an address is found every
            // later element is ignored.
            if (shown != null || element.Role != "AXStaticText" || element.Value is not { } value)
            {
                return;
            }
            var trimmed = SwiftText.TrimmingWhitespacesAndNewlines(value);
            // The trimmed text must be exactly an address in angle brackets: the length check
            // rejects any extra text inside the brackets.
            if (SwiftText.HasPrefix(trimmed, "<") && SwiftText.HasSuffix(trimmed, ">")
                && Address(trimmed) is { } address
                && SwiftText.Count(trimmed) == SwiftText.Count(address) + 2)
            {
                shown = address;
            }
        });
        return shown;
    }

    // The sender: a labelled pop-up button or heading first, then an avatar's description,
    // then a visible static text.
    private static string? SenderName(AccessibilityElement unit)
    {
        string? labelled = null;
        string? avatar = null;
        string? firstText = null;
        // One preorder pass records the first hit of each kind, and the priority is applied after
        // the pass. A labelled control found after an avatar still wins.
        ForEachElement(unit, 0, element =>
        {
            if (labelled == null && element.Role is "AXPopUpButton" or "AXHeading")
            {
                // The first non-null of description, title and value, even if blank. Only text
                // that contains a colon yields a name.
                var probe = element.Description ?? element.Title ?? element.Value ?? "";
                if (!IsTimestampText(probe) && NameAfterLabel(probe) is { } named)
                {
                    labelled = named;
                }
            }
            if (avatar == null && element.Role == "AXImage" && element.Description is { } image)
            {
                var trimmed = SwiftText.TrimmingWhitespacesAndNewlines(image);
                if (trimmed.Length > 0 && !IsTimestampText(trimmed))
                {
                    avatar = trimmed;
                }
            }
            // The visible-text fallback skips one-character texts and timestamps, so a time label
            // is never taken as a sender.
            if (firstText == null && element.Role == "AXStaticText" && IsVisible(element)
                && element.Value is { } value)
            {
                var candidate = SwiftText.TrimmingWhitespacesAndNewlines(value);
                if (SwiftText.Count(candidate) >= 2 && !IsTimestampText(candidate))
                {
                    firstText = candidate;
                }
            }
        });
        return labelled ?? avatar ?? firstText;
    }

    // The name after a label's first colon; short names only, never an address.
    private static string? NameAfterLabel(string raw)
    {
        if (AfterFirstColon(SwiftText.TrimmingWhitespacesAndNewlines(raw)) is not { } name)
        {
            return null;
        }
        var count = SwiftText.Count(name);
        // Names of 2–80 chars with no "<" or "@" are kept. Example: "From: Support" gives
        // "Support"; "From: <…@…>" gives null.
        if (count < 2 || count > 80 || SwiftText.ContainsCharacters(name, "<") || SwiftText.ContainsCharacters(name, "@"))
        {
            return null;
        }
        return name;
    }

    private static string? AfterFirstColon(string trimmed)
    {
        var units = SwiftText.Characters(trimmed);
        var index = Array.FindIndex(units, IsColon);
        // Null when there is no colon; a colon at the end yields an empty string, not null.
        return index < 0 ? null : SwiftText.TrimmingWhitespacesAndNewlines(string.Concat(units[(index + 1)..]));
    }

    private static string ExtractBody(AccessibilityElement row, string sender)
    {
        var parts = new List<string>();
        var skippedSender = false;
        // A new piece is started only by a visible static text that does not continue inline from
        // the previous text. Skipped roles add nothing and do not flush.
        StringBuilder? piece = null; // null = flush boundary (container run / hidden / image / button)
        AccessibilityElement? lastText = null;
        void Flush()
        {
            var value = piece == null ? "" : SwiftText.TrimmingWhitespacesAndNewlines(piece.ToString());
            piece = null;
            // Blank pieces and timestamp pieces are dropped from the body.
            if (value.Length == 0 || IsTimestampText(value))
            {
                return;
            }
            // Only the first piece equal to the sender is dropped; later repeats of the name stay
            // in the body.
            if (!skippedSender && NamesEqual(value, sender))
            {
                skippedSender = true;
                return;
            }
            parts.Add(value);
        }
        void Visit(AccessibilityElement element)
        {
            switch (element.Role)
            {
                case "AXStaticText":
                    // Appending needs an open piece and WindowText.ContinuesInline to accept the
                    // previous static text as its neighbour.
                    var inline = piece != null && WindowText.ContinuesInline(lastText, element);
                    lastText = element;
                    if (inline)
                    {
                        piece!.Append(element.Value);
                        return;
                    }
                    Flush();
                    // A hidden or valueless text leaves piece null, so the next text starts a
                    // fresh piece instead of appending.
                    if (!IsVisible(element) || element.Value == null)
                    {
                        return;
                    }
                    piece = new StringBuilder(element.Value);
                    return;
                case "AXListMarker":
                case "AXButton":
                case "AXCheckBox":
                case "AXMenuItem":
                case "AXTextArea":
                case "AXPopUpButton":
                case "AXRadioButton":
                case "AXImage":
                case "AXTextField":
                case "AXHeading":
                case "AXToolbar":
                    // Controls, images, headings, fields and toolbars contribute no text, and
                    // their subtrees are not visited.
                    return;
                default:
                    foreach (var child in element.Children)
                    {
                        Visit(child);
                    }
                    return;
            }
        }
        Visit(row);
        // The final piece is flushed here; the loop flushes a piece only when the next non-inline
        // text starts.
        Flush();
        // Pieces are joined with single spaces, then CleanBody cuts any trailing quoted header.
        return CleanBody(String.Join(" ", parts));
    }

    private static bool QuotedThreadPresent(AccessibilityElement window)
        => OutlookQuotedThread.BlockHeaders(AllText(window, TimestampLabelMaxLength)).Count > 0;

    // The group or list holding timestamped units, ranked by enclosing the composer (any
    // when nothing is focused), a counted title, the unit count, the smaller area and the
    // earlier position; groups left of the composer are skipped.
    internal static AccessibilityElement? MessagesGroup(AccessibilityElement window, AccessibilityElement? focused = null)
    {
        // When nothing is focused or the composer has no frame, the left-of-composer filter below
        // is skipped.
        var composer = focused?.Frame;
        AccessibilityElement? best = null;
        (bool Encloses, bool Counted, int Count, double Area, int Position) bestScore =
            (false, false, 0, double.MaxValue, int.MaxValue);
        // Positions are handed out in preorder, so an element's position is smaller than those of
        // its descendants.
        var order = 0;
        (bool HasTimestamp, bool EnclosesFocused) Record(AccessibilityElement element, int depth)
        {
            var position = order++;
            var hasTimestampText = element.Role == "AXStaticText"
                && element.Value is { } value && IsTimestampText(value);
            // Starts true only for the focused element itself and turns true when any child's
            // subtree contains it.
            var enclosesFocused = focused != null && element == focused;
            if (depth >= MaxDepth)
            {
                // At the depth limit the element's own timestamp still counts toward its parent,
                // but its children are not walked.
                return (hasTimestampText, enclosesFocused);
            }
            var markedUnits = 0;
            foreach (var child in element.Children)
            {
                var child2 = Record(child, depth + 1);
                if (child2.HasTimestamp)
                {
                    markedUnits++;
                }
                if (child2.EnclosesFocused)
                {
                    enclosesFocused = true;
                }
            }
            // Only groups and lists with at least one direct child whose subtree holds a timestamp
            // are candidates; markedUnits counts those children.
            if (element.Role is not ("AXGroup" or "AXList") || markedUnits < 1)
            {
                return (hasTimestampText || markedUnits > 0, enclosesFocused);
            }
            // A group whose right edge lies within 8 pt of the composer's left edge is skipped as
            // lying left of it, matching ReadMail's unit filter.
            if (composer is { } box && element.Frame is { } frame && frame.MaxX <= box.MinX + 8)
            {
                return (hasTimestampText || markedUnits > 0, enclosesFocused);
            }
            var counted = IsCountedTitle(element.Title ?? element.Description);
            // A missing frame counts as the largest possible area, so it loses every area tie.
            var area = element.Frame is { } f ? f.Width * f.Height : double.MaxValue;
            var score = (Encloses: focused == null || enclosesFocused, Counted: counted, Count: markedUnits, Area: area, Position: position);
            // Lexicographic order: enclosing the composer, then a counted title, more units,
            // smaller area, earlier position. The starting score has zero units, so the first
            // candidate always replaces it. Example: a list with 3 units around the composer beats
            // a non-enclosing group with 5.
            var better = score.Encloses != bestScore.Encloses ? score.Encloses
                : score.Counted != bestScore.Counted ? score.Counted
                : score.Count != bestScore.Count ? score.Count > bestScore.Count
                : score.Area != bestScore.Area ? score.Area < bestScore.Area
                : score.Position < bestScore.Position;
            if (better)
            {
                best = element;
                bestScore = score;
            }
            return (hasTimestampText || markedUnits > 0, enclosesFocused);
        }
        Record(window, 0);
        return best;
    }

    // The distinct senders of the group's timestamped units.
    private static List<string> ThreadParticipants(AccessibilityElement? group)
    {
        if (group == null)
        {
            return new List<string>();
        }
        var senders = new List<string>();
        // Only direct children are checked, unlike MessageUnits, which descends into described
        // groups.
        foreach (var unit in group.Children)
        {
            if (!HasTimestamp(unit) || SenderName(unit) is not { } sender)
            {
                continue;
            }
            // Names are compared with SwiftText canonical equality, so different encodings of the
            // same name count once.
            if (!senders.Any(name => SwiftText.CanonicallyEqual(name, sender)))
            {
                senders.Add(sender);
            }
        }
        return senders;
    }

    // Address texts below and right of the thread, top to bottom, without the first.
    private static List<string> ComposeRecipients(AccessibilityElement window, ElementFrame? thread)
    {
        // With no thread frame both bounds are zero, so address texts anywhere at non-negative
        // positions qualify.
        var threadBottom = thread?.MaxY ?? 0;
        var threadLeft = thread?.MinX ?? 0;
        var below = new List<(double MinY, string Text)>();
        ForEachElement(window, 0, element =>
        {
            // Only address controls and static texts are read; the first of value, title and
            // description that contains "@" is taken.
            if (!IsAddressControl(element) && element.Role != "AXStaticText")
            {
                return;
            }
            if (new[] { element.Value, element.Title, element.Description }
                .FirstOrDefault(candidate => candidate != null && SwiftText.ContainsCharacters(candidate, "@")) is not { } text
                || element.Frame is not { } frame
                || frame.MinY < threadBottom || frame.MinX < threadLeft)
            {
                return;
            }
            below.Add((frame.MinY, text));
        });
        // Sorted top to bottom with OrderBy, which keeps tree order on equal tops; the topmost
        // entry is dropped.
        return below.OrderBy(entry => entry.MinY).Skip(1).Select(entry => entry.Text).ToList();
    }

    // A recipient matches a participant by its full text, its display name or its address.
    private static bool RecipientMatchesParticipant(string recipient, List<string> participants)
    {
        var bare = DisplayNameStrippingAddress(recipient);
        var address = Address(recipient);
        // NamesEqual needs both sides to be at least two chars, so empty or one-letter parts never
        // match.
        return participants.Any(participant =>
            NamesEqual(participant, recipient) || NamesEqual(participant, bare)
            || (address != null && NamesEqual(participant, address)));
    }

    private static string DisplayNameStrippingAddress(string raw)
    {
        // Removes a trailing part in angle brackets or parentheses that contains "@". "Name <…@…>"
        // becomes "Name"; text that is only "<…@…>" comes back unchanged.
        var withoutAddress = SwiftText.TrimmingWhitespaces(IcuRegex.Replace(raw, "\\s*[<(][^<>()]*@[^<>()]*[>)]\\s*$", ""));
        return withoutAddress.Length > 0 ? withoutAddress : raw;
    }

    // A display name (2+ chars, not an address) next to its address, with any leading
    // label removed.
    private static (string Text, string Address)? NamedAddress(string raw)
    {
        var address = Address(raw);
        if (address == null)
        {
            return null;
        }
        // A leading letters-only label and colon, such as "To: ", is removed after the trailing
        // address is stripped.
        var stripped = IcuRegex.Replace(DisplayNameStrippingAddress(raw), "^\\s*\\p{L}+:\\s*", "");
        var text = OutlookQuotedThread.TrimmingUnits(stripped,
            unit => unit is ' ' or '(' or ')' or '<' or '>');
        // Example: "To: Support <…@…>" gives ("Support", the address). A name shorter than two
        // chars or still containing "@" gives null.
        return SwiftText.Count(text) < 2 || SwiftText.ContainsCharacters(text, "@") ? null : (text, address);
    }

    // First address-shaped run.
    private const string AddressPattern = "[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\\.[A-Za-z]{2,}";
    /// <summary>
    /// Returns the first match, sliced by the start and end indices SwiftRegex.RangeOf returns;
    /// null when nothing matches.
    /// </summary>
    private static string? Address(string raw) => SwiftRegex.RangeOf(raw, AddressPattern)
        is { } range ? raw[range.Item1..range.Item2] : null;

    private static bool HasTimestamp(AccessibilityElement row)
    {
        // Checks the element itself and then all descendants with no depth limit.
        if (row.Role == "AXStaticText" && row.Value is { } value && IsTimestampText(value))
        {
            return true;
        }
        return row.Children.Any(HasTimestamp);
    }

    /// <summary>
    /// Caps the recursive walks in ReplyRecipients, IdentityIn, MessagesGroup and ForEachElement.
    /// </summary>
    private const int MaxDepth = 120;
    /// <summary>
    /// Also passed as the depth cap of the whole-window walk in QuotedThreadPresent.
    /// </summary>
    private const int TimestampLabelMaxLength = 60;

    /// <summary>
    /// CleanBody turns this and the narrow variant into plain spaces before collapsing whitespace.
    /// </summary>
    private static readonly string NoBreakSpace = '\u00A0'.ToString();
    private static readonly string NarrowNoBreakSpace = '\u202F'.ToString();

    internal static bool IsTimestampText(string value)
    {
        // Timestamps are short labels, not general text scans.
        return SwiftText.Count(value) <= TimestampLabelMaxLength
            && IcuRegex.IsMatch(value, "(?<!\\d)\\d{1,2}[:.]\\d{2}(?!\\d)");
    }

    private static bool IsVisible(AccessibilityElement element)
        => element.Frame is { } frame ? frame.Width > 0 && frame.Height > 0 : true;

    // The chain from the target up to the root, target first.
    private static List<AccessibilityElement> Ancestors(AccessibilityElement target, AccessibilityElement root)
    {
        var chain = new List<AccessibilityElement>();
        bool Visit(AccessibilityElement element)
        {
            // Elements are added on the way back up, so the list runs from the target to the root
            // and is empty when the target is not under the root.
            if (element == target)
            {
                chain.Add(element);
                return true;
            }
            foreach (var child in element.Children)
            {
                if (Visit(child))
                {
                    chain.Add(element);
                    return true;
                }
            }
            return false;
        }
        Visit(root);
        return chain;
    }

    /// <summary>
    /// All static text under <paramref name="root"/>, ordered by frame top; runs whose
    /// tops lie within two points of each other share a line.
    /// </summary>
    private static string AllText(AccessibilityElement root, int maxDepth)
    {
        var runs = new List<(double MinY, int Order, string Text)>();
        void Visit(AccessibilityElement element, int depth)
        {
            if (depth > maxDepth)
            {
                return;
            }
            if (element.Role == "AXStaticText" && element.Value != null)
            {
                var trimmed = SwiftText.TrimmingWhitespacesAndNewlines(element.Value);
                if (trimmed.Length > 0)
                {
                    // Runs with no frame sort after all placed runs. Order records discovery
                    // order, so equal tops keep tree order.
                    runs.Add((element.Frame?.MinY ?? double.MaxValue, runs.Count, trimmed));
                }
            }
            foreach (var child in element.Children)
            {
                Visit(child, depth + 1);
            }
        }
        Visit(root, 0);
        var lines = new List<string>();
        var sameLine = new List<string>();
        double? currentY = null;
        foreach (var run in runs.OrderBy(r => r.MinY).ThenBy(r => r.Order))
        {
            // Each run is compared to the first run of the current line. Tops 0, 2 and 4 give one
            // line "0 2" and a new line at 4.
            if (currentY is { } y && Math.Abs(run.MinY - y) <= 2)
            {
                sameLine.Add(run.Text);
                continue;
            }
            if (sameLine.Count > 0)
            {
                lines.Add(String.Join(" ", sameLine));
            }
            sameLine = [run.Text];
            currentY = run.MinY;
        }
        if (sameLine.Count > 0)
        {
            lines.Add(String.Join(" ", sameLine));
        }
        return String.Join("\n", lines);
    }

    private static void ForEachElement(AccessibilityElement root, int depth, Action<AccessibilityElement> visit)
    {
        // Preorder. The callback still sees an element at the depth limit, but not its children.
        visit(root);
        if (depth >= MaxDepth)
        {
            return;
        }
        foreach (var child in root.Children)
        {
            ForEachElement(child, depth + 1, visit);
        }
    }

    /// <summary>
    /// Three date forms: a day, a month word and a four-digit year; a month word, a day, an
    /// optional comma and a year; or numbers separated by slashes, dots or dashes.
    /// </summary>
    private const string DatePattern = "(?:\\d{1,2}\\s+[\\p{L}]{2,}\\.?\\s+\\d{4}|[\\p{L}]{2,}\\.?\\s+\\d{1,2},?\\s+\\d{4}|\\d{1,2}[/.-]\\d{1,2}[/.-]\\d{2,4})";

    // Cuts a trailing quoted header: everything from an address in angle brackets on, then
    // from a date before it on, then up to two short words before that date.
    internal static string CleanBody(string text)
    {
        // No-break spaces become plain spaces and any whitespace run collapses to one space before
        // the search.
        var trimmed = SwiftText.TrimmingWhitespaces(IcuRegex.Replace(
                SwiftText.ReplacingOccurrences(
                    SwiftText.ReplacingOccurrences(text, NoBreakSpace, " "), NarrowNoBreakSpace, " "),
                "\\s+", " "));
        // Without an address in angle brackets there is no quoted header to cut, and the
        // normalised text is returned.
        if (SwiftRegex.RangeOf(trimmed, "\\s*<[^<>]*@[^<>]*>") is not {} signature)
        {
            return trimmed;
        }
        var beforeSignature = trimmed[..signature.Item1];
        // With no date before the address, everything from the address on is cut.
        if (SwiftRegex.RangeOf(beforeSignature, DatePattern) is not {} dateRun)
        {
            return SwiftText.TrimmingWhitespaces(beforeSignature);
        }
        var candidate = SwiftText.TrimmingWhitespaces(beforeSignature[..dateRun.Item1]);
        // Drops up to two trailing words of at most 4 chars, stopping when the text before a word
        // ends with a comma. Example: "See you then. On Tue, " followed by a date and "Name <…@…>"
        // drops "Tue," and then "On", leaving "See you then.".
        for (var step = 0; step < 2; step++)
        {
            var space = SwiftText.LastIndexOfCharacter(candidate, ' ');
            if (space < 0)
            {
                break;
            }
            var suffix = candidate[(space + 1)..];
            var prefix = SwiftText.TrimmingWhitespaces(candidate[..space]);
            if (SwiftText.Count(suffix) > 4 || SwiftText.HasSuffix(prefix, ","))
            {
                break;
            }
            candidate = prefix;
        }
        return SwiftText.TrimmingWhitespaces(candidate);
    }

    internal static bool NamesEqual(string a, string b)
    {
        var left = SwiftText.TrimmingWhitespaces(SwiftText.Lowercased(a));
        var right = SwiftText.TrimmingWhitespaces(SwiftText.Lowercased(b));
        // Both sides are lowercased and trimmed and must be at least two chars, so one-letter or
        // empty names never compare equal.
        return SwiftText.Count(left) >= 2 && SwiftText.Count(right) >= 2 && SwiftText.CanonicallyEqual(left, right);
    }

    /// <summary>
    /// Names lists every known name or address of the user; Email is the account's own address;
    /// AccountName is the page display name; TitleAddress is an address taken from the page title.
    /// </summary>
    private sealed record Identity(IReadOnlyList<string> Names, string? Email, IReadOnlyList<string> RecipientNames,
        string? RecipientEmail, string? AccountName = null, string? TitleAddress = null)
    {
        internal bool Matches(string sender)
        {
            // The account email is compared through NamesEqual, which ignores case, before the
            // name list is searched.
            if (Email != null && NamesEqual(Email, sender))
            {
                return true;
            }
            return Names.Any(name => NamesEqual(name, sender));
        }

        internal bool IsUser(string sender, string? shown)
        {
            // Name matching applies only when the unit shows no address or no account or title
            // address is known.
            if (shown == null || (Email == null && TitleAddress == null))
            {
                return Matches(sender);
            }
            // A shown address decides on its own. Example: the shown address differs from Email
            // while the sender equals the page name, so the sender is not the user.
            return (Email != null && SwiftText.ComparesSameIgnoringCase(shown, Email))
                || (TitleAddress != null && SwiftText.ComparesSameIgnoringCase(shown, TitleAddress));
        }
    }
}
