using QuareLia.Windows.Controller;
using Xunit;

namespace QuareLia.Tests;

public class UpdateCheckPolicyTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void ACheckIsDueOnlyWhenBothWaitsHaveEnded()
    {
        var day = TimeSpan.FromHours(24);
        var hour = TimeSpan.FromHours(1);
        Assert.True(UpdateCheckPolicy.IsDue(null, null, Now, day, hour));
        Assert.False(UpdateCheckPolicy.IsDue(Now.AddHours(-2), null, Now, day, hour));
        Assert.False(UpdateCheckPolicy.IsDue(Now.AddDays(-2), Now.AddMinutes(-30), Now, day, hour));
        Assert.True(UpdateCheckPolicy.IsDue(Now.AddDays(-2), Now.AddHours(-2), Now, day, hour));
        // A clock stepped backwards does not count as waiting.
        Assert.True(UpdateCheckPolicy.IsDue(Now.AddHours(3), null, Now, day, hour));
    }

    [Fact]
    public void ARecheckOffersOnlyANewPublishedBuildThatIsNeitherRefusedNorWithdrawn()
    {
        (int, string) published = (42, "ABC");
        Assert.Equal(UpdateCheckPolicy.OfferAfterCheck.Offer, UpdateCheckPolicy.OfferAfter(published, false, (41, "abc"), null));
        Assert.Equal(UpdateCheckPolicy.OfferAfterCheck.Unchanged, UpdateCheckPolicy.OfferAfter(published, false, null, (42, "abc")));
        Assert.Equal(UpdateCheckPolicy.OfferAfterCheck.None, UpdateCheckPolicy.OfferAfter(published, false, (42, "abc"), null));
        Assert.Equal(UpdateCheckPolicy.OfferAfterCheck.None, UpdateCheckPolicy.OfferAfter(published, true, null, null));
        Assert.Equal(UpdateCheckPolicy.OfferAfterCheck.None, UpdateCheckPolicy.OfferAfter(null, false, null, null));
        Assert.True(UpdateCheckPolicy.InstallsOnOptIn(false, true, true, false));
        Assert.False(UpdateCheckPolicy.InstallsOnOptIn(true, true, true, false));
    }
}
