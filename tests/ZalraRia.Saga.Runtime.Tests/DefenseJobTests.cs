/*
 * Tests the Defense skill as the host runs Saga, using the local player from Host.Player as the
 * defender. Foes are spawned under the player's parent, and hits built by Hit are passed through
 * Player.Damage. Block props a shield or weapon in the player's hand to stand for a raised block.
 * Each test then reads the skill accumulator, health, stamina, push force or status effects. Wait
 * advances the host in 0.02 s frames, and Set changes Saga settings partway through a test, so the
 * order of steps within a test matters.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;

namespace ZalraRia.Saga.Runtime.Tests
{
    /// <summary>Defense as the host starts Saga, driven through the game's damage and block.</summary>
    public sealed class DefenseJobTests : RuntimeTest
    {
        /// <summary>
        /// The status lookups below use this stable hash of the Hardened status name as their key.
        /// </summary>
        static readonly int hardenedHash = "SagaDefense_Hardened".GetStableHashCode();

        Player P => Host.Player;

        static global::Skills.Skill Defense(Player player) => player.GetSkills().GetSkill(DefenseSkill.Type);

        /// <summary>
        /// The entry is cast to ConfigEntry&lt;T&gt;, so T must be the setting's own value type.
        /// </summary>
        void Set<T>(SagaSetting<T> setting, T value) => ((ConfigEntry<T>)Plugin.Settings.Entry(setting)).Value = value;

        T Spawn<T>(string name, Vector3 at) where T : Character
        {
            var body = new GameObject(name, typeof(ZNetView));
            // The body is parented before it is placed, so the position is set in the same space
            // as the player's.
            body.transform.SetParent(P.transform.parent, false);
            body.transform.position = at;
            return body.AddComponent<T>();
        }

        Player NewPlayer(float level)
        {
            Player player = Spawn<Player>("Player", Vector3.zero);
            Defense(player).m_level = level;
            return player;
        }

        static HitData Hit(Character attacker, float damage)
        {
            // m_blockable lets a raised block act on the hit, and the push force of 10 is the
            // figure that the stand-firm check later expects to see halved to 5.
            var hit = new HitData { m_pushForce = 10f, m_blockable = true };
            hit.m_damage.m_slash = damage;
            hit.SetAttacker(attacker);
            return hit;
        }

        /// <summary>Raises the held item as a block, raised that many seconds ago.</summary>
        static void Block(Humanoid who, float raised, bool shield = true)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_itemType = shield ? ItemDrop.ItemData.ItemType.Shield : ItemDrop.ItemData.ItemType.OneHandedWeapon;
            // Only one hand holds an item, so the item type alone decides whether this counts as a
            // shield block or a weapon block.
            if (shield) { who.m_leftItem = item; who.m_rightItem = null; }
            else { who.m_rightItem = item; who.m_leftItem = null; }
            who.m_blocking = true;
            who.m_blockTimer = raised;
        }

        /// <summary>Health the local player lost to the hit.</summary>
        float Take(Character foe, float damage)
        {
            float before = P.GetHealth();
            P.Damage(Hit(foe, damage));
            return before - P.GetHealth();
        }

        /// <summary>
        /// Rounds up to whole frames, so Wait(1f) runs 50 frames and Wait(0.5f) runs 25.
        /// </summary>
        void Wait(float seconds) => Host.Frame(Mathf.CeilToInt(seconds / 0.02f));

        void Roomy(float hp)
        {
            P.m_baseHP = hp;
            // Plenty of stamina keeps blocks from failing for lack of it, and health is refilled
            // to the new maximum.
            P.m_baseStamina = 1000f;
            P.AddStamina(1000f);
            P.SetHealth(P.GetMaxHealth());
        }

        [Fact]
        public void Hits_and_blocks_raise_defense_by_kind_size_and_cooldown()
        {
            Defense(P).m_level = 50f;
            Roomy(1000f);
            Character greyling = Spawn<Character>("Greyling", Vector3.forward);
            var gains = new System.Collections.Generic.List<float>();
            // Each action runs one second after the last one, so a cooldown from the previous gain
            // has ended before the next gain is measured.
            void Gain(System.Action act) { Wait(1f); float before = Defense(P).m_accumulator; act(); gains.Add(Defense(P).m_accumulator - before); }

            // Size 2 for 40 damage: a hit 0.5, a first shield block 1 x 3, then 1, a parry 2, a weapon block 0.5.
            Gain(() => Take(greyling, 40f));
            Block(P, 1f);
            Gain(() => Take(greyling, 40f));
            Gain(() => { Take(greyling, 40f); Take(greyling, 40f); });
            // A block raised 0.1 s ago falls inside the parry window, so this hit counts as a
            // parry.
            Block(P, 0.1f);
            Gain(() => Take(greyling, 40f));
            Block(P, 1f, shield: false);
            Gain(() => Take(greyling, 40f));
            // A hit from another player trains only with Player Hits Train on.
            P.m_blocking = false;
            Player rival = NewPlayer(0f);
            Gain(() => Take(rival, 40f));
            Set(SagaSettings.Defense.PlayerHitsTrain, true);
            Gain(() => Take(rival, 40f));

            // At size 2: a hit is 0.5 x 2 = 1, the first shield block is 1 x 3 x 2 = 6, and two
            // blocks in one second give 2, because the second adds nothing. A parry is 2 x 2 = 4
            // and a weapon block is 0.5 x 2 = 1. A rival's hit gives 0 until Player Hits Train is
            // on, and then 1.
            Assert.Equal(new[] { 1f, 6f, 2f, 4f, 1f, 0f, 1f }, gains.Select(g => (float)System.Math.Round(g, 3)));
            // The foe blocked for the first time is recorded by name in the player's custom data.
            Assert.Equal("Greyling", P.m_customData["saga.blocked_foes"]);
        }

        [Fact]
        public void Stat_perks_follow_the_level_while_defense_is_on()
        {
            Defense(P).m_level = 100f;
            P.m_foods.Add(new Player.Food { m_health = 60f });

            // 25 base + 60 food, 10% more food health and 25 flat.
            Assert.Equal(116f, P.GetMaxHealth(), 3);
            // At level 100 a dodge costs 9 stamina instead of the 10 it costs with Defense off.
            Assert.Equal(9f, P.GetDodgeStaminaUse(), 3);
            Assert.Equal(116f * 0.5f * 1.25f, P.GetStaggerTreshold(), 3);

            Block(P, 1f);
            float stamina = P.GetStamina();
            P.Damage(Hit(Spawn<Character>("Boar", Vector3.forward), 5f));
            Assert.Equal(9f, stamina - P.GetStamina(), 3);
            Assert.Equal(1.25f, P.m_adrenaline, 3);

            // Turning Defense off takes the perks away at once while the level stays at 100, so
            // health falls back to 25 + 60 = 85.
            Set(SagaSettings.General.DefenseEnabled, false);
            Assert.Equal(85f, P.GetMaxHealth(), 3);
            Assert.Equal(10f, P.GetDodgeStaminaUse(), 3);
        }

        [Fact]
        public void Damage_kept_falls_with_reduction_hardened_shield_wall_and_desperation()
        {
            Defense(P).m_level = 100f;
            Roomy(1000f);
            Character troll = Spawn<Character>("Troll", Vector3.forward);

            // At level 100, 10% is taken off, so 100 damage becomes 90.
            Assert.Equal(90f, Take(troll, 100f), 2);
            // The first hit left one Hardened stack, which takes off a further 3%.
            Assert.Equal(100f * 0.9f * 0.97f, Take(troll, 100f), 2);

            // An ally blocking with a shield, at Shield Wall's level, one metre ahead of the player.
            var shield = new GameObject("ShieldWood").AddComponent<ItemDrop>();
            shield.transform.SetParent(P.transform.parent, false);
            shield.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
            // Registering the shield prefab lets the ally's "ShieldWood" name resolve to a shield
            // item.
            ObjectDB.instance.m_items.Add(shield.gameObject);
            Player ally = NewPlayer(50f);
            ally.transform.position = Vector3.forward;
            ally.m_visEquipment.SetLeftItem("ShieldWood");
            Block(ally, 1f);
            // Two Hardened stacks give 0.94, and the blocking ally one metre ahead adds Shield
            // Wall's 0.9.
            Assert.Equal(100f * 0.9f * 0.94f * 0.9f, Take(troll, 100f), 2);

            // Below a quarter of max health the reduction doubles.
            P.SetHealth(100f);
            // 100 of at least 1000 max health is below a quarter, so the reduction doubles to 0.8.
            // Three Hardened stacks give 0.91, and Shield Wall still gives 0.9.
            Assert.Equal(10f * 0.8f * 0.91f * 0.9f, Take(troll, 10f), 2);
        }

        [Fact]
        public void Blocks_bash_stand_firm_return_thorns_and_parry_later()
        {
            Defense(P).m_level = 100f;
            Roomy(1000f);
            // A 100% bash chance makes the stagger certain, so the assertion does not depend on
            // chance.
            Set(SagaSettings.Defense.ShieldBashChanceAt100, 100f);
            Character troll = Spawn<Character>("Troll", Vector3.forward);
            Block(P, 1f);
            HitData hit = Hit(troll, 40f);
            P.Damage(hit);

            Assert.True(troll.IsStaggering());
            // Standing firm halves the push force, from 10 to 5.
            Assert.Equal(5f, hit.m_pushForce, 3);
            // The shield stopped 10 of 40; 10% of that comes back.
            Assert.Equal(99f, troll.GetHealth(), 3);

            Set(SagaSettings.Defense.ShieldBashChanceAt100, 0f);
            Character early = Spawn<Character>("Troll", Vector3.forward), late = Spawn<Character>("Troll", Vector3.forward);
            // The window is 0.25 s and 0.1 s more at level 100: a parry staggers the attacker.
            Block(P, 0.3f);
            P.Damage(Hit(early, 40f));
            // The parry leaves the block timer as it was.
            Assert.Equal(0.3f, P.m_blockTimer);
            Block(P, 0.4f);
            P.Damage(Hit(late, 40f));
            Assert.True(early.IsStaggering());
            Assert.False(late.IsStaggering());
            // No error logged under the Saga defense name appears in the captured output.
            Assert.DoesNotContain("Saga defense", Output.ToString());
        }

        [Fact]
        public void Regeneration_heals_out_of_combat_and_resets_for_a_new_player()
        {
            Defense(P).m_level = 100f;
            // Max health is 100 base + 25 flat from the perk = 125.
            Roomy(100f);
            Set(SagaSettings.Defense.RegenerationAt100, 20f);
            Set(SagaSettings.Defense.RegenerationInterval, 1f);
            Set(SagaSettings.Defense.OutOfCombatDelay, 3f);
            P.SetHealth(50f);
            // 10 damage less 10% is 9, which leaves 41.
            Take(Spawn<Character>("Neck", Vector3.forward), 10f);

            Wait(2f);
            // Two seconds is still inside the 3 s out-of-combat delay, so no healing has happened
            // yet.
            Assert.Equal(41f, P.GetHealth(), 3);
            Wait(2.5f);
            // 20% of 125 max health each second once out of combat.
            Assert.True(P.GetHealth() >= 66f);

            Take(Spawn<Character>("Neck", Vector3.forward), 10f);
            Player next = NewPlayer(100f);
            // The next player heals within 1.1 s despite the 3 s delay, so the previous player's
            // combat timer does not carry over to it.
            next.SetLocalPlayer();
            next.SetHealth(10f);
            Wait(1.1f);
            Assert.Equal(20f, next.GetHealth(), 3);
        }

        [Fact]
        public void Hardened_stacks_show_as_a_status_until_they_end()
        {
            Defense(P).m_level = 100f;
            Roomy(1000f);
            Take(Spawn<Character>("Troll", Vector3.forward), 10f);
            Take(Spawn<Character>("Troll", Vector3.forward), 10f);

            Wait(0.5f);
            StatusEffect status = P.GetSEMan().GetStatusEffect(hardenedHash);
            Assert.IsType<DefenseStatus>(status);
            // The icon text shows the stack count and the remaining seconds: 2 stacks with 8 s
            // left after 0.5 s of waiting.
            Assert.Equal("2x 8s", status.GetIconText());

            Wait(9f);
            Assert.Null(P.GetSEMan().GetStatusEffect(hardenedHash));

            Take(Spawn<Character>("Troll", Vector3.forward), 10f);
            NewPlayer(0f).SetLocalPlayer();
            Host.Frame();
            // After the local player changes and one frame runs, P, read afresh through
            // Host.Player, carries no Hardened status.
            Assert.Null(P.GetSEMan().GetStatusEffect(hardenedHash));
        }
    }
}
