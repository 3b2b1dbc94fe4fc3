/*
 * Sorts the enabled, active mesh renderers whose bounds centre lies inside an xz rectangle into
 * effect, solid and tint lists, and collects enabled river renderers. Run does this in one pass.
 * Material, mesh and object names are matched by lowercase substring: effect words are checked
 * first, then a height gate and the never-solid words, then the obstacle keywords or a blocking
 * collider. When asked, it also tallies each name combination and saves a text report of the 300
 * with the largest summed footprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SpellBrigadeMinimap.Core;
using UnityEngine;

namespace SpellBrigadeMinimap
{
    // One pass over the mesh renderers in the mapped area. The obstacle keywords choose the solid ones
    // (rocks and walls). Renderers that match no keyword may still count as solid when a collider stops
    // walking. EffectWords marks ground effects, which are hidden from pictures. Tint words group
    // renderers under a plain colour. Rivers come from the game's river renderers.
    internal sealed class SceneryScan
    {
        /// <summary>
        /// World units of bounds height. A flat piece 0.5 high is never solid, even when a keyword
        /// or collider matches.
        /// </summary>
        private const float MinSolidHeight = 1f;
        /// <summary>
        /// Checked before every other rule, so an effect renderer is never solid and never tinted.
        /// </summary>
        private static readonly string[] EffectWords =
            { "respawn", "gore", "splash", "crosshair", "blood", "tornado", "hazard", "objectivemask" };
        // Plants and ground cover never count as solid, whatever the keywords or colliders say.
        private static readonly string[] NeverSolidWords =
            { "pebble", "grass", "bush", "flower", "tree", "foliage", "dandilion", "dandelion" };

        /// <summary>
        /// Each renderer is added at most once, because the scan visits each renderer only once.
        /// </summary>
        public readonly List<Renderer> Solid = new List<Renderer>();
        public readonly List<Renderer> Effects = new List<Renderer>();
        public readonly List<TintGroup> Tints = new List<TintGroup>();
        public readonly List<Renderer> Rivers = new List<Renderer>();

        /// <summary>
        /// A lowercase word, its colour, and the renderers whose names contain that word.
        /// </summary>
        public sealed class TintGroup
        {
            public string Word;
            public Rgba Color;
            public readonly List<Renderer> Renderers = new List<Renderer>();
        }

        /// <summary>
        /// The rectangle is inclusive on all four sides. writeReport only adds the tally and the
        /// saved text, and leaves the lists unchanged.
        /// </summary>
        public static SceneryScan Run(float originX, float originZ, float maxX, float maxZ,
                                      string obstacleKeywordList, string tintList, bool writeReport)
        {
            var scan = new SceneryScan();
            // Empty keys are dropped because Contains("") would match every name. For example, "
            // Rock, ,WALL" gives rock and wall, and a null list gives no keys.
            string[] keys = (obstacleKeywordList ?? "").Split(',')
                .Select(k => k.Trim().ToLowerInvariant()).Where(k => k.Length > 0).ToArray();
            scan.Tints.AddRange(ParseTints(tintList));
            var tally = writeReport ? new Dictionary<string, Row>() : null;

            Il2CppArrayBase<MeshRenderer> all = UnityEngine.Object.FindObjectsOfType<MeshRenderer>();
            for (int i = 0; i < all.Length; i++)
            {
                MeshRenderer r = all[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue; // culled by the game
                Bounds b = r.bounds;
                Vector3 c = b.center;
                // Only the bounds centre is tested, so a large wall that overlaps the rectangle is
                // skipped when its centre lies outside.
                if (c.x < originX || c.x > maxX || c.z < originZ || c.z > maxZ) continue;

                // NameOf gives "-" for a missing material or mesh, so Matches always receives
                // three non-null strings.
                string mat = NameOf(r.sharedMaterial), mesh = NameOf(r.GetComponent<MeshFilter>()?.sharedMesh),
                       obj = Simplify(r.gameObject.name);
                string kind = "";
                Collider collider = null;
                if (Matches(EffectWords, mat, mesh, obj))
                {
                    scan.Effects.Add(r);
                    kind = "effect";
                }
                else
                {
                    // The never-solid words override both the obstacle keywords and colliders.
                    if (b.size.y >= MinSolidHeight && !Matches(NeverSolidWords, mat, mesh, obj))
                    {
                        if (Matches(keys, mat, mesh, obj)) kind = "SOLID";
                        else if ((collider = SolidCollider(r.gameObject)) != null) kind = "SOLID"; // not a keyword, but it stops walking
                        if (kind == "SOLID") scan.Solid.Add(r);
                    }
                    // Tinting is independent of solidity and uses the first matching group in list
                    // order, so a tall rock can be "SOLID+tint".
                    foreach (var grp in scan.Tints)
                        if (Matches(new[] { grp.Word }, mat, mesh, obj))
                        {
                            grp.Renderers.Add(r);
                            kind = kind.Length > 0 ? kind + "+tint" : "tint";
                            break;
                        }
                }

                if (tally != null)
                {
                    // For effects, keyword matches and short pieces the collider is still null
                    // here, so it is looked up for the report only.
                    collider = collider ?? SolidCollider(r.gameObject);
                    string keyName = $"{mat} | {mesh} | {obj}";
                    // The first renderer with a given name combination fixes its layer, kind and
                    // collider. Later ones only add to count, area and height.
                    if (!tally.TryGetValue(keyName, out Row row))
                        tally[keyName] = row = new Row {
                            Layer = r.gameObject.layer, Kind = kind,
                            Collider = collider == null ? "-" : $"{collider.GetIl2CppType().Name}@{collider.gameObject.layer}" };
                    row.Count++;
                    // Footprint is the bounds' x times z, so a 2 by 3 box adds 6.
                    row.Area += b.size.x * b.size.z;
                    row.Tallest = Math.Max(row.Tallest, b.size.y);
                }
            }

            // A failure here is logged and the scan still returns with the lists it already has.
            try { foreach (var rv in UnityEngine.Object.FindObjectsOfType<River>()) if (rv != null && rv.riverRenderer != null && rv.riverRenderer.enabled) scan.Rivers.Add(rv.riverRenderer); }
            catch (Exception e) { LogOnce.Error("finding the river", e); }

            Mod.Log.LogInfo($"Scenery: {scan.Solid.Count} rocks and walls, {scan.Effects.Count} ground effects hidden from pictures, " +
                            $"{scan.Tints.Sum(t => t.Renderers.Count)} tinted, {scan.Rivers.Count} river(s).");
            if (tally != null)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Objects in the mapped area, {originX:0},{originZ:0} to {maxX:0},{maxZ:0}.");
                sb.AppendLine($"Obstacle keywords: {string.Join(", ", keys)}.");
                sb.AppendLine("kind | material | mesh | object  ->  count, footprint m2, tallest, layer, collider(type@layer)");
                // Sorted by summed footprint, so the biggest contributors to the picture come
                // first.
                foreach (var kv in tally.OrderByDescending(kv => kv.Value.Area).Take(300))
                    sb.AppendLine($"{kv.Value.Kind,-6} | {kv.Key}  ->  {kv.Value.Count}, {kv.Value.Area:0}, {kv.Value.Tallest:0.0}, {kv.Value.Layer}, {kv.Value.Collider}");
                DebugImages.SaveText("scene-objects", sb.ToString());
            }
            return scan;
        }

        private sealed class Row
        {
            public int Count, Layer;
            public float Area, Tallest;
            public string Kind, Collider;
        }

        /// <summary>
        /// Each comma-separated item must be word:RRGGBB with an optional '#'. Blank items are
        /// skipped quietly, and malformed ones are skipped with a warning.
        /// </summary>
        private static IEnumerable<TintGroup> ParseTints(string list)
        {
            foreach (string item in (list ?? "").Split(','))
            {
                if (item.Trim().Length == 0) continue;
                var p = item.Split(':');
                string word = p.Length == 2 ? p[0].Trim().ToLowerInvariant() : "";
                string hex = p.Length == 2 ? p[1].Trim().TrimStart('#') : "";
                // Six hex digits are required. For example, "stone:#808080" passes, while
                // "stone:888" or "a:b:c" is ignored.
                if (word.Length == 0 || hex.Length != 6 || !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int rgb))
                { Mod.Log.LogWarning($"Ignoring tint '{item.Trim()}' (expected word:RRGGBB)."); continue; }
                // The byte casts keep the low eight bits of each shift, so ff8000 gives red 255,
                // green 128, blue 0, always fully opaque.
                yield return new TintGroup { Word = word, Color = new Rgba((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255) };
            }
        }

        // The collider that stops walking: enabled, not a trigger and without a rigidbody. It may sit on
        // the object itself, on a child or on a parent.
        private static Collider SolidCollider(GameObject go)
        {
            try
            {
                // Own components, then active children, then parents. The first solid
                // collider wins, and an exception counts as none.
                foreach (Collider c in go.GetComponents<Collider>()) if (IsSolid(c)) return c;
                // Inactive children are left out. The parent search below includes inactive
                // parents.
                foreach (Collider c in go.GetComponentsInChildren<Collider>(false)) if (IsSolid(c)) return c;
                foreach (Collider c in go.GetComponentsInParent<Collider>(true)) if (IsSolid(c)) return c;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A collider attached to a rigidbody does not count, even when it is enabled and not a
        /// trigger.
        /// </summary>
        private static bool IsSolid(Collider c) =>
            c != null && c.enabled && !c.isTrigger && c.attachedRigidbody == null;

        /// <summary>
        /// Case-insensitive only because the keys are already lowercase. The first name that
        /// contains any key returns true.
        /// </summary>
        private static bool Matches(string[] keys, params string[] names)
        {
            foreach (string n in names)
            {
                string s = (n ?? "").ToLowerInvariant();
                foreach (string k in keys) if (s.Contains(k)) return true;
            }
            return false;
        }

        /// <summary>
        /// Unity appends " (Instance)" to material copies, so removing it lets copies group with
        /// their shared material.
        /// </summary>
        private static string NameOf(UnityEngine.Object o) =>
            o == null ? "-" : (o.name ?? "-").Replace(" (Instance)", "");
        /// <summary>
        /// Removes trailing numbered suffixes and any "(Clone)". For example, "Rock(Clone) (2)"
        /// becomes "Rock" and "Wall (3) (4)" becomes "Wall".
        /// </summary>
        private static string Simplify(string name) =>
            System.Text.RegularExpressions.Regex.Replace(name ?? "-", @"(\s*\(\d+\))+$|\(Clone\)", "").Trim();
    }
}
