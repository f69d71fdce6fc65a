/*
 * Applies the Sneak skill to the owned player: a changed backstab bonus on outgoing hits, a
 * shorter noise range while crouching, and Vanish. Vanish is a per-frame check after
 * Player.Update. It counts crouched time with no living enemy monster within 8 m. After 3 seconds,
 * while the player is targeted, it drops the target of each non-boss enemy monster within 40 m
 * aimed at the player, then starts a 60-second cooldown. The statics vanishQuiet and vanishReadyAt
 * carry this state across frames. OnHit is called from NativeMelee's damage prefix.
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
  /// Stealth (101): the backstab bonus, softer steps while crouching, and Vanish —
  /// crouched, quiet and clear of enemies, the hunters aimed at you lose you.
  /// </summary>
  public static class NativeSneak
  {
    private const float VanishLevel = 75f;
    private const float VanishQuietTime = 3f;
    private const float VanishClearRadius = 8f;
    private const float VanishReach = 40f;
    private const float VanishCooldown = 60f;
    /// <summary>
    /// Seconds of unbroken crouched quiet. Any failed condition or nearby enemy resets it to zero.
    /// </summary>
    private static float vanishQuiet;

    private static bool Active(Player player)
    {
      return NativeDodging.Owned(player)
        && NativeSaga.SneakEffectsActive;
    }

    private static float Level(Player player)
    {
      return CyribexSkills.EffectiveLevel(player, Skills.SkillType.Sneak);
    }

    public static void OnHit(Player player, Character target, HitData hit)
    {
      if (Active(player))
        hit.m_backstabBonus = SneakRules.BackstabBonus(hit.m_backstabBonus, Level(player), target.GetBaseAI() != null);
    }

    public static void Page(Player player, List<SkillPageLine> result)
    {
      if (!Active(player)) return;

      float level = Level(player);
      // A noise scale of 0.7 at this level shows as 30.
      result.Add(new SkillPageLine(SagaText.Format("sneak_soft_steps", 100f * (1f - SneakRules.NoiseRange(1f, level)))));
      // Shown as the ratio of the boosted bonus to a base of 2, so a boosted bonus of 3 shows as
      // 1.5.
      result.Add(new SkillPageLine(SagaText.Format("sneak_assassin", SneakRules.BackstabBonus(2f, level, true) / 2f)));
      result.Add(new SkillPageLine(SagaText.Text(level >= VanishLevel ? "sneak_vanish" : "sneak_vanish_locked")));
    }

    /// <summary>When Vanish is next available.</summary>
    private static float vanishReadyAt = float.NegativeInfinity;

    [HarmonyPatch(typeof(Character), "RPC_AddNoise", new System.Type[] { typeof(long), typeof(float) })]
    private static class Noise
    {
      private static void Prefix(Character __instance, ref float range)
      {
        Player player = __instance as Player;
        // Either the toggled crouch flag or an actual crouch counts, and only for a player.
        if (player != null && Active(player)
            && (player.m_crouchToggled || __instance.IsCrouching()))
          range = SneakRules.NoiseRange(range, Level(player));
      }
    }

    /// <summary>Vanish's standing scan: quiet, crouched, clear — relief from everything aimed at you.</summary>
    [HarmonyPatch(typeof(Player), "Update")]
    private static class PlayerUpdate
    {
      private static void Postfix(Player __instance)
      {
        if (!Active(__instance) || !ReferenceEquals(__instance, Player.m_localPlayer)) return;

        // Standing, death, teleporting, a level below 75 or a running cooldown each restart the
        // quiet count.
        if (!__instance.IsCrouching() || __instance.IsDead() || __instance.IsTeleporting()
            || Level(__instance) < VanishLevel || UnityEngine.Time.time < vanishReadyAt)
        {
          vanishQuiet = 0f;
          return;
        }

        UnityEngine.Vector3 position = __instance.transform.position;
        // Squared distances are compared with sqrMagnitude to avoid square roots: 8 m gives 64 and
        // 40 m gives 1600.
        float clear = VanishClearRadius * VanishClearRadius;
        float reach = VanishReach * VanishReach;
        System.Collections.Generic.List<BaseAI> instances = BaseAI.BaseAIInstances;
        for (int i = 0; i < instances.Count; i++)
        {
          MonsterAI ai = instances[i] as MonsterAI;
          if (ai == null || ai.m_character == null || ai.m_character.IsDead()
              || !BaseAI.IsEnemy(__instance, ai.m_character)) continue;
          // One living enemy monster within 8 m, boss or not, resets the count and ends this
          // frame's check.
          if ((ai.transform.position - position).sqrMagnitude <= clear)
          {
            vanishQuiet = 0f;
            return;
          }
        }

        // Quiet grows by frame time, so about 3 seconds of clear, crouched frames are needed.
        // While the player is not targeted, the count keeps growing and Vanish waits.
        vanishQuiet += UnityEngine.Time.deltaTime;
        if (vanishQuiet < VanishQuietTime || !__instance.IsTargeted()) return;

        // Only a hunter already aimed at you backs off.
        int moved = 0;
        for (int i = 0; i < instances.Count; i++)
        {
          MonsterAI ai = instances[i] as MonsterAI;
          if (ai == null || ai.m_character == null || ai.m_character.IsDead()
              || ai.m_character.IsBoss() || !BaseAI.IsEnemy(__instance, ai.m_character)) continue;
          if ((ai.transform.position - position).sqrMagnitude > reach) continue;
          // Only a monster whose current target creature is this player is turned.
          if (ai.m_targetCreature != __instance) continue;
          // Clears the alert state and both targets, and resets the attack and target-update
          // timers for this monster.
          ai.SetAlerted(false);
          ai.m_targetCreature = null;
          ai.m_targetStatic = null;
          ai.m_timeSinceAttacking = 0f;
          ai.m_updateTargetTimer = 5f;
          moved++;
        }
        // The cooldown starts only when at least one monster was turned. Otherwise the quiet count
        // keeps growing and the check repeats next frame.
        if (moved > 0)
        {
          vanishReadyAt = UnityEngine.Time.time + VanishCooldown;
          vanishQuiet = 0f;
          Adopted.Grindstone.FloatingText.Show(__instance.GetTopPoint(), "Vanished");
        }
      }
    }
  }
}
