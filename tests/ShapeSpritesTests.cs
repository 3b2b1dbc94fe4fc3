/*
 * Draws shape sprites and samples single pixels: a disc's white middle, opaque border and clear
 * corner, that every GlyphShape gives different pixel data, and an enemy triangle's white centre,
 * dark rim and clear corner.
 */
using System.Collections.Generic;
using SpellBrigadeMinimap.Core;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

public class ShapeSpritesTests
{
    [Fact]
    public void DiscBandsIntoWhiteBorderAndClear()
    {
        PixelBuffer disc = ShapeSprites.Disc(20, 0.1f);
        Assert.Equal(Rgba.White, disc.GetPixel(10, 10));
        Assert.Equal(20, disc.GetPixel(1, 10).R);
        Assert.Equal(255, disc.GetPixel(1, 10).A);
        Assert.Equal(0, disc.GetPixel(0, 0).A);
    }

    [Fact]
    public void EachGlyphShapeDrawsItsOwnPicture()
    {
        var seen = new HashSet<string>();
        // Base64 of the pixel data turns each picture into a string, so a repeated picture makes
        // the HashSet add return false.
        foreach (GlyphShape shape in System.Enum.GetValues(typeof(GlyphShape)))
            Assert.True(seen.Add(System.Convert.ToBase64String(ShapeSprites.GlyphKind(24, shape).Data)), shape.ToString());
        // Seven distinct pictures, one for each enum value the loop drew.
        Assert.Equal(7, seen.Count);
    }

    [Fact]
    public void EnemyMarkIsWhiteInsideABorder()
    {
        PixelBuffer mark = ShapeSprites.EnemyMark(48, EnemyShape.Triangle);
        Assert.Equal(Rgba.White, mark.GetPixel(24, 24));
        Rgba rim = mark.GetPixel(24, 46);
        Assert.True(rim.A > 0 && rim.R < 60);
        Assert.Equal(0, mark.GetPixel(2, 46).A);
    }
}
