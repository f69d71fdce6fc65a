/*
 * Harmony patches that forward the game's stealth update, jog speed, walking, burning and poison
 * ticks, and humanoid damage handling to SneakVisibilitySystem and SneakCrouchPreservationSystem.
 * Each patch that needs before-and-after data captures it in a Prefix and passes it to the Postfix
 * through Harmony's __state value. The walking, damage-over-time and damage patches also give the
 * cleanup step a Finalizer. On a normal return both the Postfix and the Finalizer run the cleanup.
 * If the original method throws, Harmony skips the Postfix and only the Finalizer performs it.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace ZalraRia.Saga.Runtime.Adopted.SecondaryAttacks
{
    [HarmonyPatch(typeof(global::Player), "UpdateStealth")]
    internal static class PlayerUpdateStealthSneakVisibilityPatch
    {
        /// <summary>
        /// Takes a snapshot before the original UpdateStealth runs, so Apply can compare it with
        /// what the original method changed.
        /// </summary>
        private static void Prefix(global::Player __instance, out SneakVisibilitySystem.UpdateStealthState __state)
        {
            __state = SneakVisibilitySystem.Capture(__instance);
        }

        /// <summary>
        /// dt is the original method's own argument, which Harmony binds by name, so Apply sees the
        /// same frame time the game used.
        /// </summary>
        private static void Postfix(global::Player __instance, float dt, SneakVisibilitySystem.UpdateStealthState __state)
        {
            SneakVisibilitySystem.Apply(__instance, dt, __state);
        }
    }

    [HarmonyPatch(typeof(global::Player), "GetJogSpeedFactor")]
    internal static class PlayerGetJogSpeedFactorSneakMovementPatch
    {
        /// <summary>
        /// Adjusts the already computed jog factor in place, so the adjustment applies on top of
        /// whatever the game and earlier postfixes returned.
        /// </summary>
        private static void Postfix(global::Player __instance, ref float __result)
        {
            SneakVisibilitySystem.ApplyMovementSpeed(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(global::Character), "UpdateWalking")]
    internal static class CharacterUpdateWalkingSneakMovementPatch
    {
        private static void Prefix(global::Character __instance, out SneakVisibilitySystem.CrouchSpeedState __state)
        {
            // Non-player characters get a default state, so the restore calls that follow receive
            // a state that ApplyCrouchSpeed never produced.
            __state = __instance is global::Player player
                ? SneakVisibilitySystem.ApplyCrouchSpeed(player)
                : default;
        }

        private static void Postfix(ref SneakVisibilitySystem.CrouchSpeedState __state)
        {
            SneakVisibilitySystem.RestoreCrouchSpeed(ref __state);
        }

        /// <summary>
        /// Runs even when UpdateWalking throws, so a crouch speed changed in the Prefix is not left
        /// in place after an exception.
        /// </summary>
        private static void Finalizer(ref SneakVisibilitySystem.CrouchSpeedState __state)
        {
            SneakVisibilitySystem.RestoreCrouchSpeed(ref __state);
        }
    }

    [HarmonyPatch(typeof(global::SE_Burning), nameof(global::SE_Burning.UpdateStatusEffect), new Type[] { typeof(float) })]
    internal static class SEBurningUpdateStatusEffectCrouchPreservationPatch
    {
        // First priority opens the scope before other mods' prefixes on the same tick, so their
        // work happens inside it.
        [HarmonyPriority(Priority.First)]
        private static void Prefix(global::SE_Burning __instance,
            out SneakCrouchPreservationSystem.DotDamageScope __state)
        {
            __state = SneakCrouchPreservationSystem.Begin(
                __instance, SneakCrouchPreservationSystem.DotDamageKind.Burning);
        }

        // Last priority closes the scope after every other postfix, keeping them inside it as
        // well.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(
            ref SneakCrouchPreservationSystem.DotDamageScope __state)
        {
            SneakCrouchPreservationSystem.End(ref __state);
        }

        [HarmonyPriority(Priority.Last)]
        private static void Finalizer(
            ref SneakCrouchPreservationSystem.DotDamageScope __state)
        {
            SneakCrouchPreservationSystem.End(ref __state);
        }
    }

    [HarmonyPatch(typeof(global::SE_Poison), nameof(global::SE_Poison.UpdateStatusEffect), new Type[] { typeof(float) })]
    internal static class SEPoisonUpdateStatusEffectCrouchPreservationPatch
    {
        // Same bracketing as the burning patch, tagged as poison so the scope can tell the two
        // damage sources apart.
        [HarmonyPriority(Priority.First)]
        private static void Prefix(global::SE_Poison __instance,
            out SneakCrouchPreservationSystem.DotDamageScope __state)
        {
            __state = SneakCrouchPreservationSystem.Begin(
                __instance, SneakCrouchPreservationSystem.DotDamageKind.Poisoned);
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(
            ref SneakCrouchPreservationSystem.DotDamageScope __state)
        {
            SneakCrouchPreservationSystem.End(ref __state);
        }

        [HarmonyPriority(Priority.Last)]
        private static void Finalizer(
            ref SneakCrouchPreservationSystem.DotDamageScope __state)
        {
            SneakCrouchPreservationSystem.End(ref __state);
        }
    }

    [HarmonyPatch(typeof(global::Humanoid), "OnDamaged", new Type[] { typeof(global::HitData) })]
    internal static class HumanoidOnDamagedCrouchPreservationPatch
    {
        // Captures the crouch state together with the incoming hit before any other prefix on
        // OnDamaged can react to the damage.
        [HarmonyPriority(Priority.First)]
        private static void Prefix(global::Humanoid __instance,
            global::HitData hit,
            out SneakCrouchPreservationSystem.CrouchRestoreState __state)
        {
            __state = SneakCrouchPreservationSystem.Capture(__instance, hit);
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(
            ref SneakCrouchPreservationSystem.CrouchRestoreState __state)
        {
            SneakCrouchPreservationSystem.Restore(ref __state);
        }

        [HarmonyPriority(Priority.Last)]
        private static void Finalizer(
            ref SneakCrouchPreservationSystem.CrouchRestoreState __state)
        {
            SneakCrouchPreservationSystem.Restore(ref __state);
        }
    }
}
