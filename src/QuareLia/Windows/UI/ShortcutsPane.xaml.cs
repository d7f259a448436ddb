/*
 * Builds the settings page where each Writing Assistant action gets a row showing its keyboard
 * shortcut, grouped into titled cards in the order given by Sections. Each row records a new
 * shortcut through its ShortcutKeyButton or changes it from an options menu, and every change goes
 * through Assign to the shared ShortcutStore, which either accepts it or returns an error message.
 * Refresh then pushes the store's current configuration, plus at most one pending error, into
 * every row. The pane also tells the store while a recorder is capturing keys, and it takes
 * keyboard focus itself so that an active recorder loses focus and stops.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.UI;

/// <summary>Keyboard shortcuts for the Writing Assistant actions. Changes go to the shared shortcut
/// store at once; the pane repaints whenever <see cref="ShortcutStore.Changed"/> fires.</summary>
public partial class ShortcutsPane : UserControl
{
    /// <summary>
    /// Drives both grouping and row order; Group creates one row per listed action, and because
    /// rows are keyed by action, listing an action twice would leave the earlier row on screen but
    /// no longer updated by Refresh.
    /// </summary>
    private static readonly (string Title, AssistShortcutAction[] Actions)[] Sections =
    [
        ("Writing", [AssistShortcutAction.ManualProactive, AssistShortcutAction.Rephrase]),
        ("Accept & dismiss", [AssistShortcutAction.AcceptCompletion, AssistShortcutAction.AcceptCorrection, AssistShortcutAction.AcceptRephrase, AssistShortcutAction.AcceptProactive, AssistShortcutAction.AcceptAlternate, AssistShortcutAction.Dismiss]),
        ("Rephrase modes", [AssistShortcutAction.Shorten, AssistShortcutAction.Improve, AssistShortcutAction.Formal, AssistShortcutAction.Friendly, AssistShortcutAction.Custom]),
    ];

    /// <summary>
    /// Initial tooltip delay in milliseconds, shared by the Restore button, the options buttons and
    /// the key recorders.
    /// </summary>
    private const int TipDelay = 1500;

    private readonly ShortcutStore store;
    /// <summary>
    /// Filled by Group while the constructor builds the cards, so it must be complete before the
    /// first Refresh.
    /// </summary>
    private readonly Dictionary<AssistShortcutAction, ShortcutRow> rows = new();
    /// <summary>
    /// Holds at most one failure, paired with the action whose assignment the store rejected;
    /// Refresh shows the message on that row only.
    /// </summary>
    private (AssistShortcutAction, string)? error;

    public ShortcutsPane()
    {
        store = ShortcutStore.Shared;
        InitializeComponent();
        // The pane can take focus so DropFocus has somewhere to send it, but it shows no focus
        // outline and is skipped by Tab.
        Focusable = true;
        FocusVisualStyle = null;
        KeyboardNavigation.SetIsTabStop(this, false);
        BrandScrolling.Apply(Scroll);
        RestoreDefaults.ToolTip = Tip("Restore every shortcut to its default");
        ToolTipService.SetInitialShowDelay(RestoreDefaults, TipDelay);
        // Groups are added in order, which Group relies on when it gives only the first card no
        // top margin.
        foreach (var (title, actions) in Sections)
        {
            Groups.Children.Add(Group(title, actions));
        }
        store.Changed += StoreChanged;
        // Leaving the page clears an error that is still shown.
        IsVisibleChanged += (_, _) => { if (!IsVisible && error is not null) { error = null; Refresh(); } };
        // Replaces each row's built-in default with the stored configuration before the pane is
        // first shown.
        Refresh();
    }

    private void StoreChanged(object? sender, EventArgs e)
    {
        // Changed may be raised off the UI thread, so the repaint is queued on the dispatcher in
        // that case.
        if (Dispatcher.CheckAccess()) Refresh(); else Dispatcher.BeginInvoke(new Action(Refresh));
    }

    private void Refresh()
    {
        foreach (var (action, row) in rows)
        {
            // Rows other than the failed action get a null message, which collapses their error
            // line.
            row.Show(store.Configuration[action], error is { } failed && failed.Item1 == action ? failed.Item2 : null);
        }
    }

    private void Assign(AssistShortcut binding, AssistShortcutAction action)
    {
        // Set returns a message on failure and null on success, so any successful assignment also
        // clears an error shown on a different row; for example, a rejected assignment for Shorten
        // followed by a successful one for Formal removes the Shorten message.
        error = store.Set(binding, action) is { } message ? (action, message) : null;
        Refresh();
    }

    private void Recording(bool recording)
    {
        // Starting a capture forgets the old error so the next Refresh hides it; the store is told
        // whether capture is active.
        if (recording) error = null;
        store.IsRecording = recording;
    }

    /// <summary>
    /// Moving focus onto the pane makes the focused recorder lose keyboard focus, which ends its
    /// recording.
    /// </summary>
    private void DropFocus() => Keyboard.Focus(this);

    private void RestoreDefaultsClicked(object sender, RoutedEventArgs e)
    {
        // The error is cleared because defaults replace whatever binding was rejected.
        store.Reset();
        error = null;
        Refresh();
    }

    private FrameworkElement Group(string title, AssistShortcutAction[] actions)
    {
        // The first group has no top gap and each later group sits 18 below the one before.
        var column = new StackPanel { Margin = new Thickness(0, Groups.Children.Count == 0 ? 0 : 18, 0, 0) };
        var heading = new BrandTextBlock
        {
            Text = title.ToUpperInvariant(),
            FontFamily = Font("BrandFontSemibold"),
            FontSize = 10,
            Tracking = 0.8,
            Margin = new Thickness(2, 0, 0, 7),
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        heading.SetResourceReference(BrandTextBlock.ForegroundProperty, "BrandBodyBrush");
        column.Children.Add(heading);
        // Marks the heading as a second-level heading for screen readers.
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);

        // This local panel shadows the rows field; the field is reached through this.rows below.
        var rows = new StackPanel();
        foreach (var action in actions)
        {
            // A hairline goes between rows, never before the first; its 43 left inset equals the
            // row margin 12 plus icon width 22 plus text margin 9, so it starts under the titles.
            if (rows.Children.Count > 0)
            {
                rows.Children.Add(Themed(new Border { Height = 1, Margin = new Thickness(43, 0, 0, 0) },
                    Border.BackgroundProperty, "SettingsShortcutLineBrush"));
            }
            var row = new ShortcutRow(this, action);
            this.rows[action] = row;
            rows.Children.Add(row.Element);
        }
        // Layers the background, the rows, then the stroke on top; the stroke ignores hit testing
        // so clicks reach the rows, and its -0.5 margin with radius 11.5 centres the 1-pixel line
        // on the edge of the radius-11 background.
        var card = new Grid();
        card.Children.Add(Themed(new Border { CornerRadius = new CornerRadius(11) }, Border.BackgroundProperty, "BrandSurfaceBrush"));
        card.Children.Add(rows);
        card.Children.Add(Themed(new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11.5), Margin = new Thickness(-0.5), IsHitTestVisible = false },
            Border.BorderBrushProperty, "SettingsCardStrokeBrush"));
        column.Children.Add(card);
        return column;
    }

    /// <summary>
    /// FindResource looks the font up once and throws if the key is missing.
    /// </summary>
    private static FontFamily Font(string key) => (FontFamily)Application.Current.FindResource(key);

    /// <summary>
    /// A resource reference rather than a fixed value lets the element follow theme changes at run
    /// time.
    /// </summary>
    private static T Themed<T>(T element, DependencyProperty property, string key) where T : FrameworkElement
    {
        element.SetResourceReference(property, key);
        return element;
    }

    /// <summary>
    /// Three 2.5-wide dots with 2 between them, 11.5 wide in all, drawn inside the 20-wide options
    /// button.
    /// </summary>
    private static StackPanel Dots()
    {
        var dots = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        for (var index = 0; index < 3; index++)
        {
            dots.Children.Add(Themed(new Ellipse { Width = 2.5, Height = 2.5, Margin = new Thickness(index == 0 ? 0 : 2, 0, 0, 0) },
                Shape.FillProperty, "SettingsMenuDotsBrush"));
        }
        return dots;
    }

    private static ToolTip Tip(string text) =>
        new() { Style = (Style)Application.Current.FindResource("BrandToolTip"), Content = text };

    /// <summary>
    /// Custom and any action not listed fall back to the slider icon.
    /// </summary>
    private static string Icon(AssistShortcutAction action) => action switch
    {
        AssistShortcutAction.ManualProactive => "sparkles@13-medium",
        AssistShortcutAction.Rephrase or AssistShortcutAction.AcceptRephrase => "arrow.triangle.2.circlepath@13-medium",
        AssistShortcutAction.AcceptCompletion => "text.cursor@13-medium",
        AssistShortcutAction.AcceptCorrection => "checkmark.circle@13-medium",
        AssistShortcutAction.AcceptProactive => "text.bubble@13-medium",
        AssistShortcutAction.AcceptAlternate => "square.stack@13-medium",
        AssistShortcutAction.Dismiss => "xmark@13-medium",
        AssistShortcutAction.Shorten => "arrow.down.right.and.arrow.up.left@13-medium",
        AssistShortcutAction.Improve => "wand.and.stars@13-medium",
        AssistShortcutAction.Formal => "briefcase@13-medium",
        AssistShortcutAction.Friendly => "face.smiling@13-medium",
        _ => "slider.horizontal.3@13-medium",
    };

    /// <summary>
    /// Actions not listed use their mode's name when Mode returns one, otherwise the action's
    /// general title.
    /// </summary>
    private static string RowTitle(AssistShortcutAction action) => action switch
    {
        AssistShortcutAction.ManualProactive => "Request a proactive draft",
        AssistShortcutAction.AcceptCompletion => "Completion",
        AssistShortcutAction.AcceptCorrection => "Correction",
        AssistShortcutAction.AcceptRephrase => "Rephrase",
        AssistShortcutAction.AcceptProactive => "Suggested reply",
        AssistShortcutAction.AcceptAlternate => "Second suggested reply",
        _ => AssistShortcutActions.Mode(action)?.ToString() ?? AssistShortcutActions.Title(action),
    };

    /// <summary>
    /// Only these four actions get a second, smaller line of explanation.
    /// </summary>
    private static string? RowDetail(AssistShortcutAction action) => action switch
    {
        AssistShortcutAction.ManualProactive => "When the input is empty and On demand is on",
        AssistShortcutAction.Rephrase => "When you've written some text",
        AssistShortcutAction.AcceptProactive => "Accepts the reply, or the top one when two are shown",
        AssistShortcutAction.AcceptAlternate => "Accepts the bottom one when two are shown",
        _ => null,
    };

    /// <summary>
    /// A transparent background keeps the whole button area clickable while the template draws no
    /// button chrome.
    /// </summary>
    private static ControlTemplate TransparentButton()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        template.VisualTree = border;
        return template;
    }

    /// <summary>One action's row: its title, its current shortcut, and its own copy of the options.</summary>
    private sealed class ShortcutRow
    {
        /// <summary>
        /// The owning pane receives every assignment and focus request from this row.
        /// </summary>
        private readonly ShortcutsPane pane;
        private readonly AssistShortcutAction action;
        private readonly SfSymbol icon;
        private readonly ShortcutKeyButton key;
        private readonly Button options;
        private readonly TextBlock errorText;
        private readonly StackPanel errorLine;
        /// <summary>
        /// Mirror of the last value passed to Show; the options menu reads it for checks and
        /// enabled states, and it holds the action's default until the first Refresh.
        /// </summary>
        private AssistShortcut binding;

        public ShortcutRow(ShortcutsPane pane, AssistShortcutAction action)
        {
            this.pane = pane;
            this.action = action;
            binding = AssistShortcutActions.DefaultShortcut(action);
            icon = new SfSymbol { Symbol = Icon(action), Width = 22, Height = 26, VerticalAlignment = VerticalAlignment.Center };
            var text = new StackPanel { Margin = new Thickness(9, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(Themed(new TextBlock
            {
                Text = RowTitle(action),
                FontFamily = Font("BrandFontSemibold"),
                FontSize = 12,
                LineHeight = 16,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                TextWrapping = TextWrapping.Wrap,
            }, TextBlock.ForegroundProperty, "BrandInkBrush"));
            if (RowDetail(action) is { } detail)
            {
                text.Children.Add(Themed(new TextBlock { Text = detail, FontSize = 11, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap },
                    TextBlock.ForegroundProperty, "BrandBodyBrush"));
            }
            // A recorded shortcut is assigned to this row's action; recording state and focus
            // release go straight to the pane.
            key = new ShortcutKeyButton(AssistShortcutActions.Title(action), recorded => pane.Assign(recorded, action),
                pane.Recording, pane.DropFocus) { VerticalAlignment = VerticalAlignment.Center };
            options = new Button
            {
                Width = 20,
                Height = 28,
                Margin = new Thickness(9, 0, 0, 0),
                Content = Dots(),
                ToolTip = Tip("Press count, reset or disable"),
                Template = TransparentButton(),
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTipService.SetInitialShowDelay(options, TipDelay);
            // Gives the dot-only button a spoken name tied to its action.
            AutomationProperties.SetName(options, "Options for " + AssistShortcutActions.Title(action));
            options.Click += (_, _) => OpenOptions();
            // Icon, text, key and options each get a column; only the text column stretches, so
            // long titles wrap instead of pushing the key aside.
            var line = new Grid();
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Children.Add(icon);
            Grid.SetColumn(text, 1);
            line.Children.Add(text);
            Grid.SetColumn(key, 2);
            line.Children.Add(key);
            Grid.SetColumn(options, 3);
            line.Children.Add(options);
            errorText = Themed(new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center },
                TextBlock.ForegroundProperty, "BrandDangerBrush");
            // The 31 left margin equals icon width 22 plus text margin 9, so the warning icon
            // lines up under the title.
            errorLine = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(31, 7, 0, 0),
                Visibility = Visibility.Collapsed,
                Children =
                {
                    Themed(new SfSymbol { Symbol = "exclamationmark.circle@11-regular", Margin = new Thickness(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Top },
                        SfSymbol.ForegroundProperty, "BrandDangerBrush"),
                    errorText,
                },
            };
            Element = new StackPanel { Margin = new Thickness(12, 8, 12, 8), Children = { line, errorLine } };
        }

        public FrameworkElement Element { get; }

        /// <summary>
        /// Called on every Refresh; a null message hides the error line and removes its spoken
        /// name.
        /// </summary>
        public void Show(AssistShortcut value, string? message)
        {
            binding = value;
            // The action icon turns muted when the shortcut is disabled.
            icon.SetResourceReference(SfSymbol.ForegroundProperty, value.Enabled ? "BrandOliveBrush" : "BrandMutedBrush");
            key.Binding = value;
            errorLine.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
            errorText.Text = message;
            if (message is null) errorText.ClearValue(AutomationProperties.NameProperty);
            else AutomationProperties.SetName(errorText, "Shortcut error: " + message);
        }

        // The popup offers the press count, restoring the default, and disabling the shortcut. Several
        // styles live on the window rather than on the control itself, so its resources are shared.
        private void OpenOptions()
        {
            // The menu is rebuilt on each open, so its checks and enabled states reflect the
            // binding at that moment.
            var menu = new ContextMenu
            {
                Style = (Style)Application.Current.FindResource("BrandMenu"),
                PlacementTarget = options,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                HorizontalOffset = -12,
                VerticalOffset = -14,
            };
            if (Window.GetWindow(options) is { } window)
            {
                foreach (var resource in window.Resources.MergedDictionaries) menu.Resources.MergedDictionaries.Add(resource);
            }
            // Non-clickable header styled as a section label.
            var times = new MenuItem { Style = Resource("BrandMenuHeader"), Header = "Press count" };
            menu.Items.Add(times);
            // Both press-count items are disabled while the shortcut is disabled; choosing one
            // assigns a copy of the current binding with only the press count changed.
            foreach (var presses in new[] { 1, 2 })
            {
                var item = new MenuItem
                {
                    Style = Resource("BrandMenuItem"),
                    Header = presses == 1 ? "Press once" : "Press twice",
                    IsCheckable = true,
                    IsChecked = binding.Presses == presses,
                    IsEnabled = binding.Enabled,
                };
                item.Click += (_, _) => pane.Assign(binding with { Presses = presses }, action);
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator { Style = Resource("BrandMenuSeparator") });
            var restore = new MenuItem { Style = Resource("BrandMenuItem"), Header = "Restore default" };
            // Restore is available only when the binding differs from the action's default.
            restore.IsEnabled = binding != AssistShortcutActions.DefaultShortcut(action);
            restore.Click += (_, _) => pane.Assign(AssistShortcutActions.DefaultShortcut(action), action);
            menu.Items.Add(restore);
            var disable = new MenuItem { Style = Resource("BrandMenuItem"), Header = "Disable shortcut", IsEnabled = binding.Enabled };
            // Assigns the disabled shortcut, which the recorder then shows as "Set shortcut".
            disable.Click += (_, _) => pane.Assign(AssistShortcut.Disabled, action);
            menu.Items.Add(disable);
            // A popup closed by the mouse hands keyboard focus back to the pane; one opened from the
            // keyboard leaves focus where it is.
            if (InputManager.Current.MostRecentInputDevice is MouseDevice)
            {
                menu.Closed += (_, _) => pane.DropFocus();
            }
            menu.IsOpen = true;
        }

        private static Style Resource(string key) => (Style)Application.Current.FindResource(key);
    }

    /// <summary>A key as a recorder: click, press a key or combination, and its name and modifiers are
    /// what it fires on.</summary>
    private sealed class ShortcutKeyButton : Button
    {
        /// <summary>
        /// Title of the action, used in the spoken name and tooltip.
        /// </summary>
        private readonly string actionTitle;
        private readonly Action<AssistShortcut> onRecord;
        private readonly Action<bool> onRecording;
        private readonly Action dropFocus;
        private readonly Border surface;
        private readonly StackPanel content = new() { Orientation = Orientation.Horizontal };
        /// <summary>
        /// One tooltip instance whose text Paint rewrites each time.
        /// </summary>
        private readonly ToolTip tip = Tip("");
        private bool recording;
        /// <summary>
        /// Shown only until the row sets Binding during the first Refresh.
        /// </summary>
        private AssistShortcut binding = AssistShortcut.Of(9, KeyModifiers.None);
        private readonly ModifierTapDetector taps = new(TimeSpan.MaxValue); // only to tell a tap of Shift from a chord

        public ShortcutKeyButton(string actionTitle, Action<AssistShortcut> onRecord, Action<bool> onRecording, Action dropFocus)
        {
            this.actionTitle = actionTitle;
            this.onRecord = onRecord;
            this.onRecording = onRecording;
            this.dropFocus = dropFocus;
            FocusVisualStyle = null;
            surface = new Border
            {
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(3, 1, 3, 1),
                MinHeight = 32,
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Transparent,
                Background = Brushes.Transparent,
                Child = content,
            };
            // The template is just a content presenter, so the button draws no chrome of its own;
            // hover, focus and recording states are painted on surface instead.
            Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
            Content = surface;
            ToolTip = tip;
            ToolTipService.SetInitialShowDelay(this, TipDelay);
            // Click fires for mouse and for the keyboard activation a Button supports, so either
            // starts capture.
            Click += (_, _) => BeginRecording();
            MouseEnter += (_, _) => PaintSurface();
            MouseLeave += (_, _) => PaintSurface();
            GotKeyboardFocus += (_, _) => PaintSurface();
            // Losing focus ends capture, which is how DropFocus and tabbing away stop a recording.
            LostKeyboardFocus += (_, _) => { EndRecording(); PaintSurface(); };
            // The window is looked up on load because the button has none until it is in the
            // visual tree; the handlers are removed on unload.
            Loaded += (_, _) =>
            {
                window = Window.GetWindow(this);
                if (window is null) return;
                window.Deactivated += WindowDeactivated;
                window.PreviewMouseLeftButtonUp += WindowMouseUp;
            };
            Unloaded += (_, _) =>
            {
                if (window is not null)
                {
                    window.Deactivated -= WindowDeactivated;
                    window.PreviewMouseLeftButtonUp -= WindowMouseUp;
                }
                EndRecording();
            };
            // Capture stops when the page is hidden.
            IsVisibleChanged += (_, _) => { if (!IsVisible) EndRecording(); };
            PreviewKeyDown += RecorderKeyDown;
            PreviewKeyUp += RecorderKeyUp;
        }

        /// <summary>
        /// Write-only; each new value repaints the keycaps, spoken name and tooltip.
        /// </summary>
        public AssistShortcut Binding { set { binding = value; Paint(); } }

        protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

        private Window? window;

        // Switching to another window ends capture, so keys pressed there aren't recorded here.
        private void WindowDeactivated(object? sender, EventArgs e) => EndRecording();

        // A click just outside the button leaves keyboard focus here while the keys keep landing on it,
        // so a shortcut typed into another control would overwrite this one. Clicks on the button itself
        // are left to LostKeyboardFocus.
        private void WindowMouseUp(object? sender, MouseButtonEventArgs e)
        {
            // Only a click elsewhere in the window while this button holds keyboard focus ends
            // recording and releases focus.
            if (!IsKeyboardFocused || IsMouseOver) return;
            EndRecording();
            dropFocus();
        }

        /// <summary>
        /// Focus comes first so the preview key events arrive here; clearing the tap detector drops
        /// any half-finished tap from an earlier capture.
        /// </summary>
        private void BeginRecording()
        {
            // A second click during capture does nothing.
            if (recording) return;
            Focus();
            taps.Cancel();
            recording = true;
            onRecording(true);
            Paint();
        }

        private void EndRecording()
        {
            // Several events can end capture in a row, so the guard makes the store hear false
            // only once per capture.
            if (!recording) return;
            recording = false;
            onRecording(false);
            Paint();
        }

        /// <summary>
        /// While capturing, every key is marked handled, so Tab, Enter or Space are recorded
        /// instead of moving focus or clicking the button.
        /// </summary>
        private void RecorderKeyDown(object sender, KeyEventArgs e)
        {
            if (!recording) return;
            e.Handled = true;
            // A held key repeats its KeyDown; only the first is a press.
            if (e.IsRepeat) return;
            var key = WpfKeys.VirtualKey(e);
            // Each press also goes to the tap detector with the modifiers held besides the key
            // itself.
            taps.KeyDown(key, WpfKeys.ModifiersBesides(key), TimeSpan.Zero);
            // When the store says to wait past this key, nothing is recorded yet; a later key or a
            // completed tap on key-up finishes the capture.
            if (AssistShortcut.RecorderWaitsPast(key)) return;
            // Escape ends capture without assigning anything.
            if (key == 0x1B)
            {
                EndRecording();
                return;
            }
            // The label is what the key types on the current keyboard layout.
            var modifiers = WpfKeys.Modifiers();
            // The current press count is kept, so with a twice-pressed binding, pressing Ctrl and
            // K records Ctrl+K pressed twice.
            onRecord(AssistShortcut.Recorded(key, modifiers, binding.Presses, Typed(key)));
            EndRecording();
        }

        private void RecorderKeyUp(object sender, KeyEventArgs e)
        {
            if (!recording) return;
            e.Handled = true;
            // Only a completed tap is recorded, with no modifiers and the current press count;
            // other releases are swallowed.
            if (taps.KeyUp(WpfKeys.VirtualKey(e), TimeSpan.Zero) is not { } tap) return;
            onRecord(AssistShortcut.Of(tap, KeyModifiers.None, binding.Presses));
            EndRecording();
        }

        private void PaintSurface()
        {
            // Tint shows on hover or during capture, and the outline on keyboard focus or during
            // capture.
            if (recording || IsMouseOver) surface.SetResourceReference(Border.BackgroundProperty, "SettingsKeyTintBrush");
            else surface.Background = Brushes.Transparent;
            if (recording || IsKeyboardFocused) surface.SetResourceReference(Border.BorderBrushProperty, "SettingsKeyOutlineBrush");
            else surface.BorderBrush = Brushes.Transparent;
        }

        private void Paint()
        {
            PaintSurface();
            // Content is rebuilt each time from the recording state and the binding.
            content.Children.Clear();
            if (recording)
            {
                content.Children.Add(Themed(new Ellipse { Width = 5, Height = 5, VerticalAlignment = VerticalAlignment.Center },
                    Shape.FillProperty, "BrandOliveBrush"));
                content.Children.Add(Themed(new TextBlock { Text = "Press keys…", FontFamily = Font("BrandFontSemibold"), FontSize = 11, Margin = new Thickness(8, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center }, TextBlock.ForegroundProperty, "BrandOliveBrush"));
            }
            else if (!binding.Enabled)
            {
                content.Children.Add(Themed(new TextBlock { Text = "Set shortcut", FontSize = 11, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center }, TextBlock.ForegroundProperty, "BrandMutedBrush"));
            }
            else
            {
                // Modifier keycaps come first, with the Shift cap given an icon, followed by the
                // main key.
                foreach (var keycap in binding.ModifierKeycaps)
                {
                    content.Children.Add(Keycap(keycap, keycap == "Shift" ? "shift@11-medium" : null));
                }
                content.Children.Add(Keycap(binding.KeyLabel, KeyIcon(binding.VirtualKey)));
                // A badge marks bindings that need two presses.
                if (binding.Presses == 2)
                {
                    content.Children.Add(Themed(new Border { CornerRadius = new CornerRadius(5), Padding = new Thickness(5, 4, 5, 4), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Child = Themed(new TextBlock { Text = "×2", FontFamily = Font("BrandFontSemibold"), FontSize = 10 }, TextBlock.ForegroundProperty, "BrandOliveBrush") }, Border.BackgroundProperty, "BrandTileBrush"));
                }
            }
            var name = binding.Display;
            // During capture the spoken name tells the user what to press and how to cancel.
            AutomationProperties.SetName(this, recording ? $"Press a shortcut for {actionTitle}. Escape cancels." : $"{actionTitle} shortcut, {name}");
            tip.Content = $"{actionTitle}: {name}\nClick and press a key or key combination. Escape cancels.";
        }

        /// <summary>
        /// Takes a nullable key so a binding without a virtual key falls through to no icon.
        /// </summary>
        private static string? KeyIcon(int? key) => key switch
        {
            0x10 => "shift@11-medium",
            0x09 => "arrow.right.to.line@11-medium",
            0x0D => "return@11-medium",
            0x08 => "delete.left@11-medium",
            0x2E => "delete.right@11-medium",
            _ => null,
        };

        private Grid Keycap(string text, string? icon = null)
        {
            // Each keycap after the first is spaced 4 from the one before.
            var grid = new Grid { Margin = new Thickness(content.Children.Count == 0 ? 0 : 4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // A shadow layer offset 1 downward sits under the face, giving the key a raised edge.
            grid.Children.Add(Themed(new Border { CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 1, 0, -1) }, Border.BackgroundProperty, "SettingsKeycapShadowBrush"));
            var face = new Border { CornerRadius = new CornerRadius(5), MinWidth = 23, MinHeight = 24, Padding = new Thickness(6, 0, 6, 0), BorderThickness = new Thickness(0.75), Child = KeycapContent(text, icon) };
            face.SetResourceReference(Border.BackgroundProperty, "BrandSurfaceBrush");
            face.SetResourceReference(Border.BorderBrushProperty, "SettingsKeycapStrokeBrush");
            grid.Children.Add(face);
            return grid;
        }

        private static FrameworkElement KeycapContent(string text, string? icon)
        {
            var label = Themed(new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center },
                TextBlock.ForegroundProperty, "BrandInkBrush");
            // With no icon the label is centred on its own; otherwise icon and label sit side by
            // side.
            if (icon is null) { label.HorizontalAlignment = HorizontalAlignment.Center; return label; }
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(Themed(new SfSymbol { Symbol = icon, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) }, SfSymbol.ForegroundProperty, "BrandInkBrush"));
            row.Children.Add(label);
            return row;
        }

        // What the key types on the current keyboard layout without modifiers; null where the
        // system calls aren't available.
        [DllImport("user32.dll")]
        private static extern nint GetKeyboardLayout(uint thread);

        [DllImport("user32.dll")]
        private static extern uint MapVirtualKeyEx(uint code, uint mapType, nint layout);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int ToUnicodeEx(uint key, uint scan, byte[] state, StringBuilder buffer,
            int size, uint flags, nint layout);

        /// <summary>
        /// Returns null only when user32 can't be loaded, and an empty string when the key types
        /// nothing.
        /// </summary>
        private static string? Typed(int key)
        {
            try
            {
                // Thread 0 asks for the current thread's layout; the state array is all zeros, so
                // the key is translated as if no modifier were held.
                var layout = GetKeyboardLayout(0);
                var state = new byte[256];
                var output = new StringBuilder(8);
                // Map type 0 converts the virtual key to the scan code ToUnicodeEx needs.
                var scan = MapVirtualKeyEx((uint)key, 0, layout);
                // Flag 4 keeps a dead key's pending accent from being composed into the next one pressed.
                var written = ToUnicodeEx((uint)key, scan, state, output, output.Capacity, 0x4, layout);
                // A positive result is the number of characters written.
                if (written > 0) return output.ToString(0, written);
                // A dead key's accent, stored just as it would have typed.
                return written < 0 ? (output.Length > 0 ? output.ToString(0, 1) : "") : "";
            }
            catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reports no children, so screen readers treat the recorder as one button announced by its
        /// own name rather than by the keycap text inside it.
        /// </summary>
        private sealed class Peer : ButtonAutomationPeer
        {
            public Peer(ShortcutKeyButton owner) : base(owner) { }
            protected override List<AutomationPeer>? GetChildrenCore() => null;
        }
    }
}
