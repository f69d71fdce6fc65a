using System;
using System.Collections.Generic;
using System.Globalization;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Skills;

namespace ZalraRia.Saga.Progression
{
    /// <summary>
    /// How a book line is ranked: a heading, a milestone reached or still ahead, a perk, a note or a
    /// line of a level breakdown.
    /// </summary>
    public enum LineKind
    {
        /// <summary>A section heading.</summary>
        Heading,

        /// <summary>A milestone whose unlock the skill has reached.</summary>
        Unlocked,

        /// <summary>A milestone still ahead.</summary>
        MilestoneAhead,

        /// <summary>A scaled perk, read at the current level.</summary>
        Perk,

        /// <summary>The note that closes a page.</summary>
        Note,

        /// <summary>One line of a level breakdown.</summary>
        Breakdown
    }

    /// <summary>
    /// One formatted line of a skill's progression page or level-up breakdown: the localization key, its
    /// formatting arguments, and how the line is ranked against the skill's current level.
    /// </summary>
    public sealed class PageLine
    {
        internal PageLine(string key, LineKind kind, int unlockLevel, params string[] args)
        {
            Key = key;
            Kind = kind;
            UnlockLevel = unlockLevel;
            // Args is referenced by the wrapper, not copied, so callers pass fresh arrays.
            Args = Array.AsReadOnly(args);
        }

        /// <summary>The localization key.</summary>
        public string Key { get; }

        /// <summary>How the line is ranked.</summary>
        public LineKind Kind { get; }

        /// <summary>The level a milestone unlocks at; 0 for every other line.</summary>
        public int UnlockLevel { get; }

        /// <summary>The formatting arguments the key's placeholders read: none, one, or two for a breakdown bonus (source and signed amount).</summary>
        public IReadOnlyList<string> Args { get; }

        public override string ToString() => Kind + " " + Key + "(" + string.Join(", ", Args) + ")";
    }

    /// <summary>
    /// A single signed bonus to a level: positive raises it, negative lowers it, and Source names it in
    /// the breakdown's bonus lines.
    /// </summary>
    public readonly struct LevelBonus
    {
        public LevelBonus(string source, float levels)
        {
            // A null source prints as empty rather than failing.
            Source = source ?? "";
            Levels = levels;
        }

        public string Source { get; }
        public float Levels { get; }
    }

    /// <summary>
    /// Every tunable a skill book prints, so <see cref="SkillBook.Page"/> reads these rather than the
    /// settings directly.
    /// </summary>
    public sealed class BookValues
    {
        // Sneak.
        public float SneakSpeedAt100;
        public float SneakVisibilityFactor;

        // Woodcutting.
        public float StaminaRefundAt100;
        public float AxeWearAt100;
        public float CleanSplitAt100;
        public float ReplantingAt100;
        public float WoodFindAt0;
        public float WoodFindAt100;

        // Pickaxes.
        public float SeamChanceAt0;
        public float SeamChanceAt100;
        public float SeamWindowAt0;
        public float SeamWindowAt100;
        public float ExtraOreAt100;
        public float PickaxeWearAt100;
        public float MineFindAt0;
        public float MineFindAt100;
        public int ReadTheRockLevel;
        public int EchoLevel;
        public int UnbrokenLevel;

        // Foraging.
        public float ExtraYieldAt100;
        public float SweepRadiusAt100;
        public int SweepLevel;

        // Fishing.
        public float StrikeWindowAt0;
        public float StrikeWindowAt100;
        public float BigOneAt100;
        public float BonusItemAt100;
        public float BaitSaverAt100;
        public float CastDistanceAt100;
        public int SpeciesSenseLevel;
        public int SizeSenseLevel;
        public int WaterSenseLevel;
        public int GraceLevel;
        public int LegendaryLevel;
        public int DoubleBonusLevel;

        /// <summary>
        /// Every book holds its own copy of the defense values.
        /// </summary>
        public DefenseValues Defense = DefenseValues.Defaults();

        /// <summary>The values taken from the settings' defaults.</summary>
        public static BookValues Defaults() => new BookValues
        {
            SneakSpeedAt100 = SagaSettings.Sneak.SpeedAt100.Default,
            SneakVisibilityFactor = SagaSettings.Sneak.VisibilitySkillFactor.Default,
            StaminaRefundAt100 = SagaSettings.Woodcutting.StaminaRefundAt100.Default,
            AxeWearAt100 = SagaSettings.Woodcutting.AxeWearReductionAt100.Default,
            CleanSplitAt100 = SagaSettings.Woodcutting.CleanSplitChanceAt100.Default,
            ReplantingAt100 = SagaSettings.Woodcutting.ReplantingAt100.Default,
            WoodFindAt0 = SagaSettings.Woodcutting.FindChanceAt0.Default,
            WoodFindAt100 = SagaSettings.Woodcutting.FindChanceAt100.Default,
            SeamChanceAt0 = SagaSettings.Mining.SeamChanceAt0.Default,
            SeamChanceAt100 = SagaSettings.Mining.SeamChanceAt100.Default,
            SeamWindowAt0 = SagaSettings.Mining.SeamWindowAt0.Default,
            SeamWindowAt100 = SagaSettings.Mining.SeamWindowAt100.Default,
            ExtraOreAt100 = SagaSettings.Mining.ExtraOreChanceAt100.Default,
            PickaxeWearAt100 = SagaSettings.Mining.PickaxeWearReductionAt100.Default,
            MineFindAt0 = SagaSettings.Mining.FindChanceAt0.Default,
            MineFindAt100 = SagaSettings.Mining.FindChanceAt100.Default,
            ReadTheRockLevel = SagaSettings.Mining.ReadTheRockLevel.Default,
            EchoLevel = SagaSettings.Mining.EchoLevel.Default,
            UnbrokenLevel = SagaSettings.Mining.UnbrokenLevel.Default,
            ExtraYieldAt100 = SagaSettings.Foraging.ExtraYieldChanceAt100.Default,
            SweepRadiusAt100 = SagaSettings.Foraging.SweepRadiusAt100.Default,
            SweepLevel = SagaSettings.Foraging.SweepLevel.Default,
            StrikeWindowAt0 = SagaSettings.Fishing.StrikeWindowAt0.Default,
            StrikeWindowAt100 = SagaSettings.Fishing.StrikeWindowAt100.Default,
            BigOneAt100 = SagaSettings.Fishing.BigOneChanceAt100.Default,
            BonusItemAt100 = SagaSettings.Fishing.BonusItemChanceAt100.Default,
            BaitSaverAt100 = SagaSettings.Fishing.BaitSaverAt100.Default,
            CastDistanceAt100 = SagaSettings.Fishing.CastDistanceAt100.Default,
            SpeciesSenseLevel = SagaSettings.Bites.SpeciesSenseLevel.Default,
            SizeSenseLevel = SagaSettings.Bites.SizeSenseLevel.Default,
            WaterSenseLevel = SagaSettings.Bites.WaterSenseLevel.Default,
            GraceLevel = SagaSettings.Fishing.GraceLevel.Default,
            LegendaryLevel = SagaSettings.Fishing.LegendaryLevel.Default,
            DoubleBonusLevel = SagaSettings.Fishing.DoubleBonusLevel.Default
        };
    }

    /// <summary>
    /// The lines a skill book prints: each skill's perks read at the player's current level, its
    /// milestones as reached or still ahead, and a closing note; and the breakdown of a level into its
    /// base and signed bonuses.
    /// </summary>
    public static class SkillBook
    {
        /// <summary>The heading keys of the perk and milestone sections.</summary>
        public const string HeadingPerks = "page_perks";
        public const string HeadingMilestones = "page_milestones";

        /// <summary>The breakdown's base and bonus lines: the skill's own level, and one per signed source.</summary>
        public const string BreakdownBase = "breakdown_base";
        public const string BreakdownBonus = "breakdown_bonus";

        /// <summary>The breakdown's final line: the effective level.</summary>
        public const string BreakdownEffective = "breakdown_effective";

        /// <summary>A number with up to two decimals.</summary>
        private static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// The page lines a skill book prints at the player's level: the skill's perks, then its
        /// milestones, then its note.
        /// </summary>
        public static IReadOnlyList<PageLine> Page(SagaSkill skill, float level, BookValues v)
        {
            // The null check comes before the builder, so no half-built page is returned.
            if (v == null)
            {
                throw new ArgumentNullException(nameof(v));
            }

            // The builder has already added the perk heading at this point.
            var page = new Builder(level);
            DefenseValues d = v.Defense;
            switch (skill)
            {
                case SagaSkill.Defense:
                    return page
                        .Perk("perk_max_health", DefenseRules.BonusHealth(d, level))
                        .Percent("perk_food_health", d.FoodHealthAt100)
                        .Percent("perk_damage_reduction", d.DamageReductionAt100)
                        .Percent("perk_regeneration", d.RegenerationAt100)
                        .Percent("perk_poise", d.PoiseAt100)
                        .Perk("perk_parry_window", DefenseRules.ParryWindow(d, level))
                        .Percent("perk_block_stamina", d.BlockStaminaReductionAt100)
                        .Percent("perk_dodge_stamina", d.DodgeStaminaReductionAt100)
                        .Milestone("milestone_riposte", d.RiposteLevel)
                        .Milestone("milestone_shield_wall", d.ShieldWallLevel)
                        .Milestone("milestone_hardened", d.HardenedLevel)
                        .Milestone("milestone_last_stand", d.LastStandLevel)
                        .Note("note_defense_experience");
                // The speed perk is printed as a multiplier, such as 1.25, not as a percentage.
                case SagaSkill.Sneak:
                    // The speed is the multiplier at this level; the visibility factor is printed as declared.
                    return page
                        .Perk("perk_sneak_speed", SkillCurve.Lerp(1f, v.SneakSpeedAt100, level))
                        .Perk("perk_sneak_visibility", v.SneakVisibilityFactor)
                        .Note("note_sneak_experience");
                case SagaSkill.WoodCutting:
                    return page
                        .Percent("perk_stamina_refund", v.StaminaRefundAt100)
                        .Percent("perk_axe_wear", v.AxeWearAt100)
                        .Percent("perk_clean_split", v.CleanSplitAt100)
                        .Percent("perk_replanting", v.ReplantingAt100)
                        .Perk("perk_wood_find", SkillCurve.Lerp(v.WoodFindAt0, v.WoodFindAt100, level))
                        .Note("note_wood_experience");
                case SagaSkill.Pickaxes:
                    return page
                        .Perk("perk_seam_chance", SkillCurve.Lerp(v.SeamChanceAt0, v.SeamChanceAt100, level))
                        .Perk("perk_seam_window", SkillCurve.Lerp(v.SeamWindowAt0, v.SeamWindowAt100, level))
                        .Percent("perk_extra_ore", v.ExtraOreAt100)
                        .Percent("perk_pickaxe_wear", v.PickaxeWearAt100)
                        .Perk("perk_mine_find", SkillCurve.Lerp(v.MineFindAt0, v.MineFindAt100, level))
                        .Milestone("milestone_read_the_rock", v.ReadTheRockLevel)
                        .Milestone("milestone_echo", v.EchoLevel)
                        .Milestone("milestone_unbroken", v.UnbrokenLevel)
                        .Note("note_mine_experience");
                case SagaSkill.Foraging:
                    return page
                        .Percent("perk_extra_yield", v.ExtraYieldAt100)
                        .Perk("perk_sweep_radius", v.SweepRadiusAt100 * SkillCurve.Factor(level))
                        .Milestone("milestone_sweep", v.SweepLevel)
                        .Note("note_forage_experience");
                case SagaSkill.Fishing:
                    return page
                        .Perk("perk_strike_window", SkillCurve.Lerp(v.StrikeWindowAt0, v.StrikeWindowAt100, level))
                        .Percent("perk_big_one", v.BigOneAt100)
                        .Percent("perk_bonus_item", v.BonusItemAt100)
                        .Percent("perk_bait_saver", v.BaitSaverAt100)
                        .Percent("perk_cast_distance", v.CastDistanceAt100)
                        .Milestone("milestone_species_sense", v.SpeciesSenseLevel)
                        .Milestone("milestone_size_sense", v.SizeSenseLevel)
                        .Milestone("milestone_water_sense", v.WaterSenseLevel)
                        .Milestone("milestone_grace", v.GraceLevel)
                        .Milestone("milestone_legendary", v.LegendaryLevel)
                        .Milestone("milestone_double_bonus", v.DoubleBonusLevel)
                        .Note("note_fish_experience");
                // A skill listed in SagaSkills but missing here throws at runtime.
                default:
                    throw new ArgumentException("Unknown skill.", nameof(skill));
            }
        }

        /// <summary>Every perk key the pages use, in page order.</summary>
        public static readonly string[] PerkKeys =
        {
            "perk_max_health", "perk_food_health", "perk_damage_reduction", "perk_regeneration", "perk_poise",
            "perk_parry_window", "perk_block_stamina", "perk_dodge_stamina", "perk_sneak_speed", "perk_sneak_visibility",
            "perk_stamina_refund", "perk_axe_wear", "perk_clean_split", "perk_replanting", "perk_wood_find",
            "perk_seam_chance", "perk_seam_window", "perk_extra_ore", "perk_pickaxe_wear", "perk_mine_find",
            "perk_extra_yield", "perk_sweep_radius", "perk_strike_window", "perk_big_one", "perk_bonus_item",
            "perk_bait_saver", "perk_cast_distance"
        };

        /// <summary>Every milestone key the pages use, in page order.</summary>
        public static readonly string[] MilestoneKeys =
        {
            "milestone_riposte", "milestone_shield_wall", "milestone_hardened", "milestone_last_stand",
            "milestone_read_the_rock", "milestone_echo", "milestone_unbroken", "milestone_sweep", "milestone_species_sense",
            "milestone_size_sense", "milestone_water_sense", "milestone_grace", "milestone_legendary", "milestone_double_bonus"
        };

        /// <summary>The note key each of the six pages closes with.</summary>
        public static readonly string[] NoteKeys = { "note_defense_experience", "note_sneak_experience", "note_wood_experience", "note_mine_experience", "note_forage_experience", "note_fish_experience" };

        /// <summary>
        /// Assembles one page: the perks under their heading, then the milestones under theirs, then the note.
        /// </summary>
        private sealed class Builder
        {
            private readonly float level;
            private readonly List<PageLine> lines = new List<PageLine>();
            private bool milestones;

            /// <summary>The page opens with the perk heading.</summary>
            public Builder(float level)
            {
                this.level = level;
                // Every page starts with the perk heading.
                lines.Add(new PageLine(HeadingPerks, LineKind.Heading, 0, new string[0]));
            }

            /// <summary>A perk with its value as given.</summary>
            public Builder Perk(string key, float value)
            {
                lines.Add(new PageLine(key, LineKind.Perk, 0, new[] { F(value) }));
                return this;
            }

            /// <summary>A percentage at 100, printed as the share earned at the current level.</summary>
            public Builder Percent(string key, float percentAt100)
            {
                // For example, 20 at 100 with a level of 50 prints as 10.
                return Perk(key, SkillCurve.Share(percentAt100, level) * 100f);
            }

            /// <summary>
            /// A milestone with its unlock level, reached or still ahead; one past 100 is left out. The
            /// first milestone adds the milestone heading.
            /// </summary>
            public Builder Milestone(string key, int unlock)
            {
                // A milestone past 100 is dropped before the heading, so a page whose milestones
                // all exceed 100 has no milestone heading.
                if (unlock > SkillCurve.MaxLevel)
                {
                    return this;
                }

                // The heading is added only once, before the first milestone kept.
                if (!milestones)
                {
                    milestones = true;
                    lines.Add(new PageLine(HeadingMilestones, LineKind.Heading, 0, new string[0]));
                }

                bool reached = SkillCurve.Reached(level, unlock);
                lines.Add(new PageLine(key, reached ? LineKind.Unlocked : LineKind.MilestoneAhead, unlock, new[] { unlock.ToString(CultureInfo.InvariantCulture) }));
                return this;
            }

            /// <summary>The page's closing note; returns the finished page.</summary>
            public IReadOnlyList<PageLine> Note(string key)
            {
                lines.Add(new PageLine(key, LineKind.Note, 0, new string[0]));
                // The returned page wraps the builder's list, so the builder must not be used
                // afterwards.
                return lines.AsReadOnly();
            }
        }

        /// <summary>
        /// The level breakdown: the base level, each non-zero, non-NaN bonus with its source and signed
        /// amount, and the effective level last.
        /// </summary>
        public static IReadOnlyList<PageLine> Breakdown(float baseLevel, IEnumerable<LevelBonus> bonuses)
        {
            List<PageLine> lines = new List<PageLine>();
            lines.Add(new PageLine(BreakdownBase, LineKind.Breakdown, 0, new[] { F(baseLevel) }));
            float effective = baseLevel;
            // A null bonus list counts as empty.
            foreach (LevelBonus bonus in bonuses ?? Array.Empty<LevelBonus>())
            {
                // Infinite bonuses are neither skipped nor guarded here, so they propagate into
                // the effective level.
                if (bonus.Levels == 0f || float.IsNaN(bonus.Levels))
                {
                    continue;
                }

                effective += bonus.Levels;
                // For example, a bonus of 2.5 prints as "+2.5" and -1 prints as "-1".
                lines.Add(new PageLine(BreakdownBonus, LineKind.Breakdown, 0, new[] { bonus.Source, bonus.Levels.ToString("+0.##;-0.##", CultureInfo.InvariantCulture) }));
            }

            // The effective level never drops below zero.
            lines.Add(new PageLine(BreakdownEffective, LineKind.Breakdown, 0, new[] { F(Math.Max(0f, effective)) }));
            return lines.AsReadOnly();
        }

    }
}
