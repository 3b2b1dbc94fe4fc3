using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AI;
using SpellBrigadeMinimap.Core;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace SpellBrigadeMinimap;

/// <summary>
/// Turns Unity's NavMesh for the current floor into a layout: flood fills spread out over
/// frames, is refreshed with a preview as they run, and is turned into an image with walls at
/// the end. If there is not enough ground to flood at all, the map stays unbuilt and the
/// radar dots view is used instead.
/// </summary>
internal sealed class NavMeshMapper
{
    /// <summary>
    /// Edge length of the mapping grid, in world units. The flood never samples outside this
    /// square.
    /// </summary>
    private const int GridSize = 768;

    /// <summary>One image pixel per world unit.</summary>
    private const float CellSize = 1f;

    /// <summary>How far from a probe's expected height SamplePosition may search for ground.</summary>
    private const float ProbeRange = 3f;

    /// <summary>
    /// How far, horizontally, the ground SamplePosition finds may lie from the probed point
    /// for the cell to count as walkable.
    /// </summary>
    private const float MaxCellOffset = 0.6f;

    /// <summary>
    /// How far from the player the mapping searches for walkable ground on the same level.
    /// </summary>
    private const float SeedSearchRange = 60f;

    /// <summary>
    /// The player's height may differ from the ground by at most this much for it to
    /// count as standing there.
    /// </summary>
    private const float GroundedTolerance = 1.5f;

    /// <summary>Area mask that accepts every NavMesh area (NavMesh.AllAreas).</summary>
    private const int NavMeshAllAreas = -1;

    /// <summary>How long a frame may spend on probes.</summary>
    private const double FrameBudgetMs = 2.0;

    /// <summary>
    /// Probes handed to WalkableFlood.Step per budget check, so each Step call does more work.
    /// </summary>
    private const int ProbesPerSlice = 64;

    /// <summary>Cells of padding around the walkable bounds of the flat map.</summary>
    private const int Padding = 2;

    /// <summary>
    /// Cells of padding around the walkable bounds for the level picture and the scenery scan.
    /// </summary>
    private const int ArtPadding = 12;

    /// <summary>Seconds between preview repaints while the flood is still running.</summary>
    private const float PreviewSeconds = 1f;

    /// <summary>Seconds before a flood that found no walkable ground is dropped for a new seed.</summary>
    private const float RetrySeconds = 2f;

    /// <summary>
    /// Each retry waits at least RetrySeconds after its flood was started, so radar mode comes no
    /// sooner than 10 × 2 = 20 seconds of empty floods.
    /// </summary>
    private const int MaxRetries = 10;

    /// <summary>Width of the game-view screenshot, in pixels.</summary>
    private const int GameViewWidth = 480;

    /// <summary>Share of each edge of a picture left out when measuring its colours.</summary>
    private const float Trim = 0.05f;

    /// <summary>Smallest obstacle, in cells, that the classification keeps.</summary>
    private const int MinObstacleCells = 3;

    /// <summary>Radius, in cells, used to seal gaps in the arena's outer wall.</summary>
    private const int ArenaSealRadius = 2;

    /// <summary>Largest per-channel colour shift the colour match may make.</summary>
    private const float MaxTintShift = 6f;

    /// <summary>Settings for calming busy ground in the level picture.</summary>
    private const int CalmRadius = 5;
    private const float CalmStrength = 0.8f;
    private const float CalmLift = 0.7f;

    /// <summary>Only colliders more than this far above a ground point count as solid scenery over it.</summary>
    private const float SolidHeight = 1f;

    /// <summary>A downward ray starts this far above the ground point.</summary>
    private const float RayStartHeight = 30f;

    /// <summary>
    /// More than this share of the ground cells under scenery means the physics check misfired,
    /// so the mapping falls back to the NavMesh alone.
    /// </summary>
    private const float MaxSolidShare = 0.6f;

    /// <summary>
    /// A non-null edge colour is what marks a tint group as the river in CaptureTints, so RiverBank
    /// also selects the with-and-without-water comparison there.
    /// </summary>
    private static readonly Rgba RiverWater = new(132, 124, 200, 255);
    private static readonly Rgba RiverBank = new(214, 204, 240, 255);

    /// <summary>Every physics layer but layer 5.</summary>
    private const int PhysicsMask = ~(1 << 5);

    /// <summary>How much of a cell solid scenery must cover, seen from above, to mark it solid.</summary>
    private const float SolidCoverage = 0.5f;

    /// <summary>Seconds between paints of the game view onto the map.</summary>
    private const float PaintSeconds = 2.5f;

    private const float PaintMinSamples = 3f;

    private const float OccluderHeight = 4f;

    private const float LiftFloor = 0.8f;

    private const float LiftKeep = 0.3f;

    /// <summary>How much of a cell tinted scenery must cover for the tint to apply there.</summary>
    private const float TintCoverage = 0.3f;

    /// <summary>How strongly scenery tints (lava etc.) follow their colours.</summary>
    private const float TintStrength = 0.85f;

    /// <summary>
    /// Smallest colour difference the river must make to a cell of the level picture to count
    /// as visible there.
    /// </summary>
    private const int RiverMinDiff = 4;

    /// <summary>How strongly the river tint follows its colour.</summary>
    private const float RiverStrength = 0.55f;

    /// <summary>
    /// ProbeNavMesh is static, so the state it reads and writes (_usePhysics, _solidCells,
    /// SolidLayers) is static too and shared by every NavMeshMapper.
    /// </summary>
    private static readonly GroundProbe _probe = ProbeNavMesh;

    public BakedMap? Map { get; private set; }

    private WalkableFlood? _flood;
    private CellClass[]? _classes;

    /// <summary>What the scenery scan found for this level.</summary>
    private SceneryScan? _scenery;

    /// <summary>Probed cells found under solid scenery, for the log.</summary>
    private static int _solidCells;
    private static bool _usePhysics = true;

    /// <summary>Solid cells per physics layer, for the log.</summary>
    private static readonly int[] SolidLayers = new int[32];
    /// <summary>
    /// _rawArt is the capture as taken; _baseArt is the colour-matched copy that every recompose
    /// starts from.
    /// </summary>
    private PixelBuffer? _rawArt;
    private PixelBuffer? _baseArt;
    private List<MapTint>? _tints;
    private ViewPainter? _painter;
    private CropRect _artCrop;

    private sealed class MapTint
    {
        public float[] Cover;
        public Rgba Color;
        public float Strength;
        public Rgba? Edge;
    }

    private static readonly MapPalette FlatPalette = new(
        new Rgba(58, 66, 74, 255),   // obstacles
        new Rgba(253, 248, 206, 255),// walkable ground
        new Rgba(34, 37, 42, 255),   // plain floor
        new Rgba(16, 16, 18, 255));  // wall backing the flat map

    private static readonly MapPalette ArtPalette = new(
        default,                     // obstacles: the picture shows through
        new Rgba(253, 248, 206, 255),// walkable ground
        new Rgba(16, 16, 18, 255),   // plain floor
        new Rgba(16, 16, 18, 255));  // wall

    private float _floodStarted;
    private float _nextPreview;
    private float _nextRetry;
    private float _nextPaint;
    private int _retries;
    private int _probes;
    private double _busyMs;
    private bool _failed;
    private bool _radarLogged;

    /// <summary>Taking or showing the level picture failed; the flat map stays.</summary>
    private bool _artFailed;

    /// <summary>The level picture is on screen.</summary>
    private bool _artShown;

    /// <summary>The matched level picture has been saved to the debug folder for this level.</summary>
    private bool _savedFinal;

    /// <summary>Drop the current map so the next good ground baking rebuilds it.</summary>
    public void Reset()
    {
        // The static probe counters are not cleared here; SeedNear clears them whenever a new
        // flood starts.
        _flood = null;
        _classes = null;
        _scenery = null;
        _rawArt = _baseArt = null;
        _tints = null;
        _painter = null;
        _retries = 0;
        _failed = _radarLogged = _artFailed = _artShown = _savedFinal = false;
        // A physics check switched off for the last level must not carry over to the next one.
        _usePhysics = true;
        Map?.Destroy();
        Map = null;
    }

    /// <summary>
    /// Look for walkable ground near the player and seed this level's flood with it (a player
    /// far from walkable ground simply yields nothing and is looked at again later). A new
    /// flood only starts when there is none yet, and a seed is only added where the flood has
    /// not been.
    /// </summary>
    public void SeedNear(float now, Vector3 near)
    {
        // One NavMesh exception disables mapping for the rest of the level; only Reset clears
        // _failed.
        if (_failed)
        {
            return;
        }

        try
        {
            // Searching sideways as well, not just straight down: the nearest walkable
            // surface need not lie right under the player.
            if (!NavMesh.SamplePosition(near, out NavMeshHit hit, SeedSearchRange, NavMeshAllAreas))
            {
                return;
            }

            Vector3 ground = hit.position;

            // The grid is anchored on the first ground found; later seeds go into the same grid,
            // and a retry or a physics-off redo starts a fresh one.
            if (_flood is null)
            {
                _flood = new WalkableFlood(GridSize, CellSize, ground.x, ground.z);
                _floodStarted = now;
                _nextRetry = now + RetrySeconds;
                _probes = 0;
                _busyMs = 0;
                // Counters restart with each flood, so the share check and the log see only this
                // flood's probes.
                _solidCells = 0;
                Array.Clear(SolidLayers, 0, SolidLayers.Length);
            }

            // Only seed a cell the flood has not reached yet.
            if (_flood.StateAt(ground.x, ground.z) == CellState.Unprocessed)
            {
                _flood.Seed(ground.x, ground.z, ground.y);
            }
        }
        catch (Exception exception)
        {
            // Any exception here sets _failed, after which Tick also does nothing until Reset.
            _failed = true;
            LogOnce.Error("reading the NavMesh (showing radar mode)", exception);
        }
    }

    /// <summary>True when the player stands on mapped walkable ground right now.</summary>
    public bool IsOnGround(Vector3 player)
    {
        // For example, a player at height 3.2 over ground at 2.0 is 1.2 off, within the 1.5
        // tolerance, so counts as grounded.
        return _flood is not null
            && _flood.TryGroundHeight(player.x, player.z, out float ground)
            && Math.Abs(player.y - ground) <= GroundedTolerance;
    }

    /// <summary>
    /// Advance the flood within a per-frame budget, refresh the preview in between, and
    /// classify the result once the flood has nothing left to grow into. Returns true when the
    /// texture was replaced.
    /// </summary>
    public bool Tick(float now, bool viewSettled, Vector3 player)
    {
        if (_failed || _flood is null)
        {
            return false;
        }

        try
        {
            if (!_flood.HasWork)
            {
                // A finished flood with no walkable cells came from a bad seed.
                if (_flood.WalkableCount == 0)
                {
                    RetryOrGiveUp(now);
                    return false;
                }

                // The level picture is shown once it exists and the view has settled.
                if (_rawArt is null || !viewSettled)
                {
                    return false;
                }

                if (!_artShown)
                {
                    // TakePicture clears this flag, so a redone picture is shown again.
                    _artShown = true;
                    // No painting for the next PaintSeconds.
                    _nextPaint = now + PaintSeconds;
                    return ShowArt(player);
                }

                // After that, keep painting the game view onto the map every PaintSeconds.
                if (_painter is not null && Mod.Settings.PaintFromGameView.Value
                    && now >= _nextPaint)
                {
                    _nextPaint = now + PaintSeconds;
                    return PaintGameView(player);
                }

                return false;
            }

            System.Diagnostics.Stopwatch slice = Stopwatch.StartNew();
            // The budget is checked only between Step calls, so a frame can run over FrameBudgetMs
            // by up to one slice of ProbesPerSlice probes.
            while (_flood.HasWork && slice.Elapsed.TotalMilliseconds < FrameBudgetMs)
            {
                _probes += _flood.Step(ProbesPerSlice, _probe);
            }
            _busyMs += slice.Elapsed.TotalMilliseconds;

            if (!_flood.HasWork)
            {
                // For example, 700 solid and 300 walkable cells: 700 > 1000 × 0.6 = 600, so
                // physics is dropped.
                if (_usePhysics && _solidCells > (_flood.WalkableCount + _solidCells) * MaxSolidShare)
                {
                    // Scenery over that much of the ground means the physics check misfired
                    // (an invisible ceiling, say), so don't trust it.
                    Mod.Log.LogWarning(
                        $"{_solidCells} of {_flood.WalkableCount + _solidCells} ground cells are under solid scenery; " +
                        "that looks wrong (an invisible ceiling?), so the map is redone from the NavMesh alone.");
                    _usePhysics = false;
                    // With _flood null, the next SeedNear starts a fresh flood; _usePhysics stays
                    // false until Reset, so that flood uses the NavMesh alone.
                    _flood = null;
                    return false;
                }

                // The order matters: SolidSceneryCells reads _scenery, TakePicture and
                // CaptureTints read _scenery, and ShowArt and Recompose read _classes.
                _scenery = ScanScenery();
                _classes = ClassifyArena(SolidSceneryCells());
                PaintedMap? flat = MapPainter.Paint(_flood, _classes, FlatPalette, Padding);
                // The flat map is the finished minimap until a level picture replaces it (and its
                // debug image).
                DebugImages.Save("4-minimap", flat?.Image!);
                bool replaced = Replace(flat, FilterMode.Bilinear);
                LogFinished(now);
                TakePicture();
                return replaced;
            }

            if (now >= _nextPreview)
            {
                _nextPreview = now + PreviewSeconds;
                // The preview passes no classes, so it shows no obstacles or arena trimming until
                // the flood finishes.
                return Replace(MapPainter.Paint(_flood, null, FlatPalette, Padding), FilterMode.Bilinear);
            }

            return false;
        }
        catch (Exception exception)
        {
            _failed = true;
            LogOnce.Error("building the minimap (showing radar mode)", exception);
            return false;
        }
    }

    /// <summary>
    /// Look at the scenery over the mapped area: solid pieces, tinted ones, rivers and effects.
    /// </summary>
    private SceneryScan? ScanScenery()
    {
        // With no crop there is no scan, so SolidSceneryCells returns null and CaptureTints
        // returns no tints.
        if (!MapPainter.TryCrop(_flood!, ArtPadding, out CropRect crop))
        {
            return null;
        }

        try
        {
            // The crop is in cells and the origin in world units; with CellSize 1, crop.X 100 and
            // OriginX -384 give -284.
            float originX = _flood!.OriginX + (crop.X * CellSize);
            float originZ = _flood.OriginZ + (crop.Y * CellSize);
            return SceneryScan.Run(
                originX, originZ,
                originX + (crop.Width * CellSize), originZ + (crop.Height * CellSize),
                Mod.Settings.ObstacleKeywords.Value,
                Mod.Settings.TintKeywords.Value,
                Mod.Settings.SaveDebugImages.Value);
        }
        catch (Exception exception)
        {
            LogOnce.Error("looking at the scenery", exception);
            return null;
        }
    }

    /// <summary>
    /// The grid cells that solid scenery covers, seen from above, over the full grid; null when
    /// there is none or it cannot be rendered.
    /// </summary>
    private bool[]? SolidSceneryCells()
    {
        if (_scenery is null || _scenery.Solid.Count == 0
            || !MapPainter.TryCrop(_flood!, ArtPadding, out CropRect crop))
        {
            return null;
        }

        try
        {
            // A negative layer means no unused layer exists to isolate the scenery on.
            int layer = LevelSnapshot.FreeLayer();
            if (layer < 0)
            {
                LogOnce.Warn("no-free-layer", "No unused layer to render scenery on; obstacles come from the NavMesh and physics only.");
                return null;
            }

            float ox = _flood!.OriginX + (crop.X * CellSize);
            float oz = _flood.OriginZ + (crop.Y * CellSize);
            float[] cover = LevelSnapshot.OnLayer(
                _scenery.Solid.Select(r => r.gameObject), layer,
                () => LevelSnapshot.CaptureCoverage(ox, oz, crop.Width, crop.Height,
                    CellSize, _flood.MaxHeight, layer));

            int size = _flood.Size;
            // The mask spans the whole grid so its indices match the flood's; crop-relative cells
            // are shifted back by crop.X and crop.Y.
            bool[] solid = new bool[size * size];
            int hits = 0;
            PixelBuffer drawn = new(crop.Width, crop.Height);
            for (int cy = 0; cy < crop.Height; cy++)
            for (int cx = 0; cx < crop.Width; cx++)
            {
                // A cell counts as solid when at least SolidCoverage (half) of it is covered.
                if (cover[(cy * crop.Width) + cx] >= SolidCoverage)
                {
                    solid[((crop.Y + cy) * size) + crop.X + cx] = true;
                    drawn.SetPixel(cx, cy, Rgba.White);
                    hits++;
                }
            }

            DebugImages.Save("0b-solid-scenery", drawn);
            Mod.Log.LogInfo($"Solid scenery covers {hits} cells.");
            return solid;
        }
        catch (Exception exception)
        {
            LogOnce.Error("finding solid scenery", exception);
            return null;
        }
    }

    /// <summary>
    /// Split the map into walkable ground the player could actually reach and the plain
    /// ground outside the arena, using the level's outer wall as a hull.
    /// </summary>
    private CellClass[] ClassifyArena(bool[]? solid)
    {
        bool[]? band = null;
        if (Mod.Settings.TrimOutsideArena.Value)
        {
            band = ArenaFinder.FindOuterBand(_flood!, ArenaSealRadius, out float share, solid, ArenaFinder.DefaultMinArenaCells);
            Mod.Log.LogInfo(band is null
                ? $"No enclosing arena wall found (arena would keep {share:P0}); showing all of the NavMesh."
                : $"Arena walls found: keeping {share:P0} of the NavMesh, the rest is beyond the walls.");
        }

        // Obstacle mask = solid scenery, plus the band beyond the arena walls.
        bool[]? obstacles = band;
        if (solid is not null)
        {
            // The copy keeps the band OR below from changing the solid array; with no solid
            // scenery, the band alone (possibly null) is the mask.
            obstacles = (bool[])solid.Clone();
            if (band is not null)
            {
                for (int i = 0; i < obstacles.Length; i++)
                {
                    obstacles[i] |= band[i];
                }
            }
        }

        var classes = MapPainter.Classify(_flood!, MinObstacleCells, obstacles);
        SaveCellMap(classes, band);
        return classes;
    }

    /// <summary>Debug picture of the cell classes: blue arena band, grey walkable, brown obstacle.</summary>
    private void SaveCellMap(CellClass[] cls, bool[]? band)
    {
        if (!Mod.Settings.SaveDebugImages.Value || !MapPainter.TryCrop(_flood!, Padding, out CropRect crop))
        {
            return;
        }

        PixelBuffer cells = new(crop.Width, crop.Height);
        int size = _flood!.Size;
        for (int cy = 0; cy < crop.Height; cy++)
        for (int cx = 0; cx < crop.Width; cx++)
        {
            int i = ((crop.Y + cy) * size) + crop.X + cx;
            // The band is tested first, so band cells show blue whatever their class.
            Rgba c = band is not null && band[i]
                ? new Rgba(60, 110, 200, 255)
                : cls[i] == CellClass.Walkable ? new Rgba(150, 150, 150, 255)
                : cls[i] == CellClass.Obstacle ? new Rgba(150, 90, 40, 255)
                : Rgba.Clear;
            cells.SetPixel(cx, cy, c);
        }

        DebugImages.Save("0-cells", cells);
    }

    private void RetryOrGiveUp(float now)
    {
        // The seed was on ground that turned out not to be walkable: look for better again
        // shortly.
        if (_retries >= MaxRetries)
        {
            if (!_radarLogged)
            {
                _radarLogged = true;
                Mod.Log.LogWarning("No NavMesh ground found around the player; showing radar mode " +
                                   "(dots without a layout).");
            }

            return;
        }

        // RetrySeconds are counted from when this flood was created in SeedNear.
        if (now < _nextRetry)
        {
            return;
        }

        _retries++;
        // The next seed starts a fresh flood; this one grew nothing useful.
        _flood = null;
    }

    /// <summary>
    /// Take the top-down picture of the level for the art map, and the tint masks with it.
    /// </summary>
    private void TakePicture()
    {
        // Old picture state is cleared first, so a redone map never shows a picture or tints cut
        // for an earlier crop.
        _rawArt = _baseArt = null;
        _tints = null;
        _painter = null;
        _artShown = _savedFinal = false;

        // Once _artFailed is set it stays until Reset, so later floods keep the flat map.
        if (_artFailed || Mod.Settings.Style.Value != MapStyle.Pixelated)
        {
            return;
        }

        if (!MapPainter.TryCrop(_flood!, ArtPadding, out _artCrop))
        {
            return;
        }

        float originX = _flood!.OriginX + (_artCrop.X * CellSize);
        float originZ = _flood.OriginZ + (_artCrop.Y * CellSize);

        try
        {
            Stopwatch watch = Stopwatch.StartNew();
            _rawArt = LevelSnapshot.CaptureLevel(originX, originZ,
                _artCrop.Width, _artCrop.Height, CellSize, _flood.MaxHeight, _scenery?.Effects);
            DebugImages.Save("1-level-picture", _rawArt);
            Mod.Log.LogInfo($"Captured level picture: {_artCrop.Width} x {_artCrop.Height} pixels " +
                            $"in {watch.ElapsedMilliseconds} ms.");
        }
        catch (Exception exception)
        {
            _artFailed = true;
            LogOnce.Error("taking the level picture (keeping the flat map)", exception);
            return;
        }

        // Tints are captured against _artCrop and read _rawArt, so they must follow the capture
        // above.
        _tints = CaptureTints(originX, originZ);
    }

    /// <summary>
    /// Coverage masks of the tinted scenery (lava etc.) and the river, one capture each,
    /// taken once per level.
    /// </summary>
    private List<MapTint> CaptureTints(float originX, float originZ)
    {
        List<MapTint> tints = new();
        if (_scenery is null)
        {
            return tints;
        }

        var groups = new List<(IEnumerable<Renderer> Renderers, string Word, Rgba Color, float Strength, Rgba? Edge)>();
        foreach (SceneryScan.TintGroup tint in _scenery.Tints)
        {
            if (tint.Renderers.Count > 0)
            {
                groups.Add((tint.Renderers, tint.Word, tint.Color, TintStrength, null));
            }
        }

        if (_scenery.Rivers.Count > 0)
        {
            groups.Add((_scenery.Rivers, "river", RiverWater, RiverStrength, RiverBank));
        }

        if (groups.Count == 0)
        {
            return tints;
        }

        try
        {
            int layer = LevelSnapshot.FreeLayer();
            if (layer < 0)
            {
                return tints;
            }

            // This buffer only feeds the debug image.
            PixelBuffer drawn = new(_artCrop.Width, _artCrop.Height);
            foreach (var (renderers, word, color, strength, edge) in groups)
            {
                float[] cover = LevelSnapshot.OnLayer(
                    renderers.Where(r => r != null).Select(r => r!.gameObject),
                    layer,
                    () => LevelSnapshot.CaptureCoverage(originX, originZ,
                        _artCrop.Width, _artCrop.Height, CellSize,
                        _flood!.MaxHeight, layer));

                // Rivers: compare the level picture with one taken without the water, and keep
                // only the cells the water changes by at least RiverMinDiff.
                if (edge is not null)
                {
                    // Effects are passed here as in the first picture, so the two pictures differ
                    // only by the river renderers.
                    var without = new List<Renderer>(renderers);
                    if (_scenery.Effects is not null)
                    {
                        without.AddRange(_scenery.Effects);
                    }

                    PixelBuffer noWater = LevelSnapshot.CaptureLevel(originX, originZ,
                        _artCrop.Width, _artCrop.Height, CellSize, _flood!.MaxHeight, without);
                    DebugImages.Save("1c-without-river", noWater);
                    cover = ArtFilter.VisibleOnly(cover, _rawArt!, noWater, TintCoverage, RiverMinDiff);
                }

                int hits = 0;
                for (int i = 0; i < cover.Length; i++)
                {
                    if (cover[i] >= TintCoverage)
                    {
                        hits++;
                        // The cover is row-major over the crop; with width 300, index 1000 is
                        // pixel (100, 3).
                        drawn.SetPixel(i % _artCrop.Width, i / _artCrop.Width, color);
                    }
                }

                Mod.Log.LogInfo($"Tint '{word}' covers {hits} cells.");
                // Groups that cover nothing are dropped, so Recompose never applies an empty tint.
                if (hits > 0)
                {
                    tints.Add(new MapTint { Cover = cover, Color = color, Strength = strength, Edge = edge });
                }
            }

            DebugImages.Save("1b-tints", drawn);
        }
        catch (Exception exception)
        {
            LogOnce.Error("finding tinted scenery and the river", exception);
        }

        return tints;
    }

    /// <summary>
    /// Match the level picture's colours to what the game view shows right now, start the
    /// view painter and show the art map.
    /// </summary>
    private bool ShowArt(Vector3 player)
    {
        // The raw picture is the fallback, so a failed or skipped match still shows the level
        // picture.
        _baseArt = _rawArt;
        PixelBuffer? view = null;
        Matrix4x4 clipToWorld = default;

        try
        {
            view = LevelSnapshot.CaptureGameView(GameViewWidth, out clipToWorld);
            DebugImages.Save("2-game-view", view);

            if (view is not null)
            {
                ColorStats gameView = ColorMatch.Measure(view, Paintable(view), Trim);
                int size = _flood!.Size;
                ColorStats picture = ColorMatch.Measure(
                    _rawArt!,
                    (x, y) => _classes![((_artCrop.Y + y) * size) + _artCrop.X + x] != CellClass.Unmapped,
                    Trim);
                // Both sides need over 100 measured pixels, or the picture stays unmatched.
                if (gameView.Count > 100 && picture.Count > 100)
                {
                    _baseArt = ColorMatch.Transfer(_rawArt!, picture, gameView, MaxTintShift);
                    Mod.Log.LogInfo($"Matched level picture colours. Picture: {picture}. Game view: {gameView}.");
                }
            }
        }
        catch (Exception exception)
        {
            LogOnce.Error("matching the level picture's colours (showing it unmatched)", exception);
        }

        // The painter's origin is the crop's world corner, the same one the level picture was
        // captured at.
        _painter = new ViewPainter(
            _artCrop.Width, _artCrop.Height,
            _flood!.OriginX + (_artCrop.X * CellSize),
            _flood.OriginZ + (_artCrop.Y * CellSize),
            CellSize);
        if (view is not null && Mod.Settings.PaintFromGameView.Value)
        {
            PaintInto(view, clipToWorld, player);
        }

        return Recompose();
    }

    /// <summary>
    /// Add the newest game view to the painter and re-compose the map. Called as the player
    /// turns around, so walls the first view missed get revealed.
    /// </summary>
    private bool PaintGameView(Vector3 player)
    {
        try
        {
            PixelBuffer? view = LevelSnapshot.CaptureGameView(GameViewWidth, out Matrix4x4 clipToWorld);
            if (view is null)
            {
                return false;
            }

            PaintInto(view, clipToWorld, player);
            return Recompose();
        }
        catch (Exception exception)
        {
            // Without a painter, Tick stops painting, and Recompose leaves out the overlay.
            _painter = null;
            LogOnce.Error("painting the game view onto the minimap", exception);
            return false;
        }
    }

    /// <summary>Paint one game view onto the map, at the height of the ground under the player.</summary>
    private void PaintInto(PixelBuffer view, Matrix4x4 clipToWorld, Vector3 player)
    {
        // Ground height under the player is preferred; the player's own height is used only where
        // the flood has no ground there.
        float groundY = _flood!.TryGroundHeight(player.x, player.z, out float ground)
            ? ground
            : player.y;
        int size = _flood.Size;
        _painter!.AddView(view, clipToWorld, groundY, Paintable(view),
            (cx, cy) => _classes![((_artCrop.Y + cy) * size) + _artCrop.X + cx] != CellClass.Walkable,
            OccluderHeight);
    }

    /// <summary>Whether a game-view pixel may be used: away from the screen edges and the middle
    /// of the screen, and neither too saturated nor too bright.</summary>
    private static Func<int, int, bool> Paintable(PixelBuffer view)
    {
        // For example, a 480 × 270 view rejects a margin of 19.2 × 10.8 pixels and a central
        // circle of radius 67.5.
        float cx = view.Width * 0.5f;
        float cy = view.Height * 0.5f;
        float rMin = view.Height * 0.25f;
        float marginX = view.Width * 0.04f;
        float marginY = view.Height * 0.04f;
        return (x, y) =>
        {
            if (x < marginX || x > view.Width - marginX || y < marginY || y > view.Height - marginY)
            {
                return false;
            }

            // Distances are taken from pixel centres, hence the half-pixel offset.
            float dx = x + 0.5f - cx;
            float dy = y + 0.5f - cy;
            if ((dx * dx) + (dy * dy) < rMin * rMin)
            {
                return false;
            }

            Rgba p = view.GetPixel(x, y);
            int maxChannel = Math.Max(p.R, Math.Max(p.G, p.B));
            int minChannel = Math.Min(p.R, Math.Min(p.G, p.B));
            // A pixel is kept when its channels spread by at most 110 and none exceeds 235.
            return maxChannel - minChannel <= 110 && maxChannel <= 235;
        };
    }

    /// <summary>Composite the base picture with the painted views and filters and swap it in.</summary>
    private bool Recompose()
    {
        try
        {
            // Each recompose starts from the base picture, so filters never stack up across
            // repaints.
            PixelBuffer art = _baseArt!;
            if (_painter is not null)
            {
                PixelBuffer mask = _painter.Result(PaintMinSamples);
                art = ArtFilter.Overlay(art, mask);
            }

            art = ArtFilter.CalmGrass(art, CalmRadius, CalmStrength, CalmLift);
            if (Mod.Settings.LiftDarkGround.Value)
            {
                int size = _flood!.Size;
                art = ArtFilter.LiftShadows(art,
                    (x, y) => _classes![((_artCrop.Y + y) * size) + _artCrop.X + x] == CellClass.Walkable,
                    LiftFloor, LiftKeep);
            }

            // Tints come after calming and lifting, so their colours are not changed by those
            // filters.
            if (_tints is not null)
            {
                foreach (MapTint tint in _tints)
                {
                    art = ArtFilter.Tint(art, tint.Cover, TintCoverage, tint.Color, tint.Strength, tint.Edge);
                }
            }

            PaintedMap image = MapPainter.PaintArt(
                _flood!, _classes!, art, ArtPalette, _artCrop, Mod.Settings.HighlightObstacles.Value);
            // Debug images are saved for the first composite of each picture only.
            if (!_savedFinal)
            {
                _savedFinal = true;
                DebugImages.Save("3-level-picture-matched", art);
                DebugImages.Save("4-minimap", image.Image);
            }

            return Replace(image, FilterMode.Point);
        }
        catch (Exception exception)
        {
            // The current Map is left as it was, and later floods skip the level picture.
            _artFailed = true;
            LogOnce.Error("showing the level picture (keeping the flat map)", exception);
            return false;
        }
    }

    /// <summary>
    /// A null painting keeps the current map; otherwise the new texture is built before the old one
    /// is destroyed, so Map never points at a destroyed texture.
    /// </summary>
    private bool Replace(PaintedMap? painted, FilterMode filter)
    {
        if (painted is null)
        {
            return false;
        }

        BakedMap? previous = Map;
        Map = new BakedMap
        {
            Texture = SpriteFactory.ToTexture(painted.Image, filter, false),
            OriginX = painted.OriginX,
            OriginZ = painted.OriginZ,
            WorldWidth = painted.WorldWidth,
            WorldHeight = painted.WorldHeight,
        };
        previous?.Destroy();
        return true;
    }

    private void LogFinished(float now)
    {
        // Bounds are inclusive: MinX 10 and MaxX 19 span 10 cells, 10 world units.
        float worldWidth = (_flood!.MaxX - _flood.MinX + 1) * CellSize;
        float worldHeight = (_flood.MaxY - _flood.MinY + 1) * CellSize;
        // For example, 50 ms over 10,000 probes gives 5.0 µs each.
        double usPerProbe = _probes > 0 ? (_busyMs * 1000.0) / _probes : 0;
        // Solid cells per physics layer, most first.
        string solidByLayer = string.Join(", ", SolidLayers
            .Select((count, layer) => (count, layer))
            .Where(t => t.count > 0)
            .OrderByDescending(t => t.count)
            .Select(t => $"layer {t.layer}: {t.count}"));
        Mod.Log.LogInfo($"Mapped level layout: {_flood.WalkableCount} walkable cells over " +
                        $"{worldWidth:0} x {worldHeight:0} world units; {_solidCells} NavMesh cells " +
                        $"blocked by physics{(_usePhysics ? "" : " (physics check off)")}" +
                        $"{(solidByLayer.Length > 0 ? $" ({solidByLayer})" : "")}; " +
                        $"{_probes} probes ({usPerProbe:0.0} us each), " +
                        $"{_busyMs:0} ms of work spread over {now - _floodStarted:0.0} s.");

        if (_flood.TouchedBorder)
        {
            // Once is enough.
            LogOnce.Warn("map-grid-border",
                $"The level is larger than the {GridSize}-unit mapping grid; its far edges may be cut off.");
        }
    }

    private static bool ProbeNavMesh(float x, float z, float yHint, out float y)
    {
        // The out value is set before any early return, so a failed probe still yields the hint.
        y = yHint;

        // Search for ground near the expected height of this cell.
        Vector3 sample = new(x, yHint, z);
        if (!NavMesh.SamplePosition(sample, out NavMeshHit hit, ProbeRange, NavMeshAllAreas))
        {
            return false;
        }

        Vector3 ground = hit.position;
        float dx = ground.x - x;
        float dz = ground.z - z;

        // Ground found too far off the cell belongs to another cell.
        if ((dx * dx) + (dz * dz) > MaxCellOffset * MaxCellOffset)
        {
            return false;
        }

        y = ground.y;
        // Ground under solid scenery counts as not walkable and is tallied per physics layer for
        // the log.
        if (_usePhysics && UnderSolidScenery(x, z, y, out int hitLayer))
        {
            _solidCells++;
            // A layer is 0 to 31, within the 32 counters.
            SolidLayers[hitLayer]++;
            return false;
        }

        return true;
    }

    /// <summary>
    /// A ground point counts as under solid scenery when a downward ray from RayStartHeight
    /// above it hits a static collider before coming within SolidHeight of the ground.
    /// </summary>
    private static bool UnderSolidScenery(float x, float z, float ground, out int layer)
    {
        layer = 0;
        // The ray reaches 29 of the 30 units down, so it stops SolidHeight (1 unit) above the
        // ground and never hits the ground itself.
        if (!Physics.Raycast(new Vector3(x, ground + RayStartHeight, z), Vector3.down,
            out RaycastHit hit, RayStartHeight - SolidHeight, PhysicsMask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        Collider collider = hit.collider;
        // Unity's null check also catches destroyed colliders.
        if (collider == null || collider.attachedRigidbody != null)
        {
            // Moving bodies are not scenery.
            return false;
        }
        layer = collider.gameObject.layer;
        return true;
    }
}
