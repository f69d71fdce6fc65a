/*
 * Describes each skill the saga tracks and looks the descriptors up. SagaSkills keeps one fixed
 * table of six SkillInfo entries, and All exposes that same array read-only. Get finds an entry by
 * its SagaSkill value and TryGetByType finds one by its numeric game type; both scan the table in
 * order. Each SkillInfo derives its custom flag, publish key, import type and text key from its
 * Identity and ImportFrom strings, so those strings must not be null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Saga.Integration;

namespace ZalraRia.Saga.Skills
{
    /// <summary>A skill's descriptor.</summary>
    public sealed class SkillInfo
    {
        internal SkillInfo(
            SagaSkill skill,
            string name,
            int gameType,
            string identity,
            string importFrom,
            SagaModule module,
            string icon,
            string description)
        {
            Skill = skill;
            Name = name;
            GameType = gameType;
            Identity = identity;
            ImportFrom = importFrom;
            Module = module;
            IconResource = icon;
            Description = description;
        }

        public SagaSkill Skill { get; }
        public string Name { get; }
        public int GameType { get; }
        /// <summary>
        /// An empty identity marks a native skill and any other a custom one; reading Length throws
        /// if Identity is null.
        /// </summary>
        public bool IsCustom => Identity.Length > 0;
        public string Identity { get; }
        /// <summary>
        /// For example, "meadworks_defense" gives "meadworks_defense_level"; a native skill gives
        /// "".
        /// </summary>
        public string PublishKey => IsCustom ? Identity + "_level" : "";

        /// <summary>The skill identity a custom skill imports from, or empty.</summary>
        public string ImportFrom { get; }

        /// <summary>
        /// The import source is hashed with its sign bit cleared, so the result is never negative;
        /// a skill with no import source gives 0.
        /// </summary>
        public int ImportType => ImportFrom.Length > 0 ? SkillHash.CustomType(ImportFrom) : 0;

        /// <summary>The text key of a custom skill, empty for a native one.</summary>
        public string TextKey => IsCustom ? "skill_" + Skill.ToString().ToLowerInvariant() : "";

        public SagaModule Module { get; }

        /// <summary>The resource name of the skill's icon, empty where none is defined.</summary>
        public string IconResource { get; }

        /// <summary>The one-line description of the skill.</summary>
        public string Description { get; }

        /// <summary>
        /// For example, the Sneak entry prints "Sneak (101)".
        /// </summary>
        public override string ToString() => Name + " (" + GameType + ")";
    }

    public static class SagaSkills
    {
        // The game types of the two custom skills.
        public const int DefenseType = 210799442;
        public const int ForagingType = 1181927485;

        /// <summary>
        /// The array order is the order All reports. The six game types are distinct, so each type
        /// lookup matches at most one entry.
        /// </summary>
        private static readonly SkillInfo[] skills = {
            new SkillInfo(SagaSkill.Defense, "Defense", DefenseType, "meadworks_defense", "grindstone_defense", SagaModule.Defense, "Saga.skill_defense.png", "Toughness: more health and food health, less damage taken, recovery out of combat, poise, a wider parry window and cheaper blocks and dodges. Trained by blocking and by taking hits."),
            new SkillInfo(SagaSkill.Sneak, "Sneak", 101, "", "", SagaModule.Sneak, "", "Moving unseen: faster crouched movement and lower visibility as the skill grows. Trained by sneaking and by backstabs."),
            new SkillInfo(SagaSkill.WoodCutting, "Woodcutting", 13, "", "", SagaModule.Woodcutting, "Saga.skill_woodcutting.png", "Felling and chopping: stronger falls, safer logs, domino falls, clean fells and splits, replanting and finds in felled trees."),
            new SkillInfo(SagaSkill.Pickaxes, "Pickaxes", 12, "", "", SagaModule.Mining, "Saga.skill_pickaxes.png", "Mining: seams and clean strikes, starred veins, extra ore, splash damage and finds in the rock."),
            new SkillInfo(SagaSkill.Foraging, "Foraging", ForagingType, "meadworks_foraging", "grindstone_foraging", SagaModule.Foraging, "Saga.skill_foraging.png", "Gathering wild plants: extra yield, best-time picks and sweep picking around the plant. Trained by every wild pick."),
            new SkillInfo(SagaSkill.Fishing, "Fishing", 104, "", "", SagaModule.Fishing, "Saga.skill_fishing.png", "Fishing: the line fight, better bites, big and legendary fish, bonus catches, bait saving and longer casts."),
        };

        /// <summary>
        /// Any SagaSkill value with no entry in the table throws instead of returning null.
        /// </summary>
        public static SkillInfo Get(SagaSkill skill) =>
            skills.FirstOrDefault(s => s.Skill == skill) ?? throw new ArgumentException("Unknown skill.", nameof(skill));

        /// <summary>All known skill descriptors, in definition order.</summary>
        public static IReadOnlyList<SkillInfo> All { get; } = Array.AsReadOnly(skills);

        /// <summary>Looks a skill up by its game type.</summary>
        public static bool TryGetByType(int gameType, out SkillInfo info)
        {
            // FirstOrDefault leaves info null when no entry has this game type, and that null is
            // what the false return reports.
            info = skills.FirstOrDefault(s => s.GameType == gameType);
            return info != null;
        }
    }
}
