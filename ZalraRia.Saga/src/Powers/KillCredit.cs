/*
 * Keeps immutable per-boss kill counters serialized as "Boss:count" text, along with helpers that
 * decide which players get credit for a kill. Each KillCounts change copies the dictionary into a
 * new instance. Text leaves out zero counts and sorts by boss. KillCredit.Eligible filters players
 * by liveness and squared distance, and Seed fills in counts that are missing. BossKillRules
 * reduces the server and client checks to single booleans.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Saga.Powers
{
    /// <summary>Per-Resonant counts. These are character state and are intentionally unrelated to Beacon.</summary>
    public sealed class KillCounts
    {
        public const string Key = "saga.powers.kills";
        public const string SeededKey = "saga.powers.seeded";
        public const string SeededKallKey = "saga.powers.seeded.kall";
        private readonly Dictionary<Boss, int> counts;
        private KillCounts(Dictionary<Boss, int> counts) { this.counts = counts; }
        /// <summary>
        /// Each access builds a new empty instance.
        /// </summary>
        public static KillCounts Empty { get { return new KillCounts(new Dictionary<Boss, int>()); } }
        public IReadOnlyDictionary<Boss,int> Values { get { return counts; } }
        /// <summary>
        /// A boss with no entry counts as 0.
        /// </summary>
        public int Of(Boss boss) => counts.TryGetValue(boss, out int value) ? value : 0;
        /// <summary>
        /// Entries are ordered by the Boss key. Counts use invariant formatting, and boss names use
        /// ToString.
        /// </summary>
        public string Text
        {
            get
            {
                // Zero must not survive a reset. Otherwise a worldwide reset leaves a lifetimes-only list behind.
                return string.Join(",", counts.Where(p => p.Value > 0).OrderBy(p => p.Key)
                    .Select(p => p.Key.ToString() + ":" + p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
        }
        public KillCounts Add(Boss boss, int amount)
        {
            // Zero is allowed and stores an explicit 0, which Text then leaves out.
            if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
            counts.TryGetValue(boss, out int old);
            // The sum is done in long and saturates, so an old value of int.MaxValue - 1 plus 5
            // stays at int.MaxValue.
            var next = new Dictionary<Boss, int>(counts); next[boss] = (int)Math.Min(int.MaxValue, old + (long)amount);
            return new KillCounts(next);
        }
        public KillCounts Reset(Boss boss)
        {
            // Removes the entry outright, so Of returns 0 afterwards.
            var next = new Dictionary<Boss, int>(counts); next.Remove(boss); return new KillCounts(next);
        }
        public KillCounts ResetAll() => Empty;
        public static KillCounts Read(string text)
        {
            var result = new Dictionary<Boss, int>();
            // A token needs exactly one colon. If a boss repeats, its later value overwrites the
            // earlier one.
            foreach (var token in (text ?? "").Split(','))
            {
                var parts = token.Trim().Split(':');
                // Reject signs and whitespace from hand-edited saves; netting can never go below zero.
                if (parts.Length == 2 && PowerCatalog.TryParse(parts[0], out Boss boss) &&
                    int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out int count) && count >= 0)
                    result[boss] = count;
            }
            return new KillCounts(result);
        }
    }

    /// <summary>
    /// Per-player input for Eligible: an id, a position, and whether the player is alive and
    /// loaded.
    /// </summary>
    public readonly struct CreditCandidate
    {
        public CreditCandidate(long id, float x, float y, float z, bool aliveAndLoaded)
        { Id = id; X = x; Y = y; Z = z; AliveAndLoaded = aliveAndLoaded; }
        public long Id { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public bool AliveAndLoaded { get; }
    }

    public static class KillCredit
    {
        /// <summary>Zero means infinite, preserving BossProgression's range-setting convention.</summary>
        public static IReadOnlyList<long> Eligible(float x, float y, float z, float range,
            IEnumerable<CreditCandidate> players)
        {
            // Differences are squared in double, but the bound range * range stays float. A
            // negative range excludes everyone. With the origin at zero and range 5, a player at
            // (3,4,0) gives 25 <= 25 and is included. Ids are deduplicated.
            return players.Where(p => p.AliveAndLoaded && (range == 0f || (range > 0f &&
                ((double)p.X - x) * (p.X - x) + ((double)p.Y - y) * (p.Y - y) +
                ((double)p.Z - z) * (p.Z - z) <= range * range))).Select(p => p.Id).Distinct().ToArray();
        }

        /// <summary>Preserve newer character counts; legacy seed can add only missing Resonants.</summary>
        public static KillCounts Seed(KillCounts existing, IEnumerable<Boss> defeated)
        {
            var result = existing;
            // Only bosses at 0 receive 1, and existing counts are untouched. For example, {X:3}
            // with defeated [X,Y,Y] becomes {X:3,Y:1}.
            foreach (var boss in defeated.Distinct())
                if (result.Of(boss) == 0) result = result.Add(boss, 1);
            return result;
        }
    }

    public static class BossKillRules
    {
        /// <summary>
        /// Every one of the four conditions must hold. Each side checks its own set.
        /// </summary>
        public static bool ServerAccepts(bool senderOwnsBoss, bool knownPrefab, bool dead, bool first)
            => senderOwnsBoss && knownPrefab && dead && first;
        public static bool ClientAccepts(bool senderIsServer, bool knownBoss, bool inRange, bool first)
            => senderIsServer && knownBoss && inRange && first;
    }
}
