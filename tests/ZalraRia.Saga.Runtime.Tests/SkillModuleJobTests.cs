/*
 * Runtime tests for the skill modules. Each one calls the game method that a module's patch sits
 * on, using a player and creatures made for the test. A static Harmony postfix on
 * FloatingText.Show records every shown text in a static list. The instance constructor clears
 * that list because xUnit builds a new instance for each test. The helpers build creatures, hits
 * that carry an attacker and a skill, weapons, status-effect ticks, a backstab scene and roll
 * frames. The expected numbers rely on what the asserts show: creatures start at 100 health, and
 * the player at 25 health and 50 stamina.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using SkillType = Skills.SkillType;

namespace ZalraRia.Saga.Runtime.Tests
{
    /// <summary>
    /// The skill modules (issue 8) as the host starts Saga, each driven through the game method its
    /// patch sits on.
    /// </summary>
    public sealed class SkillModuleJobTests : RuntimeTest
    {
        /// <summary>What FloatingText showed; nothing renders, so the call is watched.</summary>
        static readonly List<string> shown = new List<string>();

        /// <summary>
        /// The static constructor runs once per process, so the patch is applied once for every
        /// test in the class.
        /// </summary>
        static SkillModuleJobTests() => new Harmony("saga.tests.floating_text").Patch(
            AccessTools.Method(typeof(FloatingText), nameof(FloatingText.Show)),
            postfix: new HarmonyMethod(typeof(SkillModuleJobTests), nameof(Shown)));

        /// <summary>
        /// Harmony binds the parameter named text to the patched method's argument of the same
        /// name.
        /// </summary>
        static void Shown(string text) => shown.Add(text);

        public SkillModuleJobTests() => shown.Clear();

        Player P => Host.Player;

        global::Skills.Skill Skill(SkillType type) => P.GetSkills().GetSkill(type);

        void Level(SkillType type, float level) => Skill(type).m_level = level;

        /// <summary>
        /// The cast only holds when T matches the setting's type.
        /// </summary>
        void Set<T>(SagaSetting<T> setting, T value) => ((ConfigEntry<T>)Plugin.Settings.Entry(setting)).Value = value;

        /// <summary>
        /// Each creature has a ZNetView, sits next to the player at x along the X axis, and gets
        /// MonsterAI unless ai is false.
        /// </summary>
        Character Creature(string name, float x = 0f, bool ai = true)
        {
            var body = new GameObject(name, typeof(ZNetView));
            body.transform.SetParent(P.transform.parent, false);
            body.transform.position = new Vector3(x, 0f, 0f);
            Character character = body.AddComponent<Character>();
            if (ai) body.AddComponent<MonsterAI>();
            return character;
        }

        /// <summary>
        /// The hit deals slash damage only and names the attacker, which is null for hits that have
        /// none.
        /// </summary>
        static HitData Hit(Character attacker, float damage, SkillType skill = SkillType.None)
        {
            var hit = new HitData { m_skill = skill };
            hit.m_damage.m_slash = damage;
            hit.SetAttacker(attacker);
            return hit;
        }

        static ItemDrop.ItemData Weapon(SkillType skill, Attack.AttackType type = Attack.AttackType.Horizontal)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            item.m_shared.m_skillType = skill;
            item.m_shared.m_attack.m_attackType = type;
            return item;
        }

        /// <summary>One burning or poison tick on the player, through the effect's own update.</summary>
        void Tick<T>() where T : StatusEffect
        {
            var effect = ScriptableObject.CreateInstance<T>();
            effect.Setup(P);
            effect.UpdateStatusEffect(1f);
        }

        /// <summary>A greydwarf the player, id 42, backstabs for 5 with a bonus of 3.</summary>
        Character Backstabbed()
        {
            // The player id is set so the backstab can be credited back to this player.
            P.SetPlayerID(42L, "Tester");
            Character greydwarf = Creature("Greydwarf");
            // The world's prefab table holds the player; the creature made here is added.
            ZNetScene.instance.m_prefabs.Add(greydwarf.gameObject);
            // With no Sneak, 5 damage with a bonus of 3 deals 15, which leaves 85.
            HitData stab = Hit(P, 5f);
            stab.m_backstabBonus = 3f;
            greydwarf.Damage(stab);
            return greydwarf;
        }

        /// <summary>Frames of the player's roll: the world's frame, then the dodge upkeep.</summary>
        void Roll(int frames)
        {
            // Each frame advances the dodge by 0.02 s, so 21 frames make 0.42 s.
            for (int i = 0; i < frames; i++) { Host.Frame(); P.UpdateDodge(0.02f); }
        }

        [Fact]
        public void Weapon_edges_at_fifty_shape_the_damage_a_foe_takes()
        {
            Level(SkillType.Swords, 50);
            Level(SkillType.Knives, 50);
            Level(SkillType.Axes, 50);
            Character steady = Creature("Boar", ai: false), reeling = Creature("Boar", ai: false);
            reeling.Stagger(Vector3.zero);
            steady.Damage(Hit(P, 20f, SkillType.Swords));
            reeling.Damage(Hit(P, 20f, SkillType.Swords));
            // At 50 in Swords, a staggered target takes 25% more: 20 becomes 25 and leaves 75,
            // while the steady target keeps 80.
            Assert.Equal(80f, steady.GetHealth());
            Assert.Equal(75f, reeling.GetHealth());

            HitData stab = Hit(P, 20f, SkillType.Knives);
            Creature("Neck", ai: false).Damage(stab);
            // At 50 in Knives, a stab adds 20% of its damage as poison: 20 gives 4.
            Assert.Equal(4f, stab.m_damage.m_poison);

            // The axe chain: a second swing at the same target within 3 s adds 5%.
            Character troll = Creature("Troll", ai: false);
            troll.Damage(Hit(P, 20f, SkillType.Axes));
            troll.Damage(Hit(P, 20f, SkillType.Axes));
            // The second hit deals 20 × 1.05 = 21.
            Assert.Equal(100f - 20f - 21f, troll.GetHealth(), 3);

            // Clubs stagger 30% harder (40 reaches the 50 threshold), polearms push 30% further,
            // thrown spears deal 25% and bare fists 50% more.
            foreach (SkillType type in new[] { SkillType.Clubs, SkillType.Polearms, SkillType.Spears, SkillType.Unarmed })
                Level(type, 50);
            Character clubbed = Creature("Boar", ai: false), speared = Creature("Boar", ai: false), punched = Creature("Boar", ai: false);
            // 40 × 1.3 = 52, which reaches the stagger threshold.
            clubbed.Damage(Hit(P, 40f, SkillType.Clubs));
            Assert.True(clubbed.IsStaggering());
            HitData shove = Hit(P, 10f, SkillType.Polearms);
            shove.m_pushForce = 10f;
            Creature("Boar", ai: false).Damage(shove);
            // A push of 10 × 1.3 gives 13.
            Assert.Equal(13f, shove.m_pushForce, 3);
            HitData thrown = Hit(P, 20f, SkillType.Spears);
            thrown.m_ranged = true;
            speared.Damage(thrown);
            // A thrown spear deals 20 × 1.25 = 25, and bare fists deal 20 × 1.5 = 30.
            Assert.Equal(75f, speared.GetHealth());
            punched.Damage(Hit(P, 20f, SkillType.Unarmed));
            Assert.Equal(70f, punched.GetHealth());
        }

        [Fact]
        public void Edges_need_fifty_in_the_hits_own_skill_and_the_sneak_rider_outlasts_weapon_mastery_off()
        {
            Level(SkillType.Swords, 49);
            Level(SkillType.Sneak, 100);
            Character reeling = Creature("Boar", ai: false);
            reeling.Stagger(Vector3.zero);
            // At 49 the staggered bonus is not given: 20 leaves 80.
            reeling.Damage(Hit(P, 20f, SkillType.Swords));
            Assert.Equal(80f, reeling.GetHealth());

            Level(SkillType.Swords, 50);
            Set(SagaSettings.General.WeaponMasteryEnabled, false);
            Character greyling = Creature("Greyling");
            greyling.Stagger(Vector3.zero);
            HitData stab = Hit(P, 10f, SkillType.Swords);
            stab.m_backstabBonus = 3f;
            // With weapon mastery off, the Sneak rider still applies: 10 × 3 × 1.5 = 45, and the
            // staggered 25% is not added.
            greyling.Damage(stab);
            Assert.Equal(100f - 45f, greyling.GetHealth());
        }

        [Fact]
        public void Ranged_spares_arrows_keeps_reloads_and_eases_magic_at_fifty()
        {
            foreach (SkillType type in new[] { SkillType.Bows, SkillType.Crossbows, SkillType.ElementalMagic, SkillType.BloodMagic })
                Level(type, 50);
            var arrows = new ItemDrop.ItemData { m_stack = 200 };
            arrows.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
            arrows.m_shared.m_ammoType = "arrow";
            arrows.m_shared.m_maxStackSize = 200;
            P.GetInventory().AddItem(arrows);
            ItemDrop.ItemData bow = Weapon(SkillType.Bows, Attack.AttackType.Projectile);
            bow.m_shared.m_ammoType = "arrow";
            var shot = new Attack { m_character = P, m_weapon = bow };
            // Each of the 200 shots must succeed whether or not it uses an arrow.
            for (int i = 0; i < 200; i++) Assert.True(shot.UseAmmo(out _));
            // 12.5% of the shots keep their arrow.
            Assert.InRange(arrows.m_stack, 5, 60);

            ItemDrop.ItemData crossbow = Weapon(SkillType.Crossbows);
            crossbow.m_shared.m_attack.m_reloadTime = 2f;
            P.EquipItem(crossbow);
            // A 2 s reload runs for 1.2 s and is cleared. Queued again, it starts at 1.2 instead
            // of 0.
            P.QueueReloadAction();
            P.UpdateActionQueue(1.2f);
            P.ClearActionQueue();
            P.QueueReloadAction();
            Assert.Equal(1.2f, P.m_actionQueue[0].m_time);

            P.EquipItem(Weapon(SkillType.ElementalMagic));
            float regen = 1f;
            P.GetSEMan().ModifyEitrRegen(ref regen);
            // At 50 in Elemental Magic, eitr regeneration is multiplied by 1.25.
            Assert.Equal(1.25f, regen);

            ItemDrop.ItemData staff = Weapon(SkillType.BloodMagic);
            staff.m_shared.m_attack.m_attackHealth = 8f;
            P.EquipItem(staff);
            Assert.True(P.StartAttack(null, false));
            // The attack's health cost of 8 is cut by a quarter to 6, which leaves 19.
            Assert.Equal(25f - 6f, P.GetHealth());

            // A shield the player cast takes a troll's 60: Blood Magic gains 60 / 40.
            var shield = (SE_Shield)P.GetSEMan().AddStatusEffect(ScriptableObject.CreateInstance<SE_Shield>());
            shield.SetAttacker(P);
            P.Damage(Hit(Creature("Troll"), 60f));
            // 60 absorbed divided by 40 gives 1.5 experience.
            Assert.Equal(1.5f, Skill(SkillType.BloodMagic).m_accumulator);
        }

        [Fact]
        public void Running_carries_more_eases_the_burden_and_gives_a_second_wind()
        {
            Level(SkillType.Run, 75);
            // The carry limit is 300 plus 37.5 at Run 75.
            Assert.Equal(300f + 37.5f, P.GetMaxCarryWeight());
            // A negative limit forces the overloaded state. Over 1 s the drain of 10 is halved to
            // 5 while the field still reads 10.
            P.m_maxCarryWeight = -100f;
            P.UpdateStats(1f);
            Assert.Equal(50f - 5f, P.GetStamina());
            Assert.Equal(10f, P.m_encumberedStaminaDrain);

            // Running dry: the wind gives 30 stamina, the run goes on and says so.
            P.m_maxCarryWeight = 300f;
            // The stamina is left at 0.1, so the run would stop without the second wind.
            P.UseStamina(P.GetStamina() - 0.1f);
            Assert.True(P.CheckRun(Vector3.forward, 0.02f));
            Assert.Equal(30f, P.GetStamina(), 3);
            Assert.Equal(new[] { SagaText.Text("running_second_wind") }, shown);
            // The cooldown counts down from at least 179 s.
            Assert.True(NativeRunning.ReadyIn > 179f);
            // Within the cooldown a run that drains the bar simply stops.
            P.UseStamina(P.GetStamina() - 0.1f);
            Assert.False(P.CheckRun(Vector3.forward, 0.02f));
            Assert.Single(shown);
        }

        [Fact]
        public void Swimming_dries_faster_holds_breath_drowns_softer_and_reaches_further()
        {
            Level(SkillType.Swim, 50);
            StatusEffect wet = ScriptableObject.CreateInstance<StatusEffect>();
            wet.name = "Wet";
            wet.m_ttl = 20f;
            ObjectDB.instance.m_StatusEffects.Add(wet);
            P.m_waterLevel = 2f;
            // With no stamina left, swimming starts the breath and drowning clocks at once.
            P.UseStamina(P.GetStamina());
            void Swim(int frames)
            {
                for (int i = 0; i < frames; i++) { Host.Frame(); P.OnSwimming(Vector3.zero, 0.02f); }
            }

            // Out of stamina, the breath holds for 1.5 s at 50 before the drowning clock runs.
            Swim(70);
            Assert.Equal(0f, P.m_drownDamageTimer);
            // Wet lasts 20 * 0.75, however often the water renews it.
            Assert.Equal(15f, P.GetSEMan().GetStatusEffect(SEMan.s_statusEffectWet).m_ttl);
            // A second past the breath, drowning takes 2 * 0.75.
            Swim(60);
            // 60 more frames pass the breath. Drowning then deals 2 × 0.75 = 1.5.
            Assert.Equal(25f - 1.5f, P.GetHealth());

            // The drop lies at 2.9 m. The pickup range field keeps 2, yet the item is picked up,
            // so the wider reach comes from the patch. Unity's bool conversion reads the destroyed
            // drop as false.
            ItemDrop drop = ItemDrop.DropItem(new ItemDrop.ItemData(), 1, new Vector3(2.9f, 0f, 0f), Quaternion.identity);
            P.AutoPickup(0.02f);
            Assert.False(drop);
            Assert.Equal(2f, P.m_autoPickupRange);
        }

        [Fact]
        public void Jumping_costs_less_and_lands_softer_with_a_roll_at_fifty()
        {
            Level(SkillType.Jump, 50);
            P.Jump();
            // A jump costs 10 × 0.75 = 7.5 stamina, and the usage field keeps 10.
            Assert.Equal(50f - 7.5f, P.GetStamina());
            Assert.Equal(10f, P.m_jumpStaminaUsage);

            // A 10 m fall rolled out moving where one looks costs nothing...
            P.m_moveDir = Vector3.forward;
            P.m_maxAirAltitude = 10f;
            P.Land();
            Assert.Equal(25f, P.GetHealth());
            // ...standing, 37.5 falls to (10 - 6) / 16 * 100 * 0.75.
            P.m_moveDir = Vector3.zero;
            P.m_maxAirAltitude = 10f;
            P.Land();
            // A standing landing takes 18.75 from a fall of 10 m.
            Assert.Equal(25f - 18.75f, P.GetHealth());
        }

        [Fact]
        public void Riding_speeds_the_mount_and_softens_its_hits_by_the_riders_skill()
        {
            Level(SkillType.Ride, 100);
            Character lox = Creature("Lox");
            lox.m_rider = P;
            // At Ride 100 the mount's run speed factor is 1.15, and a 20 hit on it deals 15.
            Assert.Equal(1.15f, lox.GetRunSpeedFactor(), 4);
            lox.Damage(Hit(null, 20f));
            Assert.Equal(100f - 15f, lox.GetHealth());
        }

        [Fact]
        public void Sneak_backstabs_harder_steps_softer_and_vanishes_at_seventy_five()
        {
            Level(SkillType.Sneak, 100);
            Character greyling = Creature("Greyling", 100f);
            HitData stab = Hit(P, 10f);
            stab.m_backstabBonus = 3f;
            // The greyling stands 100 m away. The hit deals 10 × 3 × 1.5 = 45.
            greyling.Damage(stab);
            Assert.Equal(100f - 45f, greyling.GetHealth());

            P.SetCrouch(true);
            P.RPC_AddNoise(0L, 20f);
            // Noise of 20 made while crouched is halved to 10.
            Assert.Equal(10f, P.m_noiseRange);

            // Three quiet seconds crouched: the troll 20 m off loses the player.
            var hunter = (MonsterAI)Creature("Troll", 20f).GetBaseAI();
            hunter.m_targetCreature = P;
            hunter.SetAlerted(true);
            // The loop runs until the troll drops its target, with at most 200 frames and player
            // updates.
            for (int i = 0; i < 200 && hunter.m_targetCreature != null; i++) { Host.Frame(); P.Update(); }
            Assert.Null(hunter.m_targetCreature);
            Assert.False(hunter.IsAlerted());
            Assert.Equal(new[] { "Vanished" }, shown);
        }

        [Fact]
        public void Crouched_sneak_moves_faster_hides_better_and_keeps_the_crouch_through_burning_and_poison()
        {
            Skill(SkillType.Sneak).m_level = 100f;
            P.SetCrouch(true);
            P.m_moveDir = Vector3.forward;
            P.UpdateWalking(1f);
            // The game's crouch speed 2 times Sneak Speed At 100 (1.5), for this update only.
            Assert.Equal(3f, P.transform.position.z, 3);
            // The 3 m comes from a speed of 2 × 1.5 over 1 s. Afterwards the crouch speed field is
            // back at 2.
            Assert.Equal(2f, P.m_crouchSpeed);

            P.UpdateStealth(0.02f);
            // Full light at 100 with the factor 2: 1 - 0.4 × 2.
            Assert.Equal(0.2f, P.m_stealthFactor, 3);
            // A skill factor of 1 and half light give the second stealth value.
            Set(SagaSettings.Sneak.VisibilitySkillFactor, 1f);
            StealthSystem.instance.m_lightLevel = 0.5f;
            P.UpdateStealth(0.02f);
            StealthSystem.instance.m_lightLevel = 1f;
            // Half light: 0.75 - 0.35.
            Assert.Equal(0.4f, P.m_stealthFactor, 3);

            // Burning and poison ticks hurt the player without ending the crouch, while a direct
            // hit does end it.
            Tick<SE_Burning>();
            Tick<SE_Poison>();
            Assert.True(P.IsCrouching());
            Assert.True(P.GetHealth() < P.GetMaxHealth());
            P.Damage(Hit(null, 1f));
            Assert.False(P.IsCrouching());

            // A tick that staggers still stands the player up, as does any tick with the setting off.
            P.SetCrouch(true);
            // A stagger damage factor of 0 makes the poison tick stagger the player.
            P.m_staggerDamageFactor = 0f;
            Tick<SE_Poison>();
            Assert.False(P.IsCrouching());
            Host.Frame(60);
            P.m_staggerDamageFactor = 0.5f;
            P.SetCrouch(true);
            // With Keep Crouching off, any damage tick stands the player up.
            Set(SagaSettings.Sneak.KeepCrouching, false);
            Tick<SE_Burning>();
            Assert.False(P.IsCrouching());

            // With sneak off, stealth in full light reads 0.5 and a 1 s walk covers the game's 2
            // m.
            Set(SagaSettings.General.SneakEnabled, false);
            P.SetCrouch(true);
            P.UpdateStealth(0.02f);
            Assert.Equal(0.5f, P.m_stealthFactor, 3);
            P.transform.position = Vector3.zero;
            P.UpdateWalking(1f);
            Assert.Equal(2f, P.transform.position.z, 3);
        }

        [Fact]
        public void Dodging_rolls_longer_counters_after_a_dodged_hit_and_rolls_heavy_at_seventy_five()
        {
            Level(SkillType.Dodge, 100);
            Character draugr = Creature("Draugr", 1f);
            // The roll is started and advanced one frame before the dodgeable 30 hit, which then
            // deals nothing.
            P.Dodge(Vector3.forward);
            Roll(1);
            HitData blow = Hit(draugr, 30f);
            blow.m_dodgeable = true;
            P.Damage(blow);
            Assert.Equal(25f, P.GetHealth());
            // The protected 0.4 s are followed by 30% more while the roll goes on.
            Roll(21);
            Assert.True(P.m_dodgeInvincible);
            Roll(7);
            Assert.True(P.InDodge());
            Assert.False(P.m_dodgeInvincible);

            // The dodged hit armed the counter: the next swing deals 25% more and calls it out.
            P.EquipItem(Weapon(SkillType.Clubs));
            Assert.True(P.StartAttack(null, false));
            draugr.Damage(Hit(P, 20f, SkillType.Clubs));
            // The counter turns 20 into 25, which leaves 75, and the callout is shown once.
            Assert.Equal(75f, draugr.GetHealth());
            Assert.Equal(new[] { SagaText.Text("dodging_counter_callout") }, shown);

            // Over the carry limit a roll still goes, at twice the stamina.
            Roll(30);
            P.m_maxCarryWeight = -100f;
            float stamina = P.GetStamina();
            P.Dodge(Vector3.forward);
            Roll(1);
            Assert.True(P.InDodge());
            Assert.Equal(stamina - 20f, P.GetStamina());
        }

        [Fact]
        public void Below_seventy_five_an_overloaded_player_does_not_roll()
        {
            Level(SkillType.Dodge, 74);
            P.m_maxCarryWeight = -100f;
            P.Dodge(Vector3.forward);
            Roll(1);
            // At 74 an overloaded roll does not start, and no stamina is spent.
            Assert.False(P.InDodge());
            Assert.Equal(50f, P.GetStamina());
        }

        [Fact]
        public void A_backstab_credits_the_attackers_sneak_once_through_the_authority()
        {
            Character greydwarf = Backstabbed();
            // 85 is 5 × 3, with no Sneak rider at level 0.
            Assert.Equal(85f, greydwarf.GetHealth());
            // The frames let the credit pass through the authority before the skill is read.
            Host.Frame(60);
            // Backstab Experience 1 takes Sneak from 0 to 1, once.
            Assert.Equal(1f, Skill(SkillType.Sneak).m_level);
            Assert.Equal(0f, Skill(SkillType.Sneak).m_accumulator);
            Assert.DoesNotContain("Backstab credit refused", Output.ToString());
        }

        [Fact]
        public void With_sneak_off_a_backstab_keeps_the_native_bonus_and_credits_nothing()
        {
            Set(SagaSettings.General.SneakEnabled, false);
            Level(SkillType.Sneak, 50);
            Character greydwarf = Backstabbed();
            Host.Frame(60);
            Assert.Equal(85f, greydwarf.GetHealth());
            // With sneak off the native bonus still applies, and Sneak gains no experience.
            Assert.Equal(0f, Skill(SkillType.Sneak).m_accumulator);
        }

        [Fact]
        public void Gain_notices_show_the_experience_a_raise_gave_per_the_setting()
        {
            // Notices read "<skill> +<amount>"; level-up messages are the game's own.
            var messages = MessageHud.instance.m_messages;
            // Only messages containing " +" count as notices, so the game's own level-up messages
            // are left out.
            string[] Notices() => messages.Where(m => m.Contains(" +")).ToArray();
            Skill(SkillType.Jump).m_level = 10f;
            Skill(SkillType.Jump).m_accumulator = 3f;
            Skill(SkillType.Sneak).m_level = 10f;
            Host.Frame();
            // With the default setting, no raise produces a notice.
            P.RaiseSkill(SkillType.Run, 1f);
            Assert.Empty(Notices());

            Set(SagaSettings.Progression.SkillGainNotices, SkillGainNotices.SagaSkills);
            P.RaiseSkill(SkillType.Run, 1f);
            P.RaiseSkill(SkillType.Sneak, 2f);
            // Under SagaSkills only the Sneak raise gives a notice, and it shows +2.
            Assert.EndsWith(" +2", Assert.Single(Notices()));

            Set(SagaSettings.Progression.SkillGainNotices, SkillGainNotices.All);
            P.RaiseSkill(SkillType.Jump, 20f);
            // Through a level-up: the cost of reaching 11 plus what is left over, minus the 3 held.
            Assert.Equal(11f, Skill(SkillType.Jump).m_level);
            Assert.EndsWith(" +20", Notices().Last());
            Assert.Equal(2, Notices().Length);
        }

        [Fact]
        public void Recovery_imports_the_legacy_best_and_speeds_regaining_and_switching()
        {
            // The character logs out and in again with a legacy best of Swords 40.
            Player.m_localPlayer = null;
            Host.Frame();
            P.m_customData.Clear();
            P.m_customData["grindstone_best_levels"] = "1:40";
            Level(SkillType.Swords, 10);
            P.SetLocalPlayer();
            Host.Frame();
            Assert.Equal("1:40", P.m_customData["saga.best_levels"]);

            P.RaiseSkill(SkillType.Swords, 1f);
            // Below the imported best of 40, a raise of 1 becomes 2.
            Assert.Equal(2f, Skill(SkillType.Swords).m_accumulator);
            // Knives below the best current weapon train half again as fast.
            P.RaiseSkill(SkillType.Knives, 0.2f);
            // Knives gain 0.2 × 1.5 = 0.3.
            Assert.Equal(0.3f, Skill(SkillType.Knives).m_accumulator, 4);
            // A new best is remembered in the character's data.
            P.GetSkills().CheatRaiseSkill("swords", 35f);
            // 10 plus 35 is 45, which becomes the new best.
            Assert.Equal("1:45", P.m_customData["saga.best_levels"]);
        }

        [Fact]
        public void A_reset_skill_loses_its_catch_up_and_a_legacy_best_found_later_is_not_imported()
        {
            // The legacy best is written after login, so it is never imported. The cheat raise
            // then records Swords at 30 under the Saga key.
            P.m_customData["grindstone_best_levels"] = "2:40";
            P.GetSkills().CheatRaiseSkill("swords", 30f);
            Assert.Equal("1:30", P.m_customData["saga.best_levels"]);
            P.GetSkills().ResetSkill(SkillType.Swords);
            // Resetting the skill clears its best.
            Assert.Equal("", P.m_customData["saga.best_levels"]);

            P.RaiseSkill(SkillType.Swords, 0.5f);
            P.RaiseSkill(SkillType.Knives, 0.2f);
            // With no best left, neither raise gets catch-up.
            Assert.Equal(0.5f, Skill(SkillType.Swords).m_accumulator);
            Assert.Equal(0.2f, Skill(SkillType.Knives).m_accumulator);
        }

        [Fact]
        public void Death_lowers_skills_by_the_planned_loss_with_overrides_and_kept_progress()
        {
            Skill(SkillType.Swords).m_level = 50f;
            Skill(SkillType.Swords).m_accumulator = 4f;
            Skill(SkillType.Run).m_level = 40f;
            Skill(SkillType.Run).m_accumulator = 2f;
            Set(SagaSettings.Progression.SkillLossOnDeath, 10f);
            Set(SagaSettings.Progression.LoseProgressOnDeath, false);
            P.GetSkills().OnDeath();
            // A 10% loss turns 50 into 45 and 40 into 36. The accumulator is kept, and the game's
            // own factor stays at 0.25.
            Assert.Equal(45f, Skill(SkillType.Swords).m_level, 3);
            Assert.Equal(4f, Skill(SkillType.Swords).m_accumulator);
            Assert.Equal(36f, Skill(SkillType.Run).m_level, 3);
            Assert.Equal(0.25f, P.GetSkills().m_deathLowerFactor);

            Set(SagaSettings.Progression.SkillLossOverrides, "Swords=0, Run=50");
            Set(SagaSettings.Progression.LoseProgressOnDeath, true);
            P.GetSkills().OnDeath();
            // The overrides give Swords 0%, so it keeps 45 but loses its progress, and Run 50%, so
            // 36 becomes 18.
            Assert.Equal(45f, Skill(SkillType.Swords).m_level, 3);
            Assert.Equal(0f, Skill(SkillType.Swords).m_accumulator);
            Assert.Equal(18f, Skill(SkillType.Run).m_level, 3);

            // No loss, kept progress and no override loss: the game's loss does not run.
            Set(SagaSettings.Progression.SkillLossOverrides, "");
            Set(SagaSettings.Progression.SkillLossOnDeath, 0f);
            Set(SagaSettings.Progression.LoseProgressOnDeath, false);
            Skill(SkillType.Run).m_accumulator = 2f;
            MessageHud.instance.m_messages.Clear();
            // With no loss of any kind, OnDeath changes nothing and shows no message.
            P.GetSkills().OnDeath();
            Assert.Equal(18f, Skill(SkillType.Run).m_level, 3);
            Assert.Equal(2f, Skill(SkillType.Run).m_accumulator);
            Assert.Empty(MessageHud.instance.m_messages);

            // Saga off: the game's own death factor.
            Set(SagaSettings.General.Enabled, false);
            P.GetSkills().OnDeath();
            // With Saga off, the game's factor of 0.25 turns 18 into 13.5.
            Assert.Equal(13.5f, Skill(SkillType.Run).m_level, 3);
        }

        [Fact]
        public void Stopping_removes_the_handlers_saga_registered_and_keeps_the_others()
        {
            Dictionary<int, RoutedMethodBase> routed = ZRoutedRpc.instance.m_functions;
            Assert.True(routed.ContainsKey("saga.BossDeath".GetStableHashCode()));
            Assert.True(P.m_nview.m_functions.ContainsKey("saga.PowerCommand".GetStableHashCode()));
            // Handlers registered from outside Saga, including one whose name starts with saga.,
            // must survive the stop.
            ZRoutedRpc.instance.Register<ZPackage>("saga.BossKill", (sender, package) => { });
            ZRoutedRpc.instance.Register<ZPackage>("other.Report", (sender, package) => { });
            P.m_nview.Register<ZPackage>("other.Command", (sender, package) => { });

            // Saga stops while the world goes on.
            Object.Destroy(Host.Plugins.OfType<Plugin>().Single());
            Assert.False(routed.ContainsKey("saga.BossDeath".GetStableHashCode()));
            Assert.False(P.m_nview.m_functions.ContainsKey("saga.PowerCommand".GetStableHashCode()));
            Assert.True(routed.ContainsKey("saga.BossKill".GetStableHashCode()));
            Assert.True(routed.ContainsKey("other.Report".GetStableHashCode()));
            Assert.True(P.m_nview.m_functions.ContainsKey("other.Command".GetStableHashCode()));
        }
    }
}
