/*
 * Keeps a per-level map from objective icon names to the game's sprites and hands out recoloured
 * copies on request. Offer records matching sprites as the game shows them. White and Statue look
 * a name up through Original, which falls back to a throttled sweep of all loaded sprites, and
 * pass the result to IconRecolor. Reset clears the maps and the sweep budget for each level.
 * NameOf is a separate name cache keyed by pointer.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SpellBrigadeMinimap.Core;
using UnityEngine;

namespace SpellBrigadeMinimap;

// Drawing a pickup as the game draws its own: the objective ping sprites, looked up by the
// game's own names and handed out in white, so the caller can colour them for what they are for.
// Sprites are learned two ways: offered as the game shows them, and by a capped sweep over every
// loaded sprite when a name is asked for that has not been seen.
static class GameIcons
{
    // The game's own names for each state's icon.
    public const string Collect = "ui_ping_objective_collect";
    public const string Order = "ui_ping_objective_order";
    public const string Herding = "ui_ping_objective_herding";
    public const string HerdingZone = "ui_ping_objective_herding_zone";
    public const string Push = "ui_ping_objective_push";
    public const string PushZone = "ui_ping_objective_push_zone";
    public const string Petrified = "ui_ping_objective_petrifiedenemies";
    public const string Hunt = "ui_ping_objective_hunttarget";
    public const string Capture = "ui_ping_objective_capture";
    public const string Clean = "ui_ping_objective_clean";
    public const string Sacrifice = "ui_ping_objective_sacrifice";

    /// <summary>
    /// Offer and Sweep keep only sprites whose names start with this, compared ordinally.
    /// </summary>
    public const string Prefix = "ui_ping_objective_";

    const float SweepSeconds = 5f;
    const int MaxSweepsPerLevel = 4;

    /// <summary>
    /// Maps each name to a sprite. The first sprite seen under a name is kept, and later ones with
    /// the same name are ignored while it lives.
    /// </summary>
    static readonly Dictionary<string, Sprite> originals = new();
    /// <summary>
    /// Native pointers of the sprites Offer has already read.
    /// </summary>
    static readonly HashSet<nint> offered = new();
    static readonly Dictionary<nint, string> names = new();

    static float nextSweep;
    static int sweeps;

    // The game's icon for a kind of piece; anything not named below is drawn as a petrified enemy.
    public static string PieceName(PieceKind kind) => kind switch
    {
        PieceKind.Mushroom => Collect,
        PieceKind.Crate => Push,
        PieceKind.Herd => Herding,
        PieceKind.Hunt => Hunt,
        _ => Petrified,
    };

    // Forgets what was found and allows the sweeps again, for a new level.
    public static void Reset()
    {
        originals.Clear();
        offered.Clear();
        names.Clear();
        nextSweep = 0f;
        sweeps = 0;
    }

    // Every sprite the game shows. A ping's marker can be gone before the icon is looked for, so
    // an objective icon is remembered the first time it is seen. Each sprite is read only once.
    public static void Offer(Sprite icon)
    {
        if (!icon) return;
        try
        {
            if (!offered.Add(icon.Pointer)) return;
            // Past 512 entries the set is emptied, so it stays bounded at the cost of reading some
            // sprites again.
            if (offered.Count > 512) offered.Clear();
            var name = icon.name;
            if (name != null && name.StartsWith(Prefix, StringComparison.Ordinal)
                && !(originals.TryGetValue(name, out var live) && live))
                originals[name] = icon;
        }
        catch (Exception ex) { LogOnce.Error("reading a game icon's name", ex); }
    }

    /// <summary>
    /// Returns null when no live sprite is known for the name, even after a sweep. Otherwise
    /// returns the copy from IconRecolor.
    /// </summary>
    public static Sprite White(string name)
    {
        var icon = Original(name);
        return icon ? IconRecolor.White(icon) : null;
    }

    public static Sprite Statue()
    {
        var icon = Original(Petrified);
        return icon ? IconRecolor.Statue(icon) : null;
    }

    // A sprite's name, read once per sprite.
    public static string NameOf(Sprite icon)
    {
        if (!icon) return null;
        if (names.TryGetValue(icon.Pointer, out var known)) return known;
        try { known = icon.name; }
        catch { known = null; }
        // The cache is emptied past 512 entries. A null name is cached too, so a sprite whose name
        // could not be read is not asked again.
        if (names.Count > 512) names.Clear();
        names[icon.Pointer] = known;
        return known;
    }

    static Sprite Original(string name)
    {
        // A missing or destroyed entry triggers a sweep. The sweep may do nothing if the budget or
        // the five-second spacing does not allow it.
        if (!originals.TryGetValue(name, out var icon) || !icon)
        {
            Sweep();
            if (!originals.TryGetValue(name, out icon)) return null;
        }
        return icon;
    }

    // Resources.FindObjectsOfTypeAll is expensive, so it is spaced out and capped per level.
    static void Sweep()
    {
        var now = Time.unscaledTime;
        // At most four sweeps per level, five seconds apart. For example, an unknown name asked
        // for every frame costs one sweep now and one each at 5, 10 and 15 seconds, then none
        // until Reset.
        if (sweeps >= MaxSweepsPerLevel || now < nextSweep) return;
        nextSweep = now + SweepSeconds;
        sweeps++;

        try
        {
            var sprites = Resources.FindObjectsOfTypeAll<Sprite>();
            var found = 0;
            foreach (var s in sprites)
            {
                if (!s) continue;
                var name = s.name;
                if (name != null && name.StartsWith(Prefix, StringComparison.Ordinal)
                    && !(originals.TryGetValue(name, out var live) && live))
                {
                    originals[name] = s;
                    found++;
                }
            }

            Mod.Log.LogInfo(
                $"Game objective icons: {originals.Count} known after looking through {sprites.Length} loaded sprites ({found} new).");
        }
        catch (Exception ex) { LogOnce.Error("looking for the game's objective icons", ex); }
    }
}
