// Stand-in for the game's classes BaseAI and MonsterAI, written for Saga: what a creature is
// aware of and what it hunts; nothing moves it here.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();
    public static List<BaseAI> BaseAIInstances => s_instances;

    public Character m_character;
    protected bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_baseAI = this;
        s_instances.Add(this);
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    public bool IsAlerted() => m_alerted;
    public virtual void SetAlerted(bool alert) => m_alerted = alert;

    /// <summary>Characters of different factions are enemies; a tamed one sides with the players.</summary>
    public static bool IsEnemy(Character a, Character b) =>
        a != null && b != null && a != b && a.GetFaction() != b.GetFaction();

    /// <summary>The Ride skill of the player riding this creature, as a share of 100; 0 without one.</summary>
    public float GetRiderSkill() =>
        m_character != null && m_character.m_rider is Player rider ? rider.GetSkills().GetSkillFactor(Skills.SkillType.Ride) : 0f;
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public GameObject m_targetStatic;
    public float m_timeSinceAttacking;
    public float m_updateTargetTimer;
}
