/*
 * Sets up the pieces that belong to a Sproti tree: its input and output chests, a limit of one
 * tree per player, and the nursery marker. TreeChest clones the wooden chest, keeps every live
 * chest in a static list, and finds its tree by reversing the chest's offset from the tree; the
 * owner removes a chest after two lookups in a row find no tree in a loaded zone. TreeLimit caches
 * on the client whether the player already owns a tree. It refreshes that cache through routed
 * RPCs that are registered when the game starts, and uses it to block the placement and turn the
 * ghost red. The same RPC pattern serves a lookup that prints trees or nurseries to the console
 * and pings the nearest one. TreeNursery builds the marker from the workbench and refuses to place
 * it when NurseryLimit objects, when the player has no tree, when the tree is more than 32 m away,
 * when a foreign area is near, or when costs are paid without a level-one hoe.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Sproti;

// The input and output chests that belong to a Sproti tree.
internal class TreeChest : MonoBehaviour
{
    /// <summary>
    /// The kind picks the prefab name and, through SprotiHouse, the chest's offset and rotation
    /// relative to the tree.
    /// </summary>
    public enum Kind { Input, Output }

    /// <summary>
    /// Seconds passed to Invoke: the first check runs 5 s after Awake or after a tree unloads, and
    /// retries follow every 10 s.
    /// </summary>
    private const float OrphanCheckDelay = 5;
    private const float OrphanCheckInterval = 10;

    public Kind m_kind;
    public Container Container { get; private set; }
    /// <summary>
    /// Holds each chest whose ZNetView was valid in Awake; OnDestroy removes it again. FindAt scans
    /// this list in order.
    /// </summary>
    public static readonly List<TreeChest> Instances = new List<TreeChest>();

    private ZNetView m_nview;
    /// <summary>
    /// Set by the first check that finds no tree, so removal needs two such checks in a row.
    /// </summary>
    private bool m_treeMissing;

    public static string PrefabName(Kind kind)
    {
        return kind == Kind.Input ? "Sproti_ChestInput" : "Sproti_ChestOutput";
    }

    public static void AddPrefabs()
    {
        AddPrefab(Kind.Input, "$sproti_chest_input");
        AddPrefab(Kind.Output, "$sproti_chest_output");
    }

    private static void AddPrefab(Kind kind, string name)
    {
        // The cloned wood chest cannot be removed with the hammer and has its WearNTear destroyed.
        // It leaves only through Remove, which OwnerRemoval or the orphan check calls.
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName(kind), "piece_chest_wood");
        prefab.GetComponent<Container>().m_name = name;
        Piece piece = prefab.GetComponent<Piece>();
        piece.m_name = name;
        piece.m_canBeRemoved = false;
        UnityEngine.Object.DestroyImmediate(prefab.GetComponent<WearNTear>());
        SprotiHouse.DressChest(prefab, kind);
        prefab.AddComponent<TreeChest>().m_kind = kind;
        PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
    }

    /// <summary>
    /// Matches on horizontal distance only and returns the first chest of that kind within
    /// AnchorTolerance, or null when there is none.
    /// </summary>
    public static TreeChest FindAt(Kind kind, Vector3 position)
    {
        foreach (TreeChest chest in Instances)
        {
            if (chest.m_kind == kind && Utils.DistanceXZ(chest.transform.position, position) <= SprotiTree.AnchorTolerance)
            {
                return chest;
            }
        }
        return null;
    }

    public void RequestRemove()
    {
        OwnerRemoval.Request(m_nview);
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Objects without a valid ZNetView never join Instances, never register for removal and
        // never schedule checks; Start returns early for them too.
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }
        Container = GetComponent<Container>();
        Instances.Add(this);
        OwnerRemoval.Register(m_nview, Remove);
        SprotiTree.Unloaded += OnTreeUnloaded;
        // The delay gives the tree time to load before the first lookup.
        ScheduleOrphanCheck(OrphanCheckDelay);
    }

    private void Start()
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }
        // A tree with the Chests perk enlarges the chest. Only input chests listen for inventory
        // changes.
        SprotiTree tree = SprotiTree.FindAt(TreePosition);
        if (tree != null && tree.HasPerk(TreePerks.Perk.Chests))
        {
            TreePerks.EnlargeChest(Container);
        }
        if (m_kind == Kind.Input)
        {
            Container.GetInventory().m_onChanged += OnInventoryChanged;
        }
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
        SprotiTree.Unloaded -= OnTreeUnloaded;
    }

    private void OnTreeUnloaded()
    {
        ScheduleOrphanCheck(OrphanCheckDelay);
    }

    private void ScheduleOrphanCheck(float delay)
    {
        // At most one check is pending at a time. While one is waiting, a new request with a
        // different delay is dropped, so repeated unload events do not stack.
        if (!IsInvoking("CheckOrphaned"))
        {
            Invoke("CheckOrphaned", delay);
        }
    }

    // Reports to whoever has the input chest open.
    private void OnInventoryChanged()
    {
        InventoryGui gui = InventoryGui.instance;
        // Reports only when this very container is open in the local inventory window, so the
        // message reaches the player who is filling it.
        if (!m_nview.IsValid() || !gui || !gui.IsContainerOpen() || gui.m_currentContainer != Container)
        {
            return;
        }
        // Per item name, the new total is compared with the snapshot. For example, with 3 carrot
        // seeds in the snapshot, 5 now is checked and 2 now is skipped; a name already reported
        // during this opening is skipped too.
        Dictionary<string, int> counts = Count();
        SprotiTree tree = null;
        foreach (KeyValuePair<string, int> item in counts)
        {
            m_counts.TryGetValue(item.Key, out int old);
            if (item.Value <= old || m_reported.Contains(item.Key))
            {
                continue;
            }
            // The tree is looked up at most once per change, and only when some total went up.
            tree = tree ? tree : SprotiTree.FindAt(TreePosition);
            if (!tree || !Player.m_localPlayer)
            {
                continue;
            }
            // A tree seed needs the nursery area. Any other item is checked against what grows at
            // this tree. Each failure is reported once per opening.
            if (Planting.IsTreeSeed(item.Key) && !tree.GetComponent<TreeNursery>().HasArea)
            {
                m_reported.Add(item.Key);
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_sproti_no_nursery");
            }
            else if (Planting.WontGrowAt(tree, item.Key))
            {
                m_reported.Add(item.Key);
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize(item.Key) + " " + Localization.instance.Localize("$msg_sproti_wont_grow"));
            }
        }
        // The snapshot is replaced even when nothing was reported, so the next change is measured
        // from the current totals.
        m_counts = counts;
    }

    private Dictionary<string, int> m_counts = new Dictionary<string, int>();
    /// <summary>
    /// Cleared whenever the chest opens, so each item name is reported at most once per opening.
    /// </summary>
    private readonly HashSet<string> m_reported = new HashSet<string>(); // per open

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    private static class Opened
    {
        /// <summary>
        /// Runs after the inventory window opens. It takes the snapshot so that items already in
        /// the input chest raise no messages.
        /// </summary>
        private static void Postfix(Container container)
        {
            TreeChest chest = container ? container.GetComponent<TreeChest>() : null;
            if (chest && chest.m_kind == Kind.Input)
            {
                chest.m_reported.Clear();
                chest.m_counts = chest.Count();
            }
        }
    }

    /// <summary>
    /// Sums stacks by shared item name: stacks of 50 and 20 of the same item give 70 under one key.
    /// </summary>
    private Dictionary<string, int> Count()
    {
        Dictionary<string, int> counts = new Dictionary<string, int>();
        foreach (ItemDrop.ItemData item in Container.GetInventory().GetAllItems())
        {
            counts.TryGetValue(item.m_shared.m_name, out int count);
            counts[item.m_shared.m_name] = count + item.m_stack;
        }
        return counts;
    }

    /// <summary>
    /// Recovers the tree's rotation as the chest's rotation times the inverse of ChestRotation,
    /// then subtracts ChestOffset turned by that rotation from the chest's position.
    /// </summary>
    private Vector3 TreePosition
    {
        get
        {
            return transform.position - transform.rotation *
                (Quaternion.Inverse(SprotiHouse.ChestRotation(m_kind)) * SprotiHouse.ChestOffset(m_kind));
        }
    }

    // Removes a chest whose tree is gone: the owner checks twice, in a
    // loaded zone, before the chest drops its items and goes.
    private void CheckOrphaned()
    {
        if (!m_nview.IsValid())
        {
            return;
        }
        // A tree at the spot ends any streak of misses.
        if (SprotiTree.FindAt(TreePosition))
        {
            m_treeMissing = false;
            return;
        }
        // Non-owners and unloaded tree zones only retry every 10 s and reset the streak, so only
        // the owner with the zone loaded can remove a chest.
        if (!m_nview.IsOwner() || !SprotiTree.IsLoaded(TreePosition))
        {
            m_treeMissing = false;
            ScheduleOrphanCheck(OrphanCheckInterval);
            return;
        }
        if (!m_treeMissing) // give a tree arriving in the same zone load a chance
        {
            m_treeMissing = true;
            ScheduleOrphanCheck(OrphanCheckInterval);
            return;
        }
        m_treeMissing = false;
        Sproti.Log.LogInfo(name + ": tree is gone, removing chest");
        Remove();
    }

    private void Remove()
    {
        // Load refreshes the inventory from the synced data first, so the drop includes its latest
        // contents. The object is then destroyed through ZNetScene.
        Container.Load();
        Container.DropAllItems();
        ZNetScene.instance.Destroy(gameObject);
    }
}

// One tree per player: the server is asked whether the player already has
// one, and the placement is refused while the answer is yes.
internal static class TreeLimit
{
    /// <summary>
    /// These names must match the registrations made when the game starts.
    /// </summary>
    private const string RequestName = "Sproti_HasTree";
    private const string AnswerName = "Sproti_HasTreeAnswer";
    private const string FindName = "Sproti_FindTrees";
    private const string FoundName = "Sproti_FoundTrees";
    /// <summary>
    /// For 5 s after placing a tree, "no" answers are ignored. After the player's tree is removed,
    /// the client asks again 2 s later.
    /// </summary>
    private const float PlacedGrace = 5;
    private const float RemovedDelay = 2;

    /// <summary>
    /// s_hasTree is the client's cached answer. s_treeSelected remembers the previous selection, so
    /// a question is asked only when the tree piece becomes selected.
    /// </summary>
    private static bool s_hasTree;
    private static bool s_treeSelected;
    /// <summary>
    /// At float.MinValue, the difference from Time.time always exceeds the grace period, so no
    /// answer is ignored until a tree is placed.
    /// </summary>
    private static float s_placedTime = float.MinValue;

    /// <summary>
    /// While set, the block and the red ghost are both skipped.
    /// </summary>
    public static bool Forced { get; set; }

    private static void Ask(Player player)
    {
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestName, player.GetPlayerID());
        }
    }

    private static IEnumerator AskLater(Player player)
    {
        yield return new WaitForSeconds(RemovedDelay);
        // The player may have been destroyed during the wait.
        if (player)
        {
            Ask(player);
        }
    }

    private static bool IsTree(Piece piece)
    {
        return piece && piece.m_name == "$piece_sproti_tree";
    }

    /// <summary>
    /// Scans every ZDO this peer holds for the tree prefab hash with a matching creator, stops at
    /// the first match, and answers only the sender.
    /// </summary>
    private static void RPC_HasTree(long sender, long playerId)
    {
        int prefab = "Sproti_Tree".GetStableHashCode();
        bool hasTree = false;
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (zdo.GetPrefab() == prefab && zdo.GetLong(ZDOVars.s_creator, 0L) == playerId)
            {
                hasTree = true;
                break;
            }
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerName, hasTree);
    }

    // A "no" right after placing may predate the new tree.
    private static void RPC_HasTreeAnswer(long sender, bool hasTree)
    {
        // For example, with a tree placed at t = 100, a "no" at t = 103 is ignored and one at t =
        // 106 is applied; a "yes" is always applied.
        if (hasTree || Time.time - s_placedTime > PlacedGrace)
        {
            s_hasTree = hasTree;
        }
    }

    public static void Find(Player player, bool all, string prefab)
    {
        if (ZRoutedRpc.instance != null)
        {
            // Sent to the server peer. With all false, only pieces created by this player are
            // listed.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), FindName,
                player.GetPlayerID(), all, prefab);
        }
    }

    private static void RPC_Find(long sender, long player, bool all, string prefabName)
    {
        int prefab = prefabName.GetStableHashCode();
        List<ZDO> found = ZDOMan.instance.m_objectsByID.Values.Where(zdo =>
            zdo.GetPrefab() == prefab && (all || zdo.GetLong(ZDOVars.s_creator, 0L) == player)).ToList();
        // The layout is the prefab name, the count, then a position and creator per piece;
        // RPC_FoundTrees reads it back in that same order.
        ZPackage package = new ZPackage();
        package.Write(prefabName);
        package.Write(found.Count);
        foreach (ZDO zdo in found)
        {
            package.Write(zdo.GetPosition());
            package.Write(zdo.GetLong(ZDOVars.s_creator, 0L));
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, FoundName, package);
    }

    // Lists the found pieces in the console and pings the nearest one.
    private static void RPC_FoundTrees(long sender, ZPackage pieces)
    {
        Player player = Player.m_localPlayer;
        // Any prefab other than the tree is labelled as nurseries.
        bool trees = pieces.ReadString() == "Sproti_Tree";
        int count = pieces.ReadInt();
        Console.instance.Print(string.Format("sproti {0}: {1}", trees ? "trees" : "nurseries", count));
        Vector3? nearest = null;
        for (int i = 0; i < count; i++)
        {
            Vector3 position = pieces.ReadVector3();
            // Picks the entry nearest to the local player by horizontal distance. Without a local
            // player the list still prints, but there is no ping.
            if (player && (!nearest.HasValue ||
                Utils.DistanceXZ(position, player.transform.position) < Utils.DistanceXZ(nearest.Value, player.transform.position)))
            {
                nearest = position;
            }
            // The creator is read on every pass, so the package stays aligned for the next entry.
            long creator = pieces.ReadLong();
            bool own = player && creator == player.GetPlayerID();
            string label = trees ? "Sproti" : "Sproti's Nursery";
            Console.instance.Print(string.Format("{0} at {1:0} {2:0}", own ? label + " (own)" : label, position.x, position.z));
        }
        if (nearest.HasValue && Chat.instance)
        {
            Vector3 ping = nearest.Value;
            // The ping is placed at the player's height.
            ping.y = player.transform.position.y;
            // Calling the chat handler directly shows the ping only on this client.
            Chat.instance.RPC_ChatMessage(ZNet.instance.LocalPlayerCharacterID.UserID, ping,
                (int)Talker.Type.Ping, UserInfo.GetLocalUser(), "");
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    private static class Register
    {
        private static void Postfix()
        {
            // Registers the four handlers once the game starts and clears the cached flags, so a
            // new session does not keep the old answer.
            ZRoutedRpc.instance.Register<long>(RequestName, RPC_HasTree);
            ZRoutedRpc.instance.Register<bool>(AnswerName, RPC_HasTreeAnswer);
            ZRoutedRpc.instance.Register<long, bool, string>(FindName, RPC_Find);
            ZRoutedRpc.instance.Register<ZPackage>(FoundName, RPC_FoundTrees);
            s_hasTree = false;
            s_treeSelected = false;
        }
    }

    // Asks again each time the tree piece gets selected.
    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    private static class TreeSelected
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            bool selected = __instance.InPlaceMode() && IsTree(__instance.GetSelectedPiece());
            // Asks only on the change from not selected to selected, not on every ghost update.
            if (selected && !s_treeSelected)
            {
                Ask(__instance);
            }
            s_treeSelected = selected;
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    private static class BlockSecondTree
    {
        /// <summary>
        /// Runs ahead of other prefixes. A refusal returns false to skip the original method, and
        /// it asks again in case the cached "yes" is stale.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (__instance == Player.m_localPlayer && IsTree(piece) && !Forced && s_hasTree)
            {
                __instance.Message(MessageHud.MessageType.Center, "$msg_sproti_has_home");
                Ask(__instance);
                __result = false;
                return false;
            }
            return true;
        }

        private static void Postfix(Piece piece, bool __result)
        {
            // A successful placement sets the cache at once and starts the grace window that
            // protects it from older "no" answers.
            if (__result && IsTree(piece))
            {
                s_hasTree = true;
                s_placedTime = Time.time;
            }
        }
    }

    // Asks again a little after the player's own tree is removed.
    [HarmonyPatch(typeof(WearNTear), "Remove")]
    private static class Removed
    {
        private static void Prefix(WearNTear __instance)
        {
            Player player = Player.m_localPlayer;
            // Acts only when the cache says the player has a tree and the removed object is a
            // valid networked SprotiTree created by the local player.
            if (!s_hasTree || !player || !__instance.GetComponent<SprotiTree>() ||
                !__instance.m_nview || !__instance.m_nview.IsValid())
            {
                return;
            }
            Piece piece = __instance.GetComponent<Piece>();
            if (!piece || piece.GetCreator() != player.GetPlayerID())
            {
                return;
            }
            player.StartCoroutine(AskLater(player));
            // Ends the grace window, so the next "no" answer clears the cache right away.
            s_placedTime = float.MinValue;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    private static class RedGhost
    {
        private static void Postfix(Player __instance)
        {
            GameObject ghost = __instance.m_placementGhost;
            // Only turns a valid status invalid; it never makes a ghost valid.
            if (__instance == Player.m_localPlayer && !Forced && s_hasTree && ghost &&
                IsTree(ghost.GetComponent<Piece>()) &&
                __instance.m_placementStatus == Player.PlacementStatus.Valid)
            {
                __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                __instance.SetPlacementGhostValid(false);
            }
        }
    }
}

// The nursery: an area around a marker piece that belongs to the owner's
// tree.
internal class TreeNursery : MonoBehaviour
{
    /// <summary>
    /// The area radius is 15 m, the marker's health is 1000, and the marker must stand within 32 m
    /// of the owner's tree horizontally.
    /// </summary>
    public const float Radius = 15;
    public const float Health = 1000;
    public const float MaxDistance = 32;
    public const string MarkerPrefab = "Sproti_NurseryMarker";
    public const string PieceName = "$sproti_nursery";

    private SprotiTree m_tree;
    private NurseryMarker m_marker;

    /// <summary>
    /// The hoe's prefab name serves both the cost list and the level-one check.
    /// </summary>
    private const string Hoe = "Hoe";
    public NurseryMarker Marker
    {
        get
        {
            // The cached marker is looked up again when SprotiTree.HomesVersion changes or the
            // cached marker is no longer Alive; the first read compares against -1. An invalid
            // tree yields null.
            if (m_markerVersion != SprotiTree.HomesVersion ||
                (m_marker && !m_marker.Alive))
            {
                m_markerVersion = SprotiTree.HomesVersion;
                m_marker = NurseryMarker.FindFor(m_tree);
            }
            return m_tree.IsValid ? m_marker : null;
        }
    }

    public bool HasArea
    {
        get { return m_tree.IsValid && Marker; }
    }

    public Vector3 Center
    {
        // Dereferences Marker without a check; Contains checks HasArea first.
        get { return Marker.transform.position; }
    }

    public bool Contains(Vector3 point)
    {
        return HasArea && Inside(point, Center);
    }

    internal static bool Inside(Vector3 point, Vector3 center)
    {
        // Horizontal distance only. For example, a point 10 m east and 11 m north of the center is
        // about 14.87 m away, which is inside.
        return Utils.DistanceXZ(point, center) <= Radius;
    }

    private int m_markerVersion = -1;

    private void Awake()
    {
        m_tree = GetComponent<SprotiTree>();
    }

    public static void AddPrefabs()
    {
        // The workbench clone loses its crafting station. Only the PlayerBase and AreaMarker
        // children are kept, and the area's particle effect is removed.
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(MarkerPrefab, "piece_workbench");
        UnityEngine.Object.DestroyImmediate(prefab.GetComponent<CraftingStation>());
        // The children are copied into a list first, so destroying them does not disturb the loop.
        foreach (Transform child in new List<Transform>(prefab.transform.Cast<Transform>()))
        {
            if (child.name != "PlayerBase" && child.name != "AreaMarker")
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }
        Transform effect = prefab.transform.Find("AreaMarker/Particle System");
        if (effect)
        {
            UnityEngine.Object.DestroyImmediate(effect.gameObject);
        }
        SprotiHouse.AttachNursery(prefab);
        Transform solid = prefab.transform.Find(SprotiHouse.NurseryStumpPath);
        // Each stump mesh gets a MeshCollider so the marker is solid. When the path is absent, the
        // empty array skips this step.
        foreach (MeshFilter filter in solid ? solid.GetComponentsInChildren<MeshFilter>() : new MeshFilter[0])
        {
            filter.gameObject.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh;
        }
        WearNTear wnt = prefab.GetComponent<WearNTear>();
        // Clearing the wear visuals and switching off roof and support wear lets the marker stand
        // anywhere with 1000 health and no fragments.
        wnt.m_broken = wnt.m_new = wnt.m_worn = null;
        wnt.m_snowBroken = null;
        wnt.m_snow = wnt.m_snowWorn = null;
        wnt.m_noRoofWear = wnt.m_noSupportWear = true;
        wnt.m_health = Health;
        wnt.m_autoCreateFragments = false;
        wnt.m_fragmentRoots = null;
        foreach (CircleProjector projector in prefab.GetComponentsInChildren<CircleProjector>(true))
        {
            projector.m_radius = Radius;
            projector.gameObject.SetActive(false); // the ghost handles the preview
        }
        foreach (EffectArea area in prefab.GetComponentsInChildren<EffectArea>(true))
        {
            // Each effect area is made a player base area with the same 15 m radius as the
            // nursery.
            area.m_type = EffectArea.Type.PlayerBase;
            area.GetComponent<CapsuleCollider>().radius = Radius;
        }
        Piece piece = prefab.GetComponent<Piece>();
        piece.m_groundOnly = piece.m_clipGround = piece.m_noInWater = true;
        piece.m_noClipping = false;
        piece.m_canBeRemoved = true;
        piece.m_craftingStation = null;
        prefab.AddComponent<NurseryMarker>();
        PieceConfig config = new PieceConfig
        {
            Name = PieceName,
            Description = "$sproti_nursery_desc",
            PieceTable = "Hammer",
            Icon = Sproti.LoadSprite("Sproti.build_icon_nursery.png", 0f),
        };
        // Every requirement is marked to be recovered when the piece is removed.
        config.AddRequirement(Hoe, 1, true);
        config.AddRequirement("ElderBark", 10, true);
        config.AddRequirement("BirchSeeds", 6, true);
        config.AddRequirement("Wood", 10, true);
        PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
    }

    private static bool PaysCosts(Player player, Piece piece)
    {
        // Costs are paid unless the player has no-cost placement or the piece's free-build global
        // key is set.
        return !player.m_noPlacementCost && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
    }

    private static bool HasLevelOneHoe(Player player)
    {
        GameObject hoe = PrefabManager.Instance.GetPrefab(Hoe);
        // Counts hoes at quality 1 in the inventory; at least one must be present.
        return hoe && player.GetInventory().CountItems(
            hoe.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 1, true) >= 1;
    }

    internal static SprotiTree OwnTree(Player player)
    {
        // Returns the first valid tree created by the player, or null.
        return SprotiTree.Instances.FirstOrDefault(tree =>
            tree.IsValid && tree.GetComponent<Piece>().GetCreator() == player.GetPlayerID());
    }

    // Returns the message key of what would stop the placement, or null.
    private static string Problem(Player player, Vector3 position)
    {
        // NurseryLimit is checked first; only when it passes are the missing tree, the distance
        // and foreign areas checked, in that order. For example, with the tree at (0, 0) and the
        // ghost at (30, 20), the distance is about 36.06 m, over 32, so the distance message is
        // returned.
        SprotiTree tree = OwnTree(player);
        string problem = NurseryLimit.Problem(player);
        if (problem == null)
        {
            if (!tree)
            {
                problem = "$msg_sproti_nursery_no_home";
            }
            else if (Utils.DistanceXZ(tree.transform.position, position) > MaxDistance)
            {
                return "$msg_sproti_nursery_distance";
            }
            else if (TreeSpace.NearForeignArea(player, position, Radius))
            {
                return "$msg_sproti_foreign_area";
            }
        }
        return problem;
    }

    // Red ghost while the placement would be refused; the area is shown
    // while placing.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    private static class ValidateGhost
    {
        private static void Postfix(Player __instance)
        {
            GameObject ghost = __instance.m_placementGhost;
            if (!ghost || !ghost.GetComponent<NurseryMarker>())
            {
                return;
            }
            // Only a valid ghost is turned invalid. The prefab's projectors start hidden, so they
            // are enabled here to show the 15 m area on the ghost.
            if (__instance.m_placementStatus == Player.PlacementStatus.Valid &&
                Problem(__instance, ghost.transform.position) != null)
            {
                __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                __instance.SetPlacementGhostValid(false);
            }
            foreach (CircleProjector projector in ghost.GetComponentsInChildren<CircleProjector>(true))
            {
                projector.gameObject.SetActive(true);
            }
        }
    }

    // Refuses the placement with a message, also when the costs are paid
    // without a hoe.
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    private static class PlaceMarker
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (!piece || !piece.GetComponent<NurseryMarker>())
            {
                return true;
            }
            // Sync the ghost before checking its position.
            __instance.UpdatePlacementGhost(true);
            GameObject ghost = __instance.m_placementGhost;
            // Without a ghost, no area problem is found.
            string problem = ghost ? Problem(__instance, ghost.transform.position) : null;
            if (problem != null)
            {
                // NurseryLimit is told only about area refusals, not about a missing hoe.
                NurseryLimit.Refused(__instance);
            }
            else if (PaysCosts(__instance, piece) && !HasLevelOneHoe(__instance))
            {
                problem = "$msg_sproti_perk_level1";
            }
            if (problem != null)
            {
                __instance.Message(MessageHud.MessageType.Center, problem);
                __result = false;
                return false;
            }
            return true;
        }
    }

    // The nursery's costs are consumed at quality 1.
    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    private static class ConsumeLevelOne
    {
        private static void Prefix(Player __instance, Piece.Requirement[] requirements, ref int itemQuality)
        {
            Piece piece = __instance.GetSelectedPiece();
            // Reference equality limits the change to the consumption of this piece's own cost
            // list, so quality 1 hoes are taken.
            if (piece && piece.GetComponent<NurseryMarker>() && requirements == piece.m_resources)
            {
                itemQuality = 1;
            }
        }
    }
}
