using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using ZalraRia.Meadworks.Crucible;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using ZalraRia.Saga.Skills;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Saga.Runtime
{
    /// <summary>
    /// Crafting perks: maker's mark durability on crafted gear, sturdier built pieces, thrifty
    /// material refunds, and one extra station level at workbenches and forges.
    /// </summary>
    public static class NativeCrafting
    {
        static readonly int BuilderHash = "grindstone_builder".GetStableHashCode();
        static readonly int WorkbenchHash = "piece_workbench".GetStableHashCode();
        static readonly int ForgeHash = "forge".GetStableHashCode();
        /// <summary>
        /// Per-craft state filled by the DoCrafting prefix and read by its postfix and the
        /// RemoveItem postfix; currentCrafter stays null when no perk applies, which makes the
        /// other hooks do nothing.
        /// </summary>
        static Player currentCrafter;
        static Recipe currentRecipe;
        static string currentMarkName;
        static float currentLevel;
        static int currentBatches;
        /// <summary>
        /// Items with the crafted item's name that existed before the craft, so the postfix marks
        /// only the newly made ones.
        /// </summary>
        static readonly HashSet<ItemDrop.ItemData> beforeCrafting = new HashSet<ItemDrop.ItemData>();
        /// <summary>
        /// One entry per matching RemoveItem call during the craft, so a material paid in several
        /// calls has more chances to be picked for a refund.
        /// </summary>
        static readonly List<(ItemDrop prefab, int quality)> paidMaterials = new List<(ItemDrop prefab, int quality)>();
        /// <summary>
        /// Set while AddKnownStation runs, so station discovery sees the unboosted level.
        /// </summary>
        static bool discovering;

        static bool Active(Player player)
        {
            return NativeDodging.Owned(player) && NativeSaga.Active("crafting");
        }

        static float Level(Player player)
        {
            return MeadworksSkills.EffectiveLevel(player, global::Skills.SkillType.Crafting);
        }

        /// <summary>
        /// Called first in the prefix and again by the postfix and finalizer, so a thrown craft
        /// never leaves state that a later RemoveItem call would pick up.
        /// </summary>
        static void Clear()
        {
            currentCrafter = null;
            currentRecipe = null;
            currentMarkName = null;
            currentLevel = 0f;
            currentBatches = 0;
            beforeCrafting.Clear();
            paidMaterials.Clear();
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        static class DoCraftingPatch
        {
            [HarmonyPrefix]
            static void Prefix(InventoryGui __instance, Player player)
            {
                // Clears leftovers first, since the early returns below must leave currentCrafter
                // null.
                Clear();
                if (!Active(player) || __instance.m_craftRecipe == null || __instance.m_craftRecipe.m_item == null)
                {
                    return;
                }

                var station = player.GetCurrentCraftingStation();
                // Only stations that train Crafting count; stations tied to other skills get no
                // perks.
                if (station == null || station.m_craftingSkill != global::Skills.SkillType.Crafting)
                {
                    return;
                }

                var level = Level(player);
                if (level <= 0f)
                {
                    return;
                }

                currentCrafter = player;
                currentRecipe = __instance.m_craftRecipe;
                currentLevel = level;
                // The thrifty roll happens once per batch, so a multi-craft of 5 gets 5 chances.
                currentBatches = __instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1;
                var item = currentRecipe.m_item.m_itemData;
                // Only equipable items with durability get a mark, and the snapshot is taken only
                // then, so currentMarkName stays null for other items.
                if (item?.m_shared != null && item.m_shared.m_useDurability && item.IsEquipable())
                {
                    currentMarkName = item.m_shared.m_name;
                    foreach (var existing in player.GetInventory().GetAllItems())
                    {
                        if (existing.m_shared.m_name == currentMarkName)
                        {
                            beforeCrafting.Add(existing);
                        }
                    }
                }
            }

            [HarmonyPostfix]
            [HarmonyPriority(Priority.Low)]
            static void Postfix()
            {
                if (currentCrafter == null)
                {
                    return;
                }

                var crafter = currentCrafter;
                if (currentMarkName != null)
                {
                    foreach (var item in crafter.GetInventory().GetAllItems())
                    {
                        if (item.m_shared.m_name != currentMarkName || beforeCrafting.Contains(item))
                        {
                            continue;
                        }
                        // Storing the level in custom data lets the durability patch raise the
                        // maximum; durability is then reset so the new item starts at that raised
                        // maximum.
                        item.m_customData = CraftingMarks.WithMakerLevel(item.m_customData, currentLevel);
                        item.m_durability = item.GetMaxDurability();
                    }
                }

                // paidMaterials can be empty if RemoveItem matched no recipe resource by name; the
                // refund is then skipped.
                if (paidMaterials.Count > 0 && CraftingMarks.ThriftyChance(currentLevel) > 0f)
                {
                    for (var batch = 0; batch < currentBatches; ++batch)
                    {
                        if (!CraftingMarks.RollThrifty(currentLevel, UnityEngine.Random.value))
                        {
                            continue;
                        }
                        var paid = paidMaterials[UnityEngine.Random.Range(0, paidMaterials.Count)];
                        var source = paid.prefab.m_itemData;
                        // A quality of 0 from RemoveItem means none was given, so the prefab's own
                        // quality is used.
                        var quality = paid.quality > 0 ? paid.quality : source.m_quality;
                        // The message shows only when AddItem returns an item; a full inventory
                        // just drops the refund.
                        if (crafter.GetInventory().AddItem(paid.prefab.gameObject.name, 1, quality, source.m_variant, 0L, "", false, false) != null)
                        {
                            var name = Localization.instance.Localize(source.m_shared.m_name);
                            crafter.Message(MessageHud.MessageType.TopLeft, "Thrifty: 1 " + name + " saved", 0, source.GetIcon());
                        }
                    }
                }

                Clear();
            }

            [HarmonyFinalizer]
            static void Finalizer()
            {
                Clear();
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
        static class RemoveMaterialPatch
        {
            [HarmonyPostfix]
            static void Postfix(Inventory __instance, string name, int itemQuality)
            {
                // Only counts removals from the current crafter's inventory while a perk-qualified
                // craft is running.
                if (currentCrafter == null || currentRecipe == null || __instance != currentCrafter.GetInventory())
                {
                    return;
                }
                foreach (var resource in currentRecipe.m_resources)
                {
                    // Matched by shared name; the first matching resource wins.
                    if (resource.m_resItem != null && resource.m_resItem.m_itemData.m_shared.m_name == name)
                    {
                        paidMaterials.Add((resource.m_resItem, itemQuality));
                        break;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), new[] { typeof(int) })]
        static class DurabilityPatch
        {
            [HarmonyPostfix]
            static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (__instance.m_customData != null && __instance.m_customData.Count > 0)
                {
                    // The stored share multiplies the maximum: a share of 0.25 turns 200 into 250.
                    var level = CraftingMarks.ReadMakerShare(__instance.m_customData);
                    if (level > 0f)
                    {
                        __result *= 1f + level;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        static class TooltipPatch
        {
            const string DurabilityKey = "\n$item_durability:";

            [HarmonyPostfix]
            static void Postfix(ItemDrop.ItemData item, bool crafting, bool appending, ref string __result)
            {
                // Appending calls are skipped so the mark line is added only once.
                if (appending || item == null || __result == null)
                {
                    return;
                }

                var share = 0f;
                // In the crafting view no item is marked yet, so the share comes from the local
                // player's current level and station, with the same checks the craft applies.
                if (crafting)
                {
                    var player = Player.m_localPlayer;
                    if (player != null && Active(player))
                    {
                        var station = player.GetCurrentCraftingStation();
                        if (station != null && station.m_craftingSkill == global::Skills.SkillType.Crafting && item.m_shared != null && item.m_shared.m_useDurability && item.IsEquipable())
                        {
                            share = CraftingMarks.Share(Level(player));
                        }
                    }
                }
                else if (item.m_customData != null)
                {
                    share = CraftingMarks.ReadMakerShare(item.m_customData);
                }

                if (share <= 0f)
                {
                    return;
                }

                // Looks for the localized durability label first, then the raw token, so the line
                // lands under durability in either case.
                var key = "\n" + (Localization.instance != null ? Localization.instance.Localize("$item_durability:") : DurabilityKey);
                var start = __result.IndexOf(key, StringComparison.Ordinal);
                if (start < 0)
                {
                    start = __result.IndexOf(DurabilityKey, StringComparison.Ordinal);
                }
                // Invariant culture keeps the dot as the decimal mark: a share of 0.125 shows
                // "+12.5%".
                var line = "\nMaker's Mark: <color=orange>+" + (share * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "% durability</color>";
                var newline = start < 0 ? -1 : __result.IndexOf('\n', start + 1);
                // Inserted before the newline that ends the durability line; if there is no
                // durability line or it is the last line, the text is appended.
                __result = newline < 0 ? __result + line : __result.Insert(newline, line);
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        static class PieceCreatorPatch
        {
            [HarmonyPostfix]
            static void Postfix(Piece __instance, long uid)
            {
                var player = Player.m_localPlayer;
                // Only pieces placed by the local player, with the perk active, get the bonus.
                if (player == null || player.GetPlayerID() != uid || !Active(player))
                {
                    return;
                }

                var table = player.GetBuildTool() ?? player.GetRightItem()?.m_shared?.m_buildPieces;
                // Build tables tied to another skill are skipped; None is accepted too.
                if (table == null || table.m_skill != global::Skills.SkillType.Crafting && table.m_skill != global::Skills.SkillType.None)
                {
                    return;
                }

                var nview = __instance.m_nview;
                var wear = __instance.GetComponent<WearNTear>();
                // Only the owner writes the ZDO; ships are left out.
                if (wear == null || nview == null || !nview.IsValid() || !nview.IsOwner() || __instance.GetComponent<Ship>() != null)
                {
                    return;
                }

                var level = Level(player);
                if (CraftingMarks.Share(level) <= 0f)
                {
                    return;
                }

                var zdo = nview.GetZDO();
                // A stored builder level of 0 or more means the piece is already marked, so the
                // bonus is never applied twice.
                if (zdo.GetFloat(BuilderHash, -1f) >= 0f)
                {
                    return;
                }
                zdo.Set(BuilderHash, level);

                // The same scaling runs again in Awake on every load, because m_health is not
                // saved, only the ZDO level.
                if (wear.m_health > 0f)
                {
                    wear.m_health = CraftingMarks.MaximumFromBase(wear.m_health, level);
                    // Keeps the stored health as the same fraction of the new maximum; a missing
                    // health value counts as full.
                    wear.m_healthPercentage = Mathf.Clamp01(zdo.GetFloat(ZDOVars.s_health, wear.m_health) / wear.m_health);
                }
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Awake")]
        static class WearNTearAwakePatch
        {
            [HarmonyPostfix]
            static void Postfix(WearNTear __instance)
            {
                if (__instance.m_nview == null)
                {
                    return;
                }
                var zdo = __instance.m_nview.GetZDO();
                if (zdo == null)
                {
                    return;
                }

                // A level of 0 (no mark) gives no share, so unmarked pieces keep their prefab
                // health.
                var level = zdo.GetFloat(BuilderHash, 0f);
                if (CraftingMarks.Share(level) <= 0f || __instance.GetComponent<Ship>() != null)
                {
                    return;
                }

                if (__instance.m_health > 0f)
                {
                    __instance.m_health = CraftingMarks.MaximumFromBase(__instance.m_health, level);
                    __instance.m_healthPercentage = Mathf.Clamp01(zdo.GetFloat(ZDOVars.s_health, __instance.m_health) / __instance.m_health);
                    // Refreshes the damage visuals, since the percentage changed after Awake.
                    __instance.UpdateVisual(false);
                }
            }
        }

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetLevel))]
        static class StationLevelPatch
        {
            [HarmonyPostfix]
            static void Postfix(CraftingStation __instance, ref int __result)
            {
                // Skipped during discovery, so the bonus does not alter station registration.
                if (discovering)
                {
                    return;
                }

                var player = Player.m_localPlayer;
                if (player == null || !Active(player) || !CraftingMarks.JourneymanUnlocked(Level(player)))
                {
                    return;
                }

                // The view may sit on a parent object, so the lookup walks up.
                var nview = __instance.m_nview != null ? __instance.m_nview : __instance.GetComponentInParent<ZNetView>();
                var zdo = nview != null ? nview.GetZDO() : null;
                if (zdo == null)
                {
                    return;
                }

                var hash = zdo.GetPrefab();
                // Only the workbench and forge prefabs get +1, and only for a local player with
                // journeyman unlocked.
                if (hash == WorkbenchHash || hash == ForgeHash)
                {
                    __result += 1;
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AddKnownStation))]
        static class DiscoveryPatch
        {
            [HarmonyPrefix]
            static void Prefix()
            {
                discovering = true;
            }

            [HarmonyFinalizer]
            static void Finalizer()
            {
                discovering = false;
            }
        }

        public static void Page(Player player, List<SkillPageLine> result)
        {
            if (!Active(player))
            {
                return;
            }
            var level = Level(player);
            result.Add(new SkillPageLine(SagaText.Format("crafting_makers_mark", 25), false));
            result.Add(new SkillPageLine(SagaText.Format("crafting_sturdy_build", 25), false));
            result.Add(new SkillPageLine(SagaText.Format("crafting_thrifty", 10), false));
            result.Add(new SkillPageLine(SagaText.Text(CraftingMarks.JourneymanUnlocked(level) ? "crafting_journeyman" : "crafting_journeyman_locked"), false));
        }
    }
}
