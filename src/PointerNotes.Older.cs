using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SpellBrigadeMinimap.Core;
using UnityEngine;

namespace SpellBrigadeMinimap
{
    // Observes the game's screen pointers. There is one note per pointer when it is first seen. After
    // that, a line is written when the pointer is hidden or shown again, at most twice per pointer label
    // and 80 lines per run. These moments may last only a second or two, so the time since the last
    // change is written as well. This is for diagnosis only: it logs and never changes what the game
    // shows.
    internal sealed class PointerNotes
    {
        /// <summary>
        /// The 80th line carries the stop notice, and Observe returns before doing anything once
        /// the count reaches it.
        /// </summary>
        private const int MaxLinesPerRun = 80;
        private const int ChangesPerLabel = 2;

        /// <summary>
        /// Keyed by the native object address, so a fresh managed wrapper for the same pointer
        /// finds the same note.
        /// </summary>
        private readonly Dictionary<IntPtr, Seen> seen = new Dictionary<IntPtr, Seen>();
        private readonly HashSet<string> labelsLogged = new HashSet<string>();
        /// <summary>
        /// Counted per label, not per pointer, so pointers sharing a label share the two-line
        /// allowance.
        /// </summary>
        private readonly Dictionary<string, int> changesLogged = new Dictionary<string, int>();
        private int lines;
        private bool setupLogged;
        private bool animatorBroken;

        private sealed class Seen
        {
            public bool Shown;       // the shown-state last seen for this pointer
            public float Since;
            public string Label;     // made once per pointer
        }

        /// <summary>
        /// animatorBroken is kept, so once the animator signals fail they stay off until the mod
        /// reloads.
        /// </summary>
        public void Reset()
        {
            seen.Clear();
            labelsLogged.Clear();
            changesLogged.Clear();
            lines = 0;
            setupLogged = false;
        }

        // target is what the pointer aims at.
        public void Observe(Transform target, ScreenPointer sp, bool shown, string role, float now)
        {
            // Past the cap, shown-state and times are no longer tracked at all.
            if (lines >= MaxLinesPerRun) return;
            try
            {
                IntPtr key = sp.Pointer;
                if (!seen.TryGetValue(key, out Seen note))
                {
                    Vector3 p = target.position;
                    note = new Seen
                    {
                        Shown = shown,
                        Since = now,
                        Label = $"{sp.pointerType} pointer at '{target.name}'"
                    };
                    seen[key] = note;
                    // This also drops the note just added. A later call then treats the pointer as
                    // new, and labelsLogged stops its first line from repeating.
                    if (seen.Count > 2048) seen.Clear(); // the scene has gone; start over
                    // The note is still stored when the line is skipped, so later changes are
                    // tracked.
                    if (!labelsLogged.Add(note.Label + "|" + role)) return; // same object, same description
                    Line($"{note.Label} ({p.x:0},{p.z:0}): {role}; off screen {sp.offScreenBehaviour}, " +
                         $"on screen {sp.onScreenBehaviour}; {(shown ? "showing" : "not showing")}{AnimatorNote(sp)}.");
                    return;
                }
                // Since keeps the time of the last change, not of the last call.
                if (note.Shown == shown) return;
                changesLogged.TryGetValue(note.Label, out int seenChanges);
                if (seenChanges < ChangesPerLabel)
                {
                    changesLogged[note.Label] = seenChanges + 1;
                    Line($"{note.Label}: {(shown ? "showing" : "hidden")} after {now - note.Since:0.0} s{AnimatorNote(sp)}.");
                }
                // Updated even when the line was not written, so a logged time runs from the
                // latest change: hidden at 10.0 and shown at 11.5 logs "showing after 1.5 s".
                note.Shown = shown;
                note.Since = now;
            }
            catch (Exception e) { LogOnce.Error("noting a screen pointer", e); }
        }

        // The pointer prefabs and the game's show-delay settings, read once per world for the run-log.
        public void Setup(ScreenPointerManager spm)
        {
            // The flag is set before reading, so a failure is not retried on every call. A null
            // manager leaves it unset so a later call can still log.
            if (setupLogged || spm == null) return;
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
            try
            {
                // Only the first non-null configuration is logged.
                var cfgs = Resources.FindObjectsOfTypeAll<ObjectivePointerTimingConfiguration>();
                foreach (var cfg in cfgs)
                {
                    if (cfg == null) continue;
                    Mod.Log.LogInfo(
                        $"Objective pointer delays: {cfg.SingleplayerShowAfterDelay:0.#} s alone, " +
                        $"{cfg.MultiplayerShowAfterDelay:0.#} s in a party " +
                        $"({cfg.MultiplayerShowAfterDelayForFastObjectiveDirectionPointerTrait:0.#} s with the fast-pointer trait); " +
                        $"pieces: herding {Timing(cfg.HerdingObjectiveComponentPointerTiming)}, " +
                        $"push {Timing(cfg.PushObjectiveComponentPointerTiming)}, " +
                        $"stones {Timing(cfg.PetrifiedEnemiesObjectiveComponentPointerTiming)}.");
                    break;
                }
            }
            catch (Exception e) { LogOnce.Error("reading the objective pointer delays", e); }
        }

        private static string Timing(ObjectiveComponentPointerTiming t) =>
            t == null ? "?" : $"{t.ShowObjectiveComponentDelay:0.#} s ({t.ShowObjectiveComponentDelayFast:0.#} s fast)";

        private static void Prefab(string name, GameObject prefab)
        {
            var sp = prefab != null ? prefab.GetComponentInChildren<ScreenPointer>(true) : null;
            if (sp == null) { Mod.Log.LogInfo($"Pointer prefab '{name}': none."); return; }
            Mod.Log.LogInfo($"Pointer prefab '{name}': {sp.pointerType}; off screen {sp.offScreenBehaviour}, " +
                            $"on screen {sp.onScreenBehaviour}, highlighted off screen {sp.highlightOffScreenBehaviour}, " +
                            $"on screen {sp.highlightOnScreenBehaviour}.");
        }

        // What the animator says about this pointer now, with its highlighted and wasShown flags.
        private string AnimatorNote(ScreenPointer sp)
        {
            // After the first failure this returns "" without trying again, so one error is not
            // logged on every observation.
            if (animatorBroken) return "";
            try { return $" (animator {(WorldScanner.AnimatorShows(sp) ? "shown" : "hidden")}, highlighted {(sp.isHighlighted ? "yes" : "no")}, wasShown {(sp.wasShown ? "yes" : "no")})"; }
            catch (Exception e) { animatorBroken = true; LogOnce.Error("reading a pointer's signals", e); return ""; }
        }

        private void Line(string message)
        {
            lines++;
            Mod.Log.LogInfo(lines == MaxLinesPerRun ? message + " (pointer notes stop here for this run)" : message);
        }
    }
}
