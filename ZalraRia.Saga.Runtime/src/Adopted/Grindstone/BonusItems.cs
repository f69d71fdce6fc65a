namespace ZalraRia.Saga.Runtime.Adopted.Grindstone {
    using UnityEngine;

    /// <summary>Adds a skill-rolled chance to receive the species' m_extraDrops loot on a
    /// catch, temporarily raising the prefab drop table during the vanilla roll.</summary>
    public static class BonusItems {
        /// <summary>Raises the species drop table's rolled chance — and maximum at the top of
        /// the progression — while vanilla DoCatch samples it. Legendary catches get the bonus
        /// outright; the table is Restored right after the vanilla roll.</summary>
        public static void Prepare(CatchInfo info) {
            DropTable bonus = info.Fish.m_extraDrops;
            if (bonus == null || bonus.IsEmpty()) {
                return;
            }

            // The original chance and maximum are saved before the table is changed. Without a
            // matching Restore, every later roll on this table keeps the raised values.
            info.BonusTable = bonus;
            info.BonusChance = bonus.m_dropChance;
            info.BonusMax = bonus.m_dropMax;
            float level = FishSkill.Of(info.Player);
            // Mathf.Lerp clamps the factor to [0, 1]. For example, a base of 0.1, a target of 0.5
            // and a factor of 0.5 give 0.3.
            float chance = Mathf.Lerp(bonus.m_dropChance, FishSkill.Percent(FishingCatchSettings.BonusItemChanceAt100.Value), FishSkill.Factor(level));
            // Max keeps a table whose own chance is already higher from being lowered.
            bonus.m_dropChance = info.Legendary ? 1f : Mathf.Max(bonus.m_dropChance, chance);
            if (info.Legendary || FishSkill.Reached(level, FishingCatchSettings.DoubleBonusLevel.Value)) {
                // Leaves room for one item above the minimum, so min 1 and max 1 become max 2.
                bonus.m_dropMax = Mathf.Max(bonus.m_dropMax, bonus.m_dropMin + 1);
            }
        }

        /// <summary>Returns the species drop table to its pre-roll chances.</summary>
        public static void Restore(CatchInfo info) {
            if (info.BonusTable == null) {
                return;
            }

            info.BonusTable.m_dropChance = info.BonusChance;
            info.BonusTable.m_dropMax = info.BonusMax;
            // Clearing the reference makes a second Restore do nothing.
            info.BonusTable = null;
        }
    }
}
