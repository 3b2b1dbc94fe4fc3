using System.Numerics;
using SpellBrigadeMinimap.Core;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

public class PictureTests
{
    static PixelBuffer Filled(int w, int h, Rgba c)
    {
        var b = new PixelBuffer(w, h);
        b.Clear(c);
        return b;
    }

    [Fact]
    public void ColorMatchMovesBrightnessOnAndTintAtMostTheShift()
    {
        PixelBuffer grey = Filled(4, 4, new Rgba(100, 100, 100));
        PixelBuffer blue = Filled(4, 4, new Rgba(60, 60, 200));
        ColorStats from = ColorMatch.Measure(grey, null, 0f), to = ColorMatch.Measure(blue, null, 0f);
        Assert.Equal(16, from.Count);
        Rgba p = ColorMatch.Transfer(grey, from, to, 10f).GetPixel(1, 1);
        // The luma lands on the target's 76; Cb moves by the cap of 10, not the full 70.
        Assert.Equal(76f, 0.299f * p.R + 0.587f * p.G + 0.114f * p.B, 0);
        Assert.Equal(18f, p.B - (0.299f * p.R + 0.587f * p.G + 0.114f * p.B), 0);
        Assert.Equal(0, ColorMatch.Measure(grey, (x, y) => false, 0f).Count);
    }

    [Fact]
    public void ColorMatchTrimLeavesOutTheExtremes()
    {
        PixelBuffer img = Filled(10, 10, new Rgba(100, 100, 100));
        img.SetPixel(0, 0, Rgba.White);
        Assert.True(ColorMatch.Measure(img, null, 0f).Y.Mean > 101f);
        Assert.Equal(100f, ColorMatch.Measure(img, null, 0.05f).Y.Mean, 3);
    }

    [Fact]
    public void ArtFiltersOverlayTintAndKeepVisibleCover()
    {
        PixelBuffer under = Filled(3, 3, new Rgba(10, 10, 10));
        var over = new PixelBuffer(3, 3);
        over.SetPixel(1, 1, new Rgba(200, 0, 0, 1));
        PixelBuffer both = ArtFilter.Overlay(under, over);
        Assert.Equal(200, both.GetPixel(1, 1).R);
        Assert.Equal(10, both.GetPixel(0, 1).R);

        // Covered: the left two columns. Column 1 borders uncovered column 2 and takes the edge;
        // column 0 borders only the picture's edge and takes the tint.
        var cover = new float[] { 1, 1, 0, 1, 1, 0, 1, 1, 0 };
        PixelBuffer tinted = ArtFilter.Tint(under, cover, 0.5f, new Rgba(0, 200, 0), 1f, new Rgba(1, 2, 3));
        Assert.Equal(3, tinted.GetPixel(1, 1).B);
        Assert.Equal(200f * (0.75f + 0.5f * 10 / 255f), tinted.GetPixel(0, 1).G, 0);
        Assert.Equal(10, tinted.GetPixel(2, 1).G);

        // Only the centre changed colour; its covered neighbours keep their cover through it only
        // when two of them show, so here just the centre survives.
        PixelBuffer changed = Filled(3, 3, new Rgba(10, 10, 10));
        changed.SetPixel(1, 1, new Rgba(40, 10, 10));
        float[] all = { 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        float[] seen = ArtFilter.VisibleOnly(all, changed, under, 0.5f, 4);
        Assert.Equal(new float[] { 0, 0, 0, 0, 1, 0, 0, 0, 0 }, seen);
    }

    [Fact]
    public void ArtFiltersCalmGrassAndLiftShadows()
    {
        PixelBuffer img = Filled(5, 5, new Rgba(100, 100, 100));
        img.SetPixel(2, 2, new Rgba(50, 150, 50));
        PixelBuffer calm = ArtFilter.CalmGrass(img, 2, 1f, 0f);
        // The green pixel becomes the box mean; grey pixels are left alone with no lift.
        Assert.Equal(98, calm.GetPixel(2, 2).R);
        Assert.Equal(100, calm.GetPixel(0, 0).R);

        PixelBuffer dark = Filled(8, 8, new Rgba(100, 100, 100));
        dark.SetPixel(0, 0, new Rgba(10, 10, 10));
        dark.SetPixel(1, 0, new Rgba(10, 10, 10));
        PixelBuffer lifted = ArtFilter.LiftShadows(dark, (x, y) => y > 0 || x == 0, 0.8f, 0f);
        // Floor 80 with keep 0: the included dark pixel rises to it, the excluded one stays.
        Assert.Equal(80, lifted.GetPixel(0, 0).R);
        Assert.Equal(10, lifted.GetPixel(1, 0).R);
        Assert.Equal(10, ArtFilter.LiftShadows(dark, (x, y) => x < 2 && y < 2, 0.8f, 0f).GetPixel(0, 0).R);
    }

    [Fact]
    public void ViewPainterProjectsPixelsOntoTheirGroundCells()
    {
        // A top-down camera over world x and z 0..10, near plane at y 10, far plane at y 0.
        var clipToWorld = new Matrix4x4(5, 0, 0, 0, 0, 0, 5, 0, 0, -5, 0, 0, 5, 5, 5, 1);
        var view = new PixelBuffer(2, 2);
        view.SetPixel(0, 0, new Rgba(200, 0, 0));
        view.SetPixel(1, 1, new Rgba(0, 200, 0));
        var painter = new ViewPainter(10, 10, 0f, 0f, 1f);
        // The second pixel lands on a blocked cell, so the occluder check drops it.
        Assert.Equal(1, painter.AddView(view, clipToWorld, 0f, null, (cx, cy) => cx == 7, 4f));
        Assert.Equal(1, painter.AddView(view, clipToWorld, 0f, (x, y) => x == 0));
        PixelBuffer result = painter.Result(2f);
        Assert.Equal(new Rgba(200, 0, 0).R, result.GetPixel(2, 2).R);
        Assert.Equal(255, result.GetPixel(2, 2).A);
        Assert.Equal(0, result.GetPixel(7, 7).A);
        Assert.Equal(0, painter.Result(3f).GetPixel(2, 2).A);
    }
}
