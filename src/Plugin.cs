/*
 * BepInEx entry point. Load puts the logger and the settings built from the plugin config on Mod,
 * installs Spawned, then adds the minimap behaviour. The two dependencies are soft, so the plugin
 * loads without them.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace SpellBrigadeMinimap;

/// <summary>
/// A minimap in the corner of the screen.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("modder_one.MoreEvents", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(TrinketsBridge.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BasePlugin
{
    /// <summary>
    /// BepInEx names the plugin's config file after this identifier, so changing it loses existing
    /// settings.
    /// </summary>
    public const string Guid = "SpellBrigadeMinimap";
    public const string Name = "Minimap";
    public const string Version = "1.3.7";

    public override void Load()
    {
        Mod.Log = Log;
        Mod.Settings = new MinimapConfig(Config);
        Spawned.Install();
        AddComponent<MinimapBehaviour>();
        Log.LogInfo($"{Name} {Version} loaded");
    }
}
