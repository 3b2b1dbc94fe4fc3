/*
 * Keeps one list per actor type, filled either by a creation hook through Add or by searching the
 * level, with entries deduplicated by native address. All decides on each call whether to search:
 * on a timer when no working hook exists, or as a check of the hook until it is trusted or found
 * wanting. It then prunes destroyed actors and returns the list. Active filters that list into a
 * caller's buffer.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SpellBrigadeMinimap
{
    /// <summary>
    /// The live actors of one kind, as delivered by a creation hook and checked against a
    /// search of the level. Without a working hook the level is searched on a timer; with one,
    /// a few checks decide whether the hook can be trusted, and kinds that appear mid-run
    /// keep being checked.
    /// </summary>
    internal sealed class Live<T> where T : Behaviour
    {
        public readonly string What;
        private readonly List<T> items = new List<T>();
        private readonly HashSet<nint> known = new HashSet<nint>();
        private readonly bool appearsMidRun;
        /// <summary>
        /// Hooked is set by Spawned once the kind's Awake is patched. Broken and Trusted are set by a
        /// check search (Trusted also by Spawned) and are not cleared by NewRun.
        /// </summary>
        public bool Hooked, Broken, Trusted;
        public int Searches { get; private set; }

        public Live(string what, bool appearsMidRun) { What = what; this.appearsMidRun = appearsMidRun; }

        public void Add(T x)
        {
            try
            {
                if (x == null) return;
                // Only actors reported by the hook raise the delivered count, which the check uses
                // to tell a quiet hook from a working one.
                if (known.Add(x.Pointer)) { items.Add(x); delivered++; }
            }
            catch { }
        }

        private int delivered;
        private int checksLeft;
        private float nextSearch, nextCheck;

        /// <summary>
        /// Gives the hook a few seconds before the first check, then checks a couple more
        /// times on a timer.
        /// </summary>
        public void NewRun(float now, float stagger)
        { nextSearch = 0; nextCheck = now + 3 + stagger; checksLeft = 3; }

        public List<T> All(float now, float fallbackSeconds)
        {
            if (!Hooked || Broken)
            {
                if (now >= nextSearch) { nextSearch = now + fallbackSeconds; Search(false); }
            }
            else if (!Trusted && now >= nextCheck)
            {
                if (checksLeft > 0 || appearsMidRun)
                {
                    // Later checks come 12, 45 and 60 seconds apart. After the three, kinds that
                    // appear mid-run keep being checked every 60 seconds until a verdict.
                    nextCheck = now + (checksLeft == 3 ? 12 : checksLeft == 2 ? 45 : 60);
                    if (checksLeft > 0) checksLeft--;
                    Search(true);
                }
            }
            // Walks backwards, so removing an entry leaves the unvisited indices valid.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                bool dead;
                try { dead = items[i] == null; } catch { dead = true; }
                // Removing the address may fail for a destroyed actor, in which case only the list
                // entry goes.
                if (dead) { try { known.Remove(items[i].Pointer); } catch { } items.RemoveAt(i); }
            }
            return items;
        }

        /// <summary>
        /// Fills the caller's list, cleared first, with the actors that are active and enabled.
        /// </summary>
        public void Active(float now, float fallbackSeconds, List<T> into)
        {
            into.Clear();
            var all = All(now, fallbackSeconds);
            for (int i = 0; i < all.Count; i++) try { if (all[i].isActiveAndEnabled) into.Add(all[i]); } catch { }
        }

        private void Search(bool checking)
        {
            Searches++;
            int added = 0;
            try
            {
                foreach (var x in UnityEngine.Object.FindObjectsOfType<T>())
                {
                    if (x != null && known.Add(x.Pointer)) { items.Add(x); added++; }
                }
            }
            catch (Exception e) { LogOnce.Error("finding " + What, e); return; }
            if (!checking) return;
            if (added > 0)
            {
                Broken = true;
                Mod.Log.LogWarning($"{What}: {added} existed that the creation hook did not report; searching the level for them instead from now on.");
            }
            else if (delivered > 0)
            {
                Trusted = true;
                Spawned.Proved(this);
            }
        }
    }

}
