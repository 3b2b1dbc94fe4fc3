using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SpellBrigadeMinimap;

/// <summary>
/// A reusable set of <see cref="Image"/>s for the little objective icons, so they can be
/// laid out again without tossing images away and creating new ones each time. Unused
/// icons are simply switched off.
/// </summary>
internal sealed class IconPool
{
    private readonly RectTransform parent;
    private readonly List<Image> images = new();
    /// <summary>
    /// images[0..used) were placed this batch, and the rest are spare.
    /// </summary>
    private int used;

    public IconPool(RectTransform parent) => this.parent = parent;

    /// <summary>Starts a fresh batch: every icon will be placed again (unused ones switched off afterwards).</summary>
    public void Begin() => used = 0;

    public void Place(Sprite? sprite, Color color, Vector2 position, float size, float rotation) =>
        Place(sprite, color, position, new Vector2(size, size), rotation);

    public void Place(Sprite? sprite, Color color, Vector2 position, Vector2 size, float rotation)
    {
        Image image;

        // Reused in order, so the n-th Place of a batch always gets the same Image. The pool only
        // grows and never shrinks.
        if (used < images.Count) { image = images[used]; }
        else
        {
            image = UiBuilder.NewImage("Icon", parent);
            images.Add(image);
        }

        used++;

        // Assigned only when changed, so unchanged icons are not marked for a redraw.
        if (image.sprite != sprite) { image.sprite = sprite; }
        if (image.color != color) { image.color = color; }

        var rt = image.rectTransform;
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        rt.localEulerAngles = new Vector3(0f, 0f, rotation);
        if (!image.enabled) { image.enabled = true; }
    }

    /// <summary>Switches off any icon that wasn't used in the current batch.</summary>
    public void End()
    {
        // Without this, images from a larger earlier batch would stay on screen at their old
        // places.
        for (var i = used; i < images.Count; i++)
        {
            if (images[i].enabled) { images[i].enabled = false; }
        }
    }
}
