/*
 * Runs the boss-power features through the plug-in as the test host starts it. These are kill
 * credit, attunement at guardian stones and the Kall altar, passives built from feature settings
 * or the power YAML files, activation, HUD rows, the power wheel, the saga console command and the
 * boss-registration capabilities. Per-player state lives in the player's m_customData under
 * saga.powers.* keys: kills as "Boss:count" pairs, attuned and aside as comma-separated boss
 * lists. Tests often write these keys directly, then run host frames so the plug-in reacts.
 * Settings change through their boxed config entries, and helpers build only the guardian powers,
 * kills and stones each test needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Powers;
using Crucible = ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Saga.Runtime.Tests
{
    /// <summary>Boss powers (issue 7), through the plug-in as the host starts it.</summary>
    public sealed class PowerJobTests : RuntimeTest
    {
        Player P => Host.Player;
        /// <summary>
        /// Gives "" when the key is absent, so tests compare missing and empty data alike.
        /// </summary>
        string Data(string key) => P.m_customData.TryGetValue("saga.powers." + key, out var value) ? value : "";
        /// <summary>
        /// Goes through the entry's BoxedValue so one helper serves settings of any type.
        /// </summary>
        static void Set(SagaSetting setting, object value) => Plugin.Settings.Entry(setting).BoxedValue = value;
        /// <summary>
        /// Last HUD message, or null when none has been shown.
        /// </summary>
        static string LastMessage => MessageHud.instance.m_messages.LastOrDefault();
        static Transform HudPart(string name) => Hud.instance.transform.Find(name);
        /// <summary>
        /// The passive is a status effect named SagaPower_ plus the boss, found by its stable hash;
        /// null when absent or not a SagaPowerEffect.
        /// </summary>
        SagaPowerEffect Passive(string boss) => P.GetSEMan().GetStatusEffect(("SagaPower_" + boss).GetStableHashCode()) as SagaPowerEffect;
        bool Has(string effect) => P.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());

        /// <summary>A boss's guardian power as the game's object database holds it.</summary>
        static StatusEffect Power(string boss, float cooldown = 300f)
        {
            // Named GP_ plus the boss, the form P.m_guardianPower and Has use, and added to the
            // object database so lookups by name find it.
            var power = ScriptableObject.CreateInstance<StatusEffect>();
            power.name = "GP_" + boss;
            power.m_name = boss;
            power.m_cooldown = cooldown;
            ObjectDB.instance.m_StatusEffects.Add(power);
            return power;
        }

        void Attune(string bosses, int limit = 2)
        {
            // The limit is set first because attuned bosses beyond it are set aside; 30 frames let
            // the plug-in apply the new list.
            Set(SagaSettings.Powers.MaxAttunedPowers, limit);
            P.m_customData["saga.powers.attuned"] = bosses;
            Host.Frame(30);
        }

        /// <summary>Spawns the prefab at that point and kills it with one hit.</summary>
        static ZDOID Kill(string prefab, float x = 0f)
        {
            // The "(Clone)" suffix gives the body a spawned prefab's name, from which the boss is
            // recognised, e.g. gd_king credits TheElder.
            var body = new GameObject(prefab + "(Clone)");
            body.transform.position = new Vector3(x, 0f, 0f);
            // The ZDO id is returned so a test can replay the server's credit for this same body.
            var id = body.AddComponent<ZNetView>().GetZDO().m_uid;
            var hit = new HitData();
            // Damage of 10000 makes the single hit fatal.
            hit.m_damage.m_damage = 10000f;
            body.AddComponent<Character>().Damage(hit);
            return id;
        }

        ItemStand Stone(StatusEffect power)
        {
            // A stand carrying a guardian power and an attached item, as a boss stone holds its
            // trophy.
            var stand = new GameObject("BossStone").AddComponent<ItemStand>();
            stand.m_guardianPower = power;
            stand.m_attachedItem = "Trophy";
            return stand;
        }

        [Fact]
        public void Attuned_boss_gives_its_passive_from_the_feature_settings_until_released_or_powers_go_off()
        {
            // The first Eikthyr feature is set to -0.5; with one Eikthyr kill the passive carries
            // it as the run stamina drain modifier.
            Set(SagaSettings.PowerFeature(PowerCatalog.For(Boss.Eikthyr)[0]), -0.5f);
            P.m_customData["saga.powers.kills"] = "Eikthyr:1";
            Attune("Eikthyr");

            var passive = Passive("Eikthyr");
            Assert.Equal(-0.5f, passive.m_runStaminaDrainModifier);
            // Mastery 1 of 7: the second feature still needs The Elder.
            Assert.Equal(0f, passive.m_jumpStaminaUseModifier);
            // CheckRun drains stamina through that modifier; the test pins the result at 45.
            P.CheckRun(Vector3.forward, 1f);
            Assert.Equal(45f, P.GetStamina());

            // Emptying the attuned list removes the passive, and turning powers off removes it
            // while Eikthyr stays attuned.
            Attune("");
            Assert.Null(Passive("Eikthyr"));
            Attune("Eikthyr");
            Set(SagaSettings.General.PowersEnabled, false);
            Host.Frame(30);
            Assert.Null(Passive("Eikthyr"));
        }

        [Fact]
        public void The_power_files_set_the_levels_and_with_advanced_config_replace_the_features_of_the_bosses_they_list()
        {
            P.m_customData["saga.powers.kills"] = "Eikthyr:1";
            Attune("Eikthyr");
            // A later layer replaces a boss's level of the levels, and a whole boss of the powers.
            File.WriteAllText(Path.Combine(ConfigPath, "Saga.PowerLevels.yml"), "Eikthyr:\n  1: { Eikthyr: 1 }\n  2: { TheElder: 1 }\n  3: { TheElder: 3 }\n");
            // The mine layer replaces only Eikthyr's level 2, now one Eikthyr kill, so the single
            // Eikthyr kill reaches mastery 2 but not the Elder's 3.
            File.WriteAllText(Path.Combine(ConfigPath, "Saga.PowerLevels.mine.yml"), "Eikthyr:\n  2: { Eikthyr: 1 }\n");
            File.WriteAllText(Path.Combine(ConfigPath, "Saga.Powers.yml"), "Eikthyr:\n  2: { MovementSpeed: 0.9 }\n");
            // The mine powers file replaces Eikthyr whole, so the base file's level 2 speed of 0.9
            // is dropped and levels 1 and 3 come only from here.
            File.WriteAllText(Path.Combine(ConfigPath, "Saga.Powers.mine.yml"), "Eikthyr:\n  1: { MovementSpeed: 0.5, Resistance: { Elemental: Resistant } }\n  3: { SkillGain: { All: 0.2 } }\n");
            Set(SagaSettings.Powers.AdvancedPowerConfig, true);
            // Read now, not once the watcher settles (SettingsJobTests waits for that).
            Adopted.Grindstone.NativeSaga.Data.Invalidate();
            Host.Frame(30);

            Assert.Equal(2, NativePowers.Mastery(P, Boss.Eikthyr));
            var passive = Passive("Eikthyr");
            // Speed 0.5 comes from level 1, which is reached.
            Assert.Equal(0.5f, passive.m_speedModifier);
            // Elemental resistance expands to fire, frost and lightning.
            Assert.Equal(new[] { HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning },
                passive.m_mods.Where(m => m.m_modifier == HitData.DamageModifier.Resistant).Select(m => m.m_type));
            // The default Eikthyr features are gone, as the powers file replaced the whole boss.
            Assert.Equal(0f, passive.m_runStaminaDrainModifier);
            // Level 3 is not reached, yet its line is listed with its requirement, The Elder 3.
            Assert.Contains("Skill gain (all) +20% (The Elder 3)", passive.m_tooltip);
        }

        [Fact]
        public void A_new_character_is_seeded_once_from_the_world_keys_and_mastery_follows_kills_and_the_override()
        {
            Power("TheElder");
            // The two defeated_ world keys are what a new character is seeded from.
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            P.m_customData["saga.powers.attuned"] = "Eikthyr";
            Host.Frame(30);
            Assert.NotNull(Passive("Eikthyr"));

            var old = P;
            var body = new GameObject("Player", typeof(ZNetView));
            body.transform.SetParent(old.transform.parent, false);
            var next = body.AddComponent<Player>();
            next.SetPlayerID(2L, "Second");
            next.SetGuardianPower("GP_TheElder");
            // The second Player becomes the local player; after the frames the old one has lost
            // its status effects.
            next.SetLocalPlayer();
            Host.Frame(30);
            Assert.Empty(old.GetSEMan().m_statusEffects);
            // Seeding gives one kill per defeated key, gdking counting for TheElder.
            Assert.Equal("Eikthyr:1,TheElder:1", next.m_customData["saga.powers.kills"]);
            // The new player's guardian power GP_TheElder becomes its attuned boss.
            Assert.Equal("TheElder", next.m_customData["saga.powers.attuned"]);
            // One kill of each boss: Eikthyr reaches mastery 2 and TheElder 1.
            Assert.Equal(2, NativePowers.Mastery(next, Boss.Eikthyr));
            Assert.Equal(1, NativePowers.Mastery(next, Boss.TheElder));

            // Emptied kills stay empty after more frames, so seeding happens only once per
            // character.
            next.m_customData["saga.powers.kills"] = "";
            Host.Frame(30);
            Assert.Equal("", next.m_customData["saga.powers.kills"]);
            // With the override on at level 50, mastery reads 7 whatever the kills.
            Set(SagaSettings.Cheats.MasteryOverride, true);
            Set(SagaSettings.Cheats.MasteryOverrideLevel, 50);
            Assert.Equal(7, NativePowers.Mastery(next, Boss.Eikthyr));
        }

        [Fact]
        public void A_boss_death_credits_the_player_in_kill_credit_range_once()
        {
            // Body placed 10 units along x.
            var id = Kill("Eikthyr", 10f);
            Host.Frame();
            Assert.Equal("Eikthyr:1", Data("kills"));
            // The server's credit for the same boss arriving again counts once.
            var credit = new ZPackage();
            credit.Write("Eikthyr");
            credit.Write(id);
            credit.Write(new Vector3(10f, 0f, 0f));
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), "saga.BossKill", credit);
            Assert.Equal("Eikthyr:1", Data("kills"));

            // Not a boss, then a boss out of the 200 m range: no credit.
            Kill("Greyling");
            // A gd_king kill, credited as TheElder.
            Kill("gd_king", 500f);
            Host.Frame();
            Assert.Equal("Eikthyr:1", Data("kills"));
            // 0: unlimited.
            Set(SagaSettings.Powers.KillCreditRange, 0f);
            // With the range at 0 the same distant kill is credited.
            Kill("gd_king", 500f);
            Host.Frame();
            Assert.Equal("Eikthyr:1,TheElder:1", Data("kills"));
        }

        [Fact]
        public void A_guardian_stone_attunes_replaces_the_oldest_or_releases_and_the_kall_altar_waits_for_kall()
        {
            var eikthyr = Stone(Power("Eikthyr"));
            var bonemass = Stone(Power("Bonemass"));
            Assert.Contains("\nAttune Eikthyr\n", eikthyr.GetHoverText());
            // Interacting attunes, sets the game's guardian power to GP_Eikthyr and shows "Attune
            // Eikthyr".
            Assert.True(eikthyr.Interact(P, false, false));
            Assert.Equal(("Eikthyr", "GP_Eikthyr", "Attune Eikthyr"), (Data("attuned"), P.m_guardianPower, LastMessage));

            // Max Attuned Powers is 1 by default.
            Assert.Contains("\nReplace Eikthyr with Bonemass\n", bonemass.GetHoverText());
            // At the limit of 1, Bonemass replaces Eikthyr; interacting with the attuned boss's
            // stone again releases it.
            bonemass.Interact(P, false, false);
            Assert.Equal("Bonemass", Data("attuned"));
            bonemass.Interact(P, false, false);
            Assert.Equal(("", "Release Bonemass"), (Data("attuned"), LastMessage));

            // The altar is recognised by its offeraltar_FrozenKing name; without a Kall kill it
            // attunes nothing and says why.
            var altar = new GameObject("offeraltar_FrozenKing").AddComponent<OfferingBowl>();
            Assert.True(altar.Interact(P, false, true));
            Assert.Equal("", Data("attuned"));
            Assert.EndsWith("has not been defeated yet.", LastMessage);
            // Once a Kall kill exists, the same interaction attunes Kall.
            P.m_customData["saga.powers.kills"] = "Kall:1";
            altar.Interact(P, false, true);
            Assert.Equal("Kall", Data("attuned"));
        }

        [Fact]
        public void Lowering_max_attuned_powers_sets_the_oldest_aside_and_raising_it_brings_them_back()
        {
            Attune("Eikthyr,Bonemass,Moder", 3);
            // Lowering the limit to 1 keeps the newest, Moder, and moves the older two aside in
            // their order.
            Set(SagaSettings.Powers.MaxAttunedPowers, 1);
            Host.Frame(30);
            Assert.Equal(("Moder", "Eikthyr,Bonemass"), (Data("attuned"), Data("aside")));
            Assert.Null(Passive("Eikthyr"));
            // Raising it again restores the aside bosses ahead of Moder and empties aside.
            Set(SagaSettings.Powers.MaxAttunedPowers, 3);
            Host.Frame(30);
            Assert.Equal(("Eikthyr,Bonemass,Moder", ""), (Data("attuned"), Data("aside")));
        }

        [Fact]
        public void Activation_is_blocked_fires_every_attuned_power_with_a_shared_cooldown_or_only_the_chosen_one()
        {
            // Different cooldowns, 300 and 600, show which power set the shared cooldown.
            Power("Eikthyr", 300f);
            Power("Bonemass", 600f);
            Attune("Eikthyr,Bonemass");
            // Activation is blocked by default, so nothing fires.
            Assert.False(P.StartGuardianPower());
            Assert.False(Has("GP_Eikthyr") || Has("GP_Bonemass"));

            Set(SagaSettings.Powers.BlockPowerActivation, false);
            Assert.True(P.StartGuardianPower());
            Assert.True(Has("GP_Eikthyr") && Has("GP_Bonemass"));
            // Every attuned power fires together and the shared cooldown is the longest, 600.
            Assert.Equal(600f, P.m_guardianPowerCooldown);

            P.GetSEMan().RemoveStatusEffect("GP_Eikthyr".GetStableHashCode());
            P.GetSEMan().RemoveStatusEffect("GP_Bonemass".GetStableHashCode());
            // While recharging nothing fires.
            Assert.False(P.ActivateGuardianPower());
            // With the cooldown cleared and activate-all off, only the chosen GP_Eikthyr fires,
            // with its own 300.
            P.m_guardianPowerCooldown = 0f;
            Set(SagaSettings.Powers.ActivateAllAttuned, false);
            P.SetGuardianPower("GP_Eikthyr");
            Assert.True(P.ActivateGuardianPower());
            Assert.True(Has("GP_Eikthyr"));
            Assert.False(Has("GP_Bonemass"));
            Assert.Equal(300f, P.m_guardianPowerCooldown);
        }

        [Fact]
        public void The_hud_shows_the_newest_power_and_draws_the_others_per_display_mode_greyed_while_recharging()
        {
            Power("Eikthyr");
            Power("Bonemass");
            P.m_customData["saga.powers.kills"] = "Eikthyr:1";
            Set(SagaSettings.Powers.DisplayMode, PowerDisplayMode.Stacked);
            Attune("Eikthyr,Bonemass");
            Hud.instance.UpdateGuardianPower(P);
            // The game's own power panel shows the newest attuned, Bonemass, at mastery 0/7, since
            // only Eikthyr has a kill.
            Assert.Equal(("Bonemass", "0/7"), (Hud.instance.m_gpName.text, Hud.instance.m_gpCooldown.text));

            // Stacked mode adds a row per other attuned power under Saga_power_hud/content.
            var row = HudPart("Saga_power_hud/content/Saga_power_Eikthyr");
            Assert.Equal("Eikthyr  1/7", row.Find("name").GetComponent<TMPro.TMP_Text>().text);
            // The row lists the passive reached at mastery 1.
            Assert.Equal("Run stamina cost -30%", row.Find("effects").GetComponent<TMPro.TMP_Text>().text);
            P.m_guardianPowerCooldown = 90f;
            Host.Frame(30);
            Hud.instance.UpdateGuardianPower(P);
            // A cooldown of 90 seconds reads 1:30 in the panel and the row, and the row's icon is
            // tinted.
            Assert.Equal("1:30", Hud.instance.m_gpCooldown.text);
            Assert.Equal("Eikthyr  1:30", row.Find("name").GetComponent<TMPro.TMP_Text>().text);
            Assert.NotEqual(Color.white, row.Find("icon").GetComponent<UnityEngine.UI.Image>().color);

            // NewestOnly removes the extra HUD entirely.
            Set(SagaSettings.Powers.DisplayMode, PowerDisplayMode.NewestOnly);
            Host.Frame(30);
            Assert.Null(HudPart("Saga_power_hud"));
        }

        [Fact]
        public void The_wheel_opens_on_its_key_holds_the_view_and_chooses_the_aimed_power_on_release()
        {
            Power("Eikthyr");
            Power("Bonemass");
            Attune("Eikthyr,Bonemass");
            Set(SagaSettings.Powers.ActivateAllAttuned, false);
            // The wheel key is set on its entry as a KeyboardShortcut.
            Plugin.Settings.WheelKey.Value = new KeyboardShortcut(KeyCode.F6);
            P.SetGuardianPower("GP_Bonemass");

            Input.SetKey(KeyCode.F6, true);
            Host.Frame(2);
            Assert.NotNull(HudPart("Saga_power_wheel"));
            var look = P.m_lookDir;
            // While the wheel is open, mouse look leaves the view direction unchanged.
            P.SetMouseLook(new Vector2(30f, 0f));
            Assert.Equal(look, P.m_lookDir);
            // The mouse motion over one frame aims at Eikthyr; releasing F6 closes the wheel and
            // selects it.
            Input.SetAxis("Mouse X", -3f);
            Input.SetAxis("Mouse Y", 20f);
            Host.Frame();
            Input.SetAxis("Mouse X", 0f);
            Input.SetAxis("Mouse Y", 0f);
            Input.SetKey(KeyCode.F6, false);
            Host.Frame();
            Assert.Null(HudPart("Saga_power_wheel"));
            Assert.Equal(("GP_Eikthyr", "Selected power: Eikthyr"), (P.m_guardianPower, LastMessage));
        }

        [Fact]
        public void The_wheel_opens_on_its_pad_button_aims_by_stick_or_d_pad_chooses_with_A_and_cancels_with_B()
        {
            Power("Eikthyr");
            Power("Bonemass");
            Attune("Eikthyr,Bonemass");
            Set(SagaSettings.Powers.ActivateAllAttuned, false);
            // LeftShoulder is read here as JoystickButton4.
            Set(SagaSettings.Powers.PowerWheelGamepad, PowerWheelPad.LeftShoulder);
            void Press(KeyCode key, bool down) { Input.SetKey(key, down); Host.Frame(); }
            // The axis is held for one frame and returned to rest, so each push counts once.
            void Push(string axis, float value) { Input.SetAxis(axis, value); Host.Frame(); Input.SetAxis(axis, 0f); Host.Frame(); }
            string Choice() => HudPart("Saga_power_wheel/content/choice").GetComponent<TMPro.TMP_Text>().text;

            Press(KeyCode.JoystickButton4, true);
            Host.Frame();
            Assert.NotNull(HudPart("Saga_power_wheel"));
            // Eikthyr's card is the top one: the stick pushed up points at it.
            Push("JoyRightStickY", 1f);
            Assert.Equal("Eikthyr", Choice());
            // A, JoystickButton0, chooses the aimed power and closes the wheel.
            Press(KeyCode.JoystickButton0, true);
            Assert.Null(HudPart("Saga_power_wheel"));
            Assert.Equal("GP_Eikthyr", P.m_guardianPower);
            Press(KeyCode.JoystickButton0, false);
            Press(KeyCode.JoystickButton4, false);

            Press(KeyCode.JoystickButton4, true);
            Host.Frame();
            // Two d-pad steps to the right land on Bonemass.
            Push("JoyDPadX", 1f);
            Push("JoyDPadX", 1f);
            Assert.Equal("Bonemass", Choice());
            // B, JoystickButton1, closes without choosing, so GP_Eikthyr stays.
            Press(KeyCode.JoystickButton1, true);
            Assert.Null(HudPart("Saga_power_wheel"));
            Press(KeyCode.JoystickButton1, false);
            Press(KeyCode.JoystickButton4, false);
            Assert.Equal("GP_Eikthyr", P.m_guardianPower);
        }

        [Fact]
        public void The_wheel_stays_hidden_while_all_powers_fire_tells_when_none_is_attuned_and_escape_cancels_it()
        {
            Plugin.Settings.WheelKey.Value = new KeyboardShortcut(KeyCode.F6);
            Input.SetKey(KeyCode.F6, true);
            // While every attuned power fires, the key opens no wheel.
            Host.Frame(2);
            Assert.Null(HudPart("Saga_power_wheel"));
            Input.SetKey(KeyCode.F6, false);
            Set(SagaSettings.Powers.ActivateAllAttuned, false);
            Input.SetKey(KeyCode.F6, true);
            // With activate-all off and nothing attuned, the key only prints "No attuned powers".
            Host.Frame(2);
            Assert.Equal("No attuned powers", LastMessage);
            Input.SetKey(KeyCode.F6, false);

            Power("Eikthyr");
            Attune("Eikthyr");
            Input.SetKey(KeyCode.F6, true);
            Host.Frame(2);
            Input.SetAxis("Mouse X", 20f);
            Host.Frame();
            Assert.NotNull(HudPart("Saga_power_wheel"));
            Input.SetKey(KeyCode.Escape, true);
            // The game's menu reads Escape first: under the wheel it does not pause.
            typeof(Menu).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Menu.instance, null);
            Assert.False(Menu.IsVisible());
            Host.Frame();
            Assert.Null(HudPart("Saga_power_wheel"));
            Input.SetKey(KeyCode.Escape, false);
            Input.SetKey(KeyCode.F6, false);
            Host.Frame();
            // The cancelled wheel chose nothing: the guardian power is still empty.
            Assert.Equal("", P.m_guardianPower);
        }

        [Fact]
        public void The_saga_command_shows_powers_and_kills_and_changes_kills_behind_the_cheat()
        {
            Attune("Eikthyr");
            // Without the cheat, givekills prints nothing and changes no kills.
            Assert.StartsWith("Eikthyr 0\n", Host.Console("saga powers").Single());
            Assert.Empty(Host.Console("saga givekills Eikthyr 2"));
            Host.Frame();
            Assert.Equal("", Data("kills"));

            Set(SagaSettings.Cheats.PowerCommands, true);
            // Behind the cheat the change lands on the next frame, which prints its confirmation.
            Host.Console("saga givekills Eikthyr 2");
            Assert.Equal(new[] { "Boss kills updated." }, Frame());
            Assert.Equal(new[] { "Eikthyr 2" }, Host.Console("saga kills"));
            Assert.Equal("2 boss kills granted: Eikthyr", LastMessage);
            // resetkills for all bosses of the named player clears the kills.
            Host.Console("saga resetkills all Player");
            Frame();
            Assert.Equal("", Data("kills"));
        }

        /// <summary>Runs a frame and returns what the console printed in it.</summary>
        List<string> Frame()
        {
            var console = global::Console.instance;
            // The buffer's length before the frame marks where this frame's lines begin.
            int before = console.m_chatBuffer.Count;
            Host.Frame();
            return console.m_chatBuffer.Skip(before).ToList();
        }

        [Fact]
        public void The_saga_command_prints_what_is_wrong_with_a_request()
        {
            Set(SagaSettings.Cheats.PowerCommands, true);
            Assert.Equal(new[] { "Unknown boss: Nobody" }, Host.Console("saga givekills Nobody"));
            // A negative count is refused as not whole, and 0 as outside 1 to 1000000.
            Assert.Equal(new[] { "The count must be a whole number." }, Host.Console("saga givekills Eikthyr -3"));
            Assert.Equal(new[] { "The count must be between 1 and 1000000." }, Host.Console("saga givekills Eikthyr 0"));
            Assert.Equal(new[] { "That player is not available." }, Host.Console("saga givekills Eikthyr 1 Ghost"));
            Assert.Equal(new[] { "Unknown subcommand. Use powers, kills, givekills or resetkills." }, Host.Console("saga frob"));
            // Refused requests answer at once and leave nothing for the next frame.
            Assert.Empty(Frame());
            Assert.Equal("", Data("kills"));
        }

        [Fact]
        public void The_capabilities_register_an_extra_boss_and_refuse_bad_or_repeated_ones()
        {
            var capabilities = Crucible.Plugin.Services.Capabilities;
            // The registrar is reachable as its own capability and as RegisterBoss in the powers
            // capability's delegate map.
            var register = (Func<string, string, bool>)capabilities["cyribex.saga.register_boss"].Value;
            var viaPowers = (Func<string, string, bool>)((IReadOnlyDictionary<string, Delegate>)capabilities["cyribex.saga.powers"].Value)["RegisterBoss"];
            // Registers display name Seeker Soldier for prefab SeekerBrute; killing that prefab is
            // then credited under the name.
            Assert.True(register("Seeker Soldier", "SeekerBrute"));
            Assert.Contains("Seeker Soldier", NativePowers.BossNames);
            Kill("SeekerBrute");
            Host.Frame();
            Assert.Equal("Seeker Soldier:1", Data("kills"));

            // Refused: a name already registered, a prefab already registered, a name containing
            // ':', the separator of the kills data, and a blank name.
            Assert.False(viaPowers("Seeker Soldier", "Other"));
            Assert.False(viaPowers("Other", "SeekerBrute"));
            Assert.False(viaPowers("Troll:King", "Troll"));
            Assert.False(register(" ", "Troll"));
            Assert.DoesNotContain("Other", NativePowers.BossNames);
        }
    }
}
