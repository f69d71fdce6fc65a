/*
 * Scales the run speed of a ridden mount, and the damage it takes, when this client owns the
 * mount's network view. The factor is the mount AI's rider skill, passed to RidingRules. Factor
 * gates both patches: a player, dead, riderless or unowned character, or an inactive riding
 * feature, gets factor zero. Page shows the same rules for the player's own Ride level, as
 * percentages.
 */
using System.Collections.Generic;
using HarmonyLib;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using ZalraRia.Saga.Skills;

namespace ZalraRia.Saga.Runtime
{
  using Skills = global::Skills;

  /// <summary>
  /// Riding (110): gallop and steady seat, read off the ridden creature whose AI
  /// this client owns.
  /// </summary>
  public static class NativeRiding
  {
    /// <summary>
    /// The rider skill of a live, owned, ridden mount; zero for anything else.
    /// </summary>
    private static float Factor(Character mount)
    {
      // Only the client holding the mount's network view feeds a nonzero factor, so the patches
      // act there alone. A mount with no rider or no AI yields zero.
      if (mount == null || mount.IsPlayer() || mount.IsDead() || mount.m_nview == null
          || !mount.m_nview.IsValid() || !mount.m_nview.IsOwner() || !mount.HaveRider()
          || mount.m_baseAI == null || !NativeSaga.Active("riding"))
        return 0f;
      return mount.m_baseAI.GetRiderSkill();
    }

    public static void Page(Player player, List<SkillPageLine> result)
    {
      if (!NativeSaga.Active("riding")) return;

      // Page uses the player's effective Ride level through SkillCurve, while the patches use the
      // mount AI's rider skill.
      float factor = SkillCurve.Factor(CyribexSkills.EffectiveLevel(player, Skills.SkillType.Ride));
      result.Add(new SkillPageLine(SagaText.Format("riding_gallop",
        (100f * (RidingRules.RunMultiplier(factor) - 1f)).ToString("0.#"))));
      result.Add(new SkillPageLine(SagaText.Format("riding_steady_seat",
        (100f * (1f - RidingRules.DamageShare(factor))).ToString("0.#"))));
    }

    [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
    private static class Gallop
    {
      private static void Postfix(Character __instance, ref float __result)
      {
        __result *= RidingRules.RunMultiplier(Factor(__instance));
      }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage",
                  new System.Type[] { typeof(long), typeof(HitData) })]
    private static class SteadySeat
    {
      private static void Prefix(Character __instance, HitData hit)
      {
        if (hit == null) return;
        float multiplier = RidingRules.DamageShare(Factor(__instance));
        // A share of 1 or more leaves the hit untouched. Below 1, every damage type is scaled
        // before the RPC applies it.
        if (multiplier < 1f) hit.m_damage.Modify(multiplier);
      }
    }
  }
}
