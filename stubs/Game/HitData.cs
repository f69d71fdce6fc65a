// Stand-in for the game's class HitData (with DamageTypes, DamageType, DamageModifier, HitType and
// DamageModPair), written for Saga: one hit's damages and how it was dealt.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds one hit's damage per type and how it was dealt, and scales those damages: Modify
/// multiplies every type, while ApplyModifier and ApplyResistance multiply only the flagged types
/// by the factor each modifier maps to. The attacker is kept as an object id and found again by
/// scanning the character list, so GetAttacker returns null once that character is gone.
/// </summary>
public class HitData
{
    [Flags]
    public enum DamageType
    {
        Damage = 1,
        Blunt = 2,
        Slash = 4,
        Pierce = 8,
        Chop = 16,
        Pickaxe = 32,
        Fire = 64,
        Frost = 128,
        Lightning = 256,
        Poison = 512,
        Spirit = 1024,
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak,
    }

    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Poisoned,
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        /// <summary>Scales the damages of the given types by what the modifier lets through.</summary>
        public void ApplyModifier(DamageType type, DamageModifier modifier)
        {
            float factor = modifier switch
            {
                DamageModifier.Resistant => 0.5f,
                DamageModifier.Weak => 1.5f,
                DamageModifier.Immune => 0f,
                DamageModifier.VeryResistant => 0.25f,
                DamageModifier.VeryWeak => 2f,
                DamageModifier.SlightlyResistant => 0.75f,
                DamageModifier.SlightlyWeak => 1.25f,
                _ => 1f,
            };
            if ((type & DamageType.Damage) != 0) m_damage *= factor;
            if ((type & DamageType.Blunt) != 0) m_blunt *= factor;
            if ((type & DamageType.Slash) != 0) m_slash *= factor;
            if ((type & DamageType.Pierce) != 0) m_pierce *= factor;
            if ((type & DamageType.Chop) != 0) m_chop *= factor;
            if ((type & DamageType.Pickaxe) != 0) m_pickaxe *= factor;
            if ((type & DamageType.Fire) != 0) m_fire *= factor;
            if ((type & DamageType.Frost) != 0) m_frost *= factor;
            if ((type & DamageType.Lightning) != 0) m_lightning *= factor;
            if ((type & DamageType.Poison) != 0) m_poison *= factor;
            if ((type & DamageType.Spirit) != 0) m_spirit *= factor;
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    /// <summary>The tier of the tool dealing the hit; harder trees and rocks need a higher one.</summary>
    public int m_toolTier;
    public ZDOID m_attacker = ZDOID.None;

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    /// <summary>The character whose object id the hit carries, while it exists.</summary>
    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        foreach (Character character in Character.s_characters)
            if (character != null && character.GetZDOID() == m_attacker) return character;
        return null;
    }

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyResistance(List<DamageModPair> mods)
    {
        foreach (DamageModPair pair in mods) m_damage.ApplyModifier(pair.m_type, pair.m_modifier);
    }
}
