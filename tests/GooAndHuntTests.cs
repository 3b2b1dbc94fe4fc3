/*
 * Tests GooMap's sampling of a cleaning-objective zone and ObjectivePieces' hunt-target lookup.
 * The goo tests build zones with Zone, call Update with a rising time, and read the sprite's
 * middle pixel to tell whether a fresh sample was taken.
 */
using UnityEngine;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

public class GooAndHuntTests
{
    /// <summary>
    /// Without a trigger, zoneTrigger stays unset. The failure test relies on this to make Update
    /// return false.
    /// </summary>
    static CleanObjectiveZone Zone(bool withTrigger)
    {
        var go = new GameObject("Goo");
        var zone = go.AddComponent<CleanObjectiveZone>();
        if (withTrigger)
        {
            zone.zoneTrigger = go.AddComponent<BoxCollider>();
            zone.zoneTrigger.size = new Vector3(10f, 2f, 10f);
        }
        return zone;
    }

    /// <summary>
    /// A 10 by 10 box-shaped zone, passed by in to every Update call.
    /// </summary>
    static readonly ObjectiveZone Box = new() { Size = new System.Numerics.Vector2(10f, 10f), Box = true };

    // The middle pixel of the 84-pixel goo sprite.
    static byte MiddleAlpha(GooMap goo) => goo.Sprite.texture.GetPixels32()[42 * 84 + 42].a;

    [Fact]
    public void GooIsSampledAgainOnlyAfterTheRefreshOrForANewZone()
    {
        var goo = new GooMap();
        var zone = Zone(true);
        Assert.True(goo.Update(zone, in Box, 0f));
        Assert.Equal(255, MiddleAlpha(goo));

        // Zeroing the sludge does not show at 0.2, but it does by 0.5. So the refresh time falls
        // between those two times.
        zone.sludgeFactor = 0f;
        Assert.True(goo.Update(zone, in Box, 0.2f));
        Assert.Equal(255, MiddleAlpha(goo));
        Assert.True(goo.Update(zone, in Box, 0.5f));
        Assert.Equal(0, MiddleAlpha(goo));

        // A new zone is read at once, inside the old one's refresh time.
        Assert.True(goo.Update(Zone(true), in Box, 0.6f));
        Assert.Equal(255, MiddleAlpha(goo));
    }

    [Fact]
    public void GooGivesUpForGoodAfterAFailure()
    {
        var goo = new GooMap();
        // A later zone that has a trigger still returns false at time 10, so one failure ends
        // sampling for good.
        Assert.False(goo.Update(Zone(false), in Box, 0f));
        Assert.False(goo.Update(Zone(true), in Box, 10f));
    }

    [Fact]
    public void APointedHuntTargetCountsAsPointedAt()
    {
        var pieces = new ObjectivePieces();
        var target = new GameObject("Target").transform;
        var other = new GameObject("Other").transform;
        pieces.HuntTargets.Add(new Piece { Target = target, Kind = PieceKind.Hunt });

        Assert.False(pieces.IsHuntTarget(other, true));
        Assert.True(pieces.IsHuntTarget(target, false));
        Assert.False(pieces.IsPointedAt(target));
        // Asking with true records the target as pointed at, which IsPointedAt then reports.
        // Asking with false did not.
        Assert.True(pieces.IsHuntTarget(target, true));
        Assert.True(pieces.IsPointedAt(target));
    }
}
