// Stand-in for Valheim's Container: a chest's inventory kept in its ZDO, who has it open (the in-use flag
// in the ZDO, the opener owning it), opening it in the InventoryGui, and dropping everything.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone = true;
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_nview;
    public Inventory m_inventory;

    private bool m_inUse;
    private bool m_loading;
    private string m_loadedItems = "";   // the ZDO's items as last loaded or saved

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview && m_nview.IsValid()) Load();
        UpdateUseVisual();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    // Only the owner marks it; the ZDO tells everyone else.
    public void SetInUse(bool inUse)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_inUse == inUse) return;
        m_inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        UpdateUseVisual();
        (inUse ? m_openEffects : m_closeEffects).Create(transform.position, transform.rotation);
    }

    private void UpdateUseVisual()
    {
        if (m_open) m_open.SetActive(m_inUse);
        if (m_closed) m_closed.SetActive(!m_inUse);
    }

    // Reads the items from the ZDO when they changed there; true if it did.
    public bool Load()
    {
        if (!m_nview.IsValid()) return false;
        string items = m_nview.GetZDO().GetString(ZDOVars.s_items, "");
        if (items == m_loadedItems) return false;
        m_loadedItems = items;
        m_loading = true;
        m_inventory.Load(new ZPackage(items));
        m_loading = false;
        return true;
    }

    public void Save()
    {
        ZPackage package = new ZPackage();
        m_inventory.Save(package);
        m_loadedItems = package.GetBase64();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_loadedItems);
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview && m_nview.IsValid() && m_nview.IsOwner()) Save();
    }

    public void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            ItemDrop.DropItem(item, 0, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        m_inventory.RemoveAll();
    }

    // Opens it unless someone else has it open: the opener takes the ZDO and the panel shows it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid() || character != Player.m_localPlayer) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        if (!m_nview.IsOwner() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0)
        {
            character.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return true;
        }
        m_nview.ClaimOwnership();
        Load();
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText()
    {
        string empty = m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "";
        return Localization.instance.Localize(m_name + empty + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public string GetHoverName() => m_name;
}
