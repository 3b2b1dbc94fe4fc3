using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

/// <summary>
/// Teammates, map features, glyphs, rim pointers, the map's layout and HUD avoidance, and the
/// creation hooks, through frames of the example's level. At the start radius of 40 a world unit
/// is 2.5 units on the panel.
/// </summary>
[Collection("world")]
public class MarkersLayoutTests
{
    /// <summary>The minimap's shown images of one of the view's sprites.</summary>
    private static List<Image> Drawn(Sprite sprite) =>
        Object.FindObjectsOfType<Image>().Where(i => i.isActiveAndEnabled && i.sprite == sprite).ToList();

    private static List<Image> Drawn(string sprite) => Drawn(World.Field<Sprite>(sprite));

    private static Sprite FullGlyph => World.Field<Sprite[]>("glyphStones")[Core.ShapeSprites.GlyphBlocks];

    private static bool At(Image i, float x, float y) =>
        Vector2.Distance(i.rectTransform.anchoredPosition, new Vector2(x, y)) < 0.1f;

    /// <summary>The frame's box on the screen: x, y of its bottom left corner, and its side.</summary>
    private static (float X, float Y, float Side) Box()
    {
        var corners = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
        World.Field<RectTransform>("frame").GetWorldCorners(corners);
        return (System.MathF.Round(corners[0].x), System.MathF.Round(corners[0].y), System.MathF.Round(corners[2].x - corners[0].x));
    }

    [Fact]
    public void TeammatesAndGhostsShowOnlyWithTheirSetting()
    {
        using var w = new World();
        w.Frames(4);
        Assert.Contains(Drawn("disc"), i => At(i, 12.5f, 7.5f));
        Assert.True(At(Assert.Single(Drawn("ghost")), -10f, -7.5f));
        w.Set(World.Settings.ShowTeammates, false);
        w.Frames(2);
        Assert.DoesNotContain(Drawn("disc"), i => At(i, 12.5f, 7.5f));
        Assert.Empty(Drawn("ghost"));
    }

    [Fact]
    public void MapFeaturesShowGeyserStatesMovingTornadoesAndPortals()
    {
        using var w = new World();
        w.Frames(150);
        Assert.True(At(Assert.Single(Drawn("burst")), -25f, -35f));
        var portals = Drawn("portal");
        Assert.Contains(portals, i => At(i, -40f, 0f) && i.color.a == 1f);
        Assert.Contains(portals, i => At(i, 40f, 40f) && i.color.a < 0.5f);

        Object.FindObjectOfType<GeyserController>()!.isTriggered = true;
        Object.FindObjectOfType<Al.Fire.Tornado>()!.transform.position = new Vector3(2f, 0f, -4f);
        w.Frames(2);
        Assert.Single(Drawn("burstErupting"));
        Assert.Empty(Drawn("burst"));
        Assert.True(At(Assert.Single(Drawn("tornado")), 5f, -10f));
        w.Frames(320);
        Assert.True(At(Assert.Single(Drawn("burstSpent")), -25f, -35f));

        w.Set(World.Settings.ShowMapFeatures, false);
        w.Frames(2);
        Assert.Empty(new[] { "burstSpent", "portal", "tornado" }.SelectMany(Drawn));
        Assert.Contains("Map features: 1 geysers, 2 portals (1 open), 1 tornadoes, 2 ritual circles.", w.Log.ToString());
    }

    [Fact]
    public void GlyphsShowTheirKindOnlyWithTheirSetting()
    {
        using var w = new World();
        w.Frames(150);
        var glyphs = Drawn(FullGlyph);
        Assert.Equal(2, glyphs.Count);
        Assert.Contains(glyphs, i => At(i, -35f, 20f));
        Assert.Contains(glyphs, i => At(i, -20f, 20f));
        // InvertGravity is the first kind (speed), NullifyDamage the fourth (acid).
        var kinds = World.Field<Sprite[]>("glyphKinds");
        Assert.True(At(Assert.Single(Drawn(kinds[0])), -35f, 20f));
        Assert.True(At(Assert.Single(Drawn(kinds[3])), -20f, 20f));
        w.Set(World.Settings.ShowGlyphs, false);
        w.Frames(2);
        Assert.Empty(Drawn(FullGlyph));
    }

    [Fact]
    public void OffMapFindsPinToTheRimByEdgePointerMode()
    {
        using var w = new World();
        // At a radius of 5 the glyphs and the pieces, all found on screen, lie beyond the map.
        w.Set(World.Settings.MinRadius, 5f);
        w.Set(World.Settings.Radius, 5f);
        var unpointed = ((PushObjectiveManager)w.Level.Director.ActiveObjective!).spawnedPushables![2];
        ScreenPointerManager.Instance!.activePointers!.Remove(unpointed.transform);
        w.Frames(150);
        var crate = World.Field<Sprite[]>("pieceSprites")[(int)PieceKind.Crate];
        // The game's own pointers always pin; the two glyphs and the order objective's three pillars
        // need Objectives, unpointed pieces Everything.
        foreach (var (mode, crates, pins) in new[]
            { (EdgePointerMode.GameOnly, 2, 0), (EdgePointerMode.Objectives, 2, 5), (EdgePointerMode.Everything, 3, 5) })
        {
            w.Set(World.Settings.EdgePointers, mode);
            w.Frames(2);
            // A pinned crate is drawn at 0.8 of its 18 units; the counter's crate is another size.
            Assert.Equal((crates, pins), (Drawn(crate).Count(i => i.rectTransform.sizeDelta.x == 18f * 0.8f), Drawn("pointer").Count));
        }
    }

    [Fact]
    public void LayoutFollowsCornerShapeSizeMarginsAndOpacity()
    {
        using var w = new World();
        w.Set(World.Settings.AvoidGameHud, false);
        w.Set(World.Settings.Corner, ScreenCorner.TopLeft);
        w.Set(World.Settings.Shape, MapShape.Square);
        w.Set(World.Settings.Size, 300f);
        w.Set(World.Settings.Margin, 20f);
        w.Set(World.Settings.BottomOffset, 50f);
        w.Set(World.Settings.Opacity, 0.5f);
        w.Frames(2);
        Assert.Equal((20f, 760f, 300f), Box());
        Assert.True(World.Field<Image>("frameImg").enabled);
        Assert.False(World.Field<Mask>("roundMask").enabled);
        Assert.Equal(0.5f, World.Field<CanvasGroup>("group").alpha);

        // The bottom offset counts in bottom corners only.
        w.Set(World.Settings.Corner, ScreenCorner.BottomLeft);
        w.Set(World.Settings.Shape, MapShape.Round);
        w.Frames(2);
        Assert.Equal((20f, 70f, 300f), Box());
        Assert.True(World.Field<Mask>("roundMask").enabled);
        Assert.True(World.Field<Image>("bezel").enabled);
    }

    [Fact]
    public void MapMovesClearOfAHudPanelInItsCornerAndBack()
    {
        using var w = new World();
        w.Frames(120);
        // The panel reaches 80 px up; the map's home is 46 px up, and it keeps an 8 px gap.
        Assert.Equal((1684f, 88f, 220f), Box());
        w.Level.HudPanel.gameObject.SetActive(false);
        w.Frames(180);
        Assert.Equal(46f, Box().Y);

        w.Set(World.Settings.AvoidGameHud, false);
        w.Level.HudPanel.gameObject.SetActive(true);
        w.Frames(120);
        Assert.Equal(46f, Box().Y);
    }

    /// <summary>Starts the creation hooks afresh, as a new session with these settings would.</summary>
    private static void Reinstall(bool track, string proved)
    {
        if (Mod.Settings == null) new World().Dispose();
        new Harmony("SpellBrigadeMinimap.spawned").UnpatchAll("SpellBrigadeMinimap.spawned");
        foreach (var live in typeof(Spawned).GetFields(BindingFlags.Static | BindingFlags.Public))
            foreach (var flag in new[] { "Hooked", "Broken", "Trusted" })
                live.FieldType.GetField(flag)!.SetValue(live.GetValue(null), false);
        typeof(Spawned).GetField("allTrusted", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, false);
        World.Settings.TrackCreation.Value = track;
        World.Settings.ProvedHooks.Value = proved;
        Spawned.Install();
    }

    private static string GameKey => Application.version + "/" + Application.unityVersion;

    [Fact]
    public void HooksAreProvedByASearchAndRememberedForTheGameVersionOnly()
    {
        Reinstall(true, "");
        try
        {
            int searches = Spawned.Tornadoes.Searches;
            using var w = new World();
            w.Frames(600);
            // Three kinds proved trust the rest: the tornado, tracked from its Awake, is never searched for.
            Assert.Equal(searches, Spawned.Tornadoes.Searches);
            Assert.True(Spawned.Tornadoes.Trusted && Spawned.Circles.Trusted && Spawned.Portals.Trusted);
            string stored = World.Settings.ProvedHooks.Value;
            Assert.StartsWith(GameKey + "|objectives,", stored);
            Assert.Contains("ProvedHooks = " + stored, File.ReadAllText(Path.Combine(World.Root, "config", "SpellBrigadeMinimap.cfg")));

            Reinstall(true, "0.9/other|" + stored.Split('|')[1]);
            Assert.Contains("(0 proved in an earlier session)", w.Log.ToString());
            Assert.False(Spawned.Objectives.Trusted);
            // The three names proved for this version trust every hooked kind at startup.
            Reinstall(true, stored);
            Assert.True(Spawned.Objectives.Trusted && Spawned.Tornadoes.Trusted);
        }
        finally { Reinstall(true, ""); }
    }

    [Fact]
    public void AKindTheHookMissedIsSearchedForInstead()
    {
        Reinstall(true, "");
        using var w = new World();
        // Made without its Awake, so the hook never reports it.
        var missed = new GameObject("MagicCircle").AddComponent<MagicCircle>();
        missed.transform.position = new Vector3(8f, 0f, 8f);
        missed.radius = 2f;
        w.Frames(150);
        Assert.Equal(2, Drawn(FullGlyph).Count);
        w.Frames(300);
        Assert.True(Spawned.Circles.Broken);
        Assert.Contains("glyphs: 1 existed that the creation hook did not report", w.Log.ToString());
        Assert.Equal(3, Drawn(FullGlyph).Count);
    }

    [Fact]
    public void WithTrackCreationOffEveryKindIsSearchedFor()
    {
        Reinstall(false, "");
        try
        {
            int searches = Spawned.Searches;
            using var w = new World();
            w.Frames(150);
            Assert.Equal(2, Drawn("portal").Count);
            Assert.Single(Drawn("tornado"));
            Assert.Equal(2, Drawn(FullGlyph).Count);
            Assert.True(Spawned.Searches >= searches + 5);
        }
        finally { Reinstall(true, ""); }
    }
}
