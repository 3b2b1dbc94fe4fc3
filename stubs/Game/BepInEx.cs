/*
 * Stand-in for the BepInEx 6 loader (IL2CPP flavour): the plug-in attributes, the paths, the log
 * source (written to the console), the config file (read from and written to BepInEx's .cfg format
 * under Paths.ConfigPath, named after the plug-in's GUID), BasePlugin and the chainloader's plug-in
 * list. A host sets Paths.BepInExRootPath, constructs a plug-in (which makes its Log and Config and
 * lists it in IL2CPPChainloader.Instance.Plugins) and calls Load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        /// <summary>Set by the host; the loader's folder, holding config/.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public class PluginInfo
    {
        public object? Instance { get; internal set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>BepInEx's console line: the level padded to 7, then the source.</summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Text(MinValue)} to {ConfigFile.Text(MaxValue)}";
    }

    /// <summary>One setting of a ConfigFile, untyped, as the file reads and writes it.</summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract string Serialized { get; set; }
        internal abstract string DefaultText { get; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        private T current;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            this.file = file;
            this.defaultValue = defaultValue;
            current = Clamped(defaultValue);
        }

        /// <summary>Kept inside the description's acceptable values; a change saves the file.</summary>
        public T Value
        {
            get => current;
            set
            {
                var v = Clamped(value);
                if (EqualityComparer<T>.Default.Equals(v, current)) return;
                current = v;
                file.Save();
            }
        }

        private T Clamped(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v!);

        internal override string Serialized
        {
            get => ConfigFile.Text(current);
            set => current = Clamped((T)ConfigFile.Parse(value, typeof(T)));
        }

        internal override string DefaultText => ConfigFile.Text(defaultValue);
        internal override Type SettingType => typeof(T);
    }

    /// <summary>
    /// A .cfg file: [Section] headers, "## description" and "# ..." comment lines, and "Key = value"
    /// lines. Values already in the file win over the defaults given to Bind; keys the file holds
    /// that nothing binds are kept and written back.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        private readonly Dictionary<(string Section, string Key), string> orphans = new();
        private readonly BepInPlugin owner;
        private readonly string path;

        internal ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            path = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (orphans.Remove((section, key), out var text))
            {
                // A value that doesn't read as T leaves the default, as BepInEx does.
                try { entry.Serialized = text; }
                catch (Exception) { Console.WriteLine($"[Warning:    Config] {key} = {text} is not a {typeof(T).Name}; using the default."); }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Reload()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq > 0) orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>BepInEx saves on every bind and every change of a value (SaveOnConfigSet).</summary>
        internal void Save()
        {
            var sb = new StringBuilder();
            sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            var sections = entries.Select(e => e.Section).Concat(orphans.Keys.Select(k => k.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.Append($"[{section}]\n");
                foreach (var e in entries.Where(e => e.Section == section))
                {
                    sb.Append('\n');
                    if (!string.IsNullOrEmpty(e.Description.Description)) sb.Append($"## {e.Description.Description.Replace("\n", "\n## ")}\n");
                    sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {e.DefaultText}\n");
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    else if (e.SettingType.IsEnum) sb.Append($"# Acceptable values: {string.Join(", ", Enum.GetNames(e.SettingType))}\n");
                    sb.Append($"{e.Key} = {e.Serialized}\n");
                }
                foreach (var o in orphans.Where(o => o.Key.Section == section))
                    sb.Append($"\n{o.Key.Key} = {o.Value}\n");
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, sb.ToString());
        }

        /// <summary>BepInEx's text for a value: lower-case booleans, invariant numbers, enums by name.</summary>
        internal static string Text(object? value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f and not Enum => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal static object Parse(string text, Type type) =>
            type == typeof(string) ? text
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private static GameObject? manager;

        /// <summary>Reads the plug-in's [BepInPlugin], makes its log and config, and lists it with the chainloader.</summary>
        protected BasePlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))!;
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
            IL2CPPChainloader.Instance.Plugins[meta.GUID] = new PluginInfo { Instance = this };
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Adds the component to the loader's own object, which survives scene loads.</summary>
        public T AddComponent<T>() where T : Component
        {
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            return manager.AddComponent<T>();
        }
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        /// <summary>Loaded plug-ins by GUID.</summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>Holds the loader's MonoBehaviour helpers; the plug-in imports the namespace but calls none.</summary>
    public static class MonoBehaviourExtensions { }
}
