/*
 * Exposes the foraging skill's effective level with helpers turning it into a 0 to 1 factor, a
 * scaled bonus and milestone checks, plus embedded icon lookups for defense and foraging.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Conversion;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Skills;
using UnityEngine;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone
{
public static class ForagingSkill
{
 public const float MaxLevel=100f;
 public static global::Skills.SkillType Type=>(global::Skills.SkillType)SagaSkills.ForagingType;
 public static bool Active=>NativeSaga.Active("foraging");
 public static float Local()=>Of(Player.m_localPlayer);
 public static float Of(Player player)=>CyribexSkills.EffectiveLevel(player,Type);
 /// <summary>
 /// For example, level 50 gives 0.5; levels of 100 or more give 1.
 /// </summary>
 public static float Factor(float level)=>Mathf.Clamp01(level/MaxLevel);
 public static float Level(Player player)=>Of(player);
 // Received gather bonuses are percentage points earned from zero at MaxLevel.
 public static float Share(float percent,float level)=>Mathf.Max(0,percent)/MaxLevel*Factor(level);
 /// <summary>
 /// A milestone above 100 is never reached.
 /// </summary>
 public static bool Reached(float level,float milestone)=>milestone<=MaxLevel&&level>=milestone;
}
public static class DefenseIcon { public static Sprite Find()=>EmbeddedIcon.Load("skill_defense"); }
public static class ForagingIcon { public static Sprite Find()=>EmbeddedIcon.Load("skill_foraging"); }
}
