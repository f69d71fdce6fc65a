/*
 * Changes jumping for the local player while the "jumping" saga is active. It adds skill-page
 * lines, lowers jump stamina cost through Harmony patches on the Character jump methods, and
 * reduces fall damage after status effects have adjusted it, sometimes turning the landing into a
 * forward roll. The cost prefix scales m_jumpStaminaUsage for the length of one call, and the
 * finalizer puts the old value back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using ZalraRia.Saga.Skills;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Saga.Runtime
{
    public static class NativeJumping
    {
        /// <summary>
        /// Holds the characters whose jump cost is scaled right now. Prefix adds an entry and
        /// Finalizer removes it, so a nested jump call on the same character is not discounted
        /// twice.
        /// </summary>
        static readonly HashSet<Character> costScopes = new HashSet<Character>();

        /// <summary>
        /// Limits every effect to the living local player that this client owns.
        /// </summary>
        static bool Active(Player player)
        {
            return player != null && player == Player.m_localPlayer && player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner() && !player.IsDead() && NativeSaga.Active("jumping");
        }

        static float Level(Player player)
        {
            return CyribexSkills.EffectiveLevel(player, global::Skills.SkillType.Jump);
        }

        /// <summary>
        /// Adds nothing when inactive. Each percentage is 100*(1-share), so a share of 0.8 shows as
        /// "20".
        /// </summary>
        public static void Page(Player player, List<SkillPageLine> result)
        {
            if (!Active(player))
            {
                return;
            }
            var level = Level(player);
            result.Add(new SkillPageLine(SagaText.Format("jumping_light_feet", (100f * (1f - JumpingRules.CostShare(level))).ToString("0.#")), false));
            result.Add(new SkillPageLine(SagaText.Format("jumping_soft_landing", JumpingRules.SafeHeight(level).ToString("0.#"), (100f * (1f - JumpingRules.DamageShare(level))).ToString("0.#")), false));
            // Rolling unlocks at level 50, the same threshold that Roll checks.
            result.Add(new SkillPageLine(level >= 50f ? SagaText.Format("jumping_roll", JumpingRules.FreeRollHeight(level).ToString("0.#")) : SagaText.Text("jumping_roll_locked"), false));
        }

        [HarmonyPatch]
        static class Cost
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Character), "Jump", new[] { typeof(bool) });
                yield return AccessTools.Method(typeof(Character), nameof(Character.ForceJump), new[] { typeof(Vector3), typeof(bool) });
            }

            /// <summary>
            /// Runs after other prefixes, so the discount applies to whatever value they leave.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Prefix(Character __instance, out float? __state)
            {
                __state = null;
                if (!(__instance is Player player) || !Active(player) || costScopes.Contains(__instance))
                {
                    return;
                }
                var share = JumpingRules.CostShare(Level(player));
                // A share of 1 or more gives no discount, so __state stays null and Finalizer does
                // nothing.
                if (share >= 1f)
                {
                    return;
                }
                __state = __instance.m_jumpStaminaUsage;
                costScopes.Add(__instance);
                __instance.m_jumpStaminaUsage = __state.Value * share;
            }

            /// <summary>
            /// Runs even if the jump throws, so the stored usage is still restored. Returning
            /// __exception passes it on unchanged.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static Exception Finalizer(Character __instance, float? __state, Exception __exception)
            {
                if (__state.HasValue)
                {
                    __instance.m_jumpStaminaUsage = __state.Value;
                    costScopes.Remove(__instance);
                }
                return __exception;
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyFallDamage))]
        static class Landing
        {
            static void Postfix(SEMan __instance, float baseDamage, ref float damage)
            {
                var player = Player.m_localPlayer;
                if (!Active(player) || __instance.m_character != player || baseDamage <= 0f || damage <= 0f)
                {
                    return;
                }
                // Fall height is the peak air altitude minus the current y, clamped at zero.
                var height = Mathf.Max(0f, player.m_maxAirAltitude - player.transform.position.y);
                var level = Level(player);
                // Damage is first computed without a roll. A roll is tried only if some damage
                // would still get through, and the final value is then recomputed with the roll's
                // outcome.
                var rolled = JumpingRules.ApplyFall(baseDamage, damage, height, level, false) > 0f && Roll(player, level);
                damage = JumpingRules.ApplyFall(baseDamage, damage, height, level, rolled);
            }
        }

        static bool Roll(Player player, float level)
        {
            if (level < 50f || player.InAttack() || player.InDodge() || player.IsStaggering() || player.IsKnockedBack() || player.IsEncumbered())
            {
                return false;
            }
            var move = player.m_moveDir;
            move.y = 0f;
            var look = player.m_lookDir;
            look.y = 0f;
            // Both vectors are flattened first, so only horizontal movement that lines up with the
            // facing direction counts as a forward roll.
            if (!JumpingRules.Forward(move.magnitude, look.sqrMagnitude, Vector3.Dot(move.normalized, look.normalized)))
            {
                return false;
            }

            player.ClearActionQueue();
            player.OnDodgeMortal();
            // Dodge invulnerability is cleared on the cached flag and on the synced ZDO value, so
            // the roll plays the dodge animation and effects without granting invincibility.
            player.m_dodgeInvincibleCached = false;
            player.m_nview.GetZDO().Set(ZDOVars.s_dodgeinv, false);
            player.transform.rotation = Quaternion.LookRotation(move.normalized);
            player.m_body.rotation = player.transform.rotation;
            player.m_zanim.SetTrigger("dodge");
            player.AddNoise(5f);
            player.m_dodgeEffects.Create(player.transform.position, Quaternion.identity, player.transform, 1f, -1, player.GetZDOID());
            return true;
        }
    }
}
