// Stand-in for the maker's framework "Crucible", written from Saga's calls alone; not the real
// library. Converters from other mods' settings: a registry of them, a rule-driven converter and
// a target that backs up and writes a loader config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>A product's offer to convert another mod's settings into its own.</summary>
    public sealed class ConversionRegistration
    {
        public ConversionRegistration(string id, string productId, string sourceId, string sourceName,
            Func<bool> available, Func<object> preview, Func<object, IReadOnlyDictionary<string, string>, bool, object> apply)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            SourceId = sourceId;
            Available = available ?? throw new ArgumentNullException(nameof(available));
            Preview = preview ?? throw new ArgumentNullException(nameof(preview));
            Apply = apply ?? throw new ArgumentNullException(nameof(apply));
        }

        public string Id { get; }
        public string SourceId { get; }
        /// <summary>Whether the source's settings are there to convert.</summary>
        public Func<bool> Available { get; }
        /// <summary>Builds what the conversion would do, changing nothing.</summary>
        public Func<object> Preview { get; }
        /// <summary>Applies a preview with the user's choices, once confirmed.</summary>
        public Func<object, IReadOnlyDictionary<string, string>, bool, object> Apply { get; }
    }

    public interface IConversionTarget
    {
        int SchemaVersion { get; }
        void Backup();
        void WriteAtomic(IReadOnlyDictionary<string, object> values);
    }

    public interface IValidatedConversionTarget : IConversionTarget
    {
        /// <summary>Throws when any value cannot be written.</summary>
        void Validate(IReadOnlyDictionary<string, object> values);
    }

    public static class CyribexConversion
    {
        static readonly List<ConversionRegistration> registered = new List<ConversionRegistration>();

        public static IReadOnlyList<ConversionRegistration> Registered => registered;

        public static IDisposable Register(ConversionRegistration registration)
        {
            if (registration == null) throw new ArgumentNullException(nameof(registration));
            if (registered.Any(r => r.Id == registration.Id)) throw new InvalidOperationException("Converter already registered: " + registration.Id);
            registered.Add(registration);
            return new Lease(() => registered.Remove(registration));
        }

        /// <summary>A target writing the entries of one config file, keyed "Section.Key".</summary>
        public static IConversionTarget Target(ConfigFile file) => new ConfigFileTarget(file ?? throw new ArgumentNullException(nameof(file)));

        sealed class ConfigFileTarget : IValidatedConversionTarget
        {
            readonly ConfigFile file;

            internal ConfigFileTarget(ConfigFile file) { this.file = file; }

            public int SchemaVersion => 1;

            ConfigEntryBase Find(string key)
            {
                var found = file.Keys.Where(d => d.Section + "." + d.Key == key).Take(2).ToArray();
                if (found.Length != 1) throw new ArgumentException("No single setting " + key + ".");
                return file[found[0]];
            }

            static object Convert(ConfigEntryBase entry, object value)
            {
                object converted = entry.SettingType.IsInstanceOfType(value) ? value
                    : TomlTypeConverter.ConvertToValue(System.Convert.ToString(value, CultureInfo.InvariantCulture), entry.SettingType);
                if (entry.Description?.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(converted))
                    throw new ArgumentException(entry.Definition.Section + "." + entry.Definition.Key + " does not accept " + value + ".");
                return converted;
            }

            public void Validate(IReadOnlyDictionary<string, object> values)
            {
                foreach (var value in values) Convert(Find(value.Key), value.Value);
            }

            /// <summary>Copies the file beside itself, never over an earlier copy.</summary>
            public void Backup()
            {
                if (!File.Exists(file.ConfigFilePath)) return;
                File.Copy(file.ConfigFilePath, file.ConfigFilePath + "." + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + ".bak", false);
            }

            /// <summary>All values or none: a failure puts back every value already set.</summary>
            public void WriteAtomic(IReadOnlyDictionary<string, object> values)
            {
                var planned = values.Select(v => { var entry = Find(v.Key); return (entry, value: Convert(entry, v.Value)); }).ToArray();
                var previous = planned.Select(p => (p.entry, value: p.entry.BoxedValue)).ToArray();
                bool autosave = file.SaveOnConfigSet;
                file.SaveOnConfigSet = false;
                try
                {
                    foreach (var (entry, value) in planned) entry.BoxedValue = value;
                    file.Save();
                }
                catch
                {
                    foreach (var (entry, value) in previous) entry.BoxedValue = value;
                    throw;
                }
                finally { file.SaveOnConfigSet = autosave; }
            }
        }
    }

    /// <summary>How one source setting becomes one target setting.</summary>
    public sealed class ConversionRule
    {
        public ConversionRule(string source, string target, string valueType, string range, bool required, bool asksChoice)
        {
            Source = source ?? throw new ArgumentNullException(nameof(source));
            Target = target ?? throw new ArgumentNullException(nameof(target));
            ValueType = valueType;
            Range = range;
        }

        public string Source { get; }
        public string Target { get; }
        /// <summary>The target's type name; Boolean, Int32 and Single values are checked.</summary>
        public string ValueType { get; }
        /// <summary>The accepted values, as shown to the user.</summary>
        public string Range { get; }
    }

    public sealed class ConversionMapping
    {
        public ConversionMapping(int schemaVersion, string source, int sourceVersion, IReadOnlyList<ConversionRule> rules)
        {
            SchemaVersion = schemaVersion;
            Rules = rules ?? throw new ArgumentNullException(nameof(rules));
        }

        /// <summary>The target schema the rules write.</summary>
        public int SchemaVersion { get; }
        public IReadOnlyList<ConversionRule> Rules { get; }
    }

    public sealed class ConversionPreview
    {
        internal ConversionPreview(ConversionMapping mapping, IReadOnlyDictionary<string, object> values,
            IReadOnlyList<string> unmapped, IReadOnlyList<string> errors)
        {
            Mapping = mapping;
            Values = values;
            Unmapped = unmapped;
            Errors = errors;
        }

        public ConversionMapping Mapping { get; }
        /// <summary>Target key to the value it would get.</summary>
        public IReadOnlyDictionary<string, object> Values { get; }
        /// <summary>Source keys no rule takes; they are left alone.</summary>
        public IReadOnlyList<string> Unmapped { get; }
        public IReadOnlyList<string> Errors { get; }
    }

    public sealed class ConversionResult
    {
        internal ConversionResult() { }
    }

    public sealed class ConfigConverter
    {
        readonly ConversionMapping mapping;

        public ConfigConverter(ConversionMapping mapping)
        {
            this.mapping = mapping ?? throw new ArgumentNullException(nameof(mapping));
        }

        public ConversionPreview Preview(IEnumerable<KeyValuePair<string, string>> entries)
        {
            var source = new Dictionary<string, string>(StringComparer.Ordinal);
            var errors = new List<string>();
            foreach (var entry in entries)
                if (source.ContainsKey(entry.Key)) errors.Add(entry.Key + ": given twice.");
                else source.Add(entry.Key, entry.Value);
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (ConversionRule rule in mapping.Rules)
            {
                if (!source.TryGetValue(rule.Source, out string text)) continue;
                if (values.ContainsKey(rule.Target)) { errors.Add(rule.Target + ": written by two rules."); continue; }
                if (!Fits(rule.ValueType, text)) { errors.Add(rule.Source + ": \"" + text + "\" is not a " + rule.ValueType + " (" + rule.Range + ")."); continue; }
                values.Add(rule.Target, text);
            }
            var unmapped = source.Keys.Where(key => mapping.Rules.All(rule => rule.Source != key)).ToArray();
            return new ConversionPreview(mapping, values, unmapped, errors);
        }

        static bool Fits(string type, string text)
        {
            switch (type)
            {
                case "Boolean": return bool.TryParse(text, out _);
                case "Int32": return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
                case "Single": return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                default: return text != null;
            }
        }

        /// <summary>Backs the target up, then writes every previewed value at once.</summary>
        public ConversionResult Apply(ConversionPreview preview, IConversionTarget target,
            IReadOnlyDictionary<string, string> choices, ManualLogSource log)
        {
            if (preview == null || preview.Mapping != mapping) throw new ArgumentException("The preview is not this converter's.", nameof(preview));
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (preview.Errors.Count > 0) throw new InvalidDataException(string.Join("; ", preview.Errors));
            if (target.SchemaVersion != mapping.SchemaVersion)
                throw new InvalidOperationException("The target's schema " + target.SchemaVersion + " is not " + mapping.SchemaVersion + ".");
            (target as IValidatedConversionTarget)?.Validate(preview.Values);
            target.Backup();
            target.WriteAtomic(preview.Values);
            return new ConversionResult();
        }
    }
}
