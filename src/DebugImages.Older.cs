using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using SpellBrigadeMinimap.Core;

namespace SpellBrigadeMinimap;

/// <summary>
/// Debugging only - switched on with the mod's <see cref="ModSettings.SaveDebugImages"/>
/// setting. Nothing here is needed to read the map. Each image is written as a PNG, and
/// each text as a .txt file, under <c>BepInEx/minimap-debug/</c>.
/// </summary>
internal static class DebugImages
{
    /// <summary>
    /// Stays "run" until BeginRun is called, so files saved before then share this prefix and a
    /// later run can overwrite them.
    /// </summary>
    private static string runStamp = "run";

    /// <summary>Starts a new set of files, so the runs are easy to keep apart.</summary>
    public static void BeginRun() => runStamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

    public static void Save(string name, PixelBuffer? img)
    {
        // The setting is read on every call, so turning it on or off takes effect at once. A null
        // image writes nothing.
        if (img is null || !Mod.Settings.SaveDebugImages.Value) { return; }

        Write(runStamp + "-" + name + ".png", path => File.WriteAllBytes(path, PngWriter.Encode(img)));
    }

    /// <summary>Writes the given text to a debug file.</summary>
    public static void SaveText(string name, string? text)
    {
        if (text is null || !Mod.Settings.SaveDebugImages.Value) { return; }

        Write(runStamp + "-" + name + ".txt", path => File.WriteAllText(path, text));
    }

    /// <summary>
    /// Any failure here, whether creating the folder, encoding or writing, goes to LogOnce and is
    /// swallowed, so debug output never stops the caller.
    /// </summary>
    private static void Write(string fileName, Action<string> write)
    {
        try
        {
            var dir = Path.Combine(Paths.BepInExRootPath, "minimap-debug");
            // Does nothing when the folder already exists, so calling it for every file is
            // harmless.
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, fileName);
            write(path);

            Mod.Log.LogInfo($"Saved {path}");
        }
        catch (Exception e) { LogOnce.Error("saving a debug file", e); }
    }
}
