/*
 * Holds fixed melee weapon modifiers, plus AxeChain, which tracks repeated hits on up to eight
 * targets. AxeChain grows a multiplier for quick consecutive hits on the same target.
 */
using System;
namespace ZalraRia.Saga.Skills;
public static class MeleeRules
{
    public const float Level = 50f;
    public const float UnarmedShare = 1.5f;
    public static float SwordShare(bool staggering) => staggering ? 1.25f : 1f;
    /// <summary>
    /// Poison is 20% of whatever damage remains after chop and pickaxe damage, floored at 0.
    /// </summary>
    public static float KnifePoison(float total, float chop, float pickaxe) => Math.Max(0f, total - chop - pickaxe) * 0.20f;
    /// <summary>
    /// Raises the value by 30% only while the result stays below 100: 70 becomes 91, but 80 stays
    /// 80.
    /// </summary>
    public static float ClubStagger(float current) => current * 1.3f < 100f ? current * 1.3f : current;
    public static float PolearmPush(float current) => current * 1.3f;
    public static float SpearShare(bool ranged) => ranged ? 1.25f : 1f;
}

public sealed class AxeChain
{
    private readonly int[] targets = new int[8], steps = new int[8];
    private readonly float[] times = new float[8];
    private readonly bool[] used = new bool[8];

    /// <summary>
    /// Uses the target's slot if one exists, otherwise a free slot, otherwise the slot hit longest
    /// ago. The multiplier runs 1.0, 1.05 and on up to 1.25.
    /// </summary>
    public float Hit(int target, float now)
    {
        int match = -1, replace = 0;
        for (int i = 0; i < targets.Length; i++)
        {
            if (used[i] && targets[i] == target) { match = i; break; }
            if (!used[i]) replace = i;
            else if (used[replace] && times[i] < times[replace]) replace = i;
        }
        if (match < 0) match = replace;
        // A step counts only within 3 seconds and only if time has not gone backwards. A slot
        // taken over from a different target restarts at step 0.
        bool fresh = used[match] && targets[match] == target && now >= times[match] && now - times[match] <= 3f;
        steps[match] = fresh ? Math.Min(5, steps[match] + 1) : 0;
        used[match] = true; targets[match] = target; times[match] = now;
        return 1f + 0.05f * steps[match];
    }

    /// <summary>
    /// Only the used flags are cleared; stale targets, steps and times are ignored because fresh
    /// requires used.
    /// </summary>
    public void Reset() => Array.Clear(used, 0, used.Length);
}
