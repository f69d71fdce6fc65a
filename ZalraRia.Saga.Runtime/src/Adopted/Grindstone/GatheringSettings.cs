/*
 * Declares the gathering skills' tunable values (woodcutting, mining, foraging and fishing) as
 * static settings, one class per configuration section. Each class has its own Initialize that
 * binds its keys with their defaults and descriptions. None of these methods calls another, so
 * each has to be called before its class's fields are read, and ForagingSettings.Initialize alone
 * also adds a YAML set to the configuration.
 */
using ZalraRia.Saga.Config;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

/// <summary>The woodcutting settings the swing experience reads, from "10 - Woodcutting".</summary>
public static class WoodcuttingSettings
{
  public static NativeSetting<float> ExperienceMultiplier, TierExperience, SmallWoodHealth, SmallWoodExperience;
  public static NativeSetting<bool> TierScaling;

  public static void Initialize(NativeConfiguration config)
  {
    const string section = SagaSettings.Woodcutting.Section;

    ExperienceMultiplier = config.Bind(section, "Experience Multiplier", 1f, "Multiplies all Woodcutting experience Saga gives.");
    // By the descriptions, TierScaling turns the tool-tier bonus on and TierExperience sizes it;
    // with the defaults, wood that needs one tool tier gives 50 percent more experience.
    TierScaling = config.Bind(section, "Tier Scaling", true, "Wood that needs a better axe gives more experience.");
    TierExperience = config.Bind(section, "Tier Experience Per Tool Tier", 50f, "Percent more experience per tool tier the wood needs.");
    // With the defaults and going by these descriptions, wood under 30 health counts as small and
    // gives 25 percent of the swing experience.
    SmallWoodHealth = config.Bind(section, "Small Wood Health", 30f, "Wood with less health than this is small wood.");
    SmallWoodExperience = config.Bind(section, "Small Wood Experience", 25f, "Percent of swing experience small wood gives.");
  }
}

/// <summary>The mining settings the swing experience reads, from "14 - Mining".</summary>
public static class PickaxeSettings
{
  public static NativeSetting<float> ExperienceMultiplier, BiomeStep, OreBonus;
  public static NativeSetting<string> PlainStoneItems;

  public static void Initialize(NativeConfiguration config)
  {
    const string section = SagaSettings.Mining.Section;

    ExperienceMultiplier = config.Bind(section, "Experience Multiplier", 1f, "Multiplies all Mining experience Saga gives.");
    // The default has a space after its comma, so code that splits this list on commas has to trim
    // each part before comparing it with prefab names.
    PlainStoneItems = config.Bind(section, "Plain Stone Items", "Stone, Grausten", "Comma list of item prefabs that are plain stone, never ore.");
    // This key has the same text as Foraging's BiomeStep; the two settings differ only by their
    // section.
    BiomeStep = config.Bind(section, "Experience Per Biome Step", 25f, "Percent more swing experience per biome step.");
    OreBonus = config.Bind(section, "Ore Experience Bonus", 50f, "Percent more experience from ore deposits.");
  }
}

/// <summary>The foraging settings the pick experience reads, from "19 - Foraging", and the forage worth table.</summary>
public static class ForagingSettings
{
  public static NativeSetting<float> ExperiencePerPick, BiomeStep, DiscoveryMultiplier, PlantedExperience;

  public static void Initialize(NativeConfiguration config)
  {
    const string section = SagaSettings.Foraging.Section;

    ExperiencePerPick = config.Bind(section, "Experience Per Pick", 3f, "Foraging experience per wild pick, before the item and biome factors.");
    BiomeStep = config.Bind(section, "Experience Per Biome Step", 25f, "Percent more experience per biome step.");
    DiscoveryMultiplier = config.Bind(section, "Discovery Multiplier", 3f, "The first pick of each kind earns this many times as much.");
    PlantedExperience = config.Bind(section, "Planted Pickable Foraging XP", 10f, "Percent of the normal Foraging experience for picking a pickable a player planted.");

    // ForageFile.Set() is handed to the configuration here, after the four binds, so the worth
    // table is added only when ForagingSettings.Initialize runs.
    config.AddYaml(ForageFile.Set());
  }
}

/// <summary>The fishing settings the reeling experience reads, from "21 - Fishing".</summary>
public static class FishingSettings
{
  public static NativeSetting<float> ExperienceMultiplier, EmptyReelExperience, FightExperience;

  public static void Initialize(NativeConfiguration config)
  {
    const string section = SagaSettings.Fishing.Section;

    ExperienceMultiplier = config.Bind(section, "Experience Multiplier", 1f, "Multiplies all Fishing experience Saga gives.");
    // The default 0 gives no experience for reeling in an empty line, while FightExperience's
    // default 100 keeps the game's full amount with a fish on.
    EmptyReelExperience = config.Bind(section, "Empty Reel Experience", 0f, "Percent of the game's reeling experience for an empty line.");
    FightExperience = config.Bind(section, "Fight Experience", 100f, "Percent of the game's reeling experience with a fish on the line.");
  }
}
