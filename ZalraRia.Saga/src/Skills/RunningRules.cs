namespace ZalraRia.Saga.Skills
{
    /// <summary>
    /// The arithmetic of the running skill: what it is worth to carry, the encumbered drain, and the
    /// constants of a second wind.
    /// </summary>
    public static class RunningRules
    {
        /// <summary>The level from which the encumbered drain is halved, and the carry weight at 100 per unit of world rate.</summary>
        public const float BurdenLevel = 50f;

        /// <summary>The level at which a wind can be called.</summary>
        public const float WindLevel = 75f;

        /// <summary>The stamina of a second wind.</summary>
        public const float WindStamina = 30f;

        /// <summary>The seconds between two winds.</summary>
        public const float WindCooldown = 180f;

        /// <summary>The level over 100, clamped to [0, 1]; a NaN or infinite level gives 0.</summary>
        public static float Factor(float level)
        {
            // For example, a level of 80 gives 0.8, and a level of 150 gives 1.
            return !float.IsNaN(level) && !float.IsInfinity(level) ? System.Math.Max(0f, System.Math.Min(1f, level / SkillCurve.MaxLevel)) : 0f;
        }

        /// <summary>The extra weight a runner carries at this level and world rate.</summary>
        public static float Carry(float level, float worldRate)
        {
            // For example, at level 100 with a world rate of 1, a runner carries 50 extra.
            return BurdenLevel * Factor(level) * worldRate;
        }

        /// <summary>The encumbered stamina drain, halved from <see cref="BurdenLevel"/> on.</summary>
        public static float EncumberedDrain(float current, float level)
        {
            // This is a hard step at level 50, not a curve; a NaN level compares false and keeps
            // the full drain.
            return level >= BurdenLevel ? current * 0.5f : current;
        }
    }

    /// <summary>
    /// The per-player cooldown of the second wind: a wind that lands readies the next one only when
    /// <see cref="RunningRules.WindCooldown"/> of world time has passed.
    /// </summary>
    public sealed class RunningWind
    {
        private object actor;
        /// <summary>
        /// Negative infinity means a freshly bound player can use a wind at once.
        /// </summary>
        private float readyAt = float.NegativeInfinity;

        /// <summary>
        /// Binds the cooldown to the given player; a different or inactive player resets it.
        /// </summary>
        public void Sync(object current, bool active)
        {
            // Actors are compared by reference, so only a different object resets the cooldown.
            if (!active || actor != current)
            {
                readyAt = float.NegativeInfinity;
                actor = active ? current : null;
            }
        }

        /// <summary>The seconds until the next wind is ready.</summary>
        public float Remaining(float now)
        {
            // Before the first wind, readyAt - now is negative infinity, so the result is 0.
            return System.Math.Max(0f, readyAt - now);
        }

        /// <summary>
        /// Spends the cooldown on a wind: a bound player at <see cref="RunningRules.WindLevel"/> or more,
        /// whose stamina was there and is now gone, who is not running, and whose cooldown has passed.
        /// </summary>
        public bool TryUse(float now, float level, bool hadStamina, bool hasStamina, bool running)
        {
            // The wind fires on the tick when stamina runs out, which is why hadStamina must be
            // set and hasStamina clear.
            if (actor == null || float.IsNaN(level) || float.IsInfinity(level) || level < RunningRules.WindLevel || !hadStamina || hasStamina || running || now < readyAt || float.IsNaN(now) || float.IsInfinity(now))
            {
                return false;
            }

            // For example, a wind at t = 100 readies the next one at t = 280.
            readyAt = now + RunningRules.WindCooldown;
            return true;
        }
    }
}
