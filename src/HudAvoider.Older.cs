using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SpellBrigadeMinimap.Core;
using UnityEngine;
using UnityEngine.UI;

namespace SpellBrigadeMinimap;

/// <summary>
/// Slides the minimap away when anything the game is showing would cover it.
///
/// It works from what is on screen rather than what a mod believes is there, and measures
/// the gap between the minimap's edge and such a thing. See <see cref="HudClearance"/>.
///
/// The candidates - graphics on the game's screen-space canvases near the home area - are
/// gathered every few seconds, and their rectangles are checked a few times a second.
/// The minimap's own canvas and the mod's screen pointers are left out. A graphic that is
/// switched off, transparent or culled does not push.
/// </summary>
internal sealed class HudAvoider
{
    /// <summary>
    /// The canvas walk runs every 3 s. The cheaper rectangle check of the gathered list runs every
    /// 0.25 s.
    /// </summary>
    private const float RefreshSeconds = 3f;
    private const float ScanSeconds = 0.25f;
    /// <summary>
    /// Example: on 1920×1080, a piece wider than 768 or taller than 432 pixels is skipped.
    /// </summary>
    private const float MaxPieceShare = 0.4f; // a screen-wide element is a backdrop, not the HUD's UI
    private const int MaxLogs = 20;

    private readonly HudClearance clearance = new(1f, 1.5f, 0f, float.MaxValue);

    private float nextRefresh;
    private float nextScan;
    private float target;
    private float current;

    private readonly List<Graphic> candidates = new();
    private readonly List<(long Key, ScreenBox Box)> boxes = new();
    /// <summary>
    /// One four-element array is reused by GetWorldCorners, so no IL2CPP array is allocated per
    /// graphic.
    /// </summary>
    private readonly Il2CppStructArray<Vector3> corners = new(4);
    private readonly HashSet<string> logged = new();
    private int logs;

    public void Reset()
    {
        clearance.Reset();
        candidates.Clear();
        // logged and logs survive Reset, so the MaxLogs cap spans every level. Zeroed times force
        // a refresh and scan on the next tick.
        nextRefresh = nextScan = target = current = 0f;
    }

    /// <summary>Advances the easing, and re-checks the situation on its own, slower schedule.</summary>
    public float Tick(float now, float dt, ScreenBox home, bool bottomCorner, Canvas? own, float scale, float gap, float maxMove)
    {
        try
        {
            if (now >= nextRefresh)
            {
                nextRefresh = now + RefreshSeconds;
                // Runs before the scan in the same tick, so a freshly gathered list is checked
                // straight away.
                Refresh(in home, own);
            }

            if (now >= nextScan)
            {
                nextScan = now + ScanSeconds;

                boxes.Clear();

                foreach (var graphic in candidates)
                {
                    if (!Visible(graphic) || !TryBox(graphic, out var box)) { continue; }

                    // The native address is stable for a graphic between scans, which gives each
                    // box a steady key.
                    boxes.Add((graphic.Pointer.ToInt64(), box));
                }

                var need = clearance.Update(now, in home, bottomCorner, boxes);
                // Divides by scale to get UI units, adds gap and caps at maxMove. Example: need
                // 90, scale 1.5 and gap 8 give 68. No need means no move, and no gap is added.
                var next = need > 0f ? Math.Min(need / scale + gap, maxMove) : 0f;
                // Logs only when the target grows by more than half a unit, so jitter and moving
                // back stay quiet.
                if (next > target + 0.5f) { LogCause(in home, bottomCorner, next); }

                target = next;
            }
        }
        catch (Exception e)
        {
            LogOnce.Error("keeping the minimap clear of the game's HUD", e);

            // On failure the map eases back home rather than staying pushed.
            target = 0f;
        }

        // Easing runs on every tick, scan or not. At 900 units a second, a 68-unit slide takes
        // about 0.08 s.
        current = Mathf.MoveTowards(current, target, MoveSpeed * dt);
        return current;
    }

    private const float MoveSpeed = 900f; // UI units a second

    private void Refresh(in ScreenBox home, Canvas? own)
    {
        candidates.Clear();

        // Example: a home box 200 tall gives a reach of 300, so the region extends 300 past each
        // side.
        var reach = (home.YMax - home.YMin) * 1.5f;
        var region = new ScreenBox(home.XMin - reach, home.YMin - reach, home.XMax + reach, home.YMax + reach);

        var canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();

        for (var c = 0; c < canvases.Length; c++)
        {
            var canvas = canvases[c];
            // Only root canvases are walked. Graphics under nested canvases are still reached
            // through the root's children.
            if (canvas == null || !canvas.isActiveAndEnabled || !canvas.isRootCanvas) { continue; }
            if (canvas.renderMode == RenderMode.WorldSpace) { continue; } // not on the screen plane

            // The minimap's own canvas is left out: the rule is meant for the game's UI,
            // not the mod pushing itself around.
            if (own != null && canvas.Pointer == own.Pointer) { continue; }

            // Passing false skips inactive objects. One switched on later is picked up only at the
            // next refresh, up to 3 s later.
            var graphics = canvas.GetComponentsInChildren<Graphic>(false);

            for (var i = 0; i < graphics.Length; i++)
            {
                var graphic = graphics[i];
                if (graphic == null) { continue; }
                // The position is judged at refresh time. A graphic that moves into range
                // afterwards waits for the next refresh.
                if (!TryBox(graphic, out var box) || !box.Overlaps(in region)) { continue; }
                if (graphic.GetComponentInParent<ScreenPointer>() != null) { continue; } // the mod's own pointers

                candidates.Add(graphic);
            }
        }
    }

    /// <summary>
    /// Shown and painted with anything at all: not an object switched off, nor one drawn
    /// at (nearly) zero opacity or inside a group held transparent, nor one culled by its
    /// renderer.
    /// </summary>
    private static bool Visible(Graphic g)
    {
        // Below 10% opacity a graphic counts as unseen.
        if (g == null || !g.isActiveAndEnabled || g.color.a < 0.1f) { return false; }

        var renderer = g.canvasRenderer;
        if (renderer != null && renderer.cull) { return false; }

        var alpha = 1f;
        var groups = g.GetComponentsInParent<CanvasGroup>();

        for (var i = 0; i < groups.Length; i++)
        {
            var group = groups[i];
            if (group == null || !group.enabled) { continue; }

            alpha *= group.alpha;
            // Group alphas multiply up the hierarchy, stopping at a group that ignores its
            // parents. Example: 0.5 × 0.5 = 0.25 pushes, but 0.3 × 0.3 = 0.09 does not.
            if (group.ignoreParentGroups) { break; }
        }

        return alpha >= 0.1f;
    }

    /// <summary>
    /// The graphic's rectangle on the screen, projected through its canvas's camera when
    /// the canvas has one. <see langword="false"/> when the graphic is tiny or far bigger
    /// than anything a piece of HUD is.
    /// </summary>
    private bool TryBox(Graphic graphic, out ScreenBox box)
    {
        box = default;

        var canvas = graphic.canvas;
        if (canvas == null) { return false; }

        graphic.rectTransform.GetWorldCorners(corners);

        // On an overlay canvas the world corners are already screen pixels. A camera canvas needs
        // projecting.
        var camera = canvas.renderMode == RenderMode.ScreenSpaceCamera ? canvas.worldCamera : null;
        var xMin = float.MaxValue;
        var yMin = float.MaxValue;
        var xMax = float.MinValue;
        var yMax = float.MinValue;

        // Min and max over all four corners give an axis-aligned box even for a rotated graphic.
        for (var i = 0; i < 4; i++)
        {
            var point = camera != null
                ? RectTransformUtility.WorldToScreenPoint(camera, corners[i])
                : (Vector2)corners[i];

            xMin = Math.Min(xMin, point.x);
            xMax = Math.Max(xMax, point.x);
            yMin = Math.Min(yMin, point.y);
            yMax = Math.Max(yMax, point.y);
        }

        var width = xMax - xMin;
        var height = yMax - yMin;

        // Under 4 pixels on either side drops hairlines and dots.
        if (width < 4f || height < 4f || width > Screen.width * MaxPieceShare || height > Screen.height * MaxPieceShare)
        {
            return false;
        }

        box = new ScreenBox(xMin, yMin, xMax, yMax);
        return true;
    }

    private void LogCause(in ScreenBox home, bool bottomCorner, float units)
    {
        if (logs >= MaxLogs) { return; }

        var found = new List<string>();
        foreach (var graphic in candidates)
        {
            if (!Visible(graphic) || !TryBox(graphic, out var box) || !box.Overlaps(home)) { continue; }
            // Keeps only pieces above the map's centre for a bottom corner, and below it
            // otherwise.
            if (bottomCorner ? box.CenterY <= home.CenterY : box.CenterY >= home.CenterY) { continue; }

            var t = graphic.transform;
            // The parent name is included to tell apart children that share a name.
            var name = t.parent != null ? t.parent.name + "/" + t.name : t.name;
            if (!found.Contains(name)) { found.Add(name); }
        }

        var key = string.Join(", ", found);
        // Each distinct set of names is logged once, and at most MaxLogs lines are written in all.
        if (found.Count == 0 || !logged.Add(key)) { return; }

        logs++;

        Mod.Log.LogInfo($"Moving the minimap {units:0} units {(bottomCorner ? "up" : "down")} to clear: {key}.");
    }
}
