/*
 * Rewrites the IL of Character.RPC_Damage so a given callback runs right after the native code
 * stamps m_backstabTime and applies the hit's m_backstabBonus. TryInsert first checks the target
 * method, the callback signature, and the field and method it anchors on. It then requires exactly
 * one store to the stamp and exactly one match of a seven-instruction pattern. Any mismatch
 * returns false with a reason and leaves output as an unchanged copy of the input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using HarmonyLib;

namespace ZalraRia.Saga.Runtime
{
    public static class BackstabInsertion
    {
        /// <summary>
        /// If this field cannot be found, HasLabels treats every instruction as labelled, so
        /// insertion is refused.
        /// </summary>
        private static readonly FieldInfo Labels = AccessTools.Field(typeof(CodeInstruction), "labels");

        private static bool HasLabels(CodeInstruction code)
        {
            var value = Labels?.GetValue(code) as ICollection;
            return value == null || value.Count != 0;
        }

        /// <summary>
        /// Adds a void callback after the native success stamp and backstab
        /// bonus application. The callback receives the native character and
        /// the method's first local of the same type, never damage or HP.
        /// </summary>
        public static bool TryInsert(IEnumerable<CodeInstruction> input,
            MethodBase original, MethodInfo callback,
            out List<CodeInstruction> output, out string reason)
        {
            // Output starts as a copy, so every false return hands back the original instructions.
            output = input.ToList();
            reason = "native success anchor unavailable";
            MethodBody body = original.GetMethodBody();
            ParameterInfo[] parameters = original.GetParameters();
            Type owner = original.DeclaringType;
            // The target's first local must be a Character because the inserted ldloc.0 passes it
            // to the callback.
            if (owner == null || owner.Name != "Character" ||
                original.Name != "RPC_Damage" || original.IsStatic ||
                parameters.Length != 2 || parameters[0].ParameterType != typeof(long) ||
                parameters[1].ParameterType.Name != "HitData" ||
                body == null || body.LocalVariables.Count == 0 ||
                body.LocalVariables[0].LocalType != owner) return false;
            if (!callback.IsStatic || callback.ReturnType != typeof(void) ||
                callback.GetParameters().Length != 2 ||
                callback.GetParameters().Any(p => p.ParameterType != owner)) return false;

            FieldInfo stamp = AccessTools.Field(owner, "m_backstabTime");
            FieldInfo bonus = AccessTools.Field(parameters[1].ParameterType, "m_backstabBonus");
            MethodInfo modifier = AccessTools.Method(parameters[1].ParameterType,
                "ApplyModifier", new[] { typeof(float) });
            if (stamp == null || bonus == null || modifier == null) return false;
            if (output.Count(code => code.opcode == OpCodes.Stfld &&
                    Equals(code.operand, stamp)) != 1)
            {
                reason = "native success stamp count changed"; return false;
            }

            var anchors = new List<int>();
            // The pattern is ldarg.0, call Time.get_time, stfld m_backstabTime, ldarg.2 twice,
            // ldfld m_backstabBonus, callvirt ApplyModifier(float). The bound i + 7 < Count also
            // demands an instruction after the pattern to insert before.
            for (int i = 0; i + 7 < output.Count; i++)
            {
                if (output[i].opcode != OpCodes.Ldarg_0 ||
                    output[i + 1].opcode != OpCodes.Call ||
                    !(output[i + 1].operand is MethodInfo time) ||
                    time.Name != "get_time" ||
                    time.DeclaringType?.FullName != "UnityEngine.Time" ||
                    output[i + 2].opcode != OpCodes.Stfld ||
                    !Equals(output[i + 2].operand, stamp) ||
                    output[i + 3].opcode != OpCodes.Ldarg_2 ||
                    output[i + 4].opcode != OpCodes.Ldarg_2 ||
                    output[i + 5].opcode != OpCodes.Ldfld ||
                    !Equals(output[i + 5].operand, bonus) ||
                    output[i + 6].opcode != OpCodes.Callvirt ||
                    !Equals(output[i + 6].operand, modifier)) continue;
                anchors.Add(i);
            }
            if (anchors.Count != 1)
            {
                reason = "native success anchor count " + anchors.Count; return false;
            }
            int index = anchors[0], insertion = index + 7;
            // None of the eight instructions, from the pattern start through the one the callback
            // will precede, may sit in an exception block. None after the first may carry a label,
            // because a branch landing inside the pattern or on the insertion point would skip the
            // callback. A label on the first instruction is harmless, since entering there runs
            // the whole sequence.
            if (output.Skip(index).Take(8).Any(code => code.blocks.Count != 0) ||
                output.Skip(index + 1).Take(7).Any(HasLabels))
            {
                reason = "native success anchor boundary changed"; return false;
            }
            // Pushes this and local 0 and calls the void callback, leaving the stack as it was.
            output.InsertRange(insertion, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldloc_0),
                new CodeInstruction(OpCodes.Call, callback)
            });
            reason = ""; return true;
        }
    }
}
