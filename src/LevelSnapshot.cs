/*
 * Renders the level from straight above through a temporary, disabled orthographic camera into a
 * pooled render texture, copies the pixels into a byte array and hands them to PixelBuffer for
 * reduction to per-cell values. CaptureLevel and CaptureCoverage both pick a supersample factor
 * and go through RenderTopDown. RenderTopDown sets up the camera, runs an optional before
 * callback, renders, always runs the after callback, reads the pixels back and then destroys the
 * camera and releases the texture. CaptureLevel's callbacks switch off moving renderers and
 * lens-effect volume components, recording each one so the after callback can switch exactly those
 * back on. CaptureCoverage draws a single layer, and FreeLayer and OnLayer let a caller move
 * chosen objects onto an unused layer for it. CaptureGameView instead renders the game's main
 * camera into a texture of its own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SpellBrigadeMinimap.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.VFX;
using Tornado = Al.Fire.Tornado;

namespace SpellBrigadeMinimap;

/// <summary>
/// Renders top-down pictures of the level with a throwaway orthographic camera and reads
/// them back into CPU-side pixel buffers.
/// </summary>
internal static class LevelSnapshot
{
    /// <summary>
    /// Each cell is rendered as up to ss by ss pixels. SupersampleFor lowers this when the texture
    /// would get wider or taller than MaxTextureSide.
    /// </summary>
    private const int Supersample = 4;
    private const int MaxTextureSide = 2048;
    /// <summary>
    /// With the near plane at 0.3 and the far plane at 92, the camera sees from 11.7 units above
    /// groundY down to 80 units below it.
    /// </summary>
    private const float CameraHeight = 12f;
    /// <summary>
    /// Unity's built-in UI layer. GameLayers always clears this bit, so overlay UI never appears in
    /// the level picture.
    /// </summary>
    private const int UiLayer = 5;

    /// <summary>
    /// These flags are set on first use so that each diagnostic message is logged only once.
    /// </summary>
    private static bool fogLogged;
    private static bool gradingLogged;
    private static bool layersLogged;

    /// <summary>The background colour of a coverage render; every other colour counts as covered.</summary>
    private static readonly Rgba CoverageKey = new Rgba(255, 0, 255, 255);

    /// <summary>
    /// The level as the game camera would colour it, seen from straight above, with moving
    /// things and lens effects switched off for the duration of the render.
    /// </summary>
    public static PixelBuffer CaptureLevel(float originX, float originZ, int cellsW, int cellsH, float cellSize, float groundY, IList<Renderer> alsoHide = null)
    {
        // Reading the fog setting sits inside a catch that swallows everything, so a failure here
        // can never stop the capture.
        if (!fogLogged)
        {
            fogLogged = true;
            try
            {
                Mod.Log.LogInfo($"Scene fog is {(RenderSettings.fog ? "on" : "off")}.");
            }
            catch
            {
            }
        }

        // For example, 300 by 200 cells keeps ss at 4 and renders at 1200 by 800 pixels.
        int ss = SupersampleFor(cellsW, cellsH);
        var hidden = new List<Renderer>();
        var lensEffectsOff = new List<VolumeComponent>();

        // The before callback runs after the camera is fully set up, just ahead of Render. The
        // after callback runs even if that callback or the render throws.
        byte[] pixels = RenderTopDown(originX, originZ, cellsW, cellsH, cellSize, groundY, ss, GameLayers(), Color.black,
            cam =>
            {
                // hidden is shared by both callbacks. Only renderers that were enabled and
                // switched off here get re-enabled, so anything the game had already disabled
                // stays off.
                HideMovingThings(hidden);
                // alsoHide may be null. Renderers in it that are already disabled are left out of
                // hidden, so the restore step never turns them on.
                if (alsoHide != null)
                {
                    foreach (Renderer renderer in alsoHide)
                    {
                        if (renderer != null && renderer.enabled)
                        {
                            renderer.enabled = false;
                            hidden.Add(renderer);
                        }
                    }
                }
                // Lens effects are turned off before UseGameColourGrading rebuilds the volume
                // stack, so the stack is built without them.
                DisableLensEffects(lensEffectsOff);
                UseGameColourGrading(cam);
            },
            () =>
            {
                // Unity's overloaded null check skips renderers destroyed in the meantime.
                foreach (Renderer renderer in hidden)
                {
                    if (renderer != null)
                    {
                        renderer.enabled = true;
                    }
                }
                foreach (VolumeComponent component in lensEffectsOff)
                {
                    if (component != null)
                    {
                        component.active = true;
                    }
                }
            });

        // The read-back buffer is (cellsW * ss) by (cellsH * ss) RGBA pixels, which PixelBuffer
        // reduces by the factor ss.
        return PixelBuffer.Downsample(pixels, cellsW * ss, cellsH * ss, ss);
    }

    /// <summary>Every layer but UI, narrowed to the game camera's own layers where it has them.</summary>
    private static int GameLayers()
    {
        // Every bit set except bit 5.
        int mask = ~(1 << UiLayer);
        try
        {
            Camera main = Camera.main;
            // The game camera's mask is used only if it renders layer 0 (Default). Otherwise the
            // mask stays at everything but UI. For example, a cullingMask of 0b110 fails the bit-0
            // test and is ignored.
            if (main != null && (main.cullingMask & mask & 1) != 0)
            {
                mask &= main.cullingMask;
            }
            if (!layersLogged)
            {
                layersLogged = true;
                var skipped = new List<int>();
                // The skipped layers are listed only on the first call.
                for (int layer = 0; layer < 32; layer++)
                {
                    if ((mask & 1 << layer) == 0)
                    {
                        skipped.Add(layer);
                    }
                }
                Mod.Log.LogInfo($"Level picture skips layers {string.Join(", ", skipped)} (as the game camera does).");
            }
        }
        catch (Exception e)
        {
            // If reading the camera fails, the mask built so far is returned. That is at least
            // everything but UI.
            LogOnce.Error("reading the game camera's layers", e);
        }
        return mask;
    }

    /// <summary>The highest user layer (8-31) no renderer in the scene is on, or -1 if there is none.</summary>
    public static int FreeLayer()
    {
        // The array is indexed by layer number 0 to 31. FindObjectsOfType without its inactive
        // flag returns only active objects, so layers used only by inactive renderers count as
        // free.
        bool[] used = new bool[32];
        Il2CppArrayBase<Renderer> renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] != null)
            {
                used[renderers[i].gameObject.layer] = true;
            }
        }
        // Layers 0 to 7 are Unity's built-in layers, so the search runs downward from 31 and stops
        // at 8.
        for (int layer = 31; layer >= 8; layer--)
        {
            if (!used[layer])
            {
                return layer;
            }
        }
        return -1;
    }

    /// <summary>Runs <paramref name="body" /> with the objects moved to <paramref name="layer" />, then puts them back.</summary>
    public static T OnLayer<T>(IEnumerable<GameObject> objects, int layer, Func<T> body)
    {
        // Each object's layer is recorded before it changes, so the finally block restores it even
        // when body throws or the enumeration fails partway.
        var original = new List<(GameObject Obj, int Layer)>();
        try
        {
            foreach (GameObject obj in objects)
            {
                if (obj == null)
                {
                    continue;
                }
                original.Add((obj, obj.layer));
                obj.layer = layer;
            }
            return body();
        }
        finally
        {
            // Objects destroyed while body ran are skipped.
            foreach ((GameObject obj, int oldLayer) in original)
            {
                if (obj != null)
                {
                    obj.layer = oldLayer;
                }
            }
        }
    }

    /// <summary>How much of each cell anything on <paramref name="layer" /> covers, seen from above.</summary>
    public static float[] CaptureCoverage(float originX, float originZ, int cellsW, int cellsH, float cellSize, float groundY, int layer)
    {
        int ss = SupersampleFor(cellsW, cellsH);
        // No callbacks are passed, so nothing is hidden and no volume stack is set up. The culling
        // mask is that layer's bit alone.
        byte[] pixels = RenderTopDown(originX, originZ, cellsW, cellsH, cellSize, groundY, ss, 1 << layer, new Color(1f, 0f, 1f, 1f), null, null);
        // Pixels that differ from CoverageKey count as covered, and the result holds one value per
        // cell.
        return PixelBuffer.CoverageOfNonKey(pixels, cellsW * ss, cellsH * ss, ss, CoverageKey, 24);
    }

    /// <summary>
    /// This lowers ss one step at a time until both sides fit, but never below 1. For example, 600
    /// cells wide gives 2400 at ss 4, then 1800 at ss 3, so ss is 3. At ss 1 the texture can still
    /// exceed 2048.
    /// </summary>
    private static int SupersampleFor(int cellsW, int cellsH)
    {
        int ss = Supersample;
        while (ss > 1 && (cellsW * ss > MaxTextureSide || cellsH * ss > MaxTextureSide))
        {
            ss--;
        }
        return ss;
    }

    private static byte[] RenderTopDown(float originX, float originZ, int cellsW, int cellsH, float cellSize, float groundY, int ss, int cullingMask, Color background, Action<Camera> before, Action after)
    {
        int width = cellsW * ss;
        int height = cellsH * ss;
        float worldW = cellsW * cellSize;
        float worldH = cellsH * cellSize;
        // The texture has a 24-bit depth buffer so that geometry sorts correctly in the render.
        RenderTexture target = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
        var host = new GameObject("SpellBrigadeMinimap_Snapshot");
        Camera cam = null;
        try
        {
            cam = host.AddComponent<Camera>();
            // A disabled camera draws only when Render is called, never on its own each frame.
            cam.enabled = false;
            cam.orthographic = true;
            // orthographicSize is half the vertical extent. For example, 100 by 50 cells of 2
            // units gives worldW 200 and worldH 100, so the size is 50 and the aspect is 2.
            cam.orthographicSize = worldH * 0.5f;
            cam.aspect = worldW / worldH;
            cam.nearClipPlane = 0.3f;
            cam.farClipPlane = 92f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = background;
            cam.cullingMask = cullingMask;
            cam.targetTexture = target;
            // The camera sits above the centre of the area, so the view spans from originX to
            // originX + worldW and from originZ to originZ + worldH.
            host.transform.position = new Vector3(originX + worldW * 0.5f, groundY + CameraHeight, originZ + worldH * 0.5f);
            // A 90-degree pitch looks straight down, with the image's up along world +Z and its
            // right along +X.
            host.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            // The inner finally restores the scene through after before the pixels are read back,
            // even if the render fails.
            try
            {
                before?.Invoke(cam);
                cam.Render();
            }
            finally
            {
                after?.Invoke();
            }
            return ReadBack(target, width, height);
        }
        finally
        {
            if (cam != null)
            {
                // Destroy takes effect only at the end of the frame, so the camera is detached
                // first, before the texture goes back to the pool.
                cam.targetTexture = null;
            }
            UnityEngine.Object.Destroy(host);
            RenderTexture.ReleaseTemporary(target);
        }
    }

    /// <summary>
    /// What the game camera sees right now, <paramref name="width" /> pixels wide, along with
    /// the matrix that takes clip space back to the world.
    /// </summary>
    public static PixelBuffer CaptureGameView(int width, out System.Numerics.Matrix4x4 clipToWorld)
    {
        // The identity matrix is what callers get when the result is null or the matrix cannot be
        // inverted.
        clipToWorld = System.Numerics.Matrix4x4.Identity;
        Camera main = Camera.main;
        if (main == null)
        {
            return null;
        }
        // This falls back to 16:9 when pixelHeight is 0. For example, width 480 from a 1920 by
        // 1080 camera gives h = 270.
        float aspect = main.pixelHeight > 0 ? (float)main.pixelWidth / main.pixelHeight : 16f / 9f;
        int w = width;
        int h = Math.Max(1, (int)(width / aspect));
        RenderTexture target = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32);
        // The game camera's own target is put back right after the render and again in finally, so
        // the game keeps rendering where it did before.
        RenderTexture previous = main.targetTexture;
        try
        {
            main.targetTexture = target;
            main.Render();
            // System.Numerics uses row vectors, so view times projection maps world to clip space.
            // Its inverse maps clip space back to the world.
            if (!System.Numerics.Matrix4x4.Invert(ToNumerics(main.worldToCameraMatrix) * ToNumerics(main.projectionMatrix), out clipToWorld))
            {
                clipToWorld = System.Numerics.Matrix4x4.Identity;
            }
            main.targetTexture = previous;
            // A factor of 1 only repackages the pixels; nothing is averaged.
            return PixelBuffer.Downsample(ReadBack(target, w, h), w, h, 1);
        }
        finally
        {
            main.targetTexture = previous;
            RenderTexture.ReleaseTemporary(target);
        }
    }

    /// <summary>Unity's column-vector matrix as the row-vector one System.Numerics uses.</summary>
    private static System.Numerics.Matrix4x4 ToNumerics(UnityEngine.Matrix4x4 m)
    {
        // Each Unity column becomes a row, which is the transpose.
        return new System.Numerics.Matrix4x4(
            m.m00, m.m10, m.m20, m.m30,
            m.m01, m.m11, m.m21, m.m31,
            m.m02, m.m12, m.m22, m.m32,
            m.m03, m.m13, m.m23, m.m33);
    }

    private static byte[] ReadBack(RenderTexture rt, int w, int h)
    {
        // ReadPixels reads from RenderTexture.active, so the caller's active texture is saved and
        // then restored both right after the read and in finally.
        RenderTexture previous = RenderTexture.active;
        Texture2D readable = null;
        try
        {
            RenderTexture.active = rt;
            readable = new Texture2D(w, h, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
            RenderTexture.active = previous;
            // GetPixels32 returns 4 bytes per pixel in RGBA order, which matches the w * h * 4
            // byte buffer.
            Il2CppStructArray<Color32> pixels = readable.GetPixels32();
            // This check makes sure the raw copy below never reads past the array.
            if (pixels.Length < w * h)
            {
                throw new InvalidOperationException($"expected {w * h} pixels, got {pixels.Length}");
            }
            byte[] bytes = new byte[w * h * 4];
            // The elements start after the Il2Cpp array header of four pointers.
            Marshal.Copy(IntPtr.Add(pixels.Pointer, 4 * IntPtr.Size), bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            RenderTexture.active = previous;
            if (readable != null)
            {
                UnityEngine.Object.Destroy(readable);
            }
        }
    }

    /// <summary>Renders the snapshot with the game camera's post-processing volumes.</summary>
    private static void UseGameColourGrading(Camera cam)
    {
        // Any failure is logged once and the render goes ahead without the game's grading.
        try
        {
            UniversalAdditionalCameraData data = cam.GetUniversalAdditionalCameraData();
            // Post-processing is switched on for the snapshot camera whatever the game camera
            // uses; the log only reports the game's setting.
            data.renderPostProcessing = true;
            Camera main = Camera.main;
            if (main != null)
            {
                UniversalAdditionalCameraData mainData = main.GetUniversalAdditionalCameraData();
                data.volumeLayerMask = mainData.volumeLayerMask;
                // The volume trigger decides which local volumes blend in. Using the game camera's
                // trigger, or its transform, evaluates them where the player looks instead of 12
                // units overhead.
                data.volumeTrigger = mainData.volumeTrigger != null ? mainData.volumeTrigger : main.transform;
                if (!gradingLogged)
                {
                    gradingLogged = true;
                    Mod.Log.LogInfo($"Game camera post-processing is {(mainData.renderPostProcessing ? "on" : "off")}; using it for the level picture.");
                }
            }
            // The stack is built now because this camera is rendered by hand right away.
            cam.UpdateVolumeStack(data);
        }
        catch (Exception e)
        {
            LogOnce.Error("using the game's colour grading for the level picture", e);
        }
    }

    /// <summary>Switches off every active lens effect, adding each one to <paramref name="disabled" />.</summary>
    private static void DisableLensEffects(List<VolumeComponent> disabled)
    {
        try
        {
            Il2CppArrayBase<Volume> volumes = UnityEngine.Object.FindObjectsOfType<Volume>();
            for (int i = 0; i < volumes.Length; i++)
            {
                Volume volume = volumes[i];
                if (volume == null || !volume.isActiveAndEnabled)
                {
                    continue;
                }
                // Reading Volume.profile makes an instance when there is none, so the shared
                // profile is used unless an instance already exists.
                VolumeProfile profile = volume.HasInstantiatedProfile() ? volume.profile : volume.sharedProfile;
                if (profile == null || profile.components == null)
                {
                    continue;
                }
                Il2CppSystem.Collections.Generic.List<VolumeComponent> components = profile.components;
                for (int j = 0; j < components.Count; j++)
                {
                    VolumeComponent component = components[j];
                    // Only active effects are switched off and recorded. Anything already in the
                    // list when an exception stops the loop is still restored by the caller.
                    if (component != null && component.active && IsLensEffect(component))
                    {
                        component.active = false;
                        disabled.Add(component);
                    }
                }
            }
        }
        catch (Exception e)
        {
            LogOnce.Error("turning off lens effects for the level picture", e);
        }
    }

    private static bool IsLensEffect(VolumeComponent c)
    {
        // TryCast returns null unless the component is of that type. Volume components of any
        // other type, such as colour adjustments, stay active.
        return c.TryCast<Vignette>() != null
            || c.TryCast<DepthOfField>() != null
            || c.TryCast<MotionBlur>() != null
            || c.TryCast<ChromaticAberration>() != null
            || c.TryCast<LensDistortion>() != null
            || c.TryCast<PaniniProjection>() != null
            || c.TryCast<FilmGrain>() != null;
    }

    /// <summary>
    /// Hides tornadoes, players, ghosts, enemies and every particle, trail, line and VFX
    /// renderer, keeping the river's line renderer visible.
    /// </summary>
    private static void HideMovingThings(List<Renderer> hidden)
    {
        // HideState carries the keep set and the shared hidden list through the helpers by ref.
        HideState state;
        state.hidden = hidden;
        state.keep = new HashSet<nint>();

        try
        {
            // River line renderers are collected first so that the LineRenderer sweep at the end
            // skips them. They are matched by native pointer rather than by wrapper object.
            Il2CppArrayBase<River> rivers = UnityEngine.Object.FindObjectsOfType<River>();
            for (int i = 0; i < rivers.Length; i++)
            {
                LineRenderer line = rivers[i] != null ? rivers[i].riverRenderer : null;
                if (line != null)
                {
                    state.keep.Add(line.Pointer);
                }
            }
        }
        catch (Exception e)
        {
            LogOnce.Error("finding the river for the level picture", e);
        }

        // tornadoes is used only for the log line.
        int tornadoes = 0;
        try
        {
            Il2CppArrayBase<Tornado> found = UnityEngine.Object.FindObjectsOfType<Tornado>();
            for (int i = 0; i < found.Length; i++)
            {
                if (found[i] != null)
                {
                    // HideUnder includes inactive children, so renderers under disabled child
                    // objects are switched off and later restored too.
                    HideUnder(found[i], ref state);
                    tornadoes++;
                }
            }
        }
        catch (Exception e)
        {
            LogOnce.Error("hiding tornadoes for the level picture", e);
        }

        // This is logged on every capture that finds either a tornado or a river.
        if (tornadoes > 0 || state.keep.Count > 0)
        {
            Mod.Log.LogInfo($"Level picture: {tornadoes} tornadoes hidden, {state.keep.Count} river(s) kept.");
        }

        // Each group sits in its own try, so a failure in one still lets the later groups and
        // sweeps run.
        try
        {
            GameplayPlayerManager players = Singleton<GameplayPlayerManager>.Instance;
            if (players != null)
            {
                Il2CppSystem.Collections.Generic.List<GameplayPlayer> alive = players.AlivePlayers;
                if (alive != null)
                {
                    for (int i = 0; i < alive.Count; i++)
                    {
                        HideUnder(alive[i], ref state);
                    }
                }
                Il2CppSystem.Collections.Generic.List<PlayerGhost> ghosts = players.PlayerGhosts;
                if (ghosts != null)
                {
                    for (int i = 0; i < ghosts.Count; i++)
                    {
                        HideUnder(ghosts[i], ref state);
                    }
                }
            }
            Il2CppSystem.Collections.Generic.List<Enemy> enemies = Enemy.AllEnemies;
            if (enemies != null)
            {
                for (int i = 0; i < enemies.Count; i++)
                {
                    HideUnder(enemies[i], ref state);
                }
            }
        }
        catch (Exception e)
        {
            LogOnce.Error("hiding players and enemies for the level picture", e);
        }

        // The type-wide sweeps run last, once the keep set is complete.
        HideAll<ParticleSystemRenderer>(ref state);
        HideAll<TrailRenderer>(ref state);
        HideAll<LineRenderer>(ref state);
        HideAll<VFXRenderer>(ref state);
    }

    private static void HideUnder(Component root, ref HideState state)
    {
        if (root == null)
        {
            return;
        }
        Il2CppArrayBase<Renderer> renderers = root.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Hide(renderers[i], ref state);
        }
    }

    private static void Hide(Renderer renderer, ref HideState state)
    {
        // A renderer that is already disabled is skipped. So a renderer reached from two roots is
        // switched off and recorded only once, and the game's own disabled renderers stay off.
        if (renderer == null || !renderer.enabled || state.keep.Contains(renderer.Pointer))
        {
            return;
        }
        renderer.enabled = false;
        state.hidden.Add(renderer);
    }

    private static void HideAll<T>(ref HideState state) where T : Renderer
    {
        try
        {
            Il2CppArrayBase<T> renderers = UnityEngine.Object.FindObjectsOfType<T>();
            for (int i = 0; i < renderers.Length; i++)
            {
                Hide(renderers[i], ref state);
            }
        }
        catch (Exception e)
        {
            LogOnce.Error("hiding " + typeof(T).Name + " for the level picture", e);
        }
    }

    private struct HideState
    {
        /// <summary>Pointers of renderers that stay visible.</summary>
        public HashSet<nint> keep;
        /// <summary>Renderers switched off, to be switched back on after the render.</summary>
        public List<Renderer> hidden;
    }
}
