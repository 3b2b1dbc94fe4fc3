/*
 * Exercises the drawing core without the game. It covers MapPainter classifying and painting a
 * flooded grid, PixelFont's counter pill, MapMath's panel projection and rim pinning, and
 * IconMask's silhouettes, outlines, statues and average colour.
 */
using System;
using System.Numerics;
using SpellBrigadeMinimap.Core;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

public class MapDrawingTests
{
    /// <summary>
    /// The four colours differ only in red, so every painted class is told apart exactly.
    /// </summary>
    static readonly Rgba Obst = new(1, 0, 0), Walk = new(2, 0, 0), Floor = new(3, 0, 0), Wall = new(4, 0, 0);
    static readonly MapPalette Flat = new(Obst, Walk, Floor, Wall);

    /// <summary>
    /// A 20-cell grid (world -10..10) whose ground is cells 4..15 each way, with a 2 x 2 walled
    /// block at cells 9..10 and a one-cell hole at (14, 14).
    /// </summary>
    static WalkableFlood Arena()
    {
        // Cell centres sit at half units, so |x| < 6 keeps centres -5.5 to 5.5, which are cells 4
        // to 15. The block keeps centres ±0.5, which are cells 9 and 10. The hole at 4.5 is cell
        // 14. Step runs 100 probes per call until no work is left.
        var f = new WalkableFlood(20, 1f, 0f, 0f);
        f.Seed(3.5f, 0.5f, 0f);
        while (f.HasWork)
        {
            f.Step(100, (float x, float z, float hint, out float y) =>
            {
                y = 0f;
                bool block = Math.Abs(x) < 1 && Math.Abs(z) < 1, hole = x == 4.5f && z == 4.5f;
                return Math.Abs(x) < 6 && Math.Abs(z) < 6 && !block && !hole;
            });
        }
        return f;
    }

    [Fact]
    public void WalledBlockIsClassifiedAndPaintedOverTheCrop()
    {
        var f = Arena();
        var mask = new bool[400];
        mask[9 * 20 + 4] = true;   // scenery on the ground's west edge, joined to the outside
        // The 3 is the minimum obstacle size. The 4-cell block qualifies, but the one-cell hole
        // does not.
        CellClass[] cls = MapPainter.Classify(f, 3, mask);
        Assert.Equal(CellClass.Obstacle, cls[9 * 20 + 9]);
        Assert.Equal(CellClass.Walkable, cls[14 * 20 + 14]);   // below minObstacleCells
        Assert.Equal(CellClass.Floor, cls[9 * 20 + 4]);
        Assert.Equal(CellClass.Unmapped, cls[3 * 20 + 3]);

        // With padding 2, cells 4 to 15 grow to 2 to 17, giving 16 pixels and origin -10 + 2 = -8.
        // Pixel (7, 7) is cell (9, 9), inside the block. Pixel (2, 7) is the masked cell (4, 9).
        PaintedMap map = MapPainter.Paint(f, cls, Flat, 2)!;
        Assert.Equal((16, 16), (map.Image.Width, map.Image.Height));
        Assert.Equal((-8f, -8f, 16f, 16f), (map.OriginX, map.OriginZ, map.WorldWidth, map.WorldHeight));
        Assert.Equal(Obst, map.Image.GetPixel(7, 7));
        Assert.Equal(Walk, map.Image.GetPixel(12, 12));
        Assert.Equal(Floor, map.Image.GetPixel(2, 7));
        Assert.Equal(Wall, map.Image.GetPixel(0, 0));

        // The preview has no classes: the block is just not walkable.
        Assert.Equal(Wall, MapPainter.Paint(f, null, Flat, 2)!.Image.GetPixel(7, 7));
        // A flood that was never seeded has nothing to crop, so Paint returns null.
        Assert.Null(MapPainter.Paint(new WalkableFlood(20, 1f, 0f, 0f), null, Flat, 2));
    }

    [Fact]
    public void ArtMapKeepsThePictureAndRimsObstaclesOnlyWhenAsked()
    {
        var f = Arena();
        CellClass[] cls = MapPainter.Classify(f, 3, null);
        // The art encodes each pixel's x and y in red and green, so any copied pixel proves its
        // position.
        Assert.True(MapPainter.TryCrop(f, 2, out CropRect crop));
        var art = new PixelBuffer(crop.Width, crop.Height);
        for (int y = 0; y < art.Height; y++)
            for (int x = 0; x < art.Width; x++)
                art.SetPixel(x, y, new Rgba((byte)x, (byte)y, 99));
        // The obstacle colour is default, with alpha 0, which is why the block shows the art
        // underneath.
        var palette = new MapPalette(default, Walk, Wall, Wall);

        PixelBuffer plain = MapPainter.PaintArt(f, cls, art, palette, crop, false).Image;
        Assert.Equal(art.GetPixel(3, 3), plain.GetPixel(3, 3));   // open ground
        Assert.Equal(art.GetPixel(6, 7), plain.GetPixel(6, 7));   // ground beside the block
        Assert.Equal(art.GetPixel(7, 7), plain.GetPixel(7, 7));   // the block: alpha 0 shows the picture
        Assert.Equal(Wall, plain.GetPixel(0, 0));

        PixelBuffer rimmed = MapPainter.PaintArt(f, cls, art, palette, crop, true).Image;
        Assert.Equal(Walk, rimmed.GetPixel(6, 7));
        // Pixel (6, 6) touches the block's corner at (7, 7) only diagonally, yet it is still
        // rimmed.
        Assert.Equal(Walk, rimmed.GetPixel(6, 6));   // diagonal
        Assert.Equal(art.GetPixel(3, 3), rimmed.GetPixel(3, 3));
    }

    [Fact]
    public void CounterRendersItsDigitsOnAPill()
    {
        Rgba ink = new(253, 248, 206), pill = new(24, 24, 26, 235);
        PixelBuffer img = PixelFont.Render("3/5", 2, ink, pill, 2, 1, 6);
        Assert.Equal((48, 20), (img.Width, img.Height));
        Assert.Equal(Rgba.Clear, img.GetPixel(0, 0));   // rounded corner
        Assert.Equal(pill, img.GetPixel(2, 2));
        Assert.Equal(ink, img.GetPixel(16, 15));   // top-left pixel of the 3, with the top row up
        int inked = 0;
        for (int y = 0; y < img.Height; y++)
            for (int x = 0; x < img.Width; x++)
                if (img.GetPixel(x, y).Equals(ink)) inked++;
        // At scale 2 each lit font cell covers 2 by 2 pixels, hence 4 pixels for every cell lit in
        // "3", "/" and "5".
        Assert.Equal((11 + 6 + 13) * 4, inked);
    }

    [Fact]
    public void PointAheadLandsAboveTheCentreAndWhereTheCameraShowsIt()
    {
        var north = new MapView(new Vector2(10, 20), 0f, 50f, 100f);
        // Here 10 world units north land 20 units up, a scale of 2 for this view.
        Assert.Equal(new Vector2(0, 20), MapMath.WorldToPanel(in north, new Vector2(10, 30)));

        // Camera turned to face east: east is up, north is to the left.
        var east = new MapView(new Vector2(10, 20), 90f, 50f, 100f);
        AssertNear(new Vector2(0, 20), MapMath.WorldToPanel(in east, new Vector2(20, 20)));
        AssertNear(new Vector2(-20, 0), MapMath.WorldToPanel(in east, new Vector2(10, 30)));

        // An east heading points straight up when the camera faces east, and points to -90 degrees
        // when it faces north.
        Assert.Equal(0f, MapMath.HeadingToPanelAngle(new Vector2(1, 0), 90f), 3);
        Assert.Equal(-90f, MapMath.HeadingToPanelAngle(new Vector2(1, 0), 0f), 3);
    }

    [Fact]
    public void PointOffTheMapIsPinnedToTheRimPointingAtIt()
    {
        var p = new Vector2(300, 100);
        float toward = MathF.Atan2(100, 300) * 180f / MathF.PI;
        // (80, 80) is inside the square of half-side 100, but its length of about 113 puts it
        // outside the circle.
        Assert.False(MapMath.IsInside(p, 100) || MapMath.IsInsideCircle(p, 100));
        Assert.True(MapMath.IsInside(new Vector2(80, 80), 100));
        Assert.False(MapMath.IsInsideCircle(new Vector2(80, 80), 100));

        // With an inset of 10, the circle pins the point at radius 90 along its direction. The
        // edge instead scales (300, 100) by 90/300, giving (90, 30).
        MapMath.ClampToCircle(p, 100, 10, out Vector2 at, out float angle);
        AssertNear(Vector2.Normalize(p) * 90, at);
        Assert.Equal(toward, angle, 3);

        MapMath.ClampToEdge(p, 100, 10, out at, out angle);
        AssertNear(new Vector2(90, 30), at);
        Assert.Equal(toward, angle, 3);
    }

    [Fact]
    public void IconBecomesAWhiteOutlinedSilhouette()
    {
        var img = new PixelBuffer(5, 5);
        img.SetPixel(2, 2, new Rgba(200, 0, 0));
        img.SetPixel(0, 0, new Rgba(200, 0, 0, 20));   // a faint shadow, below the cut
        img.SetPixel(4, 4, new Rgba(120, 120, 120));

        PixelBuffer white = IconMask.ToWhite(img, 0.12f, 1.6f);
        Assert.Equal(Rgba.White, white.GetPixel(2, 2));
        Assert.Equal(0, white.GetPixel(0, 0).A);

        var edge = new Rgba(22, 22, 22);
        PixelBuffer outlined = IconMask.Outline(white, 1, edge);
        // A 1-pixel outline grows each side by 1, so 5 becomes 7 and the old (2, 2) moves to (3,
        // 3).
        Assert.Equal((7, 7), (outlined.Width, outlined.Height));
        Assert.Equal(Rgba.White, outlined.GetPixel(3, 3));
        Assert.Equal(edge, outlined.GetPixel(2, 3));
        // Pixel (2, 2) is diagonal to the shape, about 1.41 away, beyond the reach of 1.
        Assert.Equal(0, outlined.GetPixel(2, 2).A);   // beyond the round reach

        Rgba stone = new(168, 172, 182), detail = new(110, 180, 255);
        PixelBuffer statue = IconMask.Statue(img, stone, detail);
        Assert.Equal(detail, statue.GetPixel(2, 2));
        Assert.Equal(stone, statue.GetPixel(4, 4));

        Rgba mean = IconMask.AverageColour(img);
        // Red is (200·255 + 200·20 + 120·255) / 530 = 161.5, giving 161. Green is 120·255 / 530 ≈
        // 57.7, giving 57.
        Assert.Equal((161, 57, 57), (mean.R, mean.G, mean.B));   // weighted by alpha
    }

    static void AssertNear(Vector2 want, Vector2 got)
    {
        // Each axis is compared to 3 decimal places.
        Assert.Equal(want.X, got.X, 3);
        Assert.Equal(want.Y, got.Y, 3);
    }
}
