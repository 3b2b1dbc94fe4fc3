using System;
using System.Collections.Generic;

namespace SpellBrigadeMinimap.Core
{
    /// <summary>
    /// Colour treatments for the map art. Each one turns one picture into a new one and
    /// leaves the input untouched.
    /// </summary>
    public static class ArtFilter
    {
        /// <summary>
        /// Pulls green-dominant pixels toward their box-mean neighbourhood (by
        /// <paramref name="strength"/>) and pushes the other pixels away from it (by
        /// <paramref name="lift"/>). The box mean is read from summed-area tables of the input.
        /// </summary>
        public static PixelBuffer CalmGrass(PixelBuffer img, int radius, float strength, float lift)
        {
            // The tables carry an extra zero row and column (width w + 1). This lets box sums at
            // x0 = 0 or y0 = 0 read index 0 without a branch.
            int w = img.Width, h = img.Height, sw = w + 1;
            // Each table holds one channel. The tables use long because 255 times the pixel count
            // exceeds int beyond about 8.4 million pixels.
            var red = new long[sw * (h + 1)];
            var green = new long[sw * (h + 1)];
            var blue = new long[sw * (h + 1)];

            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var p = img.GetPixel(x, y);
                    int at = (y + 1) * sw + x + 1, left = (y + 1) * sw + x, up = y * sw + x + 1, both = y * sw + x;
                    // Each entry is the channel total over the rectangle from (0,0) to (x,y)
                    // inclusive.
                    red[at] = p.R + red[up] + red[left] - red[both];
                    green[at] = p.G + green[up] + green[left] - green[both];
                    blue[at] = p.B + blue[up] + blue[left] - blue[both];
                }

            var @out = new PixelBuffer(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int x0 = Math.Max(0, x - radius), x1 = Math.Min(w - 1, x + radius);
                    int y0 = Math.Max(0, y - radius), y1 = Math.Min(h - 1, y + radius);
                    // The box is clipped at the picture edge, so n shrinks. With radius 2 at a
                    // corner, n is 9 rather than 25.
                    float n = (x1 - x0 + 1) * (y1 - y0 + 1);
                    int br = (y1 + 1) * sw + x1 + 1, bl = y0 * sw + x1 + 1, tr = (y1 + 1) * sw + x0, tl = y0 * sw + x0;
                    // The box total is br − bl − tr + tl, the usual summed-area difference.
                    float ar = (red[br] - red[bl] - red[tr] + red[tl]) / n;
                    float ag = (green[br] - green[bl] - green[tr] + green[tl]) / n;
                    float ab = (blue[br] - blue[bl] - blue[tr] + blue[tl]) / n;

                    var px = img.GetPixel(x, y);
                    // Greenness is how far G exceeds the larger of R and B, less 2, mapped over 12
                    // levels into 0..1. For example, G 110 against 100 gives 0.667, and the
                    // smoothstep below turns that into 0.741. Green must lead by 14 or more for
                    // the full weight.
                    float excess = Math.Max(0f, Math.Min(1f, (px.G - Math.Max(px.R, px.B) - 2f) / 12f));
                    float g = excess * excess * (3f - 2f * excess);
                    // A fully green pixel is only pulled toward the mean. A pixel with no green
                    // lead is only pushed away from it by lift.
                    float pull = g * strength, push = (1f - g) * lift;
                    @out.SetPixel(x, y, new Rgba(
                        Byte(px.R + (ar - px.R) * pull + (px.R - ar) * push),
                        Byte(px.G + (ag - px.G) * pull + (px.G - ag) * push),
                        Byte(px.B + (ab - px.B) * pull + (px.B - ab) * push), px.A));
                }
            return @out;
        }

        /// <summary>
        /// Puts one picture over another of the same size: wherever the over picture has any
        /// alpha its pixel wins, elsewhere the under picture shows.
        /// </summary>
        public static PixelBuffer Overlay(PixelBuffer under, PixelBuffer over)
        {
            if (under.Width != over.Width || under.Height != over.Height)
                throw new ArgumentException("pictures must be the same size", nameof(over));
            var @out = new PixelBuffer(under.Width, under.Height);
            for (int y = 0; y < under.Height; y++)
                for (int x = 0; x < under.Width; x++)
                {
                    var top = over.GetPixel(x, y);
                    // Any nonzero alpha takes the over pixel as it is. There is no blending, so
                    // partial alpha is copied unchanged.
                    @out.SetPixel(x, y, top.A > 0 ? top : under.GetPixel(x, y));
                }
            return @out;
        }

        /// <summary>
        /// Lifts dark pixels among those passing <paramref name="include"/> toward the average
        /// colour of the mid-bright included pixels. The floor is
        /// <paramref name="floorFraction"/> of the 75th-percentile brightness; keep=0 lifts a
        /// pixel to the floor, larger values keep part of its shadow. Fewer than 16 included
        /// pixels leave the picture as it is.
        /// </summary>
        public static PixelBuffer LiftShadows(PixelBuffer img, Func<int, int, bool> include, float floorFraction, float keep)
        {
            int w = img.Width, h = img.Height;
            var @out = new PixelBuffer(w, h);
            var lumas = new List<float>();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var p = img.GetPixel(x, y);
                    // The copy is made first, so excluded pixels and both early returns yield an
                    // unchanged picture.
                    @out.SetPixel(x, y, p);
                    if (include(x, y)) lumas.Add(Luma(p));
                }
            if (lumas.Count < 16) return @out;
            lumas.Sort();

            // Brightness at a fraction of the sorted included pixels.
            float At(float q) => lumas[(int)(q * (lumas.Count - 1))];
            float floor = floorFraction * At(0.75f);
            float lo = At(0.6f), hi = At(0.9f);
            double sr = 0, sg = 0, sb = 0;
            int n = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (!include(x, y)) continue;
                    var p = img.GetPixel(x, y);
                    float l = Luma(p);
                    // Only pixels between the 60th and 90th percentile of brightness feed the
                    // average colour.
                    if (l < lo || l > hi) continue;
                    sr += p.R; sg += p.G; sb += p.B; n++;
                }
            if (n == 0) return @out;
            float mr = (float)(sr / n), mg = (float)(sg / n), mb = (float)(sb / n);
            float average = mr * 0.299f + mg * 0.587f + mb * 0.114f;

            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (!include(x, y)) continue;
                    var p = img.GetPixel(x, y);
                    float l = Luma(p);
                    // A pixel is skipped unless the average is more than 1 above its luma. This
                    // keeps the divisor below positive and not tiny.
                    if (l >= floor || average <= l + 1f) continue;
                    // For example, floor 100, luma 40 and keep 0.25 give a target of 100 − 60 ×
                    // 0.25 = 85.
                    float target = floor - (floor - l) * keep;
                    // Luma is linear in RGB, so mixing by g lands the pixel's luma on the target
                    // unless clamped. With an average of 150: g = (85 − 40) / (150 − 40) ≈ 0.41.
                    float g = Math.Max(0f, Math.Min(1f, (target - l) / (average - l)));
                    @out.SetPixel(x, y, new Rgba(
                        Byte(p.R + (mr - p.R) * g), Byte(p.G + (mg - p.G) * g), Byte(p.B + (mb - p.B) * g), p.A));
                }
            return @out;
        }

        /// <summary>
        /// Keeps the coverage only where drawing with and without the covered object makes a
        /// visible difference: a covered pixel stays if its own colour changed by at least
        /// <paramref name="minDiff"/> in some channel, or if at least two of its four
        /// neighbours did. Pixels below <paramref name="minCoverage"/> come out as zero.
        /// </summary>
        public static float[] VisibleOnly(float[] cover, PixelBuffer with, PixelBuffer without, float minCoverage, int minDiff)
        {
            int w = with.Width, h = with.Height;
            if (cover.Length != w * h || without.Width != w || without.Height != h)
                throw new ArgumentException("coverage and pictures must be the same size");

            var shows = new bool[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    // Pixels below minCoverage stay false here and zero in the result.
                    if (cover[i] < minCoverage) continue;
                    var a = with.GetPixel(x, y);
                    var b = without.GetPixel(x, y);
                    int diff = Math.Max(Math.Abs(a.R - b.R), Math.Max(Math.Abs(a.G - b.G), Math.Abs(a.B - b.B)));
                    shows[i] = diff >= minDiff;
                }

            // Positions outside the picture count as not showing.
            bool Shows(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && shows[y * w + x];
            var @out = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (cover[i] < minCoverage) continue;
                    int neighbours = (Shows(x - 1, y) ? 1 : 0) + (Shows(x + 1, y) ? 1 : 0)
                                   + (Shows(x, y - 1) ? 1 : 0) + (Shows(x, y + 1) ? 1 : 0);
                    // The neighbour rule keeps covered pixels whose own colour happens to match
                    // with and without the object.
                    if (shows[i] || neighbours >= 2) @out[i] = cover[i];
                }
            return @out;
        }

        /// <summary>
        /// Tints the pixels whose coverage is at least <paramref name="minCoverage"/> toward
        /// <paramref name="color"/>, shaded by the pixel's own brightness; other pixels keep
        /// their colour. When an <paramref name="edge"/> is given, a covered pixel next to an
        /// uncovered one inside the picture is drawn in that colour outright, so the area gets
        /// an outline; the picture's border does not count as uncovered.
        /// </summary>
        public static PixelBuffer Tint(PixelBuffer img, float[] coverage, float minCoverage, Rgba color, float strength, Rgba? edge)
        {
            int w = img.Width, h = img.Height;
            if (coverage.Length != w * h) throw new ArgumentException("one coverage value per pixel", nameof(coverage));
            // Positions outside the picture count as covered, so the picture border never draws an
            // outline.
            bool Covered(int x, int y) => x < 0 || y < 0 || x >= w || y >= h || coverage[y * w + x] >= minCoverage;

            var @out = new PixelBuffer(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var px = img.GetPixel(x, y);
                    if (coverage[y * w + x] < minCoverage) { @out.SetPixel(x, y, px); continue; }
                    if (edge != null && (!Covered(x - 1, y) || !Covered(x + 1, y) || !Covered(x, y - 1) || !Covered(x, y + 1)))
                    {
                        var e = edge.Value;
                        @out.SetPixel(x, y, new Rgba(e.R, e.G, e.B, px.A));
                        continue;
                    }
                    // shade runs from 0.75 for black to 1.25 for white. Bright pixels can push a
                    // channel past 255, which Byte clamps.
                    float shade = 0.75f + 0.5f * Luma(px) / 255f;
                    @out.SetPixel(x, y, new Rgba(
                        Byte(px.R + (color.R * shade - px.R) * strength),
                        Byte(px.G + (color.G * shade - px.G) * strength),
                        Byte(px.B + (color.B * shade - px.B) * strength), px.A));
                }
            return @out;
        }

        static float Luma(Rgba c) => c.R * 0.299f + c.G * 0.587f + c.B * 0.114f;
        /// <summary>
        /// The value is rounded to the nearest integer, then clamped into 0..255.
        /// </summary>
        static byte Byte(float v) { return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v))); }
    }
}
