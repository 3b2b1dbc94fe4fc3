/*
 * Binds once to a static method in the Trinkets plugin's assembly and calls it on each map open
 * with five lists held by this instance. The returned count says how many leading entries to read,
 * and each index across the lists forms one TrinketDot. Any failure during a call turns the bridge
 * off for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SpellBrigadeMinimap;

/// <summary>
/// Shows Trinkets' pickups on the map: the Trinkets plugin is found by guid and its TrinketsApi.Pickups is
/// read by reflection rather than through a reference.
/// </summary>
internal sealed class TrinketsBridge
{
    public const string PluginGuid = "com.zalrifen.spellbrigadetrinkets";
    // Bit 62 set, to keep these keys apart from the other dots' keys.
    private const ulong KeyTag = 4611686018427387904UL;

    /// <summary>
    /// These are parallel lists, and the same instances are passed on every call. This class never
    /// writes to them; it only reads them after the call.
    /// </summary>
    private readonly List<int> ids = new();
    private readonly List<Vector3> positions = new();
    private readonly List<Color> colors = new();
    private readonly List<Sprite> icons = new();
    private readonly List<string> names = new();

    // Resolved on the first collect, kept (the assembly cannot change while the game runs).
    private bool resolved;
    private bool available;
    private MethodInfo? pickups;
    private object[]? args;

    /// <summary>
    /// Casting to uint first stops a negative id from sign-extending into the upper bits: id 5
    /// gives the tag | 5, and id -1 gives the tag | 0xFFFFFFFF.
    /// </summary>
    public static ulong KeyOf(int id) => KeyTag | (uint)id;

    /// <summary>Fills the dots for one map open (cleared when there is nothing to show).</summary>
    public void Collect(List<TrinketDot> output)
    {
        output.Clear();
        if (!resolved) Resolve();
        if (!available) return;

        try
        {
            // The loop is also bounded by ids.Count, so an n larger than the ids list holds stops
            // at that list's end.
            int n = (int)pickups!.Invoke(null, args)!;
            for (int i = 0; i < n && i < ids.Count; i++)
            {
                var colour = colors[i];
                colour.a = 1f; // the dot is drawn opaque
                output.Add(new TrinketDot
                {
                    Key = KeyOf(ids[i]), World = positions[i], Color = colour, Icon = icons[i], Name = names[i]
                });
            }
        }
        catch (Exception ex)
        {
            available = false; // give up rather than re-reporting the same fault on every open
            LogOnce.Error("reading Trinkets pickups (trinkets turned off on the map)", ex);
        }
    }

    private void Resolve()
    {
        // Set first so that a missing plugin or method is never looked up again.
        resolved = true;
        Assembly? asm = null;
        if (IL2CPPChainloader.Instance.Plugins.TryGetValue(PluginGuid, out var info) && info.Instance != null)
            asm = info.Instance.GetType().Assembly;

        if (asm is null)
        {
            Mod.Log.LogInfo("Trinkets isn't installed; no trinkets on the map.");
            return;
        }

        // The parameter types must match the five list types exactly, or GetMethod returns null.
        pickups = asm.GetType("SpellBrigadeTrinkets.TrinketsApi")?.GetMethod("Pickups",
            BindingFlags.Public | BindingFlags.Static,
            null, new[] { ids.GetType(), positions.GetType(), colors.GetType(), icons.GetType(), names.GetType() }, null);
        // An int return is required for the cast in Collect.
        available = pickups != null && pickups.ReturnType == typeof(int);
        if (available)
        {
            args = new object[] { ids, positions, colors, icons, names };
            Mod.Log.LogInfo("Trinkets found; showing its pickups.");
        }
        else
            LogOnce.Warn("trinkets-shape", "Trinkets is installed but has no TrinketsApi.Pickups (needs a newer Trinkets); no trinkets on the map.");
    }
}
