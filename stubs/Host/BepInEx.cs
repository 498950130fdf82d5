/*
 * Stand-in for BepInEx 6's IL2CPP loader, which can't be had here: the plug-in attributes, the
 * paths, a console log source, a config file backed by a real .cfg file, and a chainloader that
 * loads a plug-in class the way BepInEx does. Only the members the plug-in calls, and what a host
 * needs to load it.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    /// <summary>The loader's folders, under a root the host picks.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Path.GetTempPath(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static void SetRoot(string gameRoot)
        {
            BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
            Directory.CreateDirectory(ConfigPath);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase(string section, string key, string description)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public string Description { get; } = description;
        public abstract string Text { get; }

        /// <summary>Raised when the value is set to a new one.</summary>
        public event EventHandler SettingChanged;

        protected void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class ConfigEntry<T>(ConfigFile file, string section, string key, T value, string description)
        : ConfigEntryBase(section, key, description)
    {
        private T _value = value;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                file.Save();
                OnSettingChanged();
            }
        }

        public override string Text => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    /// <summary>Settings kept in a .cfg file: "[Section]" headers and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _written = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is var at and > 0)
                    _written[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
            }
        }

        /// <summary>The setting's entry: the one already bound, else a new one with the file's value or the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.OfType<ConfigEntry<T>>().FirstOrDefault(entry => entry.Section == section && entry.Key == key) is { } bound)
                return bound;
            var value = _written.TryGetValue((section, key), out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            var entry = new ConfigEntry<T>(this, section, key, value, description);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(entry => entry.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var entry in group)
                    lines.AddRange(["", "## " + entry.Description, $"{entry.Key} = {entry.Text}"]);
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; }
        public ConfigFile Config { get; internal set; }

        public abstract void Load();

        /// <summary>Adds a component to the loader's own game object, which the frame loop drives.</summary>
        public T AddComponent<T>() where T : MonoBehaviour => GameLoop.Add<T>();
    }

    public sealed class PluginInfo(BasePlugin instance)
    {
        public BasePlugin Instance { get; } = instance;
    }

    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        /// <summary>The loaded plug-ins by guid.</summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        /// <summary>Creates the plug-in, gives it its log and config, lists it and calls Load.</summary>
        public BasePlugin Load(Type pluginType)
        {
            var metadata = pluginType.GetCustomAttributes(typeof(BepInPlugin), false).Cast<BepInPlugin>().Single();
            var plugin = (BasePlugin)Activator.CreateInstance(pluginType);
            plugin.Log = Logger.CreateLogSource(metadata.Name);
            plugin.Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Plugins[metadata.GUID] = new PluginInfo(plugin);
            plugin.Load();
            return plugin;
        }
    }
}
