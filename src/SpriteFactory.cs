/*
 * Turns a PixelBuffer into an RGBA32 texture and wraps it in a centred sprite at 100 pixels per
 * unit. ToSprite always asks for a non-readable upload. Both objects are flagged HideAndDontSave,
 * so Unity's unused-asset unloading leaves them alone and they must be destroyed explicitly.
 */
using SpellBrigadeMinimap.Core;
using UnityEngine;

namespace SpellBrigadeMinimap;

internal static partial class SpriteFactory
{
    /// <summary>
    /// A texture from a raw RGBA buffer, clamped at the edges and hidden from the scene; keepReadable is passed
    /// on to the upload.
    /// </summary>
    public static Texture2D ToTexture(PixelBuffer img, FilterMode filter, bool keepReadable)
    {
        // The final false means no mipmap chain.
        var tex = new Texture2D(img.Width, img.Height, TextureFormat.RGBA32, false);
        tex.filterMode = filter;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.hideFlags = HideFlags.HideAndDontSave;
        Upload(tex, img, keepReadable);
        return tex;
    }

    public static Sprite ToSprite(PixelBuffer img, FilterMode filter = FilterMode.Bilinear)
    {
        var sprite = UnityEngine.Sprite.Create(ToTexture(img, filter, false),
            new Rect(0, 0, img.Width, img.Height), new Vector2(0.5f, 0.5f), 100f);
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }
}
