// Stand-in for Valheim's Player: the local player, known pieces and recipes, building with a tool's
// piece table (ghost, placement status, costs), the current crafting station, interaction.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation,
        WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits
    }

    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public float m_maxPlaceDistance = 8f;
    public float m_placeRotation;   // degrees about the vertical axis

    public HashSet<string> m_knownRecipes = new HashSet<string>();   // piece names and recipe item names
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Skills m_skills = new Skills();
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public bool m_noPlacementCost;

    private CraftingStation m_currentStation;
    private long m_playerID;
    private string m_playerName = "";

    private static readonly int s_placeRayMask =
        LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_placementGhost) Destroy(m_placementGhost);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    // The local player's ghost follows the camera while a tool is in hand.
    protected override void Update()
    {
        base.Update();
        if (this == m_localPlayer && InPlaceMode()) UpdatePlacementGhost(false);
    }

    // -- who -----------------------------------------------------------------

    public void SetLocalPlayer() => m_localPlayer = this;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
        }
    }

    // Other clients' players are known by their ZDO.
    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;
    public string GetPlayerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, m_playerName) : m_playerName;
    public override bool IsPlayer() => true;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players)
            if (Vector3.Distance(player.transform.position, point) < range) players.Add(player);
    }

    public static bool IsPlayerInRange(Vector3 point, float range) => s_players.Exists(player => Vector3.Distance(player.transform.position, point) < range);

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    // -- knowledge -------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownPiece(Piece piece)
    {
        if (m_knownRecipes.Add(piece.m_name)) Message(MessageHud.MessageType.TopLeft, "$msg_newpiece: " + piece.m_name, 0, piece.m_icon);
    }

    public void AddKnownRecipe(Recipe recipe)
    {
        string name = recipe.m_item.m_itemData.m_shared.m_name;
        if (m_knownRecipes.Add(name)) Message(MessageHud.MessageType.TopLeft, "$msg_newrecipe: " + name, 0, recipe.m_item.m_itemData.GetIcon());
    }

    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);

    // What the player carries becomes known, and with it what can be made of it.
    private void OnInventoryChanged()
    {
        if (m_rightItem != null && !m_inventory.ContainsItem(m_rightItem)) UnequipItem(m_rightItem);
        UpdateKnownRecipesList();
    }

    // Learns the recipes and the pieces of carried tools whose materials are known.
    public void UpdateKnownRecipesList()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) AddKnownItem(item);
        if (ObjectDB.instance)
        {
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe && recipe.m_enabled && recipe.m_item && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)
                    && HaveRequirements(recipe, true, 0))
                    AddKnownRecipe(recipe);
            }
        }
        List<PieceTable> tables = new List<PieceTable>();
        m_inventory.GetAllPieceTables(tables);
        foreach (PieceTable table in tables)
        {
            foreach (GameObject prefab in table.m_pieces)
            {
                Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
                if (piece && piece.m_enabled && !m_knownRecipes.Contains(piece.m_name) && HaveRequirements(piece, RequirementMode.IsKnown))
                    AddKnownPiece(piece);
            }
        }
        UpdateAvailablePiecesList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces) m_buildPieces.UpdateAvailable(m_knownRecipes, m_noPlacementCost);
        SetupPlacementGhost();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetCharacterKnownItems()
    {
        m_knownRecipes.Clear();
        m_knownMaterial.Clear();
        UpdateAvailablePiecesList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetCharacter()
    {
        m_customData.Clear();
        m_skills = new Skills();
        ResetCharacterKnownItems();
    }

    // -- building --------------------------------------------------------------

    protected override void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
    }

    public bool InPlaceMode() => m_buildPieces;
    public Piece GetSelectedPiece() => m_buildPieces ? m_buildPieces.GetSelectedPiece() : null;

    // Selects one of the available pieces of the tool in hand.
    public bool SetSelectedPiece(Piece piece)
    {
        if (!m_buildPieces || !m_buildPieces.SetSelected(piece)) return false;
        SetupPlacementGhost();
        return true;
    }

    public void ToggleNoPlacementCost()
    {
        m_noPlacementCost = !m_noPlacementCost;
        UpdateAvailablePiecesList();
    }

    public bool NoCostCheat() => m_noPlacementCost;

    // A copy of the selected piece without a ZDO, on the ghost layer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost()
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = null;
        Piece piece = GetSelectedPiece();
        if (!piece) return;
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(piece.gameObject);
        m_placementGhost.SetActive(true);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = piece.gameObject.name;
        int ghost = LayerMask.NameToLayer("ghost");
        foreach (Transform part in m_placementGhost.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = ghost;
    }

    // Puts the ghost where the camera's forward ray meets the ground or a piece, and judges the spot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_placementGhost)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        Transform eye = GameCamera.instance ? GameCamera.instance.transform : transform;
        if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 50f, s_placeRayMask)
            || Vector3.Distance(hit.point, transform.position) > m_maxPlaceDistance)
        {
            m_placementStatus = PlacementStatus.NoRayHits;
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        Vector3 point = hit.point;
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotation, 0f);
        Piece piece = m_placementGhost.GetComponent<Piece>();
        Heightmap ground = hit.collider.GetComponent<Heightmap>();
        m_placementStatus = PlacementStatus.Valid;
        // Only a handful of checks run in this stub, so MoreSpace, BlockedbyPlayer,
        // ExtensionMissingStation, NeedDirt, NotInDungeon and NoTeleportArea are not set here.
        // Valheim's Player also tests the ghost for clipping into other objects, players in the
        // way, snapping, and a nearby station for extension pieces.
        if (piece.m_groundOnly && !ground) m_placementStatus = PlacementStatus.Invalid;
        else if (piece.m_cultivatedGroundOnly && (!ground || !ground.IsCultivated(point))) m_placementStatus = PlacementStatus.NeedCultivated;
        else if (piece.m_noInWater && point.y < ZoneSystem.instance.m_waterLevel) m_placementStatus = PlacementStatus.Invalid;
        else if (piece.m_onlyInBiome != 0 && (Heightmap.FindBiome(point) & piece.m_onlyInBiome) == 0) m_placementStatus = PlacementStatus.WrongBiome;
        else if (Location.IsInsideNoBuildLocation(point)) m_placementStatus = PlacementStatus.NoBuildZone;
        else if (!PrivateArea.CheckAccess(point, 0f, flashGuardStone)) m_placementStatus = PlacementStatus.PrivateZone;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    public void SetPlacementGhostValid(bool valid)
    {
        if (m_placementGhost) m_placementGhost.GetComponent<Piece>().SetInvalidPlacementHeightlight(!valid);
    }

    // Places the piece at its ghost if the spot and the costs allow it, saying why not otherwise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        string refusal = m_placementStatus switch
        {
            PlacementStatus.Valid => null,
            PlacementStatus.NoBuildZone => "$msg_nobuildzone",
            PlacementStatus.PrivateZone => "$msg_privatezone",
            PlacementStatus.WrongBiome => "$msg_wrongbiome",
            PlacementStatus.NeedCultivated => "$msg_needcultivated",
            PlacementStatus.MoreSpace => "$msg_needspace",
            _ => "$msg_invalidplacement",
        };
        if (refusal == null && !m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild)) refusal = "$msg_missingrequirement";
        if (refusal != null)
        {
            Message(MessageHud.MessageType.Center, refusal);
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        return true;
    }

    public GameObject PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        GameObject placed = Instantiate(piece.gameObject, position, rotation);
        Piece placedPiece = placed.GetComponent<Piece>();
        placedPiece.SetCreator(GetPlayerID());
        if (m_noPlacementCost && placedPiece.m_nview && placedPiece.m_nview.IsValid()) placedPiece.m_nview.GetZDO().Set(ZDOVars.s_cheated, true);
        WearNTear wear = placed.GetComponent<WearNTear>();
        if (wear) wear.OnPlaced();
        foreach (IPlaced part in placed.GetComponents<IPlaced>()) part.OnPlaced();
        piece.m_placeEffect.Create(position, rotation, placed.transform);
        // The prefab's own requirements, so that patches can tell which piece pays.
        if (!m_noPlacementCost && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) ConsumeResources(piece.m_resources, 0);
        return placed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (requirement.m_resItem && amount > 0)
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.CanBuild)
        {
            if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) return false;
            if (ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return true;
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (!requirement.m_resItem || requirement.m_amount <= 0) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown ? !m_knownMaterial.Contains(name)
                : mode == RequirementMode.CanAlmostBuild ? !m_inventory.HaveItem(name)
                : m_inventory.CountItems(name) < requirement.m_amount)
                return false;
        }
        return true;
    }

    // discover: only whether the materials are known; else the station and the items at hand.
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && !RequiredCraftingStation(recipe, qualityLevel)) return false;
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (!requirement.m_resItem) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (discover ? requirement.m_amount > 0 && !m_knownMaterial.Contains(name)
                : m_inventory.CountItems(name) < requirement.GetAmount(qualityLevel) * amount)
                return false;
        }
        return true;
    }

    // -- crafting --------------------------------------------------------------

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    // A recipe with a station needs one of that name at hand; one without needs a station showing basic recipes, or none.
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel)
    {
        CraftingStation required = recipe.GetRequiredStation(qualityLevel);
        // Only the station's name is compared here. Valheim's Player also requires the current
        // station's level to reach the level the recipe needs for that quality.
        if (required) return m_currentStation && m_currentStation.m_name == required.m_name;
        return !m_currentStation || m_currentStation.m_showBasicRecipies;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe && recipe.m_enabled && recipe.m_item && RequiredCraftingStation(recipe, 1)
                && (m_noPlacementCost || m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)))
                available.Add(recipe);
        }
    }

    // -- interaction -----------------------------------------------------------

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        // The interactable is called straight away in this stub. Valheim's Player also throttles
        // held, repeating interactions with a short delay between calls.
        Interactable interactable = go ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }
}
