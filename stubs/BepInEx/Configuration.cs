// Stand-in for BepInEx 5 (BepInEx.Configuration): the plugin's config file, its entries, their
// descriptions and value ranges, saved in BepInEx's text form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A config file of one plugin: values are read once when it is made, and the file is written
    /// after a new key is bound and after every change.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values in the file for keys not bound yet; written back on every save.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            // Here saveOnInit writes the file even when it already existed and was just read.
            // BepInEx writes it on init only when there was no file to read.
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public int Count { get { return _entries.Count; } }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { return Find(key) ?? throw new KeyNotFoundException(); }
        }

        public bool ContainsKey(ConfigDefinition key) { return Find(key) != null; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
            ConfigDescription configDescription = null)
        {
            // This stub binds any T. BepInEx throws ArgumentException when its TomlTypeConverter
            // cannot convert the type.
            var definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing = Find(definition);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries.Add(entry);
            string saved;
            if (_orphans.TryGetValue(definition, out saved))
            {
                _orphans.Remove(definition);
                entry.SetSerializedValue(saved);
            }
            // Bind saves here even when SaveOnConfigSet is false. In BepInEx, Bind saves the file
            // only when SaveOnConfigSet is true.
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            IEnumerable<string> sections = _entries.Select(e => e.Definition.Section)
                .Concat(_orphans.Keys.Select(d => d.Section))
                .Distinct()
                .OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                {
                    string description = entry.Description.Description;
                    if (!string.IsNullOrEmpty(description))
                    {
                        foreach (string line in description.Replace("\r", "").Split('\n'))
                            sb.AppendLine("## " + line);
                    }
                    sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                    sb.AppendLine("# Default value: " + ToText(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                        sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    else if (entry.SettingType.IsEnum)
                        sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    sb.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    sb.AppendLine();
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans.Where(o => o.Key.Section == section))
                {
                    sb.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return _entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e))
                .ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        private ConfigEntryBase Find(ConfigDefinition definition)
        {
            return _entries.FirstOrDefault(e => e.Definition.Equals(definition));
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        // Text of a value: bool in lower case, numbers in the invariant culture, enums by name.
        internal static string ToText(object value)
        {
            if (value is bool) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Section and key of one setting.
    /// </summary>
    public class ConfigDefinition
    {
        /// <summary>
        /// Section and key are taken as given here. BepInEx throws ArgumentException when either
        /// one holds a character its file format reserves, such as '=', a bracket, a quote, a tab
        /// or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public override bool Equals(object obj)
        {
            var other = obj as ConfigDefinition;
            return other != null && other.Section == Section && other.Key == Key;
        }

        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
    }

    /// <summary>
    /// Text, allowed values and free tags (read by the settings window) of one setting.
    /// </summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null,
            params object[] tags)
        {
            // A null description is stored as null here, and Save then writes no text lines for
            // it. BepInEx's ConfigDescription throws ArgumentNullException for a null description.
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        /// <summary>
        /// The comment line written above the value in the config file.
        /// </summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any pair of bounds is accepted here, including min above max. BepInEx throws
        /// ArgumentException unless minValue is lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) { return Equals(Clamp(value), value); }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " +
                   ConfigFile.ToText(MaxValue);
        }
    }

    /// <summary>
    /// One bound setting, without its value type.
    /// </summary>
    public abstract class ConfigEntryBase
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        /// <summary>
        /// Setting it goes through the typed Value (clamp, save, SettingChanged).
        /// </summary>
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return ConfigFile.ToText(BoxedValue); }

        /// <summary>
        /// Text that does not parse leaves the value as it is (the default, when read from the file),
        /// with a warning.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                parsed = ConfigFile.FromText(value, SettingType);
            }
            catch (Exception e)
            {
                Log.LogWarning($"Setting \"{Definition.Key}\" keeps its value: \"{value}\" does not parse ({e.Message})");
                return;
            }
            BoxedValue = parsed;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>
        /// Raised after the value changed and the file was saved.
        /// </summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        private T Clamp(T value)
        {
            AcceptableValueBase range = Description.AcceptableValues;
            return range == null ? value : (T)range.Clamp(value);
        }
    }
}
