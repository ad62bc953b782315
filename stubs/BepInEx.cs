// Stand-in for BepInEx 6 (IL2CPP): the plug-in attributes, the config file with its entries, the
// log source and BasePlugin. Plain working things: a bound setting is written to its .cfg file and
// read back from it, a changed value raises SettingChanged, and the log source hands each line on.
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;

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
    public sealed class BepInDependency(string guid, string version) : Attribute
    {
        public string DependencyGUID { get; } = guid;
        public string VersionRange { get; } = version;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        /// <summary>Every line logged, for the loader's console.</summary>
        public event Action<string>? LogEvent;

        public void LogInfo(object data) => LogEvent?.Invoke(data?.ToString() ?? "");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// There is no check that the minimum is below the maximum, unlike BepInEx, which throws.
    /// </summary>
    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;

        public override object Clamp(object value)
        {
            var typed = (T)value;
            return typed.CompareTo(MinValue) < 0 ? MinValue : typed.CompareTo(MaxValue) > 0 ? MaxValue : typed;
        }
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags;
    }

    public abstract class ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public string Section { get; } = section;
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;

        public event EventHandler? SettingChanged;

        public abstract object BoxedValue { get; set; }

        /// <summary>Sets the value from its text in the file, as the mod manager's screen does.</summary>
        public void SetSerializedValue(string text) =>
            BoxedValue = Convert.ChangeType(text, BoxedValue.GetType(), CultureInfo.InvariantCulture);

        /// <summary>
        /// Every value is lowercased, strings included; BepInEx lowercases booleans but writes
        /// string settings as they are.
        /// </summary>
        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture)!.ToLowerInvariant();

        protected void OnChanged()
        {
            ConfigFile.Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class ConfigEntry<T>(ConfigFile file, string section, string key, T value, ConfigDescription description)
        : ConfigEntryBase(file, section, key, description) where T : notnull
    {
        private T _value = value;

        public T Value
        {
            get => _value;
            set
            {
                var clamped = Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                OnChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A .cfg file: [Section] headers, a comment per setting, and key = value lines.</summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = [];
        private readonly Dictionary<(string, string), string> _saved = [];

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path))
            {
                var text = line.Trim();
                if (text.StartsWith('[') && text.EndsWith(']')) section = text[1..^1];
                else if (!text.StartsWith('#') && text.IndexOf('=') is > 0 and var at)
                    _saved[(section, text[..at].Trim())] = text[(at + 1)..].Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntryBase? this[string section, string key] =>
            _entries.FirstOrDefault(entry => entry.Section == section && entry.Key == key);

        /// <summary>
        /// Binding the same section and key again adds a second entry, unlike BepInEx, which hands
        /// back the entry already bound; the indexer finds only the first.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
            where T : notnull
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_saved.TryGetValue((section, key), out var text))
            {
                // SetSerializedValue throws here on text it cannot convert, unlike BepInEx, which
                // logs a warning and keeps the value; this catch takes only FormatException.
                try { entry.SetSerializedValue(text); }
                catch (FormatException) { }
            }
            Save();
            return entry;
        }

        /// <summary>
        /// Only description and key = value lines are written, without BepInEx's setting type,
        /// default value and range lines, and values read from the file that no Bind claimed are
        /// dropped, which BepInEx keeps.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(entry => entry.Section))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var entry in group)
                {
                    foreach (var line in entry.Description.Description.Split('\n')) text.Append("## ").Append(line).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>Every component the plug-ins added; the loader calls their Update each frame.</summary>
        public static readonly List<Il2CppObjectBase> Components = [];

        public ConfigFile Config { get; set; } = null!;
        public ManualLogSource Log { get; set; } = null!;

        public abstract void Load();

        /// <summary>
        /// The object is built on a zero pointer and only listed for the frame loop, unlike
        /// BepInEx, which registers the type with IL2CPP and adds it to a Unity GameObject.
        /// </summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            var component = (T)Activator.CreateInstance(typeof(T), (nint)0)!;
            Components.Add(component);
            return component;
        }
    }
}
