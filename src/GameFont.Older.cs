using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace SpellBrigadeMinimap;

/// <summary>
/// The game's own font for the little numbers drawn on the minimap.
///
/// It is taken from the game's own pieces of screen text: the font used by the most
/// active texts on screen is picked, and only once at least one of those is shown.
///
/// There is no guarantee the pick is still loaded later on, so <see cref="Font"/> checks
/// it again before handing it out.
/// </summary>
internal static class GameFont
{
    private const float RetrySeconds = 2f;
    private const float FailRetrySeconds = 30f;

    private static TMP_FontAsset? font;
    private static float nextTry;

    /// <summary>The game's font, or <see langword="null"/> when there is none to borrow.</summary>
    public static TMP_FontAsset? Font => font != null ? font : null;

    /// <summary>
    /// Makes a fresh attempt, at most every couple of seconds so that it is safe to call
    /// often. Returns <see langword="true"/> when a font to use is in hand.
    /// </summary>
    public static bool TryFind(float now)
    {
        // Uses the same Unity check: a pick destroyed since then falls through and a new search
        // starts.
        if (font != null) { return true; }
        if (now < nextTry) { return false; }

        // Set before searching, so an empty screen also waits RetrySeconds. A thrown exception
        // stretches the wait to FailRetrySeconds.
        nextTry = now + RetrySeconds;

        try
        {
            var texts = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>();
            // Keyed by native pointer, so one font asset reached through separate wrappers is
            // counted as one. Example: 7 texts on A and 2 on B picks A.
            var shown = new Dictionary<nint, (TMP_FontAsset Font, int Count)>();
            var seen = 0;

            for (var i = 0; i < texts.Length; i++)
            {
                var text = texts[i];
                if (text == null || !text.isActiveAndEnabled) { continue; }

                var f = text.font;
                if (f == null) { continue; }

                // Counts only active texts that have a font. This is the "of N texts" total in the
                // log.
                seen++;
                shown.TryGetValue(f.Pointer, out var entry);
                shown[f.Pointer] = (f, entry.Count + 1);
            }

            if (shown.Count == 0) { return false; } // nothing on screen just now - try again in a moment

            var best = shown.Values.OrderByDescending(entry => entry.Count).ToList();
            font = best[0].Font;

            // At most four runners-up are listed, for the log only.
            var others = string.Join(", ", best.Skip(1).Take(4).Select(entry => $"'{entry.Font.name}' {entry.Count}"));
            Mod.Log.LogInfo($"Game font for the minimap's numbers: '{font.name}' ({best[0].Count} of {seen} texts on screen)" +
                            (others.Length > 0 ? $"; also {others}." : "."));

            return true;
        }
        catch (Exception e)
        {
            nextTry = now + FailRetrySeconds;
            LogOnce.Error("finding the game's font", e);
            return false;
        }
    }
}
