/*
 * Builds the fixed set of preset groups, each tying a selector setting to the member settings it
 * controls and to value maps for Vanilla, CyriBexDefault and Relaxed. The groups are created once,
 * on the first read of Groups, and Create checks two rules as it builds them: each relaxed perk
 * level must sit below its default, and no setting may belong to two groups. Relaxed numbers come
 * from FurtherFromZero and RaiseResistance, Vanilla mostly switches features off with zeros, false
 * or Normal, and CyriBexDefault copies each member's default. SagaPresetChanges reads Groups and
 * CanWrite to decide which groups it may rewrite.
 */
using ZalraRia.Saga.Powers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Saga.Config
{
    public static class SagaPresets
    {
        /// <summary>
        /// Cache for KeepsCurrentValue, filled on the first call that gets past its Relaxed check.
        /// </summary>
        private static HashSet<SagaSetting> preservedSwitches;
        /// <summary>
        /// Resistance steps ordered from weakest to strongest, and RaiseResistance moves one place
        /// to the right. Ignore is not in the table; RaiseResistance returns it unchanged before
        /// searching.
        /// </summary>
        private static readonly Resistance[] Stronger = { Resistance.VeryWeak, Resistance.Weak, Resistance.SlightlyWeak, Resistance.Normal, Resistance.SlightlyResistant, Resistance.Resistant, Resistance.VeryResistant, Resistance.Immune };
        /// <summary>
        /// Relaxed unlock level for each perk-level setting; Create rejects any row whose level is
        /// not below that setting's Default.
        /// </summary>
        private static readonly (SagaSetting<int> Setting, int Level)[] Thresholds =
        {
            (SagaSettings.Defense.RiposteLevel, 10), (SagaSettings.Defense.ShieldWallLevel, 25), (SagaSettings.Defense.HardenedLevel, 50), (SagaSettings.Defense.LastStandLevel, 75),
            (SagaSettings.Mining.UnbrokenLevel, 75), (SagaSettings.Mining.ReadTheRockLevel, 10), (SagaSettings.Mining.EchoLevel, 25), (SagaSettings.Foraging.SweepLevel, 10),
            (SagaSettings.Fishing.GraceLevel, 50), (SagaSettings.Fishing.LegendaryLevel, 25), (SagaSettings.Fishing.DoubleBonusLevel, 25), (SagaSettings.Bites.SpeciesSenseLevel, 10),
            (SagaSettings.Bites.SizeSenseLevel, 25), (SagaSettings.Bites.WaterSenseLevel, 50)
        };
        /// <summary>
        /// Float settings whose Vanilla value is 0 and whose Relaxed value is 1.5 times the
        /// default, clamped to range; StrengthAt requires each minimum to be 0 or below.
        /// </summary>
        private static readonly SagaSetting<float>[] Strength =
        {
            SagaSettings.Defense.MaxHealthAt100, SagaSettings.Defense.FoodHealthAt100, SagaSettings.Defense.DamageReductionAt100,
            SagaSettings.Defense.RegenerationAt100, SagaSettings.Defense.PoiseAt100, SagaSettings.Defense.ParryWindowAt100,
            SagaSettings.Defense.BlockStaminaReductionAt100, SagaSettings.Defense.DodgeStaminaReductionAt100,
            SagaSettings.Defense.ReflexChanceAt100, SagaSettings.Defense.ShieldBashChanceAt100, SagaSettings.Defense.ThornsAt100,
            SagaSettings.Defense.AdrenalineBonusAt100, SagaSettings.Defense.ShieldWearReductionAt100, SagaSettings.Defense.KnockbackReductionAt100,
            SagaSettings.Woodcutting.FallPushAt100, SagaSettings.Woodcutting.LogSafetyAt100, SagaSettings.Woodcutting.DominoImpactAt100,
            SagaSettings.Woodcutting.CleanFellAt100, SagaSettings.Woodcutting.ReplantingAt100, SagaSettings.Woodcutting.StaminaRefundAt100,
            SagaSettings.Woodcutting.AxeWearReductionAt100, SagaSettings.Woodcutting.CleanSplitChanceAt100,
            SagaSettings.Mining.ExtraOreChanceAt100, SagaSettings.Mining.PickaxeWearReductionAt100, SagaSettings.Mining.SplashDamageAt100,
            SagaSettings.Foraging.ExtraYieldChanceAt100, SagaSettings.Foraging.SweepRadiusAt100,
            SagaSettings.Fishing.BonusItemChanceAt100, SagaSettings.Fishing.BaitSaverAt100, SagaSettings.Fishing.CastDistanceAt100, SagaSettings.Fishing.LineLengthAt100,
            SagaSettings.Bites.BiteChanceAt100
        };
        /// <summary>
        /// Lazy defers Create until Groups is first read and runs it once; if a validation check
        /// throws, Lazy caches that exception and rethrows it on later reads.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<SagaPresetGroup>> groups = new(Create);
        public static IReadOnlyList<SagaPresetGroup> Groups => groups.Value;
        public static readonly string[] Retired = Array.Empty<string>();
        public static readonly SagaSetting[] StillUsed =
        {
            SagaSettings.Defense.ShowCallouts, SagaSettings.Woodcutting.ShowCallouts, SagaSettings.Mining.ShowCallouts, SagaSettings.Foraging.ShowCallouts,
            SagaSettings.Fishing.ShowCallouts, SagaSettings.General.WeaponMasteryEnabled, SagaSettings.Progression.WeaponSwitch,
            SagaSettings.Powers.BlockPowerActivation, SagaSettings.Powers.AdvancedPowerConfig, SagaSettings.Sneak.SpeedAt100,
            SagaSettings.Sneak.VisibilitySkillFactor, SagaSettings.Cheats.MasteryOverrideLevel
        };

        /// <summary>
        /// A remote client may only write groups whose selector has Local scope; otherwise any
        /// non-null group is writable.
        /// </summary>
        public static bool CanWrite(SagaPresetGroup group, bool remoteClient) => group != null && (!remoteClient || group.Selector.Scope == SettingScope.Local);
        /// <summary>
        /// True only for Relaxed paired with a toggle-kind power setting, matching PowerBundle,
        /// which leaves those toggles out of the Relaxed map.
        /// </summary>
        public static bool KeepsCurrentValue(SagaPreset preset, SagaSetting setting)
        {
            if (preset != SagaPreset.Relaxed || setting == null)
                return false;
            preservedSwitches ??= new HashSet<SagaSetting>(PowerCatalog.Features.Where(c => c.Kind == FeatureKind.Toggle).Select(SagaSettings.PowerFeature));
            return preservedSwitches.Contains(setting);
        }

        /// <summary>
        /// Steps one place up Stronger, so Weak becomes SlightlyWeak; Immune, Ignore and any value
        /// missing from the table come back unchanged.
        /// </summary>
        public static Resistance RaiseResistance(Resistance value)
        {
            if (value == Resistance.Ignore)
                return value;
            var place = Array.IndexOf(Stronger, value);
            return place < 0 || place == Stronger.Length - 1 ? value : Stronger[place + 1];
        }

        /// <summary>
        /// Scales by 1.5 away from zero and clamps to min..max: 0.3 gives 0.45, -2 gives -3, and 8
        /// with a max of 10 gives 10.
        /// </summary>
        public static float FurtherFromZero(float value, float min, float max)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new ArgumentOutOfRangeException(nameof(value));
            // Zero stays zero and skips the clamp, even when min is above zero.
            if (value == 0)
                return 0;
            // The math runs in decimal on the shortest round-trip text of the float, so 0.1
            // becomes exactly 0.15 with no binary error carried over; the result is rounded to
            // four places and then parsed back to float.
            var relaxed = float.Parse(decimal.Round(DecimalOf(value) * 1.5m, 4, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            return relaxed < min ? min : relaxed > max ? max : relaxed;
        }

        /// <summary>
        /// Invariant culture on both the format and the parse keeps the decimal point fixed
        /// whatever the current locale is.
        /// </summary>
        private static decimal DecimalOf(float value) => decimal.Parse(value.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        private static IReadOnlyList<SagaPresetGroup> Create()
        {
            // Each array holds one group's members; it is passed to Make, and to With wherever
            // that group's Vanilla or Relaxed map starts from the defaults.
            var xp = new SagaSetting[] { SagaSettings.Defense.ExperienceMultiplier, SagaSettings.Woodcutting.ExperienceMultiplier, SagaSettings.Mining.ExperienceMultiplier, SagaSettings.Fishing.ExperienceMultiplier, SagaSettings.Foraging.ExperiencePerPick, SagaSettings.Woodcutting.DiscoveryMultiplier, SagaSettings.Foraging.DiscoveryMultiplier, SagaSettings.Mining.DiscoveryExperience, SagaSettings.Fishing.DiscoveryExperience, SagaSettings.Fishing.NewSizeExperience };
            var fight = new SagaSetting[] { SagaSettings.Fishing.LineTension, SagaSettings.Fishing.TensionBuildAt0, SagaSettings.Fishing.TensionBuildAt100, SagaSettings.Fishing.TensionEase, SagaSettings.Fishing.StrikeWindowAt0, SagaSettings.Fishing.StrikeWindowAt100, SagaSettings.Fishing.PerfectStrikeWindow, SagaSettings.Fishing.TiringPerThrash, SagaSettings.Fishing.ThrashesToTire, SagaSettings.Fishing.SpentReelSpeed, SagaSettings.Fishing.GraceSeconds };
            var loss = new SagaSetting[] { SagaSettings.Progression.SkillLossOnDeath, SagaSettings.Progression.LoseProgressOnDeath, SagaSettings.Progression.CatchUp };
            var chances = new SagaSetting[] { SagaSettings.Woodcutting.FindChanceAt0, SagaSettings.Woodcutting.FindChanceAt100, SagaSettings.Mining.FindChanceAt0, SagaSettings.Mining.FindChanceAt100, SagaSettings.Fishing.SnagChanceAt0, SagaSettings.Fishing.SnagChanceAt100, SagaSettings.Fishing.BigOneChanceAt100, SagaSettings.Fishing.NightBigOneBonus, SagaSettings.Fishing.LegendaryChance, SagaSettings.Mining.VeinChance1, SagaSettings.Mining.VeinChance2, SagaSettings.Mining.VeinChance3 };
            // The perk-level group's members are the settings in the Thresholds table.
            var levels = Thresholds.Select(row => (SagaSetting)row.Setting).ToArray();
            // For example, Riposte relaxes to level 10, so its Default must be above 10 or
            // building fails.
            foreach (var row in Thresholds)
                if (row.Level >= row.Setting.Default)
                    throw new ArgumentException(row.Setting.Id + " relaxed level is not earlier.");
            // One setting per power feature in the catalog; together they form the power strength
            // group.
            var sources = PowerCatalog.Features.Select(SagaSettings.PowerFeature).ToArray();
            // Seven groups. For perk levels, Vanilla sets every level to 101. For finds, Vanilla
            // zeroes every chance. For death, Vanilla keeps the defaults but turns CatchUp off,
            // and Relaxed removes skill and progress loss.
            var built = new[]
            {
                Make(SagaSettings.Progression.ExperiencePreset, xp, Map((SagaSettings.Defense.ExperienceMultiplier, 0.5f), (SagaSettings.Woodcutting.ExperienceMultiplier, 0.5f), (SagaSettings.Mining.ExperienceMultiplier, 0.5f), (SagaSettings.Fishing.ExperienceMultiplier, 0.5f), (SagaSettings.Foraging.ExperiencePerPick, 1f), (SagaSettings.Woodcutting.DiscoveryMultiplier, 1f), (SagaSettings.Foraging.DiscoveryMultiplier, 1f), (SagaSettings.Mining.DiscoveryExperience, 0f), (SagaSettings.Fishing.DiscoveryExperience, 0f), (SagaSettings.Fishing.NewSizeExperience, 0f)), Map((SagaSettings.Defense.ExperienceMultiplier, 2f), (SagaSettings.Woodcutting.ExperienceMultiplier, 2f), (SagaSettings.Mining.ExperienceMultiplier, 2f), (SagaSettings.Fishing.ExperienceMultiplier, 2f), (SagaSettings.Foraging.ExperiencePerPick, 6f), (SagaSettings.Woodcutting.DiscoveryMultiplier, 5f), (SagaSettings.Foraging.DiscoveryMultiplier, 5f), (SagaSettings.Mining.DiscoveryExperience, 20f), (SagaSettings.Fishing.DiscoveryExperience, 60f), (SagaSettings.Fishing.NewSizeExperience, 20f))),
                Make(SagaSettings.Progression.PerkThresholds, levels, levels.ToDictionary(s => s, _ => (object)101), Thresholds.ToDictionary(row => (SagaSetting)row.Setting, row => (object)row.Level)),
                Make(SagaSettings.Progression.PerkStrength, Strength, StrengthAt(true), StrengthAt(false)),
                Make(SagaSettings.Progression.DeathPreset, loss, With(loss, (SagaSettings.Progression.CatchUp, false)), With(loss, (SagaSettings.Progression.SkillLossOnDeath, 0f), (SagaSettings.Progression.LoseProgressOnDeath, false))),
                Make(SagaSettings.Progression.FindsPreset, chances, chances.ToDictionary(s => s, _ => (object)0f), Map((SagaSettings.Woodcutting.FindChanceAt0, 5f), (SagaSettings.Woodcutting.FindChanceAt100, 30f), (SagaSettings.Mining.FindChanceAt0, 1f), (SagaSettings.Mining.FindChanceAt100, 3f), (SagaSettings.Fishing.SnagChanceAt0, 5f), (SagaSettings.Fishing.SnagChanceAt100, 12f), (SagaSettings.Fishing.BigOneChanceAt100, 50f), (SagaSettings.Fishing.NightBigOneBonus, 100f), (SagaSettings.Fishing.LegendaryChance, 2f), (SagaSettings.Mining.VeinChance1, 40f), (SagaSettings.Mining.VeinChance2, 20f), (SagaSettings.Mining.VeinChance3, 10f))),
                Make(SagaSettings.Fishing.FightPreset, fight, With(fight, (SagaSettings.Fishing.LineTension, false)), With(fight, (SagaSettings.Fishing.TensionBuildAt0, 40f), (SagaSettings.Fishing.TensionBuildAt100, 20f), (SagaSettings.Fishing.TensionEase, 80f), (SagaSettings.Fishing.StrikeWindowAt0, 1f), (SagaSettings.Fishing.StrikeWindowAt100, 1.5f), (SagaSettings.Fishing.PerfectStrikeWindow, 0.35f), (SagaSettings.Fishing.TiringPerThrash, 25f), (SagaSettings.Fishing.ThrashesToTire, 2), (SagaSettings.Fishing.SpentReelSpeed, 80f), (SagaSettings.Fishing.GraceSeconds, 8f))),
                Make(SagaSettings.Powers.PowerStrength, sources, PowerBundle(SagaPreset.Vanilla), PowerBundle(SagaPreset.Relaxed))
            };
            // Rejects any setting listed in two groups, because a change to it would mark both
            // groups in Observe.
            var covered = new HashSet<SagaSetting>();
            foreach (var setting in built.SelectMany(group => group.Members))
                if (!covered.Add(setting))
                    throw new ArgumentException(setting.Id + " is in two presets.");
            return built;
        }

        /// <summary>
        /// Builds the PerkStrength map: 0 for every setting under Vanilla, or 1.5 times the default
        /// within its range under Relaxed.
        /// </summary>
        private static Dictionary<SagaSetting, object> StrengthAt(bool vanilla)
        {
            var values = new Dictionary<SagaSetting, object>();
            foreach (var setting in Strength)
            {
                float min = (float)setting.Minimum;
                float max = (float)setting.Maximum;
                // Vanilla writes 0, so a minimum above zero would make that value out of range.
                if (min > 0)
                    throw new ArgumentException(setting.Id + " cannot turn off at 0.");
                values[setting] = vanilla ? 0f : FurtherFromZero((float)setting.DefaultValue, min, max);
            }
            return values;
        }

        /// <summary>
        /// Builds the power strength map by feature kind. Resistances become Normal or one step
        /// stronger, and toggles are switched off under Vanilla. Any other kind becomes 0, or its
        /// default scaled by FurtherFromZero within the catalog range for that kind.
        /// </summary>
        private static Dictionary<SagaSetting, object> PowerBundle(SagaPreset preset)
        {
            var values = new Dictionary<SagaSetting, object>();
            foreach (var feature in PowerCatalog.Features)
            {
                var setting = SagaSettings.PowerFeature(feature);
                switch (feature.Kind)
                {
                    case FeatureKind.Resistance:
                        values[setting] = preset == SagaPreset.Vanilla ? Resistance.Normal : RaiseResistance((Resistance)setting.DefaultValue);
                        break;
                    case FeatureKind.Toggle:
                        // Relaxed adds no entry for a toggle; KeepsCurrentValue reports these
                        // settings so their current value stands.
                        if (preset == SagaPreset.Vanilla)
                            values[setting] = false;
                        break;
                    default:
                        // A kind with no catalog range stops the build, with the setting id as the
                        // message.
                        var range = PowerCatalog.Range(feature.Kind) ?? throw new InvalidOperationException(setting.Id);
                        values[setting] = preset == SagaPreset.Vanilla ? 0f : FurtherFromZero((float)setting.DefaultValue, range.minimum, range.maximum);
                        break;
                }
            }
            return values;
        }

        /// <summary>
        /// CyriBexDefault is always derived from the members' defaults, so only the Vanilla and
        /// Relaxed maps are passed in.
        /// </summary>
        private static SagaPresetGroup Make(SagaSetting<SagaPreset> selector, SagaSetting[] members, IReadOnlyDictionary<SagaSetting, object> vanilla, IReadOnlyDictionary<SagaSetting, object> relaxed)
            => new(selector, members, new Dictionary<SagaPreset, IReadOnlyDictionary<SagaSetting, object>> { [SagaPreset.Vanilla] = vanilla, [SagaPreset.CyriBexDefault] = members.ToDictionary(s => s, s => s.DefaultValue), [SagaPreset.Relaxed] = relaxed });
        /// <summary>
        /// Add throws on a repeated setting, so a pair listed twice in a Map call makes the build
        /// fail.
        /// </summary>
        private static Dictionary<SagaSetting, object> Map(params (SagaSetting Setting, object Value)[] pairs)
        {
            var values = new Dictionary<SagaSetting, object>();
            foreach (var pair in pairs)
                values.Add(pair.Setting, pair.Value);
            return values;
        }

        /// <summary>
        /// Starts from every member's default and overwrites only the listed pairs, so members that
        /// are not listed keep their defaults.
        /// </summary>
        private static Dictionary<SagaSetting, object> With(SagaSetting[] members, params (SagaSetting Setting, object Value)[] replacements)
        {
            var values = members.ToDictionary(s => s, s => s.DefaultValue);
            foreach (var pair in replacements)
                values[pair.Setting] = pair.Value;
            return values;
        }
    }
}
