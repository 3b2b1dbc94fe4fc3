using System;

namespace SpellBrigadeMinimap.Core
{
    /// <summary>
    /// Shapes for enemy marks, rasterized in the mark's own pixel space. A border is drawn
    /// by filling the same shape grown by the border width first and the plain shape over it.
    /// </summary>
    public static class EnemyMarks
    {
        /// <summary>
        /// A star's inner radius as a fraction of its outer one.
        /// </summary>
        public const float StarInner = 0.46f;

        /// <summary>Circle for a small enemy, triangle for a big one, square for a heavy one
        /// and a star for everything else (bosses and mini-bosses).</summary>
        public static EnemyShape ShapeOf(EnemyRank rank)
        {
            switch (rank)
            {
                case EnemyRank.Small: return EnemyShape.Circle;
                case EnemyRank.Big: return EnemyShape.Triangle;
                case EnemyRank.Heavy: return EnemyShape.Square;
                // The default arm also covers Boss, MiniBoss and any value outside the enum.
                default: return EnemyShape.Star;
            }
        }

        /// <summary>
        /// Whether the offset (dx, dy) lies in the shape of radius <paramref name="r"/> grown by
        /// <paramref name="grow"/>. The circle's radius grows by it; for the polygons, points
        /// within <paramref name="grow"/> of an edge also count, and a grow of zero or less
        /// gives the plain polygon.
        /// </summary>
        public static bool Inside(EnemyShape shape, float dx, float dy, float r, float grow)
        {
            if (shape == EnemyShape.Circle) { float g = r + grow; return dx * dx + dy * dy <= g * g; }
            float[] v = shape == EnemyShape.Triangle ? TriangleUnit : shape == EnemyShape.Square ? SquareUnit : StarUnit;
            // The test runs in unit space, so grow is scaled by r. For example, r = 8 and grow = 2
            // give 0.25. r must be nonzero.
            float ux = dx / r, uy = dy / r, unitGrow = grow / r;
            if (InPolygon(v, ux, uy)) return true;
            // Points within the grown distance of an edge count. This rounds the border at the
            // corners.
            return unitGrow > 0f && DistanceToEdges(v, ux, uy) <= unitGrow;
        }

        /// <summary>
        /// Fills the shape centred at (cx, cy) of the given <paramref name="r">radius</paramref>,
        /// grown outward by <paramref name="grow"/>, into <paramref name="buf"/>. grow = 0 is the plain
        /// shape, and a positive grow draws it a fixed width larger as a border under the unchanged
        /// fill.
        /// </summary>
        public static void Fill(PixelBuffer buf, EnemyShape shape, float cx, float cy, float r, float grow, Rgba c)
        {
            float outer = r + grow;
            // Every vertex lies within the unit circle, so a box of r + grow around the centre
            // holds every polygon too.
            int x0 = (int)Math.Floor(cx - outer), x1 = (int)Math.Ceiling(cx + outer);
            int y0 = (int)Math.Floor(cy - outer), y1 = (int)Math.Ceiling(cy + outer);
            for (int py = y0; py <= y1; py++)
            {
                // Rows and columns outside the buffer are skipped, which clips the shape.
                if ((uint)py >= (uint)buf.Height) continue;
                // Each pixel is sampled at its centre.
                float dy = py + 0.5f - cy;
                for (int px = x0; px <= x1; px++)
                {
                    if ((uint)px >= (uint)buf.Width) continue;
                    if (Inside(shape, px + 0.5f - cx, dy, r, grow)) buf.SetPixel(px, py, c);
                }
            }
        }

        // Unit shapes: a triangle, a square and a five-pointed star.
        static readonly float[] TriangleUnit = Polygon(3, 1f, 1f);
        static readonly float[] SquareUnit = Square();
        /// <summary>
        /// Ten vertices alternate between radius 1 and StarInner, giving five points.
        /// </summary>
        static readonly float[] StarUnit = Polygon(10, 1f, StarInner);

        /// <summary>Vertices of a polygon starting at the top, alternating between an outer and
        /// an inner radius: equal radii give a regular polygon, different ones a star.</summary>
        static float[] Polygon(int corners, float outer, float inner)
        {
            var v = new float[corners * 2];
            for (int i = 0; i < corners; i++)
            {
                // The first vertex is at angle π/2, that is (0, radius).
                double a = Math.PI / 2 + 2 * Math.PI * i / corners;
                float radius = i % 2 == 0 ? outer : inner;
                v[2 * i] = (float)(Math.Cos(a) * radius);
                v[2 * i + 1] = (float)(Math.Sin(a) * radius);
            }
            return v;
        }

        /// <summary>An axis-aligned square whose corners lie on the unit circle.</summary>
        static float[] Square()
        {
            // s ≈ 0.7071, so the square's corners are at distance 1 like the other shapes' outer
            // vertices.
            float s = (float)(1 / Math.Sqrt(2));
            return new[] { -s, -s, s, -s, s, s, -s, s };
        }

        static bool InPolygon(float[] v, float x, float y)
        {
            bool inside = false;
            int n = v.Length / 2;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                float xi = v[2 * i], yi = v[2 * i + 1], xj = v[2 * j], yj = v[2 * j + 1];
                // This is an even-odd ray crossing test. The strict straddle test excludes
                // horizontal edges, so yj − yi is never zero in the division.
                if (yi > y != yj > y && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        static float DistanceToEdges(float[] v, float x, float y)
        {
            float best = float.MaxValue;
            int n = v.Length / 2;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                float xj = v[2 * j], yj = v[2 * j + 1], xi = v[2 * i], yi = v[2 * i + 1];
                float dx = xi - xj, dy = yi - yj;
                // t is the projection onto the edge, clamped to the segment. Its divisor is the
                // squared edge length, which the fixed vertex tables keep nonzero.
                float t = Math.Max(0, Math.Min(1, ((x - xj) * dx + (y - yj) * dy) / (dx * dx + dy * dy)));
                float ex = xj + dx * t - x, ey = yj + dy * t - y;
                best = Math.Min(best, ex * ex + ey * ey);
            }
            return (float)Math.Sqrt(best);
        }
    }
}
