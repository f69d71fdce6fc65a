/*
 * Keeps a per-skill recovery history for the local player, stores it in the player's custom data,
 * and scales incoming skill experience by a rate computed from that history. Take binds the
 * history lazily to one player and loads it through import aliases from the skill registry. A
 * failed load marks that player as rejected instead of retrying. Tick registers one experience
 * provider per vanilla and registry skill id whenever the registry revision changes. The Harmony
 * patches record levels on level-up, on cheats and before death loss, and they clear entries on
 * skill or character reset. Every change is saved back at once.
 */
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Progression;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using System;
using System.Linq;

namespace ZalraRia.Saga.Runtime;
using Skills = global::Skills;

public static class RecoveryXp
{
    /// <summary>
    /// Holds the experience providers registered by Tick; Reconcile replaces them when the set of
    /// skill ids changes.
    /// </summary>
    static readonly RecoveryProviders providers = new();
    /// <summary>
    /// The history only belongs to the player held in owner; Take reloads it whenever a different
    /// player becomes local.
    /// </summary>
    static SkillRecovery history = new();
    static Player? owner;
    /// <summary>
    /// Player whose history failed to load; Take returns false for it until Tick sees no local
    /// player or Shutdown clears it, which avoids reporting the same error on every call.
    /// </summary>
    static Player? rejected;
    /// <summary>
    /// -1 marks the providers as not yet reconciled; Shutdown sets it back, so the next Tick
    /// registers the providers again.
    /// </summary>
    static long revision = -1;

    static bool Local(Player? player) => player != null && player == Player.m_localPlayer;
    /// <summary>
    /// Compares by reference against the local player's Skills instance, so only the local player's
    /// skill patches act.
    /// </summary>
    static bool Local(Skills skills) => Player.m_localPlayer != null && ReferenceEquals(skills, Player.m_localPlayer.GetSkills());
    static void Save(Player player) => player.m_customData["saga.best_levels"] = history.Save();

    /// <summary>
    /// Returns true only for the local player with a loaded history; for the current owner it
    /// returns at once without reloading.
    /// </summary>
    public static bool Take(Player? player)
    {
        if (!Local(player) || rejected == player) return false;
        if (owner == player) return true;
        try
        {
            // Maps each imported identity's id to the registry skill that imports it. If two
            // definitions claim the same identity with different ids, the load throws; a repeat by
            // the same definition is allowed.
            Dictionary<int, int> aliases = new();
            foreach (SkillDefinition definition in CyribexSkills.Registry.All)
                foreach (string identity in definition.ImportFrom)
                {
                    int old = SkillId.FromIdentity(identity).Value;
                    if (aliases.TryGetValue(old, out int seen) && seen != definition.Id.Value)
                        throw new InvalidOperationException("Ambiguous recovery history alias.");
                    aliases[old] = definition.Id.Value;
                }
            // Passes the current levels keyed by integer skill id, so the loader can take live
            // levels into account next to the stored best levels.
            history = SkillRecovery.Load(player!.m_customData, Enumerable.Select(player.GetSkills().m_skillData, p => new KeyValuePair<int, float>((int)p.Key, p.Value.m_level)), aliases);
            owner = player; rejected = null;
            return true;
        }
        catch (Exception ex)
        {
            // Clearing owner here keeps the previous player's history from being used for this
            // actor.
            rejected = player; owner = null;
            NativeSaga.Report(ex, "recovery history preserved; recovery disabled for this actor");
            return false;
        }
    }

    public static void NoteCurrent(Player? player)
    {
        // Notes every current level but saves only once, and only if at least one note reported a
        // change.
        if (!Take(player)) return;
        bool changed = false;
        foreach (KeyValuePair<Skills.SkillType, Skills.Skill> pair in player!.GetSkills().m_skillData)
            changed |= history.Note((int)pair.Key, pair.Value.m_level);
        if (changed) Save(player);
    }

    /// <summary>
    /// Skills the player has not learned count as level 0.
    /// </summary>
    static float Base(Skills skills, int id) => skills.m_skillData.TryGetValue((Skills.SkillType)id, out var skill) ? skill.m_level : 0;
    public static float Rate(Player? player, Skills.SkillType type)
    {
        // A rate of 1 leaves the experience unchanged when no history is available.
        if (!Take(player)) return 1;
        Skills skills = player!.GetSkills();
        // With weapon switching active and a weapon skill being trained, this becomes the highest
        // SkillRecovery.Base value over all weapon skills; otherwise it stays 0.
        int weaponReference = 0;
        bool weaponScope = NativeSaga.Active("weaponmastery") && Plugin.Settings.Get(SagaSettings.Progression.WeaponSwitch);
        if (weaponScope && SkillRecovery.IsWeapon((int)type))
            foreach (KeyValuePair<Skills.SkillType, Skills.Skill> pair in skills.m_skillData)
                if (SkillRecovery.IsWeapon((int)pair.Key))
                    weaponReference = Math.Max(weaponReference, SkillRecovery.Base(pair.Value.m_level));
        return history.Rate((int)type, Base(skills, (int)type), weaponReference, NativeSaga.Active("catchup") && Plugin.Settings.Get(SagaSettings.Progression.CatchUp), weaponScope);
    }

    static float Scale(Player? player, int id, float factor)
    {
        Skills.SkillType type = (Skills.SkillType)id;
        // Gathering skills first pass through their own scaling, then through the recovery rate;
        // for a factor of 1 and a rate of 1.5 the result is 1.5.
        if (type == Skills.SkillType.WoodCutting) factor = SwingScope.ScaleFor(player!, factor);
        else if (type == Skills.SkillType.Pickaxes) factor = MineSwing.ScaleFor(player!, factor);
        else if (type == Skills.SkillType.Fishing) factor = FloatScope.ScaleFor(player!, factor);
        else if (type == ForagingSkill.Type) factor = ForageXp.ScaleFor(player!, factor);
        return factor * Rate(player, type);
    }

    public static void Tick()
    {
        long current = CyribexSkills.Registry.Revision;
        if (revision != current)
        {
            // Takes every vanilla SkillType except None and 999, then adds each registry skill id;
            // each provider captures its own id for Scale.
            IEnumerable<int> ids = ((Skills.SkillType[])Enum.GetValues(typeof(Skills.SkillType))).Where(t => t != Skills.SkillType.None && (int)t != 999).Select(t => (int)t).Concat(CyribexSkills.Registry.All.Select(d => d.Id.Value));
            providers.Reconcile(ids, id => CyribexSkills.RegisterExperience(Plugin.Guid, (Skills.SkillType)id, (player, factor) => Scale(player, id, factor)));
            revision = current;
        }
        Player? local = Player.m_localPlayer;
        if (local != null) Take(local);
        else { owner = null; rejected = null; }
    }

    public static void Shutdown()
    {
        // Resets the history to empty as well, so no levels carry over into a later session.
        providers.Dispose(); revision = -1; owner = null; rejected = null; history = new();
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    static class Spawn
    {
        static void Postfix(Player __instance) { if (Local(__instance)) Take(__instance); }
    }

    [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
    static class LevelUp
    {
        static void Postfix(Player __instance, Skills.SkillType skill, float level) { if (!Take(__instance)) return; if (history.Note((int)skill, level)) Save(__instance); }
    }

    [HarmonyPatch(typeof(Skills), "CheatRaiseSkill")]
    static class Cheat
    {
        /// <summary>
        /// Last priority records the levels after other postfixes have also raised them.
        /// </summary>
        [HarmonyPriority(Priority.Last)] static void Postfix(Skills __instance) { if (Local(__instance)) NoteCurrent(Player.m_localPlayer); }
    }

    [HarmonyPatch(typeof(Skills), "LowerAllSkills")]
    static class BeforeLoss
    {
        /// <summary>
        /// Runs before the death loss is applied, so the best levels still hold the pre-death
        /// values.
        /// </summary>
        static void Prefix(Skills __instance) { if (Local(__instance)) NoteCurrent(Player.m_localPlayer); }
    }

    [HarmonyPatch(typeof(Skills), "ResetSkill")]
    static class Reset
    {
        static void Postfix(Skills __instance, Skills.SkillType skillType)
        {
            if (!Local(__instance)) return;
            Player player = Player.m_localPlayer;
            if (!Take(player)) return;
            // Dropping the entry means the reset skill gets no recovery bonus for its old level.
            history.Forget((int)skillType);
            Save(player);
        }
    }

    [HarmonyPatch(typeof(Player), "ResetCharacter")]
    static class ResetCharacter
    {
        static void Postfix(Player __instance) { if (!Take(__instance)) return; history.ForgetAll(); Save(__instance); }
    }
}
