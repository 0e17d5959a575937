/*
 * Stand-in for the parts of the BepInEx loader the plugin uses: the plugin attribute, the plugin
 * base class with its config file, and config entries bound from and written to that .cfg file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    /// <summary>
    /// ConfigPath starts as the relative folder "config" and can be reassigned by anyone, unlike
    /// BepInEx, where it is a property with an internal setter pointing at the config folder under
    /// the loader's own directory.
    /// </summary>
    public static class Paths
    {
        /// <summary>Folder of the plugins' .cfg files; the loader sets it before creating a plugin.</summary>
        public static string ConfigPath = "config";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// Any pair of bounds is accepted here, unlike BepInEx, whose constructor throws an
        /// ArgumentException when minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Serialize(MinValue)} to {ConfigFile.Serialize(MaxValue)}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public abstract Type SettingType { get; }
        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);
        public void SetSerializedValue(string value) => BoxedValue = ConfigFile.Deserialize(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description)
        {
            m_file = file;
            m_value = Clamp(defaultValue);
        }

        public override Type SettingType => typeof(T);

        public T Value
        {
            get => m_value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(clamped, m_value)) return;
                m_value = clamped;
                m_file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => m_value;
            set => Value = (T)value;
        }

        internal void Load(T value) => m_value = Clamp(value);

        private T Clamp(T value) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    /// <summary>
    /// One .cfg file: "[Section]" lines, "## description" comments and "Key = value" lines. Values
    /// found in the file when an entry is bound are taken over; the file is written again with
    /// every entry after each bind and each change.
    /// </summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            m_path = configPath;
            if (File.Exists(m_path)) Read();
            else if (saveOnInit) Save();
        }

        public IEnumerable<ConfigEntryBase> Entries => m_entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Section and key are used as given, unlike BepInEx, which throws an ArgumentException
        /// when either contains characters the .cfg format reserves, such as '=', '[' or a line
        /// break.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = (ConfigEntry<T>)m_entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null) return entry;
            entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (m_fileValues.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Load((T)Deserialize(text, typeof(T)));
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is NotSupportedException)
                {
                    UnityEngine.Debug.LogWarning($"[Config] {section}.{key}: '{text}' is not a {typeof(T).Name}, the default is kept");
                }
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(m_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) m_fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Each entry is written without the "# Setting type:" comment line, unlike BepInEx, which
        /// writes that line between the description and the default value.
        /// </summary>
        public void Save()
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(m_path));
            Directory.CreateDirectory(dir);
            foreach (ConfigEntryBase e in m_entries) m_fileValues[(e.Section, e.Key)] = e.GetSerializedValue();
            var sb = new StringBuilder();
            foreach (string section in m_fileValues.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var pair in m_fileValues.Where(p => p.Key.Item1 == section))
                {
                    ConfigEntryBase e = m_entries.FirstOrDefault(x => x.Section == section && x.Key == pair.Key.Item2);
                    if (e != null)
                    {
                        sb.Append("## ").Append(e.Description?.Description).Append('\n');
                        sb.Append("# Default value: ").Append(Serialize(e.DefaultValue)).Append('\n');
                        if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    sb.Append(pair.Key.Item2).Append(" = ").Append(pair.Value).Append("\n\n");
                }
            }
            File.WriteAllText(m_path, sb.ToString());
        }

        internal static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f when !(value is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal static object Deserialize(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, text);
        }
    }
}
