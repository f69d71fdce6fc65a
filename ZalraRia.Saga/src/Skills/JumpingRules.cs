namespace ZalraRia.Saga.Skills
{
    /// <summary>
    /// The arithmetic of the jumping skill, kept free of the game so a test can state it: the share of
    /// the jump's stamina cost, the safe height, the fall damage and what a roll changes about a landing.
    /// </summary>
    public static class JumpingRules
    {
        /// <summary>The level at which a roll becomes available.</summary>
        public const float RollLevel = 50f;

        /// <summary>
        /// The share of the jump's stamina cost that remains at the given level: 100% at 0, half at 100.
        /// </summary>
        public static float CostShare(float level) => 1f - 0.5f * SkillCurve.Factor(level);

        /// <summary>The share of fall damage that remains: all of it at 0, half at 100.</summary>
        public static float DamageShare(float level) => 1f - 0.5f * SkillCurve.Factor(level);

        /// <summary>The height a fall must pass before it hurts: 4 metres, at 100 8 metres.</summary>
        public static float SafeHeight(float level) => 4f + 4f * SkillCurve.Factor(level);

        /// <summary>
        /// The fall damage, in percent, a landing from <paramref name="height"/> carries at this level:
        /// the height past <see cref="SafeHeight"/> over 16 metres, clamped to [0, 1], scaled by
        /// <see cref="DamageShare"/>.
        /// </summary>
        public static float FallDamage(float height, float level)
        {
            // For example, at level 50 the safe height is 6 m, so a 14 m fall is 8/16 = 0.5 of the
            // maximum.
            float ofMax = System.Math.Max(0f, System.Math.Min(1f, (height - SafeHeight(level)) / 16f));
            // Continuing that example, the damage share at level 50 is 0.75, so 0.5 × 100 × 0.75 =
            // 37.5 percent.
            return ofMax * 100f * DamageShare(level);
        }

        /// <summary>The highest fall a roll takes to nothing: double the level's safe height.</summary>
        public static float FreeRollHeight(float level) => 2f * SafeHeight(level);

        /// <summary>Whether a move and a look between them describe a forward move.</summary>
        public static bool Forward(float moveLength, float lookLengthSquared, float dot) => moveLength >= 0.1f && lookLengthSquared >= 0.0001f && dot >= 0.5f;

        /// <summary>
        /// <paramref name="modified"/> scaled by the ratio of the skilled fall damage to
        /// <paramref name="nativeBase"/>: a roll takes it to zero up to <see cref="FreeRollHeight"/> and
        /// halves it above. A non-positive native or modified value passes through unchanged.
        /// </summary>
        public static float ApplyFall(float nativeBase, float modified, float height, float level, bool rolled)
        {
            // This guard runs before the division below, so nativeBase is never zero there.
            if (nativeBase <= 0f || modified <= 0f)
            {
                return modified;
            }

            float damage = FallDamage(height, level);
            if (rolled)
            {
                // At level 0 a roll takes falls of up to 8 m to nothing, and at level 100 falls of
                // up to 16 m.
                damage = height <= FreeRollHeight(level) ? 0f : damage * 0.5f;
            }

            // The skilled damage replaces the native damage in proportion, so other modifiers
            // already in modified are kept.
            return modified * (damage / nativeBase);
        }
    }
}
