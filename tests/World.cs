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
/// for each test. Settings a test changes through Set are put back when it ends. What the plug-in
/// had made by then stays, with all that it adds under it later.
/// </summary>
public sealed class World : IDisposable
{
    private static Host? host;
    private static HashSet<GameObject> kept = new();
    private readonly List<Action> restore = new();

    public readonly Level Level;
    public readonly StringWriter Log = new();
    private readonly TextWriter console = Console.Out;

    /// <param name="mods">Also load the other mods' stand-ins, as the example does, and give them this level's markers.</param>
    public World(bool asClient = false, bool mods = false)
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
        if (mods) GiveMods();
    }

    /// <summary>
    /// Loads the stand-ins once per process; the plug-in's bridges are made anew, since each looks
    /// its mod up only once. What the level gives the stand-ins is taken back when the test ends.
    /// </summary>
    private void GiveMods()
    {
        if (!BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins.ContainsKey(TrinketsBridge.PluginGuid))
        {
            foreach (string plugin in new[] { "MoreEvents.dll", "SpellBrigadeTrinkets.dll" })
                host!.Load(Path.Combine(AppContext.BaseDirectory, plugin));
        }
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        typeof(MinimapBehaviour).GetField("moreEventsBridge", flags)!.SetValue(Behaviour, new MoreEventsBridge());
        typeof(MinimapBehaviour).GetField("trinketsBridge", flags)!.SetValue(Behaviour, new TrinketsBridge());
        Level.GiveMods();
        restore.Add(() =>
        {
            MoreEvents.Net.Current = null;
            SpellBrigadeTrinkets.TrinketsApi.Lying = new();
        });
    }

    internal static MinimapConfig Settings => Mod.Settings!;

    public static string Root => BepInEx.Paths.BepInExRootPath;

    public void Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        restore.Insert(0, () => entry.Value = old); // undone last first, so a setting set twice ends as it began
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

    public static bool MapShown => Host.MapGraphics().Count > 0;

    public void Dispose()
    {
        foreach (var undo in restore) undo();
        Level.Network.Shutdown();
        Level.Teammate.Shutdown();
        // What the plug-in adds under its own objects later (its map's icons) stays with them.
        foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => !kept.Contains(g.transform.root.gameObject)))
        {
            UnityEngine.Object.Destroy(go);
        }
        Enemy.AllEnemies = new();
        Console.SetOut(console);
    }
}
