// Stand-in for the game's class StealthSystem, written for Saga: how lit a point is, which sets how
// visible a crouched player there is. The local world has one light level everywhere.
using UnityEngine;

public class StealthSystem
{
    public static StealthSystem instance = new StealthSystem();

    /// <summary>The world's light, from 0 (dark) to 1 (full light).</summary>
    public float m_lightLevel = 1f;

    public float GetLightFactor(Vector3 point) => Mathf.Clamp01(m_lightLevel);
}
