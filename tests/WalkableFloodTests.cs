using SpellBrigadeMinimap.Core;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

public class WalkableFloodTests
{
    /// <summary>Floods a 64-cell grid whose cell (x, y) spans world [x, x + 1) x [y, y + 1),
    /// from the seed and then the later seeds, as Tick seeds the player and then the spawn point.</summary>
    static WalkableFlood Flood(System.Func<int, int, bool> walkable, float seedX = 32.5f, float seedZ = 32.5f,
                               params (float X, float Z)[] laterSeeds)
    {
        var f = new WalkableFlood(64, 1f, 32f, 32f);
        f.Seed(seedX, seedZ, 0f);
        foreach (var (x, z) in laterSeeds) f.Seed(x, z, 0f);
        // Ground rises one unit per cell in x, so heights show which cell a probe read.
        GroundProbe probe = (float x, float z, float hint, out float y) =>
        {
            y = x;
            return walkable((int)x, (int)z);
        };
        while (f.HasWork) f.Step(50, probe);
        return f;
    }

    [Fact]
    public void FloodsAWalledRoomAndStopsAtItsWalls()
    {
        // A room of cells 20..29 in both axes; everything else is blocked.
        WalkableFlood f = Flood((x, y) => x >= 20 && x < 30 && y >= 20 && y < 30, 25.5f, 25.5f);
        Assert.Equal(100, f.WalkableCount);
        Assert.Equal((20, 29, 20, 29), (f.MinX, f.MaxX, f.MinY, f.MaxY));
        Assert.Equal(29.5f, f.MaxHeight);
        Assert.False(f.TouchedBorder);
        Assert.Equal(25 * 64 + 25, f.SeedIndex);
        Assert.True(f.TryGroundHeight(21.9f, 22f, out float h));
        Assert.Equal(21.5f, h);
        Assert.Equal(CellState.Blocked, f.StateAt(30.5f, 25f));
        Assert.Equal(CellState.Unprocessed, f.StateAt(40f, 25f));
        Assert.False(f.TryGroundHeight(40f, 25f, out _));
        // Off the grid reads as blocked, so it is never seeded.
        Assert.Equal(CellState.Blocked, f.StateAt(-1f, 25f));
    }

    [Fact]
    public void StepsAtMostTheGivenProbesAndNotesTheBorder()
    {
        var f = new WalkableFlood(8, 1f, 0f, 0f);
        f.Seed(0.5f, 0.5f, 2f);
        float hintSeen = 0;
        GroundProbe probe = (float x, float z, float hint, out float y) => { hintSeen = hint; y = hint; return true; };
        Assert.Equal(1, f.Step(1, probe));
        Assert.Equal(2f, hintSeen);
        Assert.True(f.HasWork);
        int probes = 1;
        while (f.HasWork) probes += f.Step(10, probe);
        Assert.Equal(64, probes);
        Assert.Equal(64, f.WalkableCount);
        Assert.True(f.TouchedBorder);
    }

    /// <summary>Open ground over cells 4..59 with a square wall 15 cells out from (32, 32), a
    /// one-cell door in its top side, and walkable ground inside and out.</summary>
    static bool Walled(int x, int y)
    {
        if (x < 4 || x > 59 || y < 4 || y > 59) return false;
        int ring = System.Math.Max(System.Math.Abs(x - 32), System.Math.Abs(y - 32));
        return ring != 15 || (x == 32 && y == 47);
    }

    [Fact]
    public void ArenaFinderMarksTheBandOutsideAWalledArena()
    {
        WalkableFlood f = Flood(Walled);
        bool[] band = ArenaFinder.FindOuterBand(f, 2, out float kept);
        Assert.NotNull(band);
        // 841 cells inside plus the door stay; the 2175 outside are the band.
        Assert.Equal(842f / 3017f, kept, 4);
        Assert.True(band[5 * 64 + 5]);
        Assert.True(band[32 * 64 + 50]);
        Assert.False(band[f.SeedIndex]);
        Assert.False(band[40 * 64 + 40]);
        Assert.False(band[47 * 64 + 32]);
        Assert.False(band[32 * 64 + 47]);
    }

    [Fact]
    public void ArenaFinderRefusesOpenGroundAndTooFewCells()
    {
        // With no wall the outside reaches the player's cell.
        Assert.Null(ArenaFinder.FindOuterBand(Flood((x, y) => x >= 4 && x <= 59 && y >= 4 && y <= 59), 2, out _));
        // The walled arena keeps 28%; extra blocked cells inside push that under MinKept, and too
        // few cells remain to count as an arena.
        var alsoBlocked = new bool[64 * 64];
        for (int y = 20; y < 45; y++)
        for (int x = 20; x < 45; x++)
            alsoBlocked[y * 64 + x] = (x, y) != (32, 32);
        Assert.Null(ArenaFinder.FindOuterBand(Flood(Walled), 2, out float kept, alsoBlocked));
        Assert.True(kept < ArenaFinder.MinKept);
        Assert.NotNull(ArenaFinder.FindOuterBand(Flood(Walled), 2, out _, alsoBlocked, minArenaCells: 100));
        // The player seeded outside the wall, then the spawn point inside: the band holds the player.
        Assert.Null(ArenaFinder.FindOuterBand(Flood(Walled, 5.5f, 5.5f, (32.5f, 32.5f)), 2, out _));
    }
}
