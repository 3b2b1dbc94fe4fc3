/*
 * Logs how on-screen pointers appear and change, and sorts the renderers of a mapped area into
 * rocks and walls, ground effects, tinted groups and river lines. PointerNotes is fed one pointer
 * at a time through Observe, with Setup logging the pointer prefabs and timing configuration once
 * per run, and Reset clearing its state between runs. SceneryScan.Run makes one pass over every
 * mesh renderer inside the area's rectangle, then a pass over the rivers, and returns a filled
 * scan. When asked, it also writes a grouped report to the debug directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SpellBrigadeMinimap
{
    /// <summary>
    /// Notes each screen pointer the first time it is seen, and its first few changes between
    /// showing and hidden, up to a fixed number of lines per run. The early return keeps the
    /// cost small for pointers already noted.
    /// </summary>
    internal sealed class PointerNotes
    {
        /// <summary>
        /// Last known visibility of one pointer, the time it last flipped, and the text used to
        /// name it in the log.
        /// </summary>
        private sealed class Seen { public bool Shown; public float Since; public string Label; }
        /// <summary>
        /// Keyed by the pointer's native address, so one wrapper object per live pointer is
        /// tracked.
        /// </summary>
        private readonly Dictionary<nint, Seen> seen = new Dictionary<nint, Seen>();
        /// <summary>
        /// Keyed by label plus role, so two pointers of the same type on objects with the same name
        /// and role are logged only once.
        /// </summary>
        private readonly HashSet<string> labelsLogged = new HashSet<string>();
        /// <summary>
        /// Keyed by label alone, so the change allowance is shared by every pointer with that
        /// label, whatever its role.
        /// </summary>
        private readonly Dictionary<string, int> changesLogged = new Dictionary<string, int>();
        private const int MaxLinesPerRun = 80;
        private const int ChangesPerLabel = 2;
        private int lines;
        private bool setupLogged;
        /// <summary>
        /// Not cleared by Reset, so after one failed read the animator details are left out for the
        /// rest of the session.
        /// </summary>
        private bool animatorBroken;

        public void Reset()
        {
            // Clears the pointer table and both log allowances, so the next run logs pointers
            // again from scratch.
            seen.Clear();
            labelsLogged.Clear();
            changesLogged.Clear();
            lines = 0;
            setupLogged = false;
        }

        public void Observe(Transform target, ScreenPointer sp, bool shown, string role, float now)
        {
            // This runs before any other work, so once the cap is reached every call costs only
            // this comparison.
            if (lines >= MaxLinesPerRun) return;
            try
            {
                var pointer = sp.Pointer;
                if (!seen.TryGetValue(pointer, out var record))
                {
                    Vector3 p = target.position;
                    record = new Seen
                    {
                        Shown = shown,
                        Since = now,
                        Label = $"{sp.pointerType} pointer at '{target.name}'",
                    };
                    seen[pointer] = record;
                    // Past 2048 tracked pointers the whole table is dropped, and later sightings
                    // count as first sightings again. The label set still stops them from being
                    // logged twice.
                    if (seen.Count > 2048) seen.Clear();
                    // The record is kept even when its label was already logged, so later
                    // visibility changes of this pointer are still tracked.
                    if (!labelsLogged.Add(record.Label + "|" + role)) return;
                    Line($"{record.Label} ({p.x:0},{p.z:0}): {role}; off screen {sp.offScreenBehaviour}, on screen {sp.onScreenBehaviour}; {(shown ? "showing" : "not showing")}{AnimatorNote(sp)}.");
                    return;
                }
                // A repeat with unchanged visibility costs only the lookup and this comparison.
                if (record.Shown == shown) return;
                // A label with no entry yet reads as zero changes made.
                changesLogged.TryGetValue(record.Label, out int made);
                if (made < ChangesPerLabel)
                {
                    changesLogged[record.Label] = made + 1;
                    // The time shown is measured from the last flip or the first sighting. For
                    // example, a pointer first seen at 10.0 and hidden at 13.5 logs "hidden after
                    // 3.5 s".
                    Line($"{record.Label}: {(shown ? "showing" : "hidden")} after {now - record.Since:0.0} s{AnimatorNote(sp)}.");
                }
                // The record is updated even when the allowance is used up, so the next logged
                // duration still runs from the latest flip.
                record.Shown = shown;
                record.Since = now;
            }
            catch (Exception e) { LogOnce.Error("noting a screen pointer", e); }
        }

        /// <summary>
        /// The prefabs on the <see cref="ScreenPointerManager"/> decide how each kind is drawn,
        /// and the timing configuration how long objective pointers wait. Record them once per run.
        /// </summary>
        public void Setup(ScreenPointerManager spm)
        {
            if (setupLogged || spm == null) return;
            // Set before the reads, so a failing prefab or configuration is not retried on every
            // later call in the same run.
            setupLogged = true;
            try
            {
                Prefab("objective", spm.objectiveScreenPointerPrefab);
                Prefab("objective component", spm.objectiveComponentScreenPointerPrefab);
                Prefab("objective component hint", spm.objectiveComponentScreenHintPointerPrefab);
                Prefab("boss", spm.bossScreenPointerPrefab);
                Prefab("downed player", spm.defeatedPlayerScreenPointerPrefab);
                Prefab("ping location", spm.pingLocationScreenPointerPrefab);
                Prefab("ping danger", spm.pingDangerScreenPointerPrefab);
            }
            catch (Exception e) { LogOnce.Error("reading the screen pointer prefabs", e); }
            // A separate try, so a failure reading the prefabs still lets the timing be logged.
            try
            {
                foreach (var c in Resources.FindObjectsOfTypeAll<ObjectivePointerTimingConfiguration>())
                {
                    if (c == null) continue;
                    Mod.Log.LogInfo($"Objective pointer delays: {c.SingleplayerShowAfterDelay:0.#} s alone, {c.MultiplayerShowAfterDelay:0.#} s in a party " +
                                    $"({c.MultiplayerShowAfterDelayForFastObjectiveDirectionPointerTrait:0.#} s with the fast-pointer trait); pieces: " +
                                    $"herding {Timing(c.HerdingObjectiveComponentPointerTiming)}, push {Timing(c.PushObjectiveComponentPointerTiming)}, " +
                                    $"stones {Timing(c.PetrifiedEnemiesObjectiveComponentPointerTiming)}.");
                    // Only the first non-null configuration found is logged.
                    break;
                }
            }
            catch (Exception e) { LogOnce.Error("reading the objective pointer delays", e); }
        }

        private static string Timing(ObjectiveComponentPointerTiming t)
            => t == null ? "?" : $"{t.ShowObjectiveComponentDelay:0.#} s ({t.ShowObjectiveComponentDelayFast:0.#} s fast)";

        private static void Prefab(string name, GameObject prefab)
        {
            // Passing true also searches inactive children, since the pointer may sit on a
            // disabled child of the prefab.
            var sp = prefab != null ? prefab.GetComponentInChildren<ScreenPointer>(true) : null;
            if (sp == null) { Mod.Log.LogInfo($"Pointer prefab '{name}': none."); return; }
            Mod.Log.LogInfo($"Pointer prefab '{name}': {sp.pointerType}; off screen {sp.offScreenBehaviour}, on screen {sp.onScreenBehaviour}, " +
                            $"highlighted off screen {sp.highlightOffScreenBehaviour}, on screen {sp.highlightOnScreenBehaviour}.");
        }

        private string AnimatorNote(ScreenPointer sp)
        {
            if (animatorBroken) return "";
            // Any exception here marks the animator as unreadable for good and returns an empty
            // note, so the caller's line is still written.
            try { return $" (animator {(WorldScanner.AnimatorShows(sp) ? "shown" : "hidden")}, highlighted {(sp.isHighlighted ? "yes" : "no")}, wasShown {(sp.wasShown ? "yes" : "no")})"; }
            catch (Exception e) { animatorBroken = true; LogOnce.Error("reading a pointer's signals", e); return ""; }
        }

        private void Line(string message)
        {
            lines++;
            // The 80th line carries the stop notice, and after that Observe returns at its first
            // check.
            Mod.Log.LogInfo(lines == MaxLinesPerRun ? message + " (pointer notes stop here for this run)" : message);
        }
    }

    /// <summary>
    /// The scenery of the mapped area, found by what each renderer is made of, what it is
    /// named, how tall it is and whether it has a solid collider; tints come from
    /// <see cref="MinimapConfig.TintKeywords"/>-style word:color entries.
    /// </summary>
    internal sealed class SceneryScan
    {
        // Anything shorter than this is never counted as a rock or wall.
        private const float MinSolidHeight = 1f;

        /// <summary>
        /// Checked before anything else, so a renderer matching one of these is never counted as
        /// solid or tinted.
        /// </summary>
        private static readonly string[] EffectWords = { "respawn", "gore", "splash", "crosshair", "blood", "tornado", "hazard", "objectivemask" };

        // Never an obstacle, however tall.
        private static readonly string[] NeverSolidWords = { "pebble", "grass", "bush", "flower", "tree", "foliage", "dandilion", "dandelion" };

        /// <summary>
        /// The rocks and walls of the mapped area: tall enough renderers matched by material,
        /// mesh or object name from the keyword list, or carrying a solid collider. With a
        /// report requested, every renderer of the area is counted and written to the debug
        /// directory.
        /// </summary>
        public readonly List<Renderer> Solid = new List<Renderer>();
        /// <summary>
        /// Renderers whose material, mesh or object name contains one of the effect words.
        /// </summary>
        public readonly List<Renderer> Effects = new List<Renderer>();
        /// <summary>
        /// One group per valid tint entry, in list order, each holding the renderers that matched
        /// its word.
        /// </summary>
        public readonly List<TintGroup> Tints = new List<TintGroup>();
        /// <summary>
        /// Line renderers of enabled River components, found apart from the mesh pass.
        /// </summary>
        public readonly List<Renderer> Rivers = new List<Renderer>();

        public sealed class TintGroup
        {
            public string Word;
            public Core.Rgba Color;
            public readonly List<Renderer> Renderers = new List<Renderer>();
        }

        public static SceneryScan Run(float originX, float originZ, float maxX, float maxZ, string obstacleKeywordList, string tintList, bool writeReport)
        {
            var scan = new SceneryScan();
            // Split on commas, trimmed and lower-cased, with empty entries dropped. For example, "
            // Rock, ,Cliff" becomes "rock" and "cliff". An empty list matches nothing.
            string[] keywords = (obstacleKeywordList ?? "")
                .Split(',').Select(k => k.Trim().ToLowerInvariant()).Where(k => k.Length > 0).ToArray();
            scan.Tints.AddRange(ParseTints(tintList));
            // Null unless a report is wanted, and the report steps check for null.
            var byName = writeReport ? new Dictionary<string, Row>() : null;
            foreach (var r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
            {
                // Disabled renderers and objects inactive in the hierarchy are skipped.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                var b = r.bounds;
                Vector3 c = b.center;
                // Placement is judged by the bounds centre alone, with the edges included, so a
                // large rock hanging over the border counts only if its centre is inside.
                if (c.x < originX || c.x > maxX || c.z < originZ || c.z > maxZ) continue;
                string material = NameOf(r.sharedMaterial);
                string mesh = NameOf(r.GetComponent<MeshFilter>()?.sharedMesh);
                string objectName = Simplify(r.gameObject.name);
                string kind = "";
                Collider collider = null;
                if (Matches(EffectWords, material, mesh, objectName))
                {
                    scan.Effects.Add(r);
                    kind = "effect";
                }
                else
                {
                    // Keywords are tried before colliders, so the slower hierarchy search runs
                    // only for tall renderers without a keyword match.
                    if (b.size.y >= MinSolidHeight && !Matches(NeverSolidWords, material, mesh, objectName))
                    {
                        if (Matches(keywords, material, mesh, objectName)) kind = "SOLID";
                        else if ((collider = SolidCollider(r.gameObject)) != null) kind = "SOLID";
                        if (kind == "SOLID") scan.Solid.Add(r);
                    }
                    // Tints are applied to solid and non-solid renderers alike. A renderer joins
                    // only the first matching group, and its kind becomes "tint" or "SOLID+tint".
                    foreach (var group in scan.Tints)
                        if (Matches(new[] { group.Word }, material, mesh, objectName)) { group.Renderers.Add(r); kind = kind.Length > 0 ? kind + "+tint" : "tint"; break; }
                }
                if (byName != null)
                {
                    // For the report, a collider is also looked up for renderers that skipped the
                    // solid test, such as effects or short objects.
                    collider ??= SolidCollider(r.gameObject);
                    string key = $"{material} | {mesh} | {objectName}";
                    // Renderers are grouped by material, mesh and simplified name. The first
                    // renderer of a group sets its layer, kind and collider.
                    if (!byName.TryGetValue(key, out var row)) byName[key] = row = new Row { Layer = r.gameObject.layer, Kind = kind,
                        Collider = collider == null ? "-" : $"{collider.GetIl2CppType().Name}@{collider.gameObject.layer}" };
                    row.Count++;
                    // Footprint is the bounds' x by z extent, summed over the group.
                    row.Area += b.size.x * b.size.z;
                    row.Tallest = Math.Max(row.Tallest, b.size.y);
                }
            }
            // Rivers get their own try, so a failure here still returns the mesh results.
            try
            {
                foreach (var river in UnityEngine.Object.FindObjectsOfType<River>())
                {
                    var line = river != null ? river.riverRenderer : null;
                    if (line != null && line.enabled) scan.Rivers.Add(line);
                }
            }
            catch (Exception e) { LogOnce.Error("finding the river", e); }
            Mod.Log.LogInfo($"Scenery: {scan.Solid.Count} rocks and walls, {scan.Effects.Count} ground effects hidden from pictures, {scan.Tints.Sum(t => t.Renderers.Count)} tinted, {scan.Rivers.Count} river(s).");
            if (byName != null)
            {
                var report = new System.Text.StringBuilder();
                report.AppendLine($"Objects in the mapped area, {originX:0},{originZ:0} to {maxX:0},{maxZ:0}.");
                report.AppendLine($"Obstacle keywords: {string.Join(", ", keywords)}.");
                report.AppendLine("kind | material | mesh | object  ->  count, footprint m2, tallest, layer, collider(type@layer)");
                // The 300 groups with the largest total footprint come first.
                foreach (var kv in byName.OrderByDescending(kv => kv.Value.Area).Take(300))
                    report.AppendLine($"{kv.Value.Kind,-6} | {kv.Key}  ->  {kv.Value.Count}, {kv.Value.Area:0}, {kv.Value.Tallest:0.0}, {kv.Value.Layer}, {kv.Value.Collider}");
                DebugImages.SaveText("scene-objects", report.ToString());
            }
            return scan;
        }

        private sealed class Row { public int Count; public int Layer; public float Area; public float Tallest; public string Kind; public string Collider; }

        /// <summary>Comma-separated "word:RRGGBB" entries, such as "haze:AB8DC7".</summary>
        private static IEnumerable<TintGroup> ParseTints(string list)
        {
            foreach (string part in (list ?? "").Split(','))
            {
                if (part.Trim().Length == 0) continue;
                // An entry with no colon or more than one is rejected below, since both word and
                // hex stay empty.
                var bits = part.Split(':');
                string word = bits.Length == 2 ? bits[0].Trim().ToLowerInvariant() : "";
                string hex = bits.Length == 2 ? bits[1].Trim().TrimStart('#') : "";
                // A leading '#' is allowed. Exactly six hex digits are needed, so the parsed value
                // fits in 24 bits and is never negative.
                if (word.Length == 0 || hex.Length != 6 || !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int rgb))
                {
                    Mod.Log.LogWarning($"Ignoring tint '{part.Trim()}' (expected word:RRGGBB).");
                    continue;
                }
                // The bytes come from the top, middle and low eight bits. For example, AB8DC7
                // gives red AB, green 8D and blue C7, fully opaque.
                yield return new TintGroup { Word = word, Color = new Core.Rgba((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255) };
            }
        }

        /// <summary>A physics collider that stops anything, on the object or within its hierarchy.</summary>
        private static Collider SolidCollider(GameObject go)
        {
            try
            {
                // The object is tried first, then its active children (an inactive one stops
                // nothing), then its parents, and the first solid collider found is returned.
                foreach (var c in go.GetComponents<Collider>()) if (IsSolid(c)) return c;
                foreach (var c in go.GetComponentsInChildren<Collider>(false)) if (IsSolid(c)) return c;
                foreach (var c in go.GetComponentsInParent<Collider>(true)) if (IsSolid(c)) return c;
            }
            catch { }
            return null;
        }

        private static bool IsSolid(Collider c)
            => c != null && c.enabled && !c.isTrigger && c.attachedRigidbody == null;

        private static bool Matches(string[] keys, params string[] names)
        {
            foreach (string n in names)
            {
                string name = (n ?? "").ToLowerInvariant();
                // Plain substring matching on the lower-cased names, so "rock" also matches
                // "rockface". A null name is read as empty.
                foreach (string k in keys) if (name.Contains(k)) return true;
            }
            return false;
        }

        /// <summary>
        /// Strips the " (Instance)" suffix that runtime copies of materials carry, so copies group
        /// with their source.
        /// </summary>
        private static string NameOf(UnityEngine.Object o) => o == null ? "-" : (o.name ?? "-").Replace(" (Instance)", "");
        /// <summary>
        /// Removes trailing copy numbers and "(Clone)", so "Rock (3)" and "Rock(Clone)" both become
        /// "Rock".
        /// </summary>
        private static string Simplify(string name) => Regex.Replace(name ?? "-", @"(\s*\(\d+\))+$|\(Clone\)", "").Trim();
    }
}
