/*
 * Applies the Swimming skill to the local player: a shorter Wet effect, a held-back drowning timer
 * while swimming, a smaller share of drowning damage, and a wider auto-pickup range in water.
 * Active gates every patch, and levels come from the effective Swim level. The BreathlessSpell
 * tracker is synced each Tick with whether the player is swimming, synced again on each OnSwimming
 * call, and cleared on Shutdown. The pickup range is swapped for one call and restored in a
 * finalizer.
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
  /// Swimming (103): quick dry, long breath, lighter drowning damage and a wider
  /// pickup reach while swimming.
  /// </summary>
  public static class NativeSwimming
  {
    private static bool Active(Player player)
    {
      // Only the local player, owned here and alive.
      return player != null && ReferenceEquals(player, Player.m_localPlayer)
        && player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner()
        && !player.IsDead()
        && NativeSaga.Active("swimming");
    }

    private static float Level(Player player)
    {
      return CyribexSkills.EffectiveLevel(player, Skills.SkillType.Swim);
    }

    /// <summary>
    /// The tracker counts the player as active only while in the water, so it also sees the frames
    /// spent on land.
    /// </summary>
    public static void Tick() { breath.Sync(Player.m_localPlayer, Active(Player.m_localPlayer) && Player.m_localPlayer.IsSwimming()); }

    public static void Shutdown() { breath.Sync(null, false); }

    public static void Page(Player player, List<SkillPageLine> result)
    {
      if (!Active(player)) return;

      float level = Level(player);
      // Half the curve factor as a percentage: a factor of 0.6 shows as 30.
      result.Add(new SkillPageLine(SagaText.Format("swimming_quick_dry", (50f * SkillCurve.Factor(level)).ToString("0.#"))));
      result.Add(new SkillPageLine(SagaText.Format("swimming_long_breath", SwimmingRules.BreathDelay(level).ToString("0.#"),
                                                   (50f * SkillCurve.Factor(level)).ToString("0.#"))));
      // Shown as 1 plus the factor, so 0.5 gives 1.5.
      result.Add(new SkillPageLine(SagaText.Format("swimming_salvage", (1f + SkillCurve.Factor(level)).ToString("0.##"))));
    }

    /// <summary>
    /// Long breath: holds back the drowning timer while swimming.
    /// </summary>
    private static readonly BreathlessSpell breath = new BreathlessSpell();

    [HarmonyPatch(typeof(SEMan), "AddStatusEffect", typeof(StatusEffect), typeof(bool), typeof(int), typeof(float),
                  typeof(short))]
    private static class Wet
    {
      private static void Postfix(SEMan __instance, StatusEffect statusEffect, StatusEffect __result)
      {
        // The character's own Wet, fresh or renewed, has its time shortened from the template's,
        // so a renewal never shortens it again; the template itself is left alone.
        if (__result == null || ReferenceEquals(__result, statusEffect) || __result.NameHash() != SEMan.s_statusEffectWet)
          return;

        // Only an active local player's Wet is shortened. Other characters keep the template's
        // time.
        Player player = __instance.m_character as Player;
        if (player != null && Active(player))
          __result.m_ttl = SwimmingRules.WetTime(statusEffect.m_ttl, Level(player));
      }
    }

    [HarmonyPatch(typeof(Player), "OnSwimming", new System.Type[] { typeof(UnityEngine.Vector3), typeof(float) })]
    private static class Swim
    {
      // Zero and infinite frames pass through.
      private static void Prefix(Player __instance, float dt)
      {
        if (!Active(__instance)) return;

        // Syncing here as well as in Tick keeps the tracker current for the frame in which Hold is
        // asked.
        breath.Sync(__instance, true);
        // When Hold allows it, this frame's time is taken back off the drown damage timer.
        if (dt > 0f && !float.IsInfinity(dt)
            && breath.Hold(UnityEngine.Time.time, Level(__instance), __instance.HaveStamina(0f)))
          __instance.m_drownDamageTimer -= dt;
      }
    }

    [HarmonyPatch(typeof(Character), "Damage", new System.Type[] { typeof(HitData) })]
    private static class Drowning
    {
      private static void Prefix(Character __instance, HitData hit)
      {
        // Every non-drowning hit passes through untouched. A drowning hit is scaled by the share
        // the rules give for the Swim level.
        if (hit == null || hit.m_hitType != HitData.HitType.Drowning) return;

        Player player = __instance as Player;
        if (player != null && Active(player))
          hit.m_damage.Modify(SwimmingRules.DrowningShare(Level(player)));
      }
    }

    /// <summary>
    /// Salvage: while swimming, the auto-pickup range is extended for the one
    /// call and restored afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Player), "AutoPickup", new System.Type[] { typeof(float) })]
    private static class Salvage
    {
      // This prefix runs late among prefixes but ahead of the named Harmony owner's. That owner's
      // prefix therefore sees the widened range.
      [HarmonyPriority(Priority.Last)]
      [HarmonyBefore("com.cyribex.magpie")]
      private static void Prefix(Player __instance, out float? __state)
      {
        __state = null;
        // The range changes only while swimming. On land it stays as it is.
        if (!Active(__instance) || !__instance.IsSwimming()) return;

        float baseRange = __instance.m_autoPickupRange;
        float extended = SwimmingRules.PickupReach(baseRange, Level(__instance));
        // An unchanged range leaves __state null, so the finalizer has nothing to restore.
        if (extended == baseRange) return;
        __state = baseRange;
        __instance.m_autoPickupRange = extended;
      }

      // This finalizer runs first, and also on an exception, so later finalizers see the base
      // range again. The exception is passed through.
      [HarmonyPriority(Priority.First)]
      private static System.Exception Finalizer(Player __instance, float? __state, System.Exception __exception)
      {
        if (__state.HasValue) __instance.m_autoPickupRange = __state.Value;
        return __exception;
      }
    }
  }
}
