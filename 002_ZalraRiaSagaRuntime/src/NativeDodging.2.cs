using ZalraRia.Meadworks.Crucible;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using ZalraRia.Saga.Skills;
using HarmonyLib;
using System.Collections.Generic;
using System;
using UnityEngine;

namespace ZalraRia.Saga.Runtime
{
    /// <summary>
    /// Dodging perks: longer protected rolls, a counter-attack damage bonus, and rolling while
    /// overloaded.
    /// </summary>
    public static class NativeDodging
    {
        static Player actor;
        /// <summary>
        /// The player whose encumbrance is hidden during a dodge call; restored from Scope on exit
        /// so nested calls unwind correctly.
        /// </summary>
        static Player lifted;
        static readonly RollWindow roll = new RollWindow();
        static readonly DodgeCounterWindow counter = new DodgeCounterWindow();
        /// <summary>
        /// Lets the callout show once per attack while the bonus still applies to every hit.
        /// </summary>
        static bool counterCalled;

        public static bool Owned(Player player)
        {
            return player != null && player == Player.m_localPlayer && player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner() && !player.IsDead();
        }

        static bool Active(Player player)
        {
            return Owned(player) && NativeSaga.Active("dodging");
        }

        static float Level(Player player)
        {
            return MeadworksSkills.EffectiveLevel(player, global::Skills.SkillType.Dodge);
        }

        static bool NativeRoll(Player player)
        {
            return player != null && player.m_animator != null && (player.m_animator.GetBool(Player.s_animatorTagDodge) || player.GetNextOrCurrentAnimHash() == Player.s_animatorTagDodge);
        }

        public static void Tick()
        {
            var player = Player.m_localPlayer;
            // A player change or an inactive perk wipes the roll and counter state, so no
            // protection carries over.
            if (actor != player || !Active(player))
            {
                Reset();
                actor = player;
                return;
            }
            // If Expire reports the extended window ended, protection is removed; teleporting and
            // the native roll state are passed in.
            if (roll.Expire(Time.time, !player.IsTeleporting(), NativeRoll(player)))
            {
                player.m_dodgeInvincible = false;
            }
        }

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

        public static void Shutdown()
        {
            Reset();
            lifted = null;
        }

        public static void OnHit(Player player, HitData hit)
        {
            if (!Active(player) || !counter.Applies(player.m_currentAttack, hit.m_ranged))
            {
                return;
            }
            // Counter hits deal 25% more: 40 damage becomes 50.
            hit.ApplyModifier(1.25f);
            if (!counterCalled)
            {
                FloatingText.Show(hit.m_point, SagaText.Text("dodging_counter_callout"));
            }
            counterCalled = true;
        }

        struct Scope
        {
            public bool Entered;
            public bool Pending;
            public Player Previous;
        }

        static Scope Enter(Player player, bool pending)
        {
            // Entered stays false in a default Scope, so Leave does nothing when the prefix never
            // ran.
            var scope = new Scope { Entered = true, Pending = pending, Previous = lifted };
            // Overloaded rolls need level 75 and apply only while a dodge is pending.
            if (pending && Active(player) && Level(player) >= 75f && player.IsEncumbered())
            {
                lifted = player;
            }
            return scope;
        }

        static Exception Leave(Scope state, Exception error)
        {
            if (state.Entered)
            {
                lifted = state.Previous;
            }
            return error;
        }

        [HarmonyPatch(typeof(Player), "Dodge", new[] { typeof(Vector3) })]
        static class Queue
        {
            // Runs last and after the other patch, so earlier prefixes see the real encumbrance.
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("com.meadworks.edge")]
            static void Prefix(Player __instance, out Scope __state)
            {
                __state = Enter(__instance, true);
            }

            // Runs first among finalizers so lifted is restored even if the original throws; the
            // exception is passed on unchanged.
            [HarmonyPriority(Priority.First)]
            static Exception Finalizer(Scope __state, Exception __exception)
            {
                return Leave(__state, __exception);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateDodge", new[] { typeof(float) })]
        static class Update
        {
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("com.meadworks.edge")]
            static void Prefix(Player __instance, float dt, out Scope __state)
            {
                if (__instance == Player.m_localPlayer)
                {
                    Tick();
                }
                // Pending means the queued dodge is still waiting after this frame, as in the
                // native countdown.
                __state = Enter(__instance, __instance.m_queuedDodgeTimer - dt > 0f);
            }

            static void Postfix(Player __instance, Scope __state)
            {
                // A queued dodge that started this frame (timer cleared, invincible set) opens the
                // extended roll window.
                if (__state.Entered && __state.Pending && Active(__instance) && __instance.m_queuedDodgeTimer == 0f && __instance.m_dodgeInvincible)
                {
                    roll.Start(Time.time);
                }
            }

            [HarmonyPriority(Priority.First)]
            static Exception Finalizer(Scope __state, Exception __exception)
            {
                return Leave(__state, __exception);
            }
        }

        [HarmonyPatch(typeof(Player), "IsEncumbered")]
        static class Load
        {
            static void Postfix(Player __instance, ref bool __result)
            {
                if (lifted == __instance)
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "GetDodgeStaminaUse")]
        static class Cost
        {
            [HarmonyPriority(Priority.Last)]
            static void Postfix(Player __instance, ref float __result)
            {
                // Rolls taken under the overload lift go through HeavyCost; the page shows them at
                // double cost.
                __result = DodgingRules.HeavyCost(__result, lifted == __instance);
            }
        }

        [HarmonyPatch(typeof(Player), "OnDodgeMortal")]
        static class Mortal
        {
            static void Prefix(Player __instance, out bool __state)
            {
                // Records whether invincibility was on before the native code cleared it.
                __state = __instance.m_dodgeInvincible;
            }

            static void Postfix(Player __instance, bool __state)
            {
                // Restores invincibility while the extended window, scaled by level, is still
                // running.
                if (actor == __instance && Active(__instance) && !__instance.IsTeleporting() && NativeRoll(__instance) && roll.Mortal(Time.time, Level(__instance), __state))
                {
                    __instance.m_dodgeInvincible = true;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "RPC_HitWhileDodging", new[] { typeof(long) })]
        static class Perfect
        {
            static void Prefix(Player __instance, out bool __state)
            {
                __state = __instance.m_beenHitWhileDodging;
            }

            static void Postfix(Player __instance, bool __state)
            {
                // Only the first hit of a dodge arms the counter window.
                if (!__state && __instance.m_beenHitWhileDodging && Active(__instance))
                {
                    counter.Arm(Time.time, Level(__instance));
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        static class AttackStart
        {
            static void Postfix(Humanoid __instance, bool __result)
            {
                if (!__result || !(__instance is Player player) || !Active(player))
                {
                    return;
                }
                var attack = player.m_currentAttack;
                // Only horizontal, vertical and area attacks count as melee for the counter.
                var melee = attack != null && (attack.m_attackType == Attack.AttackType.Horizontal || attack.m_attackType == Attack.AttackType.Vertical || attack.m_attackType == Attack.AttackType.Area);
                counter.Started(attack, melee, Time.time);
                counterCalled = false;
            }
        }

        public static void Page(Player player, List<SkillPageLine> result)
        {
            if (!Active(player))
            {
                return;
            }
            var level = Level(player);
            result.Add(new SkillPageLine(SagaText.Format("dodging_long_roll", (100f * DodgingRules.ExtraShare(level)).ToString("0.#")), false));
            if (roll.Last > 0f)
            {
                result.Add(new SkillPageLine(SagaText.Format("dodging_last_roll", roll.Last.ToString("0.00"), (roll.Last * (1f + DodgingRules.ExtraShare(level))).ToString("0.00")), false));
            }
            result.Add(new SkillPageLine(SagaText.Text(level >= 50f ? "dodging_counter" : "dodging_counter_locked"), false));
            result.Add(new SkillPageLine(SagaText.Text(level >= 75f ? "dodging_heavy" : "dodging_heavy_locked"), false));
            if (level >= 75f)
            {
                var cost = player.GetDodgeStaminaUse();
                result.Add(new SkillPageLine(SagaText.Format("dodging_heavy_cost", (cost * 2f).ToString("0.#"), cost.ToString("0.#")), false));
            }
        }
    }
}
