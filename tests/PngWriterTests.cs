/*
 * Encodes a small buffer with PngWriter and reads the bytes back by hand: the signature, the IHDR
 * fields, the IEND checksum, then the IDAT data inflated with ZLibStream and compared row by row
 * with the buffer.
 */
using System;
using System.IO;
using System.IO.Compression;
using SpellBrigadeMinimap.Core;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

public class PngWriterTests
{
    /// <summary>
    /// Reads a big-endian 32-bit value, the byte order PNG uses for chunk lengths and header
    /// fields.
    /// </summary>
    static uint Be(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);

    [Fact]
    public void OutputDecodesToTheSamePixelsTopRowFirst()
    {
        var img = new PixelBuffer(3, 2);
        for (int i = 0; i < img.Data.Length; i++) img.Data[i] = (byte)(i * 7);
        byte[] png = PngWriter.Encode(img);

        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png[..8]);
        Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(png, 12, 4));
        // Width 3, height 2, bit depth 8 and colour type 6, which is RGBA.
        Assert.Equal((3u, 2u, (byte)8, (byte)6), (Be(png, 16), Be(png, 20), png[24], png[25]));
        // IEND has no data, so its CRC-32 is always AE 42 60 82.
        Assert.Equal(0xAE426082u, Be(png, png.Length - 4));

        // IDAT is expected right after IHDR: 8 signature bytes, then 12 bytes of length, type and
        // CRC plus 13 of IHDR data.
        int idat = 8 + 12 + 13;
        Assert.Equal("IDAT", System.Text.Encoding.ASCII.GetString(png, idat + 4, 4));
        var z = new ZLibStream(new MemoryStream(png, idat + 8, (int)Be(png, idat)), CompressionMode.Decompress);
        var raw = new MemoryStream();
        z.CopyTo(raw);
        byte[] rows = raw.ToArray();
        // Each row is one filter byte plus 3 pixels of 4 bytes.
        Assert.Equal(2 * (1 + 12), rows.Length);
        for (int r = 0; r < 2; r++)
        {
            // Filter type 0, and PNG row r is the buffer's row from the top.
            Assert.Equal(0, rows[r * 13]);
            // PNG row r matches buffer row 1 - r, so the buffer keeps its bottom row first.
            Assert.Equal(img.Data.AsSpan((1 - r) * 12, 12).ToArray(), rows.AsSpan(r * 13 + 1, 12).ToArray());
        }
    }
}
