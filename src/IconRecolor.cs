/*
 * White and Statue each check the broken flag and then their own cache, keyed by the sprite's
 * native pointer. On a miss they call Make with a recolouring step from IconMask. Make reads the
 * sprite's pixels through ReadIcon, recolours them, adds a dark edge sized to the icon, logs and
 * saves both images and builds a sprite. Whatever Make returns is cached, null included, so each
 * icon is read back at most once per kind. The flag and caches are static and never cleared.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using UnityEngine;
using SpellBrigadeMinimap.Core;

namespace SpellBrigadeMinimap;

// Outlined copies of the game's own icons: a white one and a stone-coloured one
// for the statues, each made once per icon. Null if an icon cannot be used, and
// after the first failure for every icon, which leaves every caller on its plain
// drawing.
internal static class IconRecolor
{
    private const float EdgeShare = 0.07f;

    private static readonly Rgba Edge = new Rgba(22, 22, 22, 255);
    private static readonly Rgba Stone = new Rgba(168, 172, 182, 255);        // #A8ACB6
    private static readonly Rgba StoneDetail = new Rgba(110, 180, 255, 255);
    /// <summary>
    /// Set by the first exception in Make; from then on every request returns null.
    /// </summary>
    private static bool broken;
    /// <summary>
    /// Null results are stored too, so an icon that cannot be read is not tried again.
    /// </summary>
    private static readonly Dictionary<nint, Sprite> white = new();
    private static readonly Dictionary<nint, Sprite> statue = new();

    public static Sprite White(Sprite icon, Transform forWhat = null)
    {
        if (icon == null || broken)
        {
            return null;
        }
        if (white.TryGetValue(icon.Pointer, out Sprite value))
        {
            return value;
        }
        // The label only feeds the log line.
        value = Make(icon, forWhat != null ? "'" + forWhat.name + "'" : "the minimap", "white",
            img => IconMask.ToWhite(img, 0.12f, 1.6f));
        white[icon.Pointer] = value;
        return value;
    }

    public static Sprite Statue(Sprite icon)
    {
        if (icon == null || broken)
        {
            return null;
        }
        if (statue.TryGetValue(icon.Pointer, out Sprite value))
        {
            return value;
        }
        value = Make(icon, "the statues", "statue", img => IconMask.Statue(img, Stone, StoneDetail));
        statue[icon.Pointer] = value;
        return value;
    }

    // Recolours the icon and outlines the result, logs what was found and saves
    // both images for debugging.
    private static Sprite Make(Sprite icon, string label, string kind,
        Func<PixelBuffer, PixelBuffer> recolour)
    {
        try
        {
            PixelBuffer img = ReadIcon(icon);
            if (img == null)
            {
                return null;
            }
            // The edge is 7% of the larger side: a 64 px icon gets round(4.48) = 4 px, and a 10 px
            // icon still gets 1 px through Math.Max.
            int outline = Math.Max(1, (int)Math.Round(Math.Max(img.Width, img.Height) * EdgeShare));
            PixelBuffer silhouette = IconMask.Outline(recolour(img), outline, Edge);
            // The average comes from the original pixels, before recolouring.
            Rgba average = IconMask.AverageColour(img);
            Mod.Log.LogInfo($"Game icon '{icon.name}' (for {label}): {img.Width} x {img.Height} px, " +
                $"average colour ({average.R}, {average.G}, {average.B}); {kind} copy made.");
            string name = Safe(icon.name);
            DebugImages.Save("icon-" + name, img);
            DebugImages.Save("icon-" + name + "-" + kind, silhouette);
            return SpriteFactory.ToSprite(silhouette, FilterMode.Bilinear);
        }
        catch (Exception oops)
        {
            broken = true;
            LogOnce.Error("recolouring a game icon (objectives fall back to the minimap's own icons)", oops);
            return null;
        }
    }

    // The file names must fit on disk: icon names come from the game's assets and
    // could hold any character.
    private static string Safe(string name)
    {
        // A null name becomes "icon"; anything but a letter, digit, hyphen or underscore becomes
        // an underscore, so "Boss Icon!" is saved as "Boss_Icon_".
        char[] chars = (name ?? "icon").ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '-' && chars[i] != '_')
            {
                chars[i] = '_';
            }
        }
        return new string(chars);
    }

    // The icon as pixels: its texture is copied to a temporary render target and
    // the sprite's part of it is read back.
    private static PixelBuffer ReadIcon(Sprite icon)
    {
        Texture2D texture = icon.texture;
        if (texture == null)
        {
            return null;
        }
        Rect rect;
        try
        {
            // Sprite.textureRect throws for a tightly packed sprite, and then the sprite's rect is
            // used.
            rect = icon.textureRect;
        }
        catch
        {
            rect = icon.rect;
        }
        // Fractions are truncated, and width and height are at least 1, so an empty rect still
        // reads one pixel.
        int left = (int)rect.x, bottom = (int)rect.y;
        int width = Math.Max(1, (int)rect.width);
        int height = Math.Max(1, (int)rect.height);

        // The whole texture is copied through the GPU, so it can be read whether or not it allows
        // CPU reads.
        RenderTexture copy = RenderTexture.GetTemporary(texture.width, texture.height, 0,
            RenderTextureFormat.ARGB32);
        RenderTexture before = RenderTexture.active;
        Texture2D pixels = null;
        try
        {
            Graphics.Blit(texture, copy);
            RenderTexture.active = copy;
            pixels = new Texture2D(width, height, TextureFormat.RGBA32, false);
            // Copies the sprite's rect from the active target into pixels at (0, 0).
            pixels.ReadPixels(new Rect(left, bottom, width, height), 0, 0, false);
            RenderTexture.active = before;
            Il2CppStructArray<Color32> colors = pixels.GetPixels32();
            if (colors.Length < width * height)
            {
                return null;
            }
            var buffer = new PixelBuffer(width, height);
            System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(colors.Pointer, 4 * IntPtr.Size),
                buffer.Data, 0, buffer.Data.Length);
            return buffer;
        }
        finally
        {
            // Runs on success, early return and exception alike, so the old target comes back, the
            // temporary one is released and the readback texture is destroyed.
            RenderTexture.active = before;
            RenderTexture.ReleaseTemporary(copy);
            if (pixels != null)
            {
                UnityEngine.Object.Destroy(pixels);
            }
        }
    }

}
