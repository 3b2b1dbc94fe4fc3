using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using SpellBrigadeMinimap.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SpellBrigadeMinimap.Tests;

/// <summary>The engine and the plug-in are process-wide, so the tests that use them run one at a time.</summary>
[CollectionDefinition("world", DisableParallelization = true)]
public class WorldCollection { }

/// <summary>
/// The plug-in loaded once by the example's host, as BepInEx loads it, and a fresh example level
/// for each test. Settings a test changes through Set are put back when it ends.
/// </summary>
public sealed class World : IDisposable
{
    private static Host? host;
    private static HashSet<GameObject> kept = new();
    private readonly List<Action> restore = new();

    public readonly Level Level;
    public readonly StringWriter Log = new();
    private readonly TextWriter console = Console.Out;

    public World(bool asClient = false)
    {
        if (host == null)
        {
            // What tests outside this collection left in the scene (a goo zone's collider, say) is
            // no part of the example's level.
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>()) UnityEngine.Object.Destroy(go);
            host = new Host(Path.Combine(Path.GetTempPath(), "minimap-tests-" + Environment.ProcessId));
            host.Load(typeof(Plugin).Assembly.Location);
            host.Frame();
            kept = Resources.FindObjectsOfTypeAll<GameObject>().ToHashSet();
        }
        Console.SetOut(Log);
        Level = Level.Build(asClient);
    }

    internal static MinimapConfig Settings => Mod.Settings!;

    public static string Root => BepInEx.Paths.BepInExRootPath;

    public void Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        restore.Add(() => entry.Value = old);
        entry.Value = value;
    }

    /// <summary>Runs frames; the keys (or chords) go down in the first.</summary>
    public void Frames(int count, params string[] keys)
    {
        for (int i = 0; i < count; i++) host!.Frame(i == 0 ? keys : Array.Empty<string>());
    }

    internal static MinimapBehaviour Behaviour => UnityEngine.Object.FindObjectOfType<MinimapBehaviour>()!;

    /// <summary>A private field of the plug-in's behaviour or of its view.</summary>
    public static T Field<T>(string name)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        object owner = Behaviour;
        FieldInfo? field = owner.GetType().GetField(name, flags);
        if (field == null)
        {
            owner = owner.GetType().GetField("view", flags)!.GetValue(owner)!;
            field = owner.GetType().GetField(name, flags)!;
        }
        return (T)field.GetValue(owner)!;
    }

    public static bool MapShown => UnityEngine.Object.FindObjectsOfType<Canvas>()
        .Any(c => c.name == "SpellBrigadeMinimap" && c.GetComponentsInChildren<Graphic>(false).Any());

    public void Dispose()
    {
        foreach (var undo in restore) undo();
        Level.Network.Shutdown();
        foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => !kept.Contains(g)))
        {
            UnityEngine.Object.Destroy(go);
        }
        Enemy.AllEnemies = new();
        Console.SetOut(console);
    }
}
