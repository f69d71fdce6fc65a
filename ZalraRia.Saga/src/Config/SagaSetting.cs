using System;
using System.Collections.Generic;

namespace ZalraRia.Saga.Config
{
    /// <summary>
    /// Type-erased view of a setting, for the single Mod Options menu generation.
    /// It only reads: values go through <see cref="NormalizeBoxed"/>, so the erased
    /// edit path clamps exactly like the typed one and has nothing to forget.
    /// </summary>
    public abstract class SagaSetting
    {
        /// <summary>
        /// The value type a menu has to offer a control for: bool, int, float, a
        /// <see cref="string"/> for anything that parses from text, or <see cref="Enum"/>
        /// for a choice whose members are not visible as a type.
        /// </summary>
        public abstract Type ValueType { get; }

        /// <summary>
        /// The boxed typed default, matching ValueType.
        /// </summary>
        public abstract object DefaultValue { get; }

        /// <summary>The value a cheat reads while it is switched off; null for other scopes.</summary>
        public abstract object SafeValue { get; }

        /// <summary>Lower bound for numeric settings; null when the type has none.</summary>
        public abstract object Minimum { get; }

        /// <summary>Upper bound for numeric settings; null when the type has none.</summary>
        public abstract object Maximum { get; }

        /// <summary>Run a candidate value through the exact rule the setting stores with.</summary>
        public abstract object NormalizeBoxed(object value);

        private protected SagaSetting(string section, string key, SettingScope scope, string description,
            IReadOnlyList<string> choices, bool hidden, bool shortcut = false)
        {
            // Both parts must already be trimmed so the Id built from them is exact. "Potions" and
            // "Strength" give "Potions.Strength".
            if (string.IsNullOrWhiteSpace(section) || section.Trim() != section)
                throw new ArgumentException("Expected a trimmed section name.", nameof(section));
            if (string.IsNullOrWhiteSpace(key) || key.Trim() != key)
                throw new ArgumentException("Expected a trimmed key.", nameof(key));
            // Rejects numbers cast to SettingScope that name no member.
            if (!Enum.IsDefined(typeof(SettingScope), scope))
                throw new ArgumentException("Unknown scope.", nameof(scope));
            if (string.IsNullOrWhiteSpace(description))
                throw new ArgumentException("Expected a description.", nameof(description));
            // A cheat is always reviewable, and a key bind stays visible so a clash
            // between two mods can be seen at all.
            if (hidden && scope == SettingScope.Cheat)
                throw new ArgumentException(section + "." + key
                    + ": a cheat cannot be hidden; cheats stay visible for review.", nameof(hidden));
            // A shortcut flag with hidden set is refused whatever the scope.
            if (shortcut & hidden)
                throw new ArgumentException(section + "." + key
                    + ": a key bind stays visible so clashes can be seen.", nameof(shortcut));

            Section = section;
            Key = key;
            Scope = scope;
            Description = description;
            // Choices is never null; settings without a list share one empty array.
            Choices = choices ?? NoChoices;
            Hidden = hidden;
            IsShortcut = shortcut;
        }

        public string Section { get; }
        public string Key { get; }
        public string Id => Section + "." + Key;
        public SettingScope Scope { get; }
        public string Description { get; }
        public IReadOnlyList<string> Choices { get; }

        /// <summary>Still parsed from the file, but never offered in a UI.</summary>
        public bool Hidden { get; }

        /// <summary>The setting holds a key bind.</summary>
        public bool IsShortcut { get; }

        /// <summary>
        /// Reads like "Potions.Strength (Cheat, hidden)", with the hidden part only when set.
        /// </summary>
        public override string ToString() => Id + " (" + Scope + (Hidden ? ", hidden" : "") + ")";

        /// <summary>
        /// A switch. For a cheat, <paramref name="safe"/> is what the game reads off;
        /// for any other scope it stays null and the setting behaves as before. A cheat given no
        /// safe value is safe at its default.
        /// </summary>
        public static SagaSetting<bool> Toggle(string section, string key, bool defaultValue, SettingScope scope,
            string description, bool? safe = null, bool hidden = false, bool cheatFromConfigFile = true) =>
            new SagaSetting<bool>(section, key, scope, description, defaultValue,
                safe ?? SafeAtDefault(scope, defaultValue), null, v => v, null, hidden);

        /// <summary>A whole number, clamped to <paramref name="min"/>..<paramref name="max"/>.</summary>
        public static SagaSetting<int> Integer(string section, string key, int defaultValue, int min, int max,
            SettingScope scope, string description)
        {
            if (min > max) throw new ArgumentException("Minimum above maximum.", nameof(min));
            // Inclusive clamp. With range 0..100, -5 stores as 0 and 250 as 100.
            return new SagaSetting<int>(section, key, scope, description, defaultValue, SafeAtDefault(scope, defaultValue), (min, max),
                v => Math.Min(max, Math.Max(min, v)));
        }

        /// <summary>A number, clamped to <paramref name="min"/>..<paramref name="max"/>.</summary>
        public static SagaSetting<float> Number(string section, string key, float defaultValue, float min, float max,
            SettingScope scope, string description)
        {
            // Written as !(min <= max) so a NaN bound fails too, since any comparison with NaN is
            // false.
            if (!(min <= max) || float.IsInfinity(min) || float.IsInfinity(max))
                throw new ArgumentException("Expected a finite range.", nameof(min));
            return new SagaSetting<float>(section, key, scope, description, defaultValue, SafeAtDefault(scope, defaultValue), (min, max),
                v => float.IsNaN(v) || float.IsInfinity(v) ? defaultValue : Math.Min(max, Math.Max(min, v)));
        }

        /// <summary>
        /// A closed list. An unknown option falls back to the default instead of
        /// inventing behaviour the mod never implemented. The menu offers exactly
        /// <see cref="SagaSetting.Choices"/>, so it never invents one that does not exist.
        /// </summary>
        public static SagaSetting<TEnum> Choice<TEnum>(string section, string key, TEnum defaultValue,
            SettingScope scope, string description) where TEnum : struct, Enum =>
            new SagaSetting<TEnum>(section, key, scope, description, defaultValue, SafeAtDefault(scope, defaultValue), null,
                v => Enum.IsDefined(typeof(TEnum), v) ? v : defaultValue, Enum.GetNames(typeof(TEnum)));

        /// <summary>Free text; <paramref name="normalize"/> decides what the game ever sees.</summary>
        public static SagaSetting<string> Text(string section, string key, string defaultValue, SettingScope scope,
            string description, Func<string, string> normalize, bool hidden = false, bool managed = false) =>
            normalize == null
                ? throw new ArgumentNullException(nameof(normalize))
                : new SagaSetting<string>(section, key, scope, description, defaultValue, SafeAtDefault(scope, defaultValue), null, normalize,
                    null, hidden || managed);

        /// <summary>
        /// A key bind chord: "" or "None" off, otherwise the named keys. It is local,
        /// defaults to off, offers no fixed choices and is never hidden.
        /// </summary>
        public static SagaSetting<string> Shortcut(string section, string key, string description) =>
            new SagaSetting<string>(section, key, SettingScope.Local, description, "",
            null, null, NormalizeChord, null, false, true);

        // An empty chord means off; "None" is the manager's own word for that.
        private static string NormalizeChord(string value)
        {
            var chord = (value ?? "").Trim();
            // Surrounding spaces are dropped and "none" matches in any case, so " Ctrl+K " becomes
            // "Ctrl+K" while "NONE" and "   " both become "".
            return chord.Length == 0 || string.Equals(chord, "None", StringComparison.OrdinalIgnoreCase) ? "" : chord;
        }

        // A cheat built by a factory that takes no safe value is safe at its default.
        private static object SafeAtDefault(SettingScope scope, object defaultValue) =>
            scope == SettingScope.Cheat ? defaultValue : null;

        /// <summary>
        /// Shared instance because an empty array cannot be changed.
        /// </summary>
        private static readonly IReadOnlyList<string> NoChoices = Array.Empty<string>();
    }

    /// <summary>A typed setting, normalised through the exact rule it was built with.</summary>
    public sealed class SagaSetting<T> : SagaSetting
    {
        private readonly Func<T, T> normalize;
        private readonly bool hasSafe;
        private readonly (T Min, T Max)? range;

        internal SagaSetting(string section, string key, SettingScope scope, string description,
            T defaultValue, object safe, (T Min, T Max)? range, Func<T, T> normalize,
            IReadOnlyList<string> choices = null, bool hidden = false, bool shortcut = false)
            : base(section, key, scope, description, choices, hidden, shortcut)
        {
            // Required before the default check below, which calls it.
            this.normalize = normalize ?? throw new ArgumentNullException(nameof(normalize));
            this.range = range;

            // The default and the safe value are stored values too. Checking them here
            // keeps readers simple: every stored value is already normal, and a
            // cheat's "safe" is a real member of its own range.
            if (!EqualityComparer<T>.Default.Equals(normalize(defaultValue), defaultValue))
                throw new ArgumentException(Id + ": the default is outside its own rule.", nameof(defaultValue));
            Default = defaultValue;

            if (scope == SettingScope.Cheat)
            {
                if (safe == null)
                    throw new ArgumentException(Id + ": a cheat needs a safe value.", nameof(safe));
                // Default already passed the rule check above, so requiring the safe value to
                // equal it also makes the safe value a normal member of its own range. The cast
                // unboxes the bool? or other boxed safe value given to the factory.
                if (!EqualityComparer<T>.Default.Equals(defaultValue, (T)safe))
                    throw new ArgumentException(Id + ": a cheat must default to its safe value.", nameof(defaultValue));
                Safe = (T)safe;
                hasSafe = true;
            }
            else
            {
                if (safe != null)
                    throw new ArgumentException(Id + ": only cheats have a safe value.", nameof(safe));
                Safe = defaultValue;
            }
        }

        public T Default { get; }

        /// <summary>What a cheat behaves like while it is off.</summary>
        public T Safe { get; }

        /// <summary>
        /// Runs the same rule as the erased path, so both clamp alike.
        /// </summary>
        public T Normalize(T value) => normalize(value);

        public override Type ValueType => typeof(T);
        public override object DefaultValue => Default;
        /// <summary>
        /// Non-cheats also fill Safe with the default so typed readers get a value, but the erased
        /// view reports null so a menu can tell cheats apart.
        /// </summary>
        public override object SafeValue => hasSafe ? (object)Safe : null;
        /// <summary>
        /// Only Integer and Number supply a range; other kinds report null bounds.
        /// </summary>
        public override object Minimum => range.HasValue ? (object)range.Value.Min : null;
        public override object Maximum => range.HasValue ? (object)range.Value.Max : null;
        /// <summary>
        /// A value of the wrong type, null included, yields the default rather than the safe value,
        /// even for a cheat whose default equals its safe value anyway.
        /// </summary>
        public override object NormalizeBoxed(object value) => value is T t ? Normalize(t) : Default;
    }
}
