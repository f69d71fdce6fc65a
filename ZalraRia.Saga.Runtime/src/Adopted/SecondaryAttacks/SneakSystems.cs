using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using ZalraRia.Saga.Skills;

namespace ZalraRia.Saga.Runtime.Adopted.SecondaryAttacks
{
    /// <summary>
    /// Sneak speed and visibility for the local player: crouched speed rises with the Sneak level
    /// up to Sneak Speed At 100, and crouched visibility follows SneakRules.Visibility scaled by
    /// Visibility Skill Factor.
    /// </summary>
    internal static class SneakVisibilitySystem
    {
        /// <summary>Default: nothing to apply.</summary>
        internal struct UpdateStealthState
        {
            internal bool Active;
        }

        /// <summary>Default: nothing was changed, so nothing is restored.</summary>
        internal struct CrouchSpeedState
        {
            internal Character Target;
            internal float CrouchSpeed;
            internal bool Applied;
        }

        /// <summary>
        /// How many walking updates run with a raised crouch speed; the jog factor is left alone
        /// meanwhile, so the multiplier counts once.
        /// </summary>
        private static int raised;

        private static float Level(Player player)
        {
            return CyribexSkills.EffectiveLevel(player, global::Skills.SkillType.Sneak);
        }

        private static float SpeedMultiplier(Player player)
        {
            return SneakRules.SpeedMultiplier(Level(player), NativeSaga.SneakSpeed);
        }

        internal static UpdateStealthState Capture(Player player)
        {
            return new UpdateStealthState { Active = NativeDodging.Owned(player) && NativeSaga.SneakEffectsActive };
        }

        /// <summary>
        /// While crouched, the visibility the game worked out is replaced by Saga's for this level
        /// and light, with the player's status effects applied to it as the game applies them.
        /// </summary>
        internal static void Apply(Player player, float dt, UpdateStealthState state)
        {
            if (!state.Active || !player.IsCrouching()) return;
            float light = StealthSystem.instance.GetLightFactor(player.GetCenterPoint());
            float visibility = SneakRules.Visibility(Level(player), light, NativeSaga.SneakVisibility);
            float stealth = visibility;
            player.GetSEMan().ModifyStealth(visibility, ref stealth);
            player.m_stealthFactor = Mathf.Clamp01(stealth);
        }

        /// <summary>A crouched player's jog factor, outside a walking update, carries the sneak speed.</summary>
        internal static void ApplyMovementSpeed(Player player, ref float result)
        {
            if (raised == 0 && player.IsCrouching() && NativeDodging.Owned(player) && NativeSaga.SneakSpeedActive)
                result *= SpeedMultiplier(player);
        }

        /// <summary>Raises the player's crouch speed for one walking update.</summary>
        internal static CrouchSpeedState ApplyCrouchSpeed(Player player)
        {
            if (!NativeDodging.Owned(player) || !NativeSaga.SneakSpeedActive) return default;
            var state = new CrouchSpeedState { Target = player, CrouchSpeed = player.m_crouchSpeed, Applied = true };
            player.m_crouchSpeed *= SpeedMultiplier(player);
            raised++;
            return state;
        }

        /// <summary>Puts the crouch speed back once; a second call does nothing.</summary>
        internal static void RestoreCrouchSpeed(ref CrouchSpeedState state)
        {
            if (!state.Applied) return;
            state.Applied = false;
            raised--;
            if (state.Target != null) state.Target.m_crouchSpeed = state.CrouchSpeed;
        }
    }

    /// <summary>
    /// Keeping the crouch through damage over time: a burning or poison tick on the crouched local
    /// player does not stand them up, under SneakRules.KeepCrouching and Keep Crouching Through
    /// Damage Over Time. Direct, lethal, staggering and knockback hits still do.
    /// </summary>
    internal static class SneakCrouchPreservationSystem
    {
        internal enum DotDamageKind
        {
            None,
            Burning,
            Poisoned
        }

        /// <summary>Default: no scope was opened, so none is closed.</summary>
        internal struct DotDamageScope
        {
            internal bool Active;
            internal Character PreviousTarget;
            internal DotDamageKind PreviousKind;
        }

        /// <summary>Default: nothing to put back.</summary>
        internal struct CrouchRestoreState
        {
            internal Humanoid Target;
            internal bool Restore;
        }

        /// <summary>The character whose status effect is ticking now, and the kind of tick.</summary>
        private static Character ticking;
        private static DotDamageKind kind;

        internal static DotDamageScope Begin(StatusEffect effect, DotDamageKind tick)
        {
            var scope = new DotDamageScope { Active = true, PreviousTarget = ticking, PreviousKind = kind };
            ticking = effect.m_character;
            kind = tick;
            return scope;
        }

        /// <summary>Closes the scope once, giving back any scope it was opened inside.</summary>
        internal static void End(ref DotDamageScope scope)
        {
            if (!scope.Active) return;
            scope.Active = false;
            ticking = scope.PreviousTarget;
            kind = scope.PreviousKind;
        }

        /// <summary>
        /// Runs before the game's reaction to the hit, after its damage was taken. The tick
        /// carries whoever set the effect as its attacker, so a hit counts as an attacker's when
        /// it is not the tick's own hit type. Burning ticks deal fire and spirit damage, poison
        /// ticks poison.
        /// </summary>
        internal static CrouchRestoreState Capture(Humanoid humanoid, HitData hit)
        {
            if (kind == DotDamageKind.None || ticking != humanoid || !humanoid.IsCrouching()
                || !(humanoid is Player player) || !NativeDodging.Owned(player) || !NativeSaga.KeepCrouching)
                return default;
            bool burning = kind == DotDamageKind.Burning;
            float tick = burning ? hit.m_damage.m_fire + hit.m_damage.m_spirit : hit.m_damage.m_poison;
            bool direct = hit.m_hitType != (burning ? HitData.HitType.Burning : HitData.HitType.Poisoned);
            bool keep = SneakRules.KeepCrouching(SneakTick.Sneak, direct, hit.GetTotalDamage() - tick > 0f, tick > 0f,
                humanoid.GetHealth() <= 0f, humanoid.IsStaggering(), hit.m_pushForce > 0f);
            return keep ? new CrouchRestoreState { Target = humanoid, Restore = true } : default;
        }

        /// <summary>Crouches the player again once; a second call does nothing.</summary>
        internal static void Restore(ref CrouchRestoreState state)
        {
            if (!state.Restore) return;
            state.Restore = false;
            if (state.Target != null && !state.Target.IsDead() && !state.Target.IsCrouching()) state.Target.SetCrouch(true);
        }
    }
}
