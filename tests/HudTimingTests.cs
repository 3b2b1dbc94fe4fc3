using SpellBrigadeMinimap.Core;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

public class HudTimingTests
{
    static readonly ScreenBox Map = new(0f, 0f, 100f, 100f);
    static readonly ScreenBox Low = new(50f, -10f, 80f, 40f);

    static (long, ScreenBox)[] With(params ScreenBox[] boxes)
    {
        var list = new (long, ScreenBox)[boxes.Length];
        for (int i = 0; i < boxes.Length; i++) list[i] = (i, boxes[i]);
        return list;
    }

    [Fact]
    public void LiftsOverAnOverlappingBoxAndLowersOnlyAfterTheDelay()
    {
        var hud = new HudClearance(0.5f, 2f, 8f, 100f);
        Assert.Equal(0f, hud.Update(0f, Map, true, With(Low)));
        // Once it has persisted, the map clears its top edge (40) plus the gap.
        Assert.Equal(48f, hud.Update(0.6f, Map, true, With(Low)));
        Assert.Equal(48f, hud.Update(2.5f, Map, true, With()));
        Assert.Equal(0f, hud.Update(2.6f, Map, true, With()));
    }

    [Fact]
    public void IgnoresBoxesOnTheFarSideAndRestartsTimersOfGoneOnes()
    {
        var hud = new HudClearance(0.5f, 0f, 8f, 30f);
        var high = new ScreenBox(50f, 60f, 80f, 120f);
        // A bottom-corner map ignores a box centred above it.
        Assert.Equal(0f, hud.Update(0f, Map, true, With(high)));
        Assert.Equal(0f, hud.Update(1f, Map, true, With(high)));
        // A top-corner map lowers by up to maxLift for it.
        Assert.Equal(0f, hud.Update(1f, Map, false, With(high)));
        Assert.Equal(30f, hud.Update(2f, Map, false, With(high)));

        var bottom = new HudClearance(0.5f, 0f, 8f, 100f);
        bottom.Update(0f, Map, true, With(Low));
        bottom.Update(0.3f, Map, true, With());
        // Seen again at 0.4, so only 0.2 s have passed by 0.6.
        Assert.Equal(0f, bottom.Update(0.4f, Map, true, With(Low)));
        Assert.Equal(0f, bottom.Update(0.6f, Map, true, With(Low)));
        Assert.Equal(48f, bottom.Update(1f, Map, true, With(Low)));
    }

    [Fact]
    public void TimerBlinksFasterTowardExpiryAndCountsLitBlocks()
    {
        Assert.Equal(TimerBlink.SlowHz, TimerBlink.Hz(4f, 4f));
        Assert.Equal(TimerBlink.FastHz, TimerBlink.Hz(1e-6f, 4f), 3);
        Assert.Equal(0f, TimerBlink.Hz(5f, 4f));
        Assert.Equal(0f, TimerBlink.Hz(0f, 4f));
        // Elapsed 0 starts a cycle lit; elapsed 0.4 is 0.67 of the first cycle, so dark.
        Assert.True(TimerBlink.ShowWarning(4f, 4f));
        Assert.False(TimerBlink.ShowWarning(3.6f, 4f));
        Assert.False(TimerBlink.ShowWarning(float.NaN, 4f));

        Assert.Equal(3, TimerBlink.StonesLeft(5f, 20f, 12));
        Assert.Equal(1, TimerBlink.StonesLeft(0f, 20f, 12));
        Assert.Equal(12, TimerBlink.StonesLeft(30f, 20f, 12));
        Assert.Equal(12, TimerBlink.StonesLeft(5f, 0f, 12));
    }
}
