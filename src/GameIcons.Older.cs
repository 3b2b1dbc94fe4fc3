using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SpellBrigadeMinimap;

/// <summary>
/// The objective icons the game already has, and the white silhouette ones drawn on top
/// of them.
///
/// Any sprite the game hands to an <see cref="Image"/> whose name marks it as an objective
/// icon is remembered. Behind that, a sweep of every loaded sprite is made when an icon
/// is asked for and not yet known, at most a few times per level.
/// </summary>
internal static class GameIcons
{
    /// <summary>
    /// Each name starts with Prefix. A name without it could never be stored by Offer or Sweep, and
    /// would never be found.
    /// </summary>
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

    private const string Prefix = "ui_ping_objective_";
    private const float SweepSeconds = 5f;
    private const int MaxSweepsPerLevel = 4;

    /// <summary>
    /// Keyed by sprite name. The first sprite stored for a name stays, and later ones with the same
    /// name are ignored while it lives.
    /// </summary>
    private static readonly Dictionary<string, Sprite> originals = new();
    private static readonly HashSet<nint> offered = new();
    /// <summary>
    /// Keyed by native pointer. Both this and offered are bounded by clearing them whole once they
    /// pass 512 entries.
    /// </summary>
    private static readonly Dictionary<nint, string?> names = new();
    private static float nextSweep;
    private static int sweeps;

    /// <summary>
    /// Any kind not listed falls back to the petrified icon.
    /// </summary>
    public static string PieceName(PieceKind kind) => kind switch
    {
        PieceKind.Mushroom => Collect,
        PieceKind.Crate => Push,
        PieceKind.Herd => Herding,
        PieceKind.Hunt => Hunt,
        _ => Petrified
    };

    /// <summary>Forgets all of it, at the start of every level.</summary>
    public static void Reset()
    {
        originals.Clear();
        offered.Clear();
        names.Clear();
        // Lets a new level sweep straight away, up to MaxSweepsPerLevel times.
        nextSweep = 0f;
        sweeps = 0;
    }

    /// <summary>
    /// Takes note of a sprite going up for an <see cref="Image"/>: when it is one of the
    /// game's objective icons and is not already known, the original is kept. Each sprite
    /// is only looked at once.
    /// </summary>
    public static void Offer(Sprite? icon)
    {
        if (icon == null) { return; }

        try
        {
            // Added before the name is read, so a sprite whose name throws is not tried again.
            if (!offered.Add(icon.Pointer)) { return; } // already looked at

            // After a clear, sprites already seen get looked at again. That is harmless, because a
            // name already known is replaced only once its sprite is gone.
            if (offered.Count > 512) { offered.Clear(); } // bounded

            var name = icon.name;
            // Uses an exact, case-sensitive prefix match.
            if (name != null && name.StartsWith(Prefix, StringComparison.Ordinal) && !(originals.TryGetValue(name, out var live) && live != null))
            {
                originals[name] = icon;
            }
        }
        catch (Exception e) { LogOnce.Error("reading a game icon's name", e); }
    }

    /// <summary>The icon's silhouette in white, or <see langword="null"/> when the game's icon is not known.</summary>
    public static Sprite? White(string name)
    {
        var original = Original(name);

        return original != null ? IconRecolor.White(original) : null;
    }

    /// <summary>The petrified icon recoloured as a statue, or <see langword="null"/> when it is not known.</summary>
    public static Sprite? Statue()
    {
        var original = Original(Petrified);

        return original != null ? IconRecolor.Statue(original) : null;
    }

    /// <summary>
    /// The name of a sprite, cached by its address so it is only read once.
    /// <see langword="null"/> when the name cannot be read.
    /// </summary>
    public static string? NameOf(Sprite? icon)
    {
        if (icon == null) { return null; }
        // Null results are cached too, so a name that failed to read is not tried again until the
        // cache is cleared.
        if (names.TryGetValue(icon.Pointer, out var known)) { return known; }

        try { known = icon.name; }
        catch { known = null; }

        // Clearing only costs a re-read of each name. The cache then stays at about 512 entries.
        if (names.Count > 512) { names.Clear(); }
        names[icon.Pointer] = known;

        return known;
    }

    private static Sprite? Original(string name)
    {
        // The Unity null check catches a sprite destroyed while the dictionary still holds its
        // wrapper.
        if (originals.TryGetValue(name, out var icon) && icon != null) { return icon; }

        Sweep(); // the game may have unloaded it since it was last drawn
        // The result can still fail Unity's null check, so callers test it before use.
        return originals.TryGetValue(name, out icon) ? icon : null;
    }

    private static void Sweep()
    {
        var now = Time.unscaledTime;
        // At most four sweeps per level, at least five seconds apart, because FindObjectsOfTypeAll
        // walks every loaded sprite.
        if (sweeps >= MaxSweepsPerLevel || now < nextSweep) { return; }

        // Counted before searching, so a sweep that throws still uses up one of the turns.
        nextSweep = now + SweepSeconds;
        sweeps++;

        try
        {
            // Unlike FindObjectsOfType, this also returns assets not in the scene, so icons not
            // currently drawn are found.
            var all = Resources.FindObjectsOfTypeAll<Sprite>();
            var added = 0;

            for (var i = 0; i < all.Length; i++)
            {
                var sprite = all[i];
                if (sprite == null) { continue; }

                var name = sprite.name;
                if (name != null && name.StartsWith(Prefix, StringComparison.Ordinal) && !(originals.TryGetValue(name, out var live) && live != null))
                {
                    originals[name] = sprite;
                    added++;
                }
            }

            Mod.Log.LogInfo($"Game objective icons: {originals.Count} known after looking through {all.Length} loaded sprites ({added} new).");
        }
        catch (Exception e) { LogOnce.Error("looking for the game's objective icons", e); }
    }
}
