// Stand-in for the game's class Character, written for Saga: a living thing in the world with
// health (kept in its ZDO), damage, stagger, jumping, walking, noise and status effects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        Monsters,
        Boss,
    }

    /// <summary>Every character that exists.</summary>
    public static readonly List<Character> s_characters = new List<Character>();

    public Faction m_faction = Faction.Monsters;
    public bool m_boss;
    public bool m_tamed;
    /// <summary>Maximum health.</summary>
    public float m_health = 100f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_jumpForce = 8f;
    public float m_jumpStaminaUsage = 10f;
    public bool m_staggerWhenBlocked = true;
    /// <summary>The share of maximum health that staggers when taken as stagger damage.</summary>
    public float m_staggerDamageFactor = 0.5f;
    /// <summary>Height of the water surface where the character is; far below means no water.</summary>
    public float m_waterLevel = -10000f;
    public float m_swimDepth = 1.5f;

    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public Rigidbody m_body;
    /// <summary>The character riding this one, if any.</summary>
    public Character m_rider;

    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public bool m_run;
    public bool m_onGround = true;
    public float m_maxAirAltitude;
    public float m_backstabTime = -99999f;
    public float m_noiseRange;

    protected SEMan m_seman;
    protected bool m_dead;
    private float m_staggerDamage;
    private float m_staggerUntil = -1f;
    private float m_knockbackUntil = -1f;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>() ?? gameObject.AddComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>() ?? gameObject.AddComponent<Animator>();
        m_body = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public BaseAI GetBaseAI() => m_baseAI;
    public Faction GetFaction() => m_tamed ? Faction.Players : m_faction;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public bool HaveRider() => m_rider != null;
    public bool IsDead() => m_dead;
    public bool IsSwimming() => m_waterLevel - transform.position.y > m_swimDepth;
    public virtual bool IsCrouching() => false;
    public virtual void SetCrouch(bool crouch) { }
    public virtual bool IsBlocking() => false;
    public virtual bool InAttack() => false;
    public bool IsStaggering() => Time.time < m_staggerUntil;
    public bool IsKnockedBack() => Time.time < m_knockbackUntil;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public virtual float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : 0f;
    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;

    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !IsDead()) SetHealth(GetHealth() + hp);
    }

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }

    /// <summary>A hit from outside: the attacker's effects shape it, then the owner takes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Character attacker = hit.GetAttacker();
        if (attacker != null) attacker.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
        RPC_Damage(ZNet.GetUID(), hit);
    }

    /// <summary>
    /// Takes a hit on the owner: a dodge lets it pass, a block lowers it, an unaware target takes
    /// the backstab bonus, and the rest is applied.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        Character attacker = hit.GetAttacker();
        if (IsDead() || m_nview == null || !m_nview.IsOwner()) return;
        if (hit.m_dodgeable && IsDodgeInvincible())
        {
            OnDodgedHit(sender);
            return;
        }
        if (hit.m_blockable && IsBlocking()) BlockAttack(hit, attacker);
        if (attacker != null && m_baseAI != null && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f)
        {
            m_backstabTime = Time.time;
            hit.ApplyModifier(hit.m_backstabBonus);
            attacker.Message(MessageHud.MessageType.TopLeft, "$msg_backstab");
        }
        ApplyDamage(hit, attacker);
    }

    /// <summary>Shields and resistances lower the hit; what is left staggers, pushes and lowers health.</summary>
    public void ApplyDamage(HitData hit, Character attacker)
    {
        m_seman.OnDamaged(hit, attacker);
        m_seman.ApplyDamageMods(hit);
        float damage = hit.GetTotalDamage();
        AddStaggerDamage(damage * hit.m_staggerMultiplier, hit.m_dir);
        if (hit.m_pushForce > 0f) m_knockbackUntil = Time.time + 0.5f;
        if (m_baseAI != null) m_baseAI.SetAlerted(true);
        if (damage > 0f) SetHealth(GetHealth() - damage);
        OnDamaged(hit);
        if (GetHealth() <= 0f) OnDeath();
    }

    protected virtual bool IsDodgeInvincible() => false;
    protected virtual void OnDodgedHit(long sender) { }
    public virtual bool BlockAttack(HitData hit, Character attacker) => false;
    protected virtual void OnDamaged(HitData hit) { }

    /// <summary>Dies: a player stays, anything else leaves the world with its ZDO.</summary>
    protected virtual void OnDeath()
    {
        m_dead = true;
        if (!IsPlayer()) Destroy(gameObject);
    }

    public float GetStaggerTreshold() => GetMaxHealth() * m_staggerDamageFactor;

    public void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage < GetStaggerTreshold()) return;
        m_staggerDamage = 0f;
        Stagger(forceDirection);
    }

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerUntil = Time.time + 1f;
        m_zanim.SetTrigger("stagger");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (!force && (!m_onGround || IsDead() || InAttack())) return;
        ForceJump(Vector3.up * m_jumpForce, true);
    }

    /// <summary>Leaves the ground, paying the jump's stamina.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceJump(Vector3 vel, bool effects = true)
    {
        float stamina = m_jumpStaminaUsage;
        m_seman.ModifyJumpStaminaUsage(stamina, ref stamina);
        if (!HaveStamina(stamina)) return;
        UseStamina(stamina);
        m_onGround = false;
        m_maxAirAltitude = transform.position.y;
        m_body.velocity = vel;
        if (effects) m_zanim.SetTrigger("jump");
    }

    /// <summary>Touches ground again; a fall of more than 4 metres hurts, up to full damage at 20.</summary>
    public void Land()
    {
        float height = Mathf.Max(0f, m_maxAirAltitude - transform.position.y);
        m_onGround = true;
        m_body.velocity = Vector3.zero;
        float damage = height <= 4f ? 0f : Mathf.Clamp01((height - 4f) / 16f) * 100f;
        // Effects that change fall damage see the fall's peak until it is judged.
        if (damage > 0f) m_seman.ModifyFallDamage(damage, ref damage);
        m_maxAirAltitude = transform.position.y;
        if (damage <= 0f) return;
        var hit = new HitData { m_point = transform.position, m_dir = Vector3.down, m_hitType = HitData.HitType.Fall };
        hit.m_damage.m_damage = damage;
        Damage(hit);
    }

    public virtual float GetJogSpeedFactor() => 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => 1f;

    /// <summary>Moves along the move direction at the walk, run or crouch speed and makes noise.</summary>
    public void UpdateWalking(float dt)
    {
        float speed = IsCrouching() ? m_crouchSpeed : m_run ? m_runSpeed * GetRunSpeedFactor() : m_speed * GetJogSpeedFactor();
        m_seman.ModifySpeed(speed, ref speed);
        transform.position += m_moveDir * speed * dt;
        if (m_moveDir.sqrMagnitude <= 0f) return;
        float noise = IsCrouching() ? 5f : m_run ? 30f : 15f;
        m_seman.ModifyNoise(noise, ref noise);
        AddNoise(noise);
    }

    public void AddNoise(float range)
    {
        if (m_nview != null && m_nview.IsValid()) RPC_AddNoise(ZNet.GetUID(), range);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AddNoise(long sender, float range)
    {
        if (range > m_noiseRange) m_noiseRange = range;
    }

    /// <summary>Whether an AI has this character as its target.</summary>
    public bool IsTargeted()
    {
        foreach (BaseAI ai in BaseAI.BaseAIInstances)
            if (ai is MonsterAI monster && monster.m_targetCreature == this) return true;
        return false;
    }
}
