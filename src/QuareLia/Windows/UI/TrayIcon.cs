using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using WinForms = System.Windows.Forms;

namespace QuareLia.Windows.UI;

/// <summary>
/// The notification-area icon and its menu: the account lines, pausing (everything, the foreground
/// app or site), settings, dashboard and quit; the icon follows the taskbar theme and carries the
/// attention badge.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly WinForms.NotifyIcon icon;
    private readonly NativeSpacedMenu menu = new();
    private readonly WindowsTheme theme;
    private readonly AuthSession auth;
    private readonly GatingStore gating;
    private readonly PauseState state;
    private readonly Func<CapInfo?> cap;
    private readonly Func<bool> attentionElsewhere;
    private Icon? drawn;

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    /// <summary>The foreground app (and site) the pause rows act on; null when none is known.</summary>
    internal Func<(PauseMenuModel.AppIdentityRef App, string? Host, bool IsBrowser, bool Allowlisted)?> Foreground { get; set; } = () => null;

    internal event Action? SettingsRequested;
    internal event Action? AccountRequested;
    internal event Action? AboutFreeLimitRequested;
    internal event Action? QuitRequested;

    /// <param name="attentionElsewhere">Whether another part of the app (onboarding, the models) needs the user.</param>
    internal TrayIcon(WindowsTheme theme, AuthSession auth, GatingStore gating, PauseState state, Func<CapInfo?> cap, Func<bool> attentionElsewhere)
    {
        this.theme = theme;
        this.auth = auth;
        this.gating = gating;
        this.state = state;
        this.cap = cap;
        this.attentionElsewhere = attentionElsewhere;
        icon = new WinForms.NotifyIcon { Text = "QuareLia", ContextMenuStrip = menu, Visible = true };
        // WinForms keeps the icon's owner window and id to itself; the tray hint needs them to find the icon.
        var field = BindingFlags.NonPublic | BindingFlags.Instance;
        if (typeof(WinForms.NotifyIcon).GetField("_window", field)?.GetValue(icon) is WinForms.NativeWindow owner
            && typeof(WinForms.NotifyIcon).GetField("_id", field)?.GetValue(icon) is uint id)
        {
            TrayIconLocation.Icon = (owner.Handle, id);
        }
        // WinForms cancels the opening of a strip with no items; once built, the menu opens.
        menu.Opening += (_, e) => { Build(); e.Cancel = false; };
        icon.MouseClick += (_, e) => { if (e.Button == WinForms.MouseButtons.Left) SettingsRequested?.Invoke(); };
        theme.Changed += Repaint;
        auth.Changed += Repaint;
        state.Changed += Repaint;
        Repaint(null, EventArgs.Empty);
    }

    /// <summary>Redraws the icon for the taskbar theme, with the badge while something needs attention.</summary>
    internal void Repaint(object? sender, EventArgs e)
    {
        var size = ThemeIconResources.TrayIconSize;
        var file = Path.Combine(AppContext.BaseDirectory, ThemeIconResources.AppIconFile(theme.IsDark));
        using var plain = new Icon(file, size, size);
        var capActive = cap() is { } limit && limit.ResetsAt > DateTimeOffset.Now;
        var previous = drawn;
        if (MenuBarAttention.NeedsAttention(auth.SessionExpired, auth.IsSignedIn, auth.IsPro, capActive,
                hasStoredSession: auth.HasStoredSession, legalConsentNeeded: auth.NeedsLegalConsent, entitlementKnown: auth.EntitlementKnown,
                entitlementReadFailed: auth.EntitlementReadFailed, reconnecting: auth.IsReconnecting,
                freeQuotaUnverified: auth.FreeQuotaUnverified) || attentionElsewhere())
        {
            using var bitmap = plain.ToBitmap();
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var disc = bitmap.Width * 0.55f;
                AttentionBadge.Paint(graphics, new RectangleF(bitmap.Width - disc, bitmap.Height - disc, disc, disc),
                    theme.IsDark ? Color.White : Color.Black);
            }
            // The handle GetHicon makes is the caller's: the icon keeps an owned copy and the handle goes.
            var handle = bitmap.GetHicon();
            using (var borrowed = Icon.FromHandle(handle))
                drawn = (Icon)borrowed.Clone();
            DestroyIcon(handle);
        }
        else
        {
            drawn = (Icon)plain.Clone();
        }
        // Each repaint's icon replaces and releases the one before it.
        icon.Icon = drawn;
        previous?.Dispose();
        icon.Text = state.IsPaused ? "QuareLia (paused)" : "QuareLia";
    }

    private void Build()
    {
        menu.Items.Clear();
        var now = DateTimeOffset.Now;
        foreach (var line in TrayAccountMenu.Build(auth, cap(), now, authSettled: true).Status)
            menu.Items.Add(line.IsSeparator ? new WinForms.ToolStripSeparator() : Line(line));
        if (auth.IsSignedIn)
            menu.Items.Add(Item("Account…", () => AccountRequested?.Invoke()));

        if (state.IsPaused)
        {
            menu.Items.Add(Item($"Resume QuareLia (paused {state.StatusDescription})", state.Resume));
        }
        else
        {
            menu.Items.Add(PausePicker("Pause QuareLia", state.Pause));
            if (Foreground() is var (app, host, isBrowser, allowlisted))
            {
                foreach (var row in gating.PauseMenu(app, host, isBrowser, allowlisted))
                {
                    menu.Items.Add(row switch
                    {
                        PauseMenuModel.Item.PauseSubmenu(var target) => PausePicker("Pause for " + target.Label, duration => gating.Pause(target.Scope, duration)),
                        PauseMenuModel.Item.Resume(var target, var until) => Item($"Resume {target.Label} (paused {gating.PauseStatus(until)})", () => gating.Resume(target.Scope)),
                        _ => throw new InvalidOperationException(),
                    });
                }
            }
        }
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(Item("Settings…", () => SettingsRequested?.Invoke()));
        menu.Items.Add(Item("Dashboard", auth.OpenDashboard));
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(Item("Quit QuareLia", () => QuitRequested?.Invoke()));
        NativeMenuSpacing.Fit(menu);
    }

    private WinForms.ToolStripItem Line(TrayLine line)
    {
        Action? command = line.Command switch
        {
            TrayCommand.SignIn => auth.SignIn,
            TrayCommand.Upgrade => auth.OpenPlanManagement,
            TrayCommand.AboutFreeLimit => () => AboutFreeLimitRequested?.Invoke(),
            _ => null,
        };
        var item = command is null ? new WinForms.ToolStripMenuItem(line.Text) { Enabled = false } : Item(line.Text, command);
        if (line.Alert) item.Font = Bold();
        return item;
    }

    private WinForms.ToolStripMenuItem PausePicker(string text, Action<PauseDuration> pause)
    {
        var picker = new WinForms.ToolStripMenuItem(text);
        var dropDown = new NativeSpacedDropDown();
        dropDown.Items.Add(Item("For 1 hour", () => pause(PauseDuration.OneHour)));
        dropDown.Items.Add(Item("For today", () => pause(PauseDuration.Today)));
        dropDown.Items.Add(Item("Until I resume", () => pause(PauseDuration.Indefinite)));
        picker.DropDown = dropDown;
        return picker;
    }

    private static WinForms.ToolStripMenuItem Item(string text, Action command) => new(text, null, (_, _) => command());

    private Font Bold() => new(menu.Font, FontStyle.Bold);

    public void Dispose()
    {
        theme.Changed -= Repaint;
        auth.Changed -= Repaint;
        state.Changed -= Repaint;
        icon.Visible = false;
        icon.Dispose();
        menu.Dispose();
        drawn?.Dispose();
    }
}
