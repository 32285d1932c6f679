// Stand-in for Valheim's Character and HitData: a body with a faction and health, hit through its "RPC_Damage".
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy
    }

    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_aiSkipTarget;
    public bool m_hideHud;
    public bool m_canSwim = true;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_health = 10f;
    public Transform m_eye;
    public Transform m_head;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();

    public ZNetView m_nview;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public BaseAI m_baseAI;
    public Vector3 m_moveDir;   // where the body walks this frame, length up to 1 of its speed
    public bool m_run;
    public bool m_dead;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_nview && m_nview.IsValid())
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    // The owner thinks for the creature, then the body walks the way its mind set.
    protected virtual void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || m_dead) { return; }
        float dt = Time.deltaTime;
        if (m_baseAI) { m_baseAI.UpdateAI(dt); }
        if (m_moveDir.sqrMagnitude > 0f)
        {
            // The body is set straight onto the ground height, with no physics or collision, in
            // this stub; Valheim moves characters through their Rigidbody.
            Vector3 position = transform.position + m_moveDir * ((m_run ? m_runSpeed : m_walkSpeed) * dt);
            position.y = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(position) : position.y;
            transform.position = position;
            if (m_body) { m_body.position = position; }
        }
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static bool IsCharacterInRange(Vector3 point, float range)
    {
        foreach (Character character in s_characters)
        {
            if (Vector3.Distance(character.transform.position, point) < range) { return true; }
        }
        return false;
    }

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual bool IsPlayer() => false;
    public virtual bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);
    public virtual bool IsDead() => m_dead;
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;

    public void SetTamed(bool tamed)
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) { m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed); }
    }

    /// <summary>
    /// In this stub, max health is always the prefab's m_health; Valheim reads a max health kept in
    /// the ZDO, which a creature's level raises.
    /// </summary>
    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void SetHealth(float health)
    {
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Min(health, m_health));
        if (health <= 0f) { OnDeath(); }
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;

    // Faces the direction at once, turning only about the vertical axis.
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) { return; }
        // m_turnSpeed, m_runTurnSpeed and transitionTime are ignored here, whereas Valheim turns
        // the body gradually at its turn speed.
        transform.rotation = Quaternion.LookRotation(dir.normalized);
        if (m_body) { m_body.rotation = transform.rotation; }
    }

    public Vector3 GetHeadPoint() => m_head ? m_head.position : m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;

    // Hits go through the owner, who keeps the health.
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) { m_nview.InvokeRPC("RPC_Damage", hit); }
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_dead) { return; }
        // This stub sums the raw damage of every type, with no resistances, blocking or armour,
        // unlike Valheim, which applies the character's damage modifiers first.
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) { return; }
        m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        if (m_baseAI) { m_baseAI.OnDamaged(damage, hit.GetAttacker()); }
        SetHealth(GetHealth() - damage);
    }

    public virtual void OnDeath()
    {
        if (m_dead) { return; }
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop) { drop.DropItems(); }
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable ? tameable.GetHoverText() : "";
    }

    public virtual string GetHoverName() => Localization.instance.Localize(m_name);

    // Only players show messages.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class HitData
{
    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact,
        Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost
            + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public HitType m_hitType;
    public int m_toolTier;
    public ZDOID m_attacker = ZDOID.None;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public bool HaveAttacker() => !m_attacker.IsNone();
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        GameObject instance = m_attacker.IsNone() ? null : ZNetScene.instance.FindInstance(m_attacker);
        return instance ? instance.GetComponent<Character>() : null;
    }
}
