// Stand-in for the game's classes TreeBase, TreeLog, MineRock, DropTable and Heightmap, written for
// Saga: trees, logs and rocks a tool hits, and the biome of the ground. A hit trains the tool's
// skill; a hit the tool is good enough for lowers health (kept in the ZDO); at none left the thing
// is gone, a rock leaving its drops.
using System;
using System.Collections.Generic;
using UnityEngine;

internal static class ToolHit
{
    /// <summary>Trains the attacking player's skill, then takes the damage when the tool's tier is enough; true when health ran out.</summary>
    internal static bool Apply(ZNetView nview, HitData hit, Skills.SkillType skill, float damage, int minToolTier, float maxHealth)
    {
        if (nview == null || !nview.IsValid()) return false;
        if (hit.GetAttacker() is Player player) player.RaiseSkill(skill);
        if (hit.m_toolTier < minToolTier || damage <= 0f) return false;
        float health = nview.GetZDO().GetFloat(ZDOVars.s_health, maxHealth) - damage;
        nview.GetZDO().Set(ZDOVars.s_health, health);
        return health <= 0f;
    }
}

/// <summary>Wood that chopping damage fells or splits: a standing tree or a felled log.</summary>
public abstract class ChoppableWood : MonoBehaviour
{
    public float m_health;
    public int m_minToolTier;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Trains WoodCutting and takes the chop damage; at no health left the wood is gone.</summary>
    protected void Chop(HitData hit)
    {
        if (ToolHit.Apply(m_nview, hit, Skills.SkillType.WoodCutting, hit.m_damage.m_chop, m_minToolTier, m_health)) Destroy(gameObject);
    }
}

/// <summary>A standing tree; chopping damage fells it.</summary>
public class TreeBase : ChoppableWood
{
    public TreeBase() => m_health = 100f;

    public void RPC_Damage(long sender, HitData hit) => Chop(hit);
}

/// <summary>A felled log; chopping damage splits it.</summary>
public class TreeLog : ChoppableWood
{
    public TreeLog() => m_health = 60f;

    public void RPC_Damage(long sender, HitData hit) => Chop(hit);
}

/// <summary>The items something leaves behind.</summary>
[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
    }

    public List<DropData> m_drops = new List<DropData>();

    /// <summary>Each drop's item, from its smallest to its largest stack.</summary>
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        foreach (DropData drop in m_drops)
        {
            if (drop.m_item == null) continue;
            int count = UnityEngine.Random.Range(Math.Max(1, drop.m_stackMin), Math.Max(1, drop.m_stackMax) + 1);
            for (int i = 0; i < count; i++) list.Add(drop.m_item);
        }
        return list;
    }
}

/// <summary>A rock; pickaxe damage breaks it and it leaves its drops.</summary>
public class MineRock : MonoBehaviour
{
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void RPC_Hit(long sender, HitData hit)
    {
        if (!ToolHit.Apply(m_nview, hit, Skills.SkillType.Pickaxes, hit.m_damage.m_pickaxe, m_minToolTier, m_health)) return;
        foreach (GameObject item in m_dropItems.GetDropList()) Instantiate(item, transform.position + Vector3.up, Quaternion.identity);
        Destroy(gameObject);
    }
}

/// <summary>A square tile of ground of one biome.</summary>
public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None,
        Meadows,
        BlackForest,
        Swamp,
        Mountain,
        Plains,
        Mistlands,
        AshLands,
        DeepNorth,
        Ocean,
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public Biome m_biome = Biome.Meadows;
    /// <summary>The tile's side, centred on its position.</summary>
    public float m_width = 64f;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    /// <summary>The biome of the tile under the point; None off every tile.</summary>
    public static Biome FindBiome(Vector3 point)
    {
        foreach (Heightmap tile in s_heightmaps)
        {
            Vector3 centre = tile.transform.position;
            if (Mathf.Abs(point.x - centre.x) <= tile.m_width / 2f && Mathf.Abs(point.z - centre.z) <= tile.m_width / 2f) return tile.m_biome;
        }
        return Biome.None;
    }
}
