using QuareLia.Windows.Controller;
using Xunit;

namespace QuareLia.Tests;

public class FreeQuotaTests
{
    private static FreeQuota Quota(bool blocked = false, int revision = 1, string? period = "2026-12",
        int entitlement = 1, string plan = "free", params (string Feature, int Used, bool? Paused)[] meters) =>
        new("acct", plan, !blocked, blocked ? "FREE_MONTHLY_LIMIT_REACHED" : null, "v1", period, null,
            new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2026, 12, 13, 0, 0, 0, TimeSpan.Zero),
            meters.ToDictionary(m => m.Feature, m => new FreeMeter(50, m.Used, 50 - m.Used, m.Paused)),
            blocked, "account", null, null, revision, entitlement, null, null);

    [Fact]
    public void MetersPauseTheirOwnFeatureAndWarnNearTheLimit()
    {
        var near = Quota(meters: [("completion", 40, null), ("rephrase", 3, false)]);
        Assert.True(near.Warning);
        Assert.Empty(near.PausedFeatures);
        Assert.Equal(["Completion: 40/50", "Rephrase: 3/50"], near.MeterLines());

        Assert.False(Quota(meters: [("completion", 39, null)]).Warning);

        var blocked = Quota(blocked: true, meters: [("completion", 50, null), ("rephrase", 3, false)]);
        Assert.True(blocked.IsPaused("completion"));
        Assert.False(blocked.IsPaused("rephrase"));
        Assert.False(blocked.IsPaused("proactive"));
        Assert.True(blocked.PermitsFinalDelivery);
        Assert.False(Quota(blocked: true, plan: "pro", meters: [("completion", 50, null)]).IsPaused("completion"));
    }

    [Fact]
    public void ANewerSnapshotSupersedesButNeverUnblocksAtTheSameRevision()
    {
        var blocked = Quota(blocked: true, revision: 3, meters: [("completion", 50, null)]);
        Assert.False(Quota(revision: 3, meters: [("completion", 0, null)]).Supersedes(blocked));
        Assert.True(Quota(revision: 4, meters: [("completion", 0, null)]).Supersedes(blocked));
        Assert.True(Quota(revision: 1, entitlement: 2, meters: [("completion", 0, null)]).Supersedes(blocked));
        Assert.False(Quota(revision: 9, entitlement: 0, meters: [("completion", 0, null)]).Supersedes(blocked));
        Assert.True(blocked.Supersedes(null));
    }
}
