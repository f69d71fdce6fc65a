namespace ZalraRia.Saga.Runtime.Adopted.Grindstone {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using YamlConfig;
    using ZalraRia.Saga.Conversion;

    /// <summary>The forage worth table, read from the Forage data family
    /// (<c>Saga.Forage*.yml</c>): what each wild pick's item is worth in Experience.</summary>
    public static class ForageFile {
        /// <summary>The plainest table that works: the game's wild plant picks, each worth
        /// 1.</summary>
        public const string Default = "# Foraging experience worth of each wild pick, by item prefab name.\n"
            + "Blueberries: 1\nCloudberry: 1\nDandelion: 1\nMushroom: 1\nMushroomBlue: 1\nMushroomYellow: 1\nRaspberry: 1\nThistle: 1\n";

        /// <summary>Empty until the family's files were first read and applied.</summary>
        private static Dictionary<string, ForageEntry> table = new Dictionary<string, ForageEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The item's entry, or null when the table does not list it.</summary>
        public static ForageEntry Find(string item) {
            return item != null && table.TryGetValue(item, out ForageEntry entry) ? entry : null;
        }

        /// <summary>The family for NativeData; an applied table replaces the one before.</summary>
        public static YamlFileSet Set() {
            return new YamlFileSet("Saga.Forage*.yml", "saga.forage", () => new ForageTable(), model => table = ((ForageTable)model).Entries) {
                DefaultContent = Default
            };
        }
    }

    /// <summary>The table's YAML: one "Item: worth" entry per item, a later layer's entry
    /// replacing an earlier one's.</summary>
    public sealed class ForageTable : YamlModel {
        public readonly Dictionary<string, ForageEntry> Entries = new Dictionary<string, ForageEntry>(StringComparer.OrdinalIgnoreCase);

        protected override void Read(YamlNode root, List<string> errors) {
            foreach (YamlEntry entry in root.Entries) {
                // A worth must be a finite number of 0 or more; a map or a word is refused.
                if (entry.Value.IsMap || !float.TryParse(entry.Value.Scalar, NumberStyles.Float, CultureInfo.InvariantCulture, out float worth) || !float.IsFinite(worth) || worth < 0f) {
                    errors.Add("line " + entry.Line + ": " + entry.Key + " needs a worth of 0 or more");
                    continue;
                }
                Entries[entry.Key] = new ForageEntry(entry.Key, worth);
            }
        }
    }

    /// <summary>Crops are farmed, not foraged: what a plant sown on cultivated ground grows
    /// into.</summary>
    public static class Crops {
        public static bool IsCrop(Pickable pickable) {
            if (pickable == null || ZNetScene.instance == null) {
                return false;
            }
            string name = Utils.GetPrefabName(pickable.gameObject);
            // Planted berries and mushrooms need no cultivated ground, so they stay forage.
            return ZNetScene.instance.m_prefabs.Select(prefab => prefab != null ? prefab.GetComponent<Plant>() : null)
                .Any(plant => plant != null && plant.m_needCultivatedGround && plant.m_grownPrefabs.Any(grown => grown != null && grown.name == name));
        }
    }
}
