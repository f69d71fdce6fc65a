namespace ZalraRia.Saga.Powers
{
    /// <summary>
    /// The bosses in the order they are met. NativePowers indexes its world keys by this order and
    /// PowerCatalog.Section numbers from it, so members are only ever added at the end.
    /// </summary>
    public enum Boss
    {
        Eikthyr,
        TheElder,
        Bonemass,
        Moder,
        Yagluth,
        Queen,
        Fader,
        Kall
    }

    /// <summary>
    /// The core's effect vocabulary. Names feed text keys and YAML, so they are never renamed.
    /// ColdResistance, SailingPower, DoubleImpactDamage and TamingBoost are the four toggles and
    /// equal the game's status attribute names.
    /// </summary>
    public enum PowerEffect
    {
        RunStaminaCost,
        JumpStaminaCost,
        SwimStaminaCost,
        MovementSpeed,
        StaminaRegen,
        FallDamage,
        DodgeStaminaCost,
        HealthRegen,
        DamageDealt,
        CarryWeight,
        SkillLevel,
        HealthTick,
        Resistance,
        BlockStaminaCost,
        Armor,
        StaggerTaken,
        ColdResistance,
        SailingPower,
        WindMovement,
        WindRunStaminaCost,
        SwimSpeed,
        SkillGain,
        ArmorMultiplier,
        SneakStaminaCost,
        EitrRegen,
        Stealth,
        Noise,
        AdrenalineGain,
        AttackStaminaCost,
        TimedBlockBonus,
        AttackDamage,
        DoubleImpactDamage,
        TamingBoost,
        BlockCost,
        HomeItemCost,
        JumpHorizontal,
        JumpVertical,
        FallSpeed
    }

    /// <summary>The game's damage modifiers, by the same names; Normal is the neutral 0.</summary>
    public enum Resistance
    {
        Normal = 0,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
    }

    /// <summary>What a feature's setting holds; PowerCatalog.Range gives the numeric ones their bounds.</summary>
    public enum FeatureKind
    {
        Fraction,
        CarryWeight,
        Armor,
        SkillLevels,
        HealthTick,
        Resistance,
        Toggle
    }

    public enum AttuneKind
    {
        Attune,
        Replace,
        Release
    }

    public enum PowerWheelSignal
    {
        None,
        Opened,
        Commit,
        Cancel
    }

    public enum PowerRoute
    {
        Unavailable,
        ThisMachine,
        Owner
    }

    /// <summary>How several attunements share the power display; the names its setting describes.</summary>
    public enum PowerDisplayMode
    {
        Stacked,
        Mixed,
        Compact,
        Icons,
        NewestOnly
    }

    /// <summary>
    /// The gamepad button held for the power wheel. Every member but Unbound is a button name the
    /// gamepad map parses: LeftShoulder, RightShoulder, LeftTrigger, RightTrigger, LeftStick,
    /// RightStick, Back, Start.
    /// </summary>
    public enum PowerWheelPad
    {
        Unbound,
        LeftShoulder,
        RightShoulder,
        LeftTrigger,
        RightTrigger,
        LeftStick,
        RightStick,
        Back,
        Start
    }
}
