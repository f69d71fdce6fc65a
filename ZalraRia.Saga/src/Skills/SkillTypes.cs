namespace ZalraRia.Saga.Skills
{
    /// <summary>The skills Saga describes; lower-cased, a name is its icon resource's.</summary>
    public enum SagaSkill
    {
        Defense,
        Sneak,
        WoodCutting,
        Pickaxes,
        Foraging,
        Fishing
    }

    public enum DefenseMilestone
    {
        Riposte,
        ShieldWall,
        Hardened,
        LastStand
    }

    /// <summary>What BackstabReceipts.Admit decided for one receipt.</summary>
    public enum BackstabAdmission
    {
        Accepted,
        Duplicate,
        Conflict,
        Capacity,
        RateLimited,
        InvalidAuthority,
        WrongSession
    }

    /// <summary>The game's biomes, by the same names.</summary>
    public enum Biome
    {
        Meadows,
        BlackForest,
        Swamp,
        Mountain,
        Plains,
        Mistlands,
        AshLands,
        DeepNorth,
        Ocean
    }
}
