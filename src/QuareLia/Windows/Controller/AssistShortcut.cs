/*
 * Models keyboard shortcuts for assist actions and decides which actions a key event triggers.
 * AssistShortcut holds a virtual key, a modifier set, a press count and a label; it matches
 * incoming keys and builds display text. AssistShortcutActions gives each enum action a wire name,
 * a title, a rephrase mode, a default binding and the set of contexts it is active in.
 * AssistShortcutConfiguration places immutable per-action overrides over those defaults, resolves
 * key events to actions through its indexer and Matches, and validates a new binding against
 * support rules and against clashes with actions that share a context.
 */
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

/// <summary>Keyboard shortcut bound to an assist action.</summary>
internal sealed record AssistShortcut(
    int? VirtualKey,
    KeyModifiers Modifiers,
    int Presses,
    string KeyLabel)
{
    /// <summary>
    /// Modifiers outside this mask are stripped both when a shortcut is built in Of and when an
    /// event is compared in Matches, so other flags on an event never block a match.
    /// </summary>
    internal const QuareLia.Windows.Monitoring.KeyModifiers MatchMask =
        QuareLia.Windows.Monitoring.KeyModifiers.Shift
        | QuareLia.Windows.Monitoring.KeyModifiers.Control
        | QuareLia.Windows.Monitoring.KeyModifiers.Alt
        | QuareLia.Windows.Monitoring.KeyModifiers.Windows;
    internal const QuareLia.Windows.Monitoring.KeyModifiers ModifierMask =
        QuareLia.Windows.Monitoring.KeyModifiers.Shift
        | QuareLia.Windows.Monitoring.KeyModifiers.Control
        | QuareLia.Windows.Monitoring.KeyModifiers.Alt;

    /// <summary>
    /// Built from Tab and then unbound, so it keeps the label "Tab" but is not Enabled: KeyDisplay
    /// shows "Not set" and Matches is always false.
    /// </summary>
    internal static AssistShortcut Disabled { get; } = Of(0x09) with { VirtualKey = null };

    /// <summary>
    /// The label falls back from the explicit label to NameOf and then to the number; for example,
    /// Of(0x41) gets the label "Key 65".
    /// </summary>
    internal static AssistShortcut Of(
        int key,
        KeyModifiers modifiers = KeyModifiers.None,
        int presses = 1,
        string label = null) =>
        new(key, modifiers & MatchMask, presses, label ?? NameOf(key) ?? $"Key {key}");

    internal const int Tab = 0x09;
    internal const int Escape = 0x1B;
    internal bool Enabled => VirtualKey.HasValue;

    /// <summary>
    /// Modifiers must be equal after masking, so Ctrl+Tab does not match a plain Tab binding.
    /// Presses are not compared, so Tab and Tab ×2 bindings both match a single Tab event.
    /// </summary>
    internal bool Matches(int key, KeyModifiers modifiers) =>
        VirtualKey is { } bound && bound == key && Modifiers == (modifiers & MatchMask);

    /// <summary>
    /// Both sides must be enabled, so two unset bindings never count as a clash. Presses are
    /// compared, so Tab and Tab ×2 are different gestures.
    /// </summary>
    internal bool SameGesture(AssistShortcut other) =>
        Enabled && other.Enabled && VirtualKey == other.VirtualKey && Modifiers == other.Modifiers && Presses == other.Presses;

    internal bool IsPlainTab => VirtualKey == Tab && Modifiers == KeyModifiers.None;

    /// <summary>
    /// Codes 16 to 18 are the ones NameOf calls Shift, Ctrl and Alt, pressed with no other
    /// modifier.
    /// </summary>
    internal bool IsModifierTap =>
        VirtualKey is 16 or 17 or 18 && Modifiers == KeyModifiers.None;

    /// <summary>
    /// For example, Control|Shift with label "1" shows as "Ctrl+Shift+1".
    /// </summary>
    internal string KeyDisplay => Enabled
        ? string.Concat(ModifierNames) + KeyLabel
        : "Not set";

    internal string Display => KeyDisplay + (Enabled && Presses == 2 ? " ×2" : "");

    /// <summary>
    /// A plain Tab shows the short lowercase "tab", and an unset binding shows a dash.
    /// </summary>
    internal string BadgeLabel => Enabled
        ? VirtualKey == Tab && Modifiers == KeyModifiers.None ? "tab" : KeyDisplay
        : "—";

    internal IEnumerable<string> ModifierKeycaps
    {
        get
        {
            // Keycaps always come out in the order Win, Ctrl, Alt, Shift, whatever order the flags
            // were set in.
            if (Modifiers.HasFlag(KeyModifiers.Windows)) yield return "Win";
            if (Modifiers.HasFlag(KeyModifiers.Control)) yield return "Ctrl";
            if (Modifiers.HasFlag(KeyModifiers.Alt)) yield return "Alt";
            if (Modifiers.HasFlag(KeyModifiers.Shift)) yield return "Shift";
        }
    }

    private IEnumerable<string> ModifierNames => ModifierKeycaps.Select(name => name + "+");

    /// <summary>
    /// A known key name wins over the typed character, and the typed text is upper-cased: key 0x41
    /// typed as "a" gets "A", and with nothing typed it gets "Key 65".
    /// </summary>
    internal static AssistShortcut Recorded(int key, KeyModifiers modifiers, int presses, string typed)
    {
        var label = NameOf(key) ?? (string.IsNullOrEmpty(typed) ? null : typed.ToUpperInvariant())
            ?? $"Key {key}";
        return Of(key, modifiers, presses, label);
    }

    /// <summary>
    /// Returns null for unnamed keys so callers can fall back. The function-key range maps by key -
    /// 0x6F, so 0x70 gives "F1" and 0x87 gives "F24".
    /// </summary>
    internal static string NameOf(int key) => key switch
    {
        0x10 => "Shift",
        0x11 => "Ctrl",
        0x12 => "Alt",
        0x0D => "Enter",
        0x09 => "Tab",
        0x20 => "Space",
        0x08 => "Backspace",
        0x1B => "Esc",
        0x2E => "Delete",
        0x2D => "Insert",
        0x25 => "←",
        0x27 => "→",
        0x28 => "↓",
        0x26 => "↑",
        0x24 => "Home",
        0x23 => "End",
        0x21 => "Page Up",
        0x22 => "Page Down",
        >= 0x70 and <= 0x87 => "F" + (key - 0x6F).ToString(),
        _ => null
    };

    /// <summary>
    /// Shift alone still counts as editing, so the Shift+1 default counts. A binding is treated as
    /// non-editing when it is a modifier tap, carries Ctrl or Alt, is Tab, Escape or one of the
    /// listed codes, or is a function key.
    /// </summary>
    internal bool EditsText => Enabled && !IsModifierTap
        && (Modifiers & (KeyModifiers.Control | KeyModifiers.Alt)) == 0
        && VirtualKey is not (Tab or 0x13 or Escape or 0x2C or 0x5D)
        && VirtualKey is not (>= 0x70 and <= 0x87);

    internal static bool RecorderWaitsPast(int key) =>
        key is 16 or 17 or 18 or 0x14 or 0x5B or 0x5C or 0x90 or 0x91 or (>= 0xA0 and <= 0xB7);

    /// <summary>
    /// Rejects codes outside 8 to 254, the Shift/Ctrl/Alt codes, the listed codes and the range
    /// 0xA0 to 0xB7. ValidationError still accepts a bare Shift, Ctrl or Alt through IsModifierTap.
    /// </summary>
    internal static bool IsSupportedKey(int key) => key is >= 8 and <= 254
        and not (16 or 17 or 18 or 0x14 or 0x5B or 0x5C or 0x90 or 0x91 or 0xE5 or 0xE7)
        and not (>= 0xA0 and <= 0xB7);
}

internal static class AssistShortcutActions
{
    /// <summary>
    /// Must be declared before Defaults, because static initializers run in text order and Defaults
    /// reads All.
    /// </summary>
    internal static IReadOnlyList<AssistShortcutAction> All { get; } =
        Enum.GetValues<AssistShortcutAction>();

    /// <summary>
    /// DefaultShortcut indexes this array by (int)action. That only lines up while the enum values
    /// run 0, 1, 2 and so on in declaration order.
    /// </summary>
    private static readonly AssistShortcut[] Defaults = All.Select(DefaultFor).ToArray();

    /// <summary>
    /// Lower-cases only the first character, so ManualProactive becomes "manualProactive".
    /// </summary>
    internal static string WireName(this AssistShortcutAction action)
    {
        var name = action.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// The cast to nullable makes FirstOrDefault return null for an unknown name instead of the
    /// first enum value. The comparison is case-sensitive.
    /// </summary>
    internal static AssistShortcutAction? FromWireName(string name) =>
        All.Cast<AssistShortcutAction?>().FirstOrDefault(action => action.Value.WireName() == name);

    /// <summary>
    /// The fallback covers the rephrase-mode actions, for example Shorten gives "Rephrase:
    /// Shorten".
    /// </summary>
    internal static string Title(this AssistShortcutAction action) => action switch
    {
        AssistShortcutAction.ManualProactive => "Request proactive suggestion",
        AssistShortcutAction.Rephrase => "Rephrase text",
        AssistShortcutAction.AcceptCompletion => "Accept completion",
        AssistShortcutAction.AcceptCorrection => "Accept correction",
        AssistShortcutAction.AcceptRephrase => "Accept rephrase",
        AssistShortcutAction.AcceptProactive => "Accept proactive / first variant",
        AssistShortcutAction.AcceptAlternate => "Accept second variant",
        AssistShortcutAction.Dismiss => "Dismiss suggestion",
        _ => "Rephrase: " + action.Mode()
    };

    internal static RephraseMode? Mode(this AssistShortcutAction action) => action switch
    {
        AssistShortcutAction.Shorten => RephraseMode.Shorten,
        AssistShortcutAction.Improve => RephraseMode.Improve,
        AssistShortcutAction.Formal => RephraseMode.Formal,
        AssistShortcutAction.Friendly => RephraseMode.Friendly,
        AssistShortcutAction.Custom => RephraseMode.Custom,
        _ => null
    };

    /// <summary>
    /// Every mode not listed, Custom included, maps to the Custom action.
    /// </summary>
    internal static AssistShortcutAction Action(this RephraseMode mode) => mode switch
    {
        RephraseMode.Shorten => AssistShortcutAction.Shorten,
        RephraseMode.Improve => AssistShortcutAction.Improve,
        RephraseMode.Formal => AssistShortcutAction.Formal,
        RephraseMode.Friendly => AssistShortcutAction.Friendly,
        _ => AssistShortcutAction.Custom
    };

    internal static AssistShortcut DefaultShortcut(this AssistShortcutAction action) => Defaults[(int)action];

    /// <summary>
    /// Three actions share the Tab ×2 default, and the four accept actions that fall through share
    /// a plain Tab. Their context sets are pairwise disjoint, so the defaults never trigger a clash
    /// error.
    /// </summary>
    private static AssistShortcut DefaultFor(AssistShortcutAction action) => action switch
    {
        AssistShortcutAction.ManualProactive or AssistShortcutAction.Rephrase or AssistShortcutAction.AcceptAlternate
            => AssistShortcut.Of(0x09, KeyModifiers.None, 2),
        AssistShortcutAction.Dismiss => AssistShortcut.Of(0x1B),
        AssistShortcutAction.Shorten => AssistShortcut.Of(0x31, KeyModifiers.Shift, label: "1"),
        AssistShortcutAction.Improve => AssistShortcut.Of(0x32, KeyModifiers.Shift, label: "2"),
        AssistShortcutAction.Formal => AssistShortcut.Of(0x33, KeyModifiers.Shift, label: "3"),
        AssistShortcutAction.Friendly => AssistShortcut.Of(0x34, KeyModifiers.Shift, label: "4"),
        AssistShortcutAction.Custom => AssistShortcut.Of(0x35, KeyModifiers.Shift, label: "5"),
        _ => AssistShortcut.Of(0x09)
    };

    /// <summary>
    /// Returns a new set on each call. AcceptRephrase and the mode actions fall through to
    /// "rephrase" only.
    /// </summary>
    private static IReadOnlySet<string> Contexts(this AssistShortcutAction action) => action switch
    {
        AssistShortcutAction.AcceptCompletion => new HashSet<string> { "completion" },
        AssistShortcutAction.AcceptCorrection => new HashSet<string> { "correction" },
        AssistShortcutAction.AcceptProactive => new HashSet<string> { "proactive", "variants" },
        AssistShortcutAction.AcceptAlternate => new HashSet<string> { "variants" },
        AssistShortcutAction.Rephrase => new HashSet<string> { "idle", "completion", "correction", "rephrase", "proactive" },
        AssistShortcutAction.ManualProactive => new HashSet<string> { "empty" },
        AssistShortcutAction.Dismiss => new HashSet<string> { "idle", "completion", "correction", "rephrase", "proactive", "variants" },
        _ => new HashSet<string> { "rephrase" }
    };

    /// <summary>
    /// Two actions can clash only if they share a context string. For example, Dismiss overlaps
    /// every action except ManualProactive, whose only context is "empty".
    /// </summary>
    internal static bool Overlaps(this AssistShortcutAction action, AssistShortcutAction other) =>
        action.Contexts().Overlaps(other.Contexts());
}

internal sealed class AssistShortcutConfiguration : IEquatable<AssistShortcutConfiguration>
{
    internal const int CurrentVersion = 1;

    internal AssistShortcutConfiguration(
        int version,
        System.Collections.Immutable.ImmutableDictionary<AssistShortcutAction, AssistShortcut> overrides)
    {
        Version = version;
        this.overrides = overrides;
    }

    private readonly System.Collections.Immutable.ImmutableDictionary<AssistShortcutAction, AssistShortcut> overrides;
    internal int Version { get; }
    internal IReadOnlyDictionary<AssistShortcutAction, AssistShortcut> Overrides => overrides;

    internal static AssistShortcutConfiguration Default { get; } = new(
        CurrentVersion,
        System.Collections.Immutable.ImmutableDictionary<AssistShortcutAction, AssistShortcut>.Empty);

    /// <summary>
    /// An override always wins, so storing Disabled turns the action off instead of falling back to
    /// its default.
    /// </summary>
    internal AssistShortcut this[AssistShortcutAction action] =>
        overrides.TryGetValue(action, out var binding) ? binding : action.DefaultShortcut();

    /// <summary>
    /// Returns a new configuration with the same version and leaves this one unchanged.
    /// </summary>
    internal AssistShortcutConfiguration With(AssistShortcutAction action, AssistShortcut binding) =>
        new(Version, overrides.SetItem(action, binding));

    /// <summary>
    /// Several actions can match one event. With the defaults, a plain Tab matches all seven
    /// Tab-bound actions because presses are ignored, so the caller must tell them apart. Results
    /// follow All order.
    /// </summary>
    internal IReadOnlyList<AssistShortcutAction> Actions(int key, KeyModifiers modifiers) =>
        AssistShortcutActions.All.Where(action => this[action].Matches(key, modifiers)).ToArray();

    /// <summary>
    /// Keeps only AcceptRephrase, Dismiss and the mode actions. Inside a field it also drops
    /// bindings that would type text; for example, the default Shift+1 for Shorten is dropped.
    /// </summary>
    internal AssistShortcutAction[] PopupActions(int key, KeyModifiers modifiers, bool inField) =>
        Actions(key, modifiers)
            .Where(action => action is AssistShortcutAction.AcceptRephrase or AssistShortcutAction.Dismiss
                || action.Mode() != null)
            .Where(action => !inField || !this[action].EditsText)
            .ToArray();

    /// <summary>
    /// Returns null for a valid or unset binding, otherwise the first message that applies, checked
    /// in order: support, then Alt+Tab, then clashes.
    /// </summary>
    internal string ValidationError(AssistShortcut binding, AssistShortcutAction action)
    {
        if (!binding.Enabled) return null;
        var key = binding.VirtualKey!.Value;
        // Counted in text elements, so "←" or a combined glyph counts as one; the label must be 1
        // to 20 long.
        var labelLength = new System.Globalization.StringInfo(binding.KeyLabel).LengthInTextElements;
        // The Windows modifier is rejected here even though MatchMask keeps it.
        if (binding.Presses is not (1 or 2)
            || (!AssistShortcut.IsSupportedKey(key) && !binding.IsModifierTap)
            || (binding.Modifiers & ~(KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Alt)) != 0
            || labelLength == 0 || labelLength > 20)
        {
            return "This key combination is not supported.";
        }

        // Any binding that includes both Alt and Tab is rejected, so Ctrl+Alt+Tab is rejected too.
        if (binding.Modifiers.HasFlag(KeyModifiers.Alt) && key == AssistShortcut.Tab)
            return "Alt+Tab is used by Windows to switch apps. Choose another shortcut.";

        // Compares against each other action's effective binding, override or default, and reports
        // only the first clash in All order.
        foreach (var other in AssistShortcutActions.All.Where(candidate =>
            candidate != action && action.Overlaps(candidate) && binding.SameGesture(this[candidate])))
        {
            return "Already used by “" + other.Title() + "”.";
        }
        return null;
    }

    /// <summary>
    /// Override order does not matter; values use the record's value equality.
    /// </summary>
    public bool Equals(AssistShortcutConfiguration other) =>
        other != null
        && Version == other.Version
        && overrides.Count == other.overrides.Count
        && overrides.All(pair => other.overrides.TryGetValue(pair.Key, out var value) && value == pair.Value);

    public override bool Equals(object obj) => Equals(obj as AssistShortcutConfiguration);
    /// <summary>
    /// Hashes only the version and the count, which equal configurations always share.
    /// </summary>
    public override int GetHashCode() => System.HashCode.Combine(Version, overrides.Count);
}
