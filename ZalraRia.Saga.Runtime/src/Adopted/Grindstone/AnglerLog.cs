using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Saga.Core
{
    /// <summary>
    /// The angler's log, read side: per species, the fish levels caught, the record weight and
    /// that record fish's level. Kept in the player's custom data under <see cref="Key"/> as
    /// entries "species:levels:kg:level" joined by ';', where levels is a bit set with bit n - 1
    /// for level n; for example "Fish1:5:2.4:3" is levels 1 and 3 with a 2.4 kg record at level 3.
    /// </summary>
    public static class AnglerLog
    {
        public const string Key = "saga.angler_log";

        /// <summary>Malformed entries are skipped; a later entry of a species does not hide the first.</summary>
        private static string[] Entry(Player player, string species)
        {
            if (player == null || !player.m_customData.TryGetValue(Key, out string record)) return null;
            return (record ?? "").Split(';').Select(entry => entry.Split(':')).FirstOrDefault(fields => fields.Length == 4 && fields[0] == species);
        }

        /// <summary>The bit set of levels caught; 0 for a species never caught.</summary>
        public static int Levels(Player player, string species)
        {
            string[] fields = Entry(player, species);
            return fields != null && int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out int levels) ? levels : 0;
        }

        /// <summary>The levels a bit set holds, lowest first: 5 gives 1, 3.</summary>
        public static IEnumerable<int> LevelsIn(int levels)
        {
            for (int level = 1; level <= 31; level++)
                if ((levels & (1 << (level - 1))) != 0) yield return level;
        }

        /// <summary>The record fish; false when the species has no record weight above 0.</summary>
        public static bool Best(Player player, string species, out float kg, out int level)
        {
            string[] fields = Entry(player, species);
            kg = 0f;
            level = 0;
            return fields != null && float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out kg) && kg > 0f
                && int.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out level);
        }

        /// <summary>The species with at least one level caught, each counted once.</summary>
        public static int SpeciesCount(Player player)
        {
            if (player == null || !player.m_customData.TryGetValue(Key, out string record)) return 0;
            return (record ?? "").Split(';').Select(entry => entry.Split(':')[0]).Where(species => species.Length > 0).Distinct().Count(species => Levels(player, species) > 0);
        }
    }

    public static class FishInfo
    {
        /// <summary>The item prefabs that are fish: those carrying a Fish, in the item database's order.</summary>
        public static IReadOnlyList<GameObject> Species()
        {
            if (ObjectDB.instance == null) return Array.Empty<GameObject>();
            return ObjectDB.instance.m_items.Where(prefab => prefab != null && prefab.GetComponent<Fish>() != null && prefab.GetComponent<ItemDrop>() != null).ToArray();
        }

        /// <summary>Without a Localization instance the text is returned as it is.</summary>
        public static string Localize(string text) => Localization.instance == null ? text : Localization.instance.Localize(text);
    }
}
