/*
 * Creates UI objects on Unity's built-in UI layer 5 under a parent, centred with zero size, with
 * images that ignore raycasts. Stretch makes a rect fill its parent less an inset.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SpellBrigadeMinimap
{
    internal static class UiBuilder
    {
        const int UiLayer = 5;

        public static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name) { layer = UiLayer };
            var rt = go.AddComponent<RectTransform>();
            // Passing false keeps the local values instead of the world position, so the new
            // object sits at the parent's centre.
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

        public static void Stretch(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // An inset of 4 leaves a 4-unit margin on every side, so a 100 by 80 parent gives a 92
            // by 72 rect.
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }
    }
}
