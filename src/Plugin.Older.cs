/*
 * Registers the minimap as a BepInEx IL2CPP plugin; on load it hands the plugin's log and config
 * to the shared Mod holder, then adds the MinimapBehaviour component.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SpellBrigadeMinimap;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "SpellBrigadeMinimap";
    public const string Name = "Minimap";
    public const string Version = "1.2.3";

    public override void Load()
    {
        Mod.Log = Log;
        Mod.Settings = new MinimapConfig(Config);
        AddComponent<MinimapBehaviour>();
        Log.LogInfo($"{Name} {Version} loaded");
    }
}
