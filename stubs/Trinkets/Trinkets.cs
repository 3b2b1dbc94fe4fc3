/*
 * Stand-in for the Trinkets mod, a BepInEx plug-in: TrinketsApi.Pickups, which fills the caller's
 * parallel lists with the pickups lying in the level. A host puts them in TrinketsApi.Lying.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SpellBrigadeTrinkets;

[BepInPlugin("com.zalrifen.spellbrigadetrinkets", "Trinkets", "1.0.0")]
public class Plugin : BasePlugin
{
    public override void Load() { }
}

public sealed class Pickup
{
    public int Id;
    public Vector3 At;
    public Color Color;
    public Sprite? Icon;
    public string Name = "";
}

public static class TrinketsApi
{
    public static List<Pickup> Lying = new();

    /// <summary>Refills the lists, one index per pickup, and returns how many there are.</summary>
    public static int Pickups(List<int> ids, List<Vector3> positions, List<Color> colors, List<Sprite> icons, List<string> names)
    {
        ids.Clear();
        positions.Clear();
        colors.Clear();
        icons.Clear();
        names.Clear();
        foreach (Pickup p in Lying)
        {
            ids.Add(p.Id);
            positions.Add(p.At);
            colors.Add(p.Color);
            icons.Add(p.Icon!);
            names.Add(p.Name);
        }
        return Lying.Count;
    }
}
