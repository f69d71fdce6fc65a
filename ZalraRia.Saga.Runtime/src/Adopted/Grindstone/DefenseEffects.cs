using ZalraRia.Saga.Skills;
using UnityEngine;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

/// <summary>Status icons on the local player for the Defense states the perks hold.</summary>
public static class DefenseEffects
{
  const string HardenedName = "SagaDefense_Hardened";
  static readonly int hardenedHash = HardenedName.GetStableHashCode();
  static DefenseStatus hardened;
  static float sinceRefresh;

  public static void Tick(float dt)
  {
    // Twice a second is enough for an icon that ends with its state.
    sinceRefresh += dt;
    if (sinceRefresh < 0.5f)
      return;

    sinceRefresh = 0;
    Refresh();
  }

  /// <summary>Adds the Hardened effect while stacks are held, and removes it once they are gone.</summary>
  public static void Refresh()
  {
    var player = Player.m_localPlayer;
    if (player == null)
      return;

    var seman = player.GetSEMan();
    if (!DefenseSkill.Active || Hardened.Stacks <= 0)
    {
      seman.RemoveStatusEffect(hardenedHash);
      return;
    }

    if (seman.GetStatusEffect(hardenedHash) != null)
      return;

    if (hardened == null)
    {
      hardened = ScriptableObject.CreateInstance<DefenseStatus>();
      hardened.name = HardenedName;
      hardened.m_name = SagaText.Text("skill_defense");
      hardened.m_icon = DefenseIcon.Find();
      hardened.m_ttl = 0;
      hardened.Showing = () => DefenseSkill.Active && Hardened.Stacks > 0;
      // Stacks and seconds left, e.g. "3x 7s".
      hardened.Label = () => Hardened.Stacks + "x " + Mathf.CeilToInt(Hardened.Remaining) + "s";
    }

    seman.AddStatusEffect(hardened);
  }

  /// <summary>Removes the effects from the player they were shown on.</summary>
  public static void Shutdown(Player player)
  {
    if (player != null)
      player.GetSEMan().RemoveStatusEffect(hardenedHash);

    if (hardened != null)
      Object.Destroy(hardened);
    hardened = null;
    sinceRefresh = 0;
  }
}

/// <summary>Out-of-combat regeneration: a share of max health every interval without damage.</summary>
public static class Recovery
{
  static float lastHurt = float.NegativeInfinity;
  static float sinceHeal;

  /// <summary>The local player took damage: combat starts again.</summary>
  public static void Hurt()
  {
    lastHurt = Time.time;
  }

  public static void Reset()
  {
    lastHurt = float.NegativeInfinity;
    sinceHeal = 0;
  }

  public static void Tick(Player player, float dt)
  {
    if (!DefenseSkill.Active || player.IsDead())
      return;

    sinceHeal += dt;
    if (sinceHeal < DefenseSettings.RegenerationInterval.Value)
      return;

    sinceHeal = 0;
    var values = new DefenseValues { RegenerationAt100 = DefenseSettings.Regeneration.Value };
    var outOfCombat = Time.time - lastHurt >= DefenseSettings.OutOfCombatDelay.Value;
    // Effects that change the game's health regeneration change this one alike.
    var multiplier = 1f;
    player.GetSEMan().ModifyHealthRegen(ref multiplier);
    var heal = DefenseRules.RegenerationHeal(values, DefenseSkill.Of(player), player.GetMaxHealth(), multiplier, outOfCombat);

    if (heal > 0 && player.GetHealth() < player.GetMaxHealth())
      player.Heal(heal, true);
  }
}

/// <summary>Riposte is not part of this code base beyond its reset.</summary>
public static class Riposte
{
  public static void Reset()
  {
  }
}

/// <summary>Last Stand is not part of this code base beyond its reset.</summary>
public static class LastStand
{
  public static void Reset()
  {
  }
}
