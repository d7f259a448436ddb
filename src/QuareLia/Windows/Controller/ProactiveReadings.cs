using System;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Controller
{
    // Everything a proactive-suggestion poll observes about the desktop, as
    // one immutable record value.
    public readonly record struct ProactiveReadings
    {
        /// <summary>
        /// An explicit parameterless constructor is what lets the property initializers below run
        /// under `new ProactiveReadings()`. `default(ProactiveReadings)` skips it, leaving strings
        /// null and both timings at zero instead of MaxValue.
        /// </summary>
        public ProactiveReadings()
        {
        }

        // Whether a proactive suggestion could reach this window at all.
        public bool ReachableAnywhere { get; init; }

        // Whether this window is application-enabled.
        public bool ApplicationEnabled { get; init; }

        // Whether a completion request is in flight.
        public bool CompletionInFlight { get; init; }

        // How long since the last scroll / user keystroke.
        public TimeSpan SinceScroll { get; init; } = TimeSpan.MaxValue;
        /// <summary>
        /// MaxValue means no keystroke has been seen, so "time since" reads as longest possible.
        /// Adding any positive span to it overflows, so compare against it, never add to it.
        /// </summary>
        public TimeSpan SinceKeystroke { get; init; } = TimeSpan.MaxValue;
        /// <summary>
        /// Unlike the two spans above, this starts at zero when not set.
        /// </summary>
        public TimeSpan TypingQuiet { get; init; }

        // Whether the focused control is an edit field with text in it.
        public bool HasTextField { get; init; }
        /// <summary>
        /// Set independently of HasTextField; nothing in this record ties the two together.
        /// </summary>
        public bool Suggestible { get; init; }
        public bool IsDocumentApplication { get; init; }

        // The draft field.
        public string FieldKey { get; init; } = "";

        // Where the field sits on screen.
        internal MemoryFieldPlace? FieldPlace { get; init; }

        // The draft's text.
        public string Value { get; init; } = "";

        // Whether the draft field's text is a placeholder.
        public bool ValueIsPlaceholder { get; init; }

        // Whether a value is this kind's auto-mention draft.
        public Func<string, bool> DraftIsAutoMention { get; init; }

        // Whether composing here means composing a formatted document body.
        public bool FormatsDocumentBody { get; init; }

        // Whether a draft field sits above the visible history here: a value
        // decides it, null leaves it undecided.
        public Func<string, bool?> HasDraftAboveHistory { get; init; }

        // The draft text as the memory side reads it.
        public Func<string, string> MemoryDraftText { get; init; }

        // Whether a suggestion over this draft must pass the confirmed-empty
        // gate.
        public bool RequiresConfirmedEmptyDraft { get; init; }

        // The value to confirm later.
        public string ConfirmationValue { get; init; } = "";

        // Whether a value suppresses the proactive suggestion.
        public Func<string, bool> SuppressesProactive { get; init; }

        // Whether the draft is a reply to a specific message.
        public bool ComposingReply { get; init; }

        // Whether the latest message must be visible, and whether the view is
        // scrolled away from it.
        public bool RequireLatestMessageVisible { get; init; }
        /// <summary>
        /// Meaningful only alongside RequireLatestMessageVisible. On its own it gates nothing.
        /// </summary>
        public bool ScrolledAwayFromLatest { get; init; }

        // The completion ghost is drawn.
        public bool GhostVisible { get; init; }

        // Kind + surface key of the window for the memory governor.
        public string WindowContext { get; init; } = "";

        // The window's title.
        public string WindowTitle { get; init; }

        // The browser host is a website with no native client.
        internal bool GenericWebsite { get; init; }

        // The surface key of the window.
        internal string SurfaceKey { get; init; } = "";

        // The browser host.
        internal string BrowserHost { get; init; }

        // The focused process's identity.
        internal string ApplicationId { get; init; }
        /// <summary>
        /// ApplicationId has no initializer and can be null, while ApplicationName starts empty.
        /// </summary>
        internal string ApplicationName { get; init; } = "";
        internal bool IsBrowser { get; init; }

        // The browser page URL.
        internal string PageUrl { get; init; } = "";
        /// <summary>
        /// Separate from HasContextProvider below. Both exist side by side, and this record doesn't
        /// relate them.
        /// </summary>
        internal bool HasProvider { get; init; }

        // The memory reads. Lazy closures: they run when called.
        internal string MemorySurfaceKey { get; init; } = "";
        /// <summary>
        /// Each memory closure is left null unless the poll sets it. Check for null before
        /// invoking.
        /// </summary>
        internal Func<bool> MemoryAllowed { get; init; }
        internal Func<(string Kind, string Participant,
            ChatKind? ParticipantKind)> MemoryEvidence { get; init; }
        /// <summary>
        /// The delegates may capture live window state, so calling one later can reflect the
        /// desktop at call time rather than at Now.
        /// </summary>
        internal Func<(string Participant, bool Direct)> MemoryPersonEvidence { get; init; }
        internal Func<string> MemoryThreadHeading { get; init; }

        // Whether windows of this kind have a context provider.
        public bool HasContextProvider { get; init; }

        // Context required before a proactive suggestion (0 = no minimum).
        public int MinimumContextCharacters { get; init; }

        // Whether the surface requires settled draft text before suggesting.
        public bool RequiresSettleConfirmation { get; init; }

        // When the poll captured the desktop.
        public TimeSpan Now { get; init; }

        // When the last keystroke reached the draft.
        public TimeSpan? LastKeystrokeAt { get; init; }

        // The last send gesture detected for this window — (kind, when).
        internal (SendGesture Kind, TimeSpan When)? LastGesture { get; init; }

        // Whether the focused draft is a native mail compose window.
        internal bool NativeMailCompose { get; init; }

        // The mail send keystroke is the last keystroke seen.
        internal bool MailSendShortcutLast { get; init; }

        // When the read started.
        public TimeSpan? ReadStartedAt { get; init; }

        // When a send gesture was held back.
        internal TimeSpan? GestureHeldBackAt { get; init; }
    }
}
