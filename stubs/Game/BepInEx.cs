// Stand-in for the BepInEx loader: plug-in attributes, a loader that wakes plug-ins in dependency
// order on one manager object, a logger that writes to the console, and a config file kept on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version stays the string passed in, whereas BepInEx parses it into a version object.
        /// </summary>
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder; a test may point it elsewhere before loading.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public BepInPlugin Info { get; }
        public Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // A plug-in class without BepInPlugin gets a null Info, so the next line throws
            // NullReferenceException; BepInEx checks for the attribute and throws
            // InvalidOperationException.
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(Info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly Logging.ManualLogSource Log = new Logging.ManualLogSource("BepInEx");
        public static UnityEngine.GameObject ManagerObject { get; private set; }
        /// <summary>
        /// The values are the plug-in instances themselves, not the PluginInfo records BepInEx
        /// keeps under each GUID.
        /// </summary>
        public static readonly Dictionary<string, BaseUnityPlugin> PluginInfos = new Dictionary<string, BaseUnityPlugin>();

        /// <summary>
        /// Finds the plug-ins in the assemblies, wakes each after its dependencies (AddComponent runs
        /// Awake), skips one whose hard dependency is missing, then runs Start on each as the engine
        /// does before the first frame.
        /// </summary>
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            ManagerObject ??= new UnityEngine.GameObject("BepInEx_Manager");
            var pending = assemblies.SelectMany(assembly => assembly.GetTypes())
                .Where(type => !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            var loaded = new List<BaseUnityPlugin>();
            while (pending.Count > 0)
            {
                Type next = pending.FirstOrDefault(type => Dependencies(type).All(guid => PluginInfos.ContainsKey(guid) || !pending.Any(other => Guid(other) == guid)));
                if (next == null)
                    break;
                pending.Remove(next);
                string missing = Dependencies(next).FirstOrDefault(guid => !PluginInfos.ContainsKey(guid));
                if (missing != null)
                {
                    Log.LogError($"Could not load [{Guid(next)}] because it has a missing dependency: {missing}");
                    continue;
                }
                Log.LogInfo($"Loading [{next.GetCustomAttribute<BepInPlugin>().Name}]");
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(next);
                PluginInfos[Guid(next)] = plugin;
                loaded.Add(plugin);
            }
            foreach (BaseUnityPlugin plugin in loaded)
                plugin.Run("Start");
            Log.LogMessage("Chainloader startup complete");
        }

        private static string Guid(Type type) => type.GetCustomAttribute<BepInPlugin>().GUID;

        private static IEnumerable<string> Dependencies(Type type) => type.GetCustomAttributes<BepInDependency>()
            .Where(dependency => dependency.Flags == BepInDependency.DependencyFlags.HardDependency)
            .Select(dependency => dependency.DependencyGUID);
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public static class Logger
    {
        /// <summary>Every message of every source; the console listener prints them.</summary>
        public static event EventHandler<LogEventArgs> LogMessage = (sender, args) => Console.WriteLine(args);
        internal static void Write(LogEventArgs args) => LogMessage?.Invoke(args.Source, args);
    }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void Log(LogLevel level, object data) => Logger.Write(new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Keeps "[Section]" headers and "Key = Value" lines; values are read back when bound.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> _stored = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
                return;
            string section = string.Empty;
            foreach (string line in File.ReadAllLines(configPath).Select(line => line.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    _stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var entry = new ConfigEntry<T>(this, defaultValue, description);
            if (_stored.TryGetValue((section, key), out string text))
                entry.SetFromText(text);
            _entries[(section, key)] = entry;
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(entry => entry.Key.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var entry in group)
                {
                    lines.Add("# " + entry.Value.Description);
                    lines.Add(entry.Key.Key + " = " + entry.Value.ValueText);
                }
                lines.Add(string.Empty);
            }
            // Only bound entries are written, so a key read from the file but never bound is
            // dropped on the next save; BepInEx writes such unbound lines back.
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Description { get; protected set; }
        internal abstract string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        public T DefaultValue { get; }

        internal ConfigEntry(ConfigFile file, T defaultValue, string description)
        {
            _file = file;
            _value = DefaultValue = defaultValue;
            Description = description;
        }

        /// <summary>Setting a value writes the file, as the loader does.</summary>
        public T Value
        {
            get => _value;
            // Every set saves, even when the value is unchanged, and no SettingChanged event is
            // raised; BepInEx returns early on an equal value and raises the event before saving.
            set { _value = value; _file.Save(); }
        }

        internal override string ValueText => _value is bool flag ? (flag ? "true" : "false") : Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture);

        internal void SetFromText(string text)
        {
            // Only FormatException falls back to the default. Convert.ChangeType cannot turn a
            // string into an enum, so an enum entry throws InvalidCastException here; BepInEx
            // parses enums and logs a warning for any unreadable value.
            try { _value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { _value = DefaultValue; }
        }
    }
}
