/*
 * The plug-in's log and settings, set first thing in Plugin.Load and read from everywhere else.
 */
using BepInEx.Logging;

namespace SpellBrigadeMinimap;

/// <summary>
/// Null until Plugin.Load runs; LogOnce checks the log for that, so nothing logs before then.
/// </summary>
internal static class Mod
{
    public static ManualLogSource? Log;
    public static MinimapConfig? Settings;
}
