using System;
using System.Collections.Generic;
using HarmonyLib;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using ZalraRia.Saga.Skills;

namespace ZalraRia.Saga.Runtime
{
  using Skills = global::Skills;

  /// <summary>
  /// Weapon Affinity's melee edges, unlocked at level 50 for each weapon family,
  /// and the skill page lines that show them.
  /// </summary>
  public static class NativeMelee
  {
    /// <summary>
    /// The player the axe chain was last kept for; a change of local player clears the chain.
    /// </summary>
    private static Player actor;

    private static bool Active(Player player)
    {
      return NativeDodging.Owned(player) && NativeSaga.Active("weaponmastery");
    }

    public static void Tick()
    {
      Player player = Player.m_localPlayer;
      // Clears the axe chain when the local player changes or the tree is inactive, so chain
      // positions never carry over to another player or a later session.
      if (!ReferenceEquals(actor, player) || !Active(player)) { axes.Reset(); actor = player; }
    }

    public static void Shutdown()
    {
      // Clearing actor too makes the next Tick treat any player as new and reset again.
      axes.Reset();
      actor = null;
    }

    // Localization keys of the melee families, under the "melee_" prefix.
    private static string Key(Skills.SkillType skill)
    {
      // Only these seven families have melee edges; any other skill gives null, which callers
      // treat as "no page line" and "no effect".
      switch (skill)
      {
        case Skills.SkillType.Swords: return "melee_swords";
        case Skills.SkillType.Knives: return "melee_knives";
        case Skills.SkillType.Clubs: return "melee_clubs";
        case Skills.SkillType.Polearms: return "melee_polearms";
        case Skills.SkillType.Spears: return "melee_spears";
        case Skills.SkillType.Axes: return "melee_axes";
        case Skills.SkillType.Unarmed: return "melee_unarmed";
        default: return null;
      }
    }

    public static void Page(Player player, Skills.SkillType skill, List<SkillPageLine> result)
    {
      string line = Key(skill);
      // Non-melee skills and an inactive tree add nothing to the page.
      if (line == null || !Active(player)) return;

      bool open = CyribexSkills.EffectiveLevel(player, skill) >= 50f;
      // Below level 50 the line is greyed and followed by the level requirement; at 50 or more it
      // shows plain.
      result.Add(new SkillPageLine((open ? "" : "<color=#888888>") + SagaText.Text(line)
                                   + (open ? "" : "  " + SagaText.Format("level_required", 50f) + "</color>")));
    }

    /// <summary>
    /// The axe's chain position, kept per target across swings.
    /// </summary>
    private static readonly AxeChain axes = new AxeChain();

    [HarmonyPatch(typeof(Character), "Damage")]
    private static class Outgoing
    {
      /// <summary>
      /// Running last lets the multipliers here act on damage that earlier prefixes have already
      /// adjusted.
      /// </summary>
      [HarmonyPriority(Priority.Last)]
      private static void Prefix(Character __instance, HitData hit)
      {
        Player player = Player.m_localPlayer;
        // Only hits the local player deals to someone else count; self-damage and other attackers'
        // hits pass untouched.
        if (hit == null || !NativeDodging.Owned(player) || ReferenceEquals(__instance, player)
            || hit.GetAttacker() != player)
          return;

        // The sneak and dodging riders run before the weapon tree's own gate.
        NativeSneak.OnHit(player, __instance, hit);
        NativeDodging.OnHit(player, hit);

        // This gate comes after the riders, so sneak and dodging still apply when the weapon tree
        // is off.
        if (!NativeMelee.Active(player)) return;
        // Edges need level 50 in the hit's own skill; a weapon outside the seven families gets
        // none.
        if (Key(hit.m_skill) == null || CyribexSkills.EffectiveLevel(player, hit.m_skill) < 50f) return;

        switch (hit.m_skill)
        {
          case Skills.SkillType.Swords:
            // The sword's share depends on whether the target is staggering at the moment of the
            // hit.
            hit.ApplyModifier(MeleeRules.SwordShare(__instance.IsStaggering()));
            break;

          case Skills.SkillType.Knives:
            // Knife poison is derived from the hit's total, chop and pickaxe damage and added on
            // top of any poison already there.
            hit.m_damage.m_poison += MeleeRules.KnifePoison(hit.m_damage.GetTotalDamage(),
                                                             hit.m_damage.m_chop, hit.m_damage.m_pickaxe);
            break;

          case Skills.SkillType.Clubs:
            hit.m_staggerMultiplier = MeleeRules.ClubStagger(hit.m_staggerMultiplier);
            break;

          case Skills.SkillType.Polearms:
            hit.m_pushForce = MeleeRules.PolearmPush(hit.m_pushForce);
            break;

          case Skills.SkillType.Spears:
            hit.ApplyModifier(MeleeRules.SpearShare(hit.m_ranged));
            break;

          case Skills.SkillType.Axes:
            // Chains are keyed by the target's instance id, so each target keeps its own position;
            // the time lets the chain judge the gap between swings.
            hit.ApplyModifier(NativeMelee.axes.Hit(__instance.GetInstanceID(), UnityEngine.Time.time));
            break;

          case Skills.SkillType.Unarmed:
            // Unarmed hits at 50 or more always deal one and a half times their damage, e.g. 20
            // becomes 30.
            hit.ApplyModifier(1.5f);
            break;
        }
      }
    }
  }
  /// <summary>
  /// Ranged: bows may spare the arrow a shot takes; steady reload keeps a
  /// crossbow's reload progress; elemental magic adds Eitr regeneration while
  /// its weapon is in hand; blood magic lowers the health cost of its casts and
  /// trains on damage its shields absorb.
  /// </summary>
  public static class NativeRanged
  {
    // Armed by the bow's shot and dropped when that call ends.
    private static bool sparing;

    private static bool Active(Player player)
    {
      return NativeDodging.Owned(player) && NativeSaga.Active("weaponmastery");
    }

    private static float Level(Player player, Skills.SkillType skill)
    {
      return CyribexSkills.EffectiveLevel(player, skill);
    }

    private static bool Trains(ItemDrop.ItemData item, Skills.SkillType skill)
    {
      return item != null && item.m_shared != null && item.m_shared.m_skillType == skill;
    }

    public static void Page(Player player, Skills.SkillType type, List<SkillPageLine> result)
    {
      if (!Active(player)) return;

      float level = Level(player, type);
      if (type == Skills.SkillType.Bows)
        result.Add(new SkillPageLine(SagaText.Format("ranged_bow_recover", 25)));
      else if (type == Skills.SkillType.Crossbows)
        result.Add(new SkillPageLine(SagaText.Text(level >= 50f ? "ranged_steady_reload" : "ranged_steady_reload_locked")));
      else if (type == Skills.SkillType.ElementalMagic)
        result.Add(new SkillPageLine(SagaText.Format("ranged_eitr_regen", 25)));
      else if (type == Skills.SkillType.BloodMagic)
      {
        result.Add(new SkillPageLine(SagaText.Format("ranged_blood_cost", 25)));
        result.Add(new SkillPageLine(SagaText.Text("ranged_shield_xp")));
      }
    }

    /// <summary>
    /// Steady reload's memo of a crossbow's reload progress when its queue is cleared.
    /// </summary>
    private static readonly ReloadMemo reloadMemo = new ReloadMemo();

    /// <summary>
    /// Who cast each shield, recorded when the shield is handed its attacker.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SE_Shield, CasterRef> casters
      = new System.Runtime.CompilerServices.ConditionalWeakTable<SE_Shield, CasterRef>();

    private sealed class CasterRef { public ZDOID Id; }

    /// <summary>
    /// A bow shot's ammunition use — the roll decides whether the arrow is spared.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "UseAmmo")]
    private static class BowShot
    {
      /// <summary>
      /// Arms the spare flag only for a bow shot by an active player; the next ammo removal in this
      /// call then sees it.
      /// </summary>
      [HarmonyPrefix]
      private static void Prefix(Attack __instance)
      {
        Player player = __instance.m_character as Player;
        if (player != null && Active(player) && Trains(__instance.m_weapon, Skills.SkillType.Bows))
          sparing = RangedRules.FreeArrow(Level(player, Skills.SkillType.Bows),
            UnityEngine.Random.value);
      }

      /// <summary>
      /// A finalizer runs even when UseAmmo throws, so the flag cannot leak into a later, unrelated
      /// RemoveItem.
      /// </summary>
      [HarmonyFinalizer]
      private static void Finalizer()
      {
        sparing = false;  // scoped to the one call — no path leaves this set
      }
    }

    [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
    private static class BowTaken
    {
      [HarmonyPrefix]
      private static bool Prefix(ref bool __result)
      {
        // Any RemoveItem with the flag clear, including every call outside a bow shot, runs as
        // normal.
        if (!sparing) return true;
        // Cleared at once so only the first removal of the shot is spared.
        sparing = false;
        __result = true;  // the shot goes on as if the arrow had been removed
        return false;
      }
    }

    [HarmonyPatch(typeof(Player), "ClearActionQueue")]
    private static class CrossbowCleared
    {
      [HarmonyPrefix]
      private static void Prefix(Player __instance)
      {
        // Only the first queued reload is read; its progress is remembered before the queue is
        // emptied and lost.
        if (!Active(__instance) || __instance.m_actionQueue.Count == 0) return;
        Player.MinorActionData pending = null;
        for (int i = 0; i < __instance.m_actionQueue.Count; i++)
          if (__instance.m_actionQueue[i].m_type == Player.MinorActionData.ActionType.Reload)
          { pending = __instance.m_actionQueue[i]; break; }
        // A reload with no elapsed time has nothing worth keeping, and only crossbow reloads are
        // remembered.
        if (pending != null && pending.m_time > 0f && Trains(pending.m_item, Skills.SkillType.Crossbows))
          reloadMemo.Remember(pending.m_item, pending.m_time, UnityEngine.Time.time,
            Level(__instance, Skills.SkillType.Crossbows), true);
      }
    }

    [HarmonyPatch(typeof(Player), "QueueReloadAction")]
    private static class CrossbowQueued
    {
      [HarmonyPostfix]
      private static void Postfix(Player __instance)
      {
        // Without a remembered reload there is nothing to restore, so the new reload starts from
        // scratch.
        if (!reloadMemo.HasValue || !Active(__instance)) return;
        Player.MinorActionData reload = null;
        for (int i = 0; i < __instance.m_actionQueue.Count; i++)
          if (__instance.m_actionQueue[i].m_type == Player.MinorActionData.ActionType.Reload)
          { reload = __instance.m_actionQueue[i]; break; }
        // The fresh reload's start time is replaced by one the memo derives from the kept
        // progress, its duration and the current time.
        if (reload != null)
          reload.m_time = reloadMemo.Resume(reload.m_item, reload.m_time, reload.m_duration, UnityEngine.Time.time,
                                            Level(__instance, Skills.SkillType.Crossbows), true);
      }
    }

    /// <summary>
    /// Eitr regeneration while an elemental magic weapon is in hand.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen")]
    private static class ElementalRegen
    {
      [HarmonyPrefix]
      private static void Prefix(SEMan __instance, ref float eitrMultiplier)
      {
        Player player = __instance.m_character as Player;
        // The extra regeneration applies only while the weapon in hand trains elemental magic.
        if (player != null && Active(player)
            && Trains(player.GetCurrentWeapon(), Skills.SkillType.ElementalMagic))
          eitrMultiplier += RangedRules.ExtraEitrRegen(Level(player, Skills.SkillType.ElementalMagic), true);
      }
    }

    /// <summary>
    /// Blood magic: the health cost of an attack made with a blood magic weapon.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "GetAttackHealth")]
    private static class BloodHealthCost
    {
      [HarmonyPostfix]
      private static void Postfix(Attack __instance, ref float __result)
      {
        // Attacks with no health cost are left alone, so the reduction never turns a free attack
        // into a cost.
        if (__result <= 0f) return;
        Player player = __instance.m_character as Player;
        if (player != null && Active(player)
            && Trains(__instance.m_weapon, Skills.SkillType.BloodMagic))
          __result = RangedRules.BloodHealthCost(__result, Level(player, Skills.SkillType.BloodMagic), true);
      }
    }

    [HarmonyPatch(typeof(StatusEffect), "SetAttacker")]
    private static class ShieldHanded
    {
      [HarmonyPostfix]
      private static void Postfix(StatusEffect __instance, Character attacker)
      {
        // Only shields are tracked; other status effects ignore their attacker here.
        SE_Shield shield = __instance as SE_Shield;
        if (shield == null) return;
        Player player = attacker as Player;
        // The caster is kept by network id in a weak table, so the entry dies with the shield and
        // a respawned player still matches by id.
        if (player != null && Active(player))
          casters.GetOrCreateValue(shield).Id = player.GetZDOID();
      }
    }

    /// <summary>
    /// Damage a shield absorbs from a non-player, untamed attacker trains the
    /// local player who cast it in blood magic, capped per hit.
    /// </summary>
    [HarmonyPatch(typeof(SE_Shield), "OnDamaged")]
    private static class ShieldAbsorb
    {
      [HarmonyPrefix]
      private static void Prefix(SE_Shield __instance, HitData hit, Character attacker)
      {
        // Hits from players, tamed creatures or the shielded character itself give no training.
        if (hit == null || attacker == null || attacker.IsPlayer() || attacker.IsTamed()
            || ReferenceEquals(attacker, __instance.m_character)) return;
        CasterRef caster;
        if (!casters.TryGetValue(__instance, out caster) || caster.Id.IsNone()) return;

        // Absorbed damage is capped by what the shield has left, e.g. a 30-point hit on a shield
        // with 10 left counts as 10.
        float absorbed = UnityEngine.Mathf.Min(hit.GetTotalDamage(),
                                               __instance.m_totalAbsorbDamage - __instance.m_damage);
        // An exhausted shield, or a hit with no damage, trains nothing.
        if (absorbed <= 0f) return;

        Player player = Player.m_localPlayer;
        // Training goes only to the caster if that caster is this client's live player; the gain
        // is absorbed/40 capped at 2, e.g. 60 absorbed gives 1.5.
        if (player != null && player.GetZDOID() == caster.Id && Active(player)
            && !player.IsDead())
          player.RaiseSkill(Skills.SkillType.BloodMagic,
            UnityEngine.Mathf.Min(absorbed / 40f, 2f));
      }
    }

  }
}
