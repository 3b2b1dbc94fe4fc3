/*
 * Turns a PixelBuffer into an RGBA32 texture and wraps it in a centred sprite at 100 pixels per
 * unit. ToSprite always asks for a non-readable upload. Both objects are flagged HideAndDontSave,
 * so Unity's unused-asset unloading leaves them alone and they must be destroyed explicitly.
 * Upload refills a texture made here from its buffer, for pictures that are redrawn.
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
    public static Texture2D ToTexture(PixelBuffer img, FilterMode filter, bool keepReadable = true)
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

    /// <summary>
    /// Copies the buffer into the texture, which must be its size, and sends it to the GPU. A texture
    /// that is uploaded again later must keep its CPU copy, so keepReadable stays true for it.
    /// </summary>
    public static unsafe void Upload(Texture2D tex, PixelBuffer img, bool keepReadable = true)
    {
        // The buffer's rows run bottom-up, as the texture's raw data does, so it copies straight in.
        fixed (byte* data = img.Data) tex.LoadRawTextureData((System.IntPtr)data, img.Data.Length);
        tex.Apply(false, !keepReadable);
    }
}
