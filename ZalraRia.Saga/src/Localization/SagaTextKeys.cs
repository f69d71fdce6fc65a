/*
 * Lists every localization key the mod uses, together with the number of arguments its text takes.
 * The fixed table comes first, then a name and description key per custom skill and the skill book
 * page titles. After them come SkillBook's one-argument perk and milestone keys, its zero-argument
 * note keys and the breakdown keys. All joins these once into a read-only array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Saga.Progression;
using ZalraRia.Saga.Skills;

namespace ZalraRia.Saga.Localization
{
/// <summary>
/// Pairs a key with its argument count; the default value has a null Key and zero arguments.
/// </summary>
public readonly struct TextKey
{
    /// <summary>
    /// Arguments is the count of values the text for Key takes, for example 2 for
    /// dodging_last_roll.
    /// </summary>
    public TextKey(string key, int arguments)
    {
        Key = key;
        Arguments = arguments;
    }

    public string Key { get; }
    public int Arguments { get; }

    /// <summary>
    /// Returning the bare key lets a TextKey stand in for its key string in interpolation or
    /// concatenation.
    /// </summary>
    public override string ToString() => Key;
}

public static class SagaTextKeys
{
    public const string OffNoCrucible = "off_no_crucible";
    public const string OffNoSaga = "off_no_saga";

    /// <summary>
    /// Must stay above All: static initializers run in text order, so All reads this array only
    /// after it is filled. Moved below All, Fixed would still be null when Concat runs, and Concat
    /// would throw.
    /// </summary>
    internal static readonly TextKey[] Fixed =
    {
        new TextKey(OffNoCrucible, 0),
        new TextKey(OffNoSaga, 0),
        new TextKey("power_recharging", 1),
        new TextKey("power_altar_locked", 1),
        // Radial power wheel.
        new TextKey("power_wheel_selected", 1),
        new TextKey("power_wheel_none", 0),
        new TextKey("power_wheel_unavailable", 1),
        new TextKey("power_wheel_choose", 0),
        new TextKey("power_wheel_release", 0),
        new TextKey("skill_recovery_rate", 1),
        new TextKey("dodging_last_roll", 2),
        new TextKey("dodging_heavy_cost", 2),
        // Skill perks.
        new TextKey("sneak_soft_steps", 1),
        new TextKey("sneak_assassin", 1),
        new TextKey("dodging_long_roll", 1),
        new TextKey("dodging_counter", 0),
        new TextKey("dodging_counter_locked", 0),
        new TextKey("dodging_heavy", 0),
        new TextKey("dodging_heavy_locked", 0),
        new TextKey("dodging_counter_callout", 0),
        new TextKey("melee_swords", 0),
        new TextKey("melee_knives", 0),
        new TextKey("melee_clubs", 0),
        new TextKey("melee_polearms", 0),
        new TextKey("melee_spears", 0),
        new TextKey("melee_axes", 0),
        new TextKey("melee_unarmed", 0),
        new TextKey("swimming_quick_dry", 1),
        new TextKey("swimming_long_breath", 2),
        new TextKey("swimming_salvage", 1),
        new TextKey("riding_gallop", 1),
        new TextKey("riding_steady_seat", 1),
        new TextKey("jumping_light_feet", 1),
        new TextKey("jumping_soft_landing", 2),
        new TextKey("jumping_roll", 1),
        new TextKey("jumping_roll_locked", 0),
        new TextKey("running_pack_mule", 1),
        new TextKey("running_burden", 0),
        new TextKey("running_burden_locked", 0),
        new TextKey("running_wind", 1),
        new TextKey("running_wind_locked", 0),
        new TextKey("running_second_wind", 0),
        new TextKey("ranged_bow_recover", 1),
        new TextKey("ranged_steady_reload", 0),
        new TextKey("ranged_steady_reload_locked", 0),
        new TextKey("ranged_eitr_regen", 1),
        new TextKey("ranged_blood_cost", 1),
        new TextKey("ranged_shield_xp", 0),
        new TextKey("crafting_makers_mark", 1),
        new TextKey("crafting_sturdy_build", 1),
        new TextKey("crafting_thrifty", 1),
        new TextKey("crafting_journeyman", 0),
        new TextKey("crafting_journeyman_locked", 0),
        new TextKey("sneak_vanish", 0),
        new TextKey("sneak_vanish_locked", 0),
        new TextKey("angler_close_help", 0),
        new TextKey("angler_fish_help", 0)
    };

    /// <summary>
    /// Built once at type initialization, reading SagaSkills.All and SkillBook's key lists at that
    /// point. ToArray copies the keys, so later writes to Fixed do not reach All, and Concat keeps
    /// any duplicates. A custom skill whose TextKey is x adds x and x_description, both taking no
    /// argument.
    /// </summary>
    public static IReadOnlyList<TextKey> All { get; } =
        Array.AsReadOnly(Fixed
            .Concat(SagaSkills.All
                .Where(s => s.IsCustom)
                .SelectMany(s => new[]
                {
                    new TextKey(s.TextKey, 0),
                    new TextKey(s.TextKey + "_description", 0)
                }))
            .Concat(new[]
            {
                new TextKey("page_perks", 0),
                new TextKey("page_milestones", 0)
            })
            .Concat(SkillBook.PerkKeys
                .Select(k => new TextKey(k, 1)))
            .Concat(SkillBook.MilestoneKeys
                .Select(k => new TextKey(k, 1)))
            .Concat(SkillBook.NoteKeys
                .Select(k => new TextKey(k, 0)))
            .Concat(new[]
            {
                new TextKey("breakdown_base", 1),
                new TextKey("breakdown_bonus", 2),
                new TextKey("breakdown_effective", 1)
            })
            .ToArray());
}
}
