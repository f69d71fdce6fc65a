/*
 * Tracks the best whole-number base level reached for each skill id, stores it as sorted
 * "id:level" text in a string dictionary, and derives a rate factor from it. Load merges the saga
 * key, a one-time legacy import with id remapping, and the current levels, then writes both keys
 * back. Note only ever raises a stored best. RecoveryProviders keeps one disposable registration
 * per wanted skill id and disposes the ones no longer wanted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Saga.Progression
{
    /// <summary>Durable saga.* best bases for the recovery that Grindstone owns elsewhere.</summary>
    public sealed class SkillRecovery
    {
        public const string Key = "saga.best_levels";
        public const string ImportKey = "saga.imported.best_levels";
        /// <summary>
        /// Maps skill id to its best base level, from 1 to 100. A level of 0 is never stored,
        /// because Note needs it to exceed the default of 0.
        /// </summary>
        private readonly Dictionary<int, int> best = new Dictionary<int, int>();

        /// <summary>Imports the legacy Store key exactly once per character, then persists saga.*.</summary>
        public static SkillRecovery Load(IDictionary<string, string> data, IEnumerable<KeyValuePair<int, float>> current,
            IReadOnlyDictionary<int, int> aliases)
        {
            var recovery = new SkillRecovery();
            // If Merge throws FormatException on oversized text, the exception leaves Load before
            // anything is written back to data.
            if (data.TryGetValue(Key, out var text))
                recovery.Merge(text);
            // The legacy key is read only while ImportKey is absent, and its ids are remapped
            // through aliases.
            if (!data.ContainsKey(ImportKey) && data.TryGetValue("grindstone_best_levels", out text))
                recovery.Merge(text, aliases);
            // Current levels can raise the stored bests.
            foreach (var skill in current)
                recovery.Note(skill.Key, skill.Value);
            data[Key] = recovery.Save();
            // The marker is set even when no legacy key existed, so later loads never import.
            data[ImportKey] = "1";
            return recovery;
        }

        public int Best(int skill) => best.TryGetValue(skill, out var level) ? level : 0;

        public static int Base(float level)
        {
            // Truncates and clamps, so 57.9 becomes 57, 150 becomes 100, and NaN or a negative
            // level becomes 0.
            return float.IsNaN(level) || float.IsInfinity(level)
                ? 0 : (int)Math.Max(0, Math.Min(100, level));
        }

        public bool Note(int skill, float level)
        {
            int value = Base(level);
            // Ids at or below 0 and id 999 are rejected. Returns true only when a new best is
            // recorded.
            if (skill <= 0 || skill == 999 || value <= Best(skill))
                return false;
            best[skill] = value;
            return true;
        }
        public void Forget(int skill) => best.Remove(skill);
        public void ForgetAll() => best.Clear();

        public void Merge(string text, IReadOnlyDictionary<int, int> aliases = null)
        {
            // Text must not be null. Both size limits are checked before any entry is parsed.
            if (text.Length > 128 * 1024)
                throw new FormatException("Recovery history exceeds 128 KiB.");
            var entries = text.Split(',');
            if (entries.Length > 4096)
                throw new FormatException("Recovery history exceeds 4096 entries.");
            foreach (var entry in entries)
            {
                var parts = entry.Split(':');
                // Integer style allows a sign and surrounding whitespace. Negative levels fall to
                // 0 through Base and are not stored. Malformed entries are skipped without error.
                if (parts.Length == 2 && int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var skill) &&
                    int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int level))
                {
                    // The alias is applied before Note, so a remapped id still goes through the id
                    // checks.
                    if (aliases != null && aliases.TryGetValue(skill, out int replacement))
                        skill = replacement;
                    Note(skill, level);
                }
            }
        }

        public string Save()
        {
            // Sorting by id makes the same bests always produce the same text.
            return string.Join(",", best.OrderBy(p => p.Key)
                .Select(p => p.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                    p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        public static bool IsWeapon(int skill)
            => (skill >= 1 && skill <= 11 && skill != 6) || skill == 14;

        public float Rate(int skill, float storedLevel, int highestWeapon, bool catchUp, bool weaponSwitch)
        {
            int level = Base(storedLevel);
            // Catch-up takes precedence. With a stored level of 30 and a best of 45, the rate is
            // 2. Without catch-up, a weapon skill at 30 under a highest weapon of 40 with
            // switching on gets 1.5, and anything else gets 1.
            if (catchUp && level < Best(skill))
                return 2f;
            return weaponSwitch && IsWeapon(skill) && level < highestWeapon ? 1.5f : 1f;
        }
    }

    /// <summary>Reconciles the optional game-world provider with the current whole-hour bonus setting.</summary>
    public sealed class RecoveryProviders : IDisposable
    {
        private readonly Dictionary<int, IDisposable> owned = new Dictionary<int, IDisposable>();

        public void Reconcile(IEnumerable<int> skills, Func<int, IDisposable> register)
        {
            // Uses the same id filter as Note.
            var wanted = new HashSet<int>(skills.Where(id => id > 0 && id != 999));
            // The keys are copied first, so removing entries does not break the enumeration.
            foreach (var id in owned.Keys.Where(id => !wanted.Contains(id)).ToArray())
            { owned[id].Dispose(); owned.Remove(id); }
            // Only new ids are registered, so calling again with the same set registers nothing.
            foreach (var id in wanted)
                if (!owned.ContainsKey(id)) owned.Add(id, register(id));
        }

        public void Dispose()
        {
            // Clearing afterwards lets the instance be reconciled again.
            foreach (var provider in owned.Values) provider.Dispose();
            owned.Clear();
        }
    }
}
