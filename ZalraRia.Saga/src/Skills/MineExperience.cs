/*
 * Computes mining experience. BiomeStep ranks biomes from 0 to 6, Scale turns the rank into a
 * percentage bonus plus an ore bonus, and Credit applies the setting and the multiplier.
 * ForageExperience also uses BiomeStep.
 */
using System;
namespace ZalraRia.Saga.Skills;
public sealed class MineValues
{
    public float Multiplier, BiomeStep, OreBonus, CleanStrikeExperience, DiscoveryExperience;
    public static MineValues Defaults() => new MineValues { Multiplier = ZalraRia.Saga.Config.SagaSettings.Mining.ExperienceMultiplier.Default, BiomeStep = ZalraRia.Saga.Config.SagaSettings.Mining.BiomeStep.Default, OreBonus = ZalraRia.Saga.Config.SagaSettings.Mining.OreBonus.Default, CleanStrikeExperience = ZalraRia.Saga.Config.SagaSettings.Mining.CleanStrikeExperience.Default, DiscoveryExperience = ZalraRia.Saga.Config.SagaSettings.Mining.DiscoveryExperience.Default };
}
public static class MineExperience
{
    public static int BiomeStep(Biome biome)
    {
        switch (biome)
        {
            case Biome.BlackForest: return 1;
            case Biome.Swamp: return 2;
            case Biome.Mountain: return 3;
            case Biome.Plains: return 4;
            case Biome.Mistlands: return 5;
            // These two biomes share the top step, and unlisted biomes count as 0.
            case Biome.AshLands: case Biome.DeepNorth: return 6;
            default: return 0;
        }
    }
    public static float Scale(MineValues v, Biome biome, bool ore, bool canMine)
    {
        // Targets the tool cannot mine get a flat 1. For example, BiomeStep 10 in Mountain (rank
        // 3) with OreBonus 50 on ore gives 1.3 × 1.5 = 1.95.
        if (!canMine) return 1f;
        float value = 1f + Pct.Of(v.BiomeStep) * BiomeStep(biome);
        return ore ? value * (1f + Pct.Of(v.OreBonus)) : value;
    }
    public static float Credit(float setting, MineValues v, float scale) => Math.Max(0f, setting) * scale * Math.Max(0f, v.Multiplier);
}
