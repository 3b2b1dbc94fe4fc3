/*
 * Turns a PixelBuffer into an uncompressed RGBA32 texture with no mipmaps, clamped edges and flags
 * that hide it and keep it out of saves. ToSprite then wraps that texture in a centred sprite.
 */
using SpellBrigadeMinimap.Core;
using UnityEngine;

namespace SpellBrigadeMinimap
{
    internal static partial class SpriteFactory
    {
        /// <summary>
        /// keepReadable is passed to Upload along with the pixels.
        /// </summary>
        public static Texture2D ToTexture(PixelBuffer img, FilterMode filter, bool keepReadable)
        {
            var tex = new Texture2D(img.Width, img.Height, TextureFormat.RGBA32, false);
            tex.filterMode = filter;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            Upload(tex, img, keepReadable);
            return tex;
        }

        public static Sprite ToSprite(PixelBuffer img, FilterMode filter = FilterMode.Bilinear)
        {
            // Sprites never keep a readable copy. A centred pivot and 100 pixels per unit mean a
            // 200-pixel image spans 2 units.
            var tex = ToTexture(img, filter, keepReadable: false);
            var sp = Sprite.Create(
                tex,
                new Rect(0f, 0f, img.Width, img.Height),
                new Vector2(0.5f, 0.5f),
                100f);
            sp.hideFlags = HideFlags.HideAndDontSave;
            return sp;
        }
    }
}
