/*
 * Replaces the game's uniform death skill loss with per-skill percentages parsed from settings.
 * Arm decides whether overrides apply: with none configured it returns the loss unchanged,
 * otherwise it stores the loss as a global percent and returns 1. The LowerAllSkills prefix then
 * scales the game's factor to that global percent and snapshots every level. The postfix
 * recomputes each listed skill from its snapshot with that skill's own percent.
 */
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Progression;
using Jotunn.Utils;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Saga.Runtime;
using Skills = global::Skills;

public static class SkillLossOverrideRuntime
{
    static IReadOnlyDictionary<string, float>? armed;
    static float globalPercent, worldRate;
    static IReadOnlyDictionary<string, float> Configured() => SkillLossOverrides.Parse(Plugin.Settings?.Get(SagaSettings.Progression.SkillLossOverrides));
    /// <summary>
    /// True as soon as any configured override is above zero.
    /// </summary>
    public static bool AnyLoss => Configured().Values.Any(v => v > 0);
    public static float Arm(float loss) { var values = Configured(); armed = values.Count == 0 ? null : values; globalPercent = loss * 100; return armed is null ? loss : 1; }
    public static void Disarm() => armed = null;
    /// <summary>
    /// Overrides can name a skill by its enum name, its registry name or its registry identity.
    /// </summary>
    static IEnumerable<string> Names(Skills.SkillType type)
    {
        yield return type.ToString();
        var definition = CyribexSkills.Registry.All.FirstOrDefault(d => d.Id.Value == (int)type);
        if (definition is null) yield break;
        yield return definition.Name; yield return definition.Identity;
    }
    [HarmonyPatch(typeof(Skills), nameof(Skills.LowerAllSkills))]
    static class LowerAll
    {
        /// <summary>
        /// The incoming factor is kept, floored at 0, as the world rate; for a global 5 percent and
        /// a rate of 1, the game lowers unlisted skills by 0.05.
        /// </summary>
        [HarmonyPriority(Priority.First)] static void Prefix(Skills __instance, ref float factor, out Dictionary<Skills.SkillType, float>? __state) { __state = null; if (armed is null) return; worldRate = Mathf.Max(0, factor); factor = globalPercent / 100 * worldRate; __state = __instance.m_skillData.ToDictionary(p => p.Key, p => p.Value.m_level); }
        /// <summary>
        /// Listed skills are overwritten from their pre-death level, which replaces whatever the
        /// game's own lowering did to them.
        /// </summary>
        static void Postfix(Skills __instance, Dictionary<Skills.SkillType, float>? __state) { var values = armed; if (__state is null || values is null) return; foreach (var pair in __state) { var names = Names(pair.Key).ToList(); if (SkillLossOverrides.Lists(values, names) && __instance.m_skillData.TryGetValue(pair.Key, out var skill)) skill.m_level = SkillLossOverrides.LevelAfterDeath(pair.Value, SkillLossOverrides.LossPercent(values, names, globalPercent), worldRate); } }
    }
}
