namespace ZalraRia.Saga.Runtime.Adopted.Grindstone {
    using System;
    using UnityEngine;

    /// <summary>Per-character list of foraged item types, kept in the player's custom
    /// data.</summary>
    public static class ForageDiscovery {
        private const char Separator = ',';

        /// <summary>The player already picked up at least one of this item type.</summary>
        public static bool HasPicked(Player player, string item) {
            if (player == null || string.IsNullOrEmpty(item) || !player.m_customData.TryGetValue("saga.foraged", out string list)) {
                return false;
            }
            // Matches whole entries only, and a stored null counts as an empty list.
            return Array.IndexOf((list ?? "").Split(Separator), item) >= 0;
        }

        /// <summary>Adds the item type to the player's value bag, true only on the first
        /// pickup. A name containing the delimiter would break the split, which the guard
        /// turns into a plain non-record.</summary>
        public static bool TryRecord(Player player, string item) {
            // Names already listed are never appended again, so the list holds no duplicates.
            if (player == null || string.IsNullOrEmpty(item) || item.IndexOf(Separator) >= 0 || HasPicked(player, item)) {
                return false;
            }
            player.m_customData.TryGetValue("saga.foraged", out string list);
            // Recording "A" and then "B" stores "A,B".
            player.m_customData["saga.foraged"] = string.IsNullOrEmpty(list) ? item : list + Separator + item;
            return true;
        }
    }
}
