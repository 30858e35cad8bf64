// Stand-in for the mod loader's configuration: settings bound from and saved to a .cfg file of
// "[Section]" headers, "## description" and "# ..." comments and "key = value" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of one setting.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Only null is checked here. BepInEx's ConfigDefinition also throws for section or key
        /// names with leading or trailing whitespace, or with characters such as '=', '[', ']' or
        /// line breaks, which this stub accepts.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => (Section, Key).GetHashCode();

        public override string ToString() => Section + "." + Key;
    }

    /// <summary>Description text, optional range of accepted values and free tags of a setting.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }
    }

    /// <summary>The values a setting accepts; others are clamped into them.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        public abstract string ToDescriptionString();
    }

    /// <summary>Accepts values from MinValue to MaxValue, both included.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal minimum and maximum are accepted here, while BepInEx throws unless minValue is
            // lower than maxValue.
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("maxValue is smaller than minValue");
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

        public override bool IsValid(object value) =>
            MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture)
            + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }

    /// <summary>One bound setting, without its value type.</summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && Description.AcceptableValues.ValueType != settingType)
                throw new ArgumentException("The acceptable values are of another type than the setting");
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        internal string GetSerializedValue() => ValueText.ToText(BoxedValue, SettingType);

        /// <summary>Sets the value from text through Value, so SettingChanged is raised; false if it does not parse.</summary>
        internal bool SetSerializedValue(string text)
        {
            if (!ValueText.TryParse(text, SettingType, out object parsed)) return false;
            BoxedValue = parsed;
            return true;
        }

        /// <summary>Sets the value from the file's text; text that does not parse keeps the value.</summary>
        internal abstract void LoadSerializedValue(string text);

        internal void Write(TextWriter writer)
        {
            if (Description.Description.Length > 0)
            {
                foreach (string line in Description.Description.Replace("\r", "").Split('\n'))
                    writer.WriteLine("## " + line);
            }
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + ValueText.ToText(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            writer.WriteLine(Definition.Key + " = " + GetSerializedValue());
        }
    }

    /// <summary>A bound setting of type T. Setting Value to a new value raises SettingChanged.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                // Raised with the entry as sender and EventArgs.Empty. BepInEx raises it with the
                // ConfigFile as sender and a SettingChangedEventArgs naming the setting, and its
                // ConfigFile also has a SettingChanged event, which this stub lacks.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void LoadSerializedValue(string text)
        {
            if (ValueText.TryParse(text, typeof(T), out object parsed))
                _value = Clamp((T)parsed);
            else
                System.Console.WriteLine($"[Warning:BepInEx] {ConfigFile.ConfigFilePath}: \"{text}\" is no valid value for {Definition}, the default is kept");
        }

        private T Clamp(T value)
        {
            var acceptable = Description.AcceptableValues;
            return acceptable == null ? value : (T)acceptable.Clamp(value);
        }
    }

    /// <summary>
    /// A plug-in's .cfg file. Values found in the file are applied when a setting is bound; Save
    /// writes every bound setting, plus the file's lines no setting has claimed yet.
    /// </summary>
    public class ConfigFile
    {
        private readonly object _lock = new object();
        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // File lines not bound yet, kept so saving does not lose them.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        // Settings in the order they were first seen (file, then binds), which is the order they are saved in.
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Load();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When true, every bind and every changed value writes the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>The sections and keys of the bound settings, as a configuration screen lists them.</summary>
        public ICollection<ConfigDefinition> Keys
        {
            get { lock (_lock) return _entries.Keys.ToList(); }
        }

        /// <summary>The bound setting of that section and key.</summary>
        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_lock) return _entries[key]; }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ValueText.CanConvert(typeof(T)))
                throw new ArgumentException($"Settings of type {typeof(T)} are not supported");
            var definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (_lock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    return existing as ConfigEntry<T>
                        ?? throw new ArgumentException($"{definition} is already bound with type {existing.SettingType}");
                }
                entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                if (_orphans.TryGetValue(definition, out string text))
                {
                    entry.LoadSerializedValue(text);
                    _orphans.Remove(definition);
                }
                else
                {
                    _order.Add(definition);
                }
                _entries[definition] = entry;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            lock (_lock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                var writer = new StringWriter { NewLine = "\n" };
                if (_owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    writer.WriteLine("## Plugin GUID: " + _owner.GUID);
                    writer.WriteLine();
                }
                // Sections and keys are written in first-seen order, while BepInEx sorts the
                // sections by name.
                foreach (var section in _order.GroupBy(d => d.Section))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var definition in section)
                    {
                        writer.WriteLine();
                        if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                            entry.Write(writer);
                        else if (_orphans.TryGetValue(definition, out string text))
                            writer.WriteLine(definition.Key + " = " + text);
                    }
                    writer.WriteLine();
                }
                File.WriteAllText(ConfigFilePath, writer.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Reads the file's "key = value" lines, keeping them until a setting is bound.</summary>
        private void Load()
        {
            lock (_lock)
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (equals <= 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                    string text = line.Substring(equals + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        entry.LoadSerializedValue(text);
                        continue;
                    }
                    if (!_orphans.ContainsKey(definition)) _order.Add(definition);
                    _orphans[definition] = text;
                }
            }
        }
    }

    /// <summary>Text form of setting values in the file, in the invariant culture.</summary>
    internal static class ValueText
    {
        /// <summary>
        /// Only string, bool, int, long, float, double and enums are accepted here. BepInEx also
        /// converts the other integer types, decimal and more, so binding, for example, a byte
        /// setting throws in this stub but not in BepInEx.
        /// </summary>
        internal static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(long)
            || type == typeof(float) || type == typeof(double) || type.IsEnum;

        internal static string ToText(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            var culture = CultureInfo.InvariantCulture;
            if (type == typeof(string))
            {
                value = Unescape(text);
                return true;
            }
            if (type == typeof(bool) && bool.TryParse(text, out bool b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, culture, out int i)) value = i;
            else if (type == typeof(long) && long.TryParse(text, NumberStyles.Integer, culture, out long l)) value = l;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, culture, out float f)) value = f;
            else if (type == typeof(double) && double.TryParse(text, NumberStyles.Float, culture, out double d)) value = d;
            else if (type.IsEnum)
            {
                try { value = Enum.Parse(type, text, true); }
                catch (ArgumentException) { }
            }
            return value != null;
        }

        private static string Escape(string text)
        {
            var builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        private static string Unescape(string text)
        {
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    builder.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    default: builder.Append(next); break;
                }
            }
            return builder.ToString();
        }
    }
}
