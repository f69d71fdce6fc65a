// Stand-in for the BepInEx loader's configuration (ConfigFile and its entries, descriptions,
// acceptable values, TomlTypeConverter, KeyboardShortcut), written for Saga; not the real library.
// A ConfigFile really reads and writes its .cfg file:
//   ## description        (written before an entry, with "# Setting type/Default value/..." lines)
//   [Section]
//   Key = Value
// Lines starting with '#' are comments. Values read for keys nobody bound yet are kept and
// written back, and a later Bind of that key takes them up.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Only null is checked here. BepInEx's ConfigDefinition also throws ArgumentException for
        /// a section or key with whitespace at either end or with characters such as '=', '[', ']',
        /// quotes, backslash, tab or newline.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => ReferenceEquals(a, b) || a is not null && a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub, while BepInEx keeps them in the description's Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() => "# Acceptable value range: From " + Text(MinValue) + " to " + Text(MaxValue);

        static string Text(T value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                // This stub writes a parse failure to Console.Out, while BepInEx sends the same
                // warning through its own logger; in both cases the old value stays.
                Console.Out.WriteLine("[Warning: BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
            => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public virtual void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        readonly object ioLock = new object();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;
        bool reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When true (the default), every change of a value and every new binding saves the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (ioLock) return order.ToList(); }
        }

        public int Count
        {
            get { lock (ioLock) return entries.Count; }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (ioLock) return entries[key]; }
        }

        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (ioLock) return entries.ContainsKey(key);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// The entry for the definition: the one bound before (of the same type), or a new one that
        /// takes the value read from the file for it, if any.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system. Supported types: "
                    + string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(t => t.Name)));
            ConfigEntry<T> entry;
            lock (ioLock)
            {
                if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                        "The setting " + configDefinition + " is already bound as " + existing.SettingType.Name + ".");
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                order.Add(configDefinition);
                if (orphaned.TryGetValue(configDefinition, out string stored))
                {
                    reloading = true;
                    try { entry.SetSerializedValue(stored); }
                    finally { reloading = false; }
                    orphaned.Remove(configDefinition);
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values, other keys are kept aside.</summary>
        public void Reload()
        {
            lock (ioLock)
            {
                orphaned.Clear();
                reloading = true;
                try
                {
                    string section = string.Empty;
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        int split = line.IndexOf('=');
                        if (split < 0) continue;
                        var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                        string value = line.Substring(split + 1).Trim();
                        if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                        else orphaned[definition] = value;
                    }
                }
                finally { reloading = false; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every bound entry (with its description) and every kept value, by section.</summary>
        public void Save()
        {
            lock (ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var text = new StringWriter { NewLine = "\n" };
                if (owner != null)
                {
                    text.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                    text.WriteLine("## Plugin GUID: " + owner.GUID);
                    text.WriteLine();
                }
                var rows = order.Select(d => (definition: d, entry: entries[d], value: entries[d].GetSerializedValue()))
                    .Concat(orphaned.Select(o => (definition: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
                foreach (var section in rows.GroupBy(r => r.definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.WriteLine("[" + section.Key + "]");
                    foreach (var row in section)
                    {
                        text.WriteLine();
                        row.entry?.WriteDescription(text);
                        text.WriteLine(row.definition.Key + " = " + row.value);
                    }
                    text.WriteLine();
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            if (changedEntryBase == null) throw new ArgumentNullException(nameof(changedEntryBase));
            // While a read or a first binding fills entries in, nothing is saved.
            if (SaveOnConfigSet && !reloading && entries.ContainsKey(changedEntryBase.Definition)) Save();
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntryBase));
        }
    }

    /// <summary>Converts setting values to and from their text in the file.</summary>
    public static class TomlTypeConverter
    {
        sealed class Converter
        {
            internal Func<object, Type, string> ToText;
            internal Func<string, Type, object> FromText;
        }

        /// <summary>
        /// This stub converts only string, bool, int, float, KeyboardShortcut and enums, so Bind
        /// throws here for types such as double, long, byte or decimal, which BepInEx's
        /// TomlTypeConverter supports.
        /// </summary>
        static readonly Dictionary<Type, Converter> converters = new Dictionary<Type, Converter>
        {
            [typeof(string)] = new Converter { ToText = (v, _) => Escape((string)v), FromText = (s, _) => Unescape(Unquote(s)) },
            [typeof(bool)] = new Converter { ToText = (v, _) => ((bool)v).ToString().ToLowerInvariant(), FromText = (s, _) => bool.Parse(s) },
            [typeof(int)] = Number(s => int.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(float)] = Number(s => float.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(KeyboardShortcut)] = new Converter { ToText = (v, _) => ((KeyboardShortcut)v).Serialize(), FromText = (s, _) => KeyboardShortcut.Deserialize(s) },
        };

        static readonly Converter enums = new Converter
        {
            ToText = (v, _) => v.ToString(),
            FromText = (s, t) => Enum.Parse(t, s, true),
        };

        static Converter Number(Func<string, object> parse) => new Converter
        {
            ToText = (v, _) => Convert.ToString(v, NumberFormatInfo.InvariantInfo),
            FromText = (s, _) => parse(s),
        };

        static Converter Find(Type type)
        {
            if (converters.TryGetValue(type, out Converter c)) return c;
            if (type.IsEnum) return enums;
            throw new InvalidOperationException("Cannot convert from type " + type);
        }

        public static bool CanConvert(Type type) => converters.ContainsKey(type) || type.IsEnum;

        public static IEnumerable<Type> GetSupportedTypes() => converters.Keys;

        public static string ConvertToString(object value, Type valueType) => Find(valueType).ToText(value, valueType);

        public static object ConvertToValue(string value, Type valueType) => Find(valueType).FromText(value, valueType);

        static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

        static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length + 2);
            foreach (char c in s)
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\0': sb.Append("\\0"); break;
                    default: sb.Append(c); break;
                }
            return sb.ToString();
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', '0' => '\0', _ => n });
            }
            return sb.ToString();
        }
    }

    /// <summary>A main key and the modifier keys to hold with it.</summary>
    public struct KeyboardShortcut
    {
        readonly KeyCode[] allKeys;

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            var keys = new List<KeyCode> { mainKey };
            if (mainKey != KeyCode.None && modifiers != null)
                foreach (KeyCode m in modifiers)
                    if (m != KeyCode.None && !keys.Contains(m)) keys.Add(m);
            allKeys = keys.ToArray();
        }

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => allKeys == null ? Enumerable.Empty<KeyCode>() : allKeys.Skip(1);

        /// <summary>"Main + Mod + Mod"; an empty shortcut is "None".</summary>
        public string Serialize() => allKeys == null || allKeys.Length == 0 ? KeyCode.None.ToString() : string.Join(" + ", allKeys);

        /// <summary>Reads what Serialize writes; text that names no keys gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] parts = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
                return parts.Length == 0 ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                // This stub writes the error to Console.Out, while BepInEx logs it through its
                // logger; in both cases text that cannot be read gives Empty.
                Console.Out.WriteLine("[Error: BepInEx] Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override string ToString()
            => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Select(k => k.ToString()).Append(MainKey.ToString()));

        public override bool Equals(object obj) => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : Modifiers.Aggregate(MainKey.GetHashCode(), (h, k) => h * 31 + (int)k);
    }
}
