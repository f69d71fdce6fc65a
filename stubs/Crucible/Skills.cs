// Stand-in for the maker's framework "Crucible", written from Saga's calls alone; not the real
// library. The skill registry: custom skills joined to the game's skills, icons, published
// levels, experience providers applied when the game raises a skill, skill pages, modifiers and
// the effective level.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>A skill's number in the game. A custom skill's number is its identity's hash.</summary>
    public readonly record struct SkillId(int Value)
    {
        public static SkillId FromRaw(int value) => new SkillId(value);

        /// <summary>
        /// The game's string hash (two interleaved 33-multiplier xor hashes over the even and odd
        /// chars, ended early by a NUL, combined as first + second * 1566083941) with the sign bit
        /// cleared, so the number is never negative.
        /// </summary>
        public static SkillId FromIdentity(string identity)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            int first = 5381, second = 5381;
            for (int i = 0; i < identity.Length && identity[i] != 0; i += 2)
            {
                first = ((first << 5) + first) ^ identity[i];
                if (i == identity.Length - 1 || identity[i + 1] == 0) break;
                second = ((second << 5) + second) ^ identity[i + 1];
            }
            return new SkillId(unchecked(first + second * 1566083941) & int.MaxValue);
        }
    }

    public sealed class SkillDefinition
    {
        public SkillDefinition(string owner, string identity, string name, string description, float experienceFactor,
            string publishKey, IEnumerable<string> importFrom, string textKey)
        {
            if (string.IsNullOrEmpty(identity)) throw new ArgumentException("A skill needs an identity.", nameof(identity));
            Owner = owner;
            Identity = identity;
            Name = name ?? identity;
            Description = description ?? "";
            ExperienceFactor = experienceFactor;
            PublishKey = publishKey ?? "";
            ImportFrom = (importFrom ?? Enumerable.Empty<string>()).Where(i => !string.IsNullOrEmpty(i)).Distinct().ToArray();
            TextKey = textKey ?? "";
            Id = SkillId.FromIdentity(identity);
        }

        public string Owner { get; }
        public string Identity { get; }
        public string Name { get; }
        public string Description { get; }
        /// <summary>The game's increase step for this skill.</summary>
        public float ExperienceFactor { get; }
        /// <summary>The key the level is published under on the player's network object; empty for none.</summary>
        public string PublishKey { get; }
        /// <summary>Identities of skills this one takes over.</summary>
        public IReadOnlyList<string> ImportFrom { get; }
        /// <summary>The catalog key of the skill's name.</summary>
        public string TextKey { get; }
        public SkillId Id { get; }
        public Skills.SkillType Type => (Skills.SkillType)Id.Value;
    }

    /// <summary>A registered custom skill and what the game knows it by.</summary>
    public sealed class CyribexSkill
    {
        internal CyribexSkill(SkillDefinition definition, Func<Sprite> icon)
        {
            Definition = definition;
            Icon = icon;
            GameDefinition = new Skills.SkillDef
            {
                m_skill = definition.Type,
                m_description = definition.Description,
                m_increaseStep = definition.ExperienceFactor,
            };
        }

        public SkillDefinition Definition { get; }
        public Func<Sprite> Icon { get; }
        public Skills.SkillDef GameDefinition { get; }
    }

    public sealed class SkillPageLine
    {
        public SkillPageLine(string text, bool heading = false, string term = "", string tooltip = "")
        {
            Text = text ?? "";
            Heading = heading;
            Tooltip = tooltip ?? "";
        }

        public string Text { get; }
        public bool Heading { get; }
        public string Tooltip { get; }
    }

    public enum SkillModifierKind { AdditiveLevel }

    public sealed class SkillModifier
    {
        public SkillModifier(string owner, SkillId skill, SkillModifierKind kind, float value)
        {
            Owner = owner;
            Skill = skill;
            Kind = kind;
            Value = value;
        }

        public string Owner { get; }
        public SkillId Skill { get; }
        public SkillModifierKind Kind { get; }
        public float Value { get; }
    }

    public sealed class SkillModifiers
    {
        readonly List<SkillModifier> modifiers = new List<SkillModifier>();

        public IDisposable Add(SkillModifier modifier)
        {
            modifiers.Add(modifier ?? throw new ArgumentNullException(nameof(modifier)));
            return new Lease(() => modifiers.Remove(modifier));
        }

        public IEnumerable<SkillModifier> For(SkillId skill) => modifiers.Where(m => m.Skill == skill).ToArray();
    }

    public sealed class SkillRegistry
    {
        internal readonly List<CyribexSkill> skills = new List<CyribexSkill>();

        public IReadOnlyList<SkillDefinition> All => skills.Select(s => s.Definition).ToArray();
        /// <summary>Moves on whenever a skill joins or leaves.</summary>
        public long Revision { get; internal set; }
    }

    public static class CyribexSkills
    {
        sealed class Hook<T>
        {
            internal Skills.SkillType Type;
            internal T Value;
        }

        static readonly List<Hook<Func<Sprite>>> icons = new List<Hook<Func<Sprite>>>();
        static readonly List<Hook<string>> published = new List<Hook<string>>();
        static readonly List<Hook<Func<Player, float, float>>> experience = new List<Hook<Func<Player, float, float>>>();
        static readonly List<Hook<Func<Player, float, IReadOnlyList<SkillPageLine>>>> pages = new List<Hook<Func<Player, float, IReadOnlyList<SkillPageLine>>>>();

        public static SkillRegistry Registry { get; } = new SkillRegistry();
        public static SkillModifiers Modifiers { get; } = new SkillModifiers();

        static IDisposable Add<T>(List<Hook<T>> list, Skills.SkillType type, T value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            var hook = new Hook<T> { Type = type, Value = value };
            list.Add(hook);
            return new Lease(() => list.Remove(hook));
        }

        /// <summary>
        /// A custom skill joins the game's skills under its identity's number, named from the
        /// product's catalog.
        /// </summary>
        public static IDisposable Register(SkillDefinition definition, Func<Sprite> icon, ProductTranslations catalog)
        {
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            if (Enum.IsDefined(typeof(Skills.SkillType), definition.Type) || Registry.skills.Any(s => s.Definition.Id == definition.Id))
                throw new InvalidOperationException("Skill number already taken: " + definition.Identity);
            var skill = new CyribexSkill(definition, icon);
            Registry.skills.Add(skill);
            Registry.Revision++;
            Localization.instance?.AddWord("skill_" + definition.Id.Value,
                catalog != null && catalog.TryGet(ProductTranslations.Fallback, definition.TextKey, out string name) ? name : definition.Name);
            foreach (Player player in Player.GetAllPlayers()) Join(player.GetSkills());
            return new Lease(() =>
            {
                if (!Registry.skills.Remove(skill)) return;
                Registry.Revision++;
                foreach (Player player in Player.GetAllPlayers()) player.GetSkills()?.m_skills.Remove(skill.GameDefinition);
            });
        }

        /// <summary>Adds the custom skills a game skill set lacks, with their icons.</summary>
        static void Join(Skills skills)
        {
            if (skills == null) return;
            foreach (CyribexSkill skill in Registry.skills)
            {
                if (skill.GameDefinition.m_icon == null) skill.GameDefinition.m_icon = skill.Icon?.Invoke();
                if (!skills.m_skills.Contains(skill.GameDefinition)) skills.m_skills.Add(skill.GameDefinition);
            }
        }

        public static bool TryGet(Skills.SkillType type, out CyribexSkill skill)
        {
            skill = Registry.skills.FirstOrDefault(s => s.Definition.Type == type);
            return skill != null;
        }

        /// <summary>Gives a game skill the product's icon.</summary>
        public static IDisposable RegisterIcon(string productId, Skills.SkillType type, Func<Sprite> icon)
        {
            var lease = Add(icons, type, icon);
            foreach (Player player in Player.GetAllPlayers()) ApplyIcons(player.GetSkills());
            return lease;
        }

        static void ApplyIcons(Skills skills)
        {
            if (skills == null) return;
            foreach (var hook in icons)
            {
                Sprite sprite = hook.Value();
                if (sprite == null) continue;
                foreach (Skills.SkillDef def in skills.m_skills.Where(d => d.m_skill == hook.Type)) def.m_icon = sprite;
            }
        }

        /// <summary>Publishes the skill's effective level on the player's network object under key.</summary>
        public static IDisposable RegisterPublishedLevel(string productId, Skills.SkillType type, string key)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("A key is required.", nameof(key));
            var lease = Add(published, type, key);
            if (Player.m_localPlayer != null) Publish(Player.m_localPlayer, type);
            return lease;
        }

        static void Publish(Player player, Skills.SkillType type)
        {
            ZNetView view = player.m_nview;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            float level = EffectiveLevel(player, type);
            foreach (var hook in published.Where(h => h.Type == type)) view.GetZDO().Set(hook.Value, level);
            if (TryGet(type, out var skill) && skill.Definition.PublishKey.Length > 0) view.GetZDO().Set(skill.Definition.PublishKey, level);
        }

        /// <summary>Scales the experience of each raise of the skill; providers run in the order
        /// they were registered, each given the factor so far.</summary>
        public static IDisposable RegisterExperience(string productId, Skills.SkillType type, Func<Player, float, float> provider)
            => Add(experience, type, provider);

        public static IDisposable RegisterPage(string productId, Skills.SkillType type, Func<Player, float, IReadOnlyList<SkillPageLine>> writer)
            => Add(pages, type, writer);

        /// <summary>Every page line written for the skill, in registration order.</summary>
        public static IReadOnlyList<SkillPageLine> PagesFor(Player player, Skills.SkillType type)
        {
            if (player == null) return Array.Empty<SkillPageLine>();
            float level = EffectiveLevel(player, type);
            var lines = new List<SkillPageLine>();
            foreach (var hook in pages.Where(h => h.Type == type).ToArray())
                lines.AddRange(hook.Value(player, level) ?? Array.Empty<SkillPageLine>());
            return lines;
        }

        /// <summary>The skill's level, with what status effects and registered modifiers add.</summary>
        public static float EffectiveLevel(Player player, Skills.SkillType type)
        {
            Skills skills = player?.GetSkills();
            if (skills == null) return 0f;
            float level = skills.m_skillData.TryGetValue(type, out Skills.Skill skill) ? skill.m_level : 0f;
            player.GetSEMan()?.ModifySkillLevel(type, ref level);
            foreach (SkillModifier modifier in Modifiers.For(SkillId.FromRaw((int)type)))
                if (modifier.Kind == SkillModifierKind.AdditiveLevel) level += modifier.Value;
            return level;
        }

        /// <summary>Whether a product may set skill levels now; it is a cheat, decided as one.</summary>
        public static AuthorityDecision EditDecision(string productId) => CyribexAuthority.Decide(productId, ConfigScope.Cheat, true);

        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        static class Raise
        {
            static void Prefix(Skills __instance, Skills.SkillType __0, ref float factor)
            {
                foreach (var hook in experience.Where(h => h.Type == __0).ToArray())
                    factor = hook.Value(__instance.m_player, factor);
            }

            static void Postfix(Skills __instance, Skills.SkillType __0)
            {
                if (__instance.m_player != null) Publish(__instance.m_player, __0);
            }
        }

        [HarmonyPatch(typeof(Skills), "Awake")]
        static class Wake
        {
            static void Postfix(Skills __instance)
            {
                Join(__instance);
                ApplyIcons(__instance);
            }
        }
    }
}
