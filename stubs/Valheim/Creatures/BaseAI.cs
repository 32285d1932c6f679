// Stand-in for Valheim's creature minds: BaseAI, AnimalAI, MonsterAI, their parts, and CreatureSpawner.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;

public class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_hearRange = 9999f;
    public float m_randomMoveRange = 4f;
    public bool m_canBeAlerted = true;
    public bool m_avoidWater = true;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();

    public ZNetView m_nview;
    public Character m_character;
    public Rigidbody m_body;
    public Vector3 m_spawnPoint;
    public bool m_alerted;
    public Vector3 m_lastPosition;   // where it stood when it last moved, for StandStillDuration
    public float m_lastMoveTime;

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_body = GetComponent<Rigidbody>();
        m_lastPosition = transform.position;
        m_lastMoveTime = Time.time;
        if (!m_nview || !m_nview.IsValid()) { return; }
        m_spawnPoint = m_nview.GetZDO().GetVec3(ZDOVars.s_spawnPoint, transform.position);
        if (m_nview.IsOwner()) { m_nview.GetZDO().Set(ZDOVars.s_spawnPoint, m_spawnPoint); }
        m_alerted = m_nview.GetZDO().GetBool(ZDOVars.s_alert, false);
        m_nview.Register<Vector3, float, ZDOID>("RPC_OnNearProjectileHit", RPC_OnNearProjectileHit);
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    // Called each frame by the creature's owner; false when this client does not run the mind.
    public virtual bool UpdateAI(float dt)
    {
        if (!m_nview.IsValid()) { return false; }
        if (!m_nview.IsOwner())
        {
            m_alerted = m_nview.GetZDO().GetBool(ZDOVars.s_alert, false);
            return false;
        }
        return !m_character.IsDead();
    }

    // Walks straight toward the goal; true once within the distance of it.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        // In this stub the creature walks in a straight line, with no path search and no regard
        // for m_avoidWater or m_pathAgentType, unlike Valheim's MoveTo, which follows a path found
        // for the agent type.
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        float distance = delta.magnitude;
        if (distance <= dist)
        {
            StopMoving();
            return true;
        }
        float step = (run ? m_character.m_runSpeed : m_character.m_walkSpeed) * dt;
        m_character.SetRun(run);
        m_character.SetMoveDir(delta / distance * (step > 0f ? Mathf.Min(1f, distance / step) : 1f));
        m_character.SetLookDir(delta);
        return false;
    }

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);

    public void LookAt(Vector3 point) => m_character.SetLookDir(point - transform.position);

    // How long the creature has stayed within the distance of one point.
    public float StandStillDuration(float distanceTreshold)
    {
        if (Vector3.Distance(transform.position, m_lastPosition) > distanceTreshold)
        {
            m_lastPosition = transform.position;
            m_lastMoveTime = Time.time;
        }
        return Time.time - m_lastMoveTime;
    }

    public bool IsAlerted() => m_alerted;

    public virtual void SetAlerted(bool alert)
    {
        if (m_alerted == alert) { return; }
        m_alerted = alert;
        if (m_nview.IsValid() && m_nview.IsOwner()) { m_nview.GetZDO().Set(ZDOVars.s_alert, alert); }
        if (alert) { m_alertedEffects.Create(transform.position, Quaternion.identity); }
    }

    public virtual bool IsSleeping() => false;

    // Only animals and monsters take a hurt as an alarm.
    public virtual void OnDamaged(float damage, Character attacker)
    {
    }

    public bool CanSenseTarget(Character target)
    {
        // Sensing here is distance alone, and with m_hearRange at 9999 by default nearly every
        // character counts as sensed; Valheim also tests line of sight and view angle.
        float distance = Vector3.Distance(transform.position, target.transform.position);
        return distance <= m_hearRange || distance <= m_viewRange;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    // The players' side (players, their tamed and spawned) and the monsters are enemies; animals and dverger are neither.
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b || a.m_faction == b.m_faction) { return false; }
        if (Neutral(a) || Neutral(b)) { return false; }
        return PlayerSide(a) != PlayerSide(b);
    }

    private static bool Neutral(Character c) => c.m_faction is Character.Faction.AnimalsVeg or Character.Faction.Dverger
        or Character.Faction.TrainingDummy && !c.IsTamed();

    private static bool PlayerSide(Character c) => c.IsPlayer() || c.IsTamed() || c.m_faction == Character.Faction.PlayerSpawned;

    // The nearest living character this creature can sense that the filter takes, skipped targets left out.
    public Character FindNearest(Func<Character, bool> filter)
    {
        Character best = null;
        float bestDistance = 0f;
        foreach (Character other in Character.s_characters)
        {
            if (other == m_character || other.m_aiSkipTarget || other.IsDead() || !filter(other) || !CanSenseTarget(other)) { continue; }
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (!best || distance < bestDistance)
            {
                best = other;
                bestDistance = distance;
            }
        }
        return best;
    }

    public virtual void RPC_OnNearProjectileHit(long sender, Vector3 center, float range, ZDOID attacker)
    {
        if (m_nview.IsOwner() && m_canBeAlerted) { SetAlerted(true); }
    }

    // A projectile landed: every creature within range hears it.
    public static void DoProjectileHitNoise(Vector3 center, float range, Character attacker)
    {
        ZDOID id = attacker ? attacker.GetZDOID() : ZDOID.None;
        foreach (BaseAI ai in s_instances.ToArray())
        {
            if (ai.m_nview.IsValid() && Vector3.Distance(ai.transform.position, center) <= range)
            {
                ai.m_nview.InvokeRPC("RPC_OnNearProjectileHit", center, range, id);
            }
        }
    }
}

// Animals run from the strangers (other factions) they sense.
public class AnimalAI : BaseAI
{
    public override void OnDamaged(float damage, Character attacker) => SetAlerted(true);

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) { return false; }
        Character threat = FindNearest(other => other.m_faction != m_character.m_faction);
        if (threat)
        {
            SetAlerted(true);
            Vector3 away = transform.position - threat.transform.position;
            MoveTo(dt, transform.position + away.normalized * 10f, 0f, true);
        }
        else
        {
            StopMoving();
        }
        return true;
    }
}

// Monsters sleep until alerted, then walk up to the nearest enemy.
public class MonsterAI : BaseAI
{
    public bool m_sleeping;
    public float m_attackRange = 1.5f;

    protected override void Awake()
    {
        base.Awake();
        if (m_nview && m_nview.IsValid()) { m_sleeping = m_nview.GetZDO().GetBool(ZDOVars.s_sleeping, m_sleeping); }
    }

    public override bool IsSleeping() => m_sleeping;
    public override void OnDamaged(float damage, Character attacker) => SetAlerted(true);

    public void Wakeup()
    {
        m_sleeping = false;
        if (m_nview.IsValid() && m_nview.IsOwner()) { m_nview.GetZDO().Set(ZDOVars.s_sleeping, false); }
    }

    public override void SetAlerted(bool alert)
    {
        if (alert && m_sleeping) { Wakeup(); }
        base.SetAlerted(alert);
    }

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt) || m_sleeping) { return false; }
        Character enemy = FindNearest(IsEnemy);
        if (!enemy)
        {
            StopMoving();
            return true;
        }
        SetAlerted(true);
        // In this stub the monster only walks up to the enemy and faces it, and never attacks,
        // unlike Valheim's MonsterAI, which picks and uses a weapon.
        if (MoveTo(dt, enemy.transform.position, m_attackRange, false)) { LookAt(enemy.transform.position); }
        return true;
    }
}

public class Tameable : MonoBehaviour
{
    public string GetHoverText()
    {
        Character character = GetComponent<Character>();
        return character.IsTamed() ? Localization.instance.Localize(character.m_name + " ( $hud_tame )") : "";
    }
}

public class Procreation : MonoBehaviour
{
}

public class LevelEffects : MonoBehaviour
{
}

public class FootStep : MonoBehaviour
{
}

// What a creature leaves when it dies.
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    public void DropItems()
    {
        foreach (Drop drop in m_drops)
        {
            if (!drop.m_prefab || Random.value > drop.m_chance) { continue; }
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            for (int i = 0; i < amount; i++)
            {
                Instantiate(drop.m_prefab, transform.position + Vector3.up * 0.5f + Random.insideUnitSphere * 0.5f, Quaternion.identity);
            }
        }
    }
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        Humanoid = 1, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater
    }
}

// Brings its creature whenever none of its spawn lives, and links it as the Spawned connection of its ZDO.
public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    public bool m_spawnAtDay = true;
    public bool m_spawnAtNight = true;
    public bool m_spawnInPlayerBase;
    public int m_spawnInterval = 5;
    public string m_requiredGlobalKey = "";
    public string m_blockingGlobalKey = "";
    public EffectList m_spawnEffects = new EffectList();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) { InvokeRepeating(nameof(UpdateSpawner), 1f, Mathf.Max(1, m_spawnInterval)); }
    }

    public void UpdateSpawner()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_creaturePrefab) { return; }
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        ZDOID spawned = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
        if (!spawned.IsNone() && ZDOMan.instance.GetZDO(spawned) != null)
        {
            zdo.Set(ZDOVars.s_aliveTime, now);    // the respawn wait counts from the last time it was seen alive
            return;
        }
        long alive = zdo.GetLong(ZDOVars.s_aliveTime, 0L);
        if (alive != 0L && (now - alive) / (double)TimeSpan.TicksPerMinute < m_respawnTimeMinuts) { return; }
        if (m_requiredGlobalKey != "" && !ZoneSystem.instance.GetGlobalKey(m_requiredGlobalKey)) { return; }
        if (m_blockingGlobalKey != "" && ZoneSystem.instance.GetGlobalKey(m_blockingGlobalKey)) { return; }
        bool night = EnvMan.IsNight();
        if (night ? !m_spawnAtNight : !m_spawnAtDay) { return; }
        if (!m_spawnInPlayerBase && EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.PlayerBase)) { return; }
        if (!Player.IsPlayerInRange(transform.position, m_triggerDistance)) { return; }
        Spawn();
    }

    public ZNetView Spawn()
    {
        // This stub ignores m_minLevel and m_maxLevel and sets no level on the creature, unlike
        // Valheim's spawner, which gives it a level within that range.
        Vector3 position = transform.position;
        position.y = ZoneSystem.instance.GetGroundHeight(position);
        GameObject creature = Instantiate(m_creaturePrefab, position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        ZNetView view = creature.GetComponent<ZNetView>();
        m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Spawned, view.GetZDO().m_uid);
        m_nview.GetZDO().Set(ZDOVars.s_aliveTime, ZNet.instance.GetTime().Ticks);
        m_spawnEffects.Create(position, Quaternion.identity);
        return view;
    }
}
