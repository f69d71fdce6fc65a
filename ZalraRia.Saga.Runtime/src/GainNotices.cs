/*
 * Shows a top-left notice of how much experience a SAGA skill gained each time the local player's
 * Skills.RaiseSkill runs. Prefix snapshots level and accumulator only when progression is active
 * and the notice setting allows that skill. Postfix compares the snapshot with the skill
 * afterwards and messages the player; a null state skips it.
 */
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Progression;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using ZalraRia.Saga.Skills;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Saga.Runtime
{
    /// <summary>
    /// Captures completed SAGA skill totals after native progress has been applied.
    /// No authority, data, crediting, timing, or note state is introduced.
    /// </summary>
    [HarmonyPatch(typeof(global::Skills), nameof(global::Skills.RaiseSkill))]
    internal static class GainNotices
    {
        static void Prefix(global::Skills __instance, global::Skills.SkillType __0,
            out SkillProgress? __state)
        {
            __state = null;
            if (__instance.m_player != Player.m_localPlayer ||
                !NativeSaga.Active("progression") ||
                !SkillNotices.ShouldShow(Plugin.Settings.Get<SkillGainNotices>(
                    SagaSettings.Progression.SkillGainNotices),
                    SagaSkills.TryGetByType((int)__0, out _))) return;
            global::Skills.Skill skill = __instance.GetSkill(__0);
            if (skill != null) __state = new SkillProgress(skill.m_level, skill.m_accumulator);
        }

        static void Postfix(global::Skills __instance, global::Skills.SkillType __0, SkillProgress? __state)
        {
            if (__state == null) return;
            global::Skills.Skill skill = __instance.GetSkill(__0);
            if (skill == null) return;
            var before = __state.Value;
            // The gain spans level-ups: the experience to climb from the old level to the new one,
            // plus the new accumulator, minus the old one. If that climb is worth 5, going from
            // accumulator 3 to 1 across one level gives 5 + 1 - 3 = 3.
            float amount = SkillMath.ExperienceToReach(before.Level, skill.m_level) +
                skill.m_accumulator - before.Accumulator;
            // Zero, negative, NaN or infinite results show nothing. The amount prints with at most
            // two decimals, so 3 shows as 3 and 2.456 as 2.46.
            if (amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount)) return;
            __instance.m_player.Message(MessageHud.MessageType.TopLeft, SagaText.Format("skill_gain",
                global::Localization.instance.Localize("$skill_" + __0.ToString().ToLowerInvariant()),
                amount.ToString("0.##")));
        }
    }
}
