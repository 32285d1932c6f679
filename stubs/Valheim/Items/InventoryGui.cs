// Stand-in for Valheim's InventoryGui: the open container (marked in use while open) and the crafting
// panel of the player's station: its recipe list, the selected recipe, and crafting it after a delay.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public struct RecipeDataPair
    {
        public Recipe Recipe;
    }

    public static InventoryGui instance;

    public float m_craftDuration = 2f;
    public Container m_currentContainer;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public string m_recipeTooltip = "";

    private float m_craftTimer = -1f;
    private List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Crafting finishes m_craftDuration after the craft button was pressed.
    private void Update()
    {
        if (m_craftTimer < 0f) return;
        m_craftTimer += Time.deltaTime;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        if (Player.m_localPlayer) DoCrafting(Player.m_localPlayer);
        m_craftRecipe = null;
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    /// <summary>
    /// activeGroup is ignored in this stub, unlike the game, which uses it to choose the crafting
    /// tab group shown when the panel opens.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        if (container && container != m_currentContainer)
        {
            CloseContainer();
            m_currentContainer = container;
            container.SetInUse(true);
        }
        Player player = Player.m_localPlayer;
        if (player && player.GetCurrentCraftingStation()) UpdateCraftingPanel();
    }

    public void Hide()
    {
        m_craftTimer = -1f;
        CloseContainer();
        if (Player.m_localPlayer) Player.m_localPlayer.SetCraftingStation(null);
    }

    public void CloseContainer()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    // Lists the player's available recipes, keeping the selected one if it is still there.
    public void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        m_recipes.Clear();
        if (player) player.GetAvailableRecipes(ref m_recipes);
        m_availableRecipes.Clear();
        foreach (Recipe recipe in m_recipes) m_availableRecipes.Add(new RecipeDataPair { Recipe = recipe });
        int index = m_availableRecipes.FindIndex(pair => pair.Recipe == m_selectedRecipe.Recipe);
        SetRecipe(index >= 0 ? index : 0);
    }

    /// <summary>
    /// center is ignored in this stub, unlike the game, which uses it to scroll the recipe list to
    /// the selected entry.
    /// </summary>
    public void SetRecipe(int index, bool center = false)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        Recipe recipe = m_selectedRecipe.Recipe;
        m_recipeTooltip = recipe ? ItemDrop.ItemData.GetTooltip(recipe.m_item.m_itemData, 1, true, Game.m_worldLevel) : "";
    }

    // Starts crafting the selected recipe if its item would fit into the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe.Recipe;
        if (!player || !recipe) return;
        if (!player.GetInventory().CanAddItem(recipe.m_item.gameObject, recipe.m_amount))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        m_craftRecipe = recipe;
        m_craftTimer = 0f;
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station) station.m_craftItemEffects.Create(player.transform.position, Quaternion.identity);
    }

    // Checks and takes the costs (none with the no-cost cheat or the NoCraftCost key) and gives the item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (!recipe) return;
        bool free = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        if (!free && !player.HaveRequirements(recipe, false, 1)) return;
        if (!player.GetInventory().CanAddItem(recipe.m_item.gameObject, recipe.m_amount))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        ItemDrop.ItemData item = player.GetInventory().AddItem(recipe.m_item.gameObject, recipe.m_amount);
        if (item != null)
        {
            item.m_crafterID = player.GetPlayerID();
            item.m_crafterName = player.GetPlayerName();
        }
        if (!free) player.ConsumeResources(recipe.m_resources, 1);
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station) station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
        UpdateCraftingPanel();
    }
}
