/*
 * The start: `dotnet run --project example -- <folder> <frames> [Key@frame ...] [--client]`.
 * Loads the plug-in and the other mods' stand-ins with <folder> as BepInEx's root, builds the
 * level, runs the frames (pressing each named key, or '+'-joined chord, at its frame; the teammate
 * sends its find at TeammateFrame) and prints the minimap's overlay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SpellBrigadeMinimap.Example;

public static class Program
{
    public const int TeammateFrame = 30;

    public static int Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[1], out int frames))
        {
            Console.Error.WriteLine("usage: <folder> <frames> [Key@frame ...] [--client]");
            return 2;
        }
        var presses = new Dictionary<int, List<string>>();
        foreach (string arg in args.Skip(2).Where(a => a.Contains('@')))
        {
            string[] parts = arg.Split('@');
            if (!presses.TryGetValue(int.Parse(parts[1]), out var keys)) presses[int.Parse(parts[1])] = keys = new();
            keys.Add(parts[0]);
        }

        var host = new Host(args[0]);
        foreach (string plugin in new[] { "SpellBrigadeMinimap.dll", "MoreEvents.dll", "SpellBrigadeTrinkets.dll" })
            host.Load(Path.Combine(AppContext.BaseDirectory, plugin));
        var level = Level.Build(args.Contains("--client"));
        level.GiveMods();
        for (int f = 1; f <= frames; f++)
        {
            if (f == TeammateFrame) level.TeammateSends(Level.TeammateFind);
            host.Frame(presses.TryGetValue(f, out var keys) ? keys.ToArray() : Array.Empty<string>());
        }
        Console.Write(Host.Overlay());
        return 0;
    }
}
