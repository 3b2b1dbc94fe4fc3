/*
 * A breadth-first flood over a square grid of cells, asking a ground probe cell by cell whether
 * there is walkable ground. It runs in slices (Step), so a caller can spread it over frames, and
 * keeps each walkable cell's ground height, the walkable bounds and the highest ground found.
 */
using System;
using System.Collections.Generic;

namespace SpellBrigadeMinimap.Core
{
    /// <summary>How far the flood has got with one cell.</summary>
    public enum CellState : byte { Unprocessed, Queued, Walkable, Blocked }

    /// <summary>
    /// Looks for walkable ground at world (x, z) near the height <paramref name="yHint"/>; true
    /// with its height in <paramref name="y"/> when the cell is walkable.
    /// </summary>
    public delegate bool GroundProbe(float x, float z, float yHint, out float y);

    public sealed class WalkableFlood
    {
        readonly CellState[] states;
        /// <summary>Ground height of walkable cells; for queued cells, the height of the neighbour
        /// that queued them, which is where the probe looks first.</summary>
        readonly float[] heights;
        readonly Queue<int> queue = new Queue<int>();

        /// <summary>Cells along each edge of the grid.</summary>
        public int Size { get; }
        public float CellSize { get; }
        /// <summary>World corner of cell (0, 0); grid x runs along world x and grid y along world z.</summary>
        public float OriginX { get; }
        public float OriginZ { get; }

        public int WalkableCount { get; private set; }
        /// <summary>Inclusive cell bounds of the walkable cells.</summary>
        public int MinX { get; private set; }
        public int MaxX { get; private set; } = -1;
        public int MinY { get; private set; }
        public int MaxY { get; private set; } = -1;
        /// <summary>Highest walkable ground found, so a camera above it sees all of it.</summary>
        public float MaxHeight { get; private set; } = float.NegativeInfinity;
        /// <summary>Grid index of the first seed, the player's cell where the grid is anchored; -1
        /// before any seed.</summary>
        public int SeedIndex { get; private set; } = -1;
        /// <summary>A walkable cell lay on the grid's edge, so the level may reach beyond the grid.</summary>
        public bool TouchedBorder { get; private set; }

        public bool HasWork => queue.Count > 0;

        /// <summary>A grid of size by size cells centred on world (centerX, centerZ).</summary>
        public WalkableFlood(int size, float cellSize, float centerX, float centerZ)
        {
            Size = size;
            CellSize = cellSize;
            OriginX = centerX - size * cellSize * 0.5f;
            OriginZ = centerZ - size * cellSize * 0.5f;
            MinX = MinY = size;
            states = new CellState[size * size];
            heights = new float[size * size];
        }

        public bool IsWalkable(int x, int y) => states[y * Size + x] == CellState.Walkable;

        /// <summary>The state of the cell under world (x, z); points off the grid read as Blocked,
        /// so they are never seeded.</summary>
        public CellState StateAt(float x, float z) => CellIndex(x, z, out int i) ? states[i] : CellState.Blocked;

        public bool TryGroundHeight(float x, float z, out float y)
        {
            bool walkable = CellIndex(x, z, out int i) && states[i] == CellState.Walkable;
            y = walkable ? heights[i] : 0f;
            return walkable;
        }

        /// <summary>Queues the cell under world (x, z), with ground expected at height y. The
        /// caller seeds only cells that StateAt reads as Unprocessed.</summary>
        public void Seed(float x, float z, float y)
        {
            CellIndex(x, z, out int i);
            if (SeedIndex < 0) SeedIndex = i;
            Enqueue(i, y);
        }

        /// <summary>Probes up to <paramref name="maxProbes"/> queued cells at their centres and
        /// returns how many it probed. Walkable cells queue their four neighbours.</summary>
        public int Step(int maxProbes, GroundProbe probe)
        {
            int done = 0;
            for (; done < maxProbes && queue.Count > 0; done++)
            {
                int i = queue.Dequeue(), cx = i % Size, cy = i / Size;
                if (!probe(OriginX + (cx + 0.5f) * CellSize, OriginZ + (cy + 0.5f) * CellSize, heights[i], out float y))
                {
                    states[i] = CellState.Blocked;
                    continue;
                }
                states[i] = CellState.Walkable;
                heights[i] = y;
                WalkableCount++;
                MinX = Math.Min(MinX, cx); MaxX = Math.Max(MaxX, cx);
                MinY = Math.Min(MinY, cy); MaxY = Math.Max(MaxY, cy);
                MaxHeight = Math.Max(MaxHeight, y);
                if (cx == 0 || cy == 0 || cx == Size - 1 || cy == Size - 1) TouchedBorder = true;
                // Each neighbour is looked for at this cell's height, so ramps are followed.
                if (cx > 0) Enqueue(i - 1, y);
                if (cx < Size - 1) Enqueue(i + 1, y);
                if (cy > 0) Enqueue(i - Size, y);
                if (cy < Size - 1) Enqueue(i + Size, y);
            }
            return done;
        }

        void Enqueue(int i, float yHint)
        {
            if (states[i] != CellState.Unprocessed) return;
            states[i] = CellState.Queued;
            heights[i] = yHint;
            queue.Enqueue(i);
        }

        bool CellIndex(float x, float z, out int i)
        {
            int cx = (int)MathF.Floor((x - OriginX) / CellSize), cy = (int)MathF.Floor((z - OriginZ) / CellSize);
            i = cy * Size + cx;
            return (uint)cx < (uint)Size && (uint)cy < (uint)Size;
        }
    }
}
