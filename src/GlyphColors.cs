/*
 * Picks a display colour for each magic circle type from the shader colour properties of the
 * materials under the circle, and caches the winner by type until Reset. Of is polled per circle.
 * A type that has no result yet is retried at most five times, two seconds apart, and returns null
 * in between, so the caller falls back to its own colour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpellBrigadeMinimap;

// A glyph is drawn as its own colour, taken from the materials of the renderers under its magic
// circle: of every colour property they name, the most saturated one wins. The answer is kept per
// circle type; a circle with no vivid colour yet is asked again a little later, a few times at most.
static class GlyphColors
{
    const int MaxTries = 5;
    const float RetrySeconds = 2f;
    const float MinSaturation = 0.35f;

    static readonly string[] Properties = { "_EmissionColor", "_BaseColor", "_Color", "_TintColor", "_MainColor" };

    static readonly Dictionary<int, Color?> byKind = new();
    /// <summary>
    /// Per type, how many reads have been spent and the earliest time for the next one. Only Reset
    /// clears it.
    /// </summary>
    static readonly Dictionary<int, (int Tries, float Next)> retries = new();

    public static void Reset()
    {
        byKind.Clear();
        retries.Clear();
    }

    public static Color? Of(MagicCircle circle)
    {
        var kind = (int)circle.magicCircleType;
        if (byKind.TryGetValue(kind, out var cached)) return cached;

        var now = Time.unscaledTime;
        retries.TryGetValue(kind, out var spent);
        if (spent.Tries >= MaxTries || now < spent.Next) return null;
        // The attempt is counted before reading, so a read that throws still uses up one of the
        // five tries.
        retries[kind] = (spent.Tries + 1, now + RetrySeconds);

        Color? found = null;
        var bestSaturation = 0f;
        string via = null;
        try
        {
            // Passing true includes inactive children.
            var renderers = circle.GetComponentsInChildren<Renderer>(true);
            for (var i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                var material = renderer != null ? renderer.sharedMaterial : null;
                if (material == null) continue;

                // Every colour property of every material is read, not just the first one found.
                foreach (var name in Properties)
                {
                    if (!material.HasProperty(name)) continue;
                    var colour = material.GetColor(name);
                    var peak = Mathf.Max(colour.r, Mathf.Max(colour.g, colour.b));
                    if (peak < 0.05f) continue; // no colour there

                    // Only the hue is looked at, normalised to full brightness. A colour short of
                    // the minimum saturation is passed over; a tie keeps the first one seen.
                    colour = new Color(colour.r / peak, colour.g / peak, colour.b / peak, 1f);
                    Color.RGBToHSV(colour, out _, out var saturation, out _);
                    // Example: (0.2, 0.1, 0) has a peak of 0.2 and becomes (1, 0.5, 0) with
                    // saturation 1, which beats any earlier pick. Grey (0.5, 0.5, 0.5) becomes
                    // white with saturation 0 and is skipped.
                    if (saturation < MinSaturation || saturation <= bestSaturation) continue;

                    bestSaturation = saturation;
                    found = colour;
                    via = $"{renderer.name}/{material.name}.{name}";
                }
            }
        }
        catch (Exception ex) { LogOnce.Error("reading a glyph's colour", ex); }

        if (found.HasValue)
        {
            byKind[kind] = found;
            Mod.Log.LogInfo($"Glyph {circle.magicCircleType}: colour ({found.Value.r:0.##}, {found.Value.g:0.##}, {found.Value.b:0.##}) from {via}.");
        }
        else if (spent.Tries + 1 >= MaxTries)
        {
            Mod.Log.LogInfo($"Glyph {circle.magicCircleType}: no vivid colour in its materials; using the minimap's own.");
        }
        return found;
    }
}
