/*
 * Encodes a PixelBuffer as an 8-bit RGBA PNG for the debug pictures, with no image library: the
 * rows go out unfiltered through zlib, and the chunk checksums are computed here.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SpellBrigadeMinimap.Core
{
    public static class PngWriter
    {
        static readonly uint[] CrcTable = MakeCrcTable();

        public static byte[] Encode(PixelBuffer img)
        {
            int stride = img.Width * 4;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            {
                // PNG rows run top down while the buffer's row 0 is the bottom; each row starts with
                // filter type 0 (none).
                for (int y = img.Height - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    z.Write(img.Data, y * stride, stride);
                }
            }

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)img.Width);
            WriteBigEndian(header, 4, (uint)img.Height);
            header[8] = 8; // bits per channel
            header[9] = 6; // colour type: RGBA
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        /// <summary>Length, type, data, then the CRC-32 of type and data.</summary>
        static void Chunk(Stream s, string type, byte[] data)
        {
            var buf = new byte[12 + data.Length];
            WriteBigEndian(buf, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, buf, 4);
            data.CopyTo(buf, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
                crc = CrcTable[(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
            WriteBigEndian(buf, 8 + data.Length, ~crc);
            s.Write(buf, 0, buf.Length);
        }

        static void WriteBigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        /// <summary>The reflected CRC-32 table for polynomial 0xEDB88320, as PNG specifies.</summary>
        static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
