/*
 * Plays BepInEx and the engine for the plug-in: loads the plug-in assembly and starts each
 * [BepInPlugin] class as the chainloader does, then runs frames, setting Time, Screen and the keys
 * of the frame and calling the Unity messages of the live behaviours. Overlay prints what the
 * minimap's canvas holds, so a run can be read without a screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SpellBrigadeMinimap.Example;

public sealed class Host
{
    public const float FrameSeconds = 1f / 60f;

    private readonly HashSet<MonoBehaviour> started = new();

    public int Frames { get; private set; }

    /// <param name="root">The folder that plays BepInEx's root: config/ and minimap-debug/ go in it.</param>
    public Host(string root)
    {
        Paths.BepInExRootPath = Path.GetFullPath(root);
        Directory.CreateDirectory(Paths.ConfigPath);
    }

    /// <summary>Creates, lists and loads every plug-in class of the assembly, as the chainloader does.</summary>
    public List<BasePlugin> Load(string assemblyPath)
    {
        var plugins = new List<BasePlugin>();
        foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes()
            .Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
        {
            var plugin = (BasePlugin)Activator.CreateInstance(type)!;
            plugin.Load();
            plugins.Add(plugin);
        }
        return plugins;
    }

    /// <summary>Calls Awake on a behaviour the host creates, as Unity does on creation.</summary>
    public static T Awake<T>(T behaviour) where T : MonoBehaviour
    {
        Call(behaviour, "Awake");
        return behaviour;
    }

    /// <summary>
    /// One frame: each chord is key names joined by '+'; all but the last are held and the last
    /// goes down this frame.
    /// </summary>
    public void Frame(params string[] chords)
    {
        Frames++;
        Time.time = Time.unscaledTime = Frames * FrameSeconds;
        Time.unscaledDeltaTime = FrameSeconds;
        Keyboard.Held.Clear();
        Keyboard.PressedThisFrame.Clear();
        foreach (string chord in chords)
        {
            string[] names = chord.Split('+');
            for (int i = 0; i < names.Length; i++)
            {
                if (!Enum.TryParse(names[i], true, out Key key)) continue;
                Keyboard.Held.Add(key);
                if (i == names.Length - 1) Keyboard.PressedThisFrame.Add(key);
            }
        }

        var live = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList();
        foreach (var b in live)
        {
            if (started.Add(b)) Call(b, "Start");
        }
        foreach (var b in live) Call(b, "Update");
        foreach (var b in live) Call(b, "LateUpdate");
    }

    private static void Call(MonoBehaviour b, string message) =>
        b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, Type.EmptyTypes, null)?.Invoke(b, null);

    /// <summary>The enabled images under the plug-in's canvas that are active; none while the map is hidden.</summary>
    public static List<Graphic> MapGraphics() => UnityEngine.Object.FindObjectsOfType<Canvas>()
        .Where(c => c.name == "SpellBrigadeMinimap")
        .SelectMany(c => c.GetComponentsInChildren<Graphic>(false)).Where(g => g.enabled).ToList();

    /// <summary>Each active image under the plug-in's canvas: its picture, size, position and colour.</summary>
    public static string Overlay()
    {
        var text = new StringBuilder();
        var graphics = MapGraphics();
        text.AppendLine($"minimap: {(graphics.Count > 0 ? "shown" : "hidden")}");
        foreach (Graphic g in graphics)
        {
            Texture? texture = g is Image image ? image.sprite?.texture : g is RawImage raw ? raw.texture : null;
            string picture = (g is Image ? "sprite " : "texture ")
                + (texture != null ? $"{texture.name} {texture.width}x{texture.height}" : "none");
            var rt = g.rectTransform;
            var corners = new Il2CppStructArray<Vector3>(4);
            rt.GetWorldCorners(corners);
            Vector3 centre = (corners[0] + corners[2]) * 0.5f;
            Color c = g.color;
            text.AppendLine($"  {g.name}: {picture}, size {rt.sizeDelta.x:0.#}x{rt.sizeDelta.y:0.#}, " +
                $"at ({centre.x:0.#}, {centre.y:0.#}), colour ({c.r:0.##}, {c.g:0.##}, {c.b:0.##}, {c.a:0.##})");
        }
        return text.ToString();
    }
}
