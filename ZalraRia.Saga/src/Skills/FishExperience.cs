/*
 * Computes fishing experience from FishValues, which start from config defaults. Reeling pays more
 * or less depending on whether a fish is hooked, catches grow with species scale and fish level,
 * and discovery pays for a new species or a new size. Every term is floored at 0.
 */
using System;
namespace ZalraRia.Saga.Skills;
public sealed class FishValues
{
    public float Multiplier, EmptyReel, FightReel, Catch, SizeBonus, Discovery, NewSize;
    public static FishValues Defaults() => new FishValues { Multiplier = ZalraRia.Saga.Config.SagaSettings.Fishing.ExperienceMultiplier.Default, EmptyReel = ZalraRia.Saga.Config.SagaSettings.Fishing.EmptyReelExperience.Default, FightReel = ZalraRia.Saga.Config.SagaSettings.Fishing.FightExperience.Default, Catch = ZalraRia.Saga.Config.SagaSettings.Fishing.CatchExperience.Default, SizeBonus = ZalraRia.Saga.Config.SagaSettings.Fishing.SizeBonus.Default, Discovery = ZalraRia.Saga.Config.SagaSettings.Fishing.DiscoveryExperience.Default, NewSize = ZalraRia.Saga.Config.SagaSettings.Fishing.NewSizeExperience.Default };
}
public static class FishExperience
{
    public static float ReelScale(FishValues v, bool fishOnLine) => Pct.Of(fishOnLine ? v.FightReel : v.EmptyReel) * Math.Max(0f, v.Multiplier);
    /// <summary>
    /// Each fish level above 1 adds SizeBonus percent. Catch 10, scale 1, SizeBonus 20, level 3 and
    /// multiplier 1 give 10 × 1.4 = 14.
    /// </summary>
    public static float Catch(FishValues v, float speciesScale, int fishLevel) =>
        Math.Max(0f, v.Catch) * Math.Max(0f, speciesScale) * (1f + Pct.Of(v.SizeBonus) * Math.Max(0, fishLevel - 1)) * Math.Max(0f, v.Multiplier);
    /// <summary>
    /// Pays Discovery for a new species and NewSize otherwise.
    /// </summary>
    public static float Discovery(FishValues v, float speciesScale, bool newSpecies) =>
        Math.Max(0f, newSpecies ? v.Discovery : v.NewSize) * Math.Max(0f, speciesScale) * Math.Max(0f, v.Multiplier);
}
