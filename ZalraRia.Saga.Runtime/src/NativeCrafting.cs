/*
 * Adds Crafting perks to the local player through Harmony patches: a durability mark on newly
 * crafted equipment, a one-unit material refund roll per crafted batch, sturdier health on built
 * pieces, and one extra tier on workbench and forge. The DoCrafting prefix stores the crafter,
 * recipe, level and batch count in static fields and snapshots matching items already carried.
 * While that call runs, the RemoveItem patches record each material unit actually consumed. The
 * DoCrafting postfix then marks the new items and rolls the refunds, and Clear resets the shared
 * state in the postfix's finally block and in the finalizer, so nothing survives past one craft.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using ZalraRia.Saga.Skills;
using HarmonyLib;
using static Skills;

namespace ZalraRia.Saga.Runtime;
using Localization = global::Localization;

/// Native Crafting's Maker's Mark, Journeyman Bench and Thrifty Hands.
public static class NativeCrafting
{
    /// <summary>
    /// Per-craft state shared between the DoCrafting and RemoveItem patches; currentCrafter being
    /// null means no tracked craft is running, and RemoveMaterialPatch then records nothing.
    /// </summary>
    static Player currentCrafter;
    static Recipe currentRecipe;
    static string currentMarkName;
    static float currentLevel;
    /// <summary>
    /// Number of Thrifty rolls: the multi-craft amount when multi-crafting, otherwise 1.
    /// </summary>
    static int currentBatches;
    /// <summary>
    /// True only while Player.AddKnownStation runs (set by DiscoveryPatch), so StationLevelPatch
    /// leaves the station level unchanged during discovery.
    /// </summary>
    static bool discovering;
    /// <summary>
    /// Static, so the refund-drop warning is logged at most once while the process runs.
    /// </summary>
    static bool refundDropExceptionWarned;

    /// <summary>
    /// Owned requires the local, living player who owns a valid network view; the crafting saga
    /// must also be active.
    /// </summary>
    static bool Active(Player player) => NativeDodging.Owned(player) && NativeSaga.Active("crafting");

    static float Level(Player player) => CyribexSkills.EffectiveLevel(player, SkillType.Crafting);

    /// <summary>
    /// Success of the inventory add is judged by comparing counts before and after, so a throwing
    /// or partial AddItem simply falls through to dropping one unit on the ground.
    /// </summary>
    static bool Refund(Player player, ItemDrop prefab, int quality)
    {
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData data = prefab.m_itemData;
        int before = inventory.CountItems(data.m_shared.m_name, quality);
        try
        {
            inventory.AddItem(prefab.gameObject.name, 1, quality, data.m_variant, 0L, "");
        }
        catch
        {
        }

        if (inventory.CountItems(data.m_shared.m_name, quality) > before)
        {
            return true;
        }

        // The drop is built from a clone of the prefab's data, with stack 1, the requested quality
        // and the prefab as its drop prefab.
        ItemDrop.ItemData drop = data.Clone();
        drop.m_stack = 1;
        drop.m_quality = quality;
        drop.m_dropPrefab = prefab.gameObject;
        try
        {
            // The spawn point is one unit ahead of the player and one unit up.
            bool spawned = ItemDrop.DropItem(
                drop,
                1,
                player.transform.position + player.transform.forward + UnityEngine.Vector3.up,
                UnityEngine.Quaternion.identity) != null;
            // The full-inventory message is shown whether or not DropItem returned an object.
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return spawned;
        }
        catch (Exception error)
        {
            if (!refundDropExceptionWarned)
            {
                refundDropExceptionWarned = true;
                try
                {
                    NativeSaga.Log.LogWarning(
                        "Thrifty refund drop threw after spawn was requested; treating " +
                        "it as spawned: " + error.GetType().Name);
                }
                catch
                {
                }
            }

            // A throwing drop still returns true, so the caller still shows its saved message.
            return true;
        }
    }

    /// <summary>
    /// Called at the start of every DoCrafting prefix and again after the craft, so a craft that
    /// failed midway cannot leave a crafter or paid materials for later RemoveItem calls.
    /// </summary>
    static void Clear()
    {
        currentCrafter = null;
        currentRecipe = null;
        currentMarkName = null;
        currentLevel = 0;
        currentBatches = 0;
        beforeCrafting.Clear();
        paidMaterials.Clear();
    }

    /// <summary>
    /// Adds nothing unless the perks are active; the 25, 25 and 10 are fixed numbers handed to the
    /// formatter, and only the Journeyman line depends on the player's level.
    /// </summary>
    public static void Page(Player player, List<SkillPageLine> result)
    {
        if (!Active(player))
        {
            return;
        }

        float level = Level(player);
        result.Add(new SkillPageLine(SagaText.Format(
            "crafting_makers_mark", 25), false, "", ""));
        result.Add(new SkillPageLine(SagaText.Format(
            "crafting_sturdy_build", 25), false, "", ""));
        result.Add(new SkillPageLine(SagaText.Format(
            "crafting_thrifty", 10), false, "", ""));
        result.Add(new SkillPageLine(SagaText.Text(
            CraftingMarks.JourneymanUnlocked(level)
                ? "crafting_journeyman" : "crafting_journeyman_locked"), false, "", ""));
    }

    /// <summary>
    /// BuilderHash is the ZDO key holding the builder's level on a placed piece; the other two are
    /// compared with a ZDO's prefab hash.
    /// </summary>
    static readonly int BuilderHash = "grindstone_builder".GetStableHashCode();
    static readonly int WorkbenchHash = "piece_workbench".GetStableHashCode();
    static readonly int ForgeHash = "forge".GetStableHashCode();
    /// <summary>
    /// Items with the marked name that were already carried before the craft; any matching item not
    /// in this set afterwards counts as newly crafted.
    /// </summary>
    static readonly HashSet<ItemDrop.ItemData> beforeCrafting =
        new HashSet<ItemDrop.ItemData>();
    /// <summary>
    /// One entry per consumed unit, so a uniform random pick favours materials paid in larger
    /// amounts.
    /// </summary>
    static readonly List<(ItemDrop prefab, int quality)> paidMaterials =
        new List<(ItemDrop, int)>();

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    static class DoCraftingPatch
    {
        /// Capture the new-item boundary before Native Crafting consumes materials.
        [HarmonyPrefix]
        static void Prefix(InventoryGui __instance, Player player)
        {
            // Clears first, so that every early return leaves currentCrafter null and the craft
            // untracked.
            Clear();
            if (!Active(player) || __instance.m_craftRecipe == null
                || __instance.m_craftRecipe.m_item == null)
            {
                return;
            }

            CraftingStation station = player.GetCurrentCraftingStation();
            // Only stations whose skill is Crafting qualify.
            if (station == null || station.m_craftingSkill != SkillType.Crafting)
            {
                return;
            }

            float level = Level(player);
            // A level of zero or less turns off every crafting perk for this craft, including
            // Thrifty.
            if (level <= 0)
            {
                return;
            }

            currentCrafter = player;
            currentRecipe = __instance.m_craftRecipe;
            currentLevel = level;
            currentBatches = __instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1;
            ItemDrop.ItemData item = currentRecipe.m_item.m_itemData;
            // Only equipable items that use durability get a mark; for other items currentMarkName
            // stays null and only Thrifty applies.
            if (item?.m_shared != null && item.m_shared.m_useDurability && item.IsEquipable())
            {
                currentMarkName = item.m_shared.m_name;
                // Snapshot of existing copies taken before materials are removed and the item is
                // added.
                foreach (ItemDrop.ItemData candidate in player.GetInventory().GetAllItems())
                {
                    if (candidate.m_shared.m_name == currentMarkName)
                    {
                        beforeCrafting.Add(candidate);
                    }
                }
            }
        }

        /// After the item has been staged, overwrite the Maker's Mark with the
        /// maker's current exact level and repair the returned item to the
        /// thereby changed maximum.
        [HarmonyPostfix]
        [HarmonyPriority(200)]
        static void Postfix()
        {
            // Harmony priority 200 is below Normal, so this postfix runs after postfixes at
            // default priority.
            try
            {
            if (currentCrafter == null)
            {
                return;
            }

            Player player = currentCrafter;
            if (currentMarkName != null)
            {
                // Marks each matching item that was not carried before the craft with the current
                // level.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    if (item.m_shared.m_name == currentMarkName
                        && !beforeCrafting.Contains(item))
                    {
                        item.m_customData = CraftingMarks.WithMakerLevel(
                            item.m_customData, currentLevel);
                        // The mark raises GetMaxDurability through DurabilityPatch, so durability
                        // is reset to the raised maximum.
                        item.m_durability = item.GetMaxDurability();
                    }
                }
            }

            // Skips Thrifty when no material was recorded as paid or the level gives no chance.
            if (paidMaterials.Count > 0
                && CraftingMarks.ThriftyChance(currentLevel) > 0)
            {
                // Each batch rolls on its own and a success refunds exactly one unit, so three
                // batches give at most three units back.
                for (int batch = 0; batch < currentBatches; batch++)
                {
                    if (!CraftingMarks.RollThrifty(currentLevel, UnityEngine.Random.value))
                    {
                        continue;
                    }

                    (ItemDrop prefab, int quality) =
                        paidMaterials[UnityEngine.Random.Range(
                            0, paidMaterials.Count)];
                    // The picked entry is a random index into paidMaterials, drawn independently
                    // for each successful roll.
                    ItemDrop.ItemData data = prefab.m_itemData;
                    // A recorded quality of zero or less falls back to the prefab's own quality.
                    int refundedQuality = quality > 0 ? quality : data.m_quality;
                    // The saved message appears only when Refund reports success.
                    if (Refund(player, prefab, refundedQuality))
                    {
                        string itemName =
                            Localization.instance.Localize(data.m_shared.m_name);
                        player.Message(
                            MessageHud.MessageType.TopLeft,
                            SagaText.Format("crafting_thrifty_saved", 1, itemName),
                            0, data.GetIcon());
                    }
                }
            }
            }
            catch (Exception error)
            {
                // Logs only the exception's type name and swallows it, so a failed refund does not
                // break the craft.
                try
                {
                    NativeSaga.Log.LogWarning(
                        "Thrifty refund failed: " + error.GetType().Name);
                }
                catch
                {
                }
            }
            finally
            {
                Clear();
            }
        }

        /// <summary>
        /// Runs even when DoCrafting throws and the postfix is skipped, so the state is still
        /// cleared.
        /// </summary>
        [HarmonyFinalizer]
        static void Finalizer()
        {
            Clear();
        }
    }

    /// Capture the approximate quality group before a vanilla craft removes
    /// materials.
    [HarmonyPatch(
        typeof(Inventory),
        nameof(Inventory.RemoveItem),
        new System.Type[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    static class RemoveMaterialPatch
    {
        // Records only removals from the crafter's inventory during a tracked craft, and only for
        // names in the recipe's requirements; the first matching requirement is used.
        [HarmonyPrefix]
        static void Prefix(
            Inventory __instance, string name, int amount, int itemQuality,
            bool worldLevelBased, out MaterialRemovalState __state)
        {
            // A default state has a null Prefab, which tells the postfix to do nothing.
            __state = default(MaterialRemovalState);
            if (currentCrafter == null || currentRecipe == null
                || __instance != currentCrafter.GetInventory())
            {
                return;
            }

            foreach (Piece.Requirement requirement in currentRecipe.m_resources)
            {
                if (requirement.m_resItem != null
                    && requirement.m_resItem.m_itemData.m_shared.m_name == name)
                {
                    __state = new MaterialRemovalState(
                        requirement.m_resItem,
                        itemQuality,
                        Math.Max(0, amount),
                        __instance.CountItems(name, itemQuality, worldLevelBased));
                    return;
                }
            }
        }

        [HarmonyPostfix]
        static void Postfix(
            Inventory __instance, string name, int itemQuality,
            bool worldLevelBased, MaterialRemovalState __state)
        {
            if (__state.Prefab == null)
            {
                return;
            }

            // Paid units are the observed drop in count, capped at the requested amount: requested
            // 4, before 10, after 6 gives 4 entries; an unchanged count gives none.
            int after = __instance.CountItems(name, itemQuality, worldLevelBased);
            int paid = Math.Min(
                __state.Requested, Math.Max(0, __state.Before - after));
            for (int i = 0; i < paid; i++)
            {
                paidMaterials.Add((__state.Prefab, __state.Quality));
            }
        }
    }

    /// <summary>
    /// Carries one removal's data from the RemoveItem prefix to its postfix through Harmony's
    /// __state.
    /// </summary>
    readonly struct MaterialRemovalState
    {
        internal MaterialRemovalState(
            ItemDrop prefab, int quality, int requested, int before)
        {
            Prefab = prefab;
            Quality = quality;
            Requested = requested;
            Before = before;
        }

        internal ItemDrop Prefab { get; }
        internal int Quality { get; }
        internal int Requested { get; }
        internal int Before { get; }
    }

    /// Apply the maker's Maker's Mark to an item's maximum durability.
    [HarmonyPatch(typeof(ItemDrop.ItemData),
        nameof(ItemDrop.ItemData.GetMaxDurability), new[] { typeof(int) })]
    static class DurabilityPatch
    {
        // Scales the computed maximum by one plus the stored share; a share of 0.25 turns a
        // maximum of 200 into 250.
        [HarmonyPostfix]
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (__instance.m_customData != null && __instance.m_customData.Count > 0)
            {
                float share = CraftingMarks.ReadMakerShare(__instance.m_customData);
                if (share > 0)
                {
                    __result *= 1 + share;
                }
            }
        }
    }

    /// Disclose the carried Maker's Mark in the native crafting and item
    /// tooltips. During crafting, preview the share using the crafter's current
    /// effective Crafting level. The row goes after the durability row, or at
    /// the tooltip's end when that row cannot be found.
    [HarmonyPatch(typeof(ItemDrop.ItemData),
        nameof(ItemDrop.ItemData.GetTooltip),
        new[] {
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float),
            typeof(int), typeof(bool)
        })]
    static class TooltipPatch
    {
        // Unlocalized key, searched when the localized durability label is not found.
        const string DurabilityKey = "\n$item_durability:";

        [HarmonyPostfix]
        static void Postfix(
            ItemDrop.ItemData item, bool crafting, bool appending, ref string __result)
        {
            // Appended tooltips are left alone.
            if (appending || item is null || __result is null)
            {
                return;
            }

            float share = 0;
            // While crafting, the preview uses the local player's current level, and only at a
            // Crafting-skill station for equipable durability items; outside crafting the item's
            // stored share is used.
            if (crafting)
            {
                Player player = Player.m_localPlayer;
                if (player != null && Active(player))
                {
                    CraftingStation station = player.GetCurrentCraftingStation();
                    if (station != null && station.m_craftingSkill == SkillType.Crafting
                        && item.m_shared != null && item.m_shared.m_useDurability
                        && item.IsEquipable())
                    {
                        share = CraftingMarks.Share(Level(player));
                    }
                }
            }
            else if (item.m_customData != null)
            {
                share = CraftingMarks.ReadMakerShare(item.m_customData);
            }

            if (share <= 0)
            {
                return;
            }

            // Searches first for the localized label, then for the raw key.
            string localizedKey = "\n" + (Localization.instance != null
                ? Localization.instance.Localize("$item_durability:")
                : DurabilityKey);
            int durabilityAt = __result.IndexOf(localizedKey, StringComparison.Ordinal);
            if (durabilityAt < 0)
            {
                durabilityAt = __result.IndexOf(DurabilityKey, StringComparison.Ordinal);
            }

            // Percent with at most one decimal in invariant culture: a share of 0.125 reads
            // "+12.5%".
            string row = "\nMaker's Mark: <color=orange>+" +
                (share * 100).ToString("0.#", CultureInfo.InvariantCulture) + "% durability</color>";
            // Inserts before the newline that ends the durability row; when that row is missing or
            // is the last row, the text is appended.
            int nextRowAt = durabilityAt < 0 ? -1 : __result.IndexOf('\n', durabilityAt + 1);
            __result = nextRowAt < 0 ? __result + row : __result.Insert(nextRowAt, row);
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    static class PieceCreatorPatch
    {
        /// Apply the maker's static Sturdy Build constructor seal after a
        /// locally-built structure receives its player-piece creator ID. The
        /// ZDO value is serialized into the exact placed object; maximum health
        /// and local repair state are then derived from that immutable value.
        [HarmonyPostfix]
        static void Postfix(Piece __instance, long uid)
        {
            // Only pieces whose creator is the local player, with active perks, are sealed.
            Player player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() != uid || !Active(player))
            {
                return;
            }

            // Uses the build tool's table, else the right-hand item's build pieces; tables for
            // another skill are skipped, and those with no skill still count.
            PieceTable table =
                player.GetBuildTool() ?? player.GetRightItem()?.m_shared?.m_buildPieces;
            if (table == null
                || (table.m_skill != SkillType.Crafting && table.m_skill != SkillType.None))
            {
                return;
            }

            ZNetView nview = __instance.m_nview;
            WearNTear wearNTear = __instance.GetComponent<WearNTear>();
            // Needs a WearNTear and a valid network view owned locally; ships are excluded.
            if (wearNTear == null || nview == null || !nview.IsValid() || !nview.IsOwner()
                || __instance.GetComponent<Ship>() != null)
            {
                return;
            }

            float level = Level(player);
            if (CraftingMarks.Share(level) <= 0)
            {
                return;
            }

            ZDO zdo = nview.GetZDO();
            // A missing key reads as -1; any stored level of zero or more means the piece was
            // already sealed and it is not rewritten.
            if (zdo.GetFloat(BuilderHash, -1f) >= 0f)
            {
                return;
            }

            // The builder level is written once and then scales maximum health.
            zdo.Set(BuilderHash, level);
            if (wearNTear.m_health > 0)
            {
                wearNTear.m_health = CraftingMarks.MaximumFromBase(wearNTear.m_health, level);
                // The health fraction is recomputed from the ZDO's stored health against the new
                // maximum and clamped to 0..1; with no stored health it defaults to the maximum,
                // giving 1.
                wearNTear.m_healthPercentage = UnityEngine.Mathf.Clamp01(
                    zdo.GetFloat(ZDOVars.s_health, wearNTear.m_health) / wearNTear.m_health);
            }
        }
    }

    /// The serialized builder ZDO is primary after pack/load and unloaded ZDOs.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Awake))]
    static class WearNTearAwakePatch
    {
        [HarmonyPostfix]
        static void Postfix(WearNTear __instance)
        {
            ZNetView nview = __instance.m_nview;
            if (nview == null)
            {
                return;
            }

            ZDO zdo = nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // A missing key reads as 0 here; pieces whose stored level yields no positive share,
            // and ships, keep their health.
            float storedLevel = zdo.GetFloat(BuilderHash, 0);
            if (CraftingMarks.Share(storedLevel) <= 0
                || __instance.GetComponent<Ship>() != null)
            {
                return;
            }

            if (__instance.m_health > 0)
            {
                __instance.m_health = CraftingMarks.MaximumFromBase(
                    __instance.m_health, storedLevel);
                __instance.m_healthPercentage = UnityEngine.Mathf.Clamp01(
                    zdo.GetFloat(ZDOVars.s_health, __instance.m_health)
                    / __instance.m_health);
                // Redraws the piece from the recomputed health fraction.
                __instance.UpdateVisual(false);
            }
        }
    }

    /// Journeyman Bench: workbench and forge report one higher crafting tier
    /// for the local player once it is unlocked.
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetLevel))]
    static class StationLevelPatch
    {
        [HarmonyPostfix]
        static void Postfix(CraftingStation __instance, ref int __result)
        {
            // During discovery the true station level is reported.
            if (discovering)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || !Active(player)
                || !CraftingMarks.JourneymanUnlocked(Level(player)))
            {
                return;
            }

            // Falls back to a network view on a parent object when the station has none of its
            // own.
            ZNetView nview = __instance.m_nview != null
                ? __instance.m_nview
                : __instance.GetComponentInParent<ZNetView>();
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            if (zdo != null)
            {
                int prefab = zdo.GetPrefab();
                // Only workbench and forge prefabs get one level added.
                if (prefab == WorkbenchHash || prefab == ForgeHash)
                {
                    __result = __result + 1;
                }
            }
        }
    }

    /// While Valheim evaluates station rules for discovery and re-discovery, reveal
    /// the true level instead of the temporary one used for actual crafting.
    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownStation))]
    static class DiscoveryPatch
    {
        [HarmonyPrefix]
        static void Prefix() => discovering = true;

        /// <summary>
        /// The finalizer resets the flag even if AddKnownStation throws.
        /// </summary>
        [HarmonyFinalizer]
        static void Finalizer() => discovering = false;
    }
}
