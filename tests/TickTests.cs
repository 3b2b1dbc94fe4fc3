/*
 * Drives the example level frame by frame through World and checks what Tick does: showing the map
 * only during a run and when enabled, the toggle and zoom keys, the redraw rate, turning with the
 * camera, the host-only objective hotkeys, and hiding after a frame that throws. Each World puts
 * back the settings a test changed when it is disposed, so every test starts from the same config.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

/// <summary>MinimapBehaviour.Tick and its controls, through frames of the example's level.</summary>
[Collection("world")]
public class TickTests
{
    [Fact]
    public void MapShowsOnlyDuringARun()
    {
        using var w = new World();
        // With the RunManager gone the map stays hidden; a fresh one brings it back within two
        // frames, with the player's marker at the centre.
        Object.Destroy(w.Level.Run.gameObject);
        w.Frames(2);
        Assert.False(World.MapShown);
        new GameObject("RunManager").AddComponent<RunManager>();
        w.Frames(2);
        Assert.True(World.MapShown);
        Assert.Equal(Vector2.zero, World.Field<UnityEngine.UI.Image>("you").rectTransform.anchoredPosition);
    }

    [Fact]
    public void ToggleKeyHidesAndShowsAndAnUnknownNameNeverFires()
    {
        using var w = new World();
        w.Frames(2);
        w.Frames(1, "M");
        Assert.False(World.MapShown);
        w.Frames(1, "M");
        Assert.True(World.MapShown);
        // A name that parses to no key matches nothing, so M, the former toggle, no longer hides
        // the map.
        w.Set(World.Settings.ToggleKey, "NotAKey");
        w.Frames(1, "M");
        Assert.True(World.MapShown);
    }

    [Fact]
    public void ZoomKeysStepTheRadiusWithinTheLimits()
    {
        using var w = new World();
        w.Frames(1);
        // From the example's radius of 40 a single zoom-in step gives 32.
        w.Frames(1, "Equals");
        Assert.Equal(32f, World.Field<float>("radius"), 3);
        // Ten more steps would pass below 15, so the radius holds at the lower limit; twenty
        // zoom-out steps likewise stop at 120.
        for (int i = 0; i < 10; i++) w.Frames(1, "Equals");
        Assert.Equal(15f, World.Field<float>("radius"));
        for (int i = 0; i < 20; i++) w.Frames(1, "Minus");
        Assert.Equal(120f, World.Field<float>("radius"));
    }

    [Fact]
    public void ANewRunStartsAtRadiusHeldBetweenTheLimits()
    {
        using var w = new World();
        // A configured radius under the lower limit is clamped up to 15 when the run starts.
        w.Set(World.Settings.Radius, 10f);
        w.Frames(1);
        Assert.Equal(15f, World.Field<float>("radius"));
    }

    [Fact]
    public void EnabledOffKeepsTheMapHidden()
    {
        using var w = new World();
        w.Set(World.Settings.Enabled, false);
        w.Frames(3);
        Assert.False(World.MapShown);
    }

    [Fact]
    public void UpdatesPerSecondLimitsTheRedraws()
    {
        using var w = new World();
        int Redraws()
        {
            var draws = new HashSet<float>();
            for (int i = 0; i < 60; i++)
            {
                w.Frames(1);
                // Each redraw stamps lastRender, so the count of distinct stamps over 60 frames is
                // the count of redraws.
                draws.Add(World.Field<float>("lastRender"));
            }
            return draws.Count;
        }
        w.Set(World.Settings.UpdatesPerSecond, 10);
        Assert.InRange(Redraws(), 9, 11);
        // At 0 the limit is off and every one of the 60 frames redraws.
        w.Set(World.Settings.UpdatesPerSecond, 0);
        Assert.Equal(60, Redraws());
    }

    [Fact]
    public void RotateWithCameraTurnsTheMapAndOffKeepsNorthUp()
    {
        using var w = new World();
        w.Set(World.Settings.UpdatesPerSecond, 0);
        // A camera yawed 30 degrees turns the map root 30 degrees about z; with rotation off it
        // returns to 0.
        w.Level.Camera.transform.rotation = Quaternion.Euler(60f, 30f, 0f);
        w.Frames(2);
        Assert.Equal(30f, World.Field<RectTransform>("mapRoot").localEulerAngles.z, 2);
        w.Set(World.Settings.RotateWithCamera, false);
        w.Frames(2);
        Assert.Equal(0f, World.Field<RectTransform>("mapRoot").localEulerAngles.z, 2);
    }

    [Fact]
    public void ObjectiveHotkeysStartAnObjectiveAsTheHost()
    {
        using var w = new World();
        w.Set(World.Settings.ObjectiveHotkeys, true);
        w.Level.Director.ActiveObjective = null;
        // Ctrl+Shift+R starts a sacrifice objective; Ctrl+Shift+G changes nothing while one is
        // active, and Shift+G without Ctrl starts nothing; once cleared, Ctrl+Shift+G starts a
        // clean objective.
        w.Frames(1, "LeftCtrl+LeftShift+R");
        Assert.IsType<SacrificeObjectiveManager>(w.Level.Director.ActiveObjective);
        w.Frames(1, "LeftCtrl+LeftShift+G");
        Assert.IsType<SacrificeObjectiveManager>(w.Level.Director.ActiveObjective);
        w.Level.Director.ActiveObjective = null;
        w.Frames(1, "LeftShift+G");
        Assert.Null(w.Level.Director.ActiveObjective);
        w.Frames(1, "LeftCtrl+LeftShift+G");
        Assert.IsType<CleanObjectiveManager>(w.Level.Director.ActiveObjective);
    }

    [Fact]
    public void ObjectiveHotkeysDoNothingAsAClientOrWhenOff()
    {
        // As a client, or with the hotkeys setting left at its default, the chord starts nothing.
        using (var w = new World(asClient: true))
        {
            w.Set(World.Settings.ObjectiveHotkeys, true);
            w.Level.Director.ActiveObjective = null;
            w.Frames(1, "LeftCtrl+LeftShift+R");
            Assert.Null(w.Level.Director.ActiveObjective);
        }
        using (var w = new World())
        {
            w.Level.Director.ActiveObjective = null;
            w.Frames(1, "LeftCtrl+LeftShift+R");
            Assert.Null(w.Level.Director.ActiveObjective);
        }
    }

    [Fact]
    public void AFrameThatThrowsHidesTheMapAndLogsOnce()
    {
        using var w = new World();
        w.Frames(2);
        var settings = Mod.Settings;
        // A null Settings makes each frame throw: the map hides and the error is logged once over
        // three failing frames.
        Mod.Settings = null;
        // The finally puts Settings back even if Frames rethrows, so later tests keep their
        // config.
        try { w.Frames(3); }
        finally { Mod.Settings = settings; }
        Assert.False(World.MapShown);
        Assert.Single(w.Log.ToString().Split('\n'), l => l.Contains("drawing the minimap"));
        // With Settings restored the next frame draws and shows the map again.
        w.Frames(1);
        Assert.True(World.MapShown);
    }
}
