/*
 * Runs NavMeshMapper over the example level inside a World, then reads single pixels of the baked
 * map at known world points. Each setting test bakes the map twice, once with the setting on and
 * once off, and compares the results. The config test points BepInEx at a temporary root so a
 * saved file can be loaded, then puts the old root back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

/// <summary>NavMeshMapper's level map and its settings, over the example's level.</summary>
[Collection("world")]
public class LevelMapTests
{
    /// <summary>
    /// The exact RGB triples the Flat style paints for open ground, obstacles and floor beyond the
    /// arena.
    /// </summary>
    private static readonly (int, int, int) FlatGround = (253, 248, 206), FlatObstacle = (58, 66, 74), FlatFloor = (34, 37, 42);

    /// <summary>Runs frames until the flood is done and on until the level picture shows.</summary>
    private static BakedMap Finish(World w)
    {
        // Waits at most 200 batches of 5 frames for the log line before the last 90 frames. The
        // map is then read from the mapper's private field.
        for (int i = 0; i < 200 && !w.Log.ToString().Contains("Mapped level layout"); i++) w.Frames(5);
        w.Frames(90);
        return World.Field<NavMeshMapper>("mapper").Map!;
    }

    /// <summary>The map's pixel over world (x, z).</summary>
    private static (int R, int G, int B) At(BakedMap m, float x, float z)
    {
        // Floors the offset from the map's origin, one pixel per world unit, to get the pixel.
        // Rows run along z. For example, x = 0 with origin -33 gives column 33.
        int px = (int)Math.Floor(x - m.OriginX), py = (int)Math.Floor(z - m.OriginZ);
        Color32 c = m.Texture.GetPixels32()[py * m.Texture.width + px];
        return (c.r, c.g, c.b);
    }

    /// <summary>
    /// The selector picks a config entry from World.Settings, so one helper serves every
    /// single-setting test. The style is set first.
    /// </summary>
    private static BakedMap Run<T>(Func<MinimapConfig, ConfigEntry<T>> setting, T value, MapStyle style = MapStyle.Pixelated)
    {
        using var w = new World();
        w.Set(World.Settings.Style, style);
        w.Set(setting(World.Settings), value);
        return Finish(w);
    }

    [Fact]
    public void PixelatedAndFlatMapsCoverTheArenaWithTheRocksAsObstacles()
    {
        foreach (var style in new[] { MapStyle.Flat, MapStyle.Pixelated })
        {
            using var w = new World();
            w.Set(World.Settings.Style, style);
            BakedMap m = Finish(w);
            // The baked map is the same object the view holds in its "map" field.
            Assert.Same(m, World.Field<BakedMap>("map"));
            // The flood's walkable cells span -31..31 (cells on the ground's edge count), plus padding.
            int pad = style == MapStyle.Flat ? 2 : 12;
            // For example, Flat pads by 2, giving origin -33 and width 66 both in world units and
            // in pixels.
            Assert.Equal((-31f - pad, -31f - pad, 62f + 2 * pad, 62 + 2 * pad), (m.OriginX, m.OriginZ, m.WorldWidth, m.Texture.width));
            var (ground, rock, boulder) = (At(m, 0f, -5f), At(m, -8f, 6f), At(m, 9f, -7f));
            if (style == MapStyle.Flat)
            {
                Assert.Equal(FlatGround, ground);
                Assert.Equal((FlatObstacle, FlatObstacle), (rock, boulder));
            }
            else
            {
                // The picture's grass leads in green; the rocks' grey does not.
                Assert.True(ground.G > ground.R + 20 && ground.G > ground.B + 20, $"{ground}");
                Assert.True(rock.G < Math.Max(rock.R, rock.B) && boulder.G < Math.Max(boulder.R, boulder.B), $"{rock} {boulder}");
            }
        }
    }

    [Fact]
    public void HighlightObstaclesRimsThemOnlyWhenOn()
    {
        // This point lies 2.5 units west of the rock sampled at (-8, 6). It reads the ground
        // colour only with the setting on.
        Assert.Equal(FlatGround, At(Run(s => s.HighlightObstacles, true), -10.5f, 6f));
        Assert.NotEqual(FlatGround, At(Run(s => s.HighlightObstacles, false), -10.5f, 6f));
    }

    [Fact]
    public void TrimOutsideArenaHidesTheGroundBeyondTheWallOnlyWhenOn()
    {
        // z = 26 lies inside the flood's span, so only trimming turns it to the floor colour.
        Assert.Equal(FlatFloor, At(Run(s => s.TrimOutsideArena, true, MapStyle.Flat), 0f, 26f));
        Assert.Equal(FlatGround, At(Run(s => s.TrimOutsideArena, false, MapStyle.Flat), 0f, 26f));
    }

    [Fact]
    public void ObstacleKeywordsMakeANamedPillarWithoutAColliderAnObstacle()
    {
        // The keywords form a comma-separated list. Adding "Pillar" makes the point (0, 8) an
        // obstacle.
        Assert.Equal(FlatObstacle, At(Run(s => s.ObstacleKeywords, "rock, Pillar", MapStyle.Flat), 0f, 8f));
        Assert.Equal(FlatGround, At(Run(s => s.ObstacleKeywords, "rock", MapStyle.Flat), 0f, 8f));
    }

    [Fact]
    public void ATintKeywordColoursItsBush()
    {
        // Entries take the form keyword:hex colour. A strong blue must leave the bush's pixel led
        // by blue.
        var bush = At(Run(s => s.TintKeywords, "deathbush:2040FF"), -6f, -10f);
        Assert.True(bush.B > bush.G + 80 && bush.B > bush.R + 80, $"{bush}");
    }

    [Fact]
    public void TheOldTintDefaultIsRewrittenOnLoadAndOtherListsKept()
    {
        // Config files are written under the temporary root. The finally block restores the real
        // one.
        string root = Paths.BepInExRootPath;
        Paths.BepInExRootPath = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string Load(string saved)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                // Writes a config with only a [Look] section, then loads it through a fresh
                // Plugin's Config.
                File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), $"[Look]\nTintKeywords = {saved}\n");
                return new MinimapConfig(new Plugin().Config).TintKeywords.Value;
            }
            // Only the exact upper-case text is rewritten. The lower-case form is kept as saved.
            Assert.Equal("deathbush:962434", Load("deathbush:C8343C"));
            Assert.Equal("deathbush:c8343c", Load("deathbush:c8343c"));
        }
        finally { Paths.BepInExRootPath = root; }
    }

    [Fact]
    public void LiftDarkGroundBrightensTheScorchedGroundOnlyWhenOn()
    {
        var on = At(Run(s => s.LiftDarkGround, true), 12f, -14f);
        var off = At(Run(s => s.LiftDarkGround, false), 12f, -14f);
        // The scorched point must gain more than 30 in green with the setting on.
        Assert.True(on.G > off.G + 30, $"{on} {off}");
    }

    [Fact]
    public void PaintFromGameViewRecoloursTheMapFromTheGameView()
    {
        using var w = new World();
        BakedMap picture = Finish(w);
        // The game view's ground turns a blue muted enough to be painted.
        foreach (var r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Where(r => r.name == "Ground"))
            r.sharedMaterial!.color = new Color(0.3f, 0.4f, 0.65f);
        // Counts the pixels where blue beats red by 40 and green by 30.
        int Blue() => World.Field<BakedMap>("map").Texture.GetPixels32().Count(c => c.b > c.r + 40 && c.b > c.g + 30);
        w.Frames(200);
        // With painting off, 200 frames of the recoloured view leave the same map object in place.
        Assert.Same(picture, World.Field<BakedMap>("map"));
        w.Set(World.Settings.PaintFromGameView, true);
        int before = Blue();
        w.Frames(200);
        Assert.True(Blue() > before + 300, $"{before} {Blue()}");
    }

    [Fact]
    public void SaveDebugImagesWritesTheFilesOnlyWhenOn()
    {
        // Three cases: off, Flat on, and Pixelated on. Each style writes its own set of files.
        foreach (var (on, style) in new[] { (false, MapStyle.Pixelated), (true, MapStyle.Flat), (true, MapStyle.Pixelated) })
        {
            using var w = new World();
            w.Set(World.Settings.SaveDebugImages, on);
            w.Set(World.Settings.Style, style);
            string dir = Path.Combine(World.Root, "minimap-debug");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Finish(w);
            string[] written = Directory.Exists(dir) ? Directory.GetFiles(dir).Select(f => Path.GetFileName(f)!).ToArray() : Array.Empty<string>();
            if (!on) Assert.Empty(written);
            else foreach (string name in style == MapStyle.Flat ? new[] { "0-cells.png", "4-minimap.png", "scene-objects.txt" }
                : new[] { "1-level-picture.png", "1b-tints.png", "2-game-view.png", "3-level-picture-matched.png", "4-minimap.png" })
                Assert.Contains(written, f => Regex.IsMatch(f, $@"^\d{{8}}-\d{{6}}-{Regex.Escape(name)}$"));
        }
    }

    [Fact]
    public void AnUnwritableDebugFolderIsLoggedOnceAndTheMapGoesOn()
    {
        using var w = new World();
        w.Set(World.Settings.SaveDebugImages, true);
        string root = Paths.BepInExRootPath;
        Paths.BepInExRootPath = Directory.CreateTempSubdirectory().FullName;
        // A file where the folder should be.
        File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "minimap-debug"), "");
        try
        {
            BakedMap m = Finish(w);
            // Several files fail, yet exactly one log line mentions it. The matching step and the
            // map still complete.
            Assert.Single(w.Log.ToString().Split('\n'), l => l.Contains("saving a debug file"));
            Assert.Contains("Matched level picture colours", w.Log.ToString());
            Assert.Same(m, World.Field<BakedMap>("map"));
        }
        finally { Paths.BepInExRootPath = root; }
    }
}
