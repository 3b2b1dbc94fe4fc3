/*
 * Builds a top-down colour map. Each AddView call casts a ray through every included,
 * non-transparent capture pixel, intersects it with a horizontal ground plane, and adds the
 * pixel's colour to the grid cell it hits. Any number of views accumulate into the same running
 * sums, and Result averages them, so all AddView calls belong before Result. Cells are CellSize
 * world units square, starting at OriginX, OriginZ.
 */
using System;
using System.Numerics;

namespace SpellBrigadeMinimap.Core
{
    public sealed class ViewPainter
    {
        public readonly int Width, Height;
        public readonly float OriginX, OriginZ, CellSize;
        /// <summary>
        /// Per-cell running sums of red, green, blue and sample count, stored row-major with index
        /// cy × Width + cx.
        /// </summary>
        readonly float[] sr;
        readonly float[] sg;
        readonly float[] sb;
        readonly float[] sn;

        public ViewPainter(int width, int height, float originX, float originZ, float cellSize)
        {
            Width = width;
            Height = height;
            OriginX = originX;
            OriginZ = originZ;
            CellSize = cellSize;
            sr = new float[width * height];
            sg = new float[width * height];
            sb = new float[width * height];
            sn = new float[width * height];
        }

        // Back-project every lit pixel of the capture onto y = groundY and add its colour to the cell it lands in. clipToWorld
        // maps NDC into world space. include filters by capture pixel; with blocked and an occluder height, a sample whose ray
        // passes over a blocked cell is dropped.
        public int AddView(PixelBuffer view, Matrix4x4 clipToWorld, float groundY,
            Func<int, int, bool> include, Func<int, int, bool> blocked = null, float occluderHeight = 0f)
        {
            int added = 0;
            for (int py = 0; py < view.Height; py++)
            {
                for (int px = 0; px < view.Width; px++)
                {
                    if (include != null && !include(px, py)) continue;
                    Rgba color = view.GetPixel(px, py);
                    if (color.A == 0) continue;
                    // Pixel centres map to NDC -1..1; pixel 0 of a 4-wide capture gives -0.75.
                    float ndcX = ((px + 0.5f) / view.Width) * 2f - 1f;
                    float ndcY = ((py + 0.5f) / view.Height) * 2f - 1f;
                    // Unprojects the pixel at NDC depth -1 and 1 and divides by w, giving two
                    // world points on its ray; a w near zero cannot be divided, so that pixel is
                    // skipped.
                    Vector4 near = Vector4.Transform(new Vector4(ndcX, ndcY, -1f, 1f), clipToWorld);
                    Vector4 far = Vector4.Transform(new Vector4(ndcX, ndcY, 1f, 1f), clipToWorld);
                    if (Math.Abs(near.W) < 1e-6f || Math.Abs(far.W) < 1e-6f) continue;
                    Vector3 nearWorld = new Vector3(near.X, near.Y, near.Z) / near.W;
                    Vector3 dir = new Vector3(far.X, far.Y, far.Z) / far.W - nearWorld;
                    // Only downward rays can reach the ground, and a t below zero means the plane
                    // lies behind the near point.
                    if (dir.Y > -1e-5f) continue;
                    float t = (groundY - nearWorld.Y) / dir.Y;
                    if (t < 0f) continue;
                    Vector3 ground = nearWorld + dir * t;
                    if (!Cell(ground.X, ground.Z, out int cx, out int cy)) continue;
                    if (blocked != null && occluderHeight > 0f
                        && CrossesBlocked(ground, dir, occluderHeight, blocked)) continue;
                    int cell = cy * Width + cx;
                    sr[cell] += color.R;
                    sg[cell] += color.G;
                    sb[cell] += color.B;
                    sn[cell]++;
                    added++;
                }
            }
            return added;
        }

        public PixelBuffer Result(float minSamples)
        {
            var buffer = new PixelBuffer(Width, Height);
            for (int i = 0; i < sn.Length; i++)
            {
                float n = sn[i];
                if (n <= 0 || n < minSamples) continue;
                // Cells with fewer than minSamples samples stay as the new buffer holds them; the
                // rest get the opaque mean colour.
                buffer.SetPixel(i % Width, i / Width, new Rgba((byte)(sr[i] / n), (byte)(sg[i] / n), (byte)(sb[i] / n), 255));
            }
            return buffer;
        }

        bool Cell(float wx, float wz, out int cx, out int cy)
        {
            // Floor puts points just below the origin at index -1, so they are rejected rather
            // than folded into cell 0. With origin 0 and cell size 2, x = 5 lands in column 2.
            cx = (int)Math.Floor((wx - OriginX) / CellSize);
            cy = (int)Math.Floor((wz - OriginZ) / CellSize);
            return cx >= 0 && cx < Width && cy >= 0 && cy < Height;
        }

        // Steps back up the ray from the ground point, eight steps up to the given height, and reports whether any step lies
        // over a blocked cell.
        bool CrossesBlocked(Vector3 ground, Vector3 dir, float height, Func<int, int, bool> blocked)
        {
            // upRay has a y component of 1 and points back up the ray, so step n lands n/8 of
            // height above the ground point; with height 4 it checks 0.5, 1 and so on up to 4.
            Vector3 upRay = -dir / -dir.Y;
            for (int n = 1; n <= 8; n++)
            {
                Vector3 p = ground + upRay * (height * n / 8f);
                if (Cell(p.X, p.Z, out int cx, out int cy) && blocked(cx, cy)) return true;
            }
            return false;
        }
    }
}
