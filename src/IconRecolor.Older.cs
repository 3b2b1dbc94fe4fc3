using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using SpellBrigadeMinimap.Core;
using Object = UnityEngine.Object;

namespace SpellBrigadeMinimap {
	/// <summary>Recoloured copies of the game's own icons, made once when a sprite is first shown and remembered.
	/// <para>It is a COPY, never the game's sprite, so the game's other uses of that sprite stay untouched.</para></summary>
	internal static class IconRecolor {
		// Both recoloured images are cached per source sprite (by native pointer) and made once: reading an atlas back is a GPU read and a sprite is queried every time its marker is drawn.
		private static readonly Dictionary<nint, Sprite> white = new Dictionary<nint, Sprite>();
		private static readonly Dictionary<nint, Sprite> statue = new Dictionary<nint, Sprite>();

		// The statue's palette: a cool silver body (#A8ACB6) with a #6EB4FF detail colour, and a dark edge.
		private static readonly Rgba Edge = new Rgba(0x16, 0x16, 0x16, 0xFF);
		private static readonly Rgba Stone = new Rgba(0xA8, 0xAC, 0xB6, 0xFF);
		private static readonly Rgba StoneDetail = new Rgba(0x6E, 0xB4, 0xFF, 0xFF);

		// The edge rim's width as a share of the icon's larger side (at least one pixel).
		private const float EdgeShare = 0.07f;

		/// <summary>One latch for the whole class: a single bad sprite must not be retried, nor re-logged, every time a marker is drawn, and artwork must never be able to take the minimap down with an exception.</summary>
		private static bool broken;

		/// <summary>The game's sprite as a white copy with a dark edge rim. <paramref name="forWhat"/> is only for the log line. Null when there is no icon or it cannot be read.</summary>
		public static Sprite White(Sprite icon, Transform forWhat) {
			// The latch is checked before the cache, so once it trips even copies already made are
			// no longer handed out.
			if (icon == null || broken) return null;
			if (white.TryGetValue(icon.Pointer, out Sprite made)) return made;
			made = Make(icon, forWhat != null ? "'" + forWhat.name + "'" : "the minimap", "white",
				img => IconMask.ToWhite(img, 0.12f, 1.6f));
			// A null result is cached as well, so an icon that could not be read is not read
			// again.
			white[icon.Pointer] = made;
			return made;
		}

		/// <summary>The game's statue icon as a stone mark in the stone palette, with a dark edge rim. Null when there is no icon or it cannot be read.</summary>
		public static Sprite Statue(Sprite icon) {
			if (icon == null || broken) return null;
			if (statue.TryGetValue(icon.Pointer, out Sprite made)) return made;
			made = Make(icon, "the statues", "statue", img => IconMask.Statue(img, Stone, StoneDetail));
			statue[icon.Pointer] = made;
			return made;
		}

		private static Sprite Make(Sprite icon, string label, string kind, Func<PixelBuffer, PixelBuffer> recolour) {
			try {
				PixelBuffer img = ReadIcon(icon);
				if (img == null) return null;
				// For example, a 64 x 48 icon gives 64 * 0.07 = 4.48, so a 4 px rim; a 10 px icon
				// gives 0.7, raised to 1.
				int edge = Math.Max(1, (int)Math.Round(Math.Max(img.Width, img.Height) * EdgeShare));
				PixelBuffer made = IconMask.Outline(recolour(img), edge, Edge);
				// The average is taken from the source pixels, not the recoloured copy.
				Rgba average = IconMask.AverageColour(img);
				Mod.Log.LogInfo($"Game icon '{icon.name}' (for {label}): {img.Width} x {img.Height} px, average colour ({average.R}, {average.G}, {average.B}); {kind} copy made.");
				// The source icon and its copy go to the debug images, so what the markers are drawn from can be compared by eye.
				string safe = Safe(icon.name);
				DebugImages.Save("icon-" + safe, img);
				DebugImages.Save("icon-" + safe + "-" + kind, made);
				return SpriteFactory.ToSprite(made, FilterMode.Bilinear);
			} catch (Exception error) { // Latch: one account of a failure, and no picture.
				broken = true;
				LogOnce.Error("recolouring a game icon (objectives fall back to the minimap's own icons)", error);
				return null;
			}
		}

		/// <summary>The icon's pixels, by drawing its texture into a temporary render texture and reading the sprite's rect back: the sprite's texture is usually not readable from the CPU. Null when the read-back comes up short.</summary>
		private static PixelBuffer ReadIcon(Sprite icon) {
			Texture2D source = icon.texture;
			if (source == null) return null;
			Rect r;
			try { r = icon.textureRect; } catch { r = icon.rect; } // textureRect is not available on every sprite.
			// A zero-sized rect is raised to 1 x 1 so the read-back texture is never empty.
			int x = (int)r.x, y = (int)r.y, w = Math.Max(1, (int)r.width), h = Math.Max(1, (int)r.height);

			// The whole atlas is blitted because the sprite's rect is in atlas coordinates and
			// ReadPixels reads from the active render texture.
			RenderTexture rt = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
			RenderTexture previous = RenderTexture.active;
			Texture2D readback = null;
			try {
				Graphics.Blit(source, rt);
				RenderTexture.active = rt;
				readback = new Texture2D(w, h, TextureFormat.RGBA32, false);
				readback.ReadPixels(new Rect(x, y, w, h), 0, 0, false);
				RenderTexture.active = previous;

				// The Il2Cpp array's elements start after its native header; the colours are copied straight from there.
				Il2CppStructArray<Color32> pixels = readback.GetPixels32();
				// The copy below reads w * h colours from native memory, so a shorter array must
				// stop here.
				if (pixels.Length < w * h) {
					return null;
				}
				PixelBuffer img = new PixelBuffer(w, h);
				Marshal.Copy(IntPtr.Add(pixels.Pointer, 4 * IntPtr.Size), img.Data, 0, img.Data.Length);
				return img;
			} finally {
				// This restores the previous target again in case anything above threw before the
				// early restore.
				RenderTexture.active = previous;
				RenderTexture.ReleaseTemporary(rt);
				// The read-back texture is a native object per icon and is destroyed here rather
				// than left to the garbage collector.
				if (readback != null) Object.Destroy(readback);
			}
		}

		/// <summary>Text from the game that ends up in a file name is cut to letters, digits, '-' and '_'.</summary>
		private static string Safe(string name) {
			// A null name becomes "icon"; "Gate 1:a" becomes "Gate_1_a".
			char[] chars = (name ?? "icon").ToCharArray();
			for (int i = 0; i < chars.Length; i++)
				if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '-' && chars[i] != '_') chars[i] = '_';
			return new string(chars);
		}
	}
}
