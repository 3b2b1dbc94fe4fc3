/*
 * Tick is the only entry point and is called once per frame. It mixes three jobs that share the
 * candidate lists: starting a listing on a timer, walking one queued canvas, and, at each scan,
 * measuring the candidates and handing their boxes to HudClearance. The overlap that comes back
 * becomes a target offset. The value returned only eases toward that target, so the map glides
 * instead of jumping. Reset drops the gathered graphics and the timers but keeps the log history.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SpellBrigadeMinimap.Core;

namespace SpellBrigadeMinimap;

// Keeps the map clear of the game's own HUD instead of hiding behind it.
//
// Every so often the game's root canvases are listed and walked, one per frame, for
// graphics near the map's home position. A few times a second the visible ones are
// measured on the screen, the clearance they call for is worked out, and the map
// slides by that much, never further than the caller allows. Graphics under a
// ScreenPointer are left out.
internal sealed class HudAvoider
{
    private const float RefreshSeconds      = 3f;   // the other pieces, at most this stale
    private const float LaterRefreshSeconds = 30f;  // ...after the opening settles
    /// <summary>
    /// Scanning measures every candidate, so it runs four times a second; between scans the map
    /// keeps easing toward the last target.
    /// </summary>
    private const float ScanSeconds         = 0.25f;
    /// <summary>
    /// On a 1920 x 1080 screen, a piece over 768 px wide or 432 px tall is ignored.
    /// </summary>
    private const float MaxPieceShare       = 0.4f;
    private const float MoveSpeed           = 900f; // units per second
    /// <summary>
    /// Caps the cause lines LogCause writes over the object's life; Reset leaves the count as it
    /// is.
    /// </summary>
    private const int   MaxLogs             = 20;

    private readonly HudClearance clearance = new HudClearance(1f, 1.5f, 0f, float.MaxValue);
    private readonly List<Graphic> candidates = new List<Graphic>();
    /// <summary>
    /// Rebuilt at every scan; each key is the graphic's native pointer, so one graphic keeps the
    /// same key from scan to scan.
    /// </summary>
    private readonly List<(long Key, ScreenBox Box)> boxes = new List<(long, ScreenBox)>();
    /// <summary>
    /// Reused by TryBox for GetWorldCorners, which fills exactly four corners, so no array is made
    /// per graphic.
    /// </summary>
    private readonly Il2CppStructArray<Vector3> corners = new Il2CppStructArray<Vector3>(4);
    private readonly HashSet<string> logged = new HashSet<string>();
    /// <summary>
    /// Root canvases still to walk in the current listing, taken from the end.
    /// </summary>
    private readonly List<Canvas> canvasQueue = new List<Canvas>();
    /// <summary>
    /// Graphics found by the listing in progress; they reach candidates only once the queue is
    /// empty.
    /// </summary>
    private readonly List<Graphic> building = new List<Graphic>();
    /// <summary>
    /// The search area for a listing, set when it begins.
    /// </summary>
    private ScreenBox nearBox;
    private int refreshes;
    private float nextRefresh;
    private float nextScan;
    private float target;
    private float current;
    private int logs;

    public void Reset()
    {
        clearance.Reset();
        candidates.Clear();
        canvasQueue.Clear();
        building.Clear();
        refreshes = 0;
        nextRefresh = nextScan = target = current = 0f;
    }

    // The distance to move the map by, in the map's own units.
    //
    // The map's own canvas is left out, or the map would find itself and push
    // itself away.
    public float Tick(float now, float dt, ScreenBox home, bool bottomCorner, Canvas own,
        float scale, float gap, float maxMove)
    {
        try
        {
            // A first pass right away, a few more at short intervals, then now and then.
            if (now >= nextRefresh)
            {
                // nextRefresh starts at 0, so the first Tick lists at once; while refreshes is 0,
                // 1 or 2 the gap is 3 s, so listings start at 0, 3, 6 and 9 s, then 39, 69 and
                // onward.
                nextRefresh = now + (refreshes++ < 3 ? RefreshSeconds : LaterRefreshSeconds);
                BeginRefresh(home, own);
            }
            // This runs on the same frame a listing begins, so the first canvas is walked at once.
            if (canvasQueue.Count > 0)
            {
                RefreshOneCanvas();
            }

            if (now >= nextScan)
            {
                nextScan = now + ScanSeconds;

                boxes.Clear();
                foreach (Graphic candidate in candidates)
                {
                    // Hidden or out-of-size pieces are skipped for this scan but stay in
                    // candidates, so they count again when they reappear.
                    if (candidate != null && Visible(candidate) && TryBox(candidate, out ScreenBox box))
                    {
                        boxes.Add((candidate.Pointer.ToInt64(), box));
                    }
                }

                float overlap = clearance.Update(now, home, bottomCorner, boxes);

                // Overlap is in screen pixels, and dividing by scale turns it into map units
                // before the gap is added: overlap 120, scale 2, gap 8 and maxMove 100 give
                // min(68, 100) = 68. No overlap gives 0, which sends the map home.
                float wanted = overlap > 0f ? Math.Min(overlap / scale + gap, maxMove) : 0f;
                // Only a rise of more than half a unit is logged, so jitter and moves back down
                // stay quiet.
                if (wanted > target + 0.5f)
                {
                    LogCause(home, bottomCorner, wanted);
                }
                target = wanted;
            }
        }
        catch (Exception oops)
        {
            LogOnce.Error("keeping the minimap clear of the game's HUD", oops);
            // After a failure the map heads back home rather than holding the last scan's offset.
            target = 0f;
        }

        // The target jumps, but current moves at most 900 units a second, about 15 a frame at 60
        // fps; this line runs even after an exception.
        current = Mathf.MoveTowards(current, target, MoveSpeed * dt);
        return current;
    }

    // Restart the listing without forgetting anything it has already gathered, so a
    // new pass is never empty while the old one is half finished. The canvases are
    // walked one per frame.
    private void BeginRefresh(ScreenBox home, Canvas own)
    {
        // Only the queue and the half-built list are dropped; candidates keep the previous listing
        // until this one completes.
        canvasQueue.Clear();
        building.Clear();
        // For a home box 200 px tall, pad is 300, so graphics up to 300 px past any edge of the
        // map are gathered.
        float pad = (home.YMax - home.YMin) * 1.5f;
        nearBox = new ScreenBox(home.XMin - pad, home.YMin - pad, home.XMax + pad, home.YMax + pad);
        Il2CppArrayBase<Canvas> all = UnityEngine.Object.FindObjectsOfType<Canvas>();
        for (int i = 0; i < all.Length; i++)
        {
            Canvas canvas = all[i];
            // Nested canvases are reached through their root's GetComponentsInChildren, so only
            // active root canvases that are not world-space are queued.
            if (canvas == null || !canvas.isActiveAndEnabled || !canvas.isRootCanvas
                || canvas.renderMode == RenderMode.WorldSpace)
            {
                continue;
            }
            if (own == null || canvas.Pointer != own?.Pointer)
            {
                canvasQueue.Add(canvas);
            }
        }
    }

    // One canvas's graphics per frame, keeping only those near the minimap and not
    // part of a screen pointer.
    private void RefreshOneCanvas()
    {
        // Taking from the end keeps each removal cheap; order does not matter, since nothing is
        // used until all are done.
        Canvas canvas = canvasQueue[^1];
        canvasQueue.RemoveAt(canvasQueue.Count - 1);
        try
        {
            // The canvas may have been destroyed or switched off since it was queued.
            if (canvas != null && canvas.isActiveAndEnabled)
            {
                // Passing false leaves out inactive objects, so a menu that is switched off now is
                // not gathered.
                Il2CppArrayBase<Graphic> graphics = canvas.GetComponentsInChildren<Graphic>(false);
                for (int g = 0; g < graphics.Length; g++)
                {
                    Graphic graphic = graphics[g];
                    // Position is tested only at listing time; a piece that later moves into the
                    // search area waits for the next listing.
                    if (graphic == null || !TryBox(graphic, out ScreenBox box) || !box.Overlaps(nearBox)
                        || graphic.GetComponentInParent<ScreenPointer>() != null)
                    {
                        continue;
                    }
                    building.Add(graphic);
                }
            }
        }
        catch (Exception oops)
        {
            // A failure on one canvas loses only its graphics; the queue still drains and the swap
            // below still happens.
            LogOnce.Error("listing the game's HUD pieces", oops);
        }
        if (canvasQueue.Count > 0)
        {
            return;
        }
        // Swapped in whole, so the pieces being scanned stay whole while one is
        // being rebuilt - a handful of frames is too long to go without watching.
        candidates.Clear();
        candidates.AddRange(building);
        building.Clear();
    }

    // Every parent must be visible as well, or every game menu that has been built
    // but is switched off would count as part of the HUD.
    private static bool Visible(Graphic graphic)
    {
        // Alpha under 0.1 counts as hidden, both for the graphic's own colour and for the combined
        // group alpha below.
        if (graphic == null || !graphic.isActiveAndEnabled || graphic.color.a < 0.1f)
        {
            return false;
        }
        CanvasRenderer renderer = graphic.canvasRenderer;
        if (renderer != null && renderer.cull)
        {
            return false;
        }
        // Groups come from the graphic outward, so the product stops at the first group that
        // ignores its parents; alphas 0.5 and 0.15 multiply to 0.075 and hide the piece.
        Il2CppArrayBase<CanvasGroup> groups = graphic.GetComponentsInParent<CanvasGroup>();
        float alpha = 1f;
        for (int g = 0; g < groups.Length; g++)
        {
            CanvasGroup group = groups[g];
            if (group == null || !group.enabled)
            {
                continue;
            }
            alpha *= group.alpha;
            if (group.ignoreParentGroups)
            {
                break;
            }
        }
        return alpha >= 0.1f;
    }

    // Where its four corners land on the screen; pieces that are tiny or cover a
    // large share of the screen are not counted.
    private bool TryBox(Graphic graphic, out ScreenBox box)
    {
        box = default;
        Canvas canvas = graphic.canvas;
        if (canvas == null)
        {
            return false;
        }
        graphic.rectTransform.GetWorldCorners(corners);
        // Overlay canvases already place world corners in screen pixels, so only camera-space
        // canvases go through the camera.
        Camera camera = canvas.renderMode == RenderMode.ScreenSpaceCamera ? canvas.worldCamera : null;
        float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
        for (int i = 0; i < 4; i++)
        {
            Vector2 p = camera != null ? RectTransformUtility.WorldToScreenPoint(camera, corners[i])
                                       : (Vector2)corners[i];
            xMin = Math.Min(xMin, p.x);
            xMax = Math.Max(xMax, p.x);
            yMin = Math.Min(yMin, p.y);
            yMax = Math.Max(yMax, p.y);
        }
        float w = xMax - xMin, h = yMax - yMin;
        // Pieces under 4 px on a side are dropped, as are those over 40% of the screen in either
        // direction.
        if (w < 4f || h < 4f || w > Screen.width * MaxPieceShare || h > Screen.height * MaxPieceShare)
        {
            return false;
        }
        box = new ScreenBox(xMin, yMin, xMax, yMax);
        return true;
    }

    // The pieces behind an upward move, each distinct list logged once, up to a
    // limited number of lines.
    private void LogCause(ScreenBox home, bool bottomCorner, float units)
    {
        if (logs >= MaxLogs)
        {
            return;
        }
        var causes = new List<string>();
        // Boxes are measured again here, since the scan's list keeps only pointer keys.
        foreach (Graphic graphic in candidates)
        {
            if (!Visible(graphic) || !TryBox(graphic, out ScreenBox box) || !box.Overlaps(home))
            {
                continue;
            }
            // With the map in a bottom corner, pieces centred above its centre are skipped;
            // otherwise those centred below are.
            bool inward = bottomCorner ? box.CenterY > home.CenterY : box.CenterY < home.CenterY;
            if (inward)
            {
                continue;
            }
            Transform transform = graphic.transform;
            // Joined with the parent's name, so children with generic names can be told apart.
            string name = transform.parent != null ? transform.parent.name + "/" + transform.name
                                                   : transform.name;
            if (!causes.Contains(name))
            {
                causes.Add(name);
            }
        }
        string list = string.Join(", ", causes);
        // logged holds each joined list, so one set of causes is written once however often it
        // moves the map.
        if (causes.Count == 0 || !logged.Add(list))
        {
            return;
        }
        logs++;
        Mod.Log.LogInfo($"Moving the minimap {units:0} units {(bottomCorner ? "up" : "down")} to clear: {list}.");
    }
}
