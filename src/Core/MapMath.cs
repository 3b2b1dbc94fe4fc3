/*
 * Where world points fall on the minimap panel. The panel is centred on the player, with x to the
 * right and y up, and turned by the camera's yaw as the map root is, so what lies ahead on screen
 * lies above the centre. Points off the map are pinned to the rim of a round or square map with
 * the angle that points at them, and the player's arrow gets its turn on the panel.
 */
using System;
using System.Numerics;

namespace SpellBrigadeMinimap.Core
{
    /// <summary>
    /// One frame's view: the player's ground position (world x, world z), the yaw the map is turned
    /// by, and the panel's half size in layout units.
    /// </summary>
    public readonly struct MapView
    {
        public readonly Vector2 Center;
        /// <summary>Degrees clockwise from north (world +z), as a camera's eulerAngles.y.</summary>
        public readonly float Yaw;
        public readonly float HalfSize;
        /// <summary>Panel units per world unit: the radius shown around the player fills the half size.</summary>
        public readonly float Scale;

        public MapView(Vector2 center, float yaw, float radius, float halfSize)
        {
            Center = center;
            Yaw = yaw;
            HalfSize = halfSize;
            Scale = halfSize / radius;
        }
    }

    public static class MapMath
    {
        const float Deg = 180f / MathF.PI;

        /// <summary>
        /// The world point in panel units from the centre. The map root is turned by +yaw (counter-
        /// clockwise on screen), so the offset is turned the same way: with yaw 90 the camera looks
        /// east, and a point east of the player lands above the centre.
        /// </summary>
        public static Vector2 WorldToPanel(in MapView view, Vector2 world)
        {
            Vector2 d = (world - view.Center) * view.Scale;
            float a = view.Yaw / Deg, cos = MathF.Cos(a), sin = MathF.Sin(a);
            return new Vector2(d.X * cos - d.Y * sin, d.X * sin + d.Y * cos);
        }

        public static bool IsInside(Vector2 p, float half) => Math.Abs(p.X) <= half && Math.Abs(p.Y) <= half;

        public static bool IsInsideCircle(Vector2 p, float half) => p.LengthSquared() <= half * half;

        /// <summary>
        /// Pins p to the circle <paramref name="inset"/> inside the rim of a round map. The angle is
        /// the direction to p in degrees counter-clockwise from the panel's x axis, so a sprite
        /// drawn pointing up points at p when turned by angle - 90.
        /// </summary>
        public static void ClampToCircle(Vector2 p, float half, float inset, out Vector2 at, out float angle)
        {
            angle = MathF.Atan2(p.Y, p.X) * Deg;
            at = Vector2.Normalize(p) * (half - inset);
        }

        /// <summary>
        /// Pins p to the square <paramref name="inset"/> inside the edge of a square map, along the
        /// line from the centre, so the pin still points straight at p; the angle is as for ClampToCircle.
        /// </summary>
        public static void ClampToEdge(Vector2 p, float half, float inset, out Vector2 at, out float angle)
        {
            angle = MathF.Atan2(p.Y, p.X) * Deg;
            at = p * ((half - inset) / Math.Max(Math.Abs(p.X), Math.Abs(p.Y)));
        }

        /// <summary>
        /// The z turn, in degrees counter-clockwise, for an up-pointing arrow to show the facing
        /// (world x, world z) on a map turned by yaw: facing north with yaw 0 gives 0, facing east
        /// gives -90.
        /// </summary>
        public static float HeadingToPanelAngle(Vector2 facing, float yaw) => yaw - MathF.Atan2(facing.X, facing.Y) * Deg;
    }
}
