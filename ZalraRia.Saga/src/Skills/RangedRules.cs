namespace ZalraRia.Saga.Skills
{
    /// <summary>
    /// The arithmetic of the ranged skill: free arrows, extra eitr regeneration for an elemental staff
    /// and a cheaper blood magic health cost.
    /// </summary>
    public static class RangedRules
    {
        /// <summary>The level at which the ranged treats unlock.</summary>
        public const float Level = 50f;

        /// <summary>The chance a shot comes back at 100.</summary>
        public const float FreeArrowChanceAt100 = 0.25f;

        /// <summary>The extra eitr regeneration an elemental staff gains once unlocked.</summary>
        public const float EitrRegenBonus = 0.25f;

        /// <summary>The share of a blood magic health cost that remains once unlocked.</summary>
        public const float HealthShare = 0.75f;

        /// <summary>Whether the level has reached <see cref="Level"/>.</summary>
        public static bool Unlocked(float level) => RunningRules.Factor(level) >= 0.5f;

        /// <summary>
        /// Used by ReloadMemo as well, which is why this is internal rather than private.
        /// </summary>
        internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>The chance a shot comes back at this level.</summary>
        public static float FreeArrowChance(float level) => FreeArrowChanceAt100 * RunningRules.Factor(level);

        /// <summary>
        /// Whether one random roll keeps the shot: only a finite, non-negative roll below the chance does.
        /// </summary>
        public static bool FreeArrow(float level, float roll)
        {
            // A NaN roll fails every comparison and would be rejected anyway; the finite check
            // makes the rule explicit.
            return Finite(roll) && roll >= 0f && roll < FreeArrowChance(level);
        }

        /// <summary>The extra eitr regeneration an elemental staff is worth once the skill is unlocked.</summary>
        public static float ExtraEitrRegen(float level, bool holdsElementalStaff)
        {
            // Because Unlocked is a factor of at least 0.5, the bonus switches on at level 50 and
            // not before.
            return holdsElementalStaff && Unlocked(level) ? EitrRegenBonus : 0f;
        }

        /// <summary>
        /// A blood magic health cost reduced by <see cref="HealthShare"/> once the skill is unlocked; a
        /// non-positive or non-finite cost passes through unchanged.
        /// </summary>
        public static float BloodHealthCost(float current, float level, bool trainsBloodMagic)
        {
            // The Finite check also lets an infinite cost pass through unchanged.
            return current > 0f && Finite(current) && trainsBloodMagic && Unlocked(level) ? current * HealthShare : current;
        }
    }

    /// <summary>
    /// The crossbow reload memory: one committed reload's weapon and progress, and the world time of the
    /// recording.
    /// </summary>
    public sealed class ReloadMemo
    {
        /// <summary>The seconds a remembered reload waits for its weapon to come back.</summary>
        public const float Window = 30f;

        private object weapon;
        private float progress;
        private float at;

        /// <summary>Whether a committed reload is on record.</summary>
        public bool HasValue => weapon != null;

        /// <summary>
        /// Records one committed reload, unless there is no weapon, the skill is not unlocked or the
        /// progress or time is not usable.
        /// </summary>
        public bool Remember(object currentWeapon, float currentProgress, float now, float level, bool trainsCrossbows)
        {
            // Only a reload with some progress is kept, so an untouched reload never overwrites
            // the record.
            if (currentWeapon == null || !trainsCrossbows || !RangedRules.Unlocked(level) || !RangedRules.Finite(currentProgress) || currentProgress <= 0f || !RangedRules.Finite(now))
            {
                return false;
            }

            this.weapon = currentWeapon;
            this.progress = currentProgress;
            at = now;
            return true;
        }

        /// <summary>
        /// The progress a fresh reload starts from. The memory is consumed by the attempt either way.
        /// </summary>
        public float Resume(object queuedWeapon, float queuedProgress, float duration, float now, float level, bool trainsCrossbows)
        {
            if (queuedWeapon == null)
            {
                return queuedProgress;
            }

            // The record is read into locals before Reset, so it is consumed even when the resume
            // is refused below.
            object recalled = weapon;
            float carried = progress;
            float age = now - at;
            Reset();
            // The progress carries over only to the same weapon object, within Window seconds, and
            // onto a fresh reload whose queued progress is not above zero.
            if (recalled == null || queuedWeapon != recalled || !trainsCrossbows || !RangedRules.Unlocked(level) || !RangedRules.Finite(now) || !RangedRules.Finite(age) || age < 0f || age > Window || !RangedRules.Finite(queuedProgress) || queuedProgress > 0f || !RangedRules.Finite(duration) || duration < 0f)
            {
                // A refused resume leaves the game's own progress untouched.
                return queuedProgress;
            }

            // The remembered progress never exceeds the reload's duration.
            return System.Math.Min(carried, duration);
        }

        /// <summary>Forgets the reload.</summary>
        public void Reset()
        {
            weapon = null;
            progress = at = 0f;
        }
    }
}
