namespace ZalraRia.Saga.Progression
{
    /// <summary>
    /// The plan for a death's skill loss: whether to skip it, the share of the level to lower by, and
    /// whether the progress towards the next level is kept.
    /// </summary>
    public readonly struct DeathPlan
    {
        public DeathPlan(bool skip, float lowerFactor, bool keepProgress)
        {
            Skip = skip;
            LowerFactor = lowerFactor;
            KeepProgress = keepProgress;
        }

        /// <summary>True when nothing changes: a percentage of zero and the progress kept.</summary>
        public bool Skip { get; }

        /// <summary>The fraction, 0..1, that a player's level is lowered by on death when this plan runs.</summary>
        public float LowerFactor { get; }

        /// <summary>True when the progress built towards the next level is kept through the death too; a lost one is dropped to zero.</summary>
        public bool KeepProgress { get; }
    }

    public static class DeathPenalty
    {
        /// <summary>
        /// Plans a death from the loss percentage, clamped to 0..100 (NaN counts as 0), and whether
        /// progress is lost. No loss with progress kept skips the death handling.
        /// </summary>
        public static DeathPlan Plan(float lossPercent, bool loseProgress)
        {
            // For example, a loss of 150 percent clamps to 1, and -5 clamps to 0.
            float lowerFactor = float.IsNaN(lossPercent) ? 0f : System.Math.Min(100f, System.Math.Max(0f, lossPercent)) / 100f;
            bool keepProgress = !loseProgress;
            // A plan with no loss that still drops the progress is not skipped.
            return new DeathPlan(lowerFactor <= 0f && keepProgress, lowerFactor, keepProgress);
        }

        /// <summary>
        /// Lowers the level by the planned share scaled by the non-negative world reduction rate, and
        /// keeps or clears the accumulator.
        /// </summary>
        public static (float Level, float Accumulator) Apply(float level, float accumulator, DeathPlan plan, float worldReductionRate)
        {
            if (plan.Skip)
            {
                return (level, accumulator);
            }

            // A world rate above 1 can make the product exceed 1, so it is capped at 1 and the
            // level stops at 0.
            float reduction = System.Math.Min(1f, plan.LowerFactor * System.Math.Max(0f, worldReductionRate));
            // For example, level 40 with a factor of 0.1 and a rate of 1 gives 36.
            float lowered = level - level * reduction;
            // The accumulator is cleared even when the lower factor is 0 and only the progress is
            // lost.
            return (lowered, plan.KeepProgress ? accumulator : 0f);
        }

    }
}
