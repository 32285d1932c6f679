// Stand-in for Jotunn.Configs: what a mod says about its pieces, items and their costs, resolved against the game's prefabs.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item = null, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        /// <summary>The game's requirement, its item looked up by prefab name; null when there is no such item.</summary>
        public Piece.Requirement GetRequirement()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(Item);
            ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!item)
            {
                Logger.LogWarning($"requirement item {Item} not found");
                return null;
            }
            return new Piece.Requirement { m_resItem = item, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }

        internal static Piece.Requirement[] Resolve(IEnumerable<RequirementConfig> requirements) =>
            requirements.Select(r => r.GetRequirement()).Where(r => r != null).ToArray();

        // The named station's prefab; callers pass a name only when the config sets one.
        internal static CraftingStation Station(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (!prefab)
            {
                Logger.LogWarning($"crafting station {name} not found");
                return null;
            }
            return prefab.GetComponent<CraftingStation>();
        }
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public Sprite Icon;
        public string PieceTable;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        public void AddRequirement(string item, int amount, bool recover = false) =>
            Requirements = Requirements.Append(new RequirementConfig(item, amount, 0, recover)).ToArray();

        /// <summary>Writes name, description, icon, costs and station into the piece; unset ones stay as they are.</summary>
        public void Apply(Piece piece)
        {
            piece.m_name = Name ?? piece.m_name;
            piece.m_description = Description ?? piece.m_description;
            piece.m_icon = Icon ? Icon : piece.m_icon;
            if (Requirements.Length > 0)
            {
                piece.m_resources = RequirementConfig.Resolve(Requirements);
            }
            if (!string.IsNullOrEmpty(CraftingStation))
            {
                piece.m_craftingStation = RequirementConfig.Station(CraftingStation);
            }
        }
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public Sprite[] Icons;
        public int StackSize;
        public int Amount = 1;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        // An item's costs are recoverable, as the game's own recipe requirements are.
        public void AddRequirement(string item, int amount, int amountPerLevel = 0) =>
            Requirements = Requirements.Append(new RequirementConfig(item, amount, amountPerLevel, true)).ToArray();

        public void Apply(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_name = Name ?? shared.m_name;
            shared.m_description = Description ?? shared.m_description;
            shared.m_icons = Icons ?? shared.m_icons;
            shared.m_maxStackSize = StackSize > 0 ? StackSize : shared.m_maxStackSize;
        }

        /// <summary>Writes amount, costs and station into the recipe; no station set keeps the recipe's own.</summary>
        public void Apply(Recipe recipe)
        {
            recipe.m_amount = Amount;
            recipe.m_resources = RequirementConfig.Resolve(Requirements);
            if (!string.IsNullOrEmpty(CraftingStation))
            {
                recipe.m_craftingStation = RequirementConfig.Station(CraftingStation);
            }
        }
    }
}
