namespace ZalraRia.Saga.Runtime
{
    /// <summary>A skill's level and the experience gathered towards its next level.</summary>
    public readonly struct SkillProgress
    {
        public SkillProgress(float level, float accumulator)
        {
            Level = level;
            Accumulator = accumulator;
        }

        public float Level { get; }
        public float Accumulator { get; }
    }

    /// <summary>The game's experience curve, as its skills apply it.</summary>
    public static class SkillMath
    {
        /// <summary>The experience that takes a skill at this level to the next one.</summary>
        public static float NextLevelRequirement(float level)
        {
            return new global::Skills.Skill(null) { m_level = level }.GetNextLevelRequirement();
        }

        /// <summary>
        /// The experience spent rising from one level to another: the requirement of each level-up
        /// from <paramref name="from"/> on, one level at a time as the game raises it (the last may
        /// be cut short at 100). Nothing when <paramref name="to"/> is not above it.
        /// </summary>
        public static float ExperienceToReach(float from, float to)
        {
            float total = 0f;
            for (float level = from; level < to; level += 1f)
                total += NextLevelRequirement(level);
            return total;
        }
    }
}
