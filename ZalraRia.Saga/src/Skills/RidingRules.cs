namespace ZalraRia.Saga.Skills
{
    /// <summary>
    /// The arithmetic of the riding skill's treats, read from the rider's 0..1 skill factor: a faster
    /// run and less damage taken.
    /// </summary>
    public static class RidingRules
    {
        private static float Factor(float value)
        {
            // The input is already a 0 to 1 factor, not a level, so it is not divided by 100.
            return !float.IsNaN(value) && !float.IsInfinity(value) ? System.Math.Max(0f, System.Math.Min(1f, value)) : 0f;
        }

        /// <summary>
        /// The multiplier over the native run speed: 1 at factor 0, 1.15 at factor 1.
        /// </summary>
        public static float RunMultiplier(float riderFactor)
        {
            return 1f + 0.15f * Factor(riderFactor);
        }

        /// <summary>
        /// The share of a hit that remains: 1 at factor 0 and 0.75 at factor 1.
        /// </summary>
        public static float DamageShare(float riderFactor)
        {
            // For example, a factor of 0.4 gives 0.9.
            return 1f - 0.25f * Factor(riderFactor);
        }
    }
}
