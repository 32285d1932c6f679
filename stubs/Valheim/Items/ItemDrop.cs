// Stand-in for Valheim's ItemDrop (an item lying in the world), its ItemData and SharedData, DropTable
// (weighted random drops) and Vector2i (a slot position).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    // The item knows its prefab, and shares the prefab's data as the game's items do.
    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab)
        {
            m_itemData.m_dropPrefab = prefab;
            m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        }
    }

    private void OnDestroy() => s_instances.Remove(this);

    public void SetStack(int stack) => m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize);

    // A new item belongs to the current world level.
    public static void OnCreateNew(ItemDrop item) => item.m_itemData.m_worldLevel = Game.m_worldLevel;

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (!item.m_dropPrefab) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    // New drops of the prefab together holding the amount, each at most a full stack, each at its own point.
    internal static List<ItemDrop> DropStacks(GameObject prefab, int amount, Func<Vector3> position)
    {
        List<ItemDrop> drops = new List<ItemDrop>();
        while (prefab && amount > 0)
        {
            ItemDrop drop = Instantiate(prefab, position(), Quaternion.identity).GetComponent<ItemDrop>();
            int stack = Mathf.Min(amount, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
            drop.SetStack(stack);
            OnCreateNew(drop);
            amount -= stack;
            drops.Add(drop);
        }
        return drops;
    }

    [Serializable]
    public class ItemData
    {
        /// <summary>
        /// Only four of the game's item types are declared in this stub, with the game's numbers;
        /// the game's enum has many more, such as weapons, armor and ammo.
        /// </summary>
        public enum ItemType
        {
            Material = 1, Consumable = 2,
            Misc = 16, Tool = 19
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        // The copy shares the shared data.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        /// <summary>
        /// compare is ignored in this stub, and the text holds only description, quality, crafter
        /// and weight, unlike the game's fuller tooltip, which also lists stats such as durability
        /// and damage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool compare = false)
        {
            StringBuilder text = new StringBuilder(item.m_shared.m_description).Append('\n');
            if (item.m_shared.m_maxQuality > 1) text.Append("\n$item_quality: <color=orange>").Append(qualityLevel).Append("</color>");
            if (!crafting && item.m_crafterID != 0L) text.Append("\n$item_crafter: <color=orange>").Append(item.m_crafterName).Append("</color>");
            float weight = item.m_shared.m_weight * (stackOverride >= 0 ? stackOverride : item.m_stack);
            text.Append("\n$item_weight: <color=orange>").Append(weight.ToString("0.0")).Append("</color>");
            return text.ToString();
        }
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public bool IsEmpty() => m_drops.Count == 0;

    // One entry per item: m_dropMin..m_dropMax rolls by weight, each a stack scaled by the resource rate
    // unless m_dontScale.
    public List<GameObject> GetDropList()
    {
        List<GameObject> items = new List<GameObject>();
        if (IsEmpty() || UnityEngine.Random.value > m_dropChance) return items;
        List<DropData> left = new List<DropData>(m_drops);
        int rolls = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < rolls && left.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData drop in left) total += drop.m_weight;
            float pick = UnityEngine.Random.Range(0f, total);
            DropData chosen = left[left.Count - 1];
            foreach (DropData drop in left)
            {
                if (pick <= drop.m_weight)
                {
                    chosen = drop;
                    break;
                }
                pick -= drop.m_weight;
            }
            int stack = UnityEngine.Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1);
            if (!chosen.m_dontScale) stack = Game.instance.ScaleDrops(chosen.m_item, stack);
            for (int j = 0; j < stack; j++) items.Add(chosen.m_item);
            if (m_oneOfEach) left.Remove(chosen);
        }
        return items;
    }
}

[Serializable]
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}
