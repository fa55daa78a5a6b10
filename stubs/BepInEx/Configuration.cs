// Stand-in for the BepInEx mod loader's configuration: settings bound from and saved to a plug-in's .cfg file.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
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
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }

        internal static string Serialize(object value) => value is bool flag ? (flag ? "true" : "false")
            : value is Color color ? string.Concat(new[] { color.r, color.g, color.b, color.a }.Select(c => Mathf.RoundToInt(Mathf.Clamp01(c) * 255f).ToString("X2")))
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void Parse(string text)
        {
            // A value that fails to parse is dropped with no message, and the entry keeps its
            // clamped default. BepInEx also ignores such a value but logs a warning giving the
            // reason.
            try { BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text, true) : SettingType == typeof(Color) ? ParseColor(text) : TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(text); }
            catch (Exception) { }
        }

        /// <summary>A colour as BepInEx writes it, hex RRGGBBAA.</summary>
        private static Color ParseColor(string text)
        {
            uint rgba = uint.Parse(text.Trim('#'), NumberStyles.HexNumber);
            return new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description) => _value = Clamp(defaultValue);

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            ConfigFilePath = configPath;
            _owner = owner;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    _stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Only an entry of the same type matches here. Binding a section and key again with
            // another type therefore makes a second entry, where BepInEx throws.
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_stored.TryGetValue((section, key), out string text)) entry.Parse(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
            text.AppendLine("## Plugin GUID: " + _owner.GUID);
            // Only bound entries are written. A value in the file whose key is not bound yet
            // leaves the file at the first save, though it stays in _stored for a later Bind.
            // BepInEx writes such unbound values back.
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine().AppendLine("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine();
                    text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                    // Unlike BepInEx, no line naming the acceptable values or range is written.
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                    text.AppendLine(entry.Key + " = " + ConfigEntryBase.Serialize(entry.BoxedValue));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
