/*
 * Derives crafting bonuses from a stored maker level. The level is kept as invariant-culture text
 * under MakerKey in a string dictionary, and ReadMakerShare turns it back into a share that is
 * applied to maximum values. Share, ThriftyChance and JourneymanUnlocked all scale through
 * RunningRules.Factor. Finite screens out NaN and infinity when levels are formatted, maximums and
 * health fractions are computed and rolls are checked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace ZalraRia.Saga.Skills;
public static class CraftingMarks
{
    public const string MakerKey = "grindstone_maker";
    public const string BuilderKey = "grindstone_builder";
    public const float JourneymanLevel = 75f;
    public const float ThriftyChanceAt100 = 0.10f;

    public static float Share(float level) => 0.25f * RunningRules.Factor(level);

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Writes NaN, infinities and non-positive levels as "0" and keeps at most two decimals, so
    /// 42.456 becomes "42.46". The invariant culture keeps the dot that ReadMakerShare parses back.
    /// </summary>
    public static string FormatLevel(float level) =>
        (Finite(level) && level > 0f ? level : 0f).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null dictionary, a missing key or unparsable text returns 0 directly, without calling
    /// Share.
    /// </summary>
    public static float ReadMakerShare(IDictionary<string, string> data)
    {
        if (data == null || !data.TryGetValue(MakerKey, out string text) || !float.TryParse(
            text, NumberStyles.Float, CultureInfo.InvariantCulture, out float level)) return 0f;
        return Share(level);
    }

    /// <summary>
    /// Returns a new dictionary and leaves the input unchanged; a null input starts from an empty
    /// dictionary.
    /// </summary>
    public static Dictionary<string, string> WithMakerLevel(IDictionary<string, string> data, float level)
    {
        Dictionary<string, string> copy = data == null ? new Dictionary<string, string>() : new Dictionary<string, string>(data);
        copy[MakerKey] = FormatLevel(level);
        return copy;
    }

    /// <summary>
    /// Returns non-positive or non-finite maximums unchanged. With Share at 0.2, 100 becomes 120,
    /// and a product that overflows to infinity falls back to the base.
    /// </summary>
    public static float MaximumFromBase(float maximum, float level)
    {
        if (!Finite(maximum) || maximum <= 0f) return maximum;
        float result = maximum * (1f + Share(level));
        return Finite(result) ? result : maximum;
    }

    /// <summary>
    /// Returns 0 for an unusable maximum or a non-finite health value, and 1 when no health is
    /// stored. Otherwise the result is clamped to 0..1, so 150 of 120 gives 1.
    /// </summary>
    public static float HealthFraction(float maximum, float? storedHealth)
    {
        if (!Finite(maximum) || maximum <= 0f) return 0f;
        if (!storedHealth.HasValue) return 1f;
        float health = storedHealth.Value;
        return Finite(health) ? Math.Max(0f, Math.Min(1f, health / maximum)) : 0f;
    }

    public static float ThriftyChance(float level) => ThriftyChanceAt100 * RunningRules.Factor(level);
        /// <summary>
        /// A roll succeeds only if it is at least 0 and below the chance, so a chance of 0.05
        /// accepts 0.04 and rejects 0.05. NaN rolls fail.
        /// </summary>
        public static bool RollThrifty(float level, float roll) => Finite(roll) && roll >= 0f && roll < ThriftyChance(level);
        public static bool JourneymanUnlocked(float level) => RunningRules.Factor(level) >= 0.75f;
}
