/*
 * Images are handed out in order from a list that only grows under parent. Place reuses the next
 * unused image or creates one through UiBuilder, and End disables the rest. Every Place call must
 * fall between Begin and End, since Begin only resets the count and End relies on it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SpellBrigadeMinimap.Core;

namespace SpellBrigadeMinimap;

// The map's icons, drawn as pooled Image components. Each frame starts with
// Begin, places its icons, and ends with End, which switches off the images
// that frame did not use.
internal sealed class IconPool
{
    private readonly RectTransform parent;
    private readonly List<Image> images = new List<Image>();

    // Never shrunk: pooled images are only disabled, so the pool is as large as
    // the busiest frame ever was.
    private int used;

    public IconPool(RectTransform parent)
    {
        this.parent = parent;
    }

    public void Begin()
    {
        used = 0;
    }

    public void Place(Sprite sprite, Color color, Vector2 position, float size, float rotation = 0f)
    {
        Place(sprite, color, position, new Vector2(size, size), rotation);
    }

    public void Place(Sprite sprite, Color color, Vector2 position, Vector2 size, float rotation = 0f)
    {
        Image image;
        if (used < images.Count)
        {
            image = images[used];
        }
        else
        {
            image = UiBuilder.NewImage("Icon", parent);
            images.Add(image);
        }
        used++;

        // Each setter is skipped when the value is unchanged, so an image that keeps its icon is
        // not rewritten.
        if (image.sprite != sprite)
        {
            image.sprite = sprite;
        }
        if (image.color != color)
        {
            image.color = color;
        }
        RectTransform rect = image.rectTransform;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        // Rotation is in degrees, about the axis facing the screen.
        rect.localEulerAngles = new Vector3(0f, 0f, rotation);
        if (!image.enabled)
        {
            image.enabled = true;
        }
    }

    public void End()
    {
        // Only images past this frame's count are switched off; they stay in the list for a busier
        // frame.
        for (int i = used; i < images.Count; i++)
        {
            if (images[i].enabled)
            {
                images[i].enabled = false;
            }
        }
    }
}
