using System;
using HarmonyLib;
using ZalraRia.Saga.Skills;
using UnityEngine;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

/// <summary>
/// The hit the local player is taking, held while the game's damage runs for them with the
/// defense module active. The perks read it; it is empty between hits.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_Damage", new Type[] { typeof(long), typeof(HitData) })]
public static class IncomingHit
{
  public static bool Active { get; private set; }
  public static bool Blocked { get; internal set; }
  public static bool Parried { get; internal set; }
  public static bool WithShield { get; internal set; }
  /// <summary>The hit's damage as it came in, before block and reductions.</summary>
  public static float RawDamage { get; private set; }
  /// <summary>Health the hit took, known once the game's damage has run.</summary>
  public static float Taken { get; private set; }
  public static Character Attacker { get; private set; }

  /// <summary>Running last sees the hit as other prefixes left it. The state holds health before the hit.</summary>
  [HarmonyPriority(Priority.Last)]
  static void Prefix(Character __instance, HitData hit, out float? __state)
  {
    __state = null;
    if (Active || hit == null || !DefenseSkill.IsLocal(__instance) || !DefenseSkill.Active)
      return;

    __state = __instance.GetHealth();
    Active = true;
    Blocked = Parried = WithShield = false;
    Taken = 0;
    RawDamage = hit.GetTotalDamage();
    Attacker = hit.GetAttacker();
  }

  static void Postfix(Character __instance, float? __state)
  {
    if (!__state.HasValue)
      return;

    Taken = Mathf.Max(0, __state.Value - __instance.GetHealth());
    HookGuard.Run("defense hit", () =>
    {
      if (Taken > 0)
        Recovery.Hurt();
      // Only a hit that got through and hurt is a hit taken; its stack counts from the next hit.
      if (!Blocked && Taken > 0)
        Hardened.AddStack();
      // A hit from another player trains only while Player Hits Train is on.
      if (!(Attacker is Player) || DefenseExperienceSettings.PlayerHitsTrain.Value)
        DefenseXp.OnHit((Player)__instance);
      return true;
    }, false);
  }

  [HarmonyPriority(Priority.First)]
  static Exception Finalizer(float? __state, Exception __exception)
  {
    if (__state.HasValue)
    {
      Active = false;
      Attacker = null;
    }
    return __exception;
  }

  /// <summary>Lowers the damage the local player keeps, after any block, where the game applies it.</summary>
  [HarmonyPatch(typeof(Character), "ApplyDamage")]
  static class Kept
  {
    static void Prefix(Character __instance, HitData hit)
    {
      if (!Active || !DefenseSkill.IsLocal(__instance))
        return;

      var keep = HookGuard.Run("defense damage", () => Keep((Player)__instance), 1f);
      if (keep < 1)
        hit.m_damage.Modify(keep);
    }
  }

  static float Keep(Player player)
  {
    var values = new DefenseValues
    {
      DamageReductionAt100 = DefenseSettings.DamageReduction.Value,
      DesperationMultiplier = DefenseGuardSettings.DesperationMultiplier.Value,
      HardenedPerStack = DefenseMilestoneSettings.HardenedPerStack.Value,
      ShieldWallReduction = DefenseMilestoneSettings.ShieldWallReduction.Value,
    };

    // Toughness, Hardened and Shield Wall multiply, each capped by the rule.
    return DefenseRules.Keep(values, DefenseSkill.Local(), Desperation.Holds(player), Hardened.Stacks, ShieldWall.Sheltered(player));
  }
}

/// <summary>
/// The local player's block of the hit IncomingHit holds: a longer parry window, and the block
/// reactions once the block holds.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
public static class BlockHooks
{
  /// <summary>Set while the game's block runs for the local player.</summary>
  public static bool InBlock { get; private set; }

  static float before;
  static bool parry;

  /// <summary>The state holds the block timer, when it was pulled back into the game's window.</summary>
  static void Prefix(Humanoid __instance, HitData hit, out float? __state)
  {
    __state = null;
    if (!IncomingHit.Active || !DefenseSkill.IsLocal(__instance))
      return;

    InBlock = true;
    before = hit.GetTotalDamage();

    var timer = __instance.m_blockTimer;
    // A block raised within the lengthened window is a parry. Past the game's own window the
    // timer is set back for this call only, so the game parries it too.
    parry = timer >= 0 && timer < HookGuard.Run("defense parry", ParryWindow.Local, DefenseRules.GameParryWindow);
    if (parry && timer >= DefenseRules.GameParryWindow)
    {
      __state = timer;
      __instance.m_blockTimer = 0;
    }
  }

  static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result)
  {
    if (!InBlock || !__result)
      return;

    var player = (Player)__instance;
    IncomingHit.Blocked = true;
    IncomingHit.Parried = parry;
    IncomingHit.WithShield = player.GetCurrentBlocker()?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

    HookGuard.Run("defense block", () =>
    {
      ShieldBash.OnBlock(attacker, hit);
      StandFirm.OnBlock(hit);
      // What the block stopped is the damage it took off the hit.
      Thorns.OnBlock(player, attacker, hit, before - hit.GetTotalDamage());
      return true;
    }, false);
  }

  static Exception Finalizer(Humanoid __instance, float? __state, Exception __exception)
  {
    if (__state.HasValue)
      __instance.m_blockTimer = __state.Value;
    InBlock = false;
    return __exception;
  }
}

/// <summary>Runs perk code inside the game's hooks, so a fault reports instead of breaking the game's step.</summary>
public static class HookGuard
{
  public static T Run<T>(string context, Func<T> func, T fallback)
  {
    try
    {
      return func();
    }
    catch (Exception error)
    {
      NativeSaga.Report(error, context);
      return fallback;
    }
  }
}

/// <summary>Per-character list of creature kinds already blocked, kept in the player's custom data.</summary>
public static class FoeDiscovery
{
  const string Key = "saga.blocked_foes";
  const char Separator = ',';

  /// <summary>Adds the foe's kind to the list, true only on the first block against that kind.</summary>
  public static bool TryRecord(Player player, Character foe)
  {
    if (player == null || foe == null)
      return false;

    var kind = Utils.GetPrefabName(foe.gameObject);
    player.m_customData.TryGetValue(Key, out string list);

    // A kind containing the separator would break the list, so it is never recorded.
    if (string.IsNullOrEmpty(kind) || kind.IndexOf(Separator) >= 0 || Array.IndexOf((list ?? "").Split(Separator), kind) >= 0)
      return false;

    player.m_customData[Key] = string.IsNullOrEmpty(list) ? kind : list + Separator + kind;
    return true;
  }
}

public static class DefenseCallout
{
  /// <summary>A floating text at the spot, when Defense's Show Callouts is on.</summary>
  public static void Show(Vector3 position, string text)
  {
    if (DefenseSettings.ShowCallouts.Value)
      FloatingText.Show(position, text);
  }
}
