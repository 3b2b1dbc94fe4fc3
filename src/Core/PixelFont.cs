/*
 * A tiny pixel font for the minimap's numbers: the progress counters ("3/5") and the order numbers
 * over pillars. It knows the digits and the slash, each four font pixels wide and six high, and
 * draws them in one ink colour on a pill with its corners cut off.
 */
namespace SpellBrigadeMinimap.Core
{
    public static class PixelFont
    {
        const int GlyphWidth = 4, GlyphHeight = 6;
        const string Chars = "0123456789/";

        /// <summary>One glyph per character of Chars: six rows from the top, one hex digit each,
        /// its high bit the leftmost pixel.</summary>
        static readonly string[] Glyphs =
        [
            "699996", "262227", "69248F", "E1611E", "AAAF22",
            "F8E11E", "68E996", "F12444", "696996", "699716", "112488",
        ];

        /// <summary>
        /// The text with each font pixel drawn as a <paramref name="scale"/>-square block. Around
        /// the ink the pill leaves <paramref name="outline"/> font pixels on every side, plus
        /// <paramref name="padLeft"/> more on the left (room for an icon), and glyphs stand
        /// <paramref name="gap"/> apart. "3/5" at scale 2 with outline 2 is (6 + 2 × 2) × 2 = 20
        /// pixels high.
        /// </summary>
        public static PixelBuffer Render(string text, int scale, Rgba ink, Rgba pill, int outline, int gap, int padLeft)
        {
            int w = padLeft + 2 * outline + text.Length * GlyphWidth + (text.Length - 1) * gap;
            int h = GlyphHeight + 2 * outline;
            var img = new PixelBuffer(w * scale, h * scale);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // The four corner font pixels stay clear, which rounds the pill.
                    bool corner = (x == 0 || x == w - 1) && (y == 0 || y == h - 1);
                    Fill(img, x, y, scale, corner ? Rgba.Clear : pill);
                }
            }

            for (int c = 0; c < text.Length; c++)
            {
                string rows = Glyphs[Chars.IndexOf(text[c])];
                int left = padLeft + outline + c * (GlyphWidth + gap);
                for (int row = 0; row < GlyphHeight; row++)
                {
                    int bits = "0123456789ABCDEF".IndexOf(rows[row]);
                    for (int col = 0; col < GlyphWidth; col++)
                    {
                        if ((bits & (8 >> col)) != 0)
                        {
                            // Buffer rows count from the bottom, glyph rows from the top.
                            Fill(img, left + col, h - 1 - outline - row, scale, ink);
                        }
                    }
                }
            }
            return img;
        }

        static void Fill(PixelBuffer img, int x, int y, int scale, Rgba c)
        {
            for (int sy = 0; sy < scale; sy++)
            {
                for (int sx = 0; sx < scale; sx++)
                {
                    img.SetPixel(x * scale + sx, y * scale + sy, c);
                }
            }
        }
    }
}
