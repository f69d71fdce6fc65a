/*
 * Holds the Defense skill's tunable values as static settings and binds each one into the given
 * configuration, with its key, default and description, under four section constants. One call to
 * DefenseSettings.Initialize fills all four classes. It binds the main section's keys, then runs
 * the experience, milestone and guard initializers in that order. The fields are assigned only by
 * these calls, so code that reads them has to run after that one call. Calling it again assigns
 * every field anew from fresh Bind calls.
 */
using ZalraRia.Saga.Config;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

/// <summary>Defense's settings, read from Saga's "5 - Defense" to "8 - Defense Guard" sections.</summary>
public static class DefenseSettings
{
  public static NativeSetting<bool> ShowCallouts;
  /// <summary>
  /// Going by their descriptions, the "At 100" values are what a level-100 player gets, and
  /// MaxHealth grows linearly from 0, so a level-50 player would get 12.5 of the default 25 flat
  /// health.
  /// </summary>
  public static NativeSetting<float> MaxHealth, FoodHealth, DamageReduction, Regeneration, RegenerationInterval,
    OutOfCombatDelay, Poise, ParryWindow, BlockStamina, DodgeStamina;

  public static void Initialize(NativeConfiguration config)
  {
    // A const local needs a compile-time constant, so SagaSettings.Defense.Section has to stay a
    // const; all ten keys below share this one section.
    const string section = SagaSettings.Defense.Section;

    ShowCallouts = config.Bind(section, "Show Callouts", true, "Show floating words where Defense events happen.");
    MaxHealth = config.Bind(section, "Max Health At 100", 25f, "Flat max health at level 100, linear from 0.");
    FoodHealth = config.Bind(section, "Food Health At 100", 10f, "Percent more health from food at level 100.");
    DamageReduction = config.Bind(section, "Damage Reduction At 100", 10f, "Percent less damage taken at level 100.");
    // With the defaults and going by the descriptions, a level-100 player out of combat heals 1
    // percent of max health every RegenerationInterval (10) seconds, once OutOfCombatDelay (10)
    // seconds have passed without damage.
    Regeneration = config.Bind(section, "Regeneration At 100", 1f, "Percent of max health healed each interval out of combat at level 100.");
    RegenerationInterval = config.Bind(section, "Regeneration Interval", 10f, "Seconds between out-of-combat heals.");
    OutOfCombatDelay = config.Bind(section, "Out Of Combat Delay", 10f, "Seconds without damage before regeneration starts.");
    Poise = config.Bind(section, "Poise At 100", 25f, "Percent higher stagger threshold at level 100.");
    ParryWindow = config.Bind(section, "Parry Window At 100", 0.1f, "Seconds added to the parry window at level 100.");
    BlockStamina = config.Bind(section, "Block Stamina Reduction At 100", 10f, "Percent cheaper blocks at level 100.");
    DodgeStamina = config.Bind(section, "Dodge Stamina Reduction At 100", 10f, "Percent cheaper dodges at level 100.");

    // The three sub-sections are bound only from here, so their classes have no values until this
    // method has reached these calls.
    DefenseExperienceSettings.Initialize(config);
    DefenseMilestoneSettings.Initialize(config);
    DefenseGuardSettings.Initialize(config);
  }
}

public static class DefenseExperienceSettings
{
  /// <summary>
  /// Going by these descriptions and with the defaults, a parry earns ParryMultiplier (2) times a
  /// block's experience, and a block without a shield earns WeaponBlockShare (50) percent of it,
  /// before the hit size and the overall Multiplier.
  /// </summary>
  public static NativeSetting<float> Multiplier, BlockExperience, ParryMultiplier, WeaponBlockShare, HitExperience,
    HitSizeDamage, MinHitSize, MaxHitSize, Cooldown, FirstBlockBonus;
  /// <summary>
  /// The only bool here; left at false, hits from other players earn no Defense experience, going
  /// by its description.
  /// </summary>
  public static NativeSetting<bool> PlayerHitsTrain;

  public static void Initialize(NativeConfiguration config)
  {
    const string section = SagaSettings.Defense.Experience;

    Multiplier = config.Bind(section, "Experience Multiplier", 1f, "Multiplies all Defense experience.");
    BlockExperience = config.Bind(section, "Block Experience", 1f, "Experience for a block, before the hit size.");
    ParryMultiplier = config.Bind(section, "Parry Multiplier", 2f, "A parry earns this many times a block.");
    WeaponBlockShare = config.Bind(section, "Weapon Block Share", 50f, "Percent of block experience for a block without a shield.");
    HitExperience = config.Bind(section, "Hit Taken Experience", 0.5f, "Experience for an unblocked hit that hurt, before the hit size.");
    HitSizeDamage = config.Bind(section, "Hit Size Damage", 10f, "Damage of a hit of size 1.");
    MinHitSize = config.Bind(section, "Min Hit Size", 0.5f, "Smallest size a hit counts as.");
    MaxHitSize = config.Bind(section, "Max Hit Size", 4f, "Largest size a hit counts as.");
    Cooldown = config.Bind(section, "Experience Cooldown", 0.5f, "Seconds after a hit that earned experience before the next can.");
    FirstBlockBonus = config.Bind(section, "First Block Bonus", 3f, "The first block against each kind of creature earns this many times as much.");
    PlayerHitsTrain = config.Bind(section, "Player Hits Train", false, "Hits from other players (PvP) train Defense.");
  }
}

public static class DefenseMilestoneSettings
{
  /// <summary>
  /// Levels and the stack count are int settings and the rest are floats; going by the
  /// descriptions, a full HardenedMaxStacks (5) stacks at HardenedPerStack (3) percent each make 15
  /// percent less damage.
  /// </summary>
  public static NativeSetting<int> ShieldWallLevel, HardenedLevel, HardenedMaxStacks;
  public static NativeSetting<float> ShieldWallRadius, ShieldWallReduction, HardenedPerStack, HardenedDuration;

  public static void Initialize(NativeConfiguration config)
  {
    const string section = SagaSettings.Defense.Milestones;

    ShieldWallLevel = config.Bind(section, "Shield Wall Level", 50, "Level that unlocks Shield Wall.");
    ShieldWallRadius = config.Bind(section, "Shield Wall Radius", 4f, "Meters around a blocking player that are sheltered.");
    ShieldWallReduction = config.Bind(section, "Shield Wall Reduction", 10f, "Percent less damage for sheltered allies.");
    HardenedLevel = config.Bind(section, "Hardened Level", 75, "Level that unlocks Hardened.");
    HardenedPerStack = config.Bind(section, "Hardened Per Stack", 3f, "Percent less damage per stack.");
    HardenedMaxStacks = config.Bind(section, "Hardened Max Stacks", 5, "Most Hardened stacks you can hold at once.");
    HardenedDuration = config.Bind(section, "Hardened Duration", 8f, "Seconds the stacks last after the last hit.");
  }
}

public static class DefenseGuardSettings
{
  /// <summary>
  /// Going by the descriptions, below DesperationHealth (25) percent of max health, DamageReduction
  /// is multiplied by DesperationMultiplier, so the default 10 percent at level 100 becomes 20
  /// percent.
  /// </summary>
  public static NativeSetting<float> BashChance, Thorns, Adrenaline, Knockback, DesperationHealth, DesperationMultiplier;

  public static void Initialize(NativeConfiguration config)
  {
    const string section = SagaSettings.Defense.Guard;

    BashChance = config.Bind(section, "Shield Bash Chance At 100", 15f, "Percent chance at level 100 that a block staggers the attacker.");
    Thorns = config.Bind(section, "Thorns At 100", 10f, "Percent of blocked damage returned to the attacker at level 100.");
    Adrenaline = config.Bind(section, "Adrenaline Bonus At 100", 25f, "Percent more adrenaline from blocks at level 100.");
    Knockback = config.Bind(section, "Knockback Reduction At 100", 50f, "Percent less knockback at level 100.");
    DesperationHealth = config.Bind(section, "Desperation Health", 25f, "Below this percent of max health, Desperation multiplies the damage reduction.");
    DesperationMultiplier = config.Bind(section, "Desperation Multiplier", 2f, "Damage reduction multiplier while desperate.");
  }
}
