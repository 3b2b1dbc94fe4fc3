using System;

namespace SpellBrigadeMinimap.Core
{
    /// <summary>Mean and standard deviation of one channel.</summary>
    public readonly struct ChannelStats
    {
        public readonly float Mean;
        public readonly float Std;

        public ChannelStats(float mean, float std)
        {
            Mean = mean;
            Std = std;
        }
    }

    /// <summary>
    /// How one picture's brightness and tint spread, in luma plus two chroma axes rather
    /// than in RGB. Count is how many pixels went into it, so a caller can tell a
    /// measurement with pixels behind it from an empty one.
    /// </summary>
    public readonly struct ColorStats
    {
        public readonly ChannelStats Y;
        public readonly ChannelStats Cb;
        public readonly ChannelStats Cr;
        public readonly int Count;

        public ColorStats(ChannelStats y, ChannelStats cb, ChannelStats cr, int count)
        {
            Y = y;
            Cb = cb;
            Cr = cr;
            Count = count;
        }

        public override string ToString() =>
            $"brightness {Y.Mean:0} (spread {Y.Std:0}), tint Cb {Cb.Mean:0} Cr {Cr.Mean:0}, {Count} px";
    }

    /// <summary>
    /// Moves one picture's brightness and tint onto another's, so art drawn under different
    /// lighting reads as one scene. The work is done in luma plus two chroma axes: the luma
    /// is shifted to the target mean and scaled by the ratio of spreads (clamped), and the
    /// chroma means are shifted toward the target by at most a fixed number of levels.
    /// </summary>
    public static class ColorMatch
    {
        /// <summary>Smallest factor the brightness spread is scaled by.</summary>
        public const float MinContrast = 0.5f;

        /// <summary>
        /// Largest factor the brightness spread is scaled by.
        /// </summary>
        public const float MaxContrast = 2.5f;

        /// <summary>Largest chroma correction, in 8-bit levels.</summary>
        public const float MaxTintShift = 32f;

        /// <summary>
        /// Measures the colour of the opaque pixels passing include() (all opaque pixels when
        /// it is null). With a positive <paramref name="trim"/>, that share of pixels is left
        /// out at each end of the brightness range; trim=0 counts every pixel.
        /// </summary>
        public static ColorStats Measure(PixelBuffer img, Func<int, int, bool> include, float trim)
        {
            var hist = new int[256];
            int n = 0;
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    var p = img.GetPixel(x, y);
                    if (p.A == 0) continue;
                    if (include != null && !include(x, y)) continue;
                    // Luma is an integer in 0..255, so it indexes the histogram directly.
                    hist[Luma(p)]++;
                    n++;
                }

            int low = 0, high = 255;
            if (trim > 0f && n > 0)
            {
                // For example, n = 1000 and trim 0.05 give skip 50. Whole bins are dropped until
                // the running count passes skip, and the bin holding the 51st pixel is kept
                // entire.
                int skip = (int)(n * trim), acc = 0;
                low = 0;
                // Both loops stop at the array ends. A trim that removes everything leaves low
                // above high, so no pixel passes and the result is the default.
                for (; low < 255; low++) { acc += hist[low]; if (acc > skip) break; }
                acc = 0;
                high = 255;
                for (; high > 0; high--) { acc += hist[high]; if (acc > skip) break; }
            }

            double sy = 0, scb = 0, scr = 0, sy2 = 0, scb2 = 0, scr2 = 0;
            int m = 0;
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    var p = img.GetPixel(x, y);
                    if (p.A == 0) continue;
                    if (include != null && !include(x, y)) continue;
                    int l = Luma(p);
                    // The same filters as the first pass apply, so both passes see the same
                    // pixels.
                    if (l < low || l > high) continue;
                    ToYCbCr(p, out float yy, out float cb, out float cr);
                    sy += yy; scb += cb; scr += cr;
                    sy2 += yy * yy; scb2 += cb * cb; scr2 += cr * cr;
                    m++;
                }
            // With no pixels, the default has all means, spreads and Count at zero.
            if (m == 0) return default;
            return new ColorStats(Channel(sy, sy2, m), Channel(scb, scb2, m), Channel(scr, scr2, m), m);
        }

        public static PixelBuffer Transfer(PixelBuffer img, in ColorStats from, in ColorStats to,
                                            float maxTintShift = MaxTintShift)
        {
            // A source with almost no brightness spread is not rescaled.
            float contrast = from.Y.Std < 1f ? 1f : Math.Min(MaxContrast, Math.Max(MinContrast, to.Y.Std / from.Y.Std));
            // Chroma shift toward the target, clamped to maxTintShift either way.
            float dcb = Math.Min(maxTintShift, Math.Max(-maxTintShift, to.Cb.Mean - from.Cb.Mean));
            float dcr = Math.Min(maxTintShift, Math.Max(-maxTintShift, to.Cr.Mean - from.Cr.Mean));
            // For example, Cb means of 10 and 60 give dcb = 32, so the chroma centre moves to 42.
            float cbAt = from.Cb.Mean + dcb, crAt = from.Cr.Mean + dcr;

            var @out = new PixelBuffer(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    var p = img.GetPixel(x, y);
                    ToYCbCr(p, out float yy, out float cb, out float cr);
                    float y2 = (yy - from.Y.Mean) * contrast + to.Y.Mean;
                    // Chroma deviations are scaled by the same contrast as luma, which keeps
                    // saturation proportional.
                    float cb2 = (cb - from.Cb.Mean) * contrast + cbAt;
                    float cr2 = (cr - from.Cr.Mean) * contrast + crAt;
                    // BT.601 full-range YCbCr->RGB, the inverse of ToYCbCr
                    @out.SetPixel(x, y, new Rgba(
                        Byte(y2 + 1.402f * cr2),
                        Byte(y2 - 0.344136f * cb2 - 0.714136f * cr2),
                        Byte(y2 + 1.772f * cb2),
                        p.A));
                }
            return @out;
        }

        static void ToYCbCr(Rgba c, out float y, out float cb, out float cr)
        {
            y = 0.299f * c.R + 0.587f * c.G + 0.114f * c.B;
            // Chroma is centred on zero with no +128 offset, so grey has zero Cb and Cr.
            // Transfer's inverse assumes the same.
            cb = -0.168736f * c.R - 0.331264f * c.G + 0.5f * c.B;
            cr = 0.5f * c.R - 0.418688f * c.G - 0.081312f * c.B;
        }

        /// <summary>
        /// Integer luma is truncated and never exceeds 255, since 255 × 1000 / 1000 = 255.
        /// </summary>
        static int Luma(Rgba c) => (c.R * 299 + c.G * 587 + c.B * 114) / 1000;

        /// <summary>Population mean and standard deviation from a sum and a sum of squares.</summary>
        static ChannelStats Channel(double sum, double sum2, int n)
        {
            double mean = sum / n;
            // Rounding can make the variance slightly negative. The clamp keeps Sqrt from
            // returning NaN.
            double variance = Math.Max(0, sum2 / n - mean * mean);
            return new ChannelStats((float)mean, (float)Math.Sqrt(variance));
        }

        static byte Byte(float v) { return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v))); }
    }
}
