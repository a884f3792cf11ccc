/*
 * Stand-in for BepInEx, the plug-in loader, which is not served here. Only what the plug-in uses:
 * the plug-in base class with its logger and config file, the attributes, and config entries that
 * load from and save to a plain "[Section] / Key = Value" text file and keep values in range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>
    /// ConfigPath here is a public field rooted in the working directory; in BepInEx it is
    /// read-only and the loader sets it to the config folder under BepInEx's root.
    /// </summary>
    public static class Paths
    {
        /// <summary>Where config files go; the host may point it elsewhere.</summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        public DependencyFlags Flags;
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // A plug-in type without the BepInPlugin attribute falls back to its type name here,
            // unlike BepInEx, whose BaseUnityPlugin constructor throws when the attribute is
            // missing.
            string guid = meta != null ? meta.GUID : GetType().Name;
            Logger = new ManualLogSource(meta != null ? meta.Name : guid);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
        }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;
        /// <summary>Every line logged, for the host to read back.</summary>
        public static readonly List<string> Lines = new List<string>();
        public ManualLogSource(string name) { SourceName = name; }
        void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Lines.Add(line);
            Console.Error.WriteLine(line);
        }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value)
        {
            T v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] values) { AcceptableValues = values; }
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags;
        }
    }

    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are taken unchecked here, unlike BepInEx, which throws ArgumentException
        /// when either holds characters its config format cannot store.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; set; }
        public object DefaultValue { get; protected set; }
        public Type SettingType { get; protected set; }

        public string GetSerializedValue()
        {
            object v = BoxedValue;
            if (v is bool b) return b ? "true" : "false";
            return v is float f ? f.ToString(System.Globalization.CultureInfo.InvariantCulture) : v.ToString();
        }

        /// <summary>
        /// Text that cannot be parsed is dropped silently here, unlike BepInEx, which logs a
        /// warning naming the setting and the rejected value.
        /// </summary>
        public void SetSerializedValue(string text)
        {
            try
            {
                text = text.Trim();
                object v = SettingType.IsEnum ? Enum.Parse(SettingType, text, true)
                    : Convert.ChangeType(text, SettingType, System.Globalization.CultureInfo.InvariantCulture);
                BoxedValue = v;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
        {
            _file = file; Definition = def; Description = desc ?? new ConfigDescription("");
            DefaultValue = defaultValue; SettingType = typeof(T);
            _value = Fit(defaultValue);
        }
        T Fit(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        public T Value
        {
            get => _value;
            set
            {
                T v = Fit(value);
                if (Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (_file.SaveOnConfigSet) _file.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Values read from the file that no entry has bound yet.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            Reload();
            if (saveOnInit) Save();
        }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                ConfigDefinition d = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string val = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(d, out ConfigEntryBase e)) e.SetSerializedValue(val);
                else OrphanedEntries[d] = val;
            }
        }

        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigDefinition d = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(d, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            ConfigEntry<T> e = new ConfigEntry<T>(this, d, defaultValue, description);
            if (OrphanedEntries.TryGetValue(d, out string text)) { e.SetSerializedValue(text); OrphanedEntries.Remove(d); }
            SaveOnConfigSet = save;
            _entries[d] = e;
            if (save) Save();
            return e;
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            StringBuilder sb = new StringBuilder();
            foreach (var sec in _entries.Values.Select(e => e.Definition.Section)
                         .Concat(OrphanedEntries.Keys.Select(k => k.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.Append('[').Append(sec).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in _entries.Values.Where(e => e.Definition.Section == sec))
                {
                    // Only the description is written above each setting here, unlike BepInEx,
                    // which also writes the setting's type, its default value and its acceptable
                    // values as comment lines.
                    sb.Append("## ").AppendLine(e.Description.Description);
                    sb.Append(e.Definition.Key).Append(" = ").AppendLine(e.GetSerializedValue()).AppendLine();
                }
                foreach (var o in OrphanedEntries.Where(o => o.Key.Section == sec))
                    sb.Append(o.Key.Key).Append(" = ").AppendLine(o.Value).AppendLine();
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
