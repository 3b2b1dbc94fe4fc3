/*
 * Turns each minimap icon into a PixelBuffer. It passes a colour function of u and v, which run
 * from 0 to 1 across the cell, to Render, which supersamples it and averages the samples by alpha.
 * Most shapes come from a boolean inside-test that is called once to clip and again at small
 * offsets, so points whose neighbours fall outside become a border band; Outlined packages that
 * pattern. Shared distance helpers build the tests, and several tuning constants are reused across
 * unrelated shapes. Pill alone samples in pixel units, so it can be wider than it is tall.
 */
using System;

namespace SpellBrigadeMinimap.Core
{
    // Procedural minimap sprites. Each shape is a test over the unit cell, sampled 4x4 per pixel so its edges anti-alias.
    // Outlined shapes get a near-black border wherever a small step leaves the shape.
    public static class ShapeSprites
    {
        const int Samples = 4; // 4x4 sub-samples per pixel gives 17 levels of coverage, so edges anti-alias

        /// <summary>
        /// Besides placing the pointer's disc, this 0.40 is read as a plain size by the boss ring,
        /// skull jaw, chevrons, heal cross, damage glyph and crescent, so changing it reshapes
        /// those too.
        /// </summary>
        public const float PointerDiscV = 0.40f;    // the pointer's disc centre
        /// <summary>
        /// Also serves as the circle enemy mark's radius, the mushroom stalk's left edge and the
        /// lowest tornado strip's height.
        /// </summary>
        public const float PointerDiscRadius = 0.36f;
        /// <summary>
        /// The pointer's tip; with the disc at 0.40 and radius 0.36, the tail reaches 0.58 from the
        /// disc's centre.
        /// </summary>
        public const float PointerTipV = 0.98f;

        static readonly Rgba Border = new(20, 20, 20, 255); // near black
        static readonly Rgba PointerFill = new(24, 24, 26, 235); // the pointer's ink, 92 percent opaque

        static readonly Rgba BezelBlack = new(20, 20, 22, 255); // near black with a hint of blue
        static readonly Rgba RimLight = new(253, 248, 206, 255); // off white.
        public const float BezelRing = 0.05f;          // the outer black ring's thickness
        public const float BezelRimLight = 0.016f; // the rim light's thickness
        /// <summary>
        /// Besides the bezel's shadow width, 0.06 is the outline step for Burst, the glyphs,
        /// Mushroom and Statue, and also the stalk's corner radius and one mushroom spot's radius.
        /// </summary>
        public const float BezelShadow = 0.06f; // the inner shadow's falloff width
        public const float BezelThickness = 0.05f;
        /// <summary>
        /// Read as a plain 0.56 by the ghost's head centre, the upper speed chevron, a tooth gap,
        /// the statue's body top and crack, and a tornado strip.
        /// </summary>
        public const float GlyphInner = 0.56f;

        public static PixelBuffer Disc(int size) => Disc(size, 0.12f);

        /// <summary>
        /// Distance from the centre picks the band: beyond 0.5 is clear, within border of the rim
        /// is the outline, and inside is white. With border 0.1 the outline covers 0.4 &lt; d ≤
        /// 0.5; a border of 0.5 or more leaves no white.
        /// </summary>
        public static PixelBuffer Disc(int size, float border)
        {
            return Render(size, (u, v) =>
            {
                float d = Distance(u, v);
                if (d > 0.5f) return Rgba.Clear;
                if (d > 0.5f - border) return Border;
                return Rgba.White;
            });
        }

        /// <summary>
        /// White only in the band 0.5 - thickness ≤ d ≤ 0.5, with no outline; a thickness of 0.5 or
        /// more fills a whole disc.
        /// </summary>
        public static PixelBuffer Ring(int size, float thickness)
        {
            return Render(size, (u, v) =>
            {
                float d = Distance(u, v);
                return d <= 0.5f && d >= 0.5f - thickness ? Rgba.White : Rgba.Clear;
            });
        }

        // The full cell, in white.
        public static PixelBuffer Square(int size)
        {
            return Render(size, (u, v) => Rgba.White);
        }

        // An arrow with its tip at the top and a notched tail, white with a border, for the player's heading.
        public static PixelBuffer Arrow(int size)
        {
            return Render(size, (u, v) =>
            {
                if (!InArrow(u, v)) return Rgba.Clear;
                // A point stays white only if steps of 0.09 left, right, up and down all stay
                // inside, so the border is about 0.09 wide along every edge.
                return InArrow(u + 0.09f, v) && InArrow(u - 0.09f, v) && InArrow(u, v + 0.09f) && InArrow(u, v - 0.09f) ? Rgba.White : Border;
            });
        }

        // A pointer: a disc joined to a tail whose edges run tangent to it up to a tip, dark inside a white outline.
        public static PixelBuffer Pointer() => Pointer(64);
        public static PixelBuffer Pointer(int size)
        {
            // The outline is the band between the full pointer and one shrunk by inset 0.075; the
            // inner part gets the dark ink.
            return Render(size, (u, v) =>
                InPointer(u, v, 0f) ? InPointer(u, v, 0.075f) ? PointerFill : Rgba.White : Rgba.Clear);
        }
        /// <summary>
        /// Inside-test for the pointer shrunk by inset: a disc of radius 0.36 - inset at (0.5,
        /// 0.40), plus a tail bounded by the two tangent lines from the tip. With inset 0: reach
        /// 0.58, sin ≈ 0.621, cos ≈ 0.784, tangent points at v ≈ 0.623, and the half-width there is
        /// (0.98 - 0.623) × 0.792 ≈ 0.283, which matches the tangent point's x of r·cos.
        /// </summary>
        static bool InPointer(float u, float v, float inset)
        {
            float r = PointerDiscRadius - inset;
            float x = u - 0.5f, y = v - PointerDiscV;
            if (x * x + y * y <= r * r) return true; // the disc
            // Pulling the tip in by 1.6 × inset, about 1 / sin of the tail's half-angle, keeps the
            // outline near the same width along the tail as round the disc.
            float tip = PointerTipV - inset * 1.6f;
            float reach = tip - PointerDiscV;
            // A tip inside the disc leaves no tail, and nothing above the tip counts.
            if (reach <= r || v > tip) return false;
            float sin = r / reach;
            float cos = (float)Math.Sqrt(1f - sin * sin);
            // Below the tangent points the tangent lines run outside the disc, so only the disc
            // test above decides there.
            if (v < PointerDiscV + r * sin) return false; // below the tangent points
            // The tail's half-width grows linearly from 0 at the tip, with slope sin / cos, the
            // tangent of the half-angle.
            float halfWidth = (tip - v) * sin / cos;
            return Math.Abs(x) <= halfWidth;
        }

        public static PixelBuffer Diamond() => Diamond(32, 0.12f);

        /// <summary>
        /// Same banding as Disc but over the diamond distance |u - 0.5| + |v - 0.5|, so the outline
        /// follows the four straight edges.
        /// </summary>
        public static PixelBuffer Diamond(int size, float border)
        {
            return Render(size, (u, v) =>
            {
                float d = Math.Abs(u - 0.5f) + Math.Abs(v - 0.5f);
                if (d > 0.5f) return Rgba.Clear;
                if (d > 0.5f - border) return Border;
                return Rgba.White;
            });
        }

        // A round bezel: a black outer ring, an inner shadow fading in from it, and a light rim along one side.
        public static PixelBuffer Bezel() => Bezel(384);
        public static PixelBuffer Bezel(int size)
        {
            // Outside 0.5 is clear and 0.45 to 0.5 is the solid black ring; inside it, a shadow
            // and a rim light are layered as alpha over transparency.
            return Render(size, (u, v) =>
            {
                float d = Distance(u, v);
                float centreRadius = 0.45f;
                if (d > 0.5f) return Rgba.Clear;
                if (d > centreRadius) return BezelBlack;
                float inset = (centreRadius - d) / BezelShadow;
                // The shadow starts at alpha 0.45 at the ring and fades linearly to none 0.06
                // further in; at d = 0.42, inset 0.5 gives a shadow of 0.225.
                float shadow = inset < 1f ? 0.45f * (1f - inset) : 0f;
                float light = 0f;
                if (d > centreRadius - BezelRimLight)
                {
                    // Smoothstep of t, where t is 1 for v ≤ 0.15 and 0 for v ≥ 0.6, so the light
                    // is at full strength 0.85 on the low-v side and fades out by the middle.
                    float t = Math.Max(0f, Math.Min(1f, (0.6f - v) / 0.45f));
                    light = 0.85f * t * t * (3f - 2f * t);
                }
                // Light is laid over shadow: the combined alpha is light + shadow × (1 - light),
                // and the colour is the rim light scaled by light's share, so shadow-only pixels
                // are black. Shadow 0.45 with no light gives black at alpha 114.
                float combinedA = light + shadow * (1f - light);
                // Near-invisible pixels are dropped, which also keeps the division below from
                // dividing by zero.
                if (combinedA <= 0.004f) return Rgba.Clear;
                float blend = light / combinedA;
                return new Rgba((byte)(RimLight.R * blend), (byte)(RimLight.G * blend), (byte)(RimLight.B * blend), (byte)(255f * combinedA));
            });
        }

        // A spiked burst with a darker centre, outlined.
        public static PixelBuffer Burst(int size)
        {
            // The default colouring: the yellow badge with an amber centre.
            return Burst(size, BurstYellow, BurstCenter);
        }
        public static PixelBuffer Burst(int size, Rgba fill, Rgba center)
        {
            return Render(size, (u, v) =>
            {
                if (!InBurst(u, v)) return Rgba.Clear;
                // A point is border wherever a 0.06 step along an axis or a 0.042 step along a
                // diagonal leaves the burst; 0.042 is 0.06 × 0.7, about the same distance.
                bool clear = InBurst(u + BezelShadow, v) && InBurst(u - BezelShadow, v)
                             && InBurst(u, v + BezelShadow) && InBurst(u, v - BezelShadow)
                             && InBurst(u + 0.042f, v + 0.042f) && InBurst(u - 0.042f, v - 0.042f)
                             && InBurst(u + 0.042f, v - 0.042f) && InBurst(u - 0.042f, v + 0.042f);
                if (!clear) return Border;
                // Points within 0.13 of the centre take the centre colour, and the rest take the
                // fill.
                return Distance(u, v) < 0.13f ? center : fill;
            });
        }
        static bool InBurst(float u, float v)
        {
            float x = u - 0.5f, y = v - 0.5f;
            const double period = Math.PI / 4; // a spike every one - eighth of the circle
            // The edge radius runs from 0.25 to 0.47 with angle. The angle is shifted by half a
            // period and wrapped twice with %, because C#'s % keeps the sign of a negative atan2.
            // t is 1 at 22.5°, 67.5° and so on, giving spike tips, and 0 along the axes and
            // diagonals, giving valleys.
            double t = Math.Abs(((Math.Atan2(y, x) + period / 2) % period + period) % period / period - 0.5) * 2;
            return Distance(u, v) < 0.25f + 0.22f * (float)t;
        }

        // A portal: an upright oval ring, bordered on both sides, over a faint white middle.
        public static PixelBuffer Portal(int size)
        {
            return Render(size, (u, v) =>
            {
                // Dividing by 0.30 and 0.46 turns the oval into a unit circle, so the bands are
                // fractions of its size. The outline runs from 0.88 to 1, the white ring from 0.62
                // to 0.88 and the inner outline from 0.54 to 0.62, with a white middle at alpha
                // 90.
                float x = (u - 0.5f) / 0.30f, y = (v - 0.5f) / 0.46f;
                float d = (float)Math.Sqrt(x * x + y * y);
                if (d > 1f) return Rgba.Clear;
                if (d > 0.88f) return Border;
                if (d > 0.62f) return Rgba.White;
                if (d > 0.54f) return Border;
                return new Rgba(255, 255, 255, 90);
            });
        }

        static readonly Rgba Bone = new(242, 236, 220, 255);
        static readonly Rgba BadgeDark = new(24, 24, 26, 255);

        // The boss badge: a skull on a dark disc inside a ring of the given colour, outlined.
        public static PixelBuffer BossSkull(int size, Rgba ring)
        {
            // From the rim in: clear beyond 0.48, outline from 0.465 to 0.48, the ring colour from
            // 0.40 to 0.465, then the skull on the dark disc.
            return Render(size, (u, v) =>
            {
                float d = Distance(u, v);
                if (d > 0.48f) return Rgba.Clear;
                if (d > 0.465f) return Border;
                if (d > PointerDiscV) return ring;
                // Maps the inner disc onto the skull's own unit coordinates, enlarged by 1 / 0.62
                // ≈ 1.61 and nudged by 0.02 in v; u = 0.81 lands on su = 1.0.
                float su = 0.5f + (u - 0.5f) / 0.62f, sv = 0.5f + (v - 0.5f) / 0.62f + 0.02f;
                if (InSkull(su, sv)) return SkullHole(su, sv) ? BadgeDark : Bone;
                return BadgeDark;
            });
        }

        /// <summary>
        /// The skull's silhouette: a cranium circle of radius 0.30 centred at (0.5, 0.58), joined
        /// to a jaw.
        /// </summary>
        static bool InSkull(float u, float v)
        {
            if (Distance(u, v - 0.08f) < 0.30f)
                return true; // the round cranium
            // The jaw takes the nearest point of the rectangle u 0.40 to 0.60, v 0.27 to 0.39, and
            // keeps points within 0.07 of it, giving a rounded box.
            float cx = Math.Max(PointerDiscV, Math.Min(0.6f, u)), cy = Math.Max(0.27f, Math.Min(0.39f, v));
            float dx = u - cx, dy = v - cy;
            return dx * dx + dy * dy <= 0.07f * 0.07f; // capsule jaw, radius 0.07
        }
        static bool SkullHole(float u, float v)
        {
            // Holes cut from the skull and drawn in the badge's dark colour: the eye sockets have
            // radius 0.085 and sit at u 0.385 and 0.615, v 0.55.
            float leftX = u - 0.385f, rightX = u - 0.615f, dy = v - 0.55f;
            if (leftX * leftX + dy * dy < 0.085f * 0.085f || rightX * rightX + dy * dy < 0.085f * 0.085f)
                return true; // round eye sockets
            if (InTriangle(u, v, 0.5f, 0.45f, 0.455f, 0.37f, 0.545f, 0.37f))
                return true; // triangular nose
            // Three slits 0.03 wide at u 0.44, 0.50 and 0.56, running from v 0.21 to 0.31.
            return v > 0.21f && v < 0.31f && (Math.Abs(u - 0.44f) < 0.015f || Math.Abs(u - 0.50f) < 0.015f || Math.Abs(u - GlyphInner) < 0.015f); // tooth gaps
        }

        // A ghost: a round head over a body with a wavy hem and two dark eyes, outlined.
        static readonly Rgba GlyphStoneLight = new(150, 168, 118, 255);
        static readonly Rgba GlyphStoneDark = new(92, 108, 70, 255);
        static readonly Rgba GlyphSlab = new(98, 116, 78, 240); // mossy grey, slightly translucent
        static readonly Rgba GlyphCrack = new(44, 52, 34, 255);
        public const int GlyphBlocks = 12;      // the stone ring's blocks
        public static PixelBuffer Ghost(int size)
        {
            return Render(size, (u, v) =>
            {
                if (!InGhost(u, v)) return Rgba.Clear;
                // Outlined inline, with a step of 0.055 along the axes and 0.0385 (0.055 × 0.7)
                // along the diagonals.
                bool clear = InGhost(u + 0.055f, v) && InGhost(u - 0.055f, v)
                             && InGhost(u, v + 0.055f) && InGhost(u, v - 0.055f)
                             && InGhost(u + 0.0385f, v + 0.0385f) && InGhost(u - 0.0385f, v - 0.0385f)
                             && InGhost(u + 0.0385f, v - 0.0385f) && InGhost(u - 0.0385f, v + 0.0385f);
                if (!clear) return Border;
                // The eyes are ellipses 0.075 wide by 0.105 tall at (0.38, 0.6) and (0.62, 0.6),
                // drawn in the border colour.
                float leftX = (u - 0.38f) / 0.075f, rightX = (u - 0.62f) / 0.075f, ey = (v - 0.6f) / 0.105f;
                return leftX * leftX + ey * ey <= 1f || rightX * rightX + ey * ey <= 1f ? Border : Rgba.White;
            });
        }
        /// <summary>
        /// Clipped to u 0.16 to 0.84: above v 0.56 is a head circle of radius 0.34, from 0.20 to
        /// 0.56 a full-width body, and below 0.20 the hem.
        /// </summary>
        static bool InGhost(float u, float v)
        {
            if (u < 0.16f || u > 0.84f) return false;
            float dx = u - 0.5f, dy = v - GlyphInner;
            if (v >= GlyphInner) return dx * dx + dy * dy <= 0.34f * 0.34f;  // round head
            if (v >= 0.20f) return true;                                      // body
            // t runs from 0 to 3 across the width and f is its fractional part, so the sine makes
            // three arches. At u ≈ 0.273, t = 0.5 and the hem dips to v 0.06; where the arches
            // meet, it sits at 0.20.
            float t = (u - 0.16f) / 0.68f * 3f, f = t - (float)Math.Floor(t); // dipping hem, three arches
            float hem = 0.20f - 0.14f * (float)Math.Sin(f * Math.PI);
            return v >= hem;
        }

        // A white pill: a capsule whose radius is half the height, anti-aliased.
        public static PixelBuffer Pill(int width, int height)
        {
            PixelBuffer pixelBuffer = new(width, height);
            // Samples in pixel units: the capsule's axis runs along y = r from left to right, and
            // each sample's distance to that segment decides coverage. With width 40 and height
            // 16, r = 8 and the axis spans x 8 to 32.
            float r = height * 0.5f;
            float left = r;
            // If width is under 2r, right falls back to r, so the shape becomes a circle of radius
            // r clipped by the image.
            float right = Math.Max(r, width - r);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < Samples; sy++)
                        for (int sx = 0; sx < Samples; sx++)
                        {
                            float px = x + (sx + 0.5f) / Samples;
                            float py = y + (sy + 0.5f) / Samples;
                            float dx = px < left ? px - left : px > right ? px - right : 0f;
                            float dy = py - r;
                            if (dx * dx + dy * dy <= r * r) hits++;
                        }
                    // Only covered pixels are written, always in white, with alpha set to the
                    // covered fraction; 8 hits of 16 give 127.
                    if (hits > 0)
                        pixelBuffer.SetPixel(x, y, new Rgba(255, 255, 255, (byte)(255 * hits / (Samples * Samples))));
                }
            }
            return pixelBuffer;
        }

        // An enemy mark: the shape in white with a border ring grown around it.
        public static PixelBuffer EnemyMark(int size, EnemyShape shape)
        {
            // Circles use radius 0.36 and other shapes 0.42. EnemyMarks.Inside is asked twice,
            // once as is and once grown by 0.07, and the difference becomes the border.
            float r = shape == EnemyShape.Circle ? PointerDiscRadius : 0.42f;
            const float grow = 0.07f;                     // the border ring's width
            return Render(size, (u, v) =>
            {
                float x = u - 0.5f, y = v - 0.5f;
                bool inside = EnemyMarks.Inside(shape, x, y, r, 0);
                bool vicinity = EnemyMarks.Inside(shape, x, y, r, grow);
                return inside ? Rgba.White : vicinity ? Border : Rgba.Clear;
            });
        }

        // Fills a shape and borders it wherever a step of t in any of eight directions leaves it.
        static PixelBuffer Outlined(int size, Func<float, float, bool> inside, Func<float, float, Rgba> fill, float t)
        {
            return Render(size, (u, v) =>
            {
                if (!inside(u, v)) return Rgba.Clear;
                // m = 0.7 t is about t / √2, so the diagonal steps reach roughly as far as the
                // axis steps and the border stays near width t all round.
                float m = t * 0.7f;
                bool clear = inside(u + t, v) && inside(u - t, v) && inside(u, v + t) && inside(u, v - t)
                             && inside(u + m, v + m) && inside(u - m, v - m) && inside(u + m, v - m) && inside(u - m, v + m);
                return clear ? fill(u, v) : Border;
            });
        }

        // A stat glyph, white with a border.
        public static PixelBuffer GlyphKind(int size, GlyphShape shape)
        {
            return Outlined(size, (u, v) => InGlyph(shape, u, v), (u, v) => Rgba.White, BezelShadow);
        }

        /// <summary>
        /// Inside-tests for the stat glyphs in centred coordinates x and y from -0.5 to 0.5; any
        /// shape without its own case draws the crescent at the end.
        /// </summary>
        static bool InGlyph(GlyphShape shape, float u, float v)
        {
            float x = u - 0.5f, y = v - 0.5f;
            switch (shape)
            {
                case GlyphShape.Speed:
                    // Two stacked chevrons whose bottoms sit at v 0.56 and 0.20.
                    return InChevron(u, v, GlyphInner) || InChevron(u, v, 0.20f);
                case GlyphShape.FireRate:
                    // A four-pointed star with concave sides, reaching 0.44 from the centre along
                    // each axis, where √|x| alone equals √0.44.
                    return Math.Sqrt(Math.Abs(x)) + Math.Sqrt(Math.Abs(y)) <= Math.Sqrt(0.44);
                case GlyphShape.Heal:
                    // A plus sign with arms 0.26 wide, reaching 0.40 out from the centre.
                    return (Math.Abs(x) <= 0.13f && Math.Abs(y) <= PointerDiscV) || (Math.Abs(y) <= 0.13f && Math.Abs(x) <= PointerDiscV);
                case GlyphShape.Acid:
                    // A drop: a circle of radius 0.28 at v 0.38, plus a point that narrows
                    // linearly from half-width 0.28 at v 0.38 to nothing at v 0.94.
                    float top = 0.38f, r = 0.28f, stemY = v - top;
                    if (x * x + stemY * stemY <= r * r) return true;
                    if (v < top || v > 0.94f) return false;
                    return Math.Abs(x) <= r * (0.94f - v) / (0.94f - top);
                case GlyphShape.Ice:
                    // Three bars 0.86 long and 0.13 thick pass through the centre, turned 60°
                    // apart starting from the v axis, giving six arms; a disc of radius 0.12 fills
                    // the hub.
                    for (int i = 0; i < 3; i++)
                    {
                        double a = i * Math.PI / 3 + Math.PI / 2;
                        double p = x * Math.Cos(a) + y * Math.Sin(a), q = -x * Math.Sin(a) + y * Math.Cos(a);
                        if (Math.Abs(p) <= 0.43 && Math.Abs(q) <= 0.065) return true;
                    }
                    return x * x + y * y <= 0.12f * 0.12f;
                case GlyphShape.Damage:
                    // axisA and axisB are the distances from the two diagonals. The glyph is an X
                    // of bars 0.18 wide inside the ±0.40 box, over a diamond of radius 0.18 at the
                    // centre.
                    double axisA = Math.Abs(x - y) / Math.Sqrt(2), axisB = Math.Abs(x + y) / Math.Sqrt(2);
                    return (Math.Abs(x) <= PointerDiscV && Math.Abs(y) <= PointerDiscV && (axisA <= 0.09 || axisB <= 0.09))
                           || Math.Abs(x) + Math.Abs(y) <= 0.18f;
                default:
                    // A crescent: the disc of radius 0.40 minus a disc of radius 0.33 offset by
                    // (0.17, 0.1).
                    float reach = PointerDiscV;
                    if (x * x + y * y > reach * reach) return false;
                    float dx = x - 0.17f, dy = y - 0.1f;
                    return dx * dx + dy * dy > 0.33f * 0.33f;
            }
        }

        static bool InChevron(float u, float v, float bottom)
        {
            const float height = 0.22f, reach = PointerDiscV, thickness = 0.13f;
            float a = Math.Abs(u - 0.5f);
            if (a > reach) return false;
            // A band 0.13 thick whose edges fall 0.22 over 0.40 of reach from the centre outward.
            // With bottom 0.20, the band spans v 0.42 to 0.55 at the centre and 0.20 to 0.33 at
            // the ends.
            float outer = bottom + height + thickness - a * height / reach, inner = outer - thickness;
            return v <= outer && v >= inner && v >= bottom - 0.02f;
        }

        static readonly Rgba HuntRed = new(255, 70, 60, 255);

        // A ring of stone blocks around a cracked slab; stones and filling pick which blocks show.
        public static PixelBuffer GlyphStone(int size, int stones = GlyphBlocks, bool filling = false)
        {
            return Render(size, (u, v) =>
            {
                float d = Distance(u, v);
                // A point in a block is outline unless it is also in the block shrunk by 0.035;
                // cores beyond radius 0.42 are the dark stone and nearer ones the light.
                if (InGlyphBlock(u, v, 0, stones, filling))
                    return InGlyphBlock(u, v, 0.035f, stones, filling) ? d > 0.42f ? GlyphStoneDark : GlyphStoneLight : Border;
                // Inside 0.28 is the slab: an outline from 0.25 to 0.28, then three thin crack
                // lines, each a narrow band around a straight line in centred coordinates.
                if (d <= 0.28f)
                {
                    if (d > 0.25f) return Border;
                    float x = u - 0.5f, y = v - 0.5f;
                    return Math.Abs(y - 0.35f * x) < 0.012f || Math.Abs(x + 0.55f * y - 0.04f) < 0.012f && y > -0.02f
                           || Math.Abs(y + 1.6f * x + 0.05f) < 0.014f && x < 0f
                        ? GlyphCrack : GlyphSlab;
                }
                return Rgba.Clear;
            });
        }

        // The stone ring's blocks alone, in white.
        public static PixelBuffer GlyphGlow(int size, int stones = GlyphBlocks, bool filling = false)
        {
            // Uses the same block test with no inset, so for the same stones and filling this mask
            // covers the stone ring's full blocks, outlines included.
            return Render(size, (u, v) => InGlyphBlock(u, v, 0, stones, filling) ? Rgba.White : Rgba.Clear);
        }

        // Whether a point lies in a block of the stone ring, shrunk by inset. With fewer stones than blocks, filling shows
        // the first stones blocks, otherwise the last ones.
        static bool InGlyphBlock(float u, float v, float inset, int stones = GlyphBlocks, bool filling = false)
        {
            // The ring is the annulus from 0.32 to 0.5, narrowed by inset on both sides.
            float d = Distance(u, v), outer = 0.5f - inset;
            float inner = 0.32f + inset;
            if (d < inner || d > outer) return false;
            if (stones < GlyphBlocks)
            {
                // Atan2 with u first measures the angle from the +v direction toward +u, wrapped
                // into 0 to 2π; block is its twelfth, from 0 to 11. With 4 stones, filling keeps
                // blocks 0 to 3 and otherwise keeps 8 to 11.
                double a = Math.Atan2(u - 0.5f, v - 0.5f);
                if (a < 0) a += Math.PI * 2;
                int block = (int)(a / (Math.PI * 2) * GlyphBlocks);
                if (filling ? block >= stones : block < GlyphBlocks - stones) return false;
            }
            // The seams use the angle from +u in block units; f is the place within a block. A
            // point shows only between half and 1 - 0.4 × half, so with no inset f from 0.09 to
            // 0.964 shows. Inset adds 2.2 × inset / d, widening the gap for the shrunken core.
            double angle = Math.Atan2(v - 0.5f, u - 0.5f) / (Math.PI * 2) * GlyphBlocks;
            double f = angle - Math.Floor(angle), half = 0.09 + inset * 2.2 / Math.Max(0.05, d); // the seams between blocks
            return f > half && f < 1 - half * 0.4;
        }

        // A mushroom: a red cap with white spots over a cream stalk, outlined.
        public static PixelBuffer Mushroom(int size)
        {
            return Outlined(size, InMushroom, (u, v) =>
            {
                // Below v 0.42 is the cream stalk; above it is the red cap with three white spots.
                if (v < 0.42f) return Cream; // the stalk
                bool spot = Dist(u, v, 0.33f, 0.63f) < 0.07f || Dist(u, v, 0.58f, 0.74f) < BezelShadow || Dist(u, v, 0.72f, GlyphInner) < 0.055f;
                return spot ? Rgba.White : CapRed;
            }, BezelShadow);
        }
        static bool InMushroom(float u, float v)
        {
            // The cap is the part of an ellipse centred at (0.5, 0.42), with radii 0.44 and 0.42,
            // that lies at or above v 0.40. The stalk is a rounded box from u 0.36 to 0.64 and v
            // 0.08 to 0.46.
            float rx = (u - 0.5f) / 0.44f, ry = (v - 0.42f) / 0.42f;
            if (v >= PointerDiscV && rx * rx + ry * ry <= 1f) return true;  // cap
            return RoundBox(u, v, PointerDiscRadius, 0.08f, 0.64f, 0.46f, BezelShadow);             // stalk
        }

        static readonly Rgba CapRed = new(214, 58, 64, 255);
        static readonly Rgba Cream = new(240, 232, 210, 255);

        // A crate: a rounded wooden box crossed by two dark diagonal planks, outlined.
        public static PixelBuffer Crate(int size)
        {
            // The box spans 0.12 to 0.88 with corner radius 0.1 and a 0.07 outline.
            return Outlined(size, (u, v) => RoundBox(u, v, 0.12f, 0.12f, 0.88f, 0.88f, 0.1f), (u, v) =>
            {
                // |u - v| and |u + v - 1| under 0.07 mark the two diagonal planks.
                float d = Math.Abs(u - 0.5f - (v - 0.5f));
                float anti = Math.Abs(u - 0.5f + (v - 0.5f));
                return Math.Min(d, anti) < 0.07f ? Plank : Wood;
            }, 0.07f);
        }
        static readonly Rgba Wood = new(186, 132, 78, 255);
        static readonly Rgba Plank = new(120, 80, 40, 255);

        // A paw: a palm and four toes in cream, outlined.
        public static PixelBuffer Paw(int size)
        {
            return Outlined(size, InPaw, (u, v) => Cream, 0.05f);
        }
        static bool InPaw(float u, float v)
        {
            // The palm is an ellipse at (0.5, 0.34) with radii 0.23 and 0.19; the toes are four
            // circles of radius 0.11 in an arc at higher v.
            float rx = (u - 0.5f) / 0.23f, ry = (v - 0.34f) / 0.19f; // the palm
            if (rx * rx + ry * ry <= 1f) return true;
            return Dist(u, v, 0.25f, 0.6f) < 0.11f || Dist(u, v, 0.41f, 0.75f) < 0.11f               // four toes
                || Dist(u, v, 0.59f, 0.75f) < 0.11f || Dist(u, v, 0.75f, 0.6f) < 0.11f;
        }

        // A crosshair: a red ring and four ticks, bordered.
        public static PixelBuffer Crosshair(int size)
        {
            return Render(size, (u, v) =>
            {
                // Builds one distance field: the distance to the circle of radius 0.3, then the
                // minimum with each of four ticks. The ticks run from 0.05 to 0.34 and from 0.66
                // to 0.95 along the centre lines, so they cross the ring. Within 0.035 is red, and
                // the next 0.035 is the outline.
                float d = System.Math.Abs(Distance(u, v) - 0.3f);
                d = System.Math.Min(d, SegmentDistance(u, v, 0.5f, 0.66f, 0.5f, 0.95f));
                d = System.Math.Min(d, SegmentDistance(u, v, 0.5f, 0.05f, 0.5f, 0.34f));
                d = System.Math.Min(d, SegmentDistance(u, v, 0.05f, 0.5f, 0.34f, 0.5f));
                d = System.Math.Min(d, SegmentDistance(u, v, 0.66f, 0.5f, 0.95f, 0.5f));
                if (d < 0.035f) return HuntRed;
                if (d < 0.07f) return Border;
                return Rgba.Clear;
            });
        }

        // A stone statue: a round head on a body over a plinth, shaded light to dark across a diagonal, with a crack.
        public static PixelBuffer Statue(int size)
        {
            return Outlined(size, InStatue, (u, v) =>
            {
                // Tested first so the crack draws over both the shading and the plinth edge.
                if (SegmentDistance(u, v, GlyphInner, 0.86f, 0.5f, 0.70f) < 0.025f || SegmentDistance(u, v, 0.5f, 0.70f, 0.55f, 0.58f) < 0.025f)
                    return Border; // the crack, over everything it crosses
                if (v < 0.30f && v > 0.27f) return StoneDark; // the plinth's top edge
                // u - v picks the shade: below -0.18 is light, above 0.2 is dark, and anything
                // else is grey; (0.3, 0.7) gives -0.4, so it is light.
                float slope = u - 0.5f - (v - 0.5f);
                return slope < -0.18f ? StoneLight : slope > 0.2f ? StoneDark : StoneGrey;
            }, BezelShadow);
        }
        /// <summary>
        /// The union of a head circle of radius 0.17 at (0.5, 0.7), a rounded body box and a thin
        /// plinth box.
        /// </summary>
        static bool InStatue(float u, float v)
        {
            return Dist(u, v, 0.5f, 0.7f) < 0.17f                                       // round head
                || RoundBox(u, v, 0.25f, 0.3f, 0.75f, GlyphInner, 0.12f)                    // body
                || RoundBox(u, v, 0.2f, 0.08f, 0.8f, 0.3f, 0.03f);                    // plinth
        }

        static readonly Rgba StoneGrey = new(150, 152, 160, 255);
        static readonly Rgba StoneLight = new(196, 198, 206, 255);
        static readonly Rgba StoneDark = new(104, 106, 116, 255);

        static float Dist(float u, float v, float x, float y)
        {
            return (float)System.Math.Sqrt((u - x) * (u - x) + (v - y) * (v - y));
        }
        /// <summary>
        /// Rounded rectangle test: clamp the point into the box shrunk by r, then accept it if it
        /// lies within r of that nearest point.
        /// </summary>
        static bool RoundBox(float u, float v, float x0, float y0, float x1, float y1, float r)
        {
            float cx = System.Math.Max(x0 + r, System.Math.Min(x1 - r, u)), cy = System.Math.Max(y0 + r, System.Math.Min(y1 - r, v));
            return Dist(u, v, cx, cy) <= r;
        }
        static float SegmentDistance(float u, float v, float x0, float y0, float x1, float y1)
        {
            float dx = x1 - x0, dy = y1 - y0;
            // t is the point's projection onto the segment as a fraction of its length, clamped to
            // 0..1 so that points past either end measure to that endpoint.
            float t = System.Math.Max(0, System.Math.Min(1, ((u - x0) * dx + (v - y0) * dy) / (dx * dx + dy * dy)));
            return Dist(u, v, x0 + t * dx, y0 + t * dy);
        }

        // A tornado: a swaying funnel in grey crossed by three dark strips, outlined.
        public static PixelBuffer Tornado(int size)
        {
            return Render(size, (u, v) =>
            {
                if (!InFunnel(u, v)) return Rgba.Clear;
                // Outline step of 0.045 along the axes and 0.0315 (0.045 × 0.7) along the
                // diagonals.
                bool clear = InFunnel(u + 0.045f, v) && InFunnel(u - 0.045f, v) && InFunnel(u, v + 0.045f) && InFunnel(u, v - 0.045f)
                             && InFunnel(u + 0.0315f, v + 0.0315f) && InFunnel(u - 0.0315f, v - 0.0315f)
                             && InFunnel(u + 0.0315f, v - 0.0315f) && InFunnel(u - 0.0315f, v + 0.0315f);
                if (!clear) return Border;
                // Three strips at base heights 0.36, 0.56 and 0.76 rise 0.12 per unit of u. They
                // are 0.044 thick and stop at 80 percent of the funnel's half-width, so they end
                // inside the outline.
                foreach (float baseV in new[] { PointerDiscRadius, GlyphInner, 0.76f })
                {
                    float stripV = baseV + (u - 0.5f) * 0.12f; // the strips slant across the funnel
                    if (System.Math.Abs(v - stripV) < 0.022f && System.Math.Abs(u - FunnelCenter(v)) < FunnelHalf(v) * 0.8f)
                        return Border;
                }
                return WindGrey;
            });
        }
        static readonly Rgba WindGrey = new(200, 204, 212, 255); // the wind's grey

        // The funnel's axis sways with height
        static float FunnelCenter(float v)
        {
            // Sways by up to 0.06 either side of 0.5.
            return 0.5f + 0.06f * (float)System.Math.Sin(v * 6.5f);
        }
        // Half the funnel's width at height v, narrowest at the bottom
        static float FunnelHalf(float v)
        {
            // 0.05 at the bottom (v 0.07), growing as a 1.4 power to 0.42 at v 0.93; at v 0.5 it
            // is about 0.19.
            return 0.05f + 0.37f * (float)System.Math.Pow(System.Math.Max(0f, (v - 0.07f) / 0.86f), 1.4f);
        }
        static bool InFunnel(float u, float v)
        {
            return v > 0.07f && v < 0.93f && System.Math.Abs(u - FunnelCenter(v)) <= FunnelHalf(v);
        }

        // Renders a shape by sampling each output pixel 4x4 times and averaging the samples' colours weighted by their alpha,
        // so an edge takes the colour of the part of the shape it actually covers.
        static PixelBuffer Render(int size, Func<float, float, Rgba> shade)
        {
            PixelBuffer pixelBuffer = new(size, size);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int r = 0, g = 0, b = 0, covered = 0;
                    for (int sy = 0; sy < Samples; sy++)
                        for (int sx = 0; sx < Samples; sx++)
                        {
                            // Sample centres sit at quarter-pixel offsets 0.125, 0.375 and so on;
                            // pixel 0 of a 32-wide image samples u from 0.0039 to 0.0273.
                            float u = (x + (sx + 0.5f) / Samples) / size, v = (y + (sy + 0.5f) / Samples) / size;
                            Rgba p = shade(u, v);
                            // The colour sums are weighted by alpha, so transparent samples add
                            // nothing and an edge keeps the shape's own colour instead of being
                            // darkened toward the background.
                            r += p.R * p.A; g += p.G * p.A; b += p.B * p.A; covered += p.A;
                        }
                    // Pixels with no coverage are left as the new buffer holds them.
                    if (covered == 0) continue;
                    // Alpha is the mean sample alpha: 16 opaque samples give 4080 / 16 = 255, and
                    // eight give 127.
                    pixelBuffer.SetPixel(x, y, new Rgba((byte)(r / covered), (byte)(g / covered), (byte)(b / covered), (byte)(covered / (Samples * Samples))));
                }
            }
            return pixelBuffer;
        }

        static readonly Rgba BurstYellow = new(255, 206, 56, 255);  // the badge's fill
        static readonly Rgba BurstCenter = new(222, 150, 24, 255);   // the inner burst

        /// <summary>
        /// Distance from the cell's centre (0.5, 0.5); the largest inscribed circle's rim lies at
        /// 0.5.
        /// </summary>
        static float Distance(float u, float v)
        {
            float dx = u - 0.5f, dy = v - 0.5f;
            return (float)System.Math.Sqrt(dx * dx + dy * dy);
        }
        static bool InArrow(float u, float v)
        {
            // Two triangles share the tip (0.5, 0.95) and the notch point (0.5, 0.32), with outer
            // corners at (0.88, 0.08) and (0.12, 0.08), so their union is an arrow with a notched
            // tail.
            return InTriangle(u, v, 0.5f, 0.95f, 0.88f, 0.08f, 0.5f, 0.32f)
                || InTriangle(u, v, 0.5f, 0.95f, 0.50f, 0.32f, 0.12f, 0.08f);
        }
        static bool InTriangle(float px, float py, float ax, float ay, float bx, float by, float cx, float cy)
        {
            float d1 = (px - bx) * (ay - by) - (ax - bx) * (py - by);
            float d2 = (px - cx) * (by - cy) - (bx - cx) * (py - cy);
            float d3 = (px - ax) * (cy - ay) - (cx - ax) * (py - ay);
            // Each d is the signed side of the point relative to one edge. Inside means the signs
            // are not mixed, so either winding order works and points on an edge count as inside.
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }
    }
}
