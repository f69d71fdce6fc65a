using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Saga.Skills;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

/// <summary>The core's biome for a point of the world; off every terrain tile it is Meadows, step 0.</summary>
internal static class WorldBiome
{
  public static Biome At(Vector3 point) => Enum.TryParse(Heightmap.FindBiome(point).ToString(), out Biome biome) ? biome : Biome.Meadows;
}

/// <summary>
/// Woodcutting experience of a swing at a tree or log: the wood's tool tier, whether the tool can
/// cut it, and its health, by WoodExperience.SwingScale. The hit is noted while the game handles
/// it, which is where the swing's experience is raised.
/// </summary>
public static class SwingScope
{
  private sealed class Swing { public Player Player; public int Tier; public bool CanCut; public float Health; }

  private static Swing swing;

  /// <summary>Outside a swing of this player the factor passes unchanged.</summary>
  public static float ScaleFor(Player player, float factor)
  {
    if (swing == null || swing.Player != player) return factor;
    var values = new WoodValues
    {
      Multiplier = WoodcuttingSettings.ExperienceMultiplier.Value,
      TierScaling = WoodcuttingSettings.TierScaling.Value,
      TierExperience = WoodcuttingSettings.TierExperience.Value,
      SmallWoodHealth = WoodcuttingSettings.SmallWoodHealth.Value,
      SmallWoodExperience = WoodcuttingSettings.SmallWoodExperience.Value
    };
    return factor * WoodExperience.SwingScale(values, swing.Tier, swing.CanCut, swing.Health);
  }

  private static void Note(HitData hit, int tier, float health)
  {
    swing = NativeSaga.Active("woodcutting") && hit?.GetAttacker() is Player player
      ? new Swing { Player = player, Tier = tier, CanCut = hit.m_toolTier >= tier, Health = health }
      : null;
  }

  [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage))]
  private static class Tree
  {
    private static void Prefix(TreeBase __instance, HitData hit) => Note(hit, __instance.m_minToolTier, __instance.m_health);
    private static void Finalizer() => swing = null;
  }

  [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.RPC_Damage))]
  private static class Log
  {
    private static void Prefix(TreeLog __instance, HitData hit) => Note(hit, __instance.m_minToolTier, __instance.m_health);
    private static void Finalizer() => swing = null;
  }
}

/// <summary>
/// Mining experience of a rock hit: the biome, ore or plain stone, and whether the tool can mine
/// it, by MineExperience.Scale. The hit is noted while the game handles it.
/// </summary>
public static class MineSwing
{
  private sealed class Hit { public Player Player; public Biome Biome; public bool Ore; public bool CanMine; }

  private static Hit struck;

  /// <summary>Outside a hit of this player the factor passes unchanged.</summary>
  public static float ScaleFor(Player player, float factor)
  {
    if (struck == null || struck.Player != player) return factor;
    var values = new MineValues { Multiplier = PickaxeSettings.ExperienceMultiplier.Value, BiomeStep = PickaxeSettings.BiomeStep.Value, OreBonus = PickaxeSettings.OreBonus.Value };
    return MineExperience.Credit(factor, values, MineExperience.Scale(values, struck.Biome, struck.Ore, struck.CanMine));
  }

  /// <summary>A rock is ore when it drops any item not on the plain stone list.</summary>
  private static bool Ore(MineRock rock)
  {
    var plain = PickaxeSettings.PlainStoneItems.Value.Split(',').Select(name => name.Trim());
    return rock.m_dropItems.m_drops.Any(drop => drop.m_item != null && !plain.Contains(drop.m_item.name, StringComparer.OrdinalIgnoreCase));
  }

  [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
  private static class Rock
  {
    private static void Prefix(MineRock __instance, HitData hit)
    {
      struck = NativeSaga.Active("mining") && hit?.GetAttacker() is Player player
        ? new Hit { Player = player, Biome = WorldBiome.At(__instance.transform.position), Ore = Ore(__instance), CanMine = hit.m_toolTier >= __instance.m_minToolTier }
        : null;
    }

    private static void Finalizer() => struck = null;
  }
}

/// <summary>
/// Fishing experience of reeling, with or without a fish on the line, by
/// FishExperience.ReelScale. The reel is noted while the float's step runs.
/// </summary>
public static class FloatScope
{
  /// <summary>A value, not an object: the float's step runs every physics frame.</summary>
  private struct Reel { public Player Player; public bool FishOnLine; }

  private static Reel? reel;

  /// <summary>Outside a reel of this player the factor passes unchanged.</summary>
  public static float ScaleFor(Player player, float factor)
  {
    if (reel == null || reel.Value.Player != player) return factor;
    var values = new FishValues
    {
      Multiplier = FishingSettings.ExperienceMultiplier.Value,
      EmptyReel = FishingSettings.EmptyReelExperience.Value,
      FightReel = FishingSettings.FightExperience.Value
    };
    return factor * FishExperience.ReelScale(values, reel.Value.FishOnLine);
  }

  [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.FixedUpdate))]
  private static class Step
  {
    private static void Prefix(FishingFloat __instance)
    {
      reel = NativeSaga.Active("fishing") && __instance.GetOwner() is Player player
        ? new Reel { Player = player, FishOnLine = __instance.GetCatch() != null }
        : null;
    }

    private static void Finalizer() => reel = null;
  }
}

/// <summary>
/// Foraging experience of a wild pick: the item's worth from the forage table, the biome, the
/// first pick of its kind, and a planted node's share, by ForageExperience.Scale. A successful pick
/// by the local player raises Foraging once, with the pick noted while it does.
/// </summary>
public static class ForageXp
{
  private sealed class Pick { public Player Player; public float Worth; public Biome Biome; public bool First; public bool Planted; }

  private static Pick pick;

  /// <summary>Outside a pick of this player the factor passes unchanged.</summary>
  public static float ScaleFor(Player player, float factor)
  {
    if (pick == null || pick.Player != player) return factor;
    var values = new ForageValues
    {
      PerPick = ForagingSettings.ExperiencePerPick.Value,
      BiomeStep = ForagingSettings.BiomeStep.Value,
      Discovery = ForagingSettings.DiscoveryMultiplier.Value,
      Planted = ForagingSettings.PlantedExperience.Value
    };
    return factor * ForageExperience.Scale(values, pick.Worth, pick.Biome, pick.First, pick.Planted);
  }

  [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
  private static class Picked
  {
    private static void Postfix(Pickable __instance, Humanoid character, bool __result)
    {
      // Forage.Of is null for crops, items the table does not list, and while foraging is off.
      if (!__result || !(character is Player player) || player != Player.m_localPlayer) return;
      var entry = Forage.Of(__instance);
      if (entry == null) return;
      pick = new Pick
      {
        Player = player,
        Worth = entry.Experience,
        Biome = WorldBiome.At(__instance.transform.position),
        First = ForageDiscovery.TryRecord(player, __instance.m_itemPrefab.name),
        Planted = Forage.IsPlanted(__instance)
      };
      try
      {
        player.RaiseSkill(ForagingSkill.Type, 1f);
      }
      finally
      {
        pick = null;
      }
    }
  }
}
