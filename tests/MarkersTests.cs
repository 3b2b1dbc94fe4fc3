using System;
using System.Collections.Generic;
using System.Linq;
using SpellBrigadeMinimap.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

/// <summary>
/// The enemy, objective and pickup markers in the example's level. The player stands at the
/// origin facing north and the map shows 40 units each way, so a world unit is 2.5 panel units
/// and 100 panel units span 96 pixels of the enemy texture.
/// </summary>
[Collection("world")]
public class MarkersTests
{
    static Vector2 P(float x, float z) => new(x * 2.5f, z * 2.5f);

    /// <summary>The images drawn in a pool ("Icons" or "Zones") this frame.</summary>
    static List<Image> Drawn(string pool = "Icons") => UnityEngine.Object.FindObjectsOfType<Canvas>()
        .Where(c => c.name == "SpellBrigadeMinimap").SelectMany(c => c.GetComponentsInChildren<Image>(false))
        .Where(i => i.enabled && i.transform.parent!.name == pool).ToList();

    static Image? At(Sprite sprite, Vector2 at, string pool = "Icons") => Drawn(pool).FirstOrDefault(i =>
        i.sprite == sprite && (i.rectTransform.anchoredPosition - at).magnitude < 0.2f);

    static int RankAt(float x, float z) => World.Field<List<(float X, float Y, int Rank)>>("dotSpots")
        .Single(s => Math.Abs(s.X - (x * 2.5f + 100f) * 0.96f) < 0.1f && Math.Abs(s.Y - (z * 2.5f + 100f) * 0.96f) < 0.1f).Rank;

    static PushObjectiveManager Push(World w) => (PushObjectiveManager)w.Level.Director.ActiveObjective!;

    static ScreenPointer PointerAt(Transform t) => Singleton<ScreenPointerManager>.Instance!.activePointers![t];

    [Fact]
    public void EnemiesShowByRankWithTheBossJellyfishAndPointedOnesOnTheRim()
    {
        using var w = new World();
        w.Frames(3);
        Assert.Equal(0, RankAt(-12f, 12f));            // the swarm
        Assert.Equal(1, RankAt(12f, 2f));              // 40 against 10: big
        Assert.Equal(2, RankAt(14f, -2f));             // 100: heavy
        Assert.Equal(3, RankAt(-14f, -4f));            // the run's elite, at 30
        Assert.Equal(0, RankAt(14f, -6f));             // the jellyfish, ranked by its health
        Assert.Equal(3, World.Field<WorldScanner>("scanner").TrailDots.Count);
        Assert.True(World.Field<PixelBuffer>("dotPixels").GetPixel(132, 76).A > 0);
        Assert.NotNull(At(World.Field<Sprite>("boss"), P(0f, -15f)));
        // The big one the game points at, off the map to the south-west, sits on the rim.
        var pinned = Assert.Single(Drawn(), i => i.sprite == World.Field<Sprite[]>("enemyMarks")[(int)EnemyShape.Triangle]);
        Assert.InRange(pinned.rectTransform.anchoredPosition.magnitude, 75f, 100f);

        w.Set(World.Settings.ShowEnemies, false);
        w.Frames(3);
        Assert.All(World.Field<PixelBuffer>("dotPixels").Data, b => Assert.Equal(0, b));
        Assert.Empty(World.Field<WorldScanner>("scanner").Bosses);
        Assert.DoesNotContain(Drawn(), i => i.sprite == World.Field<Sprite>("boss")
            || World.Field<Sprite[]>("enemyMarks").Contains(i.sprite));
    }

    [Fact]
    public void AnEnemyExactlyAtAThresholdTakesThatRank()
    {
        using var w = new World();
        w.Set(World.Settings.BigEnemyHealth, 4f);
        w.Set(World.Settings.HeavyEnemyHealth, 10f);
        w.Frames(3);
        Assert.Equal(1, RankAt(12f, 2f));
        Assert.Equal(2, RankAt(14f, -2f));
    }

    [Fact]
    public void ObjectivesShowZonePiecesGuidesCounterAndNumberedPillars()
    {
        using var w = new World();
        w.Frames(60);
        Assert.NotNull(At(World.Field<Sprite>("ring"), P(10f, 10f), "Zones"));
        var crate = World.Field<Sprite[]>("pieceSprites")[(int)PieceKind.Crate];
        for (int i = 0; i < 3; i++) Assert.NotNull(At(crate, P(4f + 3f * i, -4f)));
        // Guides: dots from each crate toward the zone.
        Assert.Contains(Drawn(), i => i.sprite == World.Field<Sprite>("disc") && i.rectTransform.sizeDelta.x == 3f);
        var counter = World.Field<List<TextMeshProUGUI>>("counterTexts")[0];
        Assert.True(counter.enabled);
        Assert.Equal("0/3", counter.text);
        // Pillars lit in the order 3, 1, 2 with the first lit: the one to the west is next.
        var numbers = World.Field<Dictionary<int, Sprite>>("orderNumbers");
        for (int i = 0; i < 3; i++)
            Assert.NotNull(At(numbers[(i + 1) % 3 + 1], P(-12f + 4f * i, -8f) + new Vector2(9f, 7.2f)));
        Assert.Contains(Drawn(), i => i.sprite == World.Field<Sprite>("ring")
            && (i.rectTransform.anchoredPosition - P(-12f, -8f)).magnitude < 0.2f);

        w.Set(World.Settings.ShowOrderNumbers, false);
        w.Frames(3);
        Assert.DoesNotContain(Drawn(), i => numbers.ContainsValue(i.sprite!));
        Assert.NotNull(At(World.Field<Sprite>("disc"), P(-12f, -8f)));

        w.Set(World.Settings.ShowObjectives, false);
        w.Frames(3);
        Assert.DoesNotContain(Drawn("Zones"), i => i.sprite == World.Field<Sprite>("ring"));
        Assert.DoesNotContain(Drawn(), i => i.sprite == crate);
        Assert.Null(At(World.Field<Sprite>("disc"), P(-12f, -8f)));
        Assert.False(counter.enabled);
    }

    [Fact]
    public void CountersFallBackToThePixelFontWithoutTheGameFont()
    {
        using var w = new World();
        w.Frames(1);
        UnityEngine.Object.Destroy(GameFont.Font);
        UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().Single(t => t.name == "HudText").gameObject);
        w.Frames(3);
        Assert.NotNull(At(World.Field<Dictionary<string, Sprite>>("counterSprites")["0/3"], new Vector2(0f, 88f)));
        Assert.DoesNotContain(World.Field<List<TextMeshProUGUI>>("counterTexts"), t => t.enabled);

        // A HUD text in a font shows up: within the two-second retry the counter takes it.
        new GameObject("HudText").AddComponent<TextMeshProUGUI>().font = new TMP_FontAsset();
        w.Frames(130);
        Assert.True(World.Field<List<TextMeshProUGUI>>("counterTexts")[0].enabled);
    }

    [Fact]
    public void ObjectiveMarkersBlinkInTheLastTimerWarningSeconds()
    {
        using var w = new World();
        w.Set(World.Settings.UpdatesPerSecond, 0);
        Push(w).timeLimitTimer!.startTime = Time.time - 85f;
        var ring = World.Field<Sprite>("ring");
        HashSet<Color> Tints()
        {
            var tints = new HashSet<Color>();
            for (int f = 0; f < 60; f++)
            {
                w.Frames(1);
                tints.Add(At(ring, P(10f, 10f), "Zones")!.color);
            }
            return tints;
        }
        Assert.Equal(new HashSet<Color> { new(0.36f, 0.62f, 1f, 0.9f), new(1f, 0.22f, 0.16f, 0.9f) }, Tints());
        w.Set(World.Settings.TimerWarningSeconds, 0f);
        Assert.Equal(new HashSet<Color> { new(0.36f, 0.62f, 1f, 0.9f) }, Tints());
    }

    [Fact]
    public void UndiscoveredThingsHideUntilSeenOrPointedAt()
    {
        using var w = new World();
        // A crate moved off screen to the south, and the health pickup beyond the screen's top,
        // with the game's pointers at them not shown.
        var piece = Push(w).spawnedPushables![0].transform;
        piece.position = new Vector3(4f, 0f, -20f);
        var health = UnityEngine.Object.FindObjectsOfType<Transform>().Single(t => t.name == "HealthPickup");
        PointerAt(piece).wasShown = PointerAt(health).wasShown = false;
        var crate = World.Field<Sprite[]>("pieceSprites")[(int)PieceKind.Crate];
        var ring = World.Field<Sprite>("badgeRing");

        w.Set(World.Settings.HideUndiscoveredObjectives, false);
        w.Frames(3);
        Assert.NotNull(At(crate, P(4f, -20f)));
        Assert.NotNull(At(ring, P(-2f, 28f)));

        w.Set(World.Settings.HideUndiscoveredObjectives, true);
        w.Frames(3);
        Assert.Null(At(crate, P(4f, -20f)));
        Assert.Null(At(ring, P(-2f, 28f)));
        Assert.NotNull(At(crate, P(7f, -4f)));          // on screen: found

        // Found by the game's pointer alone, and kept once the pointer goes.
        PointerAt(piece).wasShown = PointerAt(health).wasShown = true;
        w.Frames(15);
        PointerAt(piece).wasShown = PointerAt(health).wasShown = false;
        w.Frames(15);
        Assert.NotNull(At(crate, P(4f, -20f)));
        Assert.NotNull(At(ring, P(-2f, 28f)));
    }

    [Fact]
    public void PickupsShowAsBadgesAndHideWhenOff()
    {
        using var w = new World();
        w.Frames(3);
        var disc = World.Field<Sprite>("disc");
        Assert.Equal(new Color(0.5f, 1f, 0.6f, 1f), Drawn().Last(i => i.sprite == disc
            && (i.rectTransform.anchoredPosition - P(-15f, 15f)).magnitude < 0.2f).color);
        Assert.NotNull(At(World.Field<Sprite>("badgeRing"), P(-2f, 28f)));

        w.Set(World.Settings.ShowPickups, false);
        w.Frames(3);
        Assert.Null(At(disc, P(-15f, 15f)));
        Assert.Null(At(World.Field<Sprite>("badgeRing"), P(-2f, 28f)));
    }
}
