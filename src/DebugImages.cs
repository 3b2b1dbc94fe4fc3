/*
 * Writes debug PNG pictures and text notes into a minimap-debug folder under BepInEx's root, and
 * only while the SaveDebugImages setting is on. Save and SaveText build a stamped file name, then
 * hand Write a delegate that does the actual writing.
 */
using SpellBrigadeMinimap.Core;
using BepInEx;
using System.IO;

namespace SpellBrigadeMinimap;

// Debug images and notes, written to minimap-debug under BepInEx's root while the setting asks for
// them. Each file carries the run's stamp, so a later run does not overwrite an earlier one.
static class DebugImages
{
    /// <summary>
    /// Stays "run" until BeginRun is called, so files saved before then all share that prefix.
    /// </summary>
    static string runStamp = "run";

    // Once per run of the game, so files of a later run do not overwrite those of an earlier one.
    public static void BeginRun() => runStamp = System.DateTime.Now.ToString("yyyyMMdd-HHmmss");

    public static void Save(string name, PixelBuffer img)
    {
        if (img is null || !Mod.Settings.SaveDebugImages.Value) return;
        Write(runStamp + "-" + name + ".png",
            path => File.WriteAllBytes(path, PngWriter.Encode(img)));
    }

    public static void SaveText(string name, string text)
    {
        if (text is null || !Mod.Settings.SaveDebugImages.Value) return;
        Write(runStamp + "-" + name + ".txt", path => File.WriteAllText(path, text));
    }

    /// <summary>
    /// Any failure, from creating the folder to writing the file, is caught and reported through
    /// LogOnce rather than thrown to the caller.
    /// </summary>
    static void Write(string fileName, System.Action<string> write)
    {
        try
        {
            var dir = Path.Combine(Paths.BepInExRootPath, "minimap-debug");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, fileName);
            write(path);
            Mod.Log.LogInfo($"Saved {path}");
        }
        catch (System.Exception ex) { LogOnce.Error("saving a debug file", ex); }
    }
}
