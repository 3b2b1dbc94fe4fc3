using System;
using System.Collections.Generic;

namespace SpellBrigadeMinimap.Core
{
    /// <summary>
    /// Finds the arena the player stands in from the walkable flood around them.
    ///
    /// The blocked cells are dilated by a radius, so narrow openings close. The space reachable
    /// from the edges of the flood's bounding box is then treated as outside. That outside space
    /// is grown back by the same radius, and the walkable cells it covers form the returned band.
    /// The result is null when the input is unusable, when the band would cover the player's own
    /// cell, or when the share of walkable cells left over is out of range.
    /// </summary>
    public static class ArenaFinder
    {
        /// <summary>Share of walkable cells that must stay outside the band; below it the result
        /// is refused unless enough cells remain to count as an arena.</summary>
        public const float MinKept = 0.25f;
        /// <summary>
        /// Above this share of walkable cells left outside the band, the result is refused
        /// outright. The arena-size fallback for MinKept does not apply here.
        /// </summary>
        public const float MaxKept = 0.95f;

        /// <summary>Below <see cref="MinKept"/>, the result is refused when fewer walkable cells
        /// than this remain outside the band.</summary>
        public const int DefaultMinArenaCells = 4000;

        /// <summary>
        /// Marks the walkable cells that belong to the outer band, on the flood's full
        /// size-by-size grid. Null when there is no usable result. <paramref name="kept"/> is
        /// the share of walkable cells that stay outside the band.
        /// </summary>
        public static bool[] FindOuterBand(WalkableFlood f, int radius, out float kept,
                                           bool[] alsoBlocked = null, int minArenaCells = DefaultMinArenaCells)
        {
            kept = 1f;
            // In these cases kept stays 1 and the result is null.
            if (f.WalkableCount == 0 || f.SeedIndex < 0 || radius < 1) return null;

            int size = f.Size;

            // Work on the block around the flood, padded by a border wider than the radius.
            int border = radius + 2;
            // The block is clamped to the grid. The border of radius + 2 keeps every cell within
            // the radius of the flood's box inside the block, except where the grid edge cuts it
            // off.
            int left = Math.Max(0, f.MinX - border), right = Math.Min(size - 1, f.MaxX + border);
            int top = Math.Max(0, f.MinY - border), bottom = Math.Min(size - 1, f.MaxY + border);
            int w = right - left + 1, h = bottom - top + 1;

            bool Blocked(int x, int y) =>
                !f.IsWalkable(x, y) || (alsoBlocked != null && alsoBlocked[y * size + x]);

            var source = new bool[w * h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                source[y * w + x] = Blocked(left + x, top + y);

            // Close openings narrower than the radius, then flood inwards from a ring just
            // inside the flood's bounding box.
            bool[] sealed_ = Dilate(source, w, h, radius, outsideValue: true);
            // The seed ring sits radius + 1 cells inside the flood's box. A flood spanning x
            // 10..20 with radius 4 gives a ring at 15..15, so oR <= oL and the result is null.
            int inset = radius + 1;
            int oL = f.MinX - left + inset, oR = f.MaxX - left - inset;
            int oT = f.MinY - top + inset, oB = f.MaxY - top - inset;
            if (oR <= oL || oB <= oT) return null;

            var outer = new bool[w * h];
            var queue = new Queue<int>();
            void Reach(int x, int y)
            {
                // The unsigned compare rejects negative and too-large coordinates in one test.
                if ((uint)x >= (uint)w || (uint)y >= (uint)h) return;
                int i = y * w + x;
                // Sealed cells stop the flood. Cells already reached are never queued twice.
                if (outer[i] || sealed_[i]) return;
                outer[i] = true;
                queue.Enqueue(i);
            }
            for (int x = oL; x <= oR; x++) { Reach(x, oT); Reach(x, oB); }
            for (int y = oT; y <= oB; y++) { Reach(oL, y); Reach(oR, y); }
            while (queue.Count > 0)
            {
                int i = queue.Dequeue(), x = i % w, y = i / w;
                Reach(x - 1, y); Reach(x + 1, y); Reach(x, y - 1); Reach(x, y + 1);
            }

            // Grow the outside space back by the radius; the walkable cells it covers are the band.
            bool[] grown = Dilate(outer, w, h, radius, outsideValue: false);
            bool[] marked = new bool[size * size];
            int walkable = 0, enclosed = 0;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                // Blocked cells, including those in alsoBlocked, are never counted or marked.
                if (source[i]) continue;
                walkable++;
                // The block is translated back to full-grid coordinates, because callers index
                // marked by the flood's own size.
                if (grown[i]) { enclosed++; marked[(top + y) * size + left + x] = true; }
            }
            // For example, 1000 walkable cells with 300 in the band gives kept = 0.7.
            kept = walkable > 0 ? (float)(walkable - enclosed) / walkable : 1f;
            // A band that covers the player's own cell is refused.
            if (marked[f.SeedIndex]) return null;
            // A low share is still accepted when enough cells remain. For example, kept 0.2 of
            // 30000 walkable cells leaves 6000, which is at least 4000, so the result stands.
            if (kept < MinKept && walkable - enclosed < minArenaCells) return null;
            if (kept > MaxKept) return null;

            return marked;
        }

        /// <summary>
        /// True wherever a set cell of <paramref name="src"/> lies within <paramref name="r"/>
        /// cells along both axes (a square neighbourhood), done as a horizontal and then a
        /// vertical pass. Cells outside the array read as <paramref name="outsideValue"/>.
        /// </summary>
        static bool[] Dilate(bool[] src, int w, int h, int r, bool outsideValue)
        {
            var horiz = new bool[w * h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                bool hit = false;
                for (int k = -r; k <= r && !hit; k++)
                {
                    int xx = x + k;
                    hit = (uint)xx < (uint)w ? src[y * w + xx] : outsideValue;
                }
                horiz[y * w + x] = hit;
            }
            var result = new bool[w * h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                bool hit = false;
                for (int k = -r; k <= r && !hit; k++)
                {
                    int yy = y + k;
                    hit = (uint)yy < (uint)h ? horiz[yy * w + x] : outsideValue;
                }
                result[y * w + x] = hit;
            }
            return result;
        }
    }
}
