using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Context;

/// <summary>
/// Discord's messages live in its accessibility tree: the conversation is a list of
/// AXDocumentArticle elements, one per message, each titled "Sender , content , timestamp".
/// The live user's name comes from the status landmark, or else from the message composer's
/// description when exactly one sender is missing from it.
/// </summary>
internal sealed class DiscordContextProvider : IAppContextProvider
{
    private static readonly HashSet<string> Applications = new(
        ["discord", "discordcanary", "discordptb"], StringComparer.OrdinalIgnoreCase);

    internal sealed record ParsedMessage(string Sender, string Content);

    private const int MaxDepth = 120;
    private const string TitleSeparator = " , ";

    /// <summary>The one accessibility shape this provider's reads depend on.</summary>
    internal sealed record PageShape(IReadOnlySet<string> ButtonRoles, bool ChromeSharedAcrossCopies);

    /// <summary>The desktop client: message buttons are <c>AXButton</c>s.</summary>
    internal static readonly PageShape DesktopClient = new(new HashSet<string>(["AXButton"]),
        ChromeSharedAcrossCopies: false);

    /// <summary>Subtrees that contain no conversation content worth walking.</summary>
    private static readonly HashSet<string> ArticleWalkSkipsRoles = new(
        ["AXScrollBar", "AXMenuBar", "AXMenu", "AXPopover", "AXSheet", "AXDialog",
         "AXTabGroup", "AXOutline", "AXToolbar"]);

    /// <summary>Subtrees the user-name search skips — popups and text controls hold no
    /// status landmark.</summary>
    private static readonly HashSet<string> StatusScanSkipsRoles = new(
        ["AXScrollBar", "AXMenuBar", "AXMenu", "AXPopover", "AXSheet", "AXDialog",
         "AXTextArea", "AXTextField"]);

    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) =>
        Applications.Contains(application.Id);

    public AppBehaviorOverrides BehaviorOverrides => AppBehaviorOverrides.None;

    public WindowsHostOverrides HostOverrides { get; } = new(
        new CaretOverrides(null, null, null, true, null, null, null),
        null,
        new ApplyOverrides(null, null, null, null, null, true,
            null, null, null, null, null, null, null, null, null, null, null, null, null, null),
        null);

    public string ExtractContext(ProviderRead read) => Extract(read, DesktopClient, "Discord");

    internal static string Extract(ProviderRead read, PageShape page, string client)
    {
        if (read.Tree is not { Root: { } window, Focused: { } focused })
        {
            return "";
        }
        // Without a frame on the focused element, the field bounds are used; they are in pixels
        // and are converted to points to match element frames.
        var scope = focused.Frame ?? InPoints(read.Field);
        var userName = FindUserName(window);

        var articles = new List<(double YPosition, string Title, ArticleFacts Facts)>();
        // The focused element is passed as the subtree to skip, so the composer never yields an
        // article, and its top edge bounds the conversation from below.
        CollectMessageArticles(window, articles, scope.MinX, scope.MaxX, scope.MinY, focused, page, depth: 0);
        // The tree walk follows document order, not screen order; sorting by the article's top
        // edge puts the messages in visual order.
        articles = [.. articles.OrderBy(article => article.YPosition)];

        // Where every copy of a message shares its chrome, each article strips the chrome
        // tokens gathered from all copies with the same title.
        if (page.ChromeSharedAcrossCopies)
        {
            var copies = ChromeOfEveryCopy(window, page.ButtonRoles);
            articles = [.. articles.Select(article =>
                (article.YPosition, article.Title,
                 WithChromeOf(article.Facts, copies.GetValueOrDefault(article.Title.Canonical()))))];
        }

        // Phase 1: a sender hint that is a longer form of the title's sender teaches
        // canonical sender -> hint.
        var authorHints = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (_, title, facts) in articles)
        {
            // Only a hint that extends the title's sender is learned, e.g. title sender "Sam" and
            // heading button "Sam Lee" teaches "sam" -> "Sam Lee". Equal or unrelated hints teach
            // nothing.
            if (ParseTitle(title) is { Sender: var sender } && facts.SenderHint is { } hint
                && !sender.CanonicallyEqual(hint) && hint.HasPrefix(sender))
            {
                authorHints[sender.Canonical()] = hint;
            }
        }

        var rawMessages = new List<ParsedMessage>();
        foreach (var (_, title, facts) in articles)
        {
            if (ParseTitle(title) is not (var rawSender, var rawContent))
            {
                continue;
            }
            // Phase 2: an article without its own hint inherits its sender's known hint.
            var sender = rawSender;
            // The article's own hint takes precedence; the learned hint only applies to articles
            // whose heading had no longer name, such as follow-up messages without a heading.
            if (facts.SenderHint is { } ownHint && !sender.CanonicallyEqual(ownHint) && ownHint.HasPrefix(sender))
            {
                sender = ownHint;
            }
            else if (authorHints.TryGetValue(sender.Canonical(), out var authorHint))
            {
                sender = authorHint;
            }
            // Strip trailing chrome tokens from the content, each at most once, along with the
            // spaces before them, until none matches.
            var content = rawContent;
            // A copy is consumed so each token is stripped at most once; otherwise content that
            // legitimately ends with the same word as a chrome token could lose it repeatedly.
            var remainingSuffixes = facts.StrippableSuffixes.ToList();
            var strippedAnything = true;
            // After any strip the scan restarts from the first token, because removing one suffix
            // can expose another token that was checked earlier in the list. The loop ends once a
            // full pass strips nothing.
            while (strippedAnything)
            {
                strippedAnything = false;
                for (var index = 0; index < remainingSuffixes.Count; index++)
                {
                    if (content.HasSuffix(remainingSuffixes[index]))
                    {
                        content = content.DroppingLast(SwiftText.Count(remainingSuffixes[index]));
                        // Trailing spaces are dropped after each strip so the next token can match
                        // at the new end of the content.
                        while (content.HasSuffix(" "))
                        {
                            content = content.DroppingLast(1);
                        }
                        remainingSuffixes.RemoveAt(index);
                        strippedAnything = true;
                        break;
                    }
                }
            }
            rawMessages.Add(new ParsedMessage(sender, content));
        }

        // Without a status landmark, fall back to the composer's description.
        userName ??= InferUserFromCompose(focused, rawMessages.Select(raw => raw.Sender));

        var user = userName;
        DevelopmentDiagnostics.DevNoticeLineFor("discord-ctx",
            () => $"{client} extracted {rawMessages.Count} messages of {articles.Count} articles, " + (user is null ? "no user name" : "user name found"));
        // Returns an empty string rather than a header with no lines.
        if (rawMessages.Count == 0)
        {
            return "";
        }
        var output = new List<string> { "SENDER|MESSAGE" };
        foreach (var (sender, content) in rawMessages)
        {
            // Messages by the live user are labelled [USER] instead of their name; with no known
            // user every message keeps its sender.
            var isUser = user is not null && sender.CanonicallyEqual(user);
            output.Add(ContextGrammar.Line(isUser ? "[USER]" : sender, content));
        }
        return string.Join("\n", output);
    }

    private static ElementFrame InPoints(TextSnapshot field)
    {
        // A zero or negative scale would divide by zero or flip coordinates, so it falls back to
        // 1.
        var pointsPerPixel = field.PixelsPerPoint > 0 ? field.PixelsPerPoint : 1;
        var bounds = field.FieldBounds;
        return new ElementFrame(bounds.X / pointsPerPixel, bounds.Y / pointsPerPixel,
            bounds.Width / pointsPerPixel, bounds.Height / pointsPerPixel);
    }

    /// <summary>
    /// Find every message article in document order, skipping virtual duplicates in other columns.
    /// </summary>
    private static void CollectMessageArticles(AccessibilityElement element,
        List<(double YPosition, string Title, ArticleFacts Facts)> results, double columnMinX,
        double columnMaxX, double yLimit, AccessibilityElement? skip, PageShape page, int depth)
    {
        // The depth cap bounds recursion on very deep or cyclic-looking trees; anything below 120
        // levels is ignored.
        if (depth >= MaxDepth || ReferenceEquals(element, skip))
        {
            return;
        }
        var role = element.Role ?? "";
        if (ArticleWalkSkipsRoles.Contains(role))
        {
            return;
        }
        if (element.Frame is { } frame)
        {
            // Virtual duplicates sit in other columns; elements at or below the focused
            // (composer) field are not part of the conversation.
            if (!(frame.Width < 5 || frame.Height < 5))
            {
                // Horizontal overlap with the composer's column counts as in column; partial
                // overlap is enough.
                var inColumn = frame.MinX <= columnMaxX && frame.MaxX >= columnMinX;
                if (!inColumn || frame.MinY >= yLimit)
                {
                    return;
                }
            }
            if (element.Subrole == "AXDocumentArticle")
            {
                if (element.Title is { Length: > 0 } title)
                {
                    var facts = ArticleFactsOf(element, page.ButtonRoles);
                    // An article with children but only button or image labels as text carries no
                    // message and is dropped; a childless article is kept on its title alone.
                    if (element.Children.Count == 0 || facts.HasTextContent)
                    {
                        results.Add((frame.MinY, title, facts));
                    }
                }
                // Articles are never descended into, so nested article elements are not collected
                // twice.
                return;
            }
            if (element.Subrole == "AXApplicationGroup"
                && element.Description?.CanonicallyEqual("Message Actions") == true)
            {
                return;
            }
        }
        // These roles are leaves for this search; an article is never expected under them.
        if (role is "AXButton" or "AXImage" or "AXRadioButton" or "AXCheckBox" or "AXSplitter" or "AXLink" or "AXStaticText")
        {
            return;
        }
        foreach (var child in element.Children)
        {
            CollectMessageArticles(child, results, columnMinX, columnMaxX, yLimit, skip, page, depth + 1);
        }
    }

    /// <summary>
    /// Every document-article copy's trailing-chrome tokens, keyed by canonical title.
    /// </summary>
    private static Dictionary<string, List<string>> ChromeOfEveryCopy(AccessibilityElement window, IReadOnlySet<string> buttonRoles)
    {
        var chrome = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        void Visit(AccessibilityElement element, int depth)
        {
            if (depth >= MaxDepth)
            {
                return;
            }
            if (element.Subrole == "AXDocumentArticle")
            {
                if (element.Title is { Length: > 0 } title)
                {
                    // Keys use the canonical title so copies that differ only in canonical form
                    // pool their chrome tokens.
                    var key = title.Canonical();
                    if (!chrome.TryGetValue(key, out var copies))
                    {
                        chrome[key] = copies = [];
                    }
                    foreach (var token in ArticleFactsOf(element, buttonRoles).StrippableSuffixes)
                    {
                        // Tokens are kept unique per title with ordinal comparison, preserving
                        // first-seen order.
                        if (!copies.Contains(token, StringComparer.Ordinal))
                        {
                            copies.Add(token);
                        }
                    }
                }
                // As in the article walk, nested articles are not visited.
                return;
            }
            foreach (var child in element.Children)
            {
                Visit(child, depth + 1);
            }
        }
        Visit(window, depth: 0);
        return chrome;
    }

    /// <summary>The article's own facts plus every other copy's trailing-chrome tokens that the
    /// article does not already carry.</summary>
    private static ArticleFacts WithChromeOf(ArticleFacts facts, IReadOnlyList<string>? copies)
    {
        if (copies is null)
        {
            return facts;
        }
        return facts with
        {
            StrippableSuffixes = [.. facts.StrippableSuffixes, .. copies.Where(token
                => !facts.StrippableSuffixes.Contains(token, StringComparer.Ordinal))],
        };
    }

    internal sealed record ArticleFacts(string? SenderHint, bool HasTextContent, IReadOnlyList<string> StrippableSuffixes);

    private static ArticleFacts ArticleFactsOf(AccessibilityElement article, IReadOnlySet<string> buttonRoles)
    {
        string? senderHint = null;
        var strippable = new List<string>();
        var buttonLabels = new HashSet<string>(StringComparer.Ordinal);
        var staticValues = new List<string>();
        void Gather(AccessibilityElement element, bool inHeading, int depth)
        {
            // Article facts only look 8 levels into the article; deeper content affects neither
            // hints nor text detection.
            if (depth >= 8)
            {
                return;
            }
            var role = element.Role ?? "";
            var isInHeading = inHeading || role == "AXHeading";
            if (isInHeading)
            {
                // The timestamp group inside the heading is skipped so its button cannot be taken
                // as the sender hint.
                if (role == "AXGroup" && element.Subrole == "AXTimeGroup")
                {
                    return;
                }
                // Only the first heading button counts; an empty title leaves the hint null and
                // lets later buttons try.
                if (senderHint is null && buttonRoles.Contains(role))
                {
                    senderHint = element.Title is { Length: > 0 } title ? title : null;
                }
            }
            else
            {
                // A nested group holding a time group is chrome: its texts become strippable.
                if (depth > 0 && role == "AXGroup" && ContainsTimeGroup(element, 0))
                {
                    CollectStaticTexts(element, strippable, 0);
                    return;
                }
                if (role == "AXStaticText" && element.Value is { Length: > 0 } value)
                {
                    staticValues.Add(value);
                }
                if (buttonRoles.Contains(role) || role == "AXImage")
                {
                    if (element.Title is { Length: > 0 } title)
                    {
                        buttonLabels.Add(title.Canonical());
                    }
                    if (element.Description is { Length: > 0 } content)
                    {
                        buttonLabels.Add(content.Canonical());
                    }
                    // Button titles longer than 8 characters become strippable; shorter titles are
                    // not stripped from the content.
                    if (buttonRoles.Contains(role) && element.Title is { } buttonTitle
                        && SwiftText.Count(buttonTitle) > 8)
                    {
                        strippable.Add(buttonTitle);
                    }
                }
            }
            foreach (var child in element.Children)
            {
                Gather(child, isInHeading, depth + 1);
            }
        }
        Gather(article, false, depth: 0);

        // Text content is any static text that is not merely a button's or image's label.
        var hasTextContent = staticValues.Any(value => !buttonLabels.Contains(value.Canonical()));
        return new ArticleFacts(senderHint, hasTextContent, strippable);
    }

    /// <summary>Whether the element or a descendant within three levels is a time group.</summary>
    internal static bool ContainsTimeGroup(AccessibilityElement element, int depth)
    {
        // Only the element and two levels below it are checked; depth 3 returns false.
        if (depth >= 3)
        {
            return false;
        }
        if (element.Role == "AXGroup" && element.Subrole == "AXTimeGroup")
        {
            return true;
        }
        return element.Children.Any(child => ContainsTimeGroup(child, depth + 1));
    }

    /// <summary>Every non-empty static text within six levels of the element.</summary>
    internal static void CollectStaticTexts(AccessibilityElement element, List<string> output, int depth)
    {
        if (depth >= 6)
        {
            return;
        }
        if (element.Role == "AXStaticText" && element.Value is { Length: > 0 } value)
        {
            output.Add(value);
        }
        foreach (var child in element.Children)
        {
            CollectStaticTexts(child, output, depth + 1);
        }
    }

    /// <summary>
    /// Splits an article title into its sender (the first segment) and its content (the segments
    /// up to the last timestamp-like one).
    /// </summary>
    internal static ParsedMessage? ParseTitle(string title)
    {
        // Titles are split on " , ", so a message whose text itself contains " , " spans several
        // middle segments; they are rejoined below so content keeps its commas.
        var segments = SwiftText.ComponentsSeparatedBy(title, TitleSeparator);
        if (segments.Length < 3)
        {
            return null;
        }
        var cut = segments.Length;
        // Searches backward from the last segment and stops at index 1, so the sender segment is
        // never taken as the timestamp. The last timestamp-like segment wins, which lets content
        // mentioning a time like "3:45" survive when a real timestamp follows it.
        for (var index = segments.Length - 1; index >= 1; index--)
        {
            if (IsTimestampSegment(segments[index]))
            {
                cut = index;
                break;
            }
        }
        // No timestamp found leaves cut at the segment count, keeping every segment after the
        // sender as content. A cut at 1 would leave no content between sender and timestamp, so
        // the title is rejected.
        if (cut <= 1)
        {
            return null;
        }
        string sender = segments[0];
        var content = string.Join(TitleSeparator, segments[1..cut]).TrimmingWhitespacesAndNewlines();
        return content.Length > 0 ? new ParsedMessage(sender, content) : null;
    }

    /// <summary>Whether a title segment reads like a timestamp (H:MM) — long prose cannot.</summary>
    private static bool IsTimestampSegment(string segment)
    {
        // Segments of 40 or more characters are treated as prose, so a long message containing
        // "10:30" is not mistaken for the timestamp.
        var characters = SwiftText.Characters(segment.TrimmingWhitespaces());
        if (characters.Length >= 40)
        {
            return false;
        }
        // Needs four characters: a digit, ":" or ".", then two digits. "9:05" and "12.30" match;
        // "9:5" does not.
        for (var index = 0; index + 3 < characters.Length; index++)
        {
            if (characters[index].IsNumber() && characters[index + 1] is ":" or "."
                && characters[index + 2].IsNumber() && characters[index + 3].IsNumber())
            {
                return true;
            }
        }
        return false;
    }

    private static string? FindUserName(AccessibilityElement window)
    {
        string? result = null;
        ScanForStatusLandmark(window, ref result, depth: 0);
        return result;
    }

    private static void ScanForStatusLandmark(AccessibilityElement element, ref string? result, int depth)
    {
        // The first name found ends the whole scan, and the search stops 50 levels down.
        if (result is not null || depth >= 50)
        {
            return;
        }
        var role = element.Role ?? "";
        // A landmark region with checkbox toggles is treated as the status landmark; its first
        // visible text is the user name. This check runs before the skip list so such a region is
        // used regardless of its role's other matches.
        if (role == "AXGroup" && element.Subrole == "AXLandmarkRegion" && HasCheckboxChild(element))
        {
            FindFirstVisibleText(element, ref result, depth: 0);
            return;
        }
        if (StatusScanSkipsRoles.Contains(role))
        {
            return;
        }
        foreach (var child in element.Children)
        {
            ScanForStatusLandmark(child, ref result, depth + 1);
            if (result is not null)
            {
                return;
            }
        }
    }

    private static bool HasCheckboxChild(AccessibilityElement element)
    {
        foreach (var child in element.Children)
        {
            var role = child.Role ?? "";
            if (role == "AXCheckBox")
            {
                return true;
            }
            if (role == "AXGroup")
            {
                // The toggles may sit one group level deeper.
                if (child.Children.Any(grandchild => grandchild.Role == "AXCheckBox"))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static void FindFirstVisibleText(AccessibilityElement element, ref string? result, int depth)
    {
        if (result is not null || depth >= 10)
        {
            return;
        }
        if ((element.Role ?? "") == "AXStaticText")
        {
            // Texts with a height of 1 or less are taken as hidden; a static text without a frame
            // is also skipped. Either way the static text ends that branch.
            if (element.Value is { Length: > 0 } value && element.Frame is { Height: > 1 })
            {
                result = value;
            }
            return;
        }
        foreach (var child in element.Children)
        {
            FindFirstVisibleText(child, ref result, depth + 1);
        }
    }

    /// <summary>
    /// The focused composer's description names the other members of the conversation —
    /// a sender is taken as the live user only when exactly one of the distinct senders does
    /// not appear inside the description, and at least one sender does.
    /// </summary>
    private static string? InferUserFromCompose(AccessibilityElement focused, IEnumerable<string> senders)
    {
        // A description containing "#" yields no user.
        if (focused.Description is not { Length: > 0 } description || description.ContainsCharacters("#"))
        {
            return null;
        }
        var distinctSenders = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sender in senders)
        {
            // Senders are deduplicated canonically, keeping the first spelling seen.
            if (seen.Add(sender.Canonical()))
            {
                distinctSenders.Add(sender);
            }
        }
        var matching = distinctSenders.Where(sender => sender.Length > 0 && !description.ContainsCharacters(sender)).ToList();
        // Requires exactly one sender missing from the description and at least one present. With
        // senders A and B and a description naming only B, A is the user; if none appear, nothing
        // is inferred.
        if (matching.Count != 1 || matching.Count >= distinctSenders.Count)
        {
            return null;
        }
        return matching[0];
    }

    /// <summary>A window title starting with "@" names a direct conversation, not a group.</summary>
    public bool? IsGroupChat(ProviderRead read)
    {
        var isGroup = IsGroupTitle(WindowTitle(read));
        DevelopmentDiagnostics.DevNoticeLineFor("discord-ctx",
            () => $"Discord isGroup={(isGroup is { } value ? value.ToString().ToLowerInvariant() : "nil")}");
        return isGroup;
    }

    public string? MemoryChatName(ProviderRead read)
    {
        var cleaned = ChatEvidence.Cleaned(WindowTitle(read));
        return ChatEvidence.WithChatAddress(read,
            MemoryChatEvidence.UnlessAppName(cleaned is not null ? WithoutDiscordName(cleaned) : null, read, ["Discord"]));
    }

    /// <summary>The window title minus its " - Discord" client suffix — the chat name alone;
    /// null when nothing else remains.</summary>
    internal static string? WithoutDiscordName(string title)
    {
        const string Suffix = " - Discord";
        if (!title.EndsWith(Suffix, StringComparison.Ordinal))
        {
            return title;
        }
        // A title of only " - Discord" trims to nothing and yields null, so an empty chat name is
        // never reported.
        var trimmed = title[..^Suffix.Length].TrimmingWhitespaces();
        return trimmed.Length > 0 ? trimmed : null;
    }

    /// <summary>
    /// A 1:1 conversation: a direct-message page whose title does not read as a group.
    /// </summary>
    public ChatKind? MemoryChatKind(ProviderRead read) => OneToOneDirectMessage(read, WindowTitle(read));

    public string? MemoryChatPerson(ProviderRead read) => Person(read, MemoryChatName(read));

    /// <summary>
    /// Whether the direct-message partner writes with a badge next to their name, as bots do.
    /// </summary>
    public bool MemoryChatIsBot(ProviderRead read) => MarksBot(read,
        MemoryChatPerson(read), DesktopClient);

    /// <summary>
    /// On a direct-message page a chat name starting with "@" names the other member; the
    /// marker is stripped there and left alone everywhere else.
    /// </summary>
    internal static string? Person(ProviderRead read, string? chatName)
    {
        if (chatName is null)
        {
            return null;
        }
        string trimmed = chatName.TrimmingWhitespaces();
        // The "@" marker is stripped only on direct-message pages; elsewhere the chat name is
        // returned unchanged, including untrimmed whitespace.
        if (!trimmed.HasPrefix("@")
            || !ChatEvidence.PagePath(read).HasPrefix("/channels/@me/"))
        {
            return chatName;
        }
        // A lone "@" leaves nothing and yields null.
        return trimmed.DroppingFirst(1).TrimmingWhitespaces() is { Length: > 0 } person ? person : null;
    }

    internal static bool MarksBot(ProviderRead read, string? person, PageShape page)
    {
        if (person is null || read.Tree?.Root is not { } window
            || !ChatEvidence.PagePath(read).HasPrefix("/channels/@me/"))
        {
            return false;
        }
        string mark = MemoryChatEvidence.Comparable(person);
        return mark.Length > 0 && BadgedAuthors(window, page.ButtonRoles).Contains(mark);
    }

    /// <summary>
    /// The author names inside message headings that have a badge image right after the name
    /// button (walk capped by depth and visit count).
    /// </summary>
    internal static HashSet<string> BadgedAuthors(AccessibilityElement window, IReadOnlySet<string> buttonRoles)
    {
        var authors = new HashSet<string>(StringComparer.Ordinal);
        var visited = 0;
        void Badged(AccessibilityElement holder)
        {
            var children = holder.Children;
            // A button directly followed by an image sibling marks its title, or its value when
            // untitled, as a badged author.
            for (var index = 0; index + 1 < children.Count; index++)
            {
                if (buttonRoles.Contains(children[index].Role ?? "")
                    && children[index + 1].Role == "AXImage"
                    && MemoryChatEvidence.Comparable(children[index].Title ?? children[index].Value ?? "") is { Length: > 0 } author)
                {
                    authors.Add(author);
                }
            }
        }
        void Visit(AccessibilityElement element, int depth, bool inMessage)
        {
            // Both a 60-level depth cap and an 8000-visit budget bound the walk on large trees;
            // past either, authors are simply not found.
            if (depth >= 60 || visited++ >= 8000)
            {
                return;
            }
            bool isMessage = inMessage || element.Subrole == "AXDocumentArticle";
            // Only headings inside an article are inspected, along with their group children,
            // since the badge may sit one group deeper; the heading's subtree is not walked
            // further.
            if (isMessage && element.Role == "AXHeading")
            {
                Badged(element);
                foreach (var child in element.Children.Where(child => child.Role == "AXGroup"))
                {
                    Badged(child);
                }
                return;
            }
            foreach (var child in element.Children)
            {
                Visit(child, depth + 1, isMessage);
            }
        }
        Visit(window, depth: 0, inMessage: false);
        return authors;
    }

    private static string? WindowTitle(ProviderRead read) =>
        read.Tree?.Root is { Role: "AXWindow", Title: { } title }
            ? title
            : read.Field.Application.WindowTitle;

    /// <summary>
    /// A page whose address is under <c>/channels/@me/</c> is a direct-message thread; it is
    /// 1:1 when its title does not read as a group.
    /// </summary>
    internal static ChatKind? OneToOneDirectMessage(ProviderRead read, string? conversation)
    {
        if (ChatEvidence.PagePath(read).HasPrefix("/channels/@me/")
            && conversation is not null
            && IsGroupTitle(ChatEvidence.Cleaned(conversation) ?? conversation) == false)
        {
            return ChatKind.OneToOne;
        }
        return null;
    }

    internal static bool? IsGroupTitle(string windowTitle)
    {
        // An empty or all-whitespace title gives null, meaning the kind is unknown.
        if (SwiftText.First(windowTitle.TrimmingWhitespaces()) is not { } first)
        {
            return null;
        }
        // Any first character other than "@" reads as a group, so channel names count as groups.
        return !first.CanonicallyEqual("@");
    }

    public string FormatContext(string raw) => FormatText(raw);

    internal static string FormatText(string raw)
    {
        // Text already in the extracted form is returned unchanged, keeping formatting idempotent.
        if (raw.HasPrefix("SENDER|MESSAGE\n"))
        {
            return raw;
        }
        var messages = ParseText(raw);
        if (messages.Count == 0)
        {
            // Input with no parseable title lines is passed through as is rather than emptied.
            return raw;
        }
        var output = new List<string> { "SENDER|MESSAGE" };
        foreach (var (sender, content) in messages)
        {
            // Each message is flattened to one line with runs of spaces collapsed, so it cannot
            // break the line-per-message format.
            var oneLine = SwiftText.CollapsingSpaceRuns(string.Join(" ",
                SwiftText.ComponentsSeparatedByNewlines(content).Select(line => SwiftText.TrimmingWhitespaces(line))));
            output.Add(ContextGrammar.Line(sender, oneLine));
        }
        return string.Join("\n", output);
    }

    internal static List<ParsedMessage> ParseText(string raw)
    {
        var messages = new List<ParsedMessage>();
        foreach (var lineText in SwiftText.ComponentsSeparatedByNewlines(raw))
        {
            var line = lineText.TrimmingWhitespacesAndNewlines();
            if (line.Length == 0)
            {
                continue;
            }
            if (ParseTitle(line) is { } parsed)
            {
                messages.Add(parsed);
            }
        }
        return messages;
    }
}
