/*
 * Runtime tests for the skill book on the host's player: the skill dialog's info pane and sort
 * button, gamepad navigation between the list, the sheet and the row buttons, the skill pages, the
 * angler's log window and its console command, the crafting perks, and the delegates of the
 * progression capability. The helpers write skill levels straight into the player's skills, set
 * settings through boxed entry values, collect the TMP texts under a transform, and build item
 * prefabs that are added to ObjectDB so that recipes and inventory lookups can find them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZalraRia.Saga.Config;
using Crucible = ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Saga.Runtime.Tests
{
    using Skills = global::Skills;

    /// <summary>The skill book pane, the skill pages, the angler's log, crafting perks and the progression capability.</summary>
    public sealed class SkillBookJobTests : RuntimeTest
    {
        Player P => Host.Player;

        /// <summary>
        /// Writes m_level directly, so no experience is gained and the accumulator is left as it
        /// was.
        /// </summary>
        void Level(Skills.SkillType type, float level) => P.GetSkills().GetSkill(type).m_level = level;
        /// <summary>
        /// BoxedValue accepts any setting type, but the value must match the entry's type.
        /// </summary>
        static void Set(SagaSetting setting, object value) => Plugin.Settings.Entry(setting).BoxedValue = value;
        static string[] Texts(Transform root) => root.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).ToArray();
        /// <summary>
        /// Asks the Crucible skills registry for the page lines of one skill and returns their
        /// text.
        /// </summary>
        string[] Page(Skills.SkillType type) => Crucible.CyribexSkills.PagesFor(P, type).Select(l => l.Text).ToArray();

        /// <summary>
        /// The item name becomes "$item_" plus the lowercased prefab name, so "Wood" gives
        /// "$item_wood", the name that CountItems and the tooltip lookups match. Adding the prefab
        /// to ObjectDB lets AddItem and recipes resolve it by name.
        /// </summary>
        GameObject Item(string name, Action<ItemDrop.ItemData.SharedData> shared)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(P.transform.parent, false);
            var drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            shared(drop.m_itemData.m_shared);
            ObjectDB.instance.m_items.Add(prefab);
            return prefab;
        }

        [Fact]
        public void Pane_shows_the_clicked_skill_sorts_and_leaves_when_turned_off()
        {
            Level(Skills.SkillType.WoodCutting, 50);
            Level(Skills.SkillType.Pickaxes, 60);
            Level(Skills.SkillType.Swords, 10);
            var dialog = new GameObject("SkillsDialog").AddComponent<SkillsDialog>();
            var frame = (RectTransform)dialog.transform.Find("Frame");
            var size = frame.sizeDelta;
            dialog.Setup(P);
            // In the default order the second row is Pickaxes, which the level line confirms (60).
            dialog.SkillClicked(dialog.m_elements[1]);
            var pane = dialog.transform.Find("Frame/Saga_skillinfo");
            Assert.Equal("Level 60 - 0%", Texts(pane.Find("Saga_skill_level"))[0]);
            Assert.Contains("Seam chance: 28%", Texts(pane));
            // Name, Level, then Default again, kept in PlayerPrefs.
            var sort = dialog.transform.Find("Frame/Saga_sort").GetComponent<Button>();
            // Row names drop the "Skill_" prefix.
            string[] Rows() => dialog.m_elements.Select(e => e.name.Substring("Skill_".Length)).ToArray();
            // The first click sorts by name and stores 1. The second sorts by level from highest
            // (60, 50, 10). The third returns to the default order and stores 0.
            sort.onClick.Invoke();
            Assert.Equal(new[] { "Pickaxes", "Swords", "WoodCutting" }, Rows());
            Assert.Equal(1, PlayerPrefs.GetInt("GrindstoneSkills_SkillSort"));
            sort.onClick.Invoke();
            Assert.Equal(new[] { "Pickaxes", "WoodCutting", "Swords" }, Rows());
            sort.onClick.Invoke();
            Assert.Equal(0, PlayerPrefs.GetInt("GrindstoneSkills_SkillSort"));
            // With the skill book off, one Update removes the pane and the sort button and
            // restores the frame to its size before Setup.
            Set(SagaSettings.Progression.SkillBook, false);
            dialog.Update();
            Assert.Null(dialog.transform.Find("Frame/Saga_skillinfo"));
            Assert.Null(dialog.transform.Find("Frame/Saga_sort"));
            Assert.Equal(size, frame.sizeDelta);
        }

        [Fact]
        public void Pad_moves_between_list_sheet_and_buttons_and_the_sheet_refreshes_each_second()
        {
            Level(Skills.SkillType.Swords, 10);
            Level(Skills.SkillType.Pickaxes, 60);
            string clicked = "";
            // Each registered action adds a button to the pane: "One" becomes Saga_action_0 and
            // "Two" becomes Saga_action_1.
            NativeBook.AddRowAction("t.one", _ => Tuple.Create<string, Action>("One", () => clicked += "1"));
            NativeBook.AddRowAction("t.two", _ => Tuple.Create<string, Action>("Two", () => clicked += "2"));
            ZInput.s_gamepadActive = true;
            var dialog = new GameObject("SkillsDialog").AddComponent<SkillsDialog>();
            dialog.Setup(P);
            var pane = dialog.transform.Find("Frame/Saga_skillinfo");
            var scroll = pane.GetComponentInChildren<ScrollRect>();
            string Shown() => Texts(pane.Find("Saga_skill_level"))[0];
            GameObject Selected() => UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
            // The input is held for one dialog Update and then released before a frame runs, so
            // each press is seen once.
            void Pad(Action<bool> hold) { hold(true); dialog.Update(); hold(false); Host.Frame(); }
            void Stick(string axis, float value) => Pad(on => Input.SetAxis(axis, on ? value : 0f));
            void Button(KeyCode key) => Pad(on => Input.SetKey(key, on));
            // The pane follows the row the dialog's own pad navigation selects.
            dialog.m_selectionIndex = dialog.m_elements.FindIndex(e => e.name == "Skill_Swords");
            dialog.Update();
            Assert.Equal("Level 10 - 0%", Shown());
            dialog.m_selectionIndex = dialog.m_elements.FindIndex(e => e.name == "Skill_Pickaxes");
            dialog.Update();
            Assert.Equal("Level 60 - 0%", Shown());
            // Right: the sheet, Left: back to the list, where Down no longer scrolls the sheet.
            Stick("JoyDPadX", 1f);
            Stick("JoyDPadX", -1f);
            Stick("JoyDPadY", -1f);
            Assert.Equal(1f, scroll.verticalNormalizedPosition);
            // Back in the sheet, one Down scrolls it from 1 to 0.9.
            Stick("JoyDPadX", 1f);
            Stick("JoyDPadY", -1f);
            Assert.Equal(0.9f, scroll.verticalNormalizedPosition, 3);
            // Right: the first button; Up wraps to the last; Confirm clicks it; B returns to the list.
            Stick("JoyDPadX", 1f);
            Assert.Equal(pane.Find("Saga_action_0").gameObject, Selected());
            Stick("JoyDPadY", 1f);
            Assert.Equal(pane.Find("Saga_action_1").gameObject, Selected());
            Button(KeyCode.JoystickButton0);
            Button(KeyCode.JoystickButton1);
            Stick("JoyDPadY", 1f);
            Assert.Equal(("2", 0.9f), (clicked, scroll.verticalNormalizedPosition));
            // Live values are read again once a second, not on every frame.
            Level(Skills.SkillType.Pickaxes, 70);
            dialog.Update();
            Assert.Equal("Level 60 - 0%", Shown());
            Host.Frame(50);
            dialog.Update();
            Assert.Equal("Level 70 - 0%", Shown());
            // The gamepad flag is static, so it is reset before other tests run.
            ZInput.s_gamepadActive = false;
        }

        [Fact]
        public void Pages_give_the_weapon_lines_and_the_skill_book_at_the_page_level()
        {
            Level(Skills.SkillType.Swords, 50);
            Level(Skills.SkillType.Pickaxes, 60);
            var sword = new ItemDrop.ItemData();
            sword.m_shared.m_skillType = Skills.SkillType.Swords;
            sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            sword.m_shared.m_damages.m_slash = 100;
            P.EquipItem(sword);
            // The roll at level 50 is 0.55 to 0.85 of full damage.
            Assert.Contains("Damage: 55 - 85", Page(Skills.SkillType.Swords));
            Assert.Contains("Attack cost: 10 stamina", Page(Skills.SkillType.Swords));
            var pickaxes = Page(Skills.SkillType.Pickaxes);
            Assert.Contains("Seam chance: 28%", pickaxes);
            // At level 60, Echo (50) is marked unlocked, while Unbroken (100) is greyed and shows
            // its required level.
            Assert.Contains("Echo (level 50)  (unlocked)", pickaxes);
            Assert.Contains("<color=#888888>Unbroken (level 100)  (level 100)</color>", pickaxes);
            // Raising Seam Chance At 100 to 70 moves the level-60 line from 28% to 46%.
            Set(SagaSettings.Mining.SeamChanceAt100, 70f);
            Assert.Contains("Seam chance: 46%", Page(Skills.SkillType.Pickaxes));
            // With mining off, the seam line no longer appears.
            Set(SagaSettings.General.MiningEnabled, false);
            Assert.DoesNotContain("Seam chance: 46%", Page(Skills.SkillType.Pickaxes));

            // The module lines say what their code does; the sneak speed line shows once.
            foreach (var type in new[] { Skills.SkillType.Unarmed, Skills.SkillType.Crossbows, Skills.SkillType.Run, Skills.SkillType.Swim, Skills.SkillType.Ride })
                Level(type, 100);
            Assert.Contains("Unarmed: x1.5 damage", Page(Skills.SkillType.Unarmed));
            Assert.Contains("Steady reload: an interrupted reload keeps its progress", Page(Skills.SkillType.Crossbows));
            Assert.Contains("Burden: half the stamina drain while overloaded", Page(Skills.SkillType.Run));
            Assert.Equal(new[] { "Long breath: drowning waits 3 s, -50% drowning damage", "Salvage: x2 pickup reach while swimming" },
                Page(Skills.SkillType.Swim).Where(line => line.StartsWith("Long") || line.StartsWith("Salvage")));
            Assert.Contains("Steady seat: the mount takes -25% damage", Page(Skills.SkillType.Ride));
            // The sneak speed line must appear exactly once, even though more than one source
            // could add it.
            Assert.Single(Page(Skills.SkillType.Sneak), line => line.StartsWith("Sneak speed"));
        }

        [Fact]
        public void Angler_log_lists_the_caught_species_and_fishlog_prints_it()
        {
            Item("Fish1", _ => { }).AddComponent<Fish>();
            Item("Fish2", _ => { }).AddComponent<Fish>();
            // Levels 1 and 3 caught, a 2.4 kg record at level 3.
            P.m_customData[global::Saga.Core.AnglerLog.Key] = "Fish1:5:2.4:3";
            NativeAngler.Open();
            // The window is a private static field, read by reflection; Panel is its root
            // transform.
            var window = ((Crucible.UI.KitWindow)typeof(NativeAngler).GetField("window", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Panel;
            Assert.NotNull(window.Find("Saga_angler_species/scroll/viewport/content/Saga_fish_Fish1"));
            // Only caught species get a row, so Fish2 is counted as not yet caught.
            Assert.Null(window.Find("Saga_angler_species/scroll/viewport/content/Saga_fish_Fish2"));
            Assert.Superset(new HashSet<string> { "1, 3", "2.4 kg", "3", "1 species not yet caught" }, new HashSet<string>(Texts(window)));
            // The fishlog command prints a title, one line per caught species with its item name,
            // and the count still missing.
            Assert.Equal(new[] { "Angler's log", "$item_fish1 - Levels caught: 1, 3; Record: 2.4 kg; Saved level: 3", "1 species not yet caught" }, Host.Console("fishlog"));
            // Turning fishing off hides the open window on the next frame.
            Set(SagaSettings.General.FishingEnabled, false);
            Host.Frame();
            Assert.False(window.gameObject.activeSelf);
        }

        [Fact]
        public void Crafting_perks_mark_refund_seal_and_raise_the_station()
        {
            P.SetPlayerID(77, "Tester");
            // Crafting at 100 unlocks every perk tested here. The station starts at level 2 so the
            // raise to 3 can be seen.
            Level(Skills.SkillType.Crafting, 100);
            var wood = Item("Wood", s => s.m_maxStackSize = 200).GetComponent<ItemDrop>();
            var station = new GameObject("piece_workbench", typeof(ZNetView)).AddComponent<CraftingStation>();
            station.m_level = 2;
            P.m_currentStation = station;
            P.GetInventory().AddItem("Wood", 150, 1, 0, 0, "");
            // Builds a one-ingredient wood recipe for the item and crafts it through the inventory
            // GUI, with multi-craft on when more than one batch is asked for.
            void Craft(GameObject item, int batches)
            {
                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.m_item = item.GetComponent<ItemDrop>();
                recipe.m_resources = new[] { new Piece.Requirement { m_resItem = wood } };
                InventoryGui.instance.m_craftRecipe = recipe;
                InventoryGui.instance.m_multiCrafting = batches > 1;
                InventoryGui.instance.m_multiCraftAmount = batches;
                InventoryGui.instance.DoCrafting(P);
            }
            Craft(Item("SwordIron", s => { s.m_useDurability = true; s.m_maxDurability = 100; s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon; }), 1);
            var sword = P.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_swordiron");
            // The sword's 100 durability comes out as 125, which is the +25% shown in its tooltip.
            Assert.Equal(125f, sword.m_durability);
            Assert.Contains("Maker's Mark: <color=orange>+25% durability</color>", ItemDrop.ItemData.GetTooltip(sword, 1, false, 0, 0, false));
            // 149 batches with a 10% refund each leave wood behind (none left only 1 in 6 million).
            Craft(Item("ArrowWood", s => s.m_maxStackSize = 1000), 149);
            Assert.True(P.GetInventory().CountItems("$item_wood") > 0);
            var wall = new GameObject("wood_wall", typeof(ZNetView));
            wall.AddComponent<WearNTear>().m_health = 100;
            P.m_buildPieces = ScriptableObject.CreateInstance<PieceTable>();
            // A placed piece with 100 health gets 125.
            Assert.Equal(125f, P.PlacePiece(wall.AddComponent<Piece>(), Vector3.zero, Quaternion.identity).GetComponent<WearNTear>().m_health);
            // The station is raised from 2 to 3.
            Assert.Equal(3, station.GetLevel());
        }

        [Fact]
        public void Progression_capability_gets_sets_lists_and_adds_row_actions()
        {
            // The capability value is a map from delegate names to delegates.
            var map = (IReadOnlyDictionary<string, Delegate>)Crucible.Plugin.Services.Capabilities["cyribex.saga.progression"].Value;
            var set = (Func<object, int, float, float, bool>)map["SetLevel"];
            // The editor must be a product Crucible knows.
            Assert.False(set(P, 13, 30f, 9999f));
            // The Hex product stays registered until the using scope ends at the close of the
            // test.
            using var hex = Crucible.Plugin.Services.Register(new Crucible.ProductMetadata("com.cyribex.hex", "Hex", new Version(1, 0), new Version(1, 0), new Version(1, 0), Crucible.MultiplayerPolicy.Symmetric, "Fang"));
            // A level of 130 is clamped to 100, and the accumulator becomes 0 at the maximum.
            Assert.True(set(P, 13, 130f, 5f));
            var skill = P.GetSkills().GetSkill(Skills.SkillType.WoodCutting);
            Assert.Equal((100f, 0f), (skill.m_level, skill.m_accumulator));
            // An accumulator of 9999 is clamped to the requirement for the next level at 30.
            Assert.True(set(P, 13, 30f, 9999f));
            Assert.Equal(SkillMath.NextLevelRequirement(30f), skill.m_accumulator);
            Assert.Equal(30f, ((Func<object, int, float>)map["GetLevel"])(P, 13));
            // AllSkills includes this skill id, owned by the Saga product.
            Assert.Contains(((Func<IReadOnlyList<Tuple<int, string, string>>>)map["AllSkills"])(), s => s.Item1 == 1181927485 && s.Item3 == "com.cyribex.saga");
            bool clicked = false;
            ((Action<string, Func<int, Tuple<string, Action>>>)map["AddRowAction"])("test.row", type => type == 13 ? Tuple.Create<string, Action>("Do it", () => clicked = true) : null);
            var dialog = new GameObject("SkillsDialog").AddComponent<SkillsDialog>();
            dialog.Setup(P);
            // The first action button in the pane carries the registered label, and clicking it
            // runs the action.
            var button = dialog.transform.Find("Frame/Saga_skillinfo/Saga_action_0");
            Assert.Equal("Do it", Texts(button)[0]);
            button.GetComponent<Button>().onClick.Invoke();
            Assert.True(clicked);
        }
    }
}
