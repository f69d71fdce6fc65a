namespace ZalraRia.Saga.Skills
{
    /// <summary>The kind of tick the sneak sampler reports.</summary>
    public enum SneakTick
    {
        Crouch,

        Sneak,

        Seen
    }

    /// <summary>
    /// The pure arithmetic of the sneak skill: crouch speed, visibility, the range at which noise is
    /// heard, the backstab bonus and the rule under which crouching keeps training.
    /// </summary>
    public static class SneakRules
    {
        /// <summary>
        /// <paramref name="value"/> held in [<paramref name="min"/>, <paramref name="max"/>]; a NaN or
        /// infinite value gives <paramref name="min"/>.
        /// </summary>
        private static float Clamp(float value, float min, float max)
        {
            // A NaN value would slip through Math.Max and Math.Min, so it is mapped to min first.
            return !float.IsNaN(value) && !float.IsInfinity(value) ? System.Math.Max(min, System.Math.Min(max, value)) : min;
        }

        /// <summary>
        /// The crouch speed multiplier: 1 at skill 0, <paramref name="at100"/> (clamped to [1, 2.5]) at
        /// skill 100, linear between.
        /// </summary>
        public static float SpeedMultiplier(float level, float at100 = 1.5f)
        {
            // For example, at level 50 with the default of 1.5, this gives 1.25.
            return 1f + (Clamp(at100, 1f, 2.5f) - 1f) * Clamp(level / 100f, 0f, 1f);
        }

        /// <summary>
        /// How visible a sneaking player is at this level and light, scaled by the effect factor and
        /// clamped to [0.1, 1].
        /// </summary>
        public static float Visibility(float level, float light, float effect = 2)
        {
            // The light is clamped first, so out-of-range light cannot push the base past 1.
            light = Clamp(light, 0, 1);
            // For example, full light at level 100 with effect 2 gives 1 - 0.4 × 2 = 0.2.
            return Clamp(0.5f + light * 0.5f - (0.3f + light * 0.1f) * Clamp(level / 100f, 0f, 1f) * Clamp(effect, 1f, 2f), 0.1f, 1f);
        }

        /// <summary>
        /// The range at which the player is heard, cut by up to half at 100. A non-positive, NaN or
        /// infinite range passes through unchanged.
        /// </summary>
        public static float NoiseRange(float range, float level)
        {
            // The !(range > 0) form also lets NaN pass through.
            return !(range > 0f) || float.IsInfinity(range) ? range : range * (1f - 0.5f * Clamp(level / 100f, 0f, 1f));
        }

        /// <summary>
        /// The backstab bonus raised by up to 50% at 100 against a target with AI. A bonus not above 1,
        /// an infinite one, or one that would overflow passes through unchanged.
        /// </summary>
        public static float BackstabBonus(float bonus, float level, bool hasAi)
        {
            // A bonus of 1 or less means no real backstab bonus, so it is left alone.
            if (!hasAi || !(bonus > 1f) || float.IsInfinity(bonus))
            {
                return bonus;
            }

            float scaled = bonus * (1f + 0.5f * Clamp(level / 100f, 0f, 1f));
            // An overflow keeps the original bonus rather than returning infinity.
            return !float.IsInfinity(scaled) ? scaled : bonus;
        }

        /// <summary>
        /// Whether a sneak tick keeps training: not a plain crouch tick, no attacker, no other damage, a
        /// positive tick, and no lethal, staggering or knockback hit.
        /// </summary>
        public static bool KeepCrouching(SneakTick tick, bool hasAttacker, bool otherDamage, bool positiveTick, bool lethal, bool stagger, bool knockback)
        {
            // A plain crouch tick never trains; only sneak or seen ticks with no damage of any
            // kind do.
            return tick != SneakTick.Crouch && !hasAttacker && !otherDamage && positiveTick && !lethal && !stagger && !knockback;
        }
    }

    /// <summary>
    /// The pure arithmetic of the swimming skill: wet time, breath delay, drowning drain and pickup reach.
    /// </summary>
    public static class SwimmingRules
    {
        /// <summary>
        /// The wet duration at this level: full at 0, half at 100. A non-positive duration passes
        /// through unchanged.
        /// </summary>
        public static float WetTime(float duration, float level)
        {
            // A NaN duration compares false and passes through unchanged.
            return duration > 0f ? duration * (1.0f - 0.5f * SkillCurve.Factor(level)) : duration;
        }

        /// <summary>The breath delay in seconds: zero unskilled, three at level 100.</summary>
        public static float BreathDelay(float level)
        {
            return 3f * SkillCurve.Factor(level);
        }

        /// <summary>
        /// The share of a drowning's stamina drain that remains: 100% at level 0, half at 100.
        /// </summary>
        public static float DrowningShare(float level)
        {
            return 1f - 0.5f * SkillCurve.Factor(level);
        }

        /// <summary>
        /// The pickup reach at this level: up to double at 100. A non-positive range passes through
        /// unchanged.
        /// </summary>
        public static float PickupReach(float range, float level)
        {
            // For example, a range of 2 at level 50 gives 3.
            return range > 0f ? range * (1f + SkillCurve.Factor(level)) : range;
        }
    }

    /// <summary>
    /// The per-player timer of the swimming skill's breath delay. Strokes less than a second apart count
    /// as one spell, so surfacing briefly does not start a fresh delay.
    /// </summary>
    public sealed class BreathlessSpell
    {
        private object actor;
        /// <summary>
        /// Negative infinity makes the first stroke start a new spell.
        /// </summary>
        private float since = float.NegativeInfinity;
        private float last = float.NegativeInfinity;

        /// <summary>
        /// Binds the timer to the given player; a different or inactive player resets it.
        /// </summary>
        public void Sync(object current, bool active)
        {
            // Actors are compared by reference, as in RunningWind.
            if (!active || actor != current)
            {
                actor = active ? current : null;
                since = last = float.NegativeInfinity;
            }
        }

        /// <summary>
        /// Whether the stroke is still inside the level's breath delay.
        /// </summary>
        public bool Hold(float now, float level, bool hasStamina)
        {
            // An unbound timer never holds the breath.
            if (actor == null || float.IsNaN(now) || float.IsInfinity(now))
            {
                return false;
            }

            // Having stamina ends the spell.
            if (hasStamina)
            {
                // Clearing both fields makes the next breathless stroke start a fresh delay.
                since = last = float.NegativeInfinity;
                return false;
            }

            // Strokes more than a second apart start a new spell.
            if (now - last > 1f)
            {
                // The gap test runs before last is updated, so a break of more than a second
                // restarts the delay.
                since = now;
            }

            last = now;
            // At level 0 the delay is 0, so this is always false.
            return now - since < SwimmingRules.BreathDelay(level);
        }
    }
}
