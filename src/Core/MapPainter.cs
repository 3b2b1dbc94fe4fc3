/*
 * Turns the walkable flood into the minimap's texture. TryCrop cuts the grid down to the walkable
 * area plus padding; Classify sorts the cells into reachable ground, obstacles, plain floor beyond
 * the arena and the unmapped rest; Paint draws the flat map from them (or, before the classes
 * exist, a preview of the walkable cells), and PaintArt lays them over the level picture. Each
 * painting carries its world origin and size, so the map can be placed under the player.
 */
using System;
using System.Collections.Generic;

namespace SpellBrigadeMinimap.Core
{
    public enum CellClass : byte
    {
        /// <summary>Never walkable, and joined to the space around the walkable area.</summary>
        Unmapped,
        /// <summary>Ground the player can reach.</summary>
        Walkable,
        /// <summary>A blocked blob inside the walkable area: a rock, a tree, a solid piece of scenery.</summary>
        Obstacle,
        /// <summary>
        /// Ground the flood walked but that is cut off and joined to the outside: the band beyond the
        /// arena's walls, or scenery at its edge.
        /// </summary>
        Floor,
    }

    /// <summary>Cells of the flood's grid; grid x runs along world x and grid y along world z.</summary>
    public readonly struct CropRect
    {
        public readonly int X, Y, Width, Height;

        public CropRect(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    /// <summary>One colour per cell class, for the flat map and the art map alike.</summary>
    public sealed class MapPalette
    {
        public readonly Rgba Obstacle, Walkable, Floor, Wall;

        public MapPalette(Rgba obstacle, Rgba walkable, Rgba floor, Rgba wall)
        {
            Obstacle = obstacle;
            Walkable = walkable;
            Floor = floor;
            Wall = wall;
        }
    }

    /// <summary>A map image, one pixel per cell, with the world rectangle it covers.</summary>
    public sealed class PaintedMap
    {
        public PixelBuffer Image { get; }
        public float OriginX { get; }
        public float OriginZ { get; }
        public float WorldWidth { get; }
        public float WorldHeight { get; }

        internal PaintedMap(PixelBuffer image, WalkableFlood f, CropRect crop)
        {
            Image = image;
            OriginX = f.OriginX + crop.X * f.CellSize;
            OriginZ = f.OriginZ + crop.Y * f.CellSize;
            WorldWidth = crop.Width * f.CellSize;
            WorldHeight = crop.Height * f.CellSize;
        }
    }

    public static class MapPainter
    {
        /// <summary>
        /// The walkable bounds grown by <paramref name="padding"/> cells on every side and held
        /// inside the grid; false while the flood has no walkable cell.
        /// </summary>
        public static bool TryCrop(WalkableFlood f, int padding, out CropRect crop)
        {
            crop = default;
            if (f.WalkableCount == 0) return false;
            int left = Math.Max(0, f.MinX - padding), right = Math.Min(f.Size - 1, f.MaxX + padding);
            int bottom = Math.Max(0, f.MinY - padding), top = Math.Min(f.Size - 1, f.MaxY + padding);
            crop = new CropRect(left, bottom, right - left + 1, top - bottom + 1);
            return true;
        }

        /// <summary>
        /// Classes for the whole grid. A cell is blocked when the flood found no ground there or
        /// <paramref name="obstacles"/> marks it. Blocked cells joined to the ring just outside the
        /// walkable bounds are the outside: Floor where the flood had ground, Unmapped elsewhere.
        /// Enclosed blocked blobs are obstacles, unless smaller than
        /// <paramref name="minObstacleCells"/>, which is noise and counts as walkable.
        /// </summary>
        public static CellClass[] Classify(WalkableFlood f, int minObstacleCells, bool[]? obstacles)
        {
            int size = f.Size;
            var classes = new CellClass[size * size];
            int left = Math.Max(0, f.MinX - 1), right = Math.Min(size - 1, f.MaxX + 1);
            int bottom = Math.Max(0, f.MinY - 1), top = Math.Min(size - 1, f.MaxY + 1);
            bool Blocked(int x, int y) => !f.IsWalkable(x, y) || (obstacles != null && obstacles[y * size + x]);

            var seen = new bool[size * size];
            var blob = new List<int>();
            var queue = new Queue<int>();
            void Reach(int x, int y)
            {
                if (x < left || x > right || y < bottom || y > top) return;
                int n = y * size + x;
                if (seen[n] || !Blocked(x, y)) return;
                seen[n] = true;
                queue.Enqueue(n);
            }

            for (int y = bottom; y <= top; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    int start = y * size + x;
                    if (!Blocked(x, y))
                    {
                        classes[start] = CellClass.Walkable;
                        continue;
                    }
                    if (seen[start]) continue;

                    // Gather the blob of blocked cells, 4-connected, within the walkable bounds
                    // grown by one; a blob reaching that outer ring is the outside.
                    blob.Clear();
                    bool outside = false;
                    Reach(x, y);
                    while (queue.Count > 0)
                    {
                        int i = queue.Dequeue(), cx = i % size, cy = i / size;
                        blob.Add(i);
                        outside |= cx == left || cx == right || cy == bottom || cy == top;
                        Reach(cx - 1, cy);
                        Reach(cx + 1, cy);
                        Reach(cx, cy - 1);
                        Reach(cx, cy + 1);
                    }

                    foreach (int i in blob)
                    {
                        classes[i] = outside
                            ? f.IsWalkable(i % size, i / size) ? CellClass.Floor : CellClass.Unmapped
                            : blob.Count >= minObstacleCells ? CellClass.Obstacle : CellClass.Walkable;
                    }
                }
            }
            return classes;
        }

        /// <summary>
        /// The flat map over the crop grown by <paramref name="padding"/>; null while nothing is
        /// walkable. Without classes (the preview while the flood runs) walkable cells get the
        /// walkable colour and all else the wall.
        /// </summary>
        public static PaintedMap? Paint(WalkableFlood f, CellClass[]? classes, MapPalette palette, int padding)
        {
            if (!TryCrop(f, padding, out CropRect crop)) return null;
            var image = new PixelBuffer(crop.Width, crop.Height);
            for (int cy = 0; cy < crop.Height; cy++)
            {
                for (int cx = 0; cx < crop.Width; cx++)
                {
                    int x = crop.X + cx, y = crop.Y + cy;
                    CellClass c = classes?[y * f.Size + x]
                        ?? (f.IsWalkable(x, y) ? CellClass.Walkable : CellClass.Unmapped);
                    image.SetPixel(cx, cy, Colour(palette, c));
                }
            }
            return new PaintedMap(image, f, crop);
        }

        /// <summary>
        /// The classes laid over <paramref name="art"/>, the level picture taken over
        /// <paramref name="crop"/>. Walkable ground keeps the picture, as does any class whose
        /// palette colour has alpha 0. With <paramref name="highlightObstacles"/>, walkable cells
        /// touching an obstacle (diagonals too) take the walkable colour, a rim round the obstacle.
        /// </summary>
        public static PaintedMap PaintArt(WalkableFlood f, CellClass[] classes, PixelBuffer art, MapPalette palette,
            CropRect crop, bool highlightObstacles)
        {
            int size = f.Size;
            var image = new PixelBuffer(crop.Width, crop.Height);
            for (int cy = 0; cy < crop.Height; cy++)
            {
                for (int cx = 0; cx < crop.Width; cx++)
                {
                    int x = crop.X + cx, y = crop.Y + cy;
                    CellClass c = classes[y * size + x];
                    Rgba colour = c == CellClass.Walkable
                        ? highlightObstacles && NextToObstacle(classes, size, x, y) ? palette.Walkable : art.GetPixel(cx, cy)
                        : Colour(palette, c);
                    image.SetPixel(cx, cy, colour.A == 0 ? art.GetPixel(cx, cy) : colour);
                }
            }
            return new PaintedMap(image, f, crop);
        }

        static bool NextToObstacle(CellClass[] classes, int size, int x, int y)
        {
            for (int ny = Math.Max(0, y - 1); ny <= Math.Min(size - 1, y + 1); ny++)
            {
                for (int nx = Math.Max(0, x - 1); nx <= Math.Min(size - 1, x + 1); nx++)
                {
                    if (classes[ny * size + nx] == CellClass.Obstacle) return true;
                }
            }
            return false;
        }

        static Rgba Colour(MapPalette p, CellClass c) => c switch
        {
            CellClass.Walkable => p.Walkable,
            CellClass.Obstacle => p.Obstacle,
            CellClass.Floor => p.Floor,
            _ => p.Wall,
        };
    }
}
