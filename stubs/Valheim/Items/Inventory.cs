// Stand-in for Valheim's Inventory: items in a grid of slots (row by row), stacked by name, quality and
// world level; counting, removing, room checks, cheated items, and saving to a ZPackage.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    private void Changed() => m_onChanged?.Invoke();

    public int GetHeight() => m_height;

    public void SetHeight(int height)
    {
        m_height = height;
        Changed();
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel)
        => item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Matches(item, name, quality, matchWorldLevel)) count += item.m_stack;
        return count;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;

    // Room left on the stacks of that name and world level.
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel) space += Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        return space;
    }

    private int Room(ItemDrop.ItemData item, int worldLevel)
    {
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData stack in m_inventory)
            if (Stacks(stack, item, worldLevel)) room += stack.m_shared.m_maxStackSize - stack.m_stack;
        return room;
    }

    private static bool Stacks(ItemDrop.ItemData stack, ItemDrop.ItemData item, int worldLevel)
        => stack != item && stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality
           && stack.m_worldLevel == worldLevel && stack.m_stack < stack.m_shared.m_maxStackSize;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
        return Room(item, Game.m_worldLevel) >= (stack > 0 ? stack : item.m_stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item, item.m_worldLevel) >= (stack > 0 ? stack : item.m_stack);

    // Fills the matching stacks first; the rest takes the first empty slot.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack <= 0 || !Stacks(stack, item, item.m_worldLevel)) continue;
            int moved = Mathf.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            stack.m_cheated |= item.m_cheated;
            item.m_stack -= moved;
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = FindEmptySlot();
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    // New items of the prefab at the current world level, in full stacks; the last one added, or null.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount, int quality = 1)
    {
        ItemDrop.ItemData added = null;
        while (amount > 0)
        {
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_quality = quality;
            item.m_worldLevel = Game.m_worldLevel;
            item.m_stack = Mathf.Min(amount, item.m_shared.m_maxStackSize);
            amount -= item.m_stack;
            if (!AddItem(item)) return null;
            added = item;
        }
        return added;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Takes the amount from the matching stacks in slot list order.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0) break;
            if (!Matches(item, name, itemQuality, worldLevelBased)) continue;
            int taken = Mathf.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // Whether paying the requirements would take a cheated item.
    public bool ItemCheated(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (!requirement.m_resItem) continue;
            int left = requirement.GetAmount(qualityLevel);
            foreach (ItemDrop.ItemData item in m_inventory)
            {
                if (left <= 0 || !Matches(item, requirement.m_resItem.m_itemData.m_shared.m_name, -1, true)) continue;
                if (item.m_cheated) return true;
                left -= item.m_stack;
            }
        }
        return false;
    }

    public void GetAllPieceTables(List<PieceTable> tables)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_buildPieces && !tables.Contains(item.m_shared.m_buildPieces)) tables.Add(item.m_shared.m_buildPieces);
    }

    /// <summary>
    /// This layout has no leading version number and leaves out the durability, equipped state and
    /// custom data that Valheim's inventory saves, so only Load below reads it back.
    /// </summary>
    public void Save(ZPackage package)
    {
        package.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            package.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            package.Write(item.m_stack);
            package.Write(item.m_quality);
            package.Write(item.m_worldLevel);
            package.Write(item.m_gridPos.x);
            package.Write(item.m_gridPos.y);
            package.Write(item.m_cheated);
            package.Write(item.m_crafterID);
            package.Write(item.m_crafterName ?? "");
        }
    }

    // Replaces the contents with the saved items; items whose prefab is unknown are lost.
    public void Load(ZPackage package)
    {
        m_inventory.Clear();
        int count = package.ReadInt();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(package.ReadString());
            ItemDrop.ItemData item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = package.ReadInt();
            item.m_quality = package.ReadInt();
            item.m_worldLevel = package.ReadInt();
            item.m_gridPos = new Vector2i(package.ReadInt(), package.ReadInt());
            item.m_cheated = package.ReadBool();
            item.m_crafterID = package.ReadLong();
            item.m_crafterName = package.ReadString();
            if (prefab) m_inventory.Add(item);
        }
        Changed();
    }
}
