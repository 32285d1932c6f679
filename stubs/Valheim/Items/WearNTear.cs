// Stand-in for Valheim's WearNTear: a piece's health kept in its ZDO, its removal and its destruction.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    public bool m_autoCreateFragments = true;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public GameObject[] m_fragmentRoots;
    public EffectList m_destroyedEffect = new EffectList();
    public Action m_onDestroyed;
    public ZNetView m_nview;
    public Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<bool>("RPC_Remove", RPC_Remove);
    }

    public void OnPlaced()
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    // Asks the owner to take the piece down, its costs given back unless blockDrop.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(bool blockDrop = false)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Remove", blockDrop);
    }

    private void RPC_Remove(long sender, bool blockDrop)
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) Destroy(null, blockDrop);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        // The hit's full total is subtracted here. Valheim's WearNTear first reduces it by the
        // piece's damage modifiers, and it also tracks structural support, which this stub lacks.
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_nview.GetZDO().Set(ZDOVars.s_health, 0f);
        if (!blockDrop && m_piece) m_piece.DropResources(hitData);
        m_onDestroyed?.Invoke();
        m_destroyedEffect.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}
