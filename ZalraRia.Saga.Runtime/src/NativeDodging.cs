/*
 * Adds Dodging perks for the local player through Harmony patches on the native dodge code, with
 * state in static fields: actor, the player owning the roll and counter windows, and lifted, the
 * player whose encumbrance is currently ignored. The Dodge and UpdateDodge patches use Enter and
 * Leave to lift encumbrance for the length of a pending dodge. The IsEncumbered and dodge stamina
 * patches read that lift. UpdateDodge also runs Tick and starts the roll window once a queued
 * dodge fires. The mortal-hit patch keeps invincibility while that window allows it, and the
 * hit-while-dodging and attack-start patches feed the counter window that OnHit uses to raise
 * damage.
 */
using System;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Skills;
using HarmonyLib;
using static Skills;
using static ZalraRia.Saga.Runtime.Adopted.Grindstone.NativeSaga;

using ZalraRia.Saga.Runtime.Adopted.Grindstone;

namespace ZalraRia.Saga.Runtime;

/// Native implementations for the three Dodging perks still needing the native
/// Valheim ability queue: short-then-long roll, Featherfoot and Perfect Roll.
public static class NativeDodging
{
    static Player actor;
    static Player lifted;
    static readonly RollWindow roll = new RollWindow();
    static readonly DodgeCounterWindow counter = new DodgeCounterWindow();
    static bool counterCalled;

    /// <summary>
    /// True only for the local, living player who owns a valid network view.
    /// </summary>
    public static bool Owned(Player player) => player != null
        && player == Player.m_localPlayer
        && player.m_nview != null
        && player.m_nview.IsValid()
        && player.m_nview.IsOwner()
        && !player.IsDead();

    static bool Active(Player player) => Owned(player) && NativeSaga.Active("dodging");
    static float Level(Player player) => CyribexSkills.EffectiveLevel(player, SkillType.Dodge);

    /// <summary>
    /// Counts as rolling when the animator's dodge flag is set or the next or current animation
    /// hash is the dodge tag.
    /// </summary>
    static bool NativeRoll(Player player) => player != null
        && player.m_animator != null
        && (player.m_animator.GetBool(Player.s_animatorTagDodge)
            || player.GetNextOrCurrentAnimHash() == Player.s_animatorTagDodge);

    /// <summary>
    /// When the local player changes or the perks turn off, all windows are reset and the new
    /// player is adopted; otherwise an expiring roll window clears invincibility.
    /// </summary>
    public static void Tick()
    {
        Player player = Player.m_localPlayer;
        if (!ReferenceEquals(actor, player) || !Active(player))
        {
            Reset();
            actor = player;
            return;
        }

        if (roll.Expire(UnityEngine.Time.time, !player.IsTeleporting(), NativeRoll(player)))
        {
            player.m_dodgeInvincible = false;
        }
    }

    /// <summary>
    /// Invincibility is cleared only when the roll window's reset asks for it and there is an
    /// actor.
    /// </summary>
    static void Reset()
    {
        if (roll.Reset(actor != null && NativeRoll(actor)) && actor != null)
        {
            actor.m_dodgeInvincible = false;
        }
        counter.Reset();
        counterCalled = false;
        actor = null;
    }
    /// <summary>
    /// Shutdown also drops any encumbrance lift, which Reset leaves in place.
    /// </summary>
    public static void Shutdown() { Reset(); lifted = null; }

    /// <summary>
    /// A hit that qualifies under the counter window gets a 1.25 damage multiplier; the callout
    /// appears once per attack because AttackStart clears counterCalled.
    /// </summary>
    public static void OnHit(Player player, HitData hit)
    {
        if (!Active(player)
            || !counter.Applies(player.m_currentAttack, hit.m_ranged))
        {
            return;
        }

        hit.ApplyModifier(1.25f);
        if (!counterCalled)
        {
            FloatingText.Show(
                hit.m_point, SagaText.Text("dodging_counter_callout"));
        }
        counterCalled = true;
    }

    /// <summary>
    /// Perks unlock at level 50 and 75; the last-roll line shows the roll's length beside it
    /// extended by the extra share, for example 0.80 with a share of 0.25 reads 1.00.
    /// </summary>
    public static void Page(Player player, System.Collections.Generic.List<SkillPageLine> result)
    {
        if (!Active(player))
        {
            return;
        }

        float level = Level(player);
        result.Add(new SkillPageLine(SagaText.Format(
            "dodging_long_roll", (100 * DodgingRules.ExtraShare(level)).ToString("0.#")),
            false, "", ""));
        if (roll.Last > 0)
        {
            result.Add(new SkillPageLine(SagaText.Format(
                "dodging_last_roll", roll.Last.ToString("0.00"),
                (roll.Last * (1 + DodgingRules.ExtraShare(level))).ToString("0.00")),
                false, "", ""));
        }
        result.Add(new SkillPageLine(SagaText.Text(
            level >= 50 ? "dodging_counter" : "dodging_counter_locked"), false, "", ""));
        result.Add(new SkillPageLine(SagaText.Text(
            level >= 75 ? "dodging_heavy" : "dodging_heavy_locked"), false, "", ""));
        if (level >= 75)
        {
            float cost = player.GetDodgeStaminaUse();
            result.Add(new SkillPageLine(SagaText.Format(
                "dodging_heavy_cost", (cost * 2).ToString("0.#"), cost.ToString("0.#")),
                false, "", ""));
        }
    }

    /// <summary>
    /// Entered marks a scope that was really opened, and Previous holds the lift to restore, so
    /// nested dodge calls unwind correctly.
    /// </summary>
    struct Scope { public bool Entered; public bool Pending; public Player Previous; }
    /// <summary>
    /// Lifts encumbrance only for a pending dodge by an active player at level 75 or above who is
    /// encumbered; the previous lift is always saved.
    /// </summary>
    static Scope Enter(Player player, bool pending)
    {
        Scope state = new Scope { Entered = true, Pending = pending, Previous = lifted };
        if (pending && Active(player) && Level(player) >= 75 && player.IsEncumbered())
        {
            lifted = player;
        }
        return state;
    }

    /// <summary>
    /// Restores the saved lift and returns the exception unchanged, so Harmony rethrows any
    /// original error.
    /// </summary>
    static System.Exception Leave(Scope state, System.Exception error)
    {
        if (state.Entered)
        {
            lifted = state.Previous;
        }
        return error;
    }

    // Lift the encumbrance check for the duration of a dodge request and
    // restore the previous lift afterwards.
    [HarmonyPatch(typeof(Player), nameof(Player.Dodge), new[] { typeof(UnityEngine.Vector3) })]
    static class Queue
    {
        // Last priority and HarmonyAfter place this prefix after other patches' prefixes.
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("com.meadworks.edge")]
        static void Prefix(Player __instance, out Scope __state)
        {
            __state = Enter(__instance, true);
        }

        // First priority makes this finalizer run before other finalizers, so the lift is restored
        // early.
        [HarmonyPriority(Priority.First)]
        static Exception Finalizer(Scope __state, Exception __exception)
        {
            return Leave(__state, __exception);
        }
    }

    /// Lift the encumbrance check while a queued dodge is still pending, and
    /// start the roll window once that dodge has been performed.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateDodge), new[] { typeof(float) })]
    static class Update
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("com.meadworks.edge")]
        static void Prefix(Player __instance, float dt, out Scope __state)
        {
            // Tick runs once per UpdateDodge of the local player, before the dodge logic.
            if (ReferenceEquals(__instance, Player.m_localPlayer))
            {
                Tick();
            }
            // A dodge is pending when its queue timer stays positive after this frame's time step.
            bool queued = __instance.m_queuedDodgeTimer - dt > 0f;
            __state = Enter(__instance, queued);
        }

        static void Postfix(Player __instance, Scope __state)
        {
            bool pending = __state.Entered && __state.Pending;
            // A pending dodge whose timer has reached zero with invincibility on is treated as
            // performed, which starts the roll window.
            if (pending && Active(__instance) && __instance.m_queuedDodgeTimer == 0f
                && __instance.m_dodgeInvincible)
            {
                roll.Start(UnityEngine.Time.time);
            }
        }

        [HarmonyPriority(Priority.First)]
        static Exception Finalizer(Scope __state, Exception __exception)
        {
            return Leave(__state, __exception);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.IsEncumbered))]
    static class Load
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            // The lifted player reports no encumbrance, which lets an encumbered dodge go through.
            if (ReferenceEquals(lifted, __instance))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetDodgeStaminaUse))]
    static class Cost
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Player __instance, ref float __result)
        {
            // HeavyCost receives whether this player is currently lifted.
            __result = DodgingRules.HeavyCost(
                __result, ReferenceEquals(lifted, __instance));
        }
    }

    /// Perfect Roll: keep the local player invulnerable through a mortal hit
    /// taken during a native roll when the roll window allows it.
    [HarmonyPatch(typeof(Player), "OnDodgeMortal")]
    static class Mortal
    {
        static void Prefix(Player __instance, out bool __state)
        {
            // Invincibility before the mortal hit is handed to the roll window's check.
            __state = __instance.m_dodgeInvincible;
        }

        static void Postfix(Player __instance, bool __state)
        {
            // Invincibility is restored only for the tracked actor, not teleporting, still in a
            // native roll, when the roll window allows it at this level.
            if (ReferenceEquals(actor, __instance) && Active(__instance)
                && !__instance.IsTeleporting() && NativeRoll(__instance)
                && roll.Mortal(
                    UnityEngine.Time.time, Level(__instance), __state))
            {
                __instance.m_dodgeInvincible = true;
            }
        }
    }

    /// Arm the dodge counter the first time the player is hit while dodging.
    [HarmonyPatch(typeof(Player), "RPC_HitWhileDodging", new[] { typeof(long) })]
    static class Perfect
    {
        static void Prefix(Player __instance, out bool __state)
        {
            __state = __instance.m_beenHitWhileDodging;
        }

        static void Postfix(Player __instance, bool __state)
        {
            // Arms the counter only on the change from not yet hit to hit, so later hits in the
            // same dodge do not re-arm it.
            if (!__state && __instance.m_beenHitWhileDodging
                && Active(__instance))
            {
                counter.Arm(UnityEngine.Time.time, Level(__instance));
            }
        }
    }

    /// Report each started attack to the counter window; only horizontal,
    /// vertical and area attacks can carry the counter.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    static class AttackStart
    {
        static void Postfix(Humanoid __instance, bool __result)
        {
            // Only successful attacks by an active local player are reported; counterCalled is
            // cleared so the next counter shows its callout again.
            if (__result && __instance is Player player && Active(player))
            {
                Attack attack = __instance.m_currentAttack;
                bool armed = attack != null
                    && (attack.m_attackType == Attack.AttackType.Horizontal
                        || attack.m_attackType == Attack.AttackType.Vertical
                        || attack.m_attackType == Attack.AttackType.Area);
                counter.Started(attack, armed, UnityEngine.Time.time);
                counterCalled = false;
            }
        }
    }
}
