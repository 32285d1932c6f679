// Stand-in for Valheim's growing and harvestable world objects: Plant, Pickable, TreeBase, Destructible, MineRock(5).
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;

// A planted seed or sapling: checks every 10 s whether it can grow and, once its grow time is up, becomes one of its grown prefabs.
public class Plant : MonoBehaviour, Hoverable
{
    public enum Status { Healthy, NoSun, NotCultivated, WrongBiome, NoSpace }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public float m_growRadiusVines;
    public float m_attachDistance;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
    public Heightmap.Biome m_biome;
    public EffectList m_growEffect = new EffectList();
    public ZNetView m_nview;
    public Status m_status;

    private static readonly Collider[] s_hits = new Collider[32];
    private static int SpaceMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
    private static int RoofMask => LayerMask.GetMask("Default", "static_solid", "piece");

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) { return; }
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L)
        {
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        }
        UpdateStatus();
        InvokeRepeating(nameof(SUpdate), 10f, 10f);
    }

    public Status GetStatus() => m_status;

    // Each plant draws its own grow time from its id, the same on every check.
    public float GetGrowTime()
    {
        double roll = new System.Random(m_nview.GetZDO().m_uid.GetHashCode()).NextDouble();
        return Mathf.Lerp(m_growTime, m_growTimeMax, (float)roll);
    }

    public double TimeSincePlanted()
    {
        long planted = m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        return (ZNet.instance.GetTime() - new DateTime(planted)).TotalSeconds;
    }

    public void SUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) { return; }
        UpdateStatus();
        if (m_status != Status.Healthy)
        {
            if (m_destroyIfCantGrow) { m_nview.Destroy(); }
            return;
        }
        if (TimeSincePlanted() >= GetGrowTime()) { Grow(); }
    }

    public void UpdateStatus()
    {
        Vector3 position = transform.position;
        Heightmap heightmap = Heightmap.FindHeightmap(position);
        // m_tolerateHeat and m_tolerateCold are never read in this stub. Valheim's Plant also
        // fails a plant in too hot or too cold a biome unless the plant tolerates it.
        if ((Heightmap.FindBiome(position) & m_biome) == 0) { m_status = Status.WrongBiome; }
        else if (m_needCultivatedGround && (!heightmap || !heightmap.IsCultivated(position))) { m_status = Status.NotCultivated; }
        else if (!HaveGrowSpace()) { m_status = Status.NoSpace; }
        else if (Physics.Raycast(position + Vector3.up, Vector3.up, 100f, RoofMask)) { m_status = Status.NoSun; }
        else { m_status = Status.Healthy; }
    }

    // Nothing but other plants within the grow radius.
    private bool HaveGrowSpace()
    {
        int count = Physics.OverlapSphereNonAlloc(transform.position, m_growRadius, s_hits, SpaceMask);
        for (int i = 0; i < count; i++)
        {
            if (!s_hits[i].transform.IsChildOf(transform) && !s_hits[i].GetComponentInParent<Plant>()) { return false; }
        }
        return true;
    }

    public void Grow()
    {
        GameObject prefab = m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)];
        GameObject grown = Instantiate(prefab, transform.position, transform.rotation);
        float scale = Random.Range(m_minScale, m_maxScale);
        ZNetView view = grown.GetComponent<ZNetView>();
        if (view) { view.SetLocalScale(Vector3.one * scale); } else { grown.transform.localScale = Vector3.one * scale; }
        TreeBase tree = grown.GetComponent<TreeBase>();
        if (tree) { tree.Grow(); }
        m_growEffect.Create(transform.position, transform.rotation);
        m_nview.Destroy();
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + " ( $piece_plant_" + m_status.ToString().ToLowerInvariant() + " )");
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

// A harvestable: picking drops its item and extra drops as ItemDrops, then it stays picked.
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_spawnOffset = 0.5f;
    public GameObject m_hideWhenPicked;
    public EffectList m_pickEffector = new EffectList();
    public Skills.SkillType m_pickRaiseSkill;
    public bool m_picked;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) { return; }
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        SetPicked(m_nview.GetZDO().GetBool(ZDOVars.s_picked, false));
    }

    public bool CanBePicked() => !m_picked && m_nview && m_nview.IsValid() && !m_nview.GetZDO().GetBool(ZDOVars.s_picked, false);

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!CanBePicked() || repeat) { return false; }
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || !CanBePicked()) { return; }
        // the picker named by the local player's id plays the pick and learns from it
        ZDOID picker = Player.m_localPlayer.GetZDOID();
        Drop(m_itemPrefab, m_dontScale ? m_amount : Mathf.Max(m_minAmountScaled, Game.instance.ScaleDrops(m_itemPrefab, m_amount)));
        for (int i = 0; i <= bonus; i++)
        {
            foreach (GameObject item in m_extraDrops.GetDropList())
            {
                Drop(item, 1);
            }
        }
        GameObject pickerObject = picker.IsNone() ? null : ZNetScene.instance.FindInstance(picker);
        Player player = pickerObject ? pickerObject.GetComponent<Player>() : null;
        if (player && m_pickRaiseSkill != Skills.SkillType.None) { player.RaiseSkill(m_pickRaiseSkill, 1f); }
        m_pickEffector.Create(transform.position, Quaternion.identity);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    // The amount in stacks the item holds at most, each a drop of its own.
    private void Drop(GameObject prefab, int amount)
    {
        ItemDrop.DropStacks(prefab, amount, () => transform.position + Vector3.up * m_spawnOffset + Random.insideUnitSphere * 0.2f);
    }

    private void RPC_SetPicked(long sender, bool picked) => SetPicked(picked);

    /// <summary>
    /// This stub has no respawn timer. In Valheim, a Pickable with a respawn time clears its picked
    /// state again once that time has passed.
    /// </summary>
    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetBool(ZDOVars.s_picked, false) != picked) { m_nview.GetZDO().Set(ZDOVars.s_picked, picked); }
        if (m_hideWhenPicked) { m_hideWhenPicked.SetActive(!picked); }
    }

    public string GetHoverName() => Localization.instance.Localize(m_overrideName != "" ? m_overrideName
        : m_itemPrefab ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : name);

    public string GetHoverText() => m_picked ? "" : GetHoverName() + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
}

// A standing tree: damage fells it, leaving its stump in its place and its drops on the ground.
public class TreeBase : MonoBehaviour, Hoverable
{
    public string m_name = "$prop_tree";
    public float m_health = 100f;
    public int m_minToolTier;
    public GameObject m_trunk;
    public GameObject m_stubPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_respawnEffect = new EffectList();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid())
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_nview.Register("RPC_Grow", RPC_Grow);
        }
    }

    public void Damage(HitData hit)
    {
        if (m_nview.IsValid()) { m_nview.InvokeRPC("RPC_Damage", hit); }
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || hit.m_toolTier < m_minToolTier) { return; }
        // Damage is taken in full here. Valheim's TreeBase first lowers it by the tree's damage
        // modifiers.
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (health <= 0f) { Fell(); }
    }

    // The stump takes the tree's place and size.
    private void Fell()
    {
        // Only the stump and the drop list are spawned here. When felled, Valheim's TreeBase also
        // spawns its log prefab, which falls and can be chopped further.
        if (m_stubPrefab)
        {
            GameObject stub = Instantiate(m_stubPrefab, transform.position, transform.rotation);
            stub.GetComponent<ZNetView>().SetLocalScale(transform.localScale);
        }
        foreach (GameObject item in m_dropWhenDestroyed.GetDropList())
        {
            Instantiate(item, transform.position + Vector3.up + Random.insideUnitSphere, Quaternion.identity);
        }
        m_destroyedEffect.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }

    // A tree that just grew springs up: its trunk rises to full size.
    public void Grow() => m_nview.InvokeRPC(ZNetView.Everybody, "RPC_Grow");

    private void RPC_Grow(long sender)
    {
        m_respawnEffect.Create(transform.position, transform.rotation, transform);
        if (m_trunk) { StartCoroutine(GrowTrunk(m_trunk.transform)); }
    }

    private IEnumerator GrowTrunk(Transform trunk)
    {
        Vector3 full = trunk.localScale;
        for (float t = 0.1f; t < 1f; t += 0.1f)
        {
            trunk.localScale = full * t;
            yield return new WaitForSeconds(0.1f);
        }
        trunk.localScale = full;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public enum DestructibleType { Default = 1, Tree = 2 }

// A breakable object (nest, stump, rock): damage takes its health, destroying it spawns what it leaves.
public class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public ZNetView m_nview;
    public bool m_destroyed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) { m_nview.Register<HitData>("RPC_Damage", RPC_Damage); }
    }

    public void Damage(HitData hit)
    {
        if (m_nview.IsValid()) { m_nview.InvokeRPC("RPC_Damage", hit); }
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_destroyed || hit.m_toolTier < m_minToolTier) { return; }
        // Damage is taken in full here. Valheim's Destructible first lowers it by the object's
        // damage modifiers.
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (health <= 0f) { Destroy(hit); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hit = null)
    {
        if (m_destroyed) { return; }
        m_destroyed = true;
        if (m_spawnWhenDestroyed)
        {
            GameObject spawned = Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
            ZNetView view = spawned.GetComponent<ZNetView>();
            if (view) { view.SetLocalScale(transform.localScale); }
        }
        m_destroyedEffect.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>
/// This class has an empty body in this stub, as does MineRock5 below. In Valheim, both are
/// breakable rocks that take hits and drop items when they break.
/// </summary>
public class MineRock : MonoBehaviour
{
}

public class MineRock5 : MonoBehaviour
{
}
