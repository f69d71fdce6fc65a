using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using ZalraRia.Saga.Config;
using SkillType = Skills.SkillType;

namespace ZalraRia.Saga.Runtime.Tests
{
    /// <summary>
    /// Issue 8, jobs 8, 11 and 13 as the host starts Saga: sneak speed, visibility and the kept
    /// crouch; skill gain notices; the death skill loss.
    /// </summary>
    public sealed class SneakNoticeDeathJobTests : RuntimeTest
    {
        Player P => Host.Player;

        global::Skills.Skill Skill(SkillType type) => P.GetSkills().GetSkill(type);

        void Set<T>(SagaSetting<T> setting, T value) => ((ConfigEntry<T>)Plugin.Settings.Entry(setting)).Value = value;

        /// <summary>One burning or poison tick on the player, through the effect's own update.</summary>
        void Tick<T>() where T : StatusEffect
        {
            var effect = ScriptableObject.CreateInstance<T>();
            effect.Setup(P);
            effect.UpdateStatusEffect(1f);
        }

        static HitData Slash(float damage)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = damage;
            return hit;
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
            Assert.Equal(2f, P.m_crouchSpeed);

            P.UpdateStealth(0.02f);
            // Full light at 100 with the factor 2: 1 - 0.4 × 2.
            Assert.Equal(0.2f, P.m_stealthFactor, 3);
            Set(SagaSettings.Sneak.VisibilitySkillFactor, 1f);
            StealthSystem.instance.m_lightLevel = 0.5f;
            P.UpdateStealth(0.02f);
            StealthSystem.instance.m_lightLevel = 1f;
            // Half light: 0.75 - 0.35.
            Assert.Equal(0.4f, P.m_stealthFactor, 3);

            Tick<SE_Burning>();
            Tick<SE_Poison>();
            Assert.True(P.IsCrouching());
            Assert.True(P.GetHealth() < P.GetMaxHealth());
            P.Damage(Slash(1f));
            Assert.False(P.IsCrouching());

            // A tick that staggers still stands the player up, as does any tick with the setting off.
            P.SetCrouch(true);
            P.m_staggerDamageFactor = 0f;
            Tick<SE_Poison>();
            Assert.False(P.IsCrouching());
            Host.Frame(60);
            P.m_staggerDamageFactor = 0.5f;
            P.SetCrouch(true);
            Set(SagaSettings.Sneak.KeepCrouching, false);
            Tick<SE_Burning>();
            Assert.False(P.IsCrouching());

            Set(SagaSettings.General.SneakEnabled, false);
            P.SetCrouch(true);
            P.UpdateStealth(0.02f);
            Assert.Equal(0.5f, P.m_stealthFactor, 3);
            P.transform.position = Vector3.zero;
            P.UpdateWalking(1f);
            Assert.Equal(2f, P.transform.position.z, 3);
        }

        [Fact]
        public void Gain_notices_show_the_experience_a_raise_gave_per_the_setting()
        {
            // Notices read "<skill> +<amount>"; level-up messages are the game's own.
            var messages = MessageHud.instance.m_messages;
            string[] Notices() => messages.Where(m => m.Contains(" +")).ToArray();
            Skill(SkillType.Jump).m_level = 10f;
            Skill(SkillType.Jump).m_accumulator = 3f;
            Skill(SkillType.Sneak).m_level = 10f;
            Host.Frame();
            P.RaiseSkill(SkillType.Run, 1f);
            Assert.Empty(Notices());

            Set(SagaSettings.Progression.SkillGainNotices, SkillGainNotices.SagaSkills);
            P.RaiseSkill(SkillType.Run, 1f);
            P.RaiseSkill(SkillType.Sneak, 2f);
            Assert.EndsWith(" +2", Assert.Single(Notices()));

            Set(SagaSettings.Progression.SkillGainNotices, SkillGainNotices.All);
            P.RaiseSkill(SkillType.Jump, 20f);
            // Through a level-up: the cost of reaching 11 plus what is left over, minus the 3 held.
            Assert.Equal(11f, Skill(SkillType.Jump).m_level);
            Assert.EndsWith(" +20", Notices().Last());
            Assert.Equal(2, Notices().Length);
            Assert.Equal(18.74f, SkillMath.NextLevelRequirement(10f), 2);
            Assert.Equal(SkillMath.NextLevelRequirement(99.5f), SkillMath.ExperienceToReach(99.5f, 100f));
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
            Assert.Equal(45f, Skill(SkillType.Swords).m_level, 3);
            Assert.Equal(4f, Skill(SkillType.Swords).m_accumulator);
            Assert.Equal(36f, Skill(SkillType.Run).m_level, 3);
            Assert.Equal(0.25f, P.GetSkills().m_deathLowerFactor);

            Set(SagaSettings.Progression.SkillLossOverrides, "Swords=0, Run=50");
            Set(SagaSettings.Progression.LoseProgressOnDeath, true);
            P.GetSkills().OnDeath();
            Assert.Equal(45f, Skill(SkillType.Swords).m_level, 3);
            Assert.Equal(0f, Skill(SkillType.Swords).m_accumulator);
            Assert.Equal(18f, Skill(SkillType.Run).m_level, 3);

            // No loss, kept progress and no override loss: the game's loss does not run.
            Set(SagaSettings.Progression.SkillLossOverrides, "");
            Set(SagaSettings.Progression.SkillLossOnDeath, 0f);
            Set(SagaSettings.Progression.LoseProgressOnDeath, false);
            Skill(SkillType.Run).m_accumulator = 2f;
            MessageHud.instance.m_messages.Clear();
            P.GetSkills().OnDeath();
            Assert.Equal(18f, Skill(SkillType.Run).m_level, 3);
            Assert.Equal(2f, Skill(SkillType.Run).m_accumulator);
            Assert.Empty(MessageHud.instance.m_messages);

            // Saga off: the game's own death factor.
            Set(SagaSettings.General.Enabled, false);
            P.GetSkills().OnDeath();
            Assert.Equal(13.5f, Skill(SkillType.Run).m_level, 3);
        }
    }
}
