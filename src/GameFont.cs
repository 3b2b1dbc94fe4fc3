/*
 * Finds the TextMeshPro font asset used by the most active HUD texts and keeps it for the
 * minimap's numbers. Callers poll TryFind with the current time. It scans at most every two
 * seconds, or every thirty after an exception, and stops scanning once it holds a font. Font hands
 * out that asset, or null until one is found.
 */
using Il2CppInterop.Runtime;
using SpellBrigadeMinimap.Core;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace SpellBrigadeMinimap;

// The game draws its HUD text with a custom TextMeshPro font asset, and the minimap draws its
// numbers in the same face. Which face that is is read off the text on screen: every active text
// votes with its font, and the face with the most votes wins. Once found it is kept.
static class GameFont
{
    const float RetrySeconds = 2f;
    const float FailRetrySeconds = 30f;

    static TMP_FontAsset font;
    static float nextTry;

    /// <summary>
    /// Unity's overloaded truth test treats a destroyed asset as false, so a destroyed font reads
    /// as null here and makes TryFind search again.
    /// </summary>
    public static TMP_FontAsset Font => font ? font : null;

    public static bool TryFind(float now)
    {
        if (font) return true;

        if (now < nextTry) return false;
        nextTry = now + RetrySeconds;

        try
        {
            var texts = Object.FindObjectsOfType<TextMeshProUGUI>();
            // Keyed by native pointer, so several managed wrappers of one asset add to a single
            // tally. For example, 12 texts in one face and 3 in another give weights 12 and 3, and
            // the first face wins.
            var votes = new Dictionary<nint, (TMP_FontAsset Face, int Weight)>();
            var shown = 0;
            foreach (var text in texts)
            {
                if (!text || !text.isActiveAndEnabled) continue;
                var face = text.font;
                if (!face) continue;
                shown++;

                votes.TryGetValue(face.Pointer, out var tally);
                votes[face.Pointer] = (face, tally.Weight + 1);
            }
            if (votes.Count == 0) return false;
            var ranked = votes.Values.OrderByDescending(v => v.Weight).ToList();

            font = ranked[0].Face;

            var others = string.Join(", ", ranked.Skip(1).Take(4).Select(v => $"'{v.Face.name}' {v.Weight}"));
            Mod.Log.LogInfo(
                $"Game font for the minimap's numbers: '{font.name}' "
                + $"({ranked[0].Weight} of {shown} texts on screen)"
                + (others.Length > 0 ? "; also " + others + "." : "."));
            return true;
        }
        catch (System.Exception ex)
        {
            // A throw here would repeat on every try, so the next one waits longer.
            nextTry = now + FailRetrySeconds;
            LogOnce.Error("finding the game's font", ex);
            return false;
        }
    }
}
