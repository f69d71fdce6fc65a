using System;
using UnityEngine;
using ZalraRia.Saga.Skills;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

/// <summary>
/// A status effect whose lifetime and icon text come from the two delegates. Each delegate runs
/// through HookGuard.Run with a label and a fallback value. A missing Showing delegate ends the
/// effect at once, and a missing Label gives empty text.
/// </summary>
public class DefenseStatus : StatusEffect
{
  public Func<bool> Showing;
  public Func<string> Label;

  public override bool IsDone()
  {
    return Showing == null || !HookGuard.Run("defense status", Showing, false);
  }

  public override string GetIconText()
  {
    return Label == null ? "" : HookGuard.Run("defense status text", Label, "");
  }
}

public static class DefenseXp
{
  /// <summary>
  /// Shared by every call, because the field is static. Negative infinity makes the first cooldown
  /// test pass, since Time.time minus it is infinite.
  /// </summary>
  static float lastCredit = float.NegativeInfinity;

  public static void OnHit(Player player)
  {
    if (Time.time - lastCredit < DefenseExperienceSettings.Cooldown.Value)
      return;

    // Blocked hits earn block experience. Unblocked hits earn hit experience, which HitAmount
    // makes zero when no damage was taken.
    var amount = IncomingHit.Blocked ? BlockAmount(player) : HitAmount();
    // A negative multiplier clamps to 0, so the check below returns without crediting anything.
    amount *= Size(IncomingHit.RawDamage) * Mathf.Max(0, DefenseExperienceSettings.Multiplier.Value);

    if (amount <= 0)
      return;

    // The timestamp is set only after a positive amount, so hits worth nothing don't start the
    // cooldown.
    lastCredit = Time.time;

    player.RaiseSkill(DefenseSkill.Type, amount);
  }

  /// <summary>
  /// The base value is scaled by the parry multiplier, then by the weapon share when no shield was
  /// used. For example, a share of 40 gives 0.4, and values of 100 or more give the full amount.
  /// Because the first-block bonus is floored at 1, it can only increase the result.
  /// </summary>
  static float BlockAmount(Player player)
  {
    var amount = Mathf.Max(0, DefenseExperienceSettings.BlockExperience.Value);

    if (IncomingHit.Parried)
      amount *= Mathf.Max(0, DefenseExperienceSettings.ParryMultiplier.Value);

    if (!IncomingHit.WithShield)
      amount *= Mathf.Clamp01(DefenseExperienceSettings.WeaponBlockShare.Value / 100f);

    // The amount check comes first, so TryRecord is not called for a block that earned nothing.
    if (amount > 0 && FoeDiscovery.TryRecord(player, IncomingHit.Attacker))
      amount *= Mathf.Max(1, DefenseExperienceSettings.FirstBlockBonus.Value);

    return amount;
  }

  static float HitAmount()
  {
    return IncomingHit.Taken <= 0 ? 0
      : Mathf.Max(0, DefenseExperienceSettings.HitExperience.Value);
  }

  /// <summary>
  /// Takes the square root of damage over HitSizeDamage and clamps it between the floor and the
  /// cap. For example, with a divisor of 25, 100 damage gives sqrt(4) = 2. The divisor is at least
  /// 1, negative damage counts as 0, and the cap is raised to the floor if it is set lower.
  /// </summary>
  public static float Size(float damage)
  {
    var sizing = Mathf.Max(1, DefenseExperienceSettings.HitSizeDamage.Value);
    var floor = Mathf.Max(0, DefenseExperienceSettings.MinHitSize.Value);
    var cap = Mathf.Max(floor, DefenseExperienceSettings.MaxHitSize.Value);

    return Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0, damage) / sizing), floor, cap);
  }
}

/// <summary>Adds adrenaline faster as a defender.</summary>
[HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.AddAdrenaline))]
public static class AdrenalinePerk
{
  /// <summary>
  /// Runs only while an incoming hit is active for the local player. With a share of 0.25, a gain
  /// of 4 becomes 5 and a loss of 4 becomes 3. A share of 1 or more cancels losses entirely.
  /// </summary>
  [HarmonyLib.HarmonyPrefix]
  static void Prefix(Player __instance, ref float v)
  {
    if (!IncomingHit.Active || !DefenseSkill.IsLocal(__instance))
      return;

    var amount = DefenseSkill.LocalShare(DefenseGuardSettings.Adrenaline.Value);

    v *= v > 0 ? 1 + amount : 1 - Mathf.Clamp01(amount);
  }
}

/// <summary>
/// Whether the player is low enough on health for the desperation bonus.
/// Queried where it is applied rather than tracked as a state, since the
/// point it matters is only ever this instant.
/// </summary>
public static class Desperation
{
  public static bool Holds(Player player)
  {
    // The setting is a percent, so 30 gives 0.3. A player at 25 of 100 health qualifies, but one
    // at exactly 30 does not, because the test is strictly less than. Zero health never qualifies.
    var threshold = DefenseGuardSettings.DesperationHealth.Value / 100f;

    if (player == null || threshold <= 0 || DefenseGuardSettings.DesperationMultiplier.Value <= 1)
      return false;

    // Awarded with the reduction, so it stops being a bonus once that runs out.
    if (DefenseSkill.LocalShare(DefenseSettings.DamageReduction.Value) <= 0)
      return false;

    var max = player.GetMaxHealth();
    return max > 0 && player.GetHealth() > 0 && player.GetHealth() / max < threshold;
  }
}

public static class ShieldBash
{
  public static void OnBlock(Character attacker, HitData hit)
  {
    // Only non-player attackers that stagger when blocked, and are not already staggering, can be
    // bashed.
    if (attacker == null || attacker.IsPlayer() || !attacker.m_staggerWhenBlocked || attacker.IsStaggering())
      return;

    // The share acts as a probability against Random.value. For example, 0.2 bashes about one
    // block in five, and 0 never bashes.
    if (UnityEngine.Random.value >= DefenseSkill.LocalShare(DefenseGuardSettings.BashChance.Value))
      return;

    // Staggers the attacker along the reverse of the blocked hit's direction.
    attacker.Stagger(-hit.m_dir);

    DefenseCallout.Show(attacker.GetTopPoint(), SagaText.Text("gs_f03e7eabeab30d55"));
  }
}

public static class StandFirm
{
  public static void OnBlock(HitData hit)
  {
    // With a share of 0.3, 70% of the push force is kept. The clamp stops the force from being
    // reversed or increased.
    hit.m_pushForce *= 1 - Mathf.Clamp01(DefenseSkill.LocalShare(DefenseGuardSettings.Knockback.Value));
  }
}

/// <summary>
/// Pierce returned to the attacker on a blocked swing: a share of the damage the block
/// stopped. The attacker's own damage reduction still applies.
/// </summary>
public static class Thorns
{
  /// <summary>
  /// Reflections below half a point of damage are dropped.
  /// </summary>
  const float Smallest = 0.5f;

  public static void OnBlock(Player player, Character attacker, HitData hit, float stopped)
  {
    // Ranged hits, self-hits and dead attackers return nothing.
    if (attacker == null || attacker == player || attacker.IsDead() || hit.m_ranged)
      return;

    // For example, 40 damage stopped with a share of 0.1 sends 4 pierce back.
    var reflect = stopped * DefenseSkill.LocalShare(DefenseGuardSettings.Thorns.Value);

    if (reflect < Smallest)
      return;

    attacker.Damage(Back(player, attacker, reflect));
  }

  /// <summary>
  /// An unblockable, undodgeable pierce hit from the player.
  /// </summary>
  static HitData Back(Player player, Character attacker, float damage)
  {
    var hit = new HitData();

    hit.m_damage.m_pierce = damage;
    hit.m_point = attacker.GetCenterPoint();
    // The direction points from the player to the attacker, so the returned hit travels away from
    // the player.
    hit.m_dir = (attacker.transform.position - player.transform.position).normalized;
    hit.m_blockable = false;
    hit.m_dodgeable = false;
    hit.m_hitType = HitData.HitType.PlayerHit;
    hit.SetAttacker(player);

    return hit;
  }
}

public static class Hardened
{
  /// <summary>
  /// Expiry is read through Stacks rather than by clearing these fields. Reset is the only place
  /// that zeroes them.
  /// </summary>
  static int stacks;
  static float until = float.NegativeInfinity;

  public static void Reset()
  {
    stacks = 0;
    until = float.NegativeInfinity;
  }

  /// <summary>
  /// Once the expiry time has passed, this returns 0 while the stored count stays unchanged.
  /// </summary>
  public static int Stacks => Time.time > until ? 0 : stacks;
  public static float Remaining => Stacks <= 0 ? 0 : until - Time.time;

  public static float Reduction()
  {
    // This is not clamped. For example, 3 stacks at 5 per stack give 0.15.
    return Stacks * Mathf.Max(0, DefenseMilestoneSettings.HardenedPerStack.Value) / 100f;
  }

  public static void AddStack()
  {
    if (!DefenseSkill.LocalReached(DefenseMilestoneSettings.HardenedLevel.Value))
      return;

    // Adding a stack after expiry starts again from 0, since Stacks already reads 0. Each add also
    // renews the duration for all stacks. The cap is at least 1.
    stacks = Mathf.Min(Stacks + 1, Mathf.Max(1, DefenseMilestoneSettings.HardenedMaxStacks.Value));
    until = Time.time + DefenseMilestoneSettings.HardenedDuration.Value;

    // Called after both fields change, so the refresh sees the new count.
    DefenseEffects.Refresh();
  }
}

public static class ShieldWall
{
  public static float Reduction(Player player)
  {
    return Sheltered(player) ? Mathf.Clamp01(DefenseMilestoneSettings.ShieldWallReduction.Value / 100f) : 0;
  }

  /// <summary>
  /// True when any other player shelters this one.
  /// </summary>
  public static bool Sheltered(Player player)
  {
    if (!DefenseSkill.Active || player == null)
      return false;

    foreach (var other in Player.GetAllPlayers())
    {
      if (other != player && Shelters(other, player))
        return true;
    }

    return false;
  }

  static bool Shelters(Player blocker, Player sheltered)
  {
    // The blocker must be alive, blocking and holding a shield, and must have reached the
    // shield-wall level.
    if (blocker == null || blocker.IsDead() || !blocker.IsBlocking() || !HoldsShield(blocker))
      return false;

    if (!DefenseSkill.Reached(DefenseSkill.Of(blocker), DefenseMilestoneSettings.ShieldWallLevel.Value))
      return false;

    var offset =  sheltered.transform.position - blocker.transform.position;
    // The height difference is ignored, so only horizontal distance counts.
    offset.y = 0;

    var radius = DefenseMilestoneSettings.ShieldWallRadius.Value;

    // The sheltered player must be within the radius and behind the blocker's facing. For example,
    // a blocker at the origin facing +z with a player at (0,0,-2) and radius 3 gives a square
    // distance of 4, which is at most 9, and a dot product of -2. That player is sheltered.
    return offset.sqrMagnitude <= radius * radius
      && Vector3.Dot(blocker.transform.forward, offset) < 0;
  }

  static bool HoldsShield(Player player)
  {
    // Resolves the visible left-hand item hash to a prefab through ObjectDB. A hash of 0 counts as
    // no item.
    var visEquipment = player.m_visEquipment;

    if (visEquipment == null || visEquipment.m_currentLeftItemHash == 0 || ObjectDB.instance == null)
      return false;

    var item = ObjectDB.instance.GetItemPrefab(visEquipment.m_currentLeftItemHash);
    var drop = item != null ? item.GetComponent<ItemDrop>() : null;

    return drop != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
  }
}

/// <summary>Parry window, in seconds, for the local player.</summary>
public static class ParryWindow
{
  public static float Local()
  {
    // The bonus is added on top of the game's own parry window and is zero while the skill is
    // inactive.
    var bonus = DefenseSkill.Active
      ? Mathf.Max(0, DefenseSettings.ParryWindow.Value) * DefenseSkill.Factor(DefenseSkill.Local())
      : 0;

    return DefenseRules.GameParryWindow + bonus;
  }
}

/// <summary>More poise: fewer interrupts and stagger.</summary>
[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.GetStaggerTreshold))]
public static class Poise
{
  [HarmonyLib.HarmonyPostfix]
  static void Postfix(Character __instance, ref float __result)
  {
    if (DefenseSkill.IsLocal(__instance))
      __result *= 1 + DefenseSkill.LocalShare(DefenseSettings.Poise.Value);
  }
}

public static class StaminaPerks
{
  /// <summary>Blocking stamina.</summary>
  [HarmonyLib.HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyBlockStaminaUsage))]
  static class Block
  {
    [HarmonyLib.HarmonyPostfix]
    static void Postfix(SEMan __instance, ref float staminaUse)
    {
      // Changes only stamina used during a block, only positive usage, and only for the local
      // player.
      if (BlockHooks.InBlock && staminaUse > 0 && DefenseSkill.IsLocal(__instance.m_character))
        staminaUse *= 1 - Mathf.Clamp01(DefenseSkill.LocalShare(DefenseSettings.BlockStamina.Value));
    }
  }

  /// <summary>Dodge stamina.</summary>
  [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.GetDodgeStaminaUse))]
  static class Dodge
  {
    [HarmonyLib.HarmonyPostfix]
    static void Postfix(Player __instance, ref float __result)
    {
      // With a share of 0.2, dodging costs 80% of its stamina. A share of 1 or more makes dodging
      // free.
      if (DefenseSkill.IsLocal(__instance))
        __result *= 1 - Mathf.Clamp01(DefenseSkill.LocalShare(DefenseSettings.DodgeStamina.Value));
    }
  }
}

/// <summary>More health, delivered through the eating path vanilla already has.</summary>
[HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
public static class Vitality
{
  /// <summary>
  /// Max health is clamped against vanilla's tables after prefixes, so the bonus is
  /// added with it rather than before; a Prefix that raised hp still lost the race.
  /// </summary>
  [HarmonyLib.HarmonyPostfix]
  [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Low)]
  static void Postfix(Player __instance, ref float hp)
  {
    if (!DefenseSkill.Active || !DefenseSkill.IsLocal(__instance))
      return;

    var level = DefenseSkill.Local();

    // Food health is the hp above base. For example, with a base of 25 and an hp of 85, food is
    // 60, and a share of 0.1 adds 6. The flat BonusHealth is then added.
    var food = Mathf.Max(0, hp - __instance.m_baseHP);
    hp += food * DefenseSkill.Share(DefenseSettings.FoodHealth.Value, level);
    hp += BonusHealth(level);
  }

  /// <summary>
  /// A negative setting gives no bonus.
  /// </summary>
  public static float BonusHealth(float level)
  {
    return Mathf.Max(0, DefenseSettings.MaxHealth.Value) * DefenseSkill.Factor(level);
  }
}
