/*
 * Stand-in for Unity's physics queries and navigation mesh. Raycasts test the world-space boxes of
 * the live, enabled colliders; the navigation mesh is the list of flat walkable rectangles the
 * host puts into NavMesh.Walkable (each a Bounds whose top face is the walkable surface).
 */
using System;
using System.Collections.Generic;
using UnityEngine.AI;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public class Rigidbody : Component { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody? attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    /// <summary>A box of size around center, both in the object's local space.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 lo = new(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = transform.TransformPoint(center + Vector3.Scale(size * 0.5f,
                        new((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
                    lo = Vector3.Min(lo, corner);
                    hi = Vector3.Max(hi, corner);
                }
                return new((lo + hi) * 0.5f, hi - lo);
            }
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>The nearest collider box the ray enters within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            float best = maxDistance;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0
                    || (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                // A rotated box is tested through its axis-aligned world bounds, so the ray can
                // hit empty corners that Unity's oriented-box test would miss.
                Bounds b = c.bounds;
                // Because enter starts at zero, a ray whose origin is inside a box hits that box
                // at distance zero, while Unity does not report colliders that contain the origin.
                float enter = 0f, exit = best;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                    float v = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                    float lo = axis == 0 ? b.min.x : axis == 1 ? b.min.y : b.min.z;
                    float hi = axis == 0 ? b.max.x : axis == 1 ? b.max.y : b.max.z;
                    if (MathF.Abs(v) < 1e-8f)
                    {
                        if (o < lo || o > hi) enter = float.MaxValue;
                        continue;
                    }
                    float t0 = (lo - o) / v, t1 = (hi - o) / v;
                    enter = MathF.Max(enter, MathF.Min(t0, t1));
                    exit = MathF.Min(exit, MathF.Max(t0, t1));
                }
                if (enter > exit) continue;
                best = enter;
                hitInfo = new RaycastHit { collider = c };
            }
            return hitInfo.collider is not null;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
        public bool hit { get; internal set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>Walkable ground: the top face of each box. Set by the host.</summary>
        public static readonly List<Bounds> Walkable = new();

        /// <summary>The nearest walkable point within maxDistance of sourcePosition.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // areaMask is ignored here and every walkable rectangle counts, while Unity samples
            // only the areas the mask names.
            hit = default;
            float best = maxDistance;
            foreach (Bounds b in Walkable)
            {
                var p = new Vector3(Math.Clamp(sourcePosition.x, b.min.x, b.max.x), b.max.y, Math.Clamp(sourcePosition.z, b.min.z, b.max.z));
                float dist = Vector3.Distance(p, sourcePosition);
                if (dist > best) continue;
                best = dist;
                hit = new NavMeshHit { position = p, hit = true };
            }
            return hit.hit;
        }
    }
}
