/*
 * Turns a Telegram Desktop chat window into a "SENDER|MESSAGE" context for suggestions and memory.
 * It first tries the accessibility tree's message list, parsing each row's text and cell labels.
 * Failing that, it captures the area between the header and the focused field, then groups OCR
 * lines into bubbles by position, alignment and sender labels. Header text (member count, status
 * or bot line) comes from the tree or from OCR of a header strip, and is cached per window under a
 * lock so that IsGroupChat, MemoryChatIsBot and MemoryChatKind can reuse what the last
 * ExtractContext read. Chat and topic names come from the bidi isolate and mark characters in the
 * window title. AppendReplyTarget reads the reply bar above the field and adds a REPLY_TARGET row
 * when the bar's quote matches a row of the context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;
namespace QuareLia.Windows.Context;

/// <summary>
/// Reads Telegram Desktop's chat: from the accessibility tree where it lists
/// the messages, otherwise by OCR over the message area.
/// </summary>
internal sealed class TelegramContextProvider : IAppContextProvider
{
    /// <summary>
    /// Matched against the application id with a case-insensitive comparer, so "Telegram" and
    /// "telegram" both qualify.
    /// </summary>
    static readonly HashSet<string> Applications =
        new(new[] { "telegram" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Decides on the application id alone; the field signals are not consulted.
    /// </summary>
    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) => Applications.Contains(application.Id);

    public AppBehaviorOverrides BehaviorOverrides { get; } = new AppBehaviorOverrides { TextExtraction = new TextExtractionOverrides { ReadsCompositionFromInputMethod = true } };

    /// <summary>
    /// Replacing a selection is done by sending backspaces, and correction writes prefer the ranged
    /// mode.
    /// </summary>
    public WindowsHostOverrides HostOverrides { get; } = new WindowsHostOverrides
    {
        Apply = new ApplyOverrides { SendsBackspacesToReplaceSelection = true, CorrectionWritePreference = CorrectionWritePreference.Ranged }
    };

    public bool ReadsTextAsPlainText => true;

    public bool ReadsCompositionFromInputMethod => true;

    /// <summary>
    /// Seeds the header cache with a null window key. ExtractedHeader matches a null key only for
    /// reads that carry no screen, so a seeded header is invisible once a screen is present.
    /// </summary>
    internal void SeedHeaderCache(string? header)
    {
        // Only text whose trimmed form passes IsHeaderText (count, status or bot line) is kept;
        // anything else seeds null.
        var verified = header != null && TelegramContextProvider.IsHeaderText(QuareLia.Windows.LLM.SwiftText.TrimmingWhitespacesAndNewlines(header!)) ? header! : null;
        lock (this.headerLock)
        {
            this.lastExtractHeader = (null, verified);
        }
    }

    /// <summary>
    /// Pair of window key and header text from the last extraction or seed; null until one of those
    /// runs. Every read and write of it goes through headerLock.
    /// </summary>
    private (long?, string?)? lastExtractHeader;
    private readonly object headerLock = new object();
    private const char LeftToRightMark = '\u200E';
    private const char RightToLeftMark = '\u200F';
    private const char EnDash = '–';

    /// <summary>
    /// Meridiem words that may precede a clock time; IsTimestamp and IsSenderWithDigits put this
    /// group in front of their time patterns as an optional part.
    /// </summary>
    private const string LeadingMeridiemPattern = @"(?:午前|午後|上午|下午|오전|오후)\s*";

    /// <summary>
    /// The reply target is quoted whole under the reply bar, so 240 characters
    /// is several lines of it.
    /// </summary>
    private const int ReplyTargetCharacters = 240;
    /// <summary>
    /// In QuotedMessage, bar lines with fewer letters than this must equal a target exactly and
    /// skip the anywhere pass. LiftReplyBanner needs an opening at least this long before it
    /// compares anything.
    /// </summary>
    private const int QuoteLettersToCompare = 12;
    /// <summary>
    /// Guards lastReplyBarNotice only; the header cache has its own lock.
    /// </summary>
    private readonly object replyBarLock = new object();

    /// <summary>
    /// The last reply-bar diagnostic sent, so that the same notice is not logged twice in a row;
    /// cleared when no reply bar is found, so the next bar logs again.
    /// </summary>
    private string? lastReplyBarNotice;

    /// <summary>
    /// First row of every context built here; AppendReplyTarget and LiftReplyBanner check for it
    /// before changing a context.
    /// </summary>
    private const string Header = "SENDER|MESSAGE";
    /// <summary>
    /// Trailing whitespace, stars, bullets and plus signs after a sender label, e.g. "Team Lead ★"
    /// becomes "Team Lead".
    /// </summary>
    private const string TrailingDecorationPattern = "[\\s*✱•★☆✦+]+$";

    /// <summary>
    /// Needs a tree with both a root window and a focused element, otherwise yields "". The
    /// accessibility list is tried first; when it yields no rows, control falls through to the OCR
    /// path.
    /// </summary>
    public string ExtractContext(ProviderRead read)
    {
        if (read.Tree is not { } tree || tree.Root is not { } window || tree.Focused is not { } focused)
            return "";
        // The focused element's frame is preferred; the field's pixel bounds converted to points
        // stand in when it has none.
        var inputFrame = focused.Frame ?? TelegramContextProvider.InPoints(read.Field);
        // The window handle keys the header cache only when a screen is available; without a
        // screen the key is null.
        long? windowKey = read.Screen != null ? read.Field.Field.WindowHandle : (long?)null;
        if (TelegramContextProvider.QtMessagesList(window) is { } qtList)
        {
            // Each AXStaticText child of the list is one message row: its title is the row text
            // and its children's titles are the cell labels ("Reply", "Reactions", "Forwarded"…)
            // that ParseQtAXRow reads.
            var rows = (from row in qtList.Children
                where row.Role == "AXStaticText"
                select new TelegramContextProvider.QtRow(row.Title ?? "",
                    (from cell in row.Children select cell.Title).OfType<string>().ToList(), row.Frame))
                .ToList();
            var qtChatName = TelegramContextProvider.ChatNameFromTitle(window.Title);
            var headerText = TelegramContextProvider.HeaderStatusText(window, inputFrame);
            // The header is OCRed only when the tree has none and a screen exists. The strip
            // reaches down to the header buttons' bottom. When FindHeaderBottom returns nothing
            // below the window top, it reaches 8% of the window height instead. Example: window
            // top 100, height 800, no buttons found → strip bottom 164.
            if (headerText == null && windowKey != null)
            {
                // Without a window frame, 15% of the field's top stands in for the window top.
                var y1 = window.Frame?.MinY ?? inputFrame.MinY * 0.15;
                var y2 = TelegramContextProvider.FindHeaderBottom(window, inputFrame);
                var y3 = y1 + (window.Frame?.Height ?? inputFrame.MinY) * 0.08;
                var stripBottom = y2 > y1 ? y2 : y3;
                headerText = TelegramContextProvider.OcrHeaderStatusText(window.Frame, inputFrame, stripBottom, read.Screen);
            }
            // The cache keeps its previous entry when neither a header nor a window key is known.
            if (headerText != null || windowKey != null)
                lock (this.headerLock)
                {
                    this.lastExtractHeader = (windowKey, headerText);
                }
            // Passing the window frame drops rows whose frames lie entirely outside the window.
            var rowsContext = TelegramContextProvider.FormatQtAXRows(rows, qtChatName, window.Frame);
            DevelopmentDiagnostics.DevNoticeLineFor("telegram-ctx",
                () =>
            {
                // Row count of the built context minus its header row.
                var parsed = rowsContext.Length == 0 ? 0 : rowsContext.Split('\n').Length - 1;
                var extract = headerText == null ? "nil" : "read";
                return $"telegram qt-ax extraction: rows={rows.Count} parsed={parsed} header={extract}";
            });
            // An empty result here falls through to the OCR path below rather than returning.
            if (rowsContext.Length > 0)
                return TelegramContextProvider.AllTheUsers(rowsContext, qtChatName);
        }
        // Same header-bottom computation as in the accessibility branch, repeated because that
        // branch may not have run.
        var fallbackBottom = TelegramContextProvider.FindHeaderBottom(window, inputFrame);
        var fallbackHeaderBottom = window.Frame?.MinY ?? inputFrame.MinY * 0.15;
        var fallbackOcrBottom = fallbackHeaderBottom + (window.Frame?.Height ?? inputFrame.MinY) * 0.08;
        var ocrBottom = fallbackBottom > fallbackHeaderBottom ? fallbackBottom : fallbackOcrBottom;
        // Tree header first, OCR of the header strip only when the tree has none.
        var fallbackHeaderText = TelegramContextProvider.HeaderStatusText(window, inputFrame) ?? TelegramContextProvider.OcrHeaderStatusText(window.Frame, inputFrame, ocrBottom, read.Screen);
        // Unlike the accessibility branch, this path always overwrites the cache, even with a null
        // header.
        lock (this.headerLock)
        {
            this.lastExtractHeader = (windowKey, fallbackHeaderText);
        }
        var isGroupOrChannel = TelegramContextProvider.IsGroupOrChannel(window.Title, fallbackHeaderText);
        // The capture runs from the header bottom down to the field's top; see ChatCaptureRect for
        // the left edge.
        var captureRect = TelegramContextProvider.ChatCaptureRect(window.Frame, inputFrame, ocrBottom);
        DevelopmentDiagnostics.DevNoticeLineFor("telegram-ctx",
                () => $"telegram capture decision: groupOrChannel={isGroupOrChannel} " +
                        $"rect={captureRect.X:0},{captureRect.Y:0} {captureRect.Width:0}x{captureRect.Height:0}");
        // Regions 50 points or smaller in either dimension are not read.
        if (!(captureRect.Width > 50.0) || !(captureRect.Height > 50.0))
            return "";
        // After the read, lines are ordered by bottom edge. Left and width become fractions of the
        // image width (0..1), while the top stays in image pixels; BuildMessages's thresholds
        // (0.18, 0.35, 10 px, 60 px) are in these units.
        if (read.Screen is not { } screen || screen.Read(captureRect) is not { } image || image.Width <= 0 || image.Height <= 0)
            return "";
        // Ordered by bottom edge, with the normalized position kept.
        var ocrLines = (from line in image.Lines
            orderby line.Bottom
            select new TelegramContextProvider.OcrLine(line.Text, line.Left / image.Width, (line.Right - line.Left) / image.Width, line.Top)).ToList();
        if (ocrLines.Count == 0)
            return "";
        // The name between the title's isolates comes first, the first name-like part of the
        // header second.
        var ocrChatName = TelegramContextProvider.ChatNameFromTitle(window.Title) ?? TelegramContextProvider.ExtractChatNameFromHeaderText(fallbackHeaderText);
        // isNativeMacApp is false here, so LiftReplyBanner only runs its last-row check.
        return TelegramContextProvider.AllTheUsers(TelegramContextProvider.MessagesContext(ocrLines, ocrChatName, isGroupOrChannel, false), ocrChatName);
    }

    /// In Saved Messages every turn is the user's own.
    static string AllTheUsers(string context, string? chatName) {
        // The chat counts as Saved Messages only when the cleaned chat name says so; other chats
        // pass through untouched.
        if (!TelegramStatusLines.IsSavedMessages(ChatEvidence.Cleaned(chatName))) return context;
        // Turns are parsed back out of the rendered context and re-rendered with "[USER]" as every
        // sender; a context that yields no turns comes back unchanged.
        var turns = MemoryIdentity.ChatTurns(context);
        if (turns == null || turns.Count == 0) return context;
        var turnList = new List<ContextGrammar.Turn>();
        turnList.AddRange(from turn in turns select new ContextGrammar.Turn("[USER]", turn.Text));
        return ContextGrammar.Render(turnList);
    }

    /// <summary>
    /// Returns null only when the tree lacks a root or a focused element. Forum signals answer true
    /// before any header is read.
    /// </summary>
    public bool? IsGroupChat(ProviderRead read)
    {
        if (read.Tree is not { } tree || tree.Root is not { } window || tree.Focused is not { } focused)
            return null;
        var inputFrame = focused.Frame ?? TelegramContextProvider.InPoints(read.Field);
        if (TelegramContextProvider.IsQtForumTopicPane(window) || TelegramContextProvider.ShowsForum(window, focused))
            return true;
        // The tree header first, then the header cached by the last extraction for this window.
        var headerText = TelegramContextProvider.HeaderStatusText(window, inputFrame) ?? this.ExtractedHeader(read);
        return TelegramContextProvider.IsGroupOrChannel(window.Title, headerText);
    }

    /// The header the last extraction read for this window.
    private string? ExtractedHeader(ProviderRead read)
    {
        // With a screen, the cached key must equal this window's handle. Without a screen,
        // windowKey is null, so an entry keyed null or keyed with this field's handle both match.
        var windowKey = read.Screen != null ? read.Field.Field.WindowHandle : (long?)null;
        lock (this.headerLock)
            return this.lastExtractHeader is (var key, var header) &&
                   (key == windowKey || read.Screen == null && key == read.Field.Field.WindowHandle) ? header : null;
    }

    /// <summary>
    /// Only the chat's own composer yields a name, so the input fields of other panes return null.
    /// The tree's window title is preferred; an empty one falls back to the application's window
    /// title. The result goes through UnlessAppName with "Telegram" as the app name.
    /// </summary>
    public string? MemoryChatName(ProviderRead read) {
        if (read.Tree is not { } tree || tree.Root is not { } window || tree.Focused is not { } focused || !TelegramContextProvider.IsChatsOwnComposer(window, focused)) return null;
        // MemoryNameFromTitle keeps a forum topic after " @ ", so memory can tell apart the topics
        // of one chat.
        return MemoryChatEvidence.UnlessAppName(ChatEvidence.Cleaned(TelegramContextProvider.MemoryNameFromTitle((window.Title?.Length > 0 ? window.Title! : null) ?? read.Field.Application.WindowTitle)), read, ["Telegram"]);
    }

    /// The composer of a chat: HistoryWidget, or HistoryView::ChatWidget
    /// unless a forum's docked topic list shares the window.
    internal static bool IsChatsOwnComposer(AccessibilityElement window, AccessibilityElement focused) {
        // A focused element with no identifier is never a composer.
        var identifier = focused.Identifier;
        if (identifier == null) return false;
        if (identifier.ContainsCharacters("HistoryWidget")) return true;
        return identifier.ContainsCharacters("HistoryView::ChatWidget") && !TelegramContextProvider.ShowsForum(window, focused);
    }

    /// Docked list beside a topic pane.
    internal static bool ShowsForum(AccessibilityElement window, AccessibilityElement focused)
    {
        // The pane is the focused identifier cut just after "HistoryView::ChatWidget", e.g. "X
        // HistoryView::ChatWidget Y" gives "X HistoryView::ChatWidget"; null when focus is not
        // inside a chat widget.
        var pane = focused.Identifier is { } paneId && paneId.IndexOf("HistoryView::ChatWidget", StringComparison.Ordinal) is >= 0 and var at
            ? paneId[..(at + "HistoryView::ChatWidget".Length)] : null;
        var tabs = false;
        var list = false;
        var listed = new List<string>();
        void Walk(AccessibilityElement element, int depth, bool inList)
        {
            var id = element.Identifier;
            if (id != null)
            {
                // A horizontal or vertical slider under the same pane marks topic tabs, and that
                // alone answers true after the walk.
                if (pane is string p1 && id.HasPrefix(p1) &&
                    (id.ContainsCharacters("Ui::HorizontalSlider") || id.ContainsCharacters("Ui::VerticalSlider")))
                    tabs = true;
                // Once a forum list identifier is met, the non-empty Value of that element and of
                // every descendant is collected. inList is passed down by value, so siblings
                // outside the list are not collected.
                if (TelegramContextProvider.IsForumListIdentifier(id))
                    list = inList = true;
            }
            if (inList)
            {
                var value = element.Value;
                if (value != null && value.Length > 0)
                    listed.Add(value);
            }
            // The walk stops descending below depth 16.
            if (depth < 16)
                foreach (var child in element.Children)
                    Walk(child, depth + 1, inList);
        }
        Walk(window, 0, false);
        if (tabs)
            return true;
        // Without tabs or a forum list, the window shows no forum.
        if (!list)
            return false;
        // The list belongs to this forum when it names the open chat, or
        // when the pane carries the forum's topic separator.
        var name = TelegramContextProvider.ChatNameFromTitle(window.Title);
        // && binds tighter than ||, so the topic-pane check runs whenever the name is missing or
        // no collected value matches it.
        return name != null && listed.Any(value => TelegramContextProvider.NamesMatch(name, value)) || TelegramContextProvider.IsQtForumTopicPane(window);
    }

    // A topic's title follows its chat's after " @ " and a mark; the name
    // keeps both.
    internal static string? MemoryNameFromTitle(string? title) {
        // Without a base chat name there is no memory name either, even when the title has a topic
        // part.
        var baseName = TelegramContextProvider.ChatNameFromTitle(title);
        if (baseName == null || title == null) return null;
        // The earliest " @ " followed by LRM, RLM or a first-strong isolate marks the topic; with
        // none of them, -1 comes out and the bare chat name is returned.
        var minCandidates = new[] { '\u200E', '\u200F', '\u2068' }
            .Select(mark => title.IndexOf(" @ " + mark, StringComparison.Ordinal));
        var minCandidatesList = minCandidates.Where(i => i >= 0).DefaultIfEmpty(-1);
        var at = minCandidatesList.Min();
        if (at < 0) return baseName;
        var topic = title[(at + 3)..]; // " @ " is three scalars
        // A trailing " – (" part is dropped, as ChatNameFromTitle also does for the chat name.
        var dash = topic.LastIndexOf(" – (", StringComparison.Ordinal);
        if (dash >= 0) topic = topic[..dash];
        // Directional marks and isolates are removed before trimming, so a topic made only of
        // marks counts as empty.
        topic = new string(topic.Where(ch => !(ch == '\u200e' || ch == '\u200f' || ch == '\u2068' || ch == '\u2069')).ToArray()).TrimmingWhitespacesAndNewlines();
        return topic.Length == 0 ? baseName : baseName + " @ " + topic;
    }

    public string? MemoryChatPerson(ProviderRead read) {
        if (read.Tree is not { } tree || tree.Root is not { } window || tree.Focused is not { } focused || !TelegramContextProvider.IsChatsOwnComposer(window, focused)) return null;
        // Same gating and title fallback as MemoryChatName, but the bare chat name is used,
        // without any topic.
        var cleaned = MemoryChatEvidence.UnlessAppName(ChatEvidence.Cleaned(TelegramContextProvider.ChatNameFromTitle((window.Title?.Length > 0 ? window.Title! : null) ?? read.Field.Application.WindowTitle)), read, ["Telegram"]);
        if (cleaned == null) return null;
        // In Saved Messages the person is the user, written "[USER]".
        return TelegramStatusLines.IsSavedMessages(cleaned) ? "[USER]" : cleaned;
    }

    public bool MemoryChatIsBot(ProviderRead read) {
        // False, not null, when the tree is incomplete; a missing header also reads as not a bot.
        if (read.Tree is not { } tree || tree.Root is not { } window || tree.Focused is not { } focused) return false;
        var headerText = TelegramContextProvider.HeaderStatusText(window, focused.Frame ?? TelegramContextProvider.InPoints(read.Field)) ?? this.ExtractedHeader(read);
        return TelegramStatusLines.IsBotLine(headerText);
    }

    public ChatKind? MemoryChatKind(ProviderRead read) {
        // Null means the kind is unknown, as opposed to a known one-to-one chat.
        if (read.Tree is not { } tree || tree.Root is not { } window || tree.Focused is not { } focused) return null;
        var headerText = TelegramContextProvider.HeaderStatusText(window, focused.Frame ?? TelegramContextProvider.InPoints(read.Field)) ?? this.ExtractedHeader(read);
        // Checks run in order: forum, member-count header, members column; each means Group. A
        // plain status line then means OneToOne, and anything else stays null.
        if (TelegramContextProvider.ShowsForum(window, focused)) return ChatKind.Group;
        if (headerText != null && TelegramContextProvider.IsCountLine(headerText)) return ChatKind.Group;
        if (TelegramContextProvider.ShowsMembersArea(read.Tree)) return ChatKind.Group;
        if (!TelegramStatusLines.Matches(headerText)) return null;
        return ChatKind.OneToOne;
    }

    /// The members column: a button row on the header bar and an empty,
    /// unnamed widget in the bar's lower half, left of the buttons.
    internal static bool ShowsMembersArea(AccessibilityTree tree) {
        // Works on the flat node list (AutomationId, ParentRuntimeId, Bounds) rather than on the
        // element tree. The bar is the first on-screen top bar that is not nested in a Dialogs
        // widget.
        var bar = tree.Nodes.FirstOrDefault(node =>
            node.AutomationId.EndsWith("HistoryView::TopBarWidget", StringComparison.Ordinal) &&
            !node.AutomationId.ContainsCharacters("Dialogs::Widget") && node.IsOffscreen == false);
        if (bar == null)
            return false;
        // Direct children of the bar, found by parent runtime id.
        var barChildren = tree.Nodes.Where(node => node.ParentRuntimeId == bar.RuntimeId).ToList();
        // Left edge of the leftmost valid button. Double.MaxValue when the bar has none, so the
        // right-edge test below never excludes anything.
        var buttonsStart = barChildren
            .Where(node => node.ControlType == "Button" && node.Bounds.IsValid)
            .Select(node => node.Bounds.X)
            .DefaultIfEmpty(Double.MaxValue).Min();
        // Example: bar at Y 0 with height 60, buttons from X 900 → a childless, unnamed, on-screen
        // "Ui::RpWidget" group with Y ≥ 29 and right edge ≤ 900 counts.
        return barChildren.Any(node =>
            node.ControlType == "Group" &&
            node.Name.Length == 0 &&
            node.IsOffscreen == false &&
            node.AutomationId.EndsWith("Ui::RpWidget", StringComparison.Ordinal) &&
            !tree.Nodes.Any(child => child.ParentRuntimeId == node.RuntimeId) &&
            node.Bounds.IsValid &&
            node.Bounds.Y >= bar.Bounds.Y + bar.Bounds.Height / 2 - 1 &&
            node.Bounds.Right <= buttonsStart);
    }

    static ElementFrame InPoints(TextSnapshot field)
    {
        // A zero or negative PixelsPerPoint is treated as 1 so the division stays finite.
        var scale = field.PixelsPerPoint > 0 ? field.PixelsPerPoint : 1.0;
        // Example: 2.0 pixels per point turns a field 800 pixels wide at X 200 into 400 points at
        // X 100.
        return new ElementFrame(
            field.FieldBounds.X / scale,
            field.FieldBounds.Y / scale,
            field.FieldBounds.Width / scale,
            field.FieldBounds.Height / scale);
    }

    /// The message list, found by its widget's identifier wherever it stands
    /// in the upper levels of the tree.
    internal static AccessibilityElement? QtMessagesList(AccessibilityElement window) => TelegramContextProvider.FindMessagesList(window, 0);

    internal static string? ChatNameFromTitle(string? title)
    {
        // A name between a U+2068/U+2069 pair wins outright.
        if (TelegramContextProvider.ExtractChatNameFromTitle(title) is { } fromMarks)
            return fromMarks;
        // A title with an opening isolate but no usable pair is not guessed at.
        if (title == null || title!.IndexOf('\u2068') >= 0)
            return null;
        // Otherwise the name starts right after the first LRM or RLM; a title with neither mark
        // yields null.
        var markPosition = title!.IndexOfAny(new[] { '\u200e', '\u200f' });
        if (markPosition < 0)
            return null;
        var segment = title![(markPosition + 1)..];
        // A topic suffix " @ " plus LRM or RLM is cut first; only when there is none is the last "
        // – (" part cut.
        var atPosition = segment.IndexOf(" @ \u200e", StringComparison.Ordinal);
        if (atPosition < 0)
            atPosition = segment.IndexOf(" @ \u200f", StringComparison.Ordinal);
        if (atPosition >= 0)
            segment = segment[..atPosition];
        else if (segment.LastIndexOf(" – (", StringComparison.Ordinal) is >= 0 and var topicsPosition)
            segment = segment[..topicsPosition];
        var name = segment.TrimmingWhitespacesAndNewlines();
        // Whitespace-only names become null.
        return name.Length == 0 ? null : name;
    }

    // A Dialogs label reading "Topic …" that names the open chat marks a
    // forum's topic pane.
    private static bool IsQtForumTopicPane(AccessibilityElement window)
    {
        // Without a chat name from the title there is nothing to match a topic label against.
        var activeName = TelegramContextProvider.ChatNameFromTitle(window.Title);
        if (activeName == null)
            return false;
        bool Walk(AccessibilityElement element, int depth)
        {
            // The walk goes no deeper than 8 levels.
            if (depth > 8)
                return false;
            var id = element.Identifier ?? "";
            // Only static texts whose identifier mentions Dialogs are examined.
            if (element.Role == "AXStaticText" && id.ContainsCharacters("Dialogs"))
            {
                var title = element.Title;
                if (title != null)
                {
                    var value = title.TrimmingWhitespacesAndNewlines();
                    // The label must start with the word "Topic", matched case-insensitively;
                    // Item2 of the range is the end of that match.
                    if (SwiftRegex.RangeOf(value, @"^Topic\b", true) is { } separator)
                    {
                        // The rest after "Topic", trimmed and with NUL characters removed, must
                        // name the open chat by NamesMatch.
                        var separatorValue = value[separator.Item2..].TrimmingWhitespacesAndNewlines().ReplacingOccurrences("\0", "");
                        if (TelegramContextProvider.NamesMatch(activeName, separatorValue))
                            return true;
                    }
                }
            }

            // Any matching descendant answers true; the search stops at the first.
            return element.Children.Any(child => Walk(child, depth + 1));
        }
        return Walk(window, 0);
    }

    private static double FindHeaderBottom(AccessibilityElement window, ElementFrame inputFrame)
    {
        // Only the window's direct children are considered; a window without children yields 0,
        // which callers treat as not found.
        if (window.Children.Count == 0)
            return 0;
        var maxY = 0.0;
        foreach (var child in window.Children)
        {
            // Buttons and menu buttons only, and only those with a frame.
            if (child.Role is "AXButton" or "AXMenuButton" && child.Frame is { } bf)
            {
                var bx = bf.X + bf.Width / 2;
                var by = bf.Y + bf.Height / 2;
                // A button counts when its centre lies within the field's horizontal span and
                // above half the field's top. Example: field top 700 → centres above 350.
                if (bx >= inputFrame.MinX && bx <= inputFrame.MaxX && by < inputFrame.MinY * 0.5)
                    maxY = Math.Max(maxY, TelegramContextProvider.MaxY(bf));
            }
        }
        // Five points of margin below the lowest such button; 0 when none qualified.
        return maxY > 0 ? maxY + 5 : 0;
    }

    private static string? HeaderStatusText(AccessibilityElement window, ElementFrame inputFrame)
    {
        var windowTop = window.Frame?.MinY ?? 0;
        // Only elements centred above 35% of the field's top count as header.
        var headerMaxY = inputFrame.MinY * 0.35;
        // The region reaches 160 points left of the field, so header text beginning left of the
        // field still counts.
        var minX = inputFrame.MinX - 160;
        var found = new List<string>();
        var statuses = new List<string>();
        void Collect(AccessibilityElement element, int depth)
        {
            if (depth > 4)
                return;
            // An element without a frame is not filtered, and its children are still visited; a
            // framed element outside the region prunes its whole subtree.
            if (element.Frame is { } f)
            {
                var centerY = f.Y + f.Height / 2;
                if (!(centerY >= windowTop && centerY <= headerMaxY && TelegramContextProvider.MaxX(f) >= minX))
                    return;
            }
            // Value, Title and Description are each tested, so one element can contribute more
            // than one candidate.
            foreach (var value in new[] { element.Value, element.Title, element.Description })
            {
                if (value != null)
                {
                    var text = value!.TrimmingWhitespacesAndNewlines();
                    if (TelegramContextProvider.IsHeaderCountText(text))
                        found.Add(text);
                    else if (TelegramStatusLines.Matches(text))
                        statuses.Add(text);
                }
            }

            // The walk goes no deeper than 4 levels.
            foreach (var child in element.Children)
                Collect(child,depth + 1);
        }
        Collect(window, 0);
        // A member-count line beats a status line; within each kind the first found in depth-first
        // order wins.
        return found.Count > 0 ? found[0] : statuses.Count > 0 ? statuses[0] : null;
    }

    /// OCR of the header strip. A member count answers at once; otherwise a
    /// status line, or else a bot line that sits under another line.
    private static string? OcrHeaderStatusText(ElementFrame? windowFrame, ElementFrame inputFrame, double headerBottom, IWindowScreen? screen)
    {
        // The strip starts no more than 220 points left of the field and never left of the window.
        var minX = Math.Max(windowFrame?.MinX ?? inputFrame.MinX, inputFrame.MinX - 220);
        var maxX = windowFrame?.MaxX ?? inputFrame.MaxX;
        var minY = windowFrame?.MinY ?? 0;
        // Height is clamped to 40–120 points. Example: window top 0 and header bottom 164 → 120.
        var headerRect = new ElementFrame(minX, minY, maxX - minX, Math.Max(40, Math.Min(120, headerBottom - minY)));
        if (!(headerRect.Width > 80) || !(headerRect.Height > 30))
            return null;
        // Without a screen or image, no header is read.
        var image = screen != null ? screen.Read(headerRect) : null;
        if (image == null)
            return null;
        string? statusFound = null;
        string? botFound = null;
        foreach (var line in image.Lines)
        {
            var text = line.Text.TrimmingWhitespacesAndNewlines();
            // Blank lines are skipped.
            if (text.Length == 0)
                continue;
            // A member-count line ends the scan at once.
            if (TelegramContextProvider.IsHeaderCountText(text))
                return text;
            // The first status line is kept, but the scan goes on in case a count line follows.
            if (statusFound == null && TelegramStatusLines.Matches(text))
                statusFound = text;
            // A bot line counts only when another non-empty line sits above it and overlaps it
            // horizontally.
            if (botFound == null && TelegramStatusLines.IsBotLine(text) && TelegramContextProvider.HasLineAbove(line, image.Lines))
                botFound = text;
        }
        // Status beats bot when both were seen.
        return statusFound ?? botFound;
    }

    /// <summary>
    /// The other line must end at or above this line's top and overlap it horizontally; the line
    /// itself is excluded by reference.
    /// </summary>
    private static bool HasLineAbove(RecognizedLine line, IReadOnlyList<RecognizedLine> lines) =>
        lines.Any(other => other != line && other.Text.TrimmingWhitespacesAndNewlines().Length > 0 && other.Bottom <= line.Top && other.Left < line.Right && other.Right > line.Left);

    /// <summary>
    /// Frames with negative width still give their true right edge.
    /// </summary>
    private static double MaxX(ElementFrame frame) => Math.Max(frame.X, frame.X + frame.Width);

    private static double MaxY(ElementFrame frame) => Math.Max(frame.Y, frame.Y + frame.Height);

    // MARK: - Quote the target

    public string AppendReplyTarget(string context, ProviderRead read)
    {
        // Only contexts built by this provider, recognised by their header row, are extended.
        if (!context.HasPrefix("SENDER|MESSAGE\n"))
            return context;
        // A context that already carries a reply target is left alone.
        if (SuggestionEngine.SplitReplyTarget(context).Item2 != null)
            return context;
        // Only when the field is empty, i.e. a reply is being started rather than edited.
        if (read.Field.Text.TrimmingWhitespacesAndNewlines().Length > 0)
            return context;
        if (read.Screen is not { } screen || read.Tree is not { } tree || tree.Root is not { } window || tree.Focused is not { } focused)
            return context;
        // The close button anchors the bar; without one, the notice is cleared so the next bar
        // that appears logs again.
        var close = TelegramContextProvider.ReplyBarClose(window, focused.Frame ?? TelegramContextProvider.InPoints(read.Field));
        ElementFrame frame;
        if (close?.Frame is { } closeFrame)
            frame = closeFrame;
        else
        {
            lock (this.replyBarLock)
            {
                this.lastReplyBarNotice = null;
            }
            return context;
        }
        // The band is the title row left of the close button; see ReplyBarBand.
        var band = TelegramContextProvider.ReplyBarBand(frame, focused.Frame ?? TelegramContextProvider.InPoints(read.Field));
        // Recognised lines sorted top to bottom. A missing band or failed read gives an empty
        // list, which QuotedMessage rejects.
        var lines = band is { } bandValue && screen.Read(bandValue) is { } image
            ? image.Lines.OrderBy(line => line.Top).Select(line => line.Text).ToList()
            : new List<string>();
        // QuotedMessage takes the first line as the quoted sender and matches the lines below it
        // against the context's rows.
        var message = TelegramContextProvider.QuotedMessage(context, lines);
        this.NoteReplyBar($"telegram reply bar: lines={lines.Count} target={(message == null ? "none" : "row")}");
        // The matched row is capped at 240 characters.
        return message == null ? context : context + "\nREPLY_TARGET|" + message!.Prefix(TelegramContextProvider.ReplyTargetCharacters);
    }

    public bool IsComposingReply(ProviderRead read)
    {
        // Uses the same close-button test as AppendReplyTarget but needs no screen.
        if (read.Tree is { } tree && tree.Root is { } window && tree.Focused is { } focused)
            return TelegramContextProvider.ReplyBarClose(window, focused.Frame ?? TelegramContextProvider.InPoints(read.Field)) != null;
        // An incomplete tree counts as not replying.
        return false;
    }

    /// The reply bar's close button: a chat icon button sitting right above
    /// the field, on its right half.
    internal static AccessibilityElement? ReplyBarClose(AccessibilityElement window, ElementFrame inputFrame)
    {
        // Depth-first walk, 12 levels deep, that stops at the first match.
        AccessibilityElement? found = null;
        void Walk(AccessibilityElement element, int depth)
        {
            if (found != null || depth > 12)
                return;
            // The button must be a chat icon button with a non-empty frame whose bottom is at most
            // 1 point below the field's top. The gap to the field may be no larger than its own
            // height, and its centre must lie in the field's right half.
            if (element.Role == "AXButton" && element.Identifier is { } id &&
                TelegramContextProvider.IsChatIconButton(id) && element.Frame is { } f &&
                f.Width > 0 && f.Height > 0 &&
                f.MaxY <= inputFrame.MinY + 1 && inputFrame.MinY - f.MaxY <= f.Height &&
                f.MinX + f.Width / 2 >= inputFrame.MinX + inputFrame.Width / 2)
            {
                found = element;
                return;
            }
            foreach (var child in element.Children)
                Walk(child, depth + 1);
        }
        Walk(window, 0);
        return found;
    }

    /// An icon button of the chat widget, not of its top bar.
    private static bool IsChatIconButton(string id) => id.HasSuffix("class Ui::IconButton") &&
                                                          (id.ContainsCharacters("class HistoryWidget") || id.ContainsCharacters("ChatWidget")) &&
                                                          !id.ContainsCharacters("TopBarWidget");

    /// The title row: the reply-to label shares its top edge with the close
    /// button and ends where the button begins.
    internal static ElementFrame? ReplyBarBand(ElementFrame close, ElementFrame inputFrame)
    {
        // From the field's left edge to the button's left edge, at the button's top and height.
        // Example: field at X 300, close button at X 900 → width 600.
        var band = new ElementFrame(inputFrame.MinX, close.MinY, close.MinX - inputFrame.MinX, close.Height);
        // Null when narrower than 50 or shorter than 10 points.
        return band.Width > 50 && band.Height > 10 ? band : null;
    }

    /// The bar's first line names the quoted sender; the lines under it are
    /// matched against that sender's rows, latest first.
    internal static string? QuotedMessage(string context, IReadOnlyList<string> lines)
    {
        // Needs a sender line plus at least one quote line.
        if (lines.Count < 2)
            return null;
        var left = TelegramContextProvider.Letters(lines[0]);
        var targets = new List<(string Text, string Letters)>();
        // The first row is the header and is skipped.
        foreach (var row in context.ComponentsSeparatedByLineFeed().Skip(1))
        {
            // Rows with no '|' or with '|' first have no sender and are ignored.
            if (row.IndexOf('|') is var separator && separator > 0)
            {
                var sender = TelegramContextProvider.Letters(row[..separator]);
                // The user's own rows and senders under 2 letters are excluded. The sender's
                // letters must be within one edit per 8 letters of some part of the bar's first
                // line. Example: a 10-letter sender allows 1 edit.
                if (row[..separator] != "[USER]" && sender.Length >= 2 && TelegramContextProvider.EditsToOpening(sender, left, true) <= sender.Length / 8)
                {
                    var content = row[(separator + 1)..].TrimmingWhitespaces();
                    targets.Add((content, TelegramContextProvider.Letters(content)));
                }
            }
        }

        string? best = null;
        (bool, int) bestLength = default;
        // Every line under the sender line is tried; the best match over all lines is kept.
        foreach (var line in lines.Skip(1))
        {
            var letters = TelegramContextProvider.Letters(line);
            // Lines with fewer than 2 letters are not compared.
            if (letters.Length < 2)
                continue;
            // One edit is allowed per 8 letters: 16 letters allow 2 edits, 7 letters none.
            var allowed = letters.Length / 8;
            // Pass 0 matches the line against the start of a target; pass 1 matches it anywhere in
            // a target, and only for lines of at least 12 letters.
            for (var pass = 0; pass < 2; pass++)
            {
                var opening = pass == 0;
                if (!opening && letters.Length < TelegramContextProvider.QuoteLettersToCompare)
                    break;
                var length = (opening, letters.Length);
                // A pass that cannot beat the current best by CompareLengths is skipped, and so is
                // the rest of the line, since pass 1 ranks lower still.
                if (best != null && TelegramContextProvider.CompareLengths(length, bestLength) <= 0)
                    break;
                string? matching = null;
                // Targets are searched from the last row up, so the latest matching message wins.
                for (var index = targets.Count - 1; index >= 0 && matching == null; index--)
                {
                    var targetLetters = targets[index].Letters;
                    // Opening pass: short lines must equal the target's letters. Longer lines may
                    // differ from a prefix of the target cut to letters + allowed + 1 letters by
                    // at most allowed edits. Example: 16 letters → 2 edits against the first 19
                    // target letters.
                    if (!opening
                            ? TelegramContextProvider.EditsToOpening(letters, targetLetters, true) <= allowed
                            : letters.Length < TelegramContextProvider.QuoteLettersToCompare
                                ? targetLetters == letters
                                : TelegramContextProvider.EditsToOpening(letters, targetLetters[..Math.Min(targetLetters.Length, letters.Length + allowed + 1)], false) <= allowed)
                    {
                        matching = targets[index].Text;
                    }
                }

                if (matching != null)
                {
                    // The ranking of this match is stored so that later lines must beat it.
                    best = matching;
                    bestLength = length;
                    break;
                }
            }
        }
        return best;
    }

    /// Lower-cased, accent-folded, letters and digits only.
    internal static string Letters(string text)
    {
        // Canonical decomposition splits accented letters into base letter and combining mark; the
        // marks then fail IsLetterOrDigit. Example: "Café!" becomes "cafe".
        try
        {
            text = text.Normalize(NormalizationForm.FormD);
        }
        catch (ArgumentException) { }
        var filtered = new StringBuilder(text.Length);
        foreach (var c in text)
            if (char.IsLetterOrDigit(c))
                filtered.Append(char.ToLower(c, CultureInfo.InvariantCulture));
        return filtered.ToString();
    }

    /// <summary>
    /// Edit distance from quote to the best-matching part of letters, kept in two rolling rows.
    /// anywhere=true compares against any substring of letters; anywhere=false compares against any
    /// prefix only, since the first row then charges for skipped leading letters.
    /// </summary>
    internal static int EditsToOpening(string quote, string letters, bool anywhere)
    {
        var prev = new int[letters.Length + 1];
        var cur = new int[letters.Length + 1];
        for (int j = 0; j <= letters.Length; j++)
            prev[j] = anywhere ? 0 : j;
        for (int i = 1; i <= quote.Length; i++)
        {
            // Column 0 charges one deletion per quote character consumed.
            cur[0] = i;
            for (int j = 1; j <= letters.Length; j++)
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + (quote[i - 1] == letters[j - 1] ? 0 : 1));
            (prev, cur) = (cur, prev);
        }
        // The minimum over the last row frees the end of the match. An empty quote gives 0; empty
        // letters give the quote's length.
        return prev.Min();
    }

    private void NoteReplyBar(string notice)
    {
        lock (this.replyBarLock)
        {
            // The comparison and update happen under the lock; the diagnostic itself is emitted
            // outside it.
            if (notice == this.lastReplyBarNotice)
                return;
            this.lastReplyBarNotice = notice;
        }
        DevelopmentDiagnostics.DevNoticeLineFor("telegram-ctx", () => notice);
    }

    /// <summary>
    /// Either an identifier ending in "HistoryInner", or one naming both "HistoryView" and
    /// "ListWidget".
    /// </summary>
    internal static bool IsHistoryListIdentifier(string id) => id.HasSuffix("HistoryInner") || (id.ContainsCharacters("HistoryView") && id.ContainsCharacters("ListWidget"));

    internal static string StripDirectionalMarks(string text)
    {
        var stripped = new StringBuilder(text.Length);
        var index = 0;
        // Walks by code point so that surrogate pairs are copied whole.
        while (index < text.Length)
        {
            var (scalar, length) = IcuRegexSemantics.CodePointAt(text, index);
            // LRM, RLM and the four isolate controls U+2066–U+2069 are dropped.
            var isMark = scalar is >= 0x2066 and <= 0x2069 or 0x200E or 0x200F;
            if (!isMark)
                stripped.Append(text, index, length);
            index += length;
        }
        return stripped.ToString();
    }

    internal static string FormatQtAXRows(IReadOnlyList<QtRow> rows, string? chatName, ElementFrame? visibleBand = default)
    {
        var messages = new List<ParsedMessage>();
        foreach (var row in rows)
        {
            // Rows whose frame misses the visible band are skipped; rows without a frame are kept.
            if (visibleBand is { } band && row.Frame is { } frame && !Intersects(frame, band))
                continue;
            if (ParseQtAXRow(row.Text, row.Cells, chatName) is { } message)
                messages.Add(message);
        }
        // "" when no row parses; callers take "" to mean no context.
        if (messages.Count == 0)
            return "";
        // Each message becomes one row under the header, in the rows' order.
        return string.Join("\n", new[] { Header }.Concat(messages.Select(message => ContextGrammar.Line(message.Sender, message.Content))));
    }

    private static ParsedMessage? ParseQtAXRow(string text, IReadOnlyList<string> rawCells, string? chatName)
    {
        // Cells are trimmed before any label comparison.
        var cells = rawCells.Select(cell => SwiftText.TrimmingWhitespaces(cell)).ToList();
        // A row with fewer than two cells is not a message bubble.
        if (cells.Count <= 1)
            return null;
        // Rows carrying a "Sponsored" cell are dropped whole.
        if (cells.Any(cell => SwiftText.CanonicallyEqual(cell, "Sponsored")))
            return null;
        // Text lines with directional marks removed and blank lines dropped.
        var lines = SwiftText.ComponentsSeparatedByLineFeed(text)
            .Select(line => SwiftText.TrimmingWhitespaces(StripDirectionalMarks(line)))
            .Where(line => line.Length > 0)
            .ToList();
        // The last line is always dropped, and one more when a "Reactions" cell is present; a row
        // with nothing left beyond those yields null.
        var trailing = 1;
        if (cells.Any(cell => SwiftText.CanonicallyEqual(cell, "Reactions")))
            trailing++;
        if (lines.Count <= trailing)
            return null;
        lines.RemoveRange(lines.Count - trailing, trailing);
        // Trailing lines that repeat a cell label are dropped, except "Message", keeping at least
        // one line.
        while (lines.Count > 1 && !SwiftText.CanonicallyEqual(lines[^1], "Message") && cells.Any(cell => SwiftText.CanonicallyEqual(cell, lines[^1])))
            lines.RemoveAt(lines.Count - 1);

        var outgoing = false;
        // A leading delivery state ("Seen", "Sent"…) marks the user's own message unless the first
        // cell is "Sender".
        if (lines.Count > 0 && Contains(OutboundStatusLines, lines[0]) && !SwiftText.CanonicallyEqual(cells[0], "Sender"))
        {
            outgoing = true;
            lines.RemoveAt(0);
        }
        if (lines.Count == 0)
            return null;
        // The next line is the sender; a sender of "Me" also marks the message as the user's own.
        var sender = lines[0];
        lines.RemoveAt(0);
        if (SwiftText.CanonicallyEqual(sender, "Me"))
            outgoing = true;
        // A "via …" line is dropped when a via cell is present.
        if (cells.Any(cell => SwiftText.CanonicallyEqual(cell, "via") || SwiftText.HasPrefix(cell, "via ")) && lines.Count > 0 && SwiftText.HasPrefix(lines[0], "via "))
            lines.RemoveAt(0);

        var isReply = cells.Any(cell => SwiftText.CanonicallyEqual(cell, "Reply"));
        var droppedQuote = false;
        // In a reply, a first line naming the chat (case-insensitive containment) is taken as the
        // quote header and dropped.
        if (isReply && chatName is { Length: > 0 } name && lines.Count > 0 && SwiftText.ContainsInsensitive(lines[0], name, true))
        {
            lines.RemoveAt(0);
            droppedQuote = true;
        }
        // With a forward cell, the first line goes as long as another line remains.
        if (cells.Any(cell => Contains(ForwardCells, cell)) && lines.Count > 1)
            lines.RemoveAt(0);
        // A media bubble loses one description line: the second when a reply quote is still in
        // front of it, otherwise the first.
        if (cells.Any(cell => Contains(MediaClusterCells, cell)))
        {
            var mediaLine = isReply && !droppedQuote ? 1 : 0;
            if (mediaLine < lines.Count)
                lines.RemoveAt(mediaLine);
        }

        // Remaining lines joined with spaces, runs of spaces collapsed; an empty result yields
        // null.
        var content = SwiftText.TrimmingWhitespacesAndNewlines(SwiftText.CollapsingSpaceRuns(string.Join(" ", lines)));
        if (content.Length == 0)
            return null;
        // Sender precedence: "[USER]" for outgoing, then the row's sender, then the chat name,
        // then "Other".
        var senderName = outgoing ? "[USER]"
            : sender.Length > 0 ? sender
            : chatName is { Length: > 0 } ? chatName
            : "Other";
        return new ParsedMessage(senderName, content);
    }

    /// <summary>
    /// Canonical equality, so precomposed and decomposed forms of a label compare equal.
    /// </summary>
    private static bool Contains(IEnumerable<string> set, string value) =>
        set.Any(member => SwiftText.CanonicallyEqual(member, value));

    /// <summary>
    /// Strict overlap: frames that only touch edges do not intersect. Example: a at X 0 width 10
    /// and b at X 10 → false.
    /// </summary>
    internal static bool Intersects(ElementFrame a, ElementFrame b)
    {
        var (aMinX, aMaxX) = Span(a.X, a.Width);
        var (aMinY, aMaxY) = Span(a.Y, a.Height);
        var (bMinX, bMaxX) = Span(b.X, b.Width);
        var (bMinY, bMaxY) = Span(b.Y, b.Height);
        return aMinX < bMaxX && bMinX < aMaxX && aMinY < bMaxY && bMinY < aMaxY;
    }

    /// <summary>
    /// A negative size is flipped so that min ≤ max.
    /// </summary>
    private static (double, double) Span(double origin, double size) =>
        size < 0 ? (origin + size, origin) : (origin, origin + size);

    internal static string FormatOcr(IReadOnlyList<OcrLine> rows, string? chatName, bool isGroupOrChannel, bool isNativeMacApp)
    {
        // Like MessagesContext but without LiftReplyBanner.
        var messages = BuildMessages(rows, chatName, isGroupOrChannel, isNativeMacApp);
        if (messages.Count == 0)
            return "";
        return string.Join("\n", new[] { Header }.Concat(messages.Select(message => ContextGrammar.Line(message.Sender, message.Content))));
    }

    internal static string FormatRecordedOcr(IReadOnlyList<OcrLine> rows, string? windowTitle, string? headerText, string? bundleId)
    {
        // Recorded header text is kept only when it reads as a count, status or bot line.
        headerText = headerText != null && IsHeaderText(SwiftText.TrimmingWhitespacesAndNewlines(headerText)) ? headerText : null;
        var isGroupOrChannel = IsGroupOrChannel(windowTitle, headerText);
        var chatName = ExtractChatNameFromTitle(windowTitle) ?? ExtractChatNameFromHeaderText(headerText);
        // The bundle-id comparison picks the native macOS client, which turns on its indentation
        // split and banner handling.
        var context = MessagesContext(rows, chatName, isGroupOrChannel, bundleId == "ru.keepcoder.Telegram");
        if (context.Length == 0)
            return context;
        // A recorded context ends with an IS_GROUP row; an empty context stays empty.
        return context + "\nIS_GROUP|" + (isGroupOrChannel ? "true" : "false");
    }

    internal static string MessagesContext(IReadOnlyList<OcrLine> lines, string? chatName, bool isGroupOrChannel, bool isNativeMacApp)
    {
        // "" when no bubble survives.
        var messages = BuildMessages(lines, chatName, isGroupOrChannel, isNativeMacApp);
        if (messages.Count == 0)
            return "";
        var rows = new List<string> { Header };
        foreach (var message in messages)
            rows.Add(ContextGrammar.Line(message.Sender, message.Content));
        // Rows are built first, then LiftReplyBanner may turn a quoted banner into a REPLY_TARGET
        // row.
        return LiftReplyBanner(string.Join("\n", rows), isNativeMacApp);
    }

    /// A reply's quoted banner reads as a row of its own; when a row's opening
    /// turns up inside it, that row becomes the reply target.
    internal static string LiftReplyBanner(string context, bool isNativeMacApp = false)
    {
        // The text after the first '|', trimmed, or the whole line when it has none.
        string MessageText(string line)
        {
            var bar = SwiftText.IndexOfCharacter(line, '|');
            return bar < 0 ? line : SwiftText.TrimmingWhitespaces(line.Substring(bar + 1));
        }
        // True when probe starts the text right after the reply-to label, i.e. the opening is just
        // the replied-to participant's name.
        bool IsParticipantName(string probe, string label)
        {
            var prefix = ReplyLabelPrefix(label);
            return prefix != null && SwiftText.HasPrefix(SwiftText.DroppingFirst(label, SwiftText.Count(prefix)), probe);
        }
        var rows = SwiftText.ComponentsSeparatedByLineFeed(context);
        // Needs the header plus at least two rows.
        if (rows.Length < 3 || rows[0] != Header)
            return context;
        // Native client: the first row starting with a reply-to label is the banner, and the text
        // after the label is what it quotes.
        if (isNativeMacApp)
        {
            var labelIndex = -1;
            for (var index = 1; index < rows.Length; index++)
            {
                if (ReplyLabelPrefix(MessageText(rows[index])) != null)
                {
                    labelIndex = index;
                    break;
                }
            }
            if (labelIndex >= 0)
            {
                var label = MessageText(rows[labelIndex]);
                var quoted = SwiftText.DroppingFirst(label, SwiftText.Count(ReplyLabelPrefix(label) ?? ""));
                for (var index = 1; index < rows.Length; index++)
                {
                    if (index == labelIndex)
                        continue;
                    var message = MessageText(rows[index]);
                    // A row's opening is its first 16 characters, trimmed; openings under 12
                    // characters or equal to the participant name are skipped.
                    var opening = SwiftText.TrimmingWhitespaces(SwiftText.Prefix(message, 16));
                    if (SwiftText.Count(opening) < QuoteLettersToCompare || IsParticipantName(opening, label))
                        continue;
                    int? quote = null;
                    // If the opening appears in the banner, the banner row is the quote; otherwise
                    // the first other row containing the opening is.
                    if (SwiftText.ContainsCharacters(quoted, opening))
                        quote = labelIndex;
                    else
                    {
                        for (var other = 1; other < rows.Length; other++)
                        {
                            if (other != index && other != labelIndex && SwiftText.ContainsCharacters(MessageText(rows[other]), opening))
                            {
                                quote = other;
                                break;
                            }
                        }
                    }
                    if (quote is { } quoteIndex)
                    {
                        // The banner and the quote row are removed; the matching row stays where
                        // it is and is also appended as REPLY_TARGET.
                        var kept = rows.Where((_, offset) => offset != labelIndex && offset != quoteIndex).ToList();
                        kept.Add("REPLY_TARGET|" + message);
                        return string.Join("\n", kept);
                    }
                }
            }
        }
        // General case: the last row is taken as a possible banner, with ellipses (… or ...)
        // turned to spaces so cut-off quotes still compare.
        var last = SwiftText.ReplacingOccurrences(SwiftText.ReplacingOccurrences(MessageText(rows[^1]), Ellipsis, " "), "...", " ");
        // A last row under 12 characters is never treated as a banner.
        if (SwiftText.Count(SwiftText.TrimmingWhitespaces(last)) < QuoteLettersToCompare)
            return context;
        // The earliest row whose 12+ character opening occurs in the last row wins. Example: a row
        // "are we meeting at noon" has opening "are we meeting a"; if the last row contains it,
        // the last row is replaced by that row as REPLY_TARGET.
        for (var index = 1; index < rows.Length - 1; index++)
        {
            var message = MessageText(rows[index]);
            var opening = SwiftText.TrimmingWhitespaces(SwiftText.Prefix(message, 16));
            if (SwiftText.Count(opening) >= QuoteLettersToCompare && !IsParticipantName(opening, last) && SwiftText.ContainsCharacters(last, opening))
            {
                var kept = rows[..^1].ToList();
                kept.Add("REPLY_TARGET|" + message);
                return string.Join("\n", kept);
            }
        }
        return context;
    }

    /// <summary>
    /// First label the text starts with; most labels include their trailing space, so the name
    /// follows directly.
    /// </summary>
    internal static string? ReplyLabelPrefix(string text) =>
        ReplyToLabels.FirstOrDefault(label => SwiftText.HasPrefix(text, label));

    internal static ElementFrame ChatCaptureRect(ElementFrame? windowFrame, ElementFrame inputFrame, double captureY)
    {
        // Without a window frame the field's own edges bound the capture.
        var minX = windowFrame?.MinX ?? inputFrame.MinX;
        var maxX = windowFrame?.MaxX ?? inputFrame.MaxX;
        // When the field starts more than 120 points from the window's left edge, the capture
        // starts 60 points left of the field, never left of the window. Example: window from 0,
        // field at X 400 → left 340.
        var left = inputFrame.MinX - minX > 120 ? Math.Max(minX, inputFrame.MinX - 60) : minX;
        // Height is the field's top minus captureY and may be small or negative; the caller
        // rejects regions of 50 points or less.
        return new ElementFrame(left, captureY, maxX - left, inputFrame.MinY - captureY);
    }

    internal static ElementFrame? WidenedChatCaptureRect(ElementFrame? windowFrame, ElementFrame inputFrame, double captureY)
    {
        var minX = windowFrame?.MinX ?? inputFrame.MinX;
        var maxX = windowFrame?.MaxX ?? inputFrame.MaxX;
        // Gap between the window's left edge and the field's left edge.
        var gap = inputFrame.MinX - minX;
        // Null unless the gap exceeds 120 points, the same condition under which ChatCaptureRect
        // narrows.
        if (!(gap > 120))
            return null;
        // Starts a quarter of the gap in from the window edge, rounded half away from zero.
        // Example: window from 0, gap 400 → left 100.
        var left = Math.Round(minX + gap * 0.25, MidpointRounding.AwayFromZero);
        return new ElementFrame(left, captureY, maxX - left, inputFrame.MinY - captureY);
    }

    /// <summary>
    /// A line starting at 18% of the capture width or further right counts as right-aligned, i.e.
    /// the user's.
    /// </summary>
    internal static bool LineHugsRight(double xNorm, double wNorm) => xNorm >= 0.18;

    /// <summary>
    /// Groups and channels need a start at 35% of the width instead.
    /// </summary>
    private static bool LineHugsRight(double xNorm, double wNorm, bool isGroupOrChannel) =>
        !isGroupOrChannel ? LineHugsRight(xNorm, wNorm) : xNorm >= 0.35;

    internal static List<ParsedMessage> BuildMessages(IReadOnlyList<OcrLine> input, string? chatName, bool isGroupOrChannel = false, bool isNativeMacApp = false)
    {
        // OCR lines holding several text lines are split, each part placed 18 pixels below the
        // previous one at the original line's x and width.
        var split = input.SelectMany<OcrLine, OcrLine>(line =>
        {
            var parts = SwiftText.ComponentsSeparatedByNewlines(line.Text)
                .Select(part => SwiftText.TrimmingWhitespacesAndNewlines(part))
                .Where(part => part.Length > 0)
                .ToList();
            if (parts.Count <= 1)
                return new[] { line };
            return parts.Select((text, offset) => new OcrLine(text, line.XNorm, line.WNorm, line.YPixel + offset * 18));
        }).ToList();

        // The input is ordered by bottom edge; a line within 10 pixels of its band's first line
        // joins that band.
        var bands = new List<List<OcrLine>>();
        foreach (var line in split)
        {
            if (bands.Count > 0 && Math.Abs(line.YPixel - bands[^1][0].YPixel) <= 10)
            {
                bands[^1].Add(line);
                continue;
            }
            bands.Add(new List<OcrLine> { line });
        }

        // Within a band, fragments are taken left to right and merged when the gap to the previous
        // one is between -0.02 and 0.06 of the width. Example: previous at 0.10 with width 0.20
        // ends at 0.30; a fragment at 0.33 merges and the width grows to cover both.
        var merged = new List<OcrLine>();
        foreach (var band in bands)
        {
            foreach (var line in band.OrderBy(part => part.XNorm))
            {
                if (merged.Count > 0 && Math.Abs(line.YPixel - merged[^1].YPixel) <= 10)
                {
                    var previous = merged[^1];
                    var gap = line.XNorm - (previous.XNorm + previous.WNorm);
                    if (gap <= 0.06 && gap >= -0.02)
                    {
                        merged[^1] = new OcrLine(previous.Text + " " + line.Text, previous.XNorm,
                            Math.Max(previous.WNorm, line.XNorm + line.WNorm - previous.XNorm),
                            Math.Min(previous.YPixel, line.YPixel));
                        continue;
                    }
                }
                merged.Add(line);
            }
        }

        // State of the bubble being built: its sender label, content lines, alignment and the x of
        // its first content line.
        var messages = new List<ParsedMessage>();
        string? pendingSender = null;
        var pendingContent = new List<string>();
        var pendingAlign = Align.Left;
        double? pendingIndent = null;

        // Right alignment ends up meaning "[USER]" in Flush.
        Align Alignment(OcrLine line) =>
            LineHugsRight(line.XNorm, line.WNorm, isGroupOrChannel) ? Align.Right : Align.Left;

        void Flush()
        {
            // With no content, only the pending label is dropped; alignment and indent carry over.
            if (pendingContent.Count == 0)
            {
                pendingSender = null;
                return;
            }
            var content = SwiftText.TrimmingWhitespacesAndNewlines(SwiftText.CollapsingSpaceRuns(string.Join(" ", pendingContent)));
            if (content.Length == 0)
            {
                pendingSender = null;
                pendingContent = new List<string>();
                return;
            }
            // Sender precedence: right-aligned → "[USER]", then the pending label, the chat name,
            // and finally "Other".
            var sender = pendingAlign == Align.Right ? "[USER]"
                : pendingSender is { Length: > 0 } ? pendingSender
                : chatName is { Length: > 0 } ? chatName
                : "Other";
            messages.Add(new ParsedMessage(sender, content));
            pendingSender = null;
            pendingContent = new List<string>();
            pendingIndent = null;
        }

        double? lastY = null;
        var skipPinnedQuote = false;
        foreach (var line in merged)
        {
            var text = SwiftText.TrimmingWhitespacesAndNewlines(line.Text);
            // Blank lines, badge words and reaction pills are skipped without ending the bubble.
            if (text.Length == 0 || Contains(SenderBadgeLabels, SwiftText.Lowercased(text)) || IsReactionPill(text))
                continue;
            // A timestamp or a metadata-only line ends the current bubble.
            if (IsTimestamp(text) || IsMessageMetadataOnly(text))
            {
                Flush();
                continue;
            }
            // Trailing time, view count and check marks are stripped from a text line; if nothing
            // remains, the bubble ends.
            var stripped = SwiftText.TrimmingWhitespacesAndNewlines(StripTrailingMessageMetadata(text));
            if (stripped.Length == 0)
            {
                Flush();
                continue;
            }
            // The line right after a pinned banner is its quoted text; it is dropped and the
            // bubble ends.
            if (skipPinnedQuote)
            {
                skipPinnedQuote = false;
                Flush();
                continue;
            }
            // A service line ends the bubble; a pinned banner also sets up the skip of the next
            // line.
            if (IsSystemMessage(stripped))
            {
                Flush();
                skipPinnedQuote = IsPinnedBannerLabel(stripped);
                continue;
            }
            // Date separators, counts, status words and stray short symbols end the bubble as
            // well.
            if (IsDateSeparator(stripped) || IsNoise(stripped))
            {
                Flush();
                continue;
            }

            var align = Alignment(line);
            var hasDigit = HasDecimalDigit(stripped);
            // A name candidate is under 35 characters and narrower than 30% of the width. It has
            // no "..." and no braces or brackets, and contains digits only when they are not a
            // time or count. It must also look like a group sender name or repeat the pending
            // sender or chat name.
            var looksLikeName = SwiftText.Count(stripped) < 35 && line.WNorm < 0.3 &&
                                !SwiftText.ContainsCharacters(stripped, "...") && !HasScalarIn(stripped, "{}[]") &&
                                (!hasDigit || IsSenderWithDigits(stripped)) &&
                                (IsLikelyGroupSenderName(stripped) || StartsNewLabeledBubble(stripped, pendingSender, chatName));
            var repeatsSender = looksLikeName && StartsNewLabeledBubble(stripped, pendingSender, chatName);
            // Left-aligned names are labels; right-aligned ones only when they repeat the sender
            // or chat name.
            var isLabel = looksLikeName && (align == Align.Left || repeatsSender);
            var distance = lastY is { } previousY ? Math.Abs(line.YPixel - previousY) : double.MaxValue;
            // A right-hugging line within 60 pixels below a left label stays in that left bubble.
            var underLeftLabel = pendingSender != null && pendingAlign == Align.Left && align == Align.Right && distance < 60;
            var lineAlign = repeatsSender || underLeftLabel ? Align.Left : align;
            // A change of alignment ends the bubble that has content.
            if (lineAlign != pendingAlign && pendingContent.Count > 0)
                Flush();
            // Native client in a one-to-one chat: a left line indented more than 0.06 past the
            // bubble's first line starts a new bubble.
            if (isNativeMacApp && !isGroupOrChannel && lineAlign == Align.Left && pendingAlign == Align.Left &&
                pendingContent.Count > 0 && pendingIndent is { } indent && line.XNorm > indent + 0.06)
                Flush();
            // A label with no pending content becomes the sender. It replaces an earlier label
            // only when it repeats that label or the chat name; otherwise it falls through and is
            // kept as content.
            if (isLabel && pendingContent.Count == 0 &&
                (pendingSender == null || StartsNewLabeledBubble(stripped, pendingSender, chatName)))
            {
                pendingSender = CleanSenderLabel(stripped);
                pendingAlign = lineAlign;
                lastY = line.YPixel;
                continue;
            }
            // In groups, a new name-shaped label closes the previous bubble and starts its own.
            if (isLabel && isGroupOrChannel && IsLikelyGroupSenderName(stripped) && pendingContent.Count > 0)
            {
                Flush();
                pendingSender = CleanSenderLabel(stripped);
                pendingAlign = lineAlign;
                lastY = line.YPixel;
            }
            else if (isLabel && lineAlign == pendingAlign && StartsNewLabeledBubble(stripped, pendingSender, chatName))
            {
                Flush();
                pendingSender = CleanSenderLabel(stripped);
                pendingAlign = lineAlign;
                lastY = line.YPixel;
            }
            else
            {
                // The bubble's indent is the x of its first content line.
                if (pendingContent.Count == 0)
                    pendingIndent = line.XNorm;
                pendingContent.Add(stripped);
                pendingAlign = lineAlign;
                lastY = line.YPixel;
            }
        }
        // The last bubble is emitted after the loop.
        Flush();
        return messages;
    }

    /// <summary>
    /// True when the candidate NamesMatch either the pending sender or the chat name; a null side
    /// is skipped.
    /// </summary>
    private static bool StartsNewLabeledBubble(string candidate, string? pendingSender, string? chatName) =>
        pendingSender != null && NamesMatch(candidate, pendingSender) || chatName != null && NamesMatch(candidate, chatName);

    private static string CleanSenderLabel(string text)
    {
        // Decorations first, then a trailing badge word.
        var undecorated = IcuRegex.Replace(SwiftText.TrimmingWhitespacesAndNewlines(text), TrailingDecorationPattern, "", false);
        var withoutBadge = StrippingSenderBadge(undecorated);
        // If only a badge was left, the undecorated label is kept instead of an empty one.
        return withoutBadge.Length != 0 ? withoutBadge : undecorated;
    }

    private static bool IsLikelyGroupSenderName(string text)
    {
        var name = SwiftText.TrimmingWhitespacesAndNewlines(text);
        // Decorations and a trailing badge word are removed before the shape tests.
        name = IcuRegex.Replace(name, TrailingDecorationPattern, "", false);
        name = StrippingSenderBadge(name);
        if (name.Length == 0)
            return false;
        // A '|' anywhere counts as a name.
        if (SwiftText.ContainsCharacters(name, "|"))
            return true;
        // Links and most punctuation rule a name out.
        if (SwiftText.ContainsCharacters(name, "://"))
            return false;
        if (HasScalarIn(name, "?!,:;()[]{}"))
            return false;
        var words = SwiftText.SplitWhere(name, character => SwiftText.IsWhitespace(character));
        // Any word of more than 3 characters ending in '.' rules a name out, as in a sentence end.
        if (words.Any(word => SwiftText.Count(word) > 3 && SwiftText.HasSuffix(word, ".")))
            return false;
        static bool StartsUppercase(string word)
        {
            if (word.Length == 0)
                return false;
            var category = CharUnicodeInfo.GetUnicodeCategory(IcuRegexSemantics.CodePointAt(word, 0).Item1);
            return category is UnicodeCategory.UppercaseLetter or UnicodeCategory.TitlecaseLetter;
        }
        // One word: accepted when it has no '.', or when it starts uppercase. Two or three words:
        // each must start uppercase, e.g. "Design Team" passes and "see you soon" fails. Four or
        // more words never pass.
        if (words.Count == 1)
            return !SwiftText.ContainsCharacters(name, ".") || StartsUppercase(words[0]);
        if (words.Count is 2 or 3)
            return words.All(StartsUppercase);
        return false;
    }

    private static bool NamesMatch(string a, string b)
    {
        var left = NormalizeNameForMatch(a);
        var right = NormalizeNameForMatch(b);
        // Lowercase letters and digits only; fewer than 5 on either side never match.
        if (SwiftText.Count(left) < 5 || SwiftText.Count(right) < 5)
            return false;
        // Equality or either name containing the other is enough.
        if (SwiftText.CanonicallyEqual(left, right) || SwiftText.ContainsCharacters(left, right) || SwiftText.ContainsCharacters(right, left))
            return true;
        // Otherwise a shared ending of at least min(8, shorter length) is needed. Example:
        // "northsupport" and "southsupport" share "thsupport", 9 ≥ 8 → match.
        return CommonSuffixLength(left, right) >= Math.Min(8, Math.Min(SwiftText.Count(left), SwiftText.Count(right)));
    }

    private static string NormalizeNameForMatch(string text)
    {
        var lowered = SwiftText.Lowercased(text);
        var kept = new StringBuilder(lowered.Length);
        var index = 0;
        while (index < lowered.Length)
        {
            // Walks by code point, keeping alphanumeric scalars whole.
            var (scalar, length) = IcuRegexSemantics.CodePointAt(lowered, index);
            if (SwiftText.IsAlphanumericScalar(scalar))
                kept.Append(lowered, index, length);
            index += length;
        }
        return kept.ToString();
    }

    private static int CommonSuffixLength(string a, string b)
    {
        // Compared from the end, element by element, with canonical equality.
        var left = SwiftText.Characters(a);
        var right = SwiftText.Characters(b);
        var count = 0;
        for (int i = left.Length - 1, j = right.Length - 1; i >= 0 && j >= 0; i--, j--)
        {
            if (!SwiftText.CanonicallyEqual(left[i], right[j]))
                break;
            count++;
        }
        return count;
    }

    private static bool IsSenderWithDigits(string text)
    {
        var trimmed = SwiftText.TrimmingWhitespaces(text);
        // A leading clock time, with or without a meridiem word, is not a sender: "12:30" fails.
        if (SwiftRegex.Matches(trimmed, "^(?:" + LeadingMeridiemPattern + ")?\\d{1,2}[:.]\\d{2}", false))
            return false;
        // A leading number followed by a status word is a count, not a sender; anything else with
        // digits, e.g. "Room 101", passes.
        if (SwiftRegex.Matches(trimmed, "^\\d[\\d\\s.,KkMm]*\\s*(?:" + GroupStatusWordPattern + ")", true))
            return false;
        return true;
    }

    internal static bool IsHeaderCountText(string text) => IsGroupOrChannelHeaderText(text) || IsCountLine(text);

    internal static bool IsHeaderText(string text) =>
        IsHeaderCountText(text) || TelegramStatusLines.Matches(text) || TelegramStatusLines.IsBotLine(text);

    /// <summary>
    /// The whole line must be a number (digits with spaces, dots, commas, optional K or M) followed
    /// by a status word, with an optional ", N …" tail. Example: "1,204 members, 37 online"
    /// matches.
    /// </summary>
    internal static bool IsCountLine(string text) =>
        SwiftRegex.Matches(SwiftText.TrimmingWhitespacesAndNewlines(text),
            "^\\d[\\d\\s.,]*[KkMm]?\\s+(?:" + GroupStatusWordPattern + ")(?:\\s*,\\s*\\d[\\d\\s.,]*[^\\d,]*)?$", true);

    internal static bool IsGroupOrChannel(string? title, string? headerText = null)
    {
        // A header whose count before a status word is 3 or more settles it.
        if (headerText != null && IsGroupOrChannelHeaderText(headerText))
            return true;
        if (title == null)
            return false;
        var trimmed = SwiftText.TrimmingWhitespacesAndNewlines(title);
        // A number leading the trimmed title decides on its own, so a count under 3 returns false
        // without looking further.
        if (LeadingTelegramCount(trimmed) is { } count)
            return count >= 3;
        // Otherwise the number must stand before the title's first isolate, again at least 3.
        var isolate = SwiftText.IndexOfCharacter(trimmed, '\u2068');
        if (isolate < 0)
            return false;
        var prefix = SwiftText.TrimmingWhitespacesAndNewlines(trimmed.Substring(0, isolate));
        if (prefix.Length == 0)
            return false;
        return LeadingTelegramCount(prefix).GetValueOrDefault() >= 3;
    }

    internal static bool IsGroupOrChannelHeaderText(string text)
    {
        var trimmed = SwiftText.TrimmingWhitespacesAndNewlines(text);
        // The count may stand anywhere in the text, but must be followed by a status word.
        if (!SwiftRegex.Matches(trimmed, "\\b\\d[\\d\\s.,KkMm]*\\s+(?:" + GroupStatusWordPattern + ")\\b", true))
            return false;
        // Groups and channels need at least 3; K and M suffixes count as 1,000 and 1,000,000.
        return TelegramCountBeforeStatusWord(trimmed).GetValueOrDefault() >= 3;
    }

    internal static long? HeaderMemberCount(string text)
    {
        var trimmed = SwiftText.TrimmingWhitespacesAndNewlines(text);
        // Same test as IsGroupOrChannelHeaderText, but returns the count itself with no minimum.
        if (!SwiftRegex.Matches(trimmed, "\\b\\d[\\d\\s.,KkMm]*\\s+(?:" + GroupStatusWordPattern + ")\\b", true))
            return null;
        return TelegramCountBeforeStatusWord(trimmed);
    }

    private static long? LeadingTelegramCount(string text)
    {
        // Matches an optionally parenthesised number at the start; Item1 and Item2 are the match's
        // start and end.
        if (SwiftRegex.RangeOf(text, "^\\(?\\s*(\\d[\\d\\s.,]*)\\s*\\)?", false) is not { } range)
            return null;
        // Only the decimal digits are kept, so "1 234" and "(1,234)" both give 1234.
        return ParseInt(DecimalDigitScalars(text.Substring(range.Item1, range.Item2 - range.Item1)));
    }

    private static long? TelegramCountBeforeStatusWord(string text)
    {
        if (SwiftRegex.RangeOf(text, "\\b(\\d[\\d\\s.,]*[KkMm]?)\\s+(?:" + GroupStatusWordPattern + ")\\b", true) is not { } range)
            return null;
        // The status word is cut from the matched text, leaving the number part.
        var count = IcuRegex.Replace(text.Substring(range.Item1, range.Item2 - range.Item1), "\\s+(?:" + GroupStatusWordPattern + ")$", "", true);
        // A K or M anywhere in the number gives a fixed floor of 1,000 or 1,000,000, so "2.5K
        // subscribers" reads as 1000.
        if (SwiftText.ContainsCharacters(count, "M") || SwiftText.ContainsCharacters(count, "m"))
            return 1000000L;
        if (SwiftText.ContainsCharacters(count, "K") || SwiftText.ContainsCharacters(count, "k"))
            return 1000L;
        var digits = new StringBuilder();
        var index = 0;
        // Digits are collected until the first character that is not a digit, space, tab, dot or
        // comma. Example: "1 204 members" gives 1204.
        while (index < count.Length)
        {
            var (scalar, length) = IcuRegexSemantics.CodePointAt(count, index);
            var isDigit = IsDecimalDigit(scalar);
            if (!isDigit && !IsSpaceOrTab(scalar) && scalar != '.' && scalar != ',')
                break;
            if (isDigit)
                digits.Append(count, index, length);
            index += length;
        }
        return ParseInt(digits.ToString());
    }

    internal static string? ExtractChatNameFromHeaderText(string? text)
    {
        if (text == null)
            return null;
        // Header text may hold several parts separated by '|'; the first name-like part wins.
        foreach (var part in SwiftText.ComponentsSeparatedBy(text, "|"))
        {
            var candidate = SwiftText.TrimmingWhitespacesAndNewlines(part);
            // A part needs more than 2 characters and a letter, and must not be a count, status,
            // bot or status-only text.
            if (candidate.Length != 0 && SwiftText.Count(candidate) > 2 &&
                !IsGroupOrChannelHeaderText(candidate) && !IsCountLine(candidate) &&
                !TelegramStatusLines.Matches(candidate) && !TelegramStatusLines.IsBotLine(candidate) &&
                !IsHeaderStatusOnly(candidate) && HasLetter(candidate))
                return candidate;
        }
        return null;
    }

    private static bool IsHeaderStatusOnly(string text)
    {
        var trimmed = SwiftText.TrimmingWhitespacesAndNewlines(text);
        // Status openings in English, any localized status label, and bare numbers all count as
        // status only.
        if (SwiftRegex.Matches(trimmed, "^(online|bot|last seen|typing|seen)", true))
            return true;
        if (IsStatusNoise(trimmed))
            return true;
        if (SwiftRegex.Matches(trimmed, "^\\d[\\d\\s.,KkMm]*$", false))
            return true;
        // Cut-off forms of "members" also count.
        return trimmed is "embers" or "mbers" or "members";
    }

    internal static string? ExtractChatNameFromTitle(string? title)
    {
        if (title == null)
            return null;
        // The name lies between the first U+2068 and the first U+2069; if either is missing or
        // they are out of order, there is no name.
        var open = SwiftText.IndexOfCharacter(title, '\u2068');
        var close = SwiftText.IndexOfCharacter(title, '\u2069');
        if (open < 0 || close < 0 || open >= close)
            return null;
        var name = SwiftText.TrimmingWhitespacesAndNewlines(title.Substring(open + 1, close - (open + 1)));
        return name.Length != 0 ? name : null;
    }

    private static bool IsTimestamp(string text)
    {
        var trimmed = SwiftText.TrimmingWhitespaces(text);
        // One or two leading decoration characters are removed before matching.
        trimmed = IcuRegex.Replace(trimmed, "^[*#✱•★☆]{1,2}\\s*", "", false);
        // A clock time, with optional meridiem word and a short letter suffix (e.g. "9:41 AM").
        if (SwiftRegex.Matches(trimmed, "^(?:" + LeadingMeridiemPattern + ")?\\d{1,2}[:.]\\d{2}(?:[\\p{Zs}\\s]*\\p{L}[\\p{L}. ]{0,4})?$", false))
            return true;
        // An edited label in any listed language followed by a time.
        if (SwiftRegex.Matches(trimmed, "^(?:" + EditedLabelAlternatives + ")\\s*\\d{1,2}:\\d{2}", true))
            return true;
        // Check marks or "€" in front of a time.
        if (SwiftRegex.Matches(trimmed, "^[✓✔]{1,2}\\s*\\d{0,2}\\s*\\d{1,2}:\\d{2}", false))
            return true;
        if (SwiftRegex.Matches(trimmed, "^€\\s*\\d{0,2}\\s*\\d{1,2}:\\d{2}", false))
            return true;
        // A loose form: hours and minutes separated by :, ., ', ’ or space, an optional AM/PM-like
        // suffix, and up to four trailing characters from a fixed set.
        return SwiftRegex.Matches(trimmed, "^\\d{1,2}[:.'’ ]{1,2}\\d{2}\\s*(?:[AaPp][A-Za-z]{0,2}\\d{0,2})?\\s*[<>✓✔€dlbIJ1/|]{0,4}$", false);
    }

    internal static string StrippingSenderBadge(string text)
    {
        var trimmed = SwiftText.TrimmingWhitespaces(text);
        // Only the last space-separated word can be a badge; single words come back trimmed but
        // unchanged.
        var space = SwiftText.LastIndexOfCharacter(trimmed, ' ');
        if (space < 0)
            return trimmed;
        var badge = SwiftText.Lowercased(trimmed.Substring(space + 1));
        // The badge word is lowercased before comparing. Example: "Team Lead admin" becomes "Team
        // Lead".
        if (!Contains(SenderBadgeLabels, badge))
            return trimmed;
        return SwiftText.TrimmingWhitespaces(trimmed.Substring(0, space));
    }

    internal static bool IsReactionPill(string text)
    {
        var trimmed = SwiftText.TrimmingWhitespaces(text);
        // Pills are at most 24 characters long and contain no letters or marks.
        if (trimmed.Length == 0 || SwiftText.Count(trimmed) > 24)
            return false;
        if (HasLetter(trimmed))
            return false;
        var sawEmoji = false;
        var index = 0;
        while (index < trimmed.Length)
        {
            var (scalar, length) = IcuRegexSemantics.CodePointAt(trimmed, index);
            index += length;
            // Both emoji branches set the flag; any scalar that is not an emoji, a decimal digit,
            // a space or tab, a zero-width joiner or VS16 rules the text out.
            if (SwiftText.IsEmojiPresentation(scalar) || UnicodeProperties.IsEmoji(scalar) && scalar > 0x2000)
                sawEmoji = true;
            else if (UnicodeProperties.IsEmoji(scalar))
                sawEmoji = true;
            else if (!(IsDecimalDigit(scalar) || IsSpaceOrTab(scalar) || scalar is 0x200D or 0xFE0F))
                return false;
        }
        // At least one emoji is required, so an empty or digit-only walk that saw none is not a
        // pill.
        return sawEmoji;
    }

    private static bool IsMessageMetadataOnly(string text)
    {
        var trimmed = SwiftText.TrimmingWhitespaces(text);
        // A count followed by a time, e.g. "1.2K 14:05", optionally after an "o"-like glyph.
        if (SwiftRegex.Matches(trimmed, "^(?:[oO0]\\s+)?\\d[\\d.,KkMm]*\\s+\\d{1,2}:\\d{2}$", false))
            return true;
        // A bare count, arrow glyphs only, or a dash followed by a single letter.
        if (SwiftRegex.Matches(trimmed, "^(?:[oO0]\\s+)?\\d[\\d.,KkMm]*$", false))
            return true;
        if (SwiftRegex.Matches(trimmed, "^[↗➤➜➥➦➧➨➫➬➭➮➯➲➳➵➸➺➻➼➽➾]+$", false))
            return true;
        return SwiftRegex.Matches(trimmed, "^[-–—][a-zA-Z]$", false);
    }

    private static string StripTrailingMessageMetadata(string text)
    {
        // Three passes strip a trailing count plus time, a time with check marks, and the loose
        // time form. Example: "see you 14:05 ✓✓" becomes "see you".
        var stripped = IcuRegex.Replace(SwiftText.TrimmingWhitespaces(text), "\\s+(?:[oO0]\\s+)?\\d[\\d.,KkMm]*\\s+\\d{1,2}:\\d{2}$", "", false);
        stripped = IcuRegex.Replace(stripped, "\\s+(?:[✓✔]{1,2}\\s*)?\\d{1,2}:\\d{2}(?:\\s*[✓✔]{1,2})?$", "", false);
        return IcuRegex.Replace(stripped, "\\s+\\d{1,2}[:.'’]{1,2}\\d{2}\\s*(?:[AaPp][A-Za-z]{0,2}\\d{0,2})?\\s*[<>✓✔€dlbIJ1/|]{0,4}$", "", false);
    }

    private static bool IsDateSeparator(string text)
    {
        var trimmed = SwiftText.TrimmingWhitespaces(text);
        // Digits are trimmed from both ends first, so "3月" leaves "月", which is in the month list.
        var bareMonth = TrimmingDecimalDigits(trimmed);
        if (bareMonth.Length > 0 && AllMonthNames.Any(month => SwiftText.ComparesSameIgnoringCase(bareMonth, month)))
            return true;
        // Day names such as "Today" or "Yesterday" in the listed languages.
        if (Contains(TodayYesterdayLabels, trimmed))
            return true;
        // Numeric dates of one to four digits per part, separated by ., / or -.
        if (SwiftRegex.Matches(trimmed, "^\\d{1,4}[./\\-]\\d{1,2}[./\\-]\\d{1,4}$", false))
            return true;
        // Two to four tokens split on spaces and commas, at least one a month name and the rest
        // 1–4 digit numbers, e.g. "March 12".
        var tokens = SwiftText.SplitWhere(trimmed, character => character is " " or ",");
        if (tokens.Count is >= 2 and <= 4 && tokens.Any(IsMonthName) &&
            tokens.All(token => IsMonthName(token) || SwiftRegex.Matches(token, "^\\d{1,4}$", false)))
            return true;
        return false;
    }

    private static bool IsSystemMessage(string text)
    {
        // Any listed phrase found anywhere in the line, case-insensitively.
        foreach (var pattern in SystemMessagePatterns)
        {
            if (SwiftText.LocalizedCaseInsensitiveContains(text, pattern))
                return true;
        }
        var trimmed = SwiftText.TrimmingWhitespaces(text);
        // Also "changed the/group/channel …" and a short prefix of up to 40 characters followed by
        // " pinned " or " unpinned ".
        if (SwiftRegex.Matches(trimmed, "changed (the |group |channel )", false))
            return true;
        return SwiftRegex.Matches(trimmed, "^.{1,40} (pinned|unpinned) ", false);
    }

    /// A pinned banner itself: the label alone or with a short tail, never a
    /// message that mentions the label.
    private static bool IsPinnedBannerLabel(string text)
    {
        // A label counts when the trimmed text contains it and is at most 6 characters longer than
        // it.
        var trimmed = SwiftText.TrimmingWhitespaces(text);
        return PinnedBannerLabels.Any(label =>
            SwiftText.LocalizedCaseInsensitiveContains(trimmed, label) && !(SwiftText.Count(trimmed) > SwiftText.Count(label) + 6));
    }

    /// <summary>
    /// Short texts of at most 34 characters that give an anchored, case-insensitive match for a
    /// status label.
    /// </summary>
    private static bool IsStatusNoise(string text) =>
        SwiftText.Count(text) <= 34 && StatusNoiseLabels.Any(label => SwiftText.AnchoredInsensitiveMatchEnd(text, label, false).HasValue);

    private static bool IsNoise(string text)
    {
        var trimmed = SwiftText.TrimmingWhitespaces(text);
        // Counts with status words, "N online", status labels, and one or two characters with no
        // letter.
        if (SwiftRegex.Matches(trimmed, "^\\d[\\d.,KkMm]*\\s+(?:" + GroupStatusWordPattern + ")", false))
            return true;
        if (SwiftRegex.Matches(trimmed, "^\\d+\\s+online", false))
            return true;
        if (IsStatusNoise(trimmed))
            return true;
        if (SwiftText.Count(trimmed) <= 2 && !HasLetter(trimmed))
            return true;
        // Dot runs, an embedded-post heading, and cut-off "…ed message" or "members" fragments.
        if (trimmed is "•••" or "..." or "••.")
            return true;
        if (SwiftText.HasPrefix(trimmed, "X (formerly Twitter)"))
            return true;
        if (SwiftRegex.Matches(trimmed, "^(ed|led|nned) message", false))
            return true;
        return trimmed is "embers" or "mbers" or "members";
    }

    /// <summary>
    /// Raw text from other readers is formatted by FormatText.
    /// </summary>
    public string FormatContext(string raw) => FormatText(raw);

    internal static string FormatText(string raw)
    {
        // Text already in context form is returned as it is.
        if (SwiftText.HasPrefix(raw, "SENDER|MESSAGE\n"))
            return raw;
        // Text with no timestamp line is not treated as a chat transcript.
        if (!SwiftText.ComponentsSeparatedByNewlines(raw).Any(line => IsTimestamp(SwiftText.TrimmingWhitespacesAndNewlines(line))))
            return raw;
        // ParseText yields nothing for text made only of separators; the raw text is returned
        // then.
        var messages = ParseText(raw);
        if (messages.Count == 0)
            return raw;
        var rows = new List<string> { Header };
        foreach (var message in messages)
        {
            // Each message's lines are trimmed, joined with spaces and space runs collapsed into
            // one row.
            var content = SwiftText.CollapsingSpaceRuns(string.Join(" ", SwiftText.ComponentsSeparatedByNewlines(message.Content).Select(line => SwiftText.TrimmingWhitespaces(line))));
            rows.Add(ContextGrammar.Line(message.Sender, content));
        }
        return string.Join("\n", rows);
    }

    internal static List<ParsedMessage> ParseText(string raw)
    {
        var messages = new List<ParsedMessage>();
        string? pendingSender = null;
        var pendingContent = new List<string>();
        void Flush()
        {
            if (pendingContent.Count == 0)
            {
                // A lone sender line with no content becomes a message of its own from "Other".
                if (pendingSender is { Length: > 0 } lone)
                    messages.Add(new ParsedMessage("Other", lone));
                pendingSender = null;
                return;
            }
            var content = SwiftText.TrimmingWhitespacesAndNewlines(string.Join(" ", pendingContent));
            if (content.Length == 0)
            {
                pendingSender = null;
                pendingContent = new List<string>();
                return;
            }
            // Messages without a sender line are attributed to "Other".
            messages.Add(new ParsedMessage(pendingSender ?? "Other", content));
            pendingSender = null;
            pendingContent = new List<string>();
        }
        foreach (var rawLine in SwiftText.ComponentsSeparatedByNewlines(raw))
        {
            var line = SwiftText.TrimmingWhitespacesAndNewlines(rawLine);
            if (line.Length == 0)
                continue;
            // Timestamps, service lines, date separators and noise end the current message.
            if (IsTimestamp(line) || IsSystemMessage(line) || IsDateSeparator(line) || IsNoise(line))
            {
                Flush();
                continue;
            }
            // A short line without "...", "://" or more than one of , . ! ? counts as a sender,
            // but only before any content.
            var looksLikeSender = SwiftText.Count(line) < 30 &&
                                  !SwiftText.ContainsCharacters(line, "...") &&
                                  !SwiftText.ContainsCharacters(line, "://") &&
                                  SwiftText.Characters(line).Count(character => character is "," or "." or "!" or "?") <= 1 &&
                                  pendingContent.Count == 0;
            // A second sender-like line while a sender is pending becomes content.
            if (looksLikeSender && pendingSender == null)
                pendingSender = line;
            else
                pendingContent.Add(line);
        }
        Flush();
        return messages;
    }

    /// <summary>
    /// Any Unicode decimal digit counts, not only ASCII.
    /// </summary>
    private static bool IsDecimalDigit(int scalar) =>
        CharUnicodeInfo.GetUnicodeCategory(scalar) == UnicodeCategory.DecimalDigitNumber;

    /// <summary>
    /// Scalars outside the BMP are never spaces or tabs.
    /// </summary>
    private static bool IsSpaceOrTab(int scalar) => scalar <= 0xFFFF && SwiftText.IsSpaceOrTab((char)scalar);

    private static bool HasDecimalDigit(string text)
    {
        var index = 0;
        while (index < text.Length)
        {
            // Walks by code point, stopping at the first decimal digit.
            var (scalar, length) = IcuRegexSemantics.CodePointAt(text, index);
            if (IsDecimalDigit(scalar))
                return true;
            index += length;
        }
        return false;
    }

    private static bool HasLetter(string text)
    {
        var index = 0;
        while (index < text.Length)
        {
            var (scalar, length) = IcuRegexSemantics.CodePointAt(text, index);
            var category = CharUnicodeInfo.GetUnicodeCategory(scalar);
            // Categories up to EnclosingMark are the five letter categories and the three mark
            // categories, so combining marks count as letters.
            if (category <= UnicodeCategory.EnclosingMark)
                return true;
            index += length;
        }
        return false;
    }

    private static bool HasScalarIn(string text, string set)
    {
        // Compares UTF-16 units, which is enough for the ASCII sets passed in.
        foreach (var c in text)
        {
            if (set.Contains(c))
                return true;
        }
        return false;
    }

    private static string TrimmingDecimalDigits(string text)
    {
        var start = 0;
        var end = text.Length;
        // Decimal digits are removed from the start, then from the end, walking by code point; a
        // text of digits only becomes empty.
        while (start < end)
        {
            var (scalar, length) = IcuRegexSemantics.CodePointAt(text, start);
            if (!IsDecimalDigit(scalar))
                break;
            start += length;
        }
        while (end > start)
        {
            var (scalar, length) = IcuRegexSemantics.CodePointBefore(text, end);
            if (!IsDecimalDigit(scalar))
                break;
            end -= length;
        }
        return text.Substring(start, end - start);
    }

    private static string DecimalDigitScalars(string text)
    {
        var digits = new StringBuilder();
        var index = 0;
        while (index < text.Length)
        {
            var (scalar, length) = IcuRegexSemantics.CodePointAt(text, index);
            // Keeps every decimal digit, in any script, and drops all else.
            if (IsDecimalDigit(scalar))
                digits.Append(text, index, length);
            index += length;
        }
        return digits.ToString();
    }

    private static long? ParseInt(string digits)
    {
        // Only ASCII digits parse; other-script digits, an empty string or overflow of long give
        // null.
        if (digits.Length <= 0 || !digits.All(char.IsAsciiDigit) ||
            !long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            return null;
        return value;
    }

    /// <summary>
    /// Regex alternatives for words that follow a member, subscriber or message count, joined into
    /// GroupStatusWordPattern; the first one allows up to four letters between "m" and "bers".
    /// </summary>
    private static readonly string[] GroupStatusWords = { "m[a-z]{0,4}bers?", "subscribers?", "messages?", "nachricht(?:en)?", "mensajes?", "messaggi[o]?", "mensage(?:m|ns)", "сообщени[еяй]", "повідомлен(?:ня|ь)", "bericht(?:en)?", "wiadomoś(?:ć|ci)", "(?:de )?mesaj(?:e)?", "رسال[ةه]", "رسائل", "pesan", "zpráv[ay]?", "správ[ay]?", "üzenet", "meddelanden?", "viestiä?", "הודעות", "tin nhắn", "missatges?", "poruk[ae]", "meldinger?", "Mitglied(?:er)?", "Abonnenten?", "miembros?", "suscriptores?", "membres?", "abonn[ée]s?", "membri", "membro", "iscritti", "iscritto", "membros?", "inscritos?", "lid", "leden", "abonnees?", "participantes?", "участник\\w*", "подписчик\\w*", "учасник\\w*", "підписник\\w*", "członk\\w*", "subskrybent\\w*", "üye(?:ler)?", "abone(?:ler)?", "成员", "订阅者", "メンバー", "登録者", "멤버", "구독자", "参加人数", "登録人数", "참가자", "عضو", "مشترك", "medlem(?:mar|mer)?", "prenumeranter?", "abonnent(?:er)?", "jäsen\\w*", "tilaaja\\w*", "člen\\w*", "odběratel\\w*", "odberateľ\\w*", "član\\w*", "pretplatnik\\w*", "tag", "feliratkozó\\w*", "thành viên", "người đăng ký", "anggota", "pelanggan", "חברים", "מנויים", "membres?", "subscriptor\\w*", "abonaț\\w*" };

    /// <summary>
    /// Escaped before joining, since they go into a regex.
    /// </summary>
    private static readonly string[] EditedLabels = { "edited", "editado", "editada", "modifié", "modificato", "bearbeitet", "bewerkt", "изменено", "змінено", "معدلة", "edytowano", "redigerad", "redigert", "muokattu", "upraveno", "upravené", "editat", "szerkesztve", "đã sửa", "נערך", "uređivano", "已编辑", "已編輯", "編集済", "수정됨" };

    /// <summary>
    /// Compared against lowercased text, in StrippingSenderBadge and when skipping badge-only OCR
    /// lines.
    /// </summary>
    private static readonly string[] SenderBadgeLabels = { "admin", "owner", "administrador", "propietario", "administrateur", "propriétaire", "administrator", "besitzer", "amministratore", "proprietario", "администратор", "админ", "владелец", "yönetici", "sahip", "管理员", "群主", "管理者", "所有者", "관리자", "소유자" };

    /// <summary>
    /// Matched as prefixes of a row's message by ReplyLabelPrefix.
    /// </summary>
    private static readonly string[] ReplyToLabels = { "Reply to ", "Responder a ", "Répondre à ", "Antwort auf ", "Resposta a ", "Rispondi a ", "Antwoord op ", "В ответ ", "الرد على ", "Odpowiedz ", "Svara till ", "Svar på ", "Vastaa käyttäjälle ", "Odpovědět ", "Răspunde lui ", "Válasz neki: ", "Відповісти ", "Trả lời ", "השב ל", "Poruka od ", "Odpovedať používateľovi ", "回复 ", "回覆 " };

    private static readonly string[] PinnedBannerLabels = { "Pinned message", "Angeheftete Nachricht", "Fastgjort besked", "Festet melding", "Kiinnitetty viesti", "Mensagem fixada", "Mensaje fijado", "Mesaj fixat", "Message épinglé", "Messaggio fissato", "Missatge fixat", "Prikvačena poruka", "Pripnutá správa", "Przypięta wiadomość", "Připnutá zpráva", "Rögzített üzenet", "Sabitlenen mesaj", "Tin nhắn đã ghim", "Uppfäst meddelande", "Vastgezet bericht", "Закреплённое сообщение", "Прикріплене повідомлення", "הודעה נעוצה", "رسالة مثبتة", "पिन किया हुआ संदेश", "固定したメッセージ", "置顶消息", "置頂訊息", "고정된 메시지" };

    /// <summary>
    /// Matched by IsStatusNoise against texts of at most 34 characters.
    /// </summary>
    private static readonly string[] StatusNoiseLabels = { "online", "last seen", "typing", "en ligne", "en línea", "en línia", "in linea", "na mreži", "på nett", "trực tuyến", "çevrimiçi", "в сети", "у мережі", "מחובר/ת", "متصل", "ऑनलाइन", "オンライン", "在线", "온라인", "aktivní", "gezien", "legutóbb aktív", "naposledy videný", "nähty", "ostatnio widziano", "paikalla", "senast här", "sist sett", "son görülme", "terakhir dilihat", "ultimo accesso", "vist", "visto por último em", "văzut(ă)", "zadnji posjet", "zuletzt gesehen", "última vez", "активність", "был(а)", "פעילות אחרונה", "آخر ظهور", "最終接続", "最近上线", "마지막 접속:", "aan het typen", "digitando", "escribiendo", "està escrivint", "kirjoittaa", "mengetik", "pisze", "piše", "píše", "skriver", "sta scrivendo", "tastează", "tippt", "yazıyor", "écrit", "éppen ír", "đang nhập", "печатает", "пише", "מקליד/ה", "يكتب", "लिख रहे हैं", "入力中", "正在输入", "입력 중" };

    /// Phrases Telegram shows as service lines, matched case-insensitively
    /// anywhere in the line.
    private static readonly string[] SystemMessagePatterns = { "joined Telegram", "joined the group", "left the group", "removed from the group", "added to the group", "changed the group", "pinned message", "unpinned message", "created the group", "Channel created", "via invite link", "Unread messages", "changed the group name", "changed the group photo", "deleted the group photo", "joined the group via", "You joined this group", "ist Telegram beigetreten", "ist der Gruppe beigetreten", "hat die Gruppe verlassen", "zur Gruppe hinzugefügt", "aus der Gruppe entfernt", "hat den Gruppennamen geändert", "hat das Gruppenfoto geändert", "Ungelesene Nachrichten", "Nachricht angepinnt", "se unió a Telegram", "se unió al grupo", "abandonó el grupo", "añadido al grupo", "eliminado del grupo", "Mensajes no leídos", "mensaje fijado", "a rejoint Telegram", "a rejoint le groupe", "a quitté le groupe", "ajouté au groupe", "supprimé du groupe", "Messages non lus", "message épinglé", "si è unito a Telegram", "si è unito al gruppo", "ha lasciato il gruppo", "aggiunto al gruppo", "rimosso dal gruppo", "Messaggi non letti", "messaggio fissato", "entrou no Telegram", "entrou no grupo", "saiu do grupo", "adicionado ao grupo", "removido do grupo", "Mensagens não lidas", "mensagem fixada", "присоединился к Telegram", "вступил в группу", "покинул группу", "добавлен в группу", "удалён из группы", "Непрочитанные сообщения", "закреплённое сообщение", "is lid geworden van Telegram", "is lid geworden van de groep", "heeft de groep verlaten", "toegevoegd aan de groep", "verwijderd uit de groep", "Ongelezen berichten", "vastgezet bericht", "Telegram'a katıldı", "gruba katıldı", "gruptan ayrıldı", "gruba eklendi", "gruptan çıkarıldı", "Okunmamış mesajlar", "sabitlenmiş mesaj", "dołączył do Telegram", "dołączył do grupy", "opuścił grupę", "dodany do grupy", "usunięty z grupy", "Nieprzeczytane wiadomości", "przypięta wiadomość", "s-a alăturat la Telegram", "s-a alăturat grupului", "a părăsit grupul", "adăugat în grup", "eliminat din grup", "Mesaje necitite", "mesaj fixat", "приєднався до Telegram", "приєднався до групи", "покинув групу", "додано до групи", "видалено з групи", "Непрочитані повідомлення", "закріплене повідомлення", "텔레그램에 가입했습니다", "그룹에 참여했습니다", "그룹을 나갔습니다", "읽지 않은 메시지", "Telegramに参加しました", "グループに参加しました", "グループを退出しました", "未読メッセージ", "加入了 Telegram", "加入了群组", "退出了群组", "未读消息", "加入了 Telegram", "加入了群組", "退出了群組", "未讀訊息", "انضم إلى تيليجرام", "انضم إلى المجموعة", "غادر المجموعة", "رسائل غير مقروءة", "टेलीग्राम से जुड़ गए", "ग्रुप में शामिल हुए", "ग्रुप छोड़ दिया", "अपठित संदेश", "đã tham gia Telegram", "đã tham gia nhóm", "đã rời nhóm", "Tin nhắn chưa đọc", "bergabung dengan Telegram", "bergabung dengan grup", "meninggalkan grup", "Pesan belum dibaca", "เข้าร่วม Telegram", "เข้าร่วมกลุ่ม", "ออกจากกลุ่ม", "ข้อความที่ยังไม่ได้อ่าน", "gick med i gruppen", "lämnade gruppen", "Uppfäst meddelande", "Kanal skapad", "ble med i gruppen", "forlot gruppen", "Festet melding", "Kanal opprettet", "liittyi ryhmään", "poistui ryhmästä", "Kiinnitetty viesti", "Kanava luotiin", "se připojil do skupiny", "opustil skupinu", "Připnutá zpráva", "Kanál vytvořen", "sa pripojil ku skupine", "Pripnutá správa", "Kanál bol vytvorený", "csatlakozott a csoporthoz", "elhagyta a csoportot", "Rögzített üzenet", "Csatorna létrehozva", "se pridružuje grupi", "napušta grupu", "Prikvačena poruka", "Napravljen je kanal", "s'ha unit al grup", "ha abandonat el grup", "Missatge fixat", "S'ha creat el canal", "הצטרף/ה לקבוצה", "עזב/ה את הקבוצה", "הודעה נעוצה", "הערוץ נוצר" };

    /// Day separators that name the day instead of a date.
    private static readonly string[] TodayYesterdayLabels = { "Today", "Yesterday", "Heute", "Gestern", "Hoy", "Ayer", "Aujourd'hui", "Hier", "Oggi", "Ieri", "Hoje", "Ontem", "Vandaag", "Gisteren", "Сегодня", "Вчера", "Сьогодні", "Вчора", "Dziś", "Wczoraj", "Azi", "Ieri", "Ma", "Tegnap", "Tänään", "Eilen", "I dag", "I går", "Bugün", "Dün", "Hari ini", "Kemarin", "Hôm nay", "Hôm qua", "Σήμερα", "Χθες", "اليوم", "أمس", "امروز", "دیروز", "오늘", "어제", "今日", "昨日", "今天", "昨天", "วันนี้", "เมื่อวาน", "आज", "कल", "আজ", "গতকাল", "本日", "Dzisiaj", "Idag", "Astăzi", "Hari Ini", "Dnes", "Včera", "Danas", "Jučer", "Avui", "Ahir" };

    /// Month names as day separators show them.
    private static readonly string[] AllMonthNames = { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December", "Januar", "Februar", "März", "Mai", "Juni", "Juli", "Oktober", "Dezember", "enero", "febrero", "marzo", "abril", "mayo", "junio", "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre", "janvier", "février", "mars", "avril", "mai", "juin", "juillet", "août", "septembre", "octobre", "novembre", "décembre", "gennaio", "febbraio", "marzo", "aprile", "maggio", "giugno", "luglio", "agosto", "settembre", "ottobre", "novembre", "dicembre", "janeiro", "fevereiro", "março", "abril", "maio", "junho", "julho", "agosto", "setembro", "outubro", "novembro", "dezembro", "januari", "februari", "maart", "mei", "juni", "juli", "augustus", "oktober", "ianuarie", "februarie", "martie", "aprilie", "iunie", "iulie", "septembrie", "noiembrie", "января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря", "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık", "stycznia", "lutego", "marca", "kwietnia", "maja", "czerwca", "lipca", "sierpnia", "września", "października", "listopada", "grudnia", "월", "月", "月", "січня", "лютого", "березня", "квітня", "травня", "червня", "липня", "серпня", "вересня", "жовтня", "листопада", "грудня", "Leden", "Únor", "Březen", "Duben", "Květen", "Červen", "Červenec", "Srpen", "Září", "Říjen", "Listopad", "Prosinec", "január", "február", "marec", "apríl", "máj", "jún", "júl", "august", "september", "október", "november", "december", "siječnja", "veljače", "ožujka", "travnja", "svibnja", "lipnja", "srpnja", "kolovoza", "rujna", "studenoga", "prosinca", "tammikuu", "helmikuu", "maaliskuu", "huhtikuu", "toukokuu", "kesäkuu", "heinäkuu", "elokuu", "syyskuu", "lokakuu", "marraskuu", "joulukuu", "Januari", "Februari", "Mars", "Maj", "Augusti", "januar", "februar", "april", "desember", "يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو", "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر", "ינואר", "פברואר", "מרץ", "אפריל", "מאי", "יוני", "יולי", "אוגוסט", "ספטמבר", "אוקטובר", "נובמבר", "דצמבר", "Tháng 1", "Tháng 2", "Tháng 3", "Tháng 4", "Tháng 5", "Tháng 6", "Tháng 7", "Tháng 8", "Tháng 9", "Tháng 10", "Tháng 11", "Tháng 12", "Maret", "Mei", "Agustus", "Desember", "de gener", "de febrer", "de març", "d'abril", "de maig", "de juny", "de juliol", "d'agost", "de setembre", "d'octubre", "de novembre", "de desembre", "जनवरी", "फ़रवरी", "मार्च" };

    /// Delivery states the accessibility tree reports as words ahead of an
    /// outgoing message.
    private static readonly string[] OutboundStatusLines = { "Seen", "Not seen", "Played", "Not played", "Sending", "Sent", "Failed" };

    /// <summary>
    /// A row with any of these cells loses its first line in ParseQtAXRow when more lines follow.
    /// </summary>
    private static readonly string[] ForwardCells = { "Forwarded", "Forward date", "Forward author" };

    // Cells of media bubbles: a photo, a file, a poll and the like.
    private static readonly string[] MediaClusterCells = { "Media type", "Artist", "Title", "Filename", "Duration", "Dimensions", "File size", "Sticker emoji", "Game title", "Game description", "Invoice title", "Invoice amount", "Location", "Contact name", "Contact phone", "Poll question", "Poll status", "Website", "Link title", "Link description", "Dice", "Giveaway", "Gift", "Todo title", "Todo items", "Fact check" };

    /// <summary>
    /// A single ellipsis character, replaced by a space in LiftReplyBanner.
    /// </summary>
    private static readonly string Ellipsis = '…'.ToString();

    /// <summary>
    /// Every regex that mentions a status word builds on this alternation.
    /// </summary>
    private static readonly string GroupStatusWordPattern = string.Join("|", TelegramContextProvider.GroupStatusWords);

    private static readonly string EditedLabelAlternatives = string.Join("|", TelegramContextProvider.EditedLabels.Select(SwiftRegex.EscapedPattern));

    /// <summary>
    /// One context row: the sender label ("[USER]", a name, the chat name or "Other") and the
    /// message text.
    /// </summary>
    internal sealed record ParsedMessage(string Sender, string Content);

    /// <summary>
    /// XNorm and WNorm are fractions of the capture width; YPixel is the line's top in image
    /// pixels.
    /// </summary>
    internal readonly record struct OcrLine(string Text, double XNorm, double WNorm, double YPixel);

    /// <summary>
    /// Text and cell labels of one accessibility row, with its frame used for the visibility
    /// filter.
    /// </summary>
    internal sealed record QtRow(
        string Text,
        IReadOnlyList<string> Cells,
        ElementFrame? Frame);

    /// A dialogs list nested inside another dialogs widget or a top bar: a
    /// forum's docked topic list.
    internal static bool IsForumListIdentifier(string id)
    {
        // Only what follows the first "Dialogs::Widget" is examined.
        var at = id.IndexOf("Dialogs::Widget", StringComparison.Ordinal);
        if (at < 0)
            return false;
        var rest = id.Substring(at + "Dialogs::Widget".Length);
        // A second Dialogs widget or a top bar after it marks the nested list.
        return rest.Contains("Dialogs::Widget", StringComparison.Ordinal) || rest.Contains("HistoryView::TopBarWidget", StringComparison.Ordinal);
    }

    internal static AccessibilityElement? FindMessagesList(AccessibilityElement element, int depth)
    {
        // Depth-first; the first AXList with a history identifier wins.
        if (element.Role == "AXList" && element.Identifier is { } listId && TelegramContextProvider.IsHistoryListIdentifier(listId))
            return element;
        // Elements at depth 12 are still checked, but their children are not.
        if (depth >= 12)
            return null;
        foreach (var child in element.Children)
            if (TelegramContextProvider.FindMessagesList(child, depth + 1) is { } found)
                return found;
        return null;
    }

    /// An opening match outranks one found further in; then the longer line wins.
    internal static int CompareLengths((bool, int) a, (bool, int) b) => a.Item1 != b.Item1 ? a.Item1 ? 1 : -1 : a.Item2.CompareTo(b.Item2);

    /// A token that is a month name in any listed language.
    internal static bool IsMonthName(string token) => TelegramContextProvider.AllMonthNames.Any(month => SwiftText.ComparesSameIgnoringCase(token, month));

    /// <summary>
    /// Bubble alignment in BuildMessages; Right becomes "[USER]" when the bubble is flushed.
    /// </summary>
    private enum Align
    {
        Left,
        Right,
    }
}
