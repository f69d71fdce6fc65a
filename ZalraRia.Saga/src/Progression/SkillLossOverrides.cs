/*
 * Parses free-form "name=percent" lists of per-skill death-loss overrides, rewrites them into a
 * stable text form, and looks up the percent that applies to a skill. Names are matched through
 * Key, which removes whitespace, underscores and hyphens and lower-cases the rest, so "Run_Speed"
 * and "run speed" match. Entries feeds both Parse and Normalize and clamps each percent to 0..100.
 * LevelAfterDeath applies a percent and a world rate to a level.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Saga.Progression
{
    /// <summary>Per-skill death-loss percentages carried in Saga's local shared state.</summary>
    public static class SkillLossOverrides
    {
        public static IReadOnlyDictionary<string, float> Parse(string text)
        {
            // Keys are already lower-cased by Key, and a later duplicate overwrites an earlier
            // one.
            var values = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (var (name, percent) in Entries(text))
                values[Key(name)] = percent;
            return values;
        }

        /// <summary>Deterministic coop payload: later duplicates overwrite, invalid entries disappear.</summary>
        public static string Normalize(string text)
        {
            var order = new List<string>();
            var latest = new Dictionary<string, (string Name, float Percent)>(StringComparer.Ordinal);
            foreach (var (name, percent) in Entries(text))
            {
                var key = Key(name);
                // A key keeps its first position while its name and value take the latest entry.
                // For example, "a=1, b=2, A=3" becomes "A=3, b=2".
                if (!latest.ContainsKey(key))
                    order.Add(key);
                latest[key] = (name, percent);
            }
            // "0.###" rounds to three decimals, so 12.34567 is written as "12.346".
            return string.Join(", ", order.Select(key => latest[key].Name + "=" +
                latest[key].Percent.ToString("0.###", CultureInfo.InvariantCulture)));
        }

        public static float LossPercent(IReadOnlyDictionary<string, float> overrides,
            IEnumerable<string> names, float globalPercent)
        {
            // With no matching name, the global percent is used after clamping.
            return TryFind(overrides, names, out var percent) ? percent : Clamp(globalPercent);
        }

        public static bool Lists(IReadOnlyDictionary<string, float> overrides, IEnumerable<string> names)
            => TryFind(overrides, names, out _);

        private static bool TryFind(IReadOnlyDictionary<string, float> overrides,
            IEnumerable<string> names, out float percent)
        {
            percent = 0;
            if (overrides == null || names == null)
                return false;
            // Names are tried in order and the first one present wins. Blank names are skipped.
            foreach (var name in names)
            {
                if (!string.IsNullOrWhiteSpace(name) && overrides.TryGetValue(Key(name), out percent))
                    return true;
            }
            return false;
        }

        /// <summary>Projected mutation for the preview; the original game clamps the final skill to 0..100.</summary>
        public static float LevelAfterDeath(float level, float lossPercent, float worldRate)
        {
            // A level of 50 with 10% loss and rate 2 gives a fraction of 0.2 and a result of 40. A
            // negative rate means no loss. A fraction above 1 would go below zero, so the result
            // is floored at 0.
            var fraction = Clamp(lossPercent) / 100f * Math.Max(0, worldRate);
            return Math.Max(0, level - level * fraction);
        }

        /// <summary>Malformed input is skipped; hostile clients cannot make scan-time parsing throw.</summary>
        private static IEnumerable<(string Name, float Percent)> Entries(string text)
        {
            // Entries can be separated by comma, semicolon or newline.
            foreach (var raw in (text ?? "").Split(',', ';', '\n'))
            {
                // The name ends at the first '=' or ':'. Entries with no separator, or with
                // nothing before it, are skipped.
                var split = raw.IndexOfAny(new[] { '=', ':' });
                if (split <= 0)
                    continue;
                var name = raw.Substring(0, split).Trim();
                // A trailing percent sign is allowed, so "25 %" reads as 25.
                var value = raw.Substring(split + 1).Trim().TrimEnd('%').Trim();
                // Names made only of spaces, underscores or hyphens are dropped. Parsed NaN or
                // infinity values are rejected.
                if (Key(name).Length > 0 && float.TryParse(value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var percent) &&
                    !float.IsNaN(percent) && !float.IsInfinity(percent))
                {
                    yield return (name, Clamp(percent));
                }
            }
        }

        private static string Key(string name)
            => new string((name ?? "").Where(c => !char.IsWhiteSpace(c) && c != '_' && c != '-')
                .Select(char.ToLowerInvariant).ToArray());

        private static float Clamp(float percent)
        {
            // NaN maps to 0.
            return float.IsNaN(percent) ? 0 : Math.Min(100, Math.Max(0, percent));
        }
    }
}
