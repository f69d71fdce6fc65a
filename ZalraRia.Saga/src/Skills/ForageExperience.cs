/*
 * Computes foraging experience per pick from ForageValues. The base is scaled by an item factor,
 * the biome rank that MineExperience.BiomeStep provides, a planted share and, for a first find, a
 * discovery multiplier of at least 1.
 */
using System;
namespace ZalraRia.Saga.Skills;
public sealed class ForageValues
{
    public float PerPick, BiomeStep, Discovery, Planted;
    public static ForageValues Defaults() => new ForageValues { PerPick = ZalraRia.Saga.Config.SagaSettings.Foraging.ExperiencePerPick.Default, BiomeStep = ZalraRia.Saga.Config.SagaSettings.Foraging.BiomeStep.Default, Discovery = ZalraRia.Saga.Config.SagaSettings.Foraging.DiscoveryMultiplier.Default, Planted = ZalraRia.Saga.Config.SagaSettings.Foraging.PlantedExperience.Default };
}
public static class ForageExperience
{
    public static float Scale(ForageValues v, float itemFactor, Biome biome, bool firstOfKind, bool planted = false)
    {
        // For example, PerPick 2, itemFactor 1 and BiomeStep 10 in a step-3 biome, not planted,
        // give 2 × 1.3 = 2.6.
        float value = PlantedShare(v.Planted, planted) * Math.Max(0f, v.PerPick) * Math.Max(0f, itemFactor) *
                      (1f + Pct.Of(v.BiomeStep) * MineExperience.BiomeStep(biome));
        return value > 0f && firstOfKind ? value * Math.Max(1f, v.Discovery) : value;
    }

    /// <summary>
    /// The planted percentage becomes a share clamped to 0..1, while wild picks keep their full
    /// value.
    /// </summary>
    public static float PlantedShare(float plantedPercent, bool planted) =>
        planted ? Math.Min(1f, Math.Max(0f, Pct.Of(plantedPercent))) : 1f;
}
