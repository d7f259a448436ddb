using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Controller
{
    /// <summary>
    /// One row of the tray's account section: plain text, or a command. An
    /// empty text is a separator.
    /// </summary>
    internal sealed record TrayLine(string Text, TrayCommand Command = TrayCommand.None, bool Alert = false)
    {
        /// <summary>
        /// An empty text is what marks a separator, so a real row must never have empty text or it
        /// renders as a divider.
        /// </summary>
        internal bool IsSeparator => Text.Length == 0;

        /// <summary>
        /// One shared instance; records compare by value, so any empty-text line equals it anyway.
        /// </summary>
        internal static TrayLine Separator { get; } = new TrayLine("");
    }

    /// <summary>What a tray account row does when clicked.</summary>
    internal enum TrayCommand
    {
        None,
        SignIn,
        Upgrade,
        AboutFreeLimit,
    }

    /// <summary>
    /// The tray's account section — who you are signed in as, what your
    /// subscription includes, and the states where you're not ready to check.
    /// Built only from state the app already holds; nothing is fetched while
    /// the menu is built.
    /// </summary>
    internal static class TrayAccountMenu
    {
        /// <summary>
        /// The status block plus whether the usage blocks follow it, read from
        /// the current session.
        /// </summary>
        internal static (IReadOnlyList<TrayLine> Status, bool IncludeCaps) Build(
            AuthSession auth, CapInfo? cap, DateTimeOffset now, bool authSettled) =>
            Build(
                auth.IsSignedIn,
                auth.SessionExpired,
                auth.NeedsLegalConsent,
                auth.EntitlementKnown,
                auth.EntitlementReadFailed,
                auth.IsPro,
                auth.Quota,
                cap,
                now,
                auth.IsReconnecting && authSettled,
                auth.FreeQuotaUnverified);

        /// <summary>
        /// Builds the status block. Not signed in: only an expired-session or
        /// reconnecting row. Consent pending: the agreement rows. Entitlement
        /// not yet known: a neutral checking row. No subscription and no free
        /// trial: the upgrade rows. On the free trial: its meters and the
        /// upgrade row under a separator. A reached usage limit that has not
        /// yet reset adds its own row and separator.
        /// </summary>
        internal static (IReadOnlyList<TrayLine> Status, bool IncludeCaps) Build(
            bool isSignedIn,
            bool sessionExpired,
            bool needsLegalConsent,
            bool entitlementKnown,
            bool entitlementReadFailed,
            bool isPro,
            FreeQuota? quota,
            CapInfo? cap,
            DateTimeOffset now,
            bool reconnecting = false,
            bool freeQuotaUnverified = false)
        {
            var status = new List<TrayLine>();
            // Signed out shows at most one row and never the usage blocks; an expired session
            // outranks reconnecting, and with neither the block is empty.
            if (!isSignedIn)
            {
                if (sessionExpired)
                {
                    status.Add(new("Session expired"));
                }
                else if (reconnecting)
                {
                    status.Add(new("Reconnecting to QuareLia…"));
                }

                return (status, IncludeCaps: false);
            }

            // Consent is checked before the entitlement: the product cannot be
            // used until the current terms are agreed to.
            if (needsLegalConsent)
            {
                status.Add(new("Agreement needed"));
                status.Add(new("Review and agree…", TrayCommand.SignIn));
                return (status, IncludeCaps: false);
            }

            // Until the entitlement has been read, only the neutral row shows —
            // never a claim that the user has no subscription.
            if (!entitlementKnown)
            {
                // A failed read still keeps the neutral wording rather than saying there is no
                // subscription.
                status.Add(new(entitlementReadFailed
                    ? "Couldn't check your subscription"
                    : "Checking your subscription…"));
                return (status, IncludeCaps: false);
            }

            // A null quota counts as not free here, so a signed-in account with no quota and no
            // Pro ends on the upgrade rows.
            if (!isPro && quota?.IsFree != true)
            {
                status.Add(new("No active subscription"));
                status.Add(new("Upgrade to Pro…", TrayCommand.Upgrade));
                return (status, IncludeCaps: false);
            }

            // The free trial: its meters and the upgrade row, under a separator
            // of their own.
            if (!isPro && quota is not null && quota.IsFree)
            {
                // An unverified free quota replaces the meters and upgrade row with the neutral
                // row, but the separator below is still added.
                if (freeQuotaUnverified)
                {
                    status.Add(new("Couldn't check your subscription"));
                }
                else
                {
                    status.AddRange(quota.Meters().Select(meter => new TrayLine(meter.Line, Alert: meter.Paused)));
                    status.Add(new("Upgrade to Pro…", TrayCommand.Upgrade));
                    if (quota.HasLimitNotice)
                    {
                        status.Add(new("About the Free limit…", TrayCommand.AboutFreeLimit));
                    }
                }
                status.Add(TrayLine.Separator);
            }

            // A limit whose reset time is now or past is treated as already lifted and shows
            // nothing; the usage blocks still follow.
            if (cap is { ResetsAt: var resetsAt } && resetsAt > now)
            {
                string period = cap.IsMonthly ? "Monthly" : "Daily";
                status.Add(new(period + " limit reached — resets " + CapResetString(resetsAt, now)));
                status.Add(TrayLine.Separator);
            }

            return (status, IncludeCaps: true);
        }

        /// <summary>
        /// The account pane's lines for the free trial. Empty on a paid
        /// account. Safe off the UI thread (no menu items created).
        /// </summary>
        internal static IReadOnlyList<string> AccountPaneLines(FreeQuota quota, CultureInfo culture, TimeZoneInfo zone) =>
            [.. AccountPaneRows(quota, culture, zone).Select(row => row.Text)];

        /// <summary>
        /// The pane's rows with their alert flag: the quota message, the
        /// meters, and the reset date when there is one.
        /// </summary>
        internal static IReadOnlyList<(string Text, bool Alert)> AccountPaneRows(FreeQuota quota, CultureInfo culture, TimeZoneInfo zone)
        {
            // A paid account yields no pane rows at all, not even the quota message.
            if (!quota.IsFree)
            {
                return [];
            }

            // The message row comes first and is never flagged as an alert.
            var rows = new List<(string Text, bool Alert)>
            {
                (quota.MessageFor(culture, zone), Alert: false),
            };
            rows.AddRange(quota.Meters());
            var reset = ResetLine(quota, culture, zone);
            if (reset is not null)
            {
                rows.Add((reset, Alert: false));
            }

            return rows;
        }

        private static string? ResetLine(FreeQuota quota, CultureInfo culture, TimeZoneInfo zone) =>
            quota.ResetDate is { } reset ? $"Resets {AbbreviatedDateTime.Format(reset, culture, zone)}" : null;

        /// <summary>
        /// Short countdown ("in 1 day", "in 3h", "in 47min") until a usage
        /// limit resets.
        /// </summary>
        internal static string CapResetString(DateTimeOffset resetsAt, DateTimeOffset now)
        {
            // Only minutes and hours get their own suffix; every other unit is worded as days,
            // with "day" singular only for a count of 1.
            var (count, unit) = CapReset.Countdown(resetsAt, now);
            return unit switch
            {
                CapReset.Unit.Minutes => $"in {count}min",
                CapReset.Unit.Hours => $"in {count}h",
                _ => $"in {count} day{(count == 1 ? "" : "s")}",
            };
        }
    }
}
