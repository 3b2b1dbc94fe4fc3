/*
 * Builds UI GameObjects on the UI layer. Every rect starts centred in its parent at zero size, and
 * the images never take pointer raycasts, so callers size or stretch them afterwards.
 */
using SpellBrigadeMinimap.Core;
using UnityEngine;
using UnityEngine.UI;

namespace SpellBrigadeMinimap;

internal static class UiBuilder
{
    private const int UiLayer = 5; // Unity's "UI" layer, so the UI camera renders everything built here

    public static RectTransform NewRect(string name, Transform parent)
    {
        var go = new GameObject(name) { layer = UiLayer };
        var rt = go.AddComponent<RectTransform>();
        // Passing false keeps the local values set here instead of adjusting them to preserve the
        // world position.
        rt.SetParent(parent, false);
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = Vector2.zero;
        return rt;
    }

    public static Image NewImage(string name, Transform parent)
    {
        var img = NewRect(name, parent).gameObject.AddComponent<Image>();
        img.raycastTarget = false;
        return img;
    }

    public static RawImage NewRawImage(string name, Transform parent)
    {
        var img = NewRect(name, parent).gameObject.AddComponent<RawImage>();
        img.raycastTarget = false;
        return img;
    }

    /// <summary>
    /// Fills the parent minus inset on every side; for a 200 by 100 parent and an inset of 4, the
    /// rect is 192 by 92.
    /// </summary>
    public static void Stretch(RectTransform rt, float inset)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(inset, inset);
        rt.offsetMax = new Vector2(-inset, -inset);
    }
}
