/*
 * Keeps one Live collection per kind of level piece and fills it from Harmony postfixes on each
 * type's Awake. Install patches every kind once, reading from the config which hooks were proved
 * for the current game build. Proved writes the trusted set back in the same "build|name,name"
 * form. Trust spreads: three proved names at startup, or three trusted kinds when Proved runs,
 * make every hooked kind trusted. NewRun staggers each kind's search start, and Searches sums
 * their counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace SpellBrigadeMinimap;

/// <summary>
/// Tracks the level's pieces through Harmony hooks on their creation (Awake). Where a hook is missing or not yet
/// trusted, the map searches the level for them instead. A hook that has been proved against a search is
/// remembered between sessions for the same game build.
/// </summary>
internal static class Spawned
{
    /// <summary>
    /// Only ever set to true, inside Proved, so spreading trust to the other hooked kinds happens
    /// at most once per process.
    /// </summary>
    private static bool allTrusted; // set once enough hooks have proved themselves to trust the rest
    public static readonly Live<ObjectiveManagerBase> Objectives = new("objectives", true);
    public static readonly Live<HuntTarget> HuntTargets = new("hunt targets", true);
    public static readonly Live<Al.Fire.Tornado> Tornadoes = new("tornadoes", true);
    public static readonly Live<JellyfishEventEnemyController> Jellyfish = new("jellyfish", true);
    public static readonly Live<JellyfishDamageTrail> JellyTrails = new("jellyfish trails", true);
    public static readonly Live<PortalOrchestrator> PortalOrchestrators = new("portal sets", false);
    public static readonly Live<Portal> Portals = new("portals", false);
    public static readonly Live<MagicCircleController> CircleControllers = new("glyph sets", false);
    public static readonly Live<MagicCircle> Circles = new("glyphs", false);

    /// <summary>
    /// Harmony binds the patched object to the parameter named __instance. Hook finds these private
    /// static methods by the names passed from Install, so renaming one means changing both.
    /// </summary>
    private static void OnObjective(ObjectiveManagerBase __instance) => Objectives.Add(__instance);
    private static void OnHuntTarget(HuntTarget __instance) => HuntTargets.Add(__instance);
    private static void OnTornado(Al.Fire.Tornado __instance) => Tornadoes.Add(__instance);
    private static void OnJellyfish(JellyfishEventEnemyController __instance) => Jellyfish.Add(__instance);
    private static void OnJellyTrail(JellyfishDamageTrail __instance) => JellyTrails.Add(__instance);
    private static void OnPortalOrchestrator(PortalOrchestrator __instance) => PortalOrchestrators.Add(__instance);
    private static void OnPortal(Portal __instance) => Portals.Add(__instance);
    private static void OnCircleController(MagicCircleController __instance) => CircleControllers.Add(__instance);
    private static void OnCircle(MagicCircle __instance) => Circles.Add(__instance);

    /// <summary>The game version, so a rebuilt game's proofs are forgotten.</summary>
    private static string gameKey = "";

    public static void Install()
    {
        if (!Mod.Settings.TrackCreation.Value)
        {
            Mod.Log.LogInfo("Creation hooks are off in the config: the map searches the level for its pieces.");
            return;
        }
        // The build and engine versions together form the key. A failed read gives "?", which
        // still matches between sessions that both fail.
        try { gameKey = Application.version + "/" + Application.unityVersion; } catch { gameKey = "?"; }
        var proved = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            // The stored value must be exactly "key|names" with a matching key. For example,
            // "K|objectives,portals" with gameKey K gives {objectives, portals}. Any other key, an
            // extra '|', or a read error leaves the set empty.
            var parts = (Mod.Settings.ProvedHooks.Value ?? "").Split('|');
            if (parts.Length == 2 && parts[0] == gameKey)
                foreach (var name in parts[1].Split(','))
                    if (name.Length > 0) proved.Add(name);
        }
        catch { }

        var harmony = new Harmony("SpellBrigadeMinimap.spawned");
        int on = 0, total = 0;
        // The proved set and its count are fixed before these calls, so the order of the hooks
        // does not change which ones are trusted.
        Hook<ObjectiveManagerBase>(harmony, Objectives, nameof(OnObjective), proved, ref on, ref total);
        Hook<HuntTarget>(harmony, HuntTargets, nameof(OnHuntTarget), proved, ref on, ref total);
        Hook<Al.Fire.Tornado>(harmony, Tornadoes, nameof(OnTornado), proved, ref on, ref total);
        Hook<JellyfishEventEnemyController>(harmony, Jellyfish, nameof(OnJellyfish), proved, ref on, ref total);
        Hook<JellyfishDamageTrail>(harmony, JellyTrails, nameof(OnJellyTrail), proved, ref on, ref total);
        Hook<PortalOrchestrator>(harmony, PortalOrchestrators, nameof(OnPortalOrchestrator), proved, ref on, ref total);
        Hook<Portal>(harmony, Portals, nameof(OnPortal), proved, ref on, ref total);
        Hook<MagicCircleController>(harmony, CircleControllers, nameof(OnCircleController), proved, ref on, ref total);
        Hook<MagicCircle>(harmony, Circles, nameof(OnCircle), proved, ref on, ref total);
        Mod.Log.LogInfo($"Creation hooks: {on} of {total} on ({proved.Count} proved in an earlier session); the rest are searched for.");
    }

    private static void Hook<T>(Harmony harmony, Live<T> live, string postfix, HashSet<string> proved,
        ref int on, ref int total) where T : Behaviour
    {
        // total counts every attempt; on counts only those whose patch succeeded.
        total++;
        try
        {
            // A type without an Awake gives null, which is turned into an exception so it lands in
            // the same warning path as a failed patch.
            var awake = AccessTools.Method(typeof(T), "Awake")
                ?? throw new MissingMethodException(typeof(T).Name, "Awake");
            harmony.Patch(awake, postfix: new HarmonyMethod(typeof(Spawned).GetMethod(
                postfix, BindingFlags.NonPublic | BindingFlags.Static)));
            // Hooked is only set after Patch returns, so a failure leaves the kind unhooked and
            // untrusted, to be searched for.
            live.Hooked = true;
            // Trusted outright if proved for this game build, or once at least three hooks have been.
            live.Trusted = proved.Contains(live.What) || proved.Count >= 3;
            on++;
        }
        catch (Exception ex)
        {
            Mod.Log.LogWarning($"No creation hook for {live.What} ({ex.GetType().Name}: {ex.Message}); they are searched for instead.");
        }
    }

    /// <summary>
    /// Called when a search of the level agrees with a hook: the trusted hooks are recorded for this game build.
    /// </summary>
    public static void Proved<T>(Live<T> live) where T : Behaviour
    {
        try
        {
            // Only kinds already marked Trusted are listed. This method never sets live itself, so
            // the kind just checked counts only if it is already Trusted.
            var names = new List<string>();
            Collect(Objectives, names);
            Collect(HuntTargets, names);
            Collect(Tornadoes, names);
            Collect(Jellyfish, names);
            Collect(JellyTrails, names);
            Collect(PortalOrchestrators, names);
            Collect(Portals, names);
            Collect(CircleControllers, names);
            Collect(Circles, names);
            // names is gathered before TrustRest runs, so kinds trusted here reach the saved list
            // only on a later call. For example, trusted objectives, portals and glyphs give three
            // names, so every other hooked kind not marked Broken is trusted too.
            if (names.Count >= 3 && !allTrusted)
            {
                allTrusted = true;
                TrustRest(Objectives);
                TrustRest(HuntTargets);
                TrustRest(Tornadoes);
                TrustRest(Jellyfish);
                TrustRest(JellyTrails);
                TrustRest(PortalOrchestrators);
                TrustRest(Portals);
                TrustRest(CircleControllers);
                TrustRest(Circles);
            }

            // Overwrites the stored list in the form Install parses, such as
            // "K|objectives,portals,glyphs". Any exception here is swallowed, and the in-memory
            // trust stays as set.
            Mod.Settings.ProvedHooks.Value = gameKey + "|" + string.Join(",", names);
            Mod.Log.LogInfo($"Creation hook for {live.What} checked against a search of the level: nothing missed.");
        }
        catch { }
    }

    private static void TrustRest<T>(Live<T> live) where T : Behaviour
    {
        // Kinds without a working hook, or marked Broken, keep relying on searches.
        if (live.Hooked && !live.Broken) live.Trusted = true;
    }

    /// <summary>Only the trusted ones.</summary>
    private static void Collect<T>(Live<T> live, List<string> names) where T : Behaviour
    {
        if (live.Trusted) names.Add(live.What);
    }

    /// <summary>
    /// Staggers each kind's search after a new run starts, so they don't all run at once.
    /// </summary>
    public static void NewRun(float now)
    {
        // Offsets rise by 0.7 from 0 to 5.6, so objectives are searched first and jellyfish trails
        // last.
        Objectives.NewRun(now, 0f);
        Portals.NewRun(now, 0.7f);
        Circles.NewRun(now, 1.4f);
        PortalOrchestrators.NewRun(now, 2.1f);
        CircleControllers.NewRun(now, 2.8f);
        HuntTargets.NewRun(now, 3.5f);
        Tornadoes.NewRun(now, 4.2f);
        Jellyfish.NewRun(now, 4.9f);
        JellyTrails.NewRun(now, 5.6f);
    }

    /// <summary>Total searches run, across every kind, for the diagnostic.</summary>
    public static int Searches =>
        Objectives.Searches + HuntTargets.Searches + Tornadoes.Searches + Jellyfish.Searches + JellyTrails.Searches +
        PortalOrchestrators.Searches + Portals.Searches + CircleControllers.Searches + Circles.Searches;
}
