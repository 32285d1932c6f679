// Stand-in for Valheim's CraftingStation and Recipe: a station opens the crafting panel for recipes of
// its name and lets pieces that need it be built within its range; a recipe makes an item of resources.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CraftingStation : MonoBehaviour, Interactable, Hoverable
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel = 4f;
    public float m_useDistance = 2f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public bool m_showBasicRecipies;
    public bool m_canRepair = true;
    public GameObject m_areaMarker;
    public GameObject m_inUseObject;
    public GameObject m_haveFireObject;
    public GameObject m_effectAreaCollider;
    public Transform m_roofCheckPoint;
    public Transform m_connectionPoint;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_allStations.Add(this);
    }

    private void OnDestroy() => m_allStations.Remove(this);

    /// <summary>
    /// In this stub the build range is m_rangeBuild alone and m_extraRangePerLevel is unused,
    /// whereas Valheim widens the range for each station level.
    /// </summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
        => m_allStations.Find(station => station.m_name == name && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild);

    public bool InUseDistance(Humanoid human) => human && Vector3.Distance(human.transform.position, transform.position) < m_useDistance;

    // The local player at hand gets this station and its crafting panel.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        // This stub does not check m_craftRequireRoof or m_craftRequireFire, though Valheim
        // refuses to open a station that lacks the roof or fire it needs.
        if (repeat || user != Player.m_localPlayer || !InUseDistance(user)) return false;
        ((Player)user).SetCraftingStation(this);
        InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return Localization.instance.Localize(InUseDistance(Player.m_localPlayer)
            ? m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use"
            : "<color=grey>$piece_toofar</color>");
    }

    public string GetHoverName() => m_name;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;
}
