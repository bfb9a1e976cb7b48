// Stand-in for BepInEx: the plugin attributes, BaseUnityPlugin (Config, Logger, Info), a
// ConfigFile that really reads and writes its .cfg file, ManualLogSource writing
// "[Level: Source] message" lines to standard output, Chainloader.PluginInfos, Paths, and
// KeyboardShortcut answering the Input stand-in.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class BepInIncompatibility(string IncompatibilityGUID) : Attribute { public string IncompatibilityGUID { get; } = IncompatibilityGUID; }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public string MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) => MinimumVersion = MinimumDependencyVersion;
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public object Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static partial class Paths
    {
        /// <summary>
        /// The root is worked out from the process's current directory each time it is read,
        /// whereas BepInEx sets its paths once from the game's executable location.
        /// </summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Bootstrap.Chainloader.PluginInfos[meta.GUID] = Info;
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        /// <summary>The plugins the host loaded, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public partial class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public static event Action<LogLevel, string, string> Logged;
        /// <summary>
        /// Each call prints straight to the console and raises the static Logged event; BepInEx
        /// instead raises the per-source LogEvent and leaves output to the listeners registered
        /// with it.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
            Logged?.Invoke(level, SourceName, data?.ToString());
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static partial class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new(name);
    }
}

namespace BepInEx.Configuration
{
    public sealed partial class ConfigDefinition(string section, string key)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract partial class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed partial class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed partial class AcceptableValueList<T>(params T[] acceptableValues) : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; } = acceptableValues;
        /// <summary>
        /// An empty list is accepted in this stub, so Clamp then fails with an index error; BepInEx
        /// rejects an empty list in the constructor.
        /// </summary>
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public sealed partial class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags;
    }

    public abstract partial class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ToText(BoxedValue, SettingType);
        /// <summary>
        /// Only FormatException is swallowed here, so a bad enum name, bad key name or out-of-range
        /// number escapes to Reload or Bind; BepInEx catches any parse failure, logs a warning and
        /// keeps the old value.
        /// </summary>
        public void SetSerializedValue(string text) { try { BoxedValue = TomlTypeConverter.FromText(text, SettingType); } catch (FormatException) { } }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => value = defaultValue;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                var v = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(v, this.value)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A .cfg file: [Section] headers and "Key = value" lines, with "#" comments.</summary>
    public partial class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        readonly Dictionary<ConfigDefinition, string> orphaned = new();
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public int Count => entries.Count;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null) => Bind(new ConfigDefinition(section, key), defaultValue, description);
        /// <summary>
        /// No check is made that T has a TOML converter, unlike BepInEx, which throws for such
        /// types, so unsupported types bind here and fall back to Convert.ChangeType when read.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description = null)
        {
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            entries[definition] = entry;
            if (orphaned.Remove(definition, out var text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Orphaned values from earlier reads are kept rather than cleared first, and no reload
        /// event is raised, where BepInEx does both.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line[..eq].Trim());
                var text = line[(eq + 1)..].Trim();
                if (entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(text);
                else orphaned[def] = text;
            }
        }

        /// <summary>
        /// The file gets no header naming the plugin, and acceptable-value descriptions are never
        /// written, while BepInEx writes both.
        /// </summary>
        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using var w = new StreamWriter(ConfigFilePath);
            var all = entries.Select(e => (e.Key, Text: e.Value.GetSerializedValue(), Entry: e.Value))
                .Concat(orphaned.Select(o => (o.Key, Text: o.Value, Entry: (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.WriteLine($"[{group.Key}]");
                w.WriteLine();
                foreach (var (def, text, entry) in group)
                {
                    if (entry?.Description?.Description is string d && d.Length > 0) foreach (var l in d.Split('\n')) w.WriteLine("## " + l);
                    if (entry != null) { w.WriteLine("# Setting type: " + entry.SettingType.Name); w.WriteLine("# Default value: " + TomlTypeConverter.ToText(entry.DefaultValue, entry.SettingType)); }
                    w.WriteLine($"{def.Key} = {text}");
                    w.WriteLine();
                }
            }
        }
    }

    static class TomlTypeConverter
    {
        /// <summary>
        /// String values pass through unchanged in both directions, where BepInEx escapes and
        /// unescapes them, so a newline or backslash in a string is not protected in the file.
        /// </summary>
        internal static string ToText(object value, Type type) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public partial struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new();
        readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => keys = new[] { mainKey }.Concat(modifiers).ToArray();
        public KeyCode MainKey => keys is { Length: > 0 } ? keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
        bool ModifiersHeld() => Modifiers.All(Input.GetKey);
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey);
        public override string ToString() => keys == null ? "None" : string.Join(" + ", keys);
        /// <summary>
        /// An unknown key name throws ArgumentException from Enum.Parse, which SetSerializedValue
        /// does not catch; BepInEx's Deserialize logs the error and returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var parts = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(p => Enum.Parse<KeyCode>(p, true)).ToArray();
            return parts.Length == 0 || parts[0] == KeyCode.None ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
        }
    }
}

namespace HarmonyLib
{
    /// <summary>The member that only BepInEx's Harmony fork has.</summary>
    public static partial class HarmonyForkExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
        /// <summary>The fork's Patch with an IL manipulator as sixth argument; none is passed here.</summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
            => ilmanipulator == null ? harmony.Patch(original, prefix, postfix, transpiler, finalizer) : throw new NotSupportedException("IL manipulators");
    }
}
