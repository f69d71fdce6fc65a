namespace ZalraRia.Saga.Runtime.Adopted.Grindstone {
    using System.Runtime.CompilerServices;
    using UnityEngine;

    /// <summary>What a foraged item is worth in Experience.</summary>
    public sealed class ForageEntry {
        public ForageEntry(string item, float experience) {
            Item = item;
            Experience = experience;
        }

        /// <summary>Item prefab the node hands out.</summary>
        public string Item { get; }

        public float Experience { get; }
    }

    /// <summary>Classification of forageable nodes: wild pickables only, with table-driven
    /// values.</summary>
    public static class Forage {
        public const string PlantedKey = "meadworks.pickable.planted";
        /// <summary>
        /// Hashed once and reused for every ZDO lookup of the marker.
        /// </summary>
        private static readonly int plantedHash = PlantedKey.GetStableHashCode();
        /// <summary>
        /// Entries go away with their Pickable, so the cache needs no explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Pickable, Known> known = new ConditionalWeakTable<Pickable, Known>();

        /// <summary>The cached crop flag and item prefab name of a pickable.</summary>
        private sealed class Known {
            public bool Crop;
            public string Item;
        }

        /// <summary>The node's forage entry — null for crops or with the skill off. The crop
        /// flag and item name are cached per pickable; the entry lookup is not.</summary>
        public static ForageEntry Of(Pickable pickable) {
            if (!ForagingSkill.Active || pickable == null || pickable.m_itemPrefab == null) {
                return null;
            }

            // Computed on first lookup and never refreshed. A later change to m_itemPrefab is not
            // seen through the cached name.
            Known cached = known.GetValue(pickable, instance => new Known {
                Crop = Crops.IsCrop(instance),
                Item = instance.m_itemPrefab.name
            });
            if (cached.Crop) {
                return null;
            }

            // Looked up on every call, so table changes still apply to cached nodes.
            return ForageFile.Find(cached.Item);
        }

        /// <summary>A valid, enabled pickable that is not yet picked.</summary>
        public static bool CanPick(Pickable pickable) {
            return pickable != null && pickable.m_nview != null && pickable.m_nview.IsValid() && pickable.m_enabled != 0 && !pickable.m_picked;
        }

        /// <summary>Whether the node was planted by hand — its creator ZDO stamp or the
        /// Meadworks planted marker.</summary>
        public static bool IsPlanted(Pickable pickable) {
            ZDO zdo = pickable != null && pickable.m_nview != null && pickable.m_nview.IsValid() ? pickable.m_nview.GetZDO() : null;
            // Either the marker or any non-zero creator counts as planted. A node with neither, or
            // with no valid ZDO, counts as wild.
            return zdo != null && (zdo.GetBool(plantedHash, false) || zdo.GetLong(ZDOVars.s_creator, 0L) != 0L);
        }

        /// <summary>The item's localized display name.</summary>
        public static string ItemName(Pickable pickable) {
            string name = pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
            if (string.IsNullOrEmpty(name)) {
                // Falls back to the prefab name, and to an empty string when there is no prefab.
                return pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.name : "";
            }
            // Without a Localization instance the raw name token is returned.
            return global::Localization.instance == null ? name : global::Localization.instance.Localize(name);
        }
    }
}
