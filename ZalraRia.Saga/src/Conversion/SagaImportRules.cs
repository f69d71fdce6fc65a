using System;
using System.Collections.Generic;
using System.Globalization;
using ZalraRia.Saga.Config;

namespace ZalraRia.Saga.Conversion
{
    /// <summary>
    /// Which Saga setting another mod's setting becomes, and how its value is read. Sources are
    /// named as SagaConverter registers them.
    /// </summary>
    public static class SagaImportRules
    {
        /// <summary>
        /// The source switches SourceOverlap reads, by key in any section, to Saga's module
        /// switches.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, SagaSetting>> switches =
            new Dictionary<string, Dictionary<string, SagaSetting>>(StringComparer.Ordinal)
            {
                ["SNEAKer"] = new Dictionary<string, SagaSetting>(StringComparer.Ordinal)
                {
                    ["Enable Mod"] = SagaSettings.General.SneakEnabled
                },
                ["GrindstoneSkills"] = new Dictionary<string, SagaSetting>(StringComparer.Ordinal)
                {
                    ["Defense Enabled"] = SagaSettings.General.DefenseEnabled,
                    ["Woodcutting Enabled"] = SagaSettings.General.WoodcuttingEnabled,
                    ["Pickaxes Enabled"] = SagaSettings.General.MiningEnabled,
                    ["Foraging Enabled"] = SagaSettings.General.ForagingEnabled,
                    ["Fishing Enabled"] = SagaSettings.General.FishingEnabled,
                    ["Running Enabled"] = SagaSettings.General.RunningEnabled,
                    ["Jumping Enabled"] = SagaSettings.General.JumpingEnabled,
                    ["Swimming Enabled"] = SagaSettings.General.SwimmingEnabled,
                    ["Riding Enabled"] = SagaSettings.General.RidingEnabled,
                    ["Dodging Enabled"] = SagaSettings.General.DodgingEnabled,
                    ["Crafting Enabled"] = SagaSettings.General.CraftingEnabled,
                    ["Sneaking Enabled"] = SagaSettings.General.SneakEnabled,
                    ["Catch Up"] = SagaSettings.Progression.CatchUp,
                    ["Weapon Mastery Enabled"] = SagaSettings.General.WeaponMasteryEnabled
                }
            };

        /// <summary>
        /// The Saga setting a source entry becomes, or null when none. Besides its switches,
        /// GrindstoneSkills' entries map to the visible, non-cheat Saga setting under the same
        /// section and key, its "6 - Death" section being Saga's "2 - Progression".
        /// </summary>
        public static SagaSetting Target(string source, string section, string key)
        {
            if (switches.TryGetValue(source, out var known) && known.TryGetValue(key, out var setting))
                return setting;
            if (source != "GrindstoneSkills")
                return null;
            var found = SagaSettings.Find((section == "6 - Death" ? SagaSettings.Progression.Section : section) + "." + key);
            // Cheats and hidden carriers are Saga's own, never another mod's.
            return found == null || found.Hidden || found.Scope == SettingScope.Cheat ? null : found;
        }

        /// <summary>
        /// The source value as the setting's text: "On"/"Off" read as switches, numbers clamped to
        /// the setting's range, choices by name in any case. A value that does not read stays as it
        /// is, so the converter reports it.
        /// </summary>
        public static string Normalize(string source, SagaSetting setting, string value, float crouchSpeed)
        {
            var text = (value ?? "").Trim();
            var type = setting.ValueType;
            if (type == typeof(bool))
            {
                if (text == "On" || text == "Off")
                    return text == "On" ? "true" : "false";
                return bool.TryParse(text, out var on) ? (on ? "true" : "false") : text;
            }
            if (type == typeof(float) || type == typeof(int))
            {
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
                    double.IsNaN(number) || double.IsInfinity(number))
                    return text;
                object typed = type == typeof(int)
                    ? (object)(int)Math.Round(Math.Max(int.MinValue, Math.Min(int.MaxValue, number)))
                    : (float)number;
                return Convert.ToString(setting.NormalizeBoxed(typed), CultureInfo.InvariantCulture);
            }
            if (type.IsEnum)
                return Enum.TryParse(type, text, true, out var choice) ? setting.NormalizeBoxed(choice).ToString() : text;
            return Convert.ToString(setting.NormalizeBoxed(text), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Character custom-data keys copied on import, source key to Saga key. This code base
        /// names no source's character key, so there is nothing to copy.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, string>> CharacterKeys { get; } =
            Array.Empty<KeyValuePair<string, string>>();
    }
}
