// Stand-in for Valheim's Humanoid and Skills: a character with an inventory and an item in its right
// hand (a tool with a piece table puts a player into place mode), and the skills it raises.
using System.Collections.Generic;

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
        m_rightItem = item;
        item.m_equipped = true;
        SetPlaceMode(item.m_shared.m_buildPieces);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item != m_rightItem) return;
        item.m_equipped = false;
        m_rightItem = null;
        SetPlaceMode(null);
    }

    protected virtual void SetPlaceMode(PieceTable buildPieces) { }
}

public class Skills
{
    public enum SkillType
    {
        None = 0,
        Farming = 106
    }

    private readonly Dictionary<SkillType, float> m_raised = new Dictionary<SkillType, float>();

    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        m_raised.TryGetValue(skill, out float raised);
        m_raised[skill] = raised + factor;
    }
}
