/*
 * Recolourings of the game's own icons for the minimap: a white silhouette that the map tints,
 * the statue's two stone colours, a dark edge around either, and the icon's mean colour for the
 * log. Each returns a new picture and leaves its input as it was.
 */
using System;

namespace SpellBrigadeMinimap.Core
{
    public static class IconMask
    {
        /// <summary>A channel spread (max - min) from which a statue pixel counts as coloured detail.</summary>
        const int DetailSpread = 64;

        /// <summary>
        /// The icon's shape in white. Alpha below <paramref name="cut"/> (0 to 1) drops out, and
        /// what is left is stretched by <paramref name="gain"/>, so faint shadows vanish and soft
        /// edges firm up.
        /// </summary>
        public static PixelBuffer ToWhite(PixelBuffer img, float cut, float gain)
        {
            var @out = new PixelBuffer(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    float a = Math.Clamp((img.GetPixel(x, y).A / 255f - cut) * gain, 0f, 1f);
                    @out.SetPixel(x, y, new Rgba(255, 255, 255, (byte)(a * 255f + 0.5f)));
                }
            }
            return @out;
        }

        /// <summary>
        /// The icon turned to stone: coloured pixels take <paramref name="detail"/>, the rest
        /// <paramref name="stone"/>, each keeping its alpha.
        /// </summary>
        public static PixelBuffer Statue(PixelBuffer img, Rgba stone, Rgba detail)
        {
            var @out = new PixelBuffer(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    Rgba p = img.GetPixel(x, y);
                    int spread = Math.Max(p.R, Math.Max(p.G, p.B)) - Math.Min(p.R, Math.Min(p.G, p.B));
                    Rgba c = spread >= DetailSpread ? detail : stone;
                    @out.SetPixel(x, y, new Rgba(c.R, c.G, c.B, p.A));
                }
            }
            return @out;
        }

        /// <summary>
        /// The picture on a rim of <paramref name="edge"/> reaching <paramref name="width"/> pixels
        /// out from its shape. The result is larger by the width on every side, so the rim is never
        /// cut off; the rim's alpha is the most opaque pixel within reach.
        /// </summary>
        public static PixelBuffer Outline(PixelBuffer img, int width, Rgba edge)
        {
            var @out = new PixelBuffer(img.Width + 2 * width, img.Height + 2 * width);
            for (int y = 0; y < @out.Height; y++)
            {
                for (int x = 0; x < @out.Width; x++)
                {
                    int sx = x - width, sy = y - width, reach = 0;
                    for (int dy = -width; dy <= width; dy++)
                    {
                        for (int dx = -width; dx <= width; dx++)
                        {
                            int nx = sx + dx, ny = sy + dy;
                            if (dx * dx + dy * dy <= width * width
                                && (uint)nx < (uint)img.Width && (uint)ny < (uint)img.Height)
                            {
                                reach = Math.Max(reach, img.GetPixel(nx, ny).A);
                            }
                        }
                    }

                    // The picture goes over the rim ("over" blending).
                    float da = reach * edge.A / (255f * 255f);
                    Rgba s = (uint)sx < (uint)img.Width && (uint)sy < (uint)img.Height ? img.GetPixel(sx, sy) : Rgba.Clear;
                    float sa = s.A / 255f, a = sa + da * (1f - sa);
                    byte Mix(byte sc, byte dc) => a > 0f ? (byte)((sc * sa + dc * da * (1f - sa)) / a + 0.5f) : (byte)0;
                    @out.SetPixel(x, y, new Rgba(Mix(s.R, edge.R), Mix(s.G, edge.G), Mix(s.B, edge.B), (byte)(a * 255f + 0.5f)));
                }
            }
            return @out;
        }

        /// <summary>The mean colour weighted by alpha, so clear pixels don't count, with the mean alpha.</summary>
        public static Rgba AverageColour(PixelBuffer img)
        {
            long r = 0, g = 0, b = 0, a = 0;
            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    Rgba p = img.GetPixel(x, y);
                    r += p.R * p.A;
                    g += p.G * p.A;
                    b += p.B * p.A;
                    a += p.A;
                }
            }
            // A fully clear icon divides by 1 and comes out black.
            long w = Math.Max(1, a);
            return new Rgba((byte)(r / w), (byte)(g / w), (byte)(b / w), (byte)(a / ((long)img.Width * img.Height)));
        }
    }
}
