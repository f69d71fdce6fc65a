using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Skills;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

/// <summary>The custom Defense skill: its type, its module switch and its level curve.</summary>
public static class DefenseSkill
{
  /// <summary>Levels are read through this fixed type, the one the skill is registered under.</summary>
  public static global::Skills.SkillType Type => (global::Skills.SkillType)SagaSkills.DefenseType;

  public static bool Active => NativeSaga.Active("defense");

  public static bool IsLocal(Character character)
  {
    return character != null && character == Player.m_localPlayer;
  }

  public static float Local() => Of(Player.m_localPlayer);
  public static float Of(Player player) => CyribexSkills.EffectiveLevel(player, Type);

  public static float Factor(float level) => SkillCurve.Factor(level);
  public static float Share(float percentAt100, float level) => SkillCurve.Share(percentAt100, level);
  public static bool Reached(float level, int milestone) => SkillCurve.Reached(level, milestone);

  /// <summary>The local player's share of a perk's percent at 100; 0 while the module is off.</summary>
  public static float LocalShare(float percentAt100)
  {
    return Active ? Share(percentAt100, Local()) : 0;
  }

  /// <summary>Whether the local player has reached a milestone; never while the module is off.</summary>
  public static bool LocalReached(int milestone)
  {
    return Active && Reached(Local(), milestone);
  }
}
