using System.Collections.Generic;
using HarmonyLib;
using ZalraRia.Saga.Progression;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

/// <summary>
/// Death's skill loss, read from Saga's "2 - Progression": around the game's loss on death the
/// per-skill overrides are armed with the planned loss, and disarmed after.
/// </summary>
public static class DeathSettings
{
  public static NativeSetting<float> SkillLoss;
  public static NativeSetting<bool> LoseProgress;

  public static void Initialize(NativeConfiguration config)
  {
    const string section = "6 - Death";

    SkillLoss = config.Bind(section, "Skill Loss On Death", 5f, "Percent of every skill lost on death.");
    LoseProgress = config.Bind(section, "Lose Progress On Death", true, "Death also clears the progress toward each next level.");
  }

  /// <summary>Default: the game's loss ran untouched, so nothing is put back.</summary>
  struct DeathState
  {
    public bool Armed;
    public global::Skills Skills;
    public float DeathFactor;
    public Dictionary<global::Skills.SkillType, float> Progress;
  }

  [HarmonyPatch(typeof(global::Skills), nameof(global::Skills.OnDeath))]
  static class LossOnDeath
  {
    /// <summary>
    /// The game lowers every skill by its death factor, which stands in for the planned loss (or
    /// for 1 while overrides are armed, as SkillLossOverrideRuntime expects). No loss, kept
    /// progress and no override loss skip the game's loss.
    /// </summary>
    static bool Prefix(global::Skills __instance, out DeathState __state)
    {
      __state = default;
      if (!NativeSaga.Active("progression")) return true;
      DeathPlan plan = DeathPenalty.Plan(SkillLoss.Value, LoseProgress.Value);
      if (plan.Skip && !SkillLossOverrideRuntime.AnyLoss) return false;
      __state = new DeathState { Armed = true, Skills = __instance, DeathFactor = __instance.m_deathLowerFactor };
      if (plan.KeepProgress)
      {
        __state.Progress = new Dictionary<global::Skills.SkillType, float>();
        foreach (var pair in __instance.m_skillData) __state.Progress[pair.Key] = pair.Value.m_accumulator;
      }
      __instance.m_deathLowerFactor = SkillLossOverrideRuntime.Arm(plan.LowerFactor);
      return true;
    }

    /// <summary>Kept progress is given back after the game cleared it.</summary>
    static void Postfix(DeathState __state)
    {
      if (!__state.Armed || __state.Progress == null) return;
      foreach (var pair in __state.Progress)
        if (__state.Skills.m_skillData.TryGetValue(pair.Key, out var skill)) skill.m_accumulator = pair.Value;
    }

    /// <summary>Runs after the postfix too, even when the game threw; putting back twice is harmless.</summary>
    static void Finalizer(DeathState __state)
    {
      if (!__state.Armed) return;
      __state.Skills.m_deathLowerFactor = __state.DeathFactor;
      SkillLossOverrideRuntime.Disarm();
    }
  }
}
