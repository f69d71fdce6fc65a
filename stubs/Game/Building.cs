// Stand-in for the game's classes Piece, PieceTable, WearNTear, Ship and CraftingStation, written
// for Saga: built pieces, their health and the stations crafting happens at.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public Requirement[] m_resources = new Requirement[0];
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Credits the piece to the player who built it, kept in its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }
}

/// <summary>The skill building with a build tool trains.</summary>
public class PieceTable : ScriptableObject
{
    public Skills.SkillType m_skill = Skills.SkillType.None;
}

/// <summary>A built piece's health, kept in its ZDO.</summary>
public class WearNTear : MonoBehaviour
{
    /// <summary>Maximum health.</summary>
    public float m_health = 100f;
    public float m_healthPercentage = 1f;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        UpdateVisual(false);
    }

    /// <summary>Refreshes the shown state from the stored health.</summary>
    public void UpdateVisual(bool triggerEffects)
    {
        if (m_nview == null || !m_nview.IsValid() || m_health <= 0f) return;
        m_healthPercentage = Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
    }
}

/// <summary>A ship; nothing sails here, the component marks the piece as one.</summary>
public class Ship : MonoBehaviour
{
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
    /// <summary>The station's level: 1 plus its upgrades.</summary>
    public int m_level = 1;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLevel() => m_level;
}
