/*
 * Computes woodcutting experience from WoodValues. Each swing is scaled by tier and cut down on
 * small wood. Felling and splitting give fixed amounts scaled by tier, and the first fell of a
 * kind earns a discovery bonus. Pct, declared here, turns percentage settings into fractions for
 * every skill file.
 */
using System;
namespace ZalraRia.Saga.Skills;
/// <summary>
/// For example, 25 becomes 0.25 and -5 becomes 0.
/// </summary>
internal static class Pct { public static float Of(float value) => Math.Max(0f, value) / 100f; }
public sealed class WoodValues
{
    public float Multiplier, TierExperience, SmallWoodHealth, SmallWoodExperience, Fell, Split, Discovery;
    public bool TierScaling;
    public static WoodValues Defaults() => new WoodValues { Multiplier = ZalraRia.Saga.Config.SagaSettings.Woodcutting.ExperienceMultiplier.Default, TierScaling = ZalraRia.Saga.Config.SagaSettings.Woodcutting.TierScaling.Default, TierExperience = ZalraRia.Saga.Config.SagaSettings.Woodcutting.TierExperience.Default, SmallWoodHealth = ZalraRia.Saga.Config.SagaSettings.Woodcutting.SmallWoodHealth.Default, SmallWoodExperience = ZalraRia.Saga.Config.SagaSettings.Woodcutting.SmallWoodExperience.Default, Fell = ZalraRia.Saga.Config.SagaSettings.Woodcutting.FellExperience.Default, Split = ZalraRia.Saga.Config.SagaSettings.Woodcutting.SplitExperience.Default, Discovery = ZalraRia.Saga.Config.SagaSettings.Woodcutting.DiscoveryMultiplier.Default };
}
public static class WoodExperience
{
    /// <summary>
    /// With scaling on, each tier adds TierExperience percent, so 20 at tier 3 gives 1.6; negative
    /// tiers count as 0.
    /// </summary>
    public static float TierFactor(WoodValues v, int tier) => !v.TierScaling ? 1f : 1f + Pct.Of(v.TierExperience) * Math.Max(0, tier);
    public static float SwingScale(WoodValues v, int tier, bool canCut, float health)
    {
        float value = Math.Max(0f, v.Multiplier) * (canCut ? TierFactor(v, tier) : 1f);
        // Targets below SmallWoodHealth earn at most their full value, cut to the
        // SmallWoodExperience percentage.
        return health < v.SmallWoodHealth ? value * Math.Min(1f, Pct.Of(v.SmallWoodExperience)) : value;
    }
    public static float FellAmount(WoodValues v, int tier) => Math.Max(0f, v.Fell) * TierFactor(v, tier);
    /// <summary>
    /// A split that drops no wood earns nothing.
    /// </summary>
    public static float SplitAmount(WoodValues v, int tier, bool dropsWood) => dropsWood ? Math.Max(0f, v.Split) * TierFactor(v, tier) : 0f;
    public static float Credit(WoodValues v, float amount, bool fell, bool firstOfKind)
    {
        float value = Math.Max(0f, amount) * Math.Max(0f, v.Multiplier);
        // Discovery applies only to felled first-of-kind credit and is taken as at least 1.
        return value > 0f && fell && firstOfKind ? value * Math.Max(1f, v.Discovery) : value;
    }
}
