using QuareLia.Windows.Monitoring;
using Xunit;

namespace QuareLia.Tests;

public class TabGestureTests
{
    private static TimeSpan Ms(int value) => TimeSpan.FromMilliseconds(value);

    [Fact]
    public void TwoTabsForTheSamePairingInsideTheWindowAreADoubleTap()
    {
        var gesture = new TabGesture();
        var first = gesture.Press(Ms(0), "ghost");
        Assert.Equal(TabGesture.Tap.Held, first.Tap);
        var second = gesture.Press(Ms(399), "ghost");
        Assert.Equal(TabGesture.Tap.DoubleTap, second.Tap);
        Assert.Equal(first.Hold!.Value.Id, second.Discarded);
    }

    [Fact]
    public void ALateTabAnotherPairingOrAKeyBetweenStartsAFreshHold()
    {
        var gesture = new TabGesture();
        var first = gesture.Press(Ms(0), "a");
        var late = gesture.Press(Ms(400), "a");
        Assert.Equal(TabGesture.Tap.Held, late.Tap);
        Assert.Equal(first.Hold!.Value.Id, late.Discarded);

        Assert.Equal(TabGesture.Tap.Held, gesture.Press(Ms(450), "b").Tap);

        var held = gesture.Press(Ms(1000), "c");
        Assert.Equal(held.Hold!.Value.Id, gesture.OtherKey());
        Assert.Equal(TabGesture.Tap.Held, gesture.Press(Ms(1010), "c").Tap);
        Assert.False(gesture.Declined(held.Keys));
        Assert.False(gesture.Expire(held.Hold!.Value.Id));
    }
}
