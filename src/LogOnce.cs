using System.Collections.Generic;

namespace SpellBrigadeMinimap;

/// <summary>Warns about a degraded-but-running state once per mod load.</summary>
internal static class LogOnce
{
    private static readonly HashSet<string> seen = new();

    public static void Warn(string key, string message)
    {
        // With no log yet, Add is skipped and the key isn't consumed, so the warning can still
        // appear later.
        if (Mod.Log == null || !seen.Add(key)) return;
        Mod.Log.LogWarning(message);
    }

    /// <summary>One logged line per exception type per call site.</summary>
    public static void Error(string where, System.Exception e)
    {
        // The message is part of the key, so differing messages of one exception type each log
        // once.
        string key = where + ":" + e.GetType().FullName + ":" + e.Message;
        if (Mod.Log == null || !seen.Add(key)) return;
        Mod.Log.LogError($"{where}: {e}");
    }
}
