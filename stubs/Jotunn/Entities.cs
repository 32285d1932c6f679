// Stand-in for Jotunn.Entities: a mod's prefabs, pieces, items, recipes, translations and console commands.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }

        // fixReference asks Jotunn to swap mock references for vanilla ones; these prefabs hold none.
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal PieceConfig Config { get; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            Config = pieceConfig;
            pieceConfig.Apply(Piece);
        }

        /// <summary>A piece cloned from the named vanilla piece.</summary>
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, baseName), false, pieceConfig)
        {
        }
    }

    public class CustomRecipe
    {
        public Recipe Recipe { get; }
        internal ItemConfig Config { get; }

        internal CustomRecipe(Recipe recipe, ItemConfig config)
        {
            Recipe = recipe;
            Config = config;
            config.Apply(recipe);
        }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }

        /// <summary>An item cloned from the named vanilla item, with the config's looks and, if it has costs
        /// or a station, a recipe for it.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            itemConfig.Apply(ItemDrop.m_itemData.m_shared);
            if (itemConfig.Requirements.Length > 0 || !string.IsNullOrEmpty(itemConfig.CraftingStation))
            {
                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + name;
                recipe.m_item = ItemDrop;
                recipe.m_enabled = true;
                Recipe = new CustomRecipe(recipe, itemConfig);
            }
        }
    }

    public class CustomLocalization
    {
        // Tokens (without '$') and their text, per language.
        internal readonly Dictionary<string, Dictionary<string, string>> Languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> tokens)
        {
            if (!Languages.TryGetValue(language, out var words))
            {
                Languages[language] = words = new Dictionary<string, string>();
            }
            foreach (var token in tokens)
            {
                words[token.Key] = token.Value;
            }
            LocalizationManager.Instance.Apply(Localization.instance);
        }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public virtual string Help => "";
        public virtual bool IsCheat => false;

        public abstract void Run(string[] args);
    }
}
