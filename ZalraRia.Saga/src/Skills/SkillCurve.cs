namespace ZalraRia.Saga.Skills
{
    /// <summary>
    /// The <c>level / 100</c> factor that scales a treat by how far a skill has progressed.
    /// </summary>
    public static class SkillCurve
    {
        /// <summary>The level at which every skill treat has been spent in full.</summary>
        public const float MaxLevel = 100f;

        /// <summary>
        /// The level's share of the treat, clamped to [0, 1]. A NaN level gives 0.
        /// </summary>
        public static float Factor(float level)
        {
            // Infinity clamps to 0 or 1, unlike RunningRules.Factor, which maps infinity to 0.
            return float.IsNaN(level) ? 0f : System.Math.Min(MaxLevel, System.Math.Max(0f, level)) / MaxLevel;
        }

        /// <summary>
        /// The fraction of a non-negative percentage at 100 that the level has earned so far.
        /// </summary>
        public static float Share(float percentAt100, float level)
        {
            // For example, 20 percent at 100 with a level of 50 gives 0.1; a negative percentage
            // gives 0.
            return System.Math.Max(0f, percentAt100) / MaxLevel * Factor(level);
        }

        /// <summary>
        /// Whether a skill has reached a milestone's unlock level; a milestone past
        /// <see cref="MaxLevel"/> is never reached.
        /// </summary>
        public static bool Reached(float level, int milestone)
        {
            // The comparison is against the raw level, so a NaN level never reaches a milestone.
            return milestone <= MaxLevel && level >= milestone;
        }

        /// <summary>
        /// The value a treat reads at a level, between its value at skill 0 and at skill 100.
        /// </summary>
        public static float Lerp(float at0, float at100, float level)
        {
            // This is not clamped on the values themselves: at0 greater than at100 gives a falling
            // curve.
            return at0 + (at100 - at0) * Factor(level);
        }
    }
}
