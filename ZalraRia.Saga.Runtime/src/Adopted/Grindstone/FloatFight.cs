using UnityEngine;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

/// <summary>
/// The state of one line fight, as the tension bar reads it. The fight itself is not part of
/// this build, so nothing sets it.
/// </summary>
public sealed class FloatFight
{
    /// <summary>0 when the line is slack, 1 when it is about to snap.</summary>
    public float Tension;
    public bool Thrashing;
    public bool Spent;
    public float GraceUntil;

    public bool InGrace => Time.time < GraceUntil;
}

/// <summary>The marks fishing leaves on the water; this build places none, so there is nothing to clear.</summary>
public static class FishMark
{
    public static void Shutdown() { }
}

/// <summary>The fishing module's timed work; this build schedules none, so there is nothing to stop.</summary>
public static class Ticker
{
    public static void Shutdown() { }
}
