using System.Runtime.CompilerServices;
using System.Text;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Context;

/// <summary>
/// Context for Gmail in the browser: the reading pane's message rows (each led by its
/// sender) become a sender/message transcript, and the reply box's draft and recipients
/// feed memory and proactive gating.
/// </summary>
internal sealed class GmailContextProvider : IAppContextProvider
{
    private const string AddressPattern = @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}";
    private const int TimestampLabelMaxLength = 60;
    private const string TimePattern = @"(?<!\d)\d{1,2}[:.]\d{2}(?!\d)";

    private readonly Func<string> systemUserName;

    internal GmailContextProvider(Func<string>? systemUserName = null)
    {
        this.systemUserName = systemUserName ?? (() => SystemAccountName.Current);
    }

    public IReadOnlySet<string> SupportedHosts { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "mail.google.com" };

    public AppBehaviorOverrides BehaviorOverrides { get; } = new(
        Proactive: new(false),
        DraftReconcile: new(true),
        Selection: new(null, false));

    public WindowsHostOverrides HostOverrides { get; } = new(
        Caret: new(true, null, null, null, null, null, null),
        Apply: new(null, null, null, null, true, null, null, true, null, null, null, null, null, null, null, null, null, null, null, null),
        TextExtraction: new(StripsInlineHostSuggestion: true));

    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) => false;

    public bool OwnsFocusedPage(AccessibilityElement window, AccessibilityElement focused)
    {
        // Prefers the list around the focus, then the window's list with the most timestamped
        // rows; a page owns focus only when some row shows a clock time.
        if (MessagesList(focused, window) is not { } list)
        {
            return false;
        }

        return list.Children.Any(HasTimestamp);
    }

    public string ExtractContext(ProviderRead read)
    {
        if (read.Tree is not { Root: { } window, Focused: { } focused })
        {
            return "";
        }

        return ExtractContext(window, focused);
    }

    private string ExtractContext(AccessibilityElement window, AccessibilityElement focused)
    {
        if (MessagesList(focused, window) is not { } list)
        {
            return "";
        }

        var identity = UserIdentityIn(window);

        var turns = new List<(string Sender, string Body)>();
        foreach (var element in list.Children.Where(HasTimestamp))
        {
            // Rows with no sender text or an empty body are left out, so counts and transcript
            // cover only readable messages.
            if (Message(element, identity) is { Body.Length: > 0 } turn)
            {
                turns.Add(turn);
            }
        }

        if (turns.Count == 0)
        {
            return "";
        }

        // All-caps tokens repeated across the thread's messages -- a banner shell, not
        // the messages' own words.
        var banners = RepeatedAllCapsTokens(turns.Select(turn => turn.Body), 3);

        var lines = new List<string> { "SENDER|MESSAGE" };
        foreach (var (sender, body) in turns)
        {
            // A body made only of banner tokens strips to empty and its line is dropped below, so
            // a turn can vanish from the transcript.
            var text = banners.Count == 0 ? body : Stripping(banners, body);
            if (text.Length != 0)
            {
                lines.Add(ContextGrammar.Line(sender, text));
            }
        }

        // Only the header line means every body stripped to nothing; that reads as no context
        // rather than an empty table.
        return lines.Count <= 1 ? "" : string.Join("\n", lines);
    }

    /// <summary>
    /// Standalone all-caps tokens repeated across at least <paramref name="minRepeats"/>
    /// of the given texts, each reported under its first-seen cased spelling. A
    /// newsletter shell -- a donation campaign or event banner -- is the same handful of
    /// caps on nearly every message body, while sentence text varies. Tokens are taken
    /// on a letter-only split, so a numeral inside a token (a timer's mixed
    /// <c>3D05H07M</c>) neither stops it registering nor survives as its own boundary.
    /// </summary>
    private static IReadOnlyCollection<string> RepeatedAllCapsTokens(
        IEnumerable<string> bodies, int minRepeats)
    {
        var counts = new Dictionary<string, (string Display, int Count)>(StringComparer.Ordinal);
        foreach (var body in bodies)
        {
            var distinct = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var token in body.SplitWhere(character => !character.IsLetter()))
            {
                // Four or more letters, unchanged by uppercasing but changed by lowercasing:
                // "DONATE" qualifies, while "ACME" in a three-letter "FAQ" or a caseless script
                // token does not.
                if (token.Count() >= 4 &&
                    token.CanonicallyEqual(token.Uppercased()) &&
                    !token.CanonicallyEqual(token.Lowercased()))
                {
                    distinct.TryAdd(token.Canonical(), token);
                }
            }

            foreach (var (key, display) in distinct)
            {
                // The display spelling is fixed by the first body that produced the key; later
                // bodies only raise the count.
                counts[key] = counts.TryGetValue(key, out var entry)
                    ? (entry.Display, entry.Count + 1)
                    : (display, 1);
            }
        }

        return counts.Values
            .Where(entry => entry.Count >= minRepeats)
            .Select(entry => entry.Display)
            .ToArray();
    }

    /// <summary>
    /// <paramref name="banners"/> removed wherever they occur, then whitespace collapsed
    /// and trimmed -- leaving the message's own sentences to carry the context.
    /// </summary>
    private static string Stripping(IEnumerable<string> banners, string body)
    {
        // The letter lookarounds keep a banner from being cut out of a longer word, e.g. "SALE"
        // stays inside "WHOLESALE". Banners apply in turn, so an earlier removal can make a later
        // one match.
        var stripped = banners.Aggregate(body,
            (current, banner) => IcuRegex.Replace(current,
                @"(?<![\p{L}])" + SwiftRegex.EscapedPattern(banner) + @"(?![\p{L}])",
                "", false));

        // Removal leaves doubled spaces where tokens stood; collapsing afterwards joins the
        // remaining sentences with single spaces.
        return IcuRegex.Replace(stripped, @"\s+", " ", false).TrimmingWhitespaces();
    }

    /// <summary>A focused message row is a one-to-one thread; anything else is unknown.</summary>
    public bool? IsGroupChat(ProviderRead read)
    {
        // null rather than false when focus is outside a row: the kind is unknown, not known to be
        // one-to-one.
        if (read.Tree?.Focused is not { } focused || EnclosingMessageRow(focused) is null)
        {
            return null;
        }

        return false;
    }

    /// <summary>Whether the focus sits inside one of the thread's message rows.</summary>
    public bool IsComposingReply(ProviderRead read)
    {
        if (read.Tree?.Focused is not { } focused)
        {
            return false;
        }
        return EnclosingMessageRow(focused) is not null;
    }

    /// <summary>
    /// Footer naming the message the reply answers: the body of the message row that
    /// holds the focus, cut to 240 characters. Only added to a transcript context.
    /// </summary>
    public string AppendReplyTarget(string context, ProviderRead read)
    {
        // The footer is only added to the transcript this provider builds, which always begins
        // with this header.
        if (!context.HasPrefix("SENDER|MESSAGE\n"))
        {
            return context;
        }

        if (read.Tree is not { Root: { } window, Focused: { } focused })
        {
            return context;
        }

        if (EnclosingMessageRow(focused) is not { } row)
        {
            return context;
        }

        if (Message(row, UserIdentityIn(window)) is not { Body.Length: > 0 } turn)
        {
            return context;
        }

        // Prefix caps the reply target at 240 characters however long the message is.
        return context + "\nREPLY_TARGET|" + turn.Body.Prefix(240);
    }

    /// <summary>
    /// Don't volunteer outside a message row, in a body carrying a dashed divider, or when
    /// the compose form's recipients name neither a thread participant nor a domain the
    /// thread's addresses share.
    /// </summary>
    public bool SuppressesProactive(ProviderRead read, string? body)
    {
        if (read.Tree?.Focused is not { } focused)
        {
            return false;
        }

        var window = focused.Window;

        // Outside a message row there is no reply to suggest for, so proactive output is always
        // held back.
        if (EnclosingMessageRow(focused) is null)
        {
            return true;
        }

        // Five or more dashes in a row are treated as a divider in the body and suppress
        // suggestions.
        if (body is not null && IcuRegex.IsMatch(body, @"-{5,}", false))
        {
            return true;
        }

        var participants = ThreadParticipants(window);
        var recipients = ComposeRecipients(focused);
        // No recipient text found: nothing contradicts the thread, so suggestions are allowed.
        if (recipients.Count == 0)
        {
            return false;
        }

        if (recipients.Any(recipient => RecipientMatchesParticipant(recipient, participants)))
        {
            return false;
        }

        // Recipients that match no participant may still be allowed when their address domain is
        // shared with the thread's addresses.
        return !RecipientSharesDomainWithThread(recipients, window);
    }

    /// <summary>
    /// The draft alone: the static text above the reply box's splitter is matched
    /// against the start of <paramref name="text"/> (whitespace and byte-order marks
    /// ignored) and cut off, unless the caret sits past the whitespace that follows it.
    /// </summary>
    public string? MemoryDraft(ProviderRead read, string text)
    {
        if (read.Tree?.Focused is not { } focused)
        {
            return text;
        }

        var siblings = focused.Children;
        var split = -1;
        // Only the first splitter among the focus's direct children counts; the loop stops once
        // split is set.
        for (var index = 0; index < siblings.Count && split < 0; index++)
        {
            if (siblings[index].Role == "AXSplitter")
            {
                split = index;
            }
        }

        if (split < 0)
        {
            return text;
        }

        var above = new StringBuilder();
        void Collect(AccessibilityElement element, int depth)
        {
            // Depth 16 bounds the walk above the splitter; a static text ends its branch, since
            // its value already holds its text.
            if (depth >= 16)
            {
                return;
            }

            if (element.Role == "AXStaticText")
            {
                above.Append(element.Value);
                return;
            }

            foreach (var child in element.Children)
            {
                Collect(child, depth + 1);
            }
        }

        for (var index = 0; index < split; index++)
        {
            Collect(siblings[index], 0);
        }

        // Whitespace and byte-order marks are dropped from both sides so line wrapping in the
        // quoted text does not stop it matching the field text.
        var quote = above.ToString().Where(character => !char.IsWhiteSpace(character) && character != '\uFEFF').ToArray();
        int matched = 0, userStart = 0;
        // Walks the field text matching the quote one non-space character at a time; userStart
        // ends just past the last matched character, so the quote's own trailing spaces stay in
        // the returned prefix.
        for (int index = 0; matched < quote.Length && index < text.Length; index++)
        {
            if (char.IsWhiteSpace(text[index]) || text[index] == '\uFEFF')
            {
                continue;
            }

            // Any mismatch means the text does not start with the quote, so the whole text is kept
            // as the draft.
            if (text[index] != quote[matched])
            {
                return text;
            }

            matched++;
            userStart = index + 1;
        }

        // Text that ran out before the quote was fully matched is returned whole.
        if (matched != quote.Length)
        {
            return text;
        }

        // end skips the whitespace after the quote; a caret beyond it means the user typed after
        // the quote, so nothing is cut.
        int end = userStart;
        while (end < text.Length && (char.IsWhiteSpace(text[end]) || text[end] == '\uFEFF'))
        {
            end++;
        }

        if (CaretIn(read.Field, text) is { } caret && caret > end)
        {
            return text;
        }

        // What is kept is the text up to and including the quote's last character. An empty quote
        // keeps nothing, since userStart stays 0.
        return text[..userStart];
    }

    /// <summary>
    /// The caret's offset within <paramref name="text"/> when the field's whole value,
    /// byte-order marks dropped, trims to exactly <paramref name="text"/>; null otherwise.
    /// </summary>
    private static int? CaretIn(TextSnapshot field, string text)
    {
        var value = field.Text;
        // The caret is clamped before counting, so an offset past the end or below zero still maps
        // into the value.
        var caret = Math.Clamp(field.CaretOffset, 0, value.Length);
        var document = new StringBuilder(value.Length);
        int documentCaret = 0;
        for (int index = 0; index < value.Length; index++)
        {
            if (value[index] == '\uFEFF')
            {
                continue;
            }
            // Only characters before the caret move it, so each byte-order mark ahead of the caret
            // shifts it back by one.
            if (index < caret)
            {
                documentCaret++;
            }

            document.Append(value[index]);
        }

        var documentText = document.ToString();
        var trimmed = documentText.TrimmingWhitespacesAndNewlines();
        // The caret is only trusted when the field, BOMs removed and trimmed, is exactly the text;
        // otherwise offsets would point into different strings.
        if (trimmed.Length == 0 || !string.Equals(trimmed, text, StringComparison.Ordinal))
        {
            return null;
        }

        // lead is the leading whitespace trimmed away; subtracting it expresses the caret relative
        // to text, e.g. value "  hi" with caret 3 gives 3 - 2 = 1.
        var lead = documentText.IndexOf(trimmed, StringComparison.Ordinal);
        return Math.Clamp(documentCaret - lead, 0, text.Length);
    }

    // MARK: - Tree walking

    private static AccessibilityElement? MessagesList(AccessibilityElement focused, AccessibilityElement window) =>
        EnclosingContentList(focused) ?? BestContentList(window);

    /// <summary>
    /// The nearest <c>AXContentList</c> ancestor of <paramref name="element"/> that holds
    /// timestamped rows.
    /// </summary>
    private static AccessibilityElement? EnclosingContentList(AccessibilityElement element) =>
        WebProviderSupport.NearestAncestor(element, 80, candidate =>
            candidate.Role == "AXList" && candidate.Subrole == "AXContentList" &&
            candidate.Children.Any(HasTimestamp));

    /// <summary>The timestamped row containing <paramref name="focused"/>.</summary>
    private static AccessibilityElement? EnclosingMessageRow(
        AccessibilityElement focused, AccessibilityElement? list = null) =>
        (list ?? EnclosingContentList(focused))?.Children
            .Where(HasTimestamp)
            .FirstOrDefault(row => Contains(row, focused));

    private static bool Contains(AccessibilityElement root, AccessibilityElement target)
    {
        if (ReferenceEquals(root, target))
        {
            return true;
        }

        return root.Children.Any(child => Contains(child, target));
    }

    private static (string Sender, string Body)? Message(AccessibilityElement row, UserIdentity identity)
    {
        // The first non-timestamp static text in a row is the sender; a row without one yields no
        // message.
        if (FirstStaticText(row) is not { } sender)
        {
            return null;
        }

        var body = ExtractBody(row, sender);
        if (body.Length == 0)
        {
            return null;
        }

        // The user's own messages are all labelled "[USER]" so the transcript does not depend on
        // which name form the page shows.
        return (IsUsersOwn(sender, identity) ? "[USER]" : sender, body);
    }

    /// <summary>
    /// The sender names the signed-in user, or is the user's own address standing alone.
    /// </summary>
    private static bool IsUsersOwn(string sender, UserIdentity identity)
    {
        if (identity.Matches(sender))
        {
            return true;
        }

        if (identity.Email is { } email &&
            MemoryChatEvidence.BareAddress(sender) is { } address &&
            address.ComparesSameIgnoringCase(email))
        {
            return sender.TrimmingWhitespacesAndNewlines().Trim('<', '>').ComparesSameIgnoringCase(email);
        }

        return false;
    }

    private static string ExtractBody(AccessibilityElement row, string sender)
    {
        var parts = new List<string>();
        var stop = false;
        var skippedSender = false;
        StringBuilder? piece = null;
        AccessibilityElement? lastText = null;

        void Flush()
        {
            if (piece is null)
            {
                return;
            }

            var text = piece.ToString().TrimmingWhitespacesAndNewlines();
            piece = null;
            // Clock-time labels and blank pieces never become body parts.
            if (text.Length == 0 || IsTimestampText(text))
            {
                return;
            }

            // The sender's own name is already the line's speaker.
            if (!skippedSender && NamesEqual(text, sender))
            {
                skippedSender = true;
                return;
            }

            parts.Add(text);
        }

        void Visit(AccessibilityElement element)
        {
            if (stop)
            {
                return;
            }

            var role = element.Role ?? "";
            var subrole = element.Subrole ?? "";

            // Nothing past the splitter belongs to the message.
            if (role == "AXSplitter")
            {
                stop = true;
                return;
            }

            // Landmark regions and forms nested in a row are not message content.
            if ((subrole == "AXLandmarkRegion") || (subrole == "AXLandmarkForm"))
            {
                return;
            }

            switch (role)
            {
                case "AXStaticText":
                    // Adjacent inline runs (links, styled spans) continue one piece of
                    // text rather than starting a new part.
                    var inlineRun = piece is not null && WindowText.ContinuesInline(lastText, element);

                    lastText = element;
                    if (inlineRun)
                    {
                        piece!.Append(element.Value);
                        break;
                    }

                    Flush();
                    piece = new StringBuilder(element.Value ?? "");
                    break;

                // Controls, images and headings carry no message text.
                case "AXMenuButton":
                case "AXListMarker":
                case "AXButton":
                case "AXCheckBox":
                case "AXTextArea":
                case "AXMenuItem":
                case "AXPopUpButton":
                case "AXImage":
                case "AXHeading":
                    break;

                default:

                    // A group followed by a disclosure control is the message's hidden
                    // details footer, not content.
                    var children = element.Children;
                    for (int index = 0; index < children.Count; index++)
                    {
                        // The group is skipped only when a popup or menu button comes right after
                        // it; the control is still visited, and such buttons contribute no text.
                        if (children[index].Role == "AXGroup" && index + 1 < children.Count &&
                            IsDetailsControl(children[index + 1]))
                        {
                            continue;
                        }

                        Visit(children[index]);
                    }

                    break;
            }
        }

        Visit(row);
        Flush();

        // A name that both opens and closes the row frames the body; drop both.
        if (parts.Count >= 2 && NamesEqual(parts[0], parts[^1]))
        {
            parts.RemoveAt(parts.Count - 1);
            parts.RemoveAt(0);
        }

        return CleanBody(string.Join(" ", parts));
    }

    private UserIdentity UserIdentityIn(AccessibilityElement window, bool withSystemName = true)
    {
        var names = new List<string>();
        string? email = null;

        // The account button is the first button whose description or title holds an address in
        // parentheses; without one, email stays null.
        if (FirstElement(window, element => element.Role == "AXButton" && AccountLabel(element) is not null) is { } button &&
            AccountLabel(button) is { } label)
        {
            var (name, address) = ParseAccountLabel(label);
            if (name.Length > 0)
            {
                names.Add(name);
            }
            email = address;
        }

        var accountName = names.FirstOrDefault();

        // MailRead passes false so the local system account name cannot mark a sender as the user;
        // only page-visible identity counts there.
        var systemUserName = withSystemName ? this.systemUserName() : "";
        if (systemUserName.Length > 0)
        {
            names.Add(systemUserName);
        }

        return new UserIdentity(names, email, accountName);
    }

    /// <summary>Senders of the best content list's timestamped rows.</summary>
    private static IReadOnlyCollection<string> ThreadParticipants(AccessibilityElement window)
    {
        if (BestContentList(window) is not { } list)
        {
            return Array.Empty<string>();
        }

        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in list.Children.Where(HasTimestamp))
        {
            if (FirstStaticText(element) is { } sender)
            {
                names.Add(sender);
            }
        }

        return names;
    }

    /// <summary>
    /// Static text inside the nearest form or region landmark around the focus -- the
    /// compose form's recipient names. Text areas and nested regions don't count.
    /// </summary>
    private static IReadOnlyList<string> ComposeRecipients(AccessibilityElement focused)
    {
        if (WebProviderSupport.NearestAncestor(focused, 40, element =>
                element.Subrole is "AXLandmarkForm" or "AXLandmarkRegion") is not { } form)
        {
            return Array.Empty<string>();
        }

        var names = new List<string>();
        ForEachElement(form, 0, element =>
        {
            // Nested regions are skipped, but ForEachElement still walks their children; only the
            // region element's own text is passed over.
            if (element.Subrole == "AXLandmarkRegion" && !ReferenceEquals(element, form))
            {
                return;
            }

            if (element.Role == "AXTextArea")
            {
                return;
            }

            if (element.Role == "AXStaticText")
            {
                if (element.Value is { } text)
                {
                    var name = text.TrimmingWhitespacesAndNewlines();
                    // Text shorter than two characters, or a short clock label, is not taken as a
                    // recipient name.
                    if (name.Count() >= 2 && !IsTimestampText(name))
                    {
                        names.Add(name);
                    }
                }
            }
        });

        return names;
    }

    /// <summary>
    /// A recipient is in-thread when it, or its display name with the trailing address
    /// stripped, names the same person as a participant.
    /// </summary>
    private static bool RecipientMatchesParticipant(
        string recipient, IReadOnlyCollection<string> participants)
    {
        var bare = DisplayNameStrippingAddress(recipient);
        return participants.Any(name => NamesEqual(name, recipient) || NamesEqual(name, bare));
    }

    /// <summary>The display-name part of <c>Name &lt;address&gt;</c>; the raw text otherwise.</summary>
    private static string DisplayNameStrippingAddress(string raw)
    {
        var stripped = IcuRegex.Replace(
            raw,
            @"\s*[<(][^<>()]*@[^<>()]*[>)]\s*$",
            "", false).TrimmingWhitespaces();
        // Text that is only an address would strip to empty, so the raw text is returned instead.
        return stripped.Length > 0 ? stripped : raw;
    }

    /// <summary>
    /// Does any recipient's address domain match, or sit under, one the thread's
    /// addresses name?
    /// </summary>
    private static bool RecipientSharesDomainWithThread(
        IReadOnlyList<string> recipients, AccessibilityElement window)
    {
        var recipientDomains = recipients.Select(AddressDomain).OfType<string>().ToList();
        if (recipientDomains.Count == 0)
        {
            return false;
        }

        var threadDomains = ThreadHeaderAddresses(window).Select(AddressDomain).OfType<string>().ToList();
        // Subdomains match in both directions: "mail.x.org" pairs with "x.org". The leading dot
        // keeps "evilx.org" from matching "x.org".
        return recipientDomains.Any(recipient => threadDomains.Any(thread =>
            recipient == thread ||
            recipient.EndsWith("." + thread, StringComparison.Ordinal) ||
            thread.EndsWith("." + recipient, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Static texts in the thread's timestamped rows that are a bare address (optionally
    /// in angle brackets), skipping landmark regions and forms.
    /// </summary>
    private static List<string> ThreadHeaderAddresses(AccessibilityElement window)
    {
        var addresses = new List<string>();
        void Collect(AccessibilityElement element, int depth)
        {
            if (element.Subrole is "AXLandmarkRegion" or "AXLandmarkForm")
            {
                return;
            }

            // The value is checked before the depth cap, so an element at depth 120 still counts
            // while its children are not visited.
            if (element.Role == "AXStaticText" &&
                element.Value is { } value &&
                IcuRegex.IsMatch(value.TrimmingWhitespacesAndNewlines(),
                    @"^<?[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}>?$", false))
            {
                addresses.Add(value.TrimmingWhitespacesAndNewlines());
            }

            if (depth >= 120)
            {
                return;
            }

            foreach (var child in element.Children)
            {
                Collect(child, depth + 1);
            }
        }

        if (BestContentList(window) is not { } list)
        {
            return addresses;
        }

        foreach (var element in list.Children.Where(HasTimestamp))
        {
            Collect(element, 0);
        }

        return addresses;
    }

    private static string? AddressDomain(string text)
    {
        if (IcuRegex.FirstMatch(text, AddressPattern, false) is not { } match)
        {
            return null;
        }

        var address = text.Substring(match.Index, match.Length);
        return address[(address.LastIndexOf('@') + 1)..].Lowercased();
    }

    /// <summary>Whether any static text at or under <paramref name="row"/> reads as a clock time.</summary>
    private static bool HasTimestamp(AccessibilityElement row)
    {
        if (row.Role == "AXStaticText" && row.Value is { } value && IsTimestampText(value))
        {
            return true;
        }

        return row.Children.Any(HasTimestamp);
    }

    /// <summary>
    /// A short label holding a clock time; longer text that merely contains one stays
    /// in the body.
    /// </summary>
    private static bool IsTimestampText(string value) =>
        value.Count() <= TimestampLabelMaxLength && IcuRegex.IsMatch(value, TimePattern, false);

    /// <summary>Disclosure controls that follow a message's hidden details footer.</summary>
    private static bool IsDetailsControl(AccessibilityElement element) =>
        element.Role is "AXPopUpButton" or "AXMenuButton";

    private static string? FirstStaticText(AccessibilityElement element) =>
        WebProviderSupport.FirstStaticText(element, 16, text => !IsTimestampText(text));

    private static AccessibilityElement? BestContentList(AccessibilityElement window)
    {
        AccessibilityElement? best = null;
        var bestCount = 0;

        ForEachElement(window, 0, element =>
        {
            if (element == null ||
                element.Role != "AXList" ||
                element.Subrole != "AXContentList")
            {
                return;
            }

            var count = element.Children.Count(HasTimestamp);
            // Strictly greater wins, so among lists with equal counts the first one found in tree
            // order stays; lists with no timestamped rows are never chosen.
            if (count <= bestCount)
            {
                return;
            }

            best = element;
            bestCount = count;
        });

        return best;
    }

    private static AccessibilityElement? FirstElement(
        AccessibilityElement root,
        Func<AccessibilityElement, bool> predicate,
        int depth = 0)
    {
        if (predicate(root))
        {
            return root;
        }

        // The predicate is tested before the depth cap, so nodes at depth 120 can match but are
        // not descended into.
        if (depth >= 120)
        {
            return null;
        }

        foreach (var child in root.Children)
        {
            if (FirstElement(child, predicate, depth + 1) is { } match)
            {
                return match;
            }
        }

        return null;
    }

    private static void ForEachElement(
        AccessibilityElement root,
        int depth,
        Action<AccessibilityElement> visit)
    {
        visit(root);
        if (depth >= 120)
        {
            return;
        }

        foreach (var child in root.Children)
        {
            ForEachElement(child, depth + 1, visit);
        }
    }

    private static string CleanBody(string text)
    {
        var body = IcuRegex.Replace(text.ReplacingOccurrences("\u00A0", " "), @"\s+", " ", false)
             .TrimmingWhitespaces();

        // A trailing bracketed address ends the body.
        if (SwiftRegex.RangeOf(body, @"\s*<[^<>]*@[^<>]*>", false) is { } range)
        {
            body = body[..range.Item1].TrimmingWhitespaces();
        }

        return body;
    }

    private static string? AccountLabel(AccessibilityElement element)
    {
        foreach (var raw in new[] { element.Description, element.Title })
        {
            if (raw is null)
            {
                continue;
            }

            var label = raw.TrimmingWhitespacesAndNewlines();
            if (label.Length > 0 && SwiftRegex.Matches(label, @"\([^)]*@[^)]*\.[^)]*\)", false))
            {
                return label;
            }
        }

        return null;
    }

    internal static (string Name, string? Email) ParseAccountLabel(string raw)
    {
        var remaining = raw;
        // Text up to the first colon is dropped as a prefix; a label with no colon is parsed
        // whole.
        var prefix = remaining.IndexOfCharacter(':');
        if (prefix >= 0)
        {
            remaining = remaining[(prefix + 1)..];
        }

        remaining = remaining.TrimmingWhitespaces();

        string? email = null;
        if (SwiftRegex.RangeOf(remaining, AddressPattern, false) is { } range)
        {
            email = remaining[range.Item1..range.Item2];
            var open = remaining.LastIndexOf('(', range.Item1);
            if (open >= 0)
            {
                remaining = remaining[..open];
            }
        }

        // Any remaining parenthesised text is removed, then stray brackets are trimmed from the
        // ends; the name may come out empty.
        var name = IcuRegex.Replace(remaining, @"\s*\(.*\)\s*", "", false).Trim(' ', '(', ')', '<', '>');
        return (name, email);
    }

    private static bool NamesEqual(string left, string right)
    {
        var a = left.Lowercased().TrimmingWhitespaces();
        var b = right.Lowercased().TrimmingWhitespaces();
        // Comparison is case-insensitive and ignores outer whitespace; names under two characters
        // never match, so initials cannot pair by accident.
        return a.Count() >= 2 && b.Count() >= 2 && a.CanonicallyEqual(b);
    }

    private sealed record UserIdentity(IReadOnlyList<string> Names, string? Email, string? AccountName = null)
    {
        internal bool Matches(string sender) => Names.Any(name => NamesEqual(name, sender));
    }

    /// <summary>One read, all mail verdicts.</summary>
    private readonly ConditionalWeakTable<ProviderRead, MemoryChatEvidence.MailRead> mailReads = new();

    /// <summary>The open thread's subject, taken from the page title and confirmed by a
    /// heading inside the main landmark.</summary>
    public string? MemoryChatName(ProviderRead read)
    {
        if (read.Tree?.Focused is not { } focused ||
            MemoryText.ChatAddress(ChatEvidence.PageUrl(read)) is not { } address ||
            Subject(ChatEvidence.PageTitle(read)) is not { } subject)
        {
            return null;
        }

        // Climbs at most 80 parents to the main landmark, starting at the focus itself when it is
        // the landmark.
        var main = focused.Subrole == "AXLandmarkMain" ? focused : focused.Parent;
        for (var hops = 0; main is not null && main.Subrole != "AXLandmarkMain" && hops < 80; hops++)
        {
            main = main.Parent;
        }

        // A focused text box names the thread only when it is inside a message row and its own
        // main landmark shows the subject heading.
        if (focused.Role is "AXTextArea" or "AXTextField")
        {
            return EnclosingMessageRow(focused) is not null &&
                   main is { } container &&
                   NamesSubject(container, subject)
                ? subject
                : null;
        }

        if (main is { } recipients && NamesSubject(recipients, subject))
        {
            return subject;
        }

        // Other focus falls back to any main landmark in the tree whose heading matches the
        // subject.
        return FirstElement(
            read.Tree.Root ?? focused.Window,
            element => element.Subrole == "AXLandmarkMain" && NamesSubject(element, subject)) is not null
                ? subject
                : null;
    }

    /// <summary>Whether a heading under <paramref name="main"/> reads exactly
    /// <paramref name="subject"/>.</summary>
    private static bool NamesSubject(AccessibilityElement main, string subject) =>
        WebProviderSupport.ContainsDescendant(main, 60, element =>
            element.Role == "AXHeading" && (element.Title ?? "").TrimmingWhitespacesAndNewlines() == subject);

    /// <summary>The page title's " - "-separated segments before the last one holding an
    /// address, joined back; null when no such segment follows a subject.</summary>
    internal static string? Subject(string? pageTitle)
    {
        if (pageTitle is null)
        {
            return null;
        }
        var segments = pageTitle.ComponentsSeparatedBy(" - ").ToList();
        var addressIndex = segments.FindLastIndex(part => part.Contains('@'));
        // An index of 0 means nothing comes before the address, and -1 means there is no address;
        // both give null.
        if (addressIndex < 1)
        {
            return null;
        }
        var subject = string.Join(" - ", segments.Take(addressIndex)).TrimmingWhitespaces();
        return subject.Length > 0 ? subject : null;
    }

    /// <summary>Directed vs group, from the mail read.</summary>
    public ChatKind? MemoryChatKind(ProviderRead read) => MailReadOf(read).Kind;

    /// <summary>The sole correspondent's name or bare address.</summary>
    public string? MemoryChatPerson(ProviderRead read) => MailReadOf(read).Person;

    /// <summary>The mail verdict, read once per provider read.</summary>
    private MemoryChatEvidence.MailRead MailReadOf(ProviderRead read) =>
        mailReads.GetValue(read, ReadMail);

    private MemoryChatEvidence.MailRead ReadMail(ProviderRead read)
    {

        if (read.Tree?.Focused is not { } focused)
        {
            return MemoryChatEvidence.MailRead.None;
        }

        // The mail verdict needs focus inside a timestamped row, and is empty whenever proactive
        // output would be suppressed for that field's text.
        if (EnclosingContentList(focused) is not { } list ||
            EnclosingMessageRow(focused, list) is null ||
            SuppressesProactive(read, focused.Value))
        {
            return MemoryChatEvidence.MailRead.None;
        }

        var identity = UserIdentityIn(read.Tree.Root ?? focused.Window, withSystemName: false);
        var reply = OtherRecipients(focused, identity);
        var recipients = new List<MemoryChatEvidence.MailParty>();
        foreach (var (name, address) in reply)
        {
            if (MemoryChatEvidence.MailParty.Of(name, address) is { } recipient)
            {
                recipients.Add(recipient);
            }
        }

        var count = 0;
        var latestFrom = new List<MemoryChatEvidence.MailParty>();
        foreach (var element in list.Children.Where(HasTimestamp))
        {
            // count includes the user's own messages; only other senders are added to latestFrom.
            if (Message(element, identity) is not ({ } sender, { Length: > 0 }))
            {
                continue;
            }

            count++;
            if (sender == "[USER]" || IsUserIn(identity, sender, MemoryChatEvidence.BareAddress(sender)))
            {
                continue;
            }

            if (MemoryChatEvidence.MailParty.Of(sender, null) is { } correspondent)
            {
                latestFrom.Add(correspondent);
            }
        }

        return new MemoryChatEvidence.MailRead(
            MemoryChatEvidence.MailKind(recipients, latestFrom, count, identity.Email is not null,
                [.. new[] { MemoryChatEvidence.MailParty.Of(identity.AccountName, identity.Email) }.OfType<MemoryChatEvidence.MailParty>()]),
            MemoryChatEvidence.MailPerson(reply));
    }

    /// <summary>The address decides when both it and the user's email are known; the name
    /// otherwise.</summary>
    private static bool IsUserIn(UserIdentity identity, string? name, string? address) =>
        (address is not null && identity.Email is { } email)
            ? address.ComparesSameIgnoringCase(email)
            : name is not null && identity.Matches(name);

    /// <summary>The focused reply's recipients other than the user, as (display name,
    /// bare address) pairs.</summary>
    private static List<(string? Name, string? Address)> OtherRecipients(
        AccessibilityElement focused, UserIdentity identity)
    {
        var recipients = new List<(string? Name, string? Address)>();
        foreach (var raw in ReplyRecipients(focused))
        {
            var address = MemoryChatEvidence.BareAddress(raw);
            string? name = DisplayNameStrippingAddress(raw);
            // A bare address with no display name keeps only the address; name becomes null
            // instead of repeating it.
            name = address is not null && name == raw ? null : name;
            if (IsUserIn(identity, name, address))
            {
                continue;
            }

            recipients.Add((name, address));
        }

        return recipients;
    }

    /// <summary>Static texts in the nearest form or region landmark around the focus,
    /// outside text areas and the focused element.</summary>
    private static List<string> ReplyRecipients(AccessibilityElement focused)
    {
        var names = new List<string>();
        var landmark = WebProviderSupport.NearestAncestor(
            focused, 40, element => element.Subrole is "AXLandmarkForm" or "AXLandmarkRegion");

        void Visit(AccessibilityElement element, int depth)
        {
            // The focused element and text areas are excluded so the draft's own text is never
            // read as a recipient.
            if (depth >= 40 || element.Role == "AXTextArea" || ReferenceEquals(element, focused))
            {
                return;
            }

            // A nested region is not the recipient spot; only the landmark the search
            // starts from counts.
            if (element.Subrole == "AXLandmarkRegion" && !ReferenceEquals(element, landmark))
            {
                return;
            }

            if (element.Role == "AXStaticText" && element.Value is { } value)
            {
                var text = value.TrimmingWhitespacesAndNewlines();
                if (text.Count() >= 2 && !IsTimestampText(text))
                {
                    names.Add(text);
                }
            }

            foreach (var child in element.Children)
            {
                Visit(child, depth + 1);
            }
        }

        if (landmark is not null)
        {
            Visit(landmark, 0);
        }

        return names;
    }
}
