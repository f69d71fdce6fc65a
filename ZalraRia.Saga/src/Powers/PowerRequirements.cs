/*
 * Holds, for each power, a ladder of levels in which each level lists the kills of certain bosses
 * needed to reach it, and answers how far given kills carry a power and what is still missing.
 * Ladders come either from the built-in Defaults or from Parse. Parse reads a MiniYaml document of
 * power, level and boss entries and records bad entries as errors instead of throwing.
 * Requirements naming registered bosses outside the Boss enum are kept apart by name in a second
 * table, which only Describe, NeededNamed and MasteryNamed read. The mastery methods walk levels
 * upward from 1 and stop at the first unmet one, while the needed methods take, per boss, the
 * highest kill count any level up to the target asks for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Saga.Conversion;

namespace ZalraRia.Saga.Powers
{
    // What a power costs to turn up its nth level: other bosses'
    // kills, from small beginnings to Kall dead seven times over.
    public sealed class PowerRequirements
    {
        /// <summary>
        /// Upper bound on level numbers: Parse rejects a level key above it, and Mastery, Needed
        /// and NeededNamed never walk past it, whatever level or levelCount they are given.
        /// </summary>
        public const int MaxLevels = 100;
        /// <summary>
        /// Each default ladder in Defaults has exactly this many levels.
        /// </summary>
        public const int DefaultLevels = 7;

        // Each level is a list because one level can carry more than one boss.
        private readonly Dictionary<Boss, SortedDictionary<int, List<(Boss Boss, int Kills)>>> table;

        /// <summary>
        /// Keeps the given dictionary itself, not a copy; Parse relies on this by creating the
        /// instance first and filling the same dictionary afterwards.
        /// </summary>
        private PowerRequirements(Dictionary<Boss, SortedDictionary<int, List<(Boss Boss, int Kills)>>> table)
        {
            this.table = table;
        }

        /// <summary>
        /// Array position n becomes level n+1, so for Eikthyr level 1 needs one Eikthyr kill, level
        /// 2 one TheElder kill and level 3 one Bonemass kill; entries that share a source line are
        /// still separate levels.
        /// </summary>
        public static PowerRequirements Defaults { get; } = Build(new Dictionary<Boss, (Boss, int)[]>
        {
            [Boss.Eikthyr] = new[]
            {
                (Boss.Eikthyr, 1),
                (Boss.TheElder, 1),
                (Boss.Bonemass, 1), (Boss.Moder, 1),
                (Boss.Yagluth, 1), (Boss.Queen, 1), (Boss.Fader, 1),
            },
            [Boss.TheElder] = new[]
            {
                (Boss.TheElder, 1),
                (Boss.Bonemass, 1), (Boss.Moder, 1),
                (Boss.Yagluth, 1), (Boss.Queen, 1), (Boss.Fader, 1),
                (Boss.TheElder, 2),
            },
            [Boss.Bonemass] = new[]
            {
                (Boss.Bonemass, 1),
                (Boss.Moder, 1),
                (Boss.Yagluth, 1), (Boss.Queen, 1), (Boss.Fader, 1),
                (Boss.Bonemass, 2),
                (Boss.Fader, 2),
            },
            [Boss.Moder] = new[]
            {
                (Boss.Moder, 1),
                (Boss.Yagluth, 1), (Boss.Queen, 1), (Boss.Fader, 1),
                (Boss.Moder, 2),
                (Boss.Fader, 2),
                (Boss.Moder, 3),
            },
            [Boss.Yagluth] = new[]
            {
                (Boss.Yagluth, 1),
                (Boss.Queen, 1), (Boss.Fader, 1),
                (Boss.Yagluth, 2),
                (Boss.Fader, 2),
                (Boss.Yagluth, 3),
                (Boss.Fader, 3),
            },
            [Boss.Queen] = new[]
            {
                (Boss.Queen, 1),
                (Boss.Fader, 1),
                (Boss.Queen, 2),
                (Boss.Fader, 2),
                (Boss.Queen, 3),
                (Boss.Fader, 3),
                (Boss.Queen, 4),
            },
            [Boss.Fader] = new[]
            {
                (Boss.Fader, 1),
                (Boss.Fader, 2), (Boss.Fader, 3), (Boss.Fader, 4), (Boss.Fader, 5), (Boss.Fader, 6), (Boss.Fader, 7),
            },
            [Boss.Kall] = new[]
            {
                (Boss.Kall, 1),
                (Boss.Kall, 2), (Boss.Kall, 3), (Boss.Kall, 4), (Boss.Kall, 5), (Boss.Kall, 6), (Boss.Kall, 7),
            },
        });

        // Powers a file may not know yet: when it omits them, they
        // keep their default ladder.
        private static readonly Boss[] LaterPowers = { Boss.Kall };

        // Requirements on registered bosses that have no enum member,
        // kept by name, per power and level.
        private readonly Dictionary<Boss, SortedDictionary<int, List<(string Boss, int Kills)>>> additional
            = new Dictionary<Boss, SortedDictionary<int, List<(string Boss, int Kills)>>>();

        /// <summary>
        /// Turns each power's array into a ladder with one single-entry list per level, numbered
        /// from 1 in array order; the extra-name table of the result stays empty.
        /// </summary>
        private static PowerRequirements Build(Dictionary<Boss, (Boss, int)[]> levels)
        {
            var table = new Dictionary<Boss, SortedDictionary<int, List<(Boss Boss, int Kills)>>>();
            foreach (var kv in levels)
            {
                var ladder = new SortedDictionary<int, List<(Boss Boss, int Kills)>>();
                for (int i = 0; i < kv.Value.Length; i++)
                    ladder[i + 1] = new List<(Boss Boss, int Kills)> { kv.Value[i] };
                table[kv.Key] = ladder;
            }
            return new PowerRequirements(table);
        }

        /// <summary>
        /// With no registered names, every requirement boss that the catalog does not know is
        /// reported as an error.
        /// </summary>
        public static PowerRequirements Parse(string text, out List<string> errors)
            => Parse(text, Array.Empty<string>(), out errors);

        // `registeredBosses` is the set of names The Wolf Saga
        // registered at startup. Those, and only those, are allowed as
        // common requirements without their own entry.
        public static PowerRequirements Parse(
            string text,
            IEnumerable<string> registeredBosses,
            out List<string> errors)
        {
            errors = new List<string>();
            // The same errors list is handed to MiniYaml.Parse, so the caller gets a single list
            // for the whole read.
            var root = MiniYaml.Parse(text, errors);
            var table = new Dictionary<Boss, SortedDictionary<int, List<(Boss Boss, int Kills)>>>();
            // Created before the loop so its extra-name table can be filled while reading; the
            // ladders go into table, which this instance already holds.
            var result = new PowerRequirements(table);
            // A null set counts as empty, and names match ordinally, so case must agree exactly.
            var registered = new HashSet<string>(registeredBosses ?? Array.Empty<string>(), StringComparer.Ordinal);

            foreach (var entry in root.Entries)
            {
                // Only the exact name that PowerCatalog.Name returns for the parsed power is
                // accepted; any other spelling TryParse might take is reported as unknown.
                if (!PowerCatalog.TryParse(entry.Key, out var power) ||
                    entry.Key != PowerCatalog.Name(power))
                {
                    errors.Add($"line {entry.Line}: unknown power '{entry.Key}'");
                    continue;
                }

                // A power listed twice shares one ladder, so a level repeated later replaces the
                // earlier one.
                if (!table.TryGetValue(power, out var ladder))
                    table[power] = ladder = new SortedDictionary<int, List<(Boss Boss, int Kills)>>();

                foreach (var levelEntry in entry.Value.Entries)
                {
                    // NumberStyles.None takes digits only, so '+3', ' 3' or '3.0' fail here, as do
                    // 0 and anything above MaxLevels.
                    if (!int.TryParse(levelEntry.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var level) ||
                        level < 1 || level > MaxLevels)
                    {
                        errors.Add($"line {levelEntry.Line}: {power} level must be 1 to {MaxLevels}, got '{levelEntry.Key}'");
                        continue;
                    }

                    // A level given again drops the registered bosses of the earlier one too.
                    if (result.additional.TryGetValue(power, out var earlier))
                        earlier.Remove(level);
                    // Built fresh for each level and stored whole at the end, replacing any
                    // earlier list for that level; refused requirements are skipped, so a level
                    // whose entries were all refused is stored empty and then counts as met.
                    var needs = new List<(Boss Boss, int Kills)>();
                    foreach (var reqEntry in levelEntry.Value.Entries)
                    {
                        // The same exact-name check as for powers; a name that fails it is either
                        // a registered extra boss or an error.
                        if (!PowerCatalog.TryParse(reqEntry.Key, out var boss) || reqEntry.Key != PowerCatalog.Name(boss))
                        {
                            // A boss nobody has registered is refused,
                            // with the bosses that are named: a typo
                            // there would strand a mastery level.
                            if (registered.Contains(reqEntry.Key) &&
                                int.TryParse(reqEntry.Value.Scalar, NumberStyles.None, CultureInfo.InvariantCulture, out var extraKills) &&
                                extraKills >= 0)
                            {
                                // Extra names go, in file order, to the power's extra-name table
                                // under this level and never into needs.
                                if (!result.additional.TryGetValue(power, out var extra))
                                    result.additional[power] = extra = new SortedDictionary<int, List<(string Boss, int Kills)>>();
                                if (!extra.TryGetValue(level, out var bosses))
                                    extra[level] = bosses = new List<(string Boss, int Kills)>();
                                bosses.Add((reqEntry.Key, extraKills));
                                continue;
                            }
                            // Reached by unregistered names and also by registered names whose
                            // kill count is not a non-negative whole number, so both are reported
                            // as an unknown boss.
                            errors.Add($"line {levelEntry.Line}: {power} level {level}: unknown boss '{reqEntry.Key}'");
                            continue;
                        }
                        // Zero kills is allowed and always met; signs, spaces and decimals fail
                        // NumberStyles.None.
                        if (!int.TryParse(reqEntry.Value.Scalar, NumberStyles.None, CultureInfo.InvariantCulture, out var kills) || kills < 0)
                        {
                            errors.Add($"line {levelEntry.Line}: {power} level {level}: {boss} needs a whole number of kills");
                            continue;
                        }
                        needs.Add((boss, kills));
                    }
                    ladder[level] = needs;
                }
            }

            // Only powers in LaterPowers fall back to their default ladder, copied with lists of
            // its own so nothing is shared with Defaults; any other power the file leaves out gets
            // no ladder, and Level then reports each of its levels as empty.
            foreach (var power in LaterPowers)
                if (!table.ContainsKey(power))
                    table[power] = new SortedDictionary<int, List<(Boss Boss, int Kills)>>(Defaults.table[power].ToDictionary(p => p.Key, p => p.Value.ToList()));

            return result;
        }

        /// <summary>
        /// A missing power and a missing level both give an empty list, which Mastery treats as met
        /// and Needed as asking nothing.
        /// </summary>
        private IReadOnlyList<(Boss Boss, int Kills)> Level(Boss power, int level)
            => table.TryGetValue(power, out var ladder) && ladder.TryGetValue(level, out var needs)
                ? needs : (IReadOnlyList<(Boss Boss, int Kills)>)Array.Empty<(Boss Boss, int Kills)>();

        // "Eikthyr 3, TheElder 2": one level's requirements, the
        // named bosses first.
        public string Describe(Boss power, int level)
        {
            // Enum-keyed requirements come first in stored order, then extra names in file order;
            // with neither, the result is an empty string.
            var bosses = Level(power, level).Select(n => $"{PowerCatalog.Name(n.Boss)} {n.Kills.ToString(CultureInfo.InvariantCulture)}");
            var other = additional.TryGetValue(power, out var levels) && levels.TryGetValue(level, out var extra)
                ? extra.Select(n => $"{n.Boss} {n.Kills.ToString(CultureInfo.InvariantCulture)}")
                : Array.Empty<string>();
            return string.Join(", ", bosses.Concat(other));
        }

        // What is still missing, by boss name, for `power` to reach
        // `level` with the kills given.
        public IReadOnlyDictionary<string, int> NeededNamed(Boss power, int level, IReadOnlyDictionary<string, int> kills)
        {
            // Per boss name, keeps the highest count any level from 1 to level asks for, not the
            // sum: the default Queen ladder to level 5 gives Queen 3 and Fader 2, so kills of
            // Queen 1 leave Queen 2 and Fader 2 missing.
            var totals = new Dictionary<string, int>();
            // A level of 0 or below skips the loop and yields an empty result.
            for (int l = 1; l <= Math.Min(MaxLevels, level); l++)
            {
                foreach (var n in Level(power, l))
                {
                    var name = PowerCatalog.Name(n.Boss);
                    totals[name] = Math.Max(totals.TryGetValue(name, out var t) ? t : 0, n.Kills);
                }
                // Registered extra names join the same totals under their own names.
                if (additional.TryGetValue(power, out var levels) && levels.TryGetValue(l, out var extra))
                    foreach (var n in extra)
                        totals[n.Boss] = Math.Max(totals.TryGetValue(n.Boss, out var t) ? t : 0, n.Kills);
            }
            // Names absent from kills count as zero; bosses already at or past their total are
            // dropped.
            return totals.Select(p => new KeyValuePair<string, int>(p.Key, p.Value - (kills.TryGetValue(p.Key, out var have) ? have : 0)))
                .Where(p => p.Value > 0).ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>
        /// A null dictionary or an absent boss counts as zero kills.
        /// </summary>
        private static int Have(IReadOnlyDictionary<Boss, int>? kills, Boss boss)
            => kills != null && kills.TryGetValue(boss, out var n) ? n : 0;

        /// <summary>
        /// Returns how many levels in a row, from 1, are fully met: with the default Eikthyr ladder
        /// and kills Eikthyr 1, TheElder 0, level 1 passes and level 2 fails, giving 1. Only
        /// enum-keyed requirements are checked; the extra-name table is ignored here.
        /// </summary>
        public int Mastery(Boss power, IReadOnlyDictionary<Boss, int> kills, int levelCount)
        {
            // levelCount is clamped to 0..MaxLevels; with 0 the loop does not run and 0 is
            // returned.
            int count = Math.Min(MaxLevels, Math.Max(0, levelCount));
            for (int level = 1; level <= count; level++)
                if (Level(power, level).Any(n => Have(kills, n.Boss) < n.Kills))
                    return level - 1;
            return count;
        }

        // Name-keyed counterpart of Mastery: the kills may count bosses
        // this build's enum has no member for.
        public int MasteryNamed(Boss power, IReadOnlyDictionary<string, int> kills, int levelCount)
        {
            // Every enum member gets an entry, looked up by its catalog name and 0 when absent, so
            // Mastery sees the counts a Boss-keyed caller would pass.
            var counts = new Dictionary<Boss, int>();
            foreach (Boss b in Enum.GetValues(typeof(Boss)))
                counts[b] = kills.TryGetValue(PowerCatalog.Name(b), out var n) ? n : 0;
            var level = Mastery(power, counts, levelCount);
            // Extra-name levels come in ascending order, so the first unmet one at or below the
            // enum result decides: a Mastery of 5 with an unmet extra requirement at level 3 gives
            // 2.
            if (additional.TryGetValue(power, out var levels))
                foreach (var kv in levels)
                    if (kv.Key <= level && kv.Value.Any(n => (kills.TryGetValue(n.Boss, out var have) ? have : 0) < n.Kills))
                        return kv.Key - 1;
            return level;
        }

        /// <summary>
        /// Boss-keyed counterpart of NeededNamed, with the same highest-count-per-boss totals, but
        /// extra names are left out and entries are sorted by enum value before the dictionary is
        /// built.
        /// </summary>
        public IReadOnlyDictionary<Boss, int> Needed(Boss power, int level, IReadOnlyDictionary<Boss, int> kills)
        {
            var totals = new Dictionary<Boss, int>();
            for (int l = 1; l <= Math.Min(MaxLevels, level); l++)
                foreach (var (boss, count) in Level(power, l))
                    totals[boss] = Math.Max(totals.TryGetValue(boss, out var t) ? t : 0, count);

            return totals
                .Select(p => (boss: p.Key, left: p.Value - Have(kills, p.Key)))
                .Where(p => p.left > 0)
                .OrderBy(p => p.boss)
                .ToDictionary(p => p.boss, p => p.left);
        }

        // "Eikthyr 2, TheElder 1".
        public static string Format(IReadOnlyDictionary<Boss, int> counts)
            => string.Join(", ", (counts ?? new Dictionary<Boss, int>())
                .Where(p => p.Value > 0)
                .OrderBy(p => p.Key)
                .Select(p => $"{PowerCatalog.Name(p.Key)} {p.Value.ToString(CultureInfo.InvariantCulture)}"));
    }
}
