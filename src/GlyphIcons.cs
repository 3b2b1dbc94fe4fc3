/*
 * Maps each magic circle type to a game sprite by trying a row of candidate names, and caches the
 * first live match per type. For a type not yet matched, For runs a throttled sweep over all
 * loaded sprites that records every wanted name, then walks that type's row in order. Reset clears
 * the finds and the sweep budget for a new level. The wanted names stay, since they are built once
 * from Names.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using SpellBrigadeMinimap.Core;
using UnityEngine;

namespace SpellBrigadeMinimap;

// Drawing a glyph with the game's own icon for what it confers. The game's sprites are found by
// name, trying each candidate name in turn; a glyph with no icon found is drawn the minimap's way.
//
// Its colour stays GlyphColors': showing the game's icon without its colour would put an ice icon
// on a fire glyph.
static class GlyphIcons
{
    // One row per glyph type, in the order of its values; within a row, the names to try in turn.
    static readonly string[][] Names =
    {
        new[] { "ui_stat_icon_move_speed", "improvement_icon_movespeed", "ps_pickupbuff_icon_movementspeed", "upgrade_icon_movementspeed" },
        new[] { "ui_stat_icon_firerate", "improvement_icon_firerate", "ps_pickupbuff_icon_firerate", "upgrade_icon_firerate" },
        new[] { "ui_stat_icon_health_regeneration", "improvement_icon_healthregeneration", "upgrade_icon_healthregeneration" },
        new[] { "ui_stat_icon_element_acid", "ui_reward_element_acid" },
        new[] { "ui_stat_icon_element_ice", "ui_reward_element_ice" },
        new[] { "ui_stat_icon_damage", "improvement_icon_damage", "upgrade_icon_damage" },
        new[] { "ui_stat_icon_element_dark", "ui_reward_element_dark" },
    };

    const float SweepSeconds = 5f;
    const int MaxSweepsPerLevel = 4;

    static readonly Dictionary<string, Sprite> found = new();
    /// <summary>
    /// Holds every name in every row, so a single sweep picks up sprites for all types at once.
    /// </summary>
    static readonly HashSet<string> wanted = new();
    // The sprite chosen for each glyph type, once one is found.
    static readonly Sprite[] byKind = new Sprite[Names.Length];
    static float nextSweep;
    static int sweeps;

    static GlyphIcons()
    {
        foreach (var names in Names)
            foreach (var name in names)
                wanted.Add(name);
    }

    public static void Reset()
    {
        found.Clear();
        Array.Clear(byKind, 0, byKind.Length);
        nextSweep = 0f;
        sweeps = 0;
    }

    // The game's sprite for a glyph type, or null when it has none or none has been found.
    public static Sprite For(MagicCircleType type)
    {
        var kind = (int)type;
        // A value outside the rows, whether negative or seven and up, gets null without a sweep.
        if (kind < 0 || kind >= Names.Length) return null;
        var sprite = byKind[kind];
        if (sprite) return sprite;

        Sweep();
        // Row order decides the choice. For the fourth row, the acid stat icon is used if found,
        // otherwise the reward icon.
        foreach (var name in Names[kind])
        {
            if (!found.TryGetValue(name, out sprite) || !sprite) continue;
            byKind[kind] = sprite;
            Mod.Log.LogInfo($"Glyph {type}: drawn with the game's icon {name}.");
            return sprite;
        }
        return null;
    }

    static void Sweep()
    {
        var now = Time.unscaledTime;
        // The budget of four sweeps, five seconds apart, is shared by all types. Once it is spent,
        // For returns only what was already found until Reset.
        if (sweeps >= MaxSweepsPerLevel || now < nextSweep) return;
        nextSweep = now + SweepSeconds;
        sweeps++;

        try
        {
            var sprites = Resources.FindObjectsOfTypeAll<Sprite>();
            foreach (var sprite in sprites)
            {
                if (!sprite) continue;
                var name = sprite.name;
                // The first sprite seen under a wanted name is kept.
                if (name != null && wanted.Contains(name) && !found.ContainsKey(name))
                    found[name] = sprite;
            }
            Mod.Log.LogInfo(
                $"Glyph effect icons: {found.Count} of {wanted.Count} known after looking through {sprites.Length} loaded sprites.");
        }
        catch (Exception ex) { LogOnce.Error("looking for the game's effect icons", ex); }
    }
}
