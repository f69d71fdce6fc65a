/*
 * Tracks dodge timing from clock values the caller supplies. RollWindow measures how long an
 * invincible roll lasted and extends it by a level-based share. DodgeCounterWindow marks one melee
 * attack started soon after a dodge. Both use negative infinity to mean unset.
 */
namespace ZalraRia.Saga.Skills;
public static class DodgingRules
{
    public const float CounterLevel = 50f;
    public const float HeavyLevel = 75f;

    public static float ExtraShare(float level) => 0.30f * RunningRules.Factor(level);

    /// <summary>
    /// When lifted is true, the cost doubles.
    /// </summary>
    public static float HeavyCost(float current, bool lifted) => lifted ? current * 2f : current;
}

public sealed class RollWindow
{
    private float start = float.NegativeInfinity;
    private float until = float.NegativeInfinity;
    public float Last { get; private set; }
    public bool Extended => until > float.NegativeInfinity;
    public void Start(float now) { start = now; until = float.NegativeInfinity; }
    /// <summary>
    /// Counts only invincible rolls that lasted more than 0 and at most 1.5 seconds. Start is
    /// cleared before the check, so a second call cannot reuse the same roll. For example, a 0.6 s
    /// roll with a share of 0.15 extends until now + 0.09.
    /// </summary>
    public bool Mortal(float now, float level, bool wasInvincible)
    {
        float duration = now - start;
        start = float.NegativeInfinity;
        if (!wasInvincible || duration <= 0f || duration > 1.5f || float.IsNaN(duration) || float.IsInfinity(duration)) return false;
        Last = duration;
        float extra = duration * DodgingRules.ExtraShare(level);
        if (extra <= 0f) return false;
        until = now + extra;
        return true;
    }
    public bool Expire(float now, bool active, bool nativeRolling)
    {
        // Drops a start older than 1.5 s. While an extension runs and native rolling stays active,
        // the method returns false. Once the extension is cleared, it returns nativeRolling.
        if (now - start > 1.5f) start = float.NegativeInfinity;
        if (!Extended || (active && nativeRolling && now < until)) return false;
        until = float.NegativeInfinity;
        return nativeRolling;
    }
    public bool Reset(bool nativeRolling = false)
    {
        // Reports whether an extension was still visible to native rolling before every field is
        // cleared.
        bool visible = Extended && nativeRolling;
        start = until = float.NegativeInfinity; Last = 0f;
        return visible;
    }
}

public sealed class DodgeCounterWindow
{
    private float until = float.NegativeInfinity;
    private object? chosen;

    public void Arm(float now, float level)
    {
        // Below level 50, nothing is armed; otherwise the window stays open for 2 seconds from
        // now.
        if (level >= DodgingRules.CounterLevel) until = now + 2f;
    }

    public void Started(object? attack, bool melee, float now)
    {
        // Any melee start closes the window, even one outside it. A non-melee start clears chosen
        // but leaves the window armed.
        chosen = melee && attack != null && now < until ? attack : null;
        if (melee) until = float.NegativeInfinity;
    }

    /// <summary>
    /// For these object types, == compares references, so only the exact attack instance chosen at
    /// Started matches.
    /// </summary>
    public bool Applies(object? current, bool ranged) => chosen != null && chosen == current && !ranged;
    public void Reset() { until = float.NegativeInfinity; chosen = null; }
}
