/*
 * Checks that Downsample averages each 2x2 block: red values 200, 100, 0 and 0 in the first block
 * give 75.
 */
using SpellBrigadeMinimap.Core;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

public class PixelBufferTests
{
    [Fact]
    public void DownsampleAveragesEachBlock()
    {
        byte[] raw = new byte[4 * 2 * 4];
        raw[0] = 200;
        raw[4] = 100;
        PixelBuffer small = PixelBuffer.Downsample(raw, 4, 2, 2);
        Assert.Equal(2, small.Width);
        Assert.Equal(75, small.GetPixel(0, 0).R);
    }
}
