// Stand-in for BepInEx's configuration: a real cfg file of sections and "Key = value" lines with
// each setting's description, type, default and range, bound entries that clamp to their range
// and raise SettingChanged, Save and Reload, and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        // Values read from the file for keys nothing has bound yet.
        private readonly Dictionary<(string, string), string> m_orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding a section and key that is already bound adds a second entry here. BepInEx
            // instead returns the entry already bound for that key. BepInEx also throws an
            // ArgumentException for a type its converter cannot handle, which this stub never
            // checks.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            m_entries.Add(entry);
            if (m_orphans.Remove((section, key), out string text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                string key = line.Substring(0, split).Trim(), value = line.Substring(split + 1).Trim();
                ConfigEntryBase entry = m_entries.Find(e => e.Section == section && e.Key == key);
                if (entry != null) entry.SetSerializedValue(value);
                else m_orphans[(section, key)] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (m_owner != null) text.AppendLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version).AppendLine("## Plugin GUID: " + m_owner.GUID);
            var lines = m_entries.Select(e => (e.Section, e.Key, Text: e.Describe() + e.Key + " = " + e.GetSerializedValue()))
                .Concat(m_orphans.Select(o => (Section: o.Key.Item1, Key: o.Key.Item2, Text: o.Key.Item2 + " = " + o.Value)));
            foreach (var section in lines.GroupBy(l => l.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine().AppendLine("[" + section.Key + "]");
                foreach (var line in section.OrderBy(l => l.Key, StringComparer.Ordinal)) text.AppendLine().AppendLine(line.Text);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The bounds are not checked here. BepInEx throws an ArgumentException when the minimum is
        /// not lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TypeConverter.ToText(BoxedValue);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TypeConverter.FromText(value, SettingType); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                Console.WriteLine("[Warning:BepInEx] Config value of setting \"" + Section + "." + Key + "\" could not be parsed and will be ignored: " + value);
            }
        }

        internal string Describe()
        {
            string range = Description.AcceptableValues == null ? "" : Description.AcceptableValues.ToDescriptionString() + "\n";
            return "## " + Description.Description + "\n# Setting type: " + SettingType.Name + "\n# Default value: " + TypeConverter.ToText(DefaultValue) + "\n" + range;
        }

        protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;

        protected void OnSettingChanged()
        {
            if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            m_value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    internal static class TypeConverter
    {
        public static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f when value is not Enum => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        public static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] m_keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            m_keys = new[] { mainKey }.Concat(modifiers).ToArray();
        }

        public KeyCode MainKey => m_keys == null || m_keys.Length == 0 ? KeyCode.None : m_keys[0];
        public IEnumerable<KeyCode> Modifiers => m_keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => string.Join(" + ", m_keys ?? new[] { KeyCode.None });

        public bool Equals(KeyboardShortcut other) => (m_keys ?? Array.Empty<KeyCode>()).SequenceEqual(other.m_keys ?? Array.Empty<KeyCode>());
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => (int)MainKey;
    }
}
