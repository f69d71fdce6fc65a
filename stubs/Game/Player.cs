// Stand-in for the game's class Player, written for Saga: a player character with skills, stamina,
// eitr, food, carry weight, dodging, swimming, stealth, guardian powers, crafting and its saved
// custom data.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A player character whose max health, stamina and eitr are its base values plus the sum of its
/// eaten foods, and which keeps its stamina and eitr within those maxima. Update runs each frame:
/// it advances the first queued action and any queued dodge, pays stamina for running and swimming,
/// regenerates or drains stats, sets stealth and picks up nearby drops. Dodge only queues a
/// direction. UpdateDodge performs it while it is still queued, about half a second, and ends the
/// roll's invincibility after two thirds of m_dodgeTime. Recipes and pieces check the inventory and
/// the current station before their resources are consumed.
/// </summary>
public class Player : Humanoid
{
    public class Food
    {
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    /// <summary>An action the player waits through before it takes effect.</summary>
    public class MinorActionData
    {
        public enum ActionType
        {
            Reload,
        }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        /// <summary>Seconds spent on the action so far.</summary>
        public float m_time;
        public float m_duration;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public static readonly int s_animatorTagDodge = Animator.StringToHash("dodge");

    public long m_playerID;
    public string m_playerName = "";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public List<Food> m_foods = new List<Food>();
    public float m_maxCarryWeight = 300f;
    public float m_encumberedStaminaDrain = 10f;
    public float m_staminaRegen = 5f;
    public float m_healthRegen = 0.5f;
    public float m_eitrRegen = 2f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 5f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_autoPickupRange = 2f;
    public float m_drownDamageTimer;
    public bool m_crouchToggled;
    public float m_stealthFactor = 1f;
    public bool m_dodgeInvincible;
    public bool m_dodgeInvincibleCached;
    public bool m_beenHitWhileDodging;
    public float m_queuedDodgeTimer;
    public Vector3 m_queuedDodgeDir;
    /// <summary>Seconds a roll lasts; hits pass through it for its first two thirds.</summary>
    public float m_dodgeTime = 0.6f;
    public EffectList m_dodgeEffects = new EffectList();
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    public string m_guardianPower = "";
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    /// <summary>Adrenaline held for the guardian power.</summary>
    public float m_adrenalineGuardianPower;
    public float m_adrenaline;
    public float m_maxAdrenaline = 100f;
    public bool m_teleporting;
    /// <summary>The piece table of the build tool in hand; set while placing.</summary>
    public PieceTable m_buildPieces;
    public CraftingStation m_currentStation;
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    protected Skills m_skills;
    private float m_stamina;
    private float m_eitr;
    private float m_lookYaw;
    private float m_lookPitch;
    private float m_dodgeEnd;
    private float m_dodgeMortal;
    private int m_animHash;

    public override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_customData = new Dictionary<string, string>(m_customData);
        m_foods = new List<Food>(m_foods);
        m_actionQueue = new List<MinorActionData>();
        m_knownStations = new Dictionary<string, int>(m_knownStations);
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
        m_stamina = GetMaxStamina();
        m_eitr = GetMaxEitr();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    /// <summary>Makes this the player this process controls.</summary>
    public void SetLocalPlayer() => m_localPlayer = this;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override bool IsPlayer() => true;
    public Skills GetSkills() => m_skills;
    public bool IsTeleporting() => m_teleporting;
    /// <summary>
    /// This stub always answers false, while the game's class reports a cutscene from the player's
    /// state.
    /// </summary>
    public bool InCutscene() => false;
    public bool InPlaceMode() => m_buildPieces != null;
    public PieceTable GetBuildTool() => m_buildPieces;
    /// <summary>
    /// Only death and the menu block input in this stub; the game's class also refuses input while
    /// the console, the chat or the text input is open, and while teleporting or in a cutscene.
    /// </summary>
    public bool TakeInput() => !IsDead() && !Menu.IsVisible();
    public override bool IsCrouching() => m_crouchToggled;
    public override void SetCrouch(bool crouch) => m_crouchToggled = crouch;

    /// <summary>Entered the world: full health and stamina.</summary>
    public void OnSpawned()
    {
        SetHealth(GetMaxHealth());
        m_stamina = GetMaxStamina();
        m_eitr = GetMaxEitr();
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>One frame of the player's own upkeep.</summary>
    public void Update()
    {
        float dt = Time.deltaTime;
        UpdateActionQueue(dt);
        UpdateDodge(dt);
        if (m_run && m_moveDir.sqrMagnitude > 0f) m_run = CheckRun(m_moveDir, dt);
        UpdateWalking(dt);
        if (IsSwimming()) OnSwimming(m_moveDir, dt);
        UpdateStats(dt);
        UpdateStealth(dt);
        AutoPickup(dt);
        m_seman.Update(dt);
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        m_noiseRange = Mathf.Max(0f, m_noiseRange - dt * 10f);
        m_blockTimer = IsBlocking() ? m_blockTimer + dt : -1f;
    }

    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw += mouseLook.x;
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        m_lookDir = Quaternion.Euler(m_lookPitch, m_lookYaw, 0f) * Vector3.forward;
    }

    /// <summary>This frame's control input.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool jump, bool crouch, bool run, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (block && !m_blocking) m_blockTimer = 0f;
        m_blocking = block;
        if (jump) Jump();
        if (dodge) Dodge(movedir);
        if (attack) StartAttack(null, false);
        if (secondaryAttack) StartAttack(null, true);
    }

    // Health, stamina, eitr and food.

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public override float GetMaxHealth()
    {
        GetTotalFoodValue(out float hp, out _, out _);
        return hp;
    }

    public float GetMaxStamina()
    {
        GetTotalFoodValue(out _, out float stamina, out _);
        return stamina;
    }

    public float GetMaxEitr()
    {
        GetTotalFoodValue(out _, out _, out float eitr);
        return eitr;
    }

    public float GetStamina() => m_stamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public override void UseStamina(float stamina) => m_stamina = Mathf.Max(0f, m_stamina - stamina);
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina());
    public bool HaveEitr(float amount = 0f) => m_eitr > amount;
    public void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, GetMaxEitr());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAdrenaline(float v) => m_adrenaline = Mathf.Clamp(m_adrenaline + v, 0f, m_maxAdrenaline);

    /// <summary>A block that holds gives a point of adrenaline.</summary>
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        if (!base.BlockAttack(hit, attacker)) return false;
        AddAdrenaline(1f);
        return true;
    }

    /// <summary>Stamina drains while over the carry limit and regenerates otherwise; health and eitr regenerate.</summary>
    public void UpdateStats(float dt)
    {
        if (IsEncumbered()) UseStamina(m_encumberedStaminaDrain * dt);
        else
        {
            float staminaMultiplier = 1f;
            m_seman.ModifyStaminaRegen(ref staminaMultiplier);
            AddStamina(m_staminaRegen * staminaMultiplier * dt);
        }
        float healthMultiplier = 1f;
        m_seman.ModifyHealthRegen(ref healthMultiplier);
        Heal(m_healthRegen * healthMultiplier * dt, false);
        float eitrMultiplier = 1f;
        m_seman.ModifyEitrRegen(ref eitrMultiplier);
        AddEitr(m_eitrRegen * eitrMultiplier * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(limit, ref limit);
        return limit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    /// <summary>A run step: it pays the run's stamina and goes ahead while there is stamina.</summary>
    public bool CheckRun(Vector3 moveDir, float dt)
    {
        if (IsEncumbered() || IsCrouching() || !HaveStamina(0f)) return false;
        float drain = m_runStaminaDrain * dt;
        m_seman.ModifyRunStaminaDrain(drain, ref drain);
        UseStamina(drain);
        return HaveStamina(0f);
    }

    /// <summary>A swim step: it pays swim stamina; without stamina the drown timer runs and each full second drowns.</summary>
    public void OnSwimming(Vector3 targetVel, float dt)
    {
        if (ObjectDB.instance != null) m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
        if (targetVel.sqrMagnitude > 0f)
        {
            float stamina = m_swimStaminaDrain * dt;
            m_seman.ModifySwimStaminaUsage(stamina, ref stamina);
            UseStamina(stamina);
        }
        if (HaveStamina(0f)) return;
        m_drownDamageTimer += dt;
        if (m_drownDamageTimer < 1f) return;
        m_drownDamageTimer = 0f;
        var hit = new HitData { m_point = GetCenterPoint(), m_dir = Vector3.up, m_hitType = HitData.HitType.Drowning };
        hit.m_damage.m_damage = Mathf.Ceil(GetMaxHealth() / 20f);
        Damage(hit);
    }

    /// <summary>Crouching halves how visible the player is; status effects change it further.</summary>
    public void UpdateStealth(float dt)
    {
        float stealth = IsCrouching() ? 0.5f : 1f;
        m_seman.ModifyStealth(stealth, ref stealth);
        m_stealthFactor = Mathf.Clamp01(stealth);
    }

    public override float GetJogSpeedFactor() => 1f;

    /// <summary>Takes the dropped items within pickup range into the inventory.</summary>
    public void AutoPickup(float dt)
    {
        if (IsTeleporting() || IsDead()) return;
        Vector3 position = transform.position;
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
        {
            if (drop == null || !drop.m_autoPickup || Vector3.Distance(drop.transform.position, position) > m_autoPickupRange) continue;
            if (m_inventory.AddItem(drop.m_itemData)) Destroy(drop.gameObject);
        }
    }

    // Dodging.

    public bool InDodge() => GetNextOrCurrentAnimHash() == s_animatorTagDodge;
    public int GetNextOrCurrentAnimHash() => m_animHash;
    protected override bool IsDodgeInvincible() => m_dodgeInvincible;
    protected override void OnDodgedHit(long sender) => RPC_HitWhileDodging(sender);

    /// <summary>Queues a dodge in that direction; UpdateDodge performs it.</summary>
    public void Dodge(Vector3 dodgeDir)
    {
        m_queuedDodgeTimer = 0.5f;
        m_queuedDodgeDir = dodgeDir;
    }

    /// <summary>
    /// Counts the queued dodge down and performs it while it is still queued, unless the player is
    /// over the carry limit, attacking or out of stamina; ends a roll's protected part, then the roll.
    /// </summary>
    public void UpdateDodge(float dt)
    {
        if (InDodge() && m_dodgeMortal > 0f && Time.time >= m_dodgeMortal)
        {
            m_dodgeMortal = 0f;
            OnDodgeMortal();
        }
        if (InDodge() && Time.time >= m_dodgeEnd) m_animHash = 0;
        m_queuedDodgeTimer -= dt;
        if (m_queuedDodgeTimer <= 0f || IsDead() || InAttack() || InDodge() || IsEncumbered()) return;
        float stamina = GetDodgeStaminaUse();
        if (!HaveStamina(stamina))
        {
            Message(MessageHud.MessageType.Center, "$msg_nostamina");
            return;
        }
        ClearActionQueue();
        m_queuedDodgeTimer = 0f;
        UseStamina(stamina);
        m_dodgeInvincible = true;
        m_beenHitWhileDodging = false;
        m_animHash = s_animatorTagDodge;
        m_dodgeEnd = Time.time + m_dodgeTime;
        m_dodgeMortal = Time.time + m_dodgeTime * 2f / 3f;
        if (m_queuedDodgeDir.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_queuedDodgeDir);
        m_zanim.SetTrigger("dodge");
        AddNoise(5f);
        m_dodgeEffects.Create(transform.position, Quaternion.identity, transform, 1f, -1, GetZDOID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDodgeStaminaUse()
    {
        float stamina = m_dodgeStaminaUsage;
        m_seman.ModifyDodgeStaminaUsage(stamina, ref stamina);
        return stamina;
    }

    /// <summary>The roll's protected part is over: hits land again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDodgeMortal() => m_dodgeInvincible = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_HitWhileDodging(long sender) => m_beenHitWhileDodging = true;

    // Actions.

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearActionQueue() => m_actionQueue.Clear();

    /// <summary>Queues reloading the weapon in hand, taking the weapon attack's reload time.</summary>
    public void QueueReloadAction()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null) return;
        m_actionQueue.Add(new MinorActionData
        {
            m_type = MinorActionData.ActionType.Reload,
            m_item = weapon,
            m_duration = weapon.m_shared.m_attack.m_reloadTime,
        });
    }

    /// <summary>Works on the first queued action; it is done once its time reaches its duration.</summary>
    public void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
    }

    // Skills.

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public void OnSkillLevelup(Skills.SkillType skill, float level) =>
        Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skill.ToString().ToLowerInvariant() + ": " + (int)level);

    /// <summary>Dies: the skills lose their death share.</summary>
    protected override void OnDeath()
    {
        base.OnDeath();
        m_skills.OnDeath();
    }

    /// <summary>Forgets everything learned: skills, custom data, known stations and the guardian power.</summary>
    public void ResetCharacter()
    {
        m_skills.Clear();
        m_customData.Clear();
        m_knownStations.Clear();
        m_guardianPower = "";
        m_guardianSE = null;
        m_guardianPowerCooldown = 0f;
    }

    // Guardian power.

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name ?? "";
        m_guardianSE = ObjectDB.instance != null && m_guardianPower.Length > 0 ? ObjectDB.instance.GetStatusEffect(m_guardianPower.GetStableHashCode()) : null;
    }

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    public bool StartGuardianPower() => ActivateGuardianPower();

    /// <summary>Starts the guardian power's effect when it is not recharging, then recharges it.</summary>
    public bool ActivateGuardianPower()
    {
        if (m_guardianPowerCooldown > 0f || m_guardianSE == null || IsDead()) return false;
        m_seman.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    // Crafting and building.

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>Remembers the station and the highest level it has been seen at.</summary>
    public void AddKnownStation(CraftingStation station)
    {
        int level = station.GetLevel();
        if (!m_knownStations.TryGetValue(station.m_name, out int known) || level > known) m_knownStations[station.m_name] = level;
    }

    /// <summary>Whether the station in use is good enough and the inventory holds the materials.</summary>
    public bool HaveRequirements(Recipe recipe, int qualityLevel)
    {
        if (recipe.m_craftingStation != null &&
            (m_currentStation == null || m_currentStation.m_name != recipe.m_craftingStation.m_name || m_currentStation.GetLevel() < recipe.m_minStationLevel))
            return false;
        return HaveRequirements(recipe.m_resources);
    }

    public bool HaveRequirements(Piece.Requirement[] resources)
    {
        foreach (Piece.Requirement requirement in resources)
            if (requirement.m_resItem != null && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int itemQuality)
    {
        foreach (Piece.Requirement requirement in requirements)
            if (requirement.m_resItem != null)
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount, itemQuality, true);
    }

    /// <summary>Places a copy of the piece, paid from the inventory and credited to this player.</summary>
    public Piece PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        if (!HaveRequirements(piece.m_resources)) return null;
        ConsumeResources(piece.m_resources, -1);
        Piece placed = Instantiate(piece.gameObject, position, rotation).GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        return placed;
    }

    // Loading.

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_skills.Load(pkg);
        SetGuardianPower(pkg.ReadString());
        m_guardianPowerCooldown = pkg.ReadFloat();
    }
}
