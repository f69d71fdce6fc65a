/*
 * Applies the Running skill to the local player: extra carry weight, a lighter encumbered stamina
 * drain from level 50, and from level 75 a second-wind refill limited by the shared RunningWind
 * cooldown. Active gates every effect, and the level is the effective Run level from
 * CyribexSkills. Tick and the CheckRun prefix keep the cooldown synced to the current local
 * player, and Shutdown syncs it to no player. The drain easing is a field swap for one UpdateStats
 * call, undone in a finalizer.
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
  /// Running (102): pack mule scaled by Game.m_carryWeightRate, an eased
  /// encumbered drain from level 50, and second wind from level 75.
  /// </summary>
  public static class NativeRunning
  {
    private static bool Local(Player player)
    {
      // Reference identity with the local player keeps other players' character copies out of
      // every effect.
      return player != null && ReferenceEquals(player, Player.m_localPlayer);
    }

    private static bool Active(Player player)
    {
      // Only the local player, owned here and alive.
      return Local(player)
        && player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner()
        && !player.IsDead()
        && NativeSaga.Active("running");
    }

    private static float Level(Player player)
    {
      return CyribexSkills.EffectiveLevel(player, Skills.SkillType.Run);
    }

    /// <summary>
    /// Each frame hands the cooldown tracker the current local player and whether the skill applies
    /// to it.
    /// </summary>
    public static void Tick() { wind.Sync(Player.m_localPlayer, Active(Player.m_localPlayer)); }

    public static void Shutdown() { wind.Sync(null, false); }

    /// <summary>Seconds until second wind is ready.</summary>
    public static float ReadyIn { get { return wind.Remaining(UnityEngine.Time.time); } }

    public static void Page(Player player, List<SkillPageLine> result)
    {
      if (!Active(player)) return;

      float level = Level(player);
      result.Add(new SkillPageLine(SagaText.Format("running_pack_mule",
                                                     RunningRules.Carry(level, Game.m_carryWeightRate).ToString("0.#"))));
      result.Add(new SkillPageLine(SagaText.Text(level >= 50f ? "running_burden" : "running_burden_locked")));
      // The remaining time is rounded up, so 12.3 seconds left shows as 13.
      result.Add(new SkillPageLine(level >= 75f
                                     ? SagaText.Format("running_wind", UnityEngine.Mathf.CeilToInt(ReadyIn))
                                     : SagaText.Text("running_wind_locked")));
    }

    /// <summary>Second wind's cooldown.</summary>
    private static readonly RunningWind wind = new RunningWind();

    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    private static class Carry
    {
      private static void Postfix(Player __instance, ref float __result)
      {
        // Added on top of whatever GetMaxCarryWeight already returned, with the bonus scaled by
        // the game's carry weight rate.
        if (Active(__instance))
          __result += RunningRules.Carry(Level(__instance), Game.m_carryWeightRate);
      }
    }

    /// <summary>
    /// At Running 50+ the encumbered stamina drain is eased for the one stats
    /// update and restored afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateStats", new System.Type[] { typeof(float) })]
    private static class Encumbered
    {
      // The prefix runs last among prefixes and the finalizer first among finalizers. The eased
      // drain is therefore set nearest the original method and restored before other finalizers
      // run.
      [HarmonyPriority(Priority.Last)]
      private static void Prefix(Player __instance, out float? __state)
      {
        __state = null;
        if (!Active(__instance)) return;
        float level = Level(__instance);
        if (level < 50f) return;
        // The original drain is kept in __state. A null state tells the finalizer nothing was
        // swapped.
        __state = __instance.m_encumberedStaminaDrain;
        __instance.m_encumberedStaminaDrain = RunningRules.EncumberedDrain(__state.Value, level);
      }

      [HarmonyPriority(Priority.First)]
      private static System.Exception Finalizer(Player __instance, float? __state, System.Exception __exception)
      {
        // Finalizers run even when UpdateStats throws, so the eased drain lasts only for the call.
        // Returning the exception lets it propagate unchanged.
        if (__state.HasValue) __instance.m_encumberedStaminaDrain = __state.Value;
        return __exception;
      }
    }

    /// <summary>
    /// Second wind: a sprint attempt begun with stamina may refill the bar, when
    /// the cooldown allows it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "CheckRun", new System.Type[] { typeof(UnityEngine.Vector3), typeof(float) })]
    private static class Exhausted
    {
      private static void Prefix(Player __instance, out bool __state)
      {
        __state = false;
        if (!Local(__instance)) return;
        bool active = Active(__instance);
        wind.Sync(__instance, active);
        // Records whether stamina was present before CheckRun ran, so the postfix can tell a
        // sprint begun with stamina.
        __state = active && __instance.HaveStamina(0f);
      }

      private static void Postfix(Player __instance, bool __state, ref bool __result)
      {
        if (!__state || !Active(__instance)) return;
        // TryUse weighs the time, level, prior and current stamina and the original run result
        // against the cooldown to decide whether second wind fires now.
        if (!wind.TryUse(UnityEngine.Time.time, Level(__instance), __state, __instance.HaveStamina(0f), __result))
          return;

        // Grants 30 stamina and forces this run check to succeed.
        __instance.AddStamina(30f);
        __result = true;
        Adopted.Grindstone.FloatingText.Show(__instance.GetTopPoint() + UnityEngine.Vector3.up * 0.3f,
                                             SagaText.Text("running_second_wind"));
      }

    }

  }
}
