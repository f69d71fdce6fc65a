/*
 * Harmony transpiler that asks BackstabInsertion to place the
 * BackstabCredit.ObserveSuccessfulBackstab call in Character.RPC_Damage. A refused insertion
 * reports its reason through ProducerRejected and returns TryInsert's unchanged copy. An exception
 * returns the original list, so the method keeps its native instructions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ZalraRia.Saga.Runtime
{
    [HarmonyPatch(typeof(Character), "RPC_Damage",
        new Type[] { typeof(long), typeof(HitData) })]
    internal static class BackstabSuccess
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var input = instructions.ToList();
            try
            {
                MethodInfo callback = AccessTools.Method(typeof(BackstabCredit),
                    nameof(BackstabCredit.ObserveSuccessfulBackstab));
                if (!BackstabInsertion.TryInsert(input, __originalMethod, callback,
                    out List<CodeInstruction> output, out string reason))
                    BackstabCredit.ProducerRejected(reason);
                return output;
            }
            catch (Exception exception)
            {
                BackstabCredit.ProducerRejected(exception.GetType().Name);
                return input;
            }
        }
    }
}
