using System;
using System.IO;
using UnityEngine;
using Xunit;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;

namespace ZalraRia.Saga.Runtime.Tests
{
    using Skills = global::Skills;

    /// <summary>Chopping, mining, reeling and picking on the game stand-in, with the experience each raise gives.</summary>
    public sealed class GatheringJobTests : RuntimeTest
    {
        Player P => Host.Player;

        /// <summary>At level 50 a raise only adds to the accumulator, so the gain reads exactly.</summary>
        Skills.Skill Skill(Skills.SkillType type)
        {
            var skill = P.GetSkills().GetSkill(type);
            skill.m_level = 50;
            return skill;
        }

        static float Gain(Skills.Skill skill, Action act)
        {
            float before = skill.m_accumulator;
            act();
            return skill.m_accumulator - before;
        }

        /// <summary>
        /// The setting is written through the entry's boxed value, so it applies to the next raise
        /// in the same test.
        /// </summary>
        static void Set(SagaSetting setting, object value) => Plugin.Settings.Entry(setting).BoxedValue = value;
        /// <summary>
        /// ZNetView is added in the constructor, so it is on the object before the component T is.
        /// </summary>
        static T Spawn<T>(string name) where T : Component => new GameObject(name, typeof(ZNetView)).AddComponent<T>();

        HitData Hit(int toolTier)
        {
            var hit = new HitData { m_toolTier = toolTier };
            // Setting both chop and pickaxe damage lets one hit serve trees and rocks alike. The
            // tool tier is what varies, and the player is the attacker so the experience goes to
            // the local player.
            hit.m_damage.m_chop = hit.m_damage.m_pickaxe = 1;
            hit.SetAttacker(P);
            return hit;
        }

        [Fact]
        public void Chopping_scales_by_the_wood_tier_the_tool_and_small_wood()
        {
            var wood = Skill(Skills.SkillType.WoodCutting);
            var tree = Spawn<TreeBase>("Beech");
            tree.m_minToolTier = 2;
            tree.m_health = 200;
            // Tier 2 wood at 50% per tier doubles the swing; a tool that cannot cut it gets 1.
            Assert.Equal(2f, Gain(wood, () => tree.RPC_Damage(0, Hit(2))));
            // Tool tier 1 is below the tree's minimum of 2, so the swing keeps its base 1.
            Assert.Equal(1f, Gain(wood, () => tree.RPC_Damage(0, Hit(1))));
            Set(SagaSettings.Woodcutting.ExperienceMultiplier, 3f);
            var log = Spawn<TreeLog>("Log");
            log.m_health = 20;
            // Small wood gives 25% of the swing.
            Assert.Equal(0.75f, Gain(wood, () => log.RPC_Damage(0, Hit(0))));
            Set(SagaSettings.General.WoodcuttingEnabled, false);
            // With woodcutting off, the game's plain step of 1 returns, ignoring both the
            // multiplier and the tier bonus.
            Assert.Equal(1f, Gain(wood, () => tree.RPC_Damage(0, Hit(2))));
        }

        [Fact]
        public void Mining_scales_by_biome_ore_and_the_tool()
        {
            var mine = Skill(Skills.SkillType.Pickaxes);
            var plains = new GameObject("Plains");
            plains.transform.SetParent(P.transform.parent, false);
            // The Plains heightmap sits beside the player and sets the biome that the mining gains
            // below are scaled by.
            plains.AddComponent<Heightmap>().m_biome = Heightmap.Biome.Plains;
            MineRock Rock(string drop)
            {
                var rock = Spawn<MineRock>("rock");
                rock.m_minToolTier = 2;
                rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = new GameObject(drop) });
                return rock;
            }
            var ore = Rock("CopperOre");
            // Plains is biome step 4: 1 + 4 x 25% = 2; ore adds 50%; a tool too weak is neutral.
            Assert.Equal(3f, Gain(mine, () => ore.RPC_Hit(0, Hit(2))));
            Assert.Equal(2f, Gain(mine, () => Rock("Stone").RPC_Hit(0, Hit(2))));
            Assert.Equal(1f, Gain(mine, () => ore.RPC_Hit(0, Hit(1))));
            Set(SagaSettings.Mining.OreBonus, 100f);
            // An ore bonus of 100% makes 2 x 2 = 4, and the multiplier of 2 then doubles that to
            // 8.
            Assert.Equal(4f, Gain(mine, () => ore.RPC_Hit(0, Hit(2))));
            Set(SagaSettings.Mining.ExperienceMultiplier, 2f);
            Assert.Equal(8f, Gain(mine, () => ore.RPC_Hit(0, Hit(2))));
        }

        [Fact]
        public void Reeling_gives_the_fight_or_empty_share_of_the_game_step()
        {
            var fishing = Skill(Skills.SkillType.Fishing);
            var line = Spawn<FishingFloat>("float");
            line.m_owner = P;
            line.m_reeling = true;
            // Reeling with nothing hooked gives nothing.
            Assert.Equal(0f, Gain(fishing, line.FixedUpdate));
            line.m_catch = Spawn<Fish>("Fish1");
            // A fight gives one fixedDeltaTime per step at the default share, and 2.5 times that
            // at a 250% share.
            Assert.Equal(Time.fixedDeltaTime, Gain(fishing, line.FixedUpdate), 5);
            Set(SagaSettings.Fishing.FightExperience, 250f);
            Assert.Equal(2.5f * Time.fixedDeltaTime, Gain(fishing, line.FixedUpdate), 5);
        }

        [Fact]
        public void Picking_a_wild_plant_gives_its_worth_from_the_forage_files()
        {
            // An overlay of the Forage family, read on the next poll.
            File.WriteAllText(Path.Combine(ConfigPath, "Saga.Forage.extra.yml"), "Carrot: 2\nBarley: 1\n");
            // Invalidating the data and running one frame makes the next poll read the new
            // overlay.
            NativeSaga.Data.Invalidate();
            Host.Frame();
            var crop = new GameObject("sapling_barley").AddComponent<Plant>();
            crop.m_needCultivatedGround = true;
            // Registering barley as a crop that needs cultivated ground is why picking
            // Pickable_Barley gives 0.
            crop.m_grownPrefabs = new[] { new GameObject("Pickable_Barley") };
            ZNetScene.instance.m_prefabs.Add(crop.gameObject);
            var foraging = Skill(ForagingSkill.Type);
            bool Pick(string item, bool planted = false)
            {
                var node = Spawn<Pickable>("Pickable_" + item);
                node.m_itemPrefab = new GameObject(item);
                // Setting a creator on the pickable's ZDO marks it as planted.
                if (planted) node.m_nview.GetZDO().Set(ZDOVars.s_creator, 77L);
                return node.Interact(P, false, false);
            }
            // 3 per pick x worth; the first of a kind earns 3 times as much.
            Assert.Equal(9f, Gain(foraging, () => Pick("Thistle")));
            Assert.Equal(3f, Gain(foraging, () => Pick("Thistle")));
            Assert.Equal(18f, Gain(foraging, () => Pick("Carrot")));
            Assert.Equal(0f, Gain(foraging, () => Pick("Barley")));
            Set(SagaSettings.Foraging.PlantedExperience, 50f);
            // PlantedExperience at 50% gives 3 x 1 x 0.5 = 1.5.
            Assert.Equal(1.5f, Gain(foraging, () => Pick("Thistle", true)));
            // Another spelling in a later overlay is no new kind: the pick is recorded by its prefab.
            File.WriteAllText(Path.Combine(ConfigPath, "Saga.Forage.extra.yml"), "thistle: 0.5\n");
            NativeSaga.Data.Invalidate();
            Host.Frame();
            // The worth is now 0.5: 3 x 0.5 x 0.5 planted = 0.75, with no first-of-kind bonus,
            // because Thistle was already picked.
            Assert.Equal(0.75f, Gain(foraging, () => Pick("Thistle", true)));
        }
    }
}
