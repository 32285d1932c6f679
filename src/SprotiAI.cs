using Splatform;
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Sproti;

/// <summary>
/// Sproti bound to the SprotiTree whose SprotiId is his ZDO id; inside flag, thought, alarm,
/// tree-lost flag and look target go through his ZDO so every client shows them.
/// </summary>
internal class SprotiAI : BaseAI
{
    private enum State
    {
        None, Inside, ToCrop, Picking, ToOutput, ToInput, ToSpot, Planting, Returning, Startled, ToCultivate,
        Cultivating, Searching, WaitChest, Watching
    }
    private enum Move
    {
        Going, Reached, Failed    // Going: keep heading there, Reached: at the point, Failed: no way or stuck
    }

    [HarmonyPatch(typeof(BaseAI), nameof(IsEnemy), typeof(Character))]
    private static class EnemyFilter
    {
        private static bool Prefix(BaseAI __instance, Character other, ref bool __result)
        {
            // Other AIs keep the original IsEnemy; for a sproti the original is skipped and only
            // monsters count as enemies.
            if (__instance is not SprotiAI) { return true; }
            __result = other && IsMonster(other);
            return false;
        }
    }

    /// <summary>
    /// None means the AI has not started or was reset; the next run puts him into the tree.
    /// </summary>
    private State m_state = State.None;
    private float m_stateTime;
    private double m_evaluateAt;       // when to look for work again
    private bool m_notReady;           // the chests were not loaded on the last visit
    private float m_lastRequest;       // when the last ownership request went out
    private SprotiTree m_tree;
    private GameObject m_sort;
    private Pickable m_crop;
    private List<Pickable> m_crops;
    private bool m_harvested;
    private string m_harvestThought = ""; // 💭 of the current job
    private Planting.Plan m_plan;
    private Piece m_piece;
    private string m_plantThought = "";
    private List<Vector3> m_spots;
    private Vector3 m_spot;
    private float m_senseTimer;
    private float m_dangerTimer;       // time since the last alarm
    private float m_fadeTimer;         // fading in or out
    private bool m_idleLogged;         // the current spell of "finds no work" is already in the log
    private Vector3? m_alarmFrom;      // where the danger comes from, the sproti faces it before he fades
    private bool m_removing;           // the tree is gone, the sproti fades away and despawns
    private readonly List<KeyValuePair<Vector3, float>> m_blocked = new();
    private readonly SprotiMap m_map = new(SprotiMap.SprotiIcon, true);
    private ZDOID m_lookAt = ZDOID.None; // who he faces, local and remembered against redundant ZDO sets
    private static readonly KeyValuePair<int, int> LookAtKey = ZDO.GetHashZDOID("sproti_look_at");
    private Container m_waitChest;     // the chest he is waiting for
    private float m_waitCheckTimer;    // until the next look
    private bool m_resumePlanting;     // he was planting when the chest got busy
    private Inventory m_watchedInput;  // the chests' inventories he watches for changes
    private Inventory m_watchedOutput;
    private bool m_chestChanged;       // one of his chests changed since the last evaluation
    private float m_openCheckTimer;    // until the next look at the chests
    private bool m_chestsWereOpen;     // a chest was open the last time he looked
    private Player m_opener;           // who is rummaging in them

    private SprotiFade m_fade;
    private SprotiFace m_face;
    private SprotiPuppet m_puppet;
    private string m_faceThought;
    private bool m_treeThought;
    private bool m_fadeStarted;
    private bool m_shownInside;
    private Vector3 m_outsidePosition;    // where he last stood outside the tree, so he fades where he went
    private bool m_frozen;                // the body is fixed while he is inside
    private RigidbodyConstraints m_constraints; // what the body is set up to be running with

    private void Start()
    {
        if (m_nview.IsValid())
        {
            OwnerRemoval.Register(m_nview, Remove);
            SprotiTree.Unloaded += OnTreeUnloaded;
            // the first check comes early, the tree may not be loaded yet
            ScheduleOrphanCheck(OrphanCheckDelay);
            // the hit reaches him only once, not once for his body and once for his child
            m_nview.Unregister("RPC_Damage");
            // Replaces the character's damage handler with RPC_Damage below, which forwards only
            // non-attacks.
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
        // the Rig, not the root, so the plinth is never hidden
        m_fade = new SprotiFade(transform.Find("Visual/Rig"), SprotiFade.Duration);
        m_face = new SprotiFace(transform.Find("Visual/Rig"));
        m_puppet = transform.Find("Visual/Rig").GetComponent<SprotiPuppet>();
        // The running setup, restored when the body is unfrozen after he leaves the tree.
        m_constraints = m_character.m_body.constraints;
    }

    private void OnDestroy()
    {
        m_map.Remove();
        SprotiTree.Unloaded -= OnTreeUnloaded;
        // Unsubscribes from both inventories so they keep no handler of a destroyed sproti.
        WatchChests(null, null);
        base.OnDestroy();
        m_fade?.Destroy();
    }

    private bool IsInside => IsInsideTree(m_nview.GetZDO());

    // The sproti lives in his own ZDO, no field of the sproti tree's ZDO is parsed for him.
    public static bool IsInsideTree(ZDO zdo)
    {
        // A ZDO without the key counts as inside, matching a sproti that starts invisible in his
        // tree.
        return zdo.GetBool(InsideKey, true);
    }

    public static string GetThought(ZDO zdo)
    {
        return zdo.GetString(ThoughtKey, "");
    }

    // Whose the tree the sproti was born on is, null for the local player's own.
    public string FriendName
    {
        get
        {
            SprotiTree tree = m_nview && m_nview.IsValid() ? FindTree() : null;
            if (!tree || !Player.m_localPlayer || tree.GetComponent<Piece>().GetCreator() == Player.m_localPlayer.GetPlayerID())
            {
                return null;
            }
            return tree.FriendName;
        }
    }

    // Asks the owner to remove him.
    public void RequestRemove()
    {
        OwnerRemoval.Request(m_nview);
    }

    // Fade him back into the tree first, then despawn.
    private void Remove()
    {
        if (m_removing) { return; }
        if (IsInside || !m_nview.IsOwner())
        {
            // inside or not his to run, he simply goes
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        m_removing = true;
        // While startled he faces this point, the tree or his spawn point.
        m_alarmFrom = m_tree ? m_tree.transform.position : m_spawnPoint;
        // Every client reads this and shows the Judging face.
        m_nview.GetZDO().Set(TreeLostKey, true);
        SetAlerted(true);
        StopMoving();
        m_fadeTimer = 0f;
        SetState(State.Startled);
    }

    private const string InsideKey = "sproti_inside";
    private const string ThoughtKey = "sproti_thought";
    private const string TreeLostKey = "sproti_tree_lost";
    private const float OrphanCheckDelay = 5f;
    private const float OrphanCheckInterval = 10f;

    // If the tree with his id is gone, someone has destroyed it, the sproti is removed too.
    private void CheckOrphaned()
    {
        if (!m_nview.IsValid()) { return; }
        if (FindTree()) { return; }
        // only the owner decides, and only once the areas are loaded
        if (!m_nview.IsOwner() || !SprotiTree.IsLoaded(transform.position) || !SprotiTree.IsLoaded(m_spawnPoint))
        {
            ScheduleOrphanCheck(OrphanCheckInterval);
            return;
        }
        Sproti.Log.LogInfo("sproti has no tree, removing it");
        Remove();
    }

    // A tree was unloaded, his own may be gone.
    private void OnTreeUnloaded()
    {
        ScheduleOrphanCheck(OrphanCheckDelay);
    }

    // One check at a time, `Invoke` added over and over again stacked queued checks up.
    private void ScheduleOrphanCheck(float delay)
    {
        if (!IsInvoking(nameof(CheckOrphaned)))
        {
            Invoke(nameof(CheckOrphaned), delay);
        }
    }

    private const double EvaluateInterval = 300d; // five minutes in the tree before counting the surroundings again
    private const double NotReadyRetry = 2d;      // the chests were not loaded yet
    private const float ArriveDistance = 1f;
    private const float LegTimeout = 30f;          // a route longer than this is not walked
    private const float NoPathGrace = 6f;          // this long without any way at all
    private const float StuckTime = 3f;            // no progress for this long
    private const float StuckDistance = 0.2f;
    private const float OwnershipTimeout = 5f;     // no answer to the ownership request
    private const float OwnershipRetry = 1f;
    private const float BlockTime = 60f;           // a point he could not reach
    private const float UnreachableBlockTime = 600f; // ten minutes, he does not walk into a wall again and again
    private const float WaitCheckInterval = 1f;    // how often he looks whether the chest is free again
    private const float ChestWaitTime = 20f;       // for how long he waits for a chest, all jobs use the same two chests
    private const float OpenCheckInterval = 0.25f; // how often he looks at the chests while inside
    private const float WatchLinger = 3f;          // after the last person closes a chest this long still counts
    private const float BlockTolerance = 0.3f;
    private const float SenseRange = 32f;
    private const float SenseIntervalNear = 2f;
    private const float SenseIntervalFar = 10f;
    private const float TimeToSafe = 30f;          // how long the danger stays after a hit or a noise
    private const float StartleTime = 1.5f;        // before he disappears, he looks the way he comes from
    private const float ThinkTime = 1.5f;
    private const float CultivateTime = 0.5f;
    private Vector3 m_returnTo;
    /// <summary>
    /// Falls back to the spawn point when the tree is not found.
    /// </summary>
    private Vector3 Home => m_tree ? m_tree.HomePosition : m_spawnPoint;

    // Goes into the tree: invisible and standing still, his body idles over there.
    private void EnterTree(bool evaluateNow, bool fade)
    {
        StopMoving();
        m_alarmFrom = null;
        m_tree = FindTree();
        m_nview.GetZDO().Set(InsideKey, true);
        // Set to true so that only a closed-to-open change counts; a chest already open when he
        // arrives does not call him out.
        m_chestsWereOpen = true;   // a chest already open at arriving is rummaging, not the sproti's own
        m_opener = null;
        // When the last evaluation found the chests not ready, the short retry it set stays
        // instead of being pushed out to five minutes.
        if (evaluateNow) { m_evaluateAt = 0d; } else if (!m_notReady) { m_evaluateAt = ZNet.instance.GetTimeSeconds() + EvaluateInterval; }
        SetState(State.Inside);
        // With a fade he stands still for StartleTime and is moved home only when the timer runs
        // out in the Inside state; without it he is moved home at once.
        if (fade) { m_fadeTimer = StartleTime; } else { m_fadeTimer = 0f; MoveHome(); }
    }

    private void MoveHome()
    {
        if (m_tree)
        {
            Vector3 position = m_tree.HomePosition;
            transform.position = position;
            m_character.m_body.position = position;
        }
    }

    // Goes out of the tree, facing away from it.
    private void LeaveTree()
    {
        m_alarmFrom = null;
        if (IsInside)
        {
            if (m_tree)
            {
                // From the trunk to the home point, flattened; a home point within 0.1 m of the
                // trunk gives no direction and the rotation is left as it is.
                Vector3 face = m_tree.HomePosition - m_tree.transform.position;
                face.y = 0f;
                if (face.sqrMagnitude > 0.01f)
                {
                    transform.rotation = Quaternion.LookRotation(face);
                    m_character.m_body.rotation = transform.rotation;
                    m_character.SetLookDir(face, 0f);
                }
            }
            m_nview.GetZDO().Set(InsideKey, false);
            // He stands still while fading in.
            m_fadeTimer = StartleTime;
        }
    }

    // What his next job is, or he goes back into the tree.
    private void Evaluate()
    {
        m_crops = null;
        m_chestChanged = false;
        // Expired blocks are dropped only here.
        m_blocked.RemoveAll(b => Time.time > b.Value);
        m_tree = FindTree();
        Container input = GetChest(false), output = GetChest(true);
        WatchChests(input, output);
        // anything missing makes him look again soon
        m_notReady = !m_tree || !SprotiTree.IsLoaded(m_tree.transform.position) || !output || !input;
        // Load only when both chests and the tree are present.
        if (!m_notReady) { input.Load(); }
        if (m_notReady)
        {
            // Retries in two seconds.
            m_evaluateAt = ZNet.instance.GetTimeSeconds() + NotReadyRetry;
            GoHome();
            return;
        }
        m_evaluateAt = ZNet.instance.GetTimeSeconds() + EvaluateInterval;
        // Fresh lists for every search, because the chosen job keeps using them as m_spots or
        // m_crops; clearing the old ones would empty a job still being walked.
        m_foundSpots = new List<Vector3>();
        m_foundCrops = new List<Pickable>();
        m_plan = new Planting.Plan();
        SetState(State.Searching);
        m_search = Search(input.GetInventory(), output.GetInventory());
        UpdateSearch();
    }

    // Looks for work, stopping the moment some is found: cultivation first when the input chest holds a
    // cultivator, then mature crops, then what is left over to plant.
    private List<Vector3> m_foundSpots;
    private List<Pickable> m_foundCrops;
    private IEnumerator m_search;

    private IEnumerator Search(Inventory input, Inventory output)
    {
        if (Cultivating.FindCultivator(input) != null)
        {
            IEnumerator walk = Cultivating.FindSpots(m_tree, IsBlocked, m_foundSpots);
            while (walk.MoveNext()) { yield return null; }
            // The tree may be gone after any frame of the walk.
            if (!m_tree || m_foundSpots.Count > 0)
            {
                yield break;
            }
        }
        IEnumerator find = Harvesting.Candidates(m_tree, output, IsBlocked, m_foundCrops);
        while (find.MoveNext()) { yield return null; }
        if (!m_tree || m_foundCrops.Count > 0)
        {
            yield break;
        }
        IEnumerator planning = Planting.PlanRound(m_tree, input, IsBlocked, m_plan);
        while (planning.MoveNext()) { yield return null; }
    }

    // Under the frame-time limit, the search crosses frames.
    private void UpdateSearch()
    {
        if (!m_tree)
        {
            EndSearch();
            return;
        }
        // Without budget this frame does nothing; the search goes on in a later frame.
        if (!SearchBudget.Begin())
        {
            return;
        }
        bool more;
        try
        {
            more = m_search.MoveNext();
        }
        catch (Exception ex)
        {
            Sproti.Log.LogError($"sproti work search failed: {ex}");
            // After a failure nothing counts as found, so EndSearch leaves him idle.
            m_foundSpots.Clear();
            m_foundCrops.Clear();
            m_plan.Piece = null;
            more = false;
        }
        finally
        {
            // In finally, so every Begin that ran its work is paired with End.
            SearchBudget.End();
        }
        if (!more)
        {
            EndSearch();
        }
    }

    private void EndSearch()
    {
        // kicked in while the search was crossing frames, he is not taken back out
        if (IsInside && FreedSproti.MoveInAt(m_tree))
        {
            m_evaluateAt = 0d;
            SetState(State.Inside);
            return;
        }
        Vector3 point = transform.position;
        if (m_tree && m_foundSpots.Count > 0)
        {
            m_spots = m_foundSpots;
            Sproti.Log.LogDebug($"sproti cultivates {m_spots.Count} spots");
            m_idleLogged = false;
            LeaveTree();
            NextCultivateSpot();
            return;
        }
        Container output = GetChest(true);
        // a crop that disappeared or went immature may not be the next one picked either
        m_foundCrops.RemoveAll(p => !p || !p.m_nview || !p.m_nview.IsValid() || !p.CanBePicked());
        m_sort = m_tree && output ? Harvesting.ChooseSort(m_foundCrops, output.GetInventory(), point) : null;
        if (m_sort)
        {
            // Only crops of the chosen sort stay in the job.
            m_foundCrops.RemoveAll(p => p.m_itemPrefab != m_sort);
            m_harvestThought = SprotiThought.Harvest(m_sort.name);
            Sproti.Log.LogDebug($"sproti harvests {Harvesting.SortName(m_sort)}");
            m_idleLogged = false;
            LeaveTree();
            // Stays false until something is picked, so a job with nothing picked ends in a new
            // search instead of a walk to the output chest.
            m_harvested = false;
            m_crops = m_foundCrops;
            NextCrop();
        }
        else if (m_tree && m_plan.Piece)
        {
            m_piece = m_plan.Piece;
            m_plantThought = SprotiThought.Plant(Planting.ThoughtItem(m_piece));
            m_spots = m_plan.Spots;
            Sproti.Log.LogDebug($"sproti plants {m_spots.Count} x {m_piece.name}");
            m_idleLogged = false;
            LeaveTree();
            SetState(State.ToInput);
        }
        else
        {
            if (!m_idleLogged)
            {
                m_idleLogged = true;
                Sproti.Log.LogDebug("sproti finds no work");
            }
            // nothing to do, he stays in the tree or goes back to it
            SetState(IsInside ? State.Inside : State.Returning);
        }
    }

    private void NextCultivateSpot()
    {
        if (TakeNearestSpot())
        {
            SetState(State.ToCultivate);
        }
        else
        {
            Evaluate();
        }
    }

    // Works the ground at the spot once he has stood there a moment, as long as the cultivator is still in the chest.
    private void UpdateCultivating()
    {
        StopMoving();
        LookAt(m_spot);
        if (m_stateTime < CultivateTime) { return; }
        Container chest = GetChest(false);
        if (!chest || !m_tree) { Evaluate(); return; }
        chest.Load();
        if (Cultivating.FindCultivator(chest.GetInventory()) == null)
        {
            Sproti.Log.LogDebug("sproti stops cultivating: cultivator taken");
            Evaluate();
            return;
        }
        Cultivating.CultivateAt(m_tree, m_spot);
        // the spot is done, it is not taken again for a while
        Block(m_spot, BlockTime);
        NextCultivateSpot();
    }

    // The nearest crop still to pick, the output chest once all are done, or a new look around.
    private void NextCrop()
    {
        Container output = GetChest(true);
        m_crop = output && m_tree && m_crops != null ? Harvesting.TakeNearest(m_crops, m_tree, output.GetInventory(), transform.position, IsBlocked) : null;
        if (m_crop)
        {
            SetState(State.ToCrop);
        }
        else if (m_harvested && output)
        {
            SetState(State.ToOutput);
        }
        else
        {
            Evaluate();
        }
    }

    // One crop per touch, the sproti keeps facing it until the yield is in.
    private void UpdatePicking()
    {
        StopMoving();
        Container output = GetChest(true);
        if (!m_crop || !m_crop.CanBePicked() || !output)
        {
            NextCrop();
            return;
        }
        LookAt(m_crop.transform.position);
        if (ChestInUse(output))
        {
            AbortChestInUse(output);
            return;
        }
        // Returns false while ownership is pending; this runs again next frame until it is granted
        // or Own aborts.
        if (!Own(m_crop.m_nview, output.m_nview)) { return; }
        // the takeover is asynchronous, the player may have opened it in the meantime
        if (ChestInUse(output))
        {
            AbortChestInUse(output);
            return;
        }
        if (!Harvesting.YieldFits(m_crop, output.GetInventory()))
        {
            Sproti.Log.LogDebug($"sproti stops harvesting {Harvesting.SortName(m_sort)}: output chest full");
            NextCrop();
            return;
        }
        if (Harvesting.Harvest(m_crop, output))
        {
            m_harvested = true;
        }
        else
        {
            // A failed harvest keeps that crop from being tried again for 60 s.
            Block(m_crop.transform.position);
        }
        NextCrop();
    }

    // Plants at the spot from the input chest, once he owns it and nobody is using it.
    private void UpdatePlanting()
    {
        StopMoving();
        LookAt(m_spot);
        Container input = GetChest(false);
        if (!input || !m_tree) { Evaluate(); return; }
        if (ChestInUse(input))
        {
            AbortChestInUse(input, true);
            return;
        }
        if (!Own(input.m_nview)) { return; }
        if (ChestInUse(input))
        {
            AbortChestInUse(input, true);
            return;
        }
        Planting.Result result = Planting.PlantAt(m_tree, input, m_piece, m_spot);
        if (result == Planting.Result.NoMaterial)
        {
            Evaluate();
            return;
        }
        NextSpot();
    }

    private void NextSpot()
    {
        if (TakeNearestSpot())
        {
            SetState(State.ToSpot);
        }
        else
        {
            Evaluate();
        }
    }

    private bool TakeNearestSpot()
    {
        // Greedy nearest from where he stands; the spot is removed, so each is taken once.
        if (m_spots == null || m_spots.Count == 0 || !m_tree) { return false; }
        int nearest = 0;
        for (int i = 1; i < m_spots.Count; i++)
        {
            if (Vector3.Distance(m_spots[i], transform.position) < Vector3.Distance(m_spots[nearest], transform.position))
            {
                nearest = i;
            }
        }
        m_spot = m_spots[nearest];
        m_spots.RemoveAt(nearest);
        return true;
    }

    // The point is reached when he is within 1.5 m of it.
    private Move MoveStep(float dt, Vector3 point)
    {
        // True means no leg is under way: either he arrived or no path was found.
        if (MoveTo(dt, point, ArriveDistance, false))
        {
            if (Utils.DistanceXZ(point, transform.position) <= 1.5f)
            {
                return Move.Reached;
            }
            // no leg under way although the point is still far away: there is no way there
            if (m_stateTime > NoPathGrace)
            {
                Sproti.Log.LogWarning($"sproti finds no way to {point}");
                return Move.Failed;
            }
            return Move.Going;
        }
        if (m_stateTime > LegTimeout)
        {
            Sproti.Log.LogWarning($"sproti gave up going to {point} after {LegTimeout} s, stuck at {transform.position} ({Utils.DistanceXZ(point, transform.position):0.0} m away)");
            return Move.Failed;
        }
        // no progress although a leg is under way: something blocks it
        if (StandStillDuration(StuckDistance) > StuckTime && m_stateTime > StuckTime)
        {
            Sproti.Log.LogWarning($"sproti is stuck at {transform.position} on the way to {point} ({Utils.DistanceXZ(point, transform.position):0.0} m away)");
            return Move.Failed;
        }
        return Move.Going;
    }

    private void Block(Vector3 point, float duration = BlockTime)
    {
        // Duplicates are allowed; each entry expires on its own.
        m_blocked.Add(new KeyValuePair<Vector3, float>(point, Time.time + duration));
    }

    // The point itself was not reachable, its neighbours may well be, so only these are kept waiting.
    private bool IsBlocked(Vector3 point)
    {
        foreach (KeyValuePair<Vector3, float> blocked in m_blocked)
        {
            // The expiry is checked here too, because expired entries are only pruned in Evaluate.
            if (Time.time <= blocked.Value && Utils.DistanceXZ(blocked.Key, point) <= BlockTolerance)
            {
                return true;
            }
        }
        return false;
    }

    // Ownership is not instant, it is requested and waited for.
    private bool Own(params ZNetView[] views)
    {
        bool owned = true;
        foreach (ZNetView view in views)
        {
            // All views must be valid and owned; an invalid view keeps this false until the
            // timeout.
            owned &= view.IsValid() && view.IsOwner();
        }
        if (owned) { return true; }
        // m_stateTime restarts with every state, so the five seconds count from entering Picking
        // or Planting.
        if (m_stateTime > OwnershipTimeout)
        {
            Abort("no ownership");
            return false;
        }
        // SetState resets m_lastRequest to 0, so the first call in a new state requests at once,
        // after that at most once per second.
        if (m_lastRequest <= 0f || Time.time - m_lastRequest > OwnershipRetry)
        {
            m_lastRequest = Time.time;
            foreach (ZNetView view in views)
            {
                OwnershipRpc.Request(view);
            }
        }
        return false;
    }

    private static bool ChestInUse(Container chest)
    {
        chest.Load();
        // The ZDO value covers use on other clients, IsInUse only the local one.
        return chest.IsInUse() || chest.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0;
    }

    // True the moment one of his chests goes from closed to open.
    private bool ChestOpened(float dt)
    {
        m_openCheckTimer -= dt;
        if (m_openCheckTimer > 0f) { return false; }
        m_openCheckTimer = OpenCheckInterval;
        bool open = AnyChestOpen(out m_opener);
        // True only on the closed-to-open change.
        bool opened = open && !m_chestsWereOpen;
        m_chestsWereOpen = open;
        return opened;
    }

    private bool AnyChestOpen(out Player opener)
    {
        opener = null;
        bool inputOpen = IsOpen(GetChest(false), ref opener);
        bool outputOpen = IsOpen(GetChest(true), ref opener);
        // A single | so both chests are looked at; when both have an opener, the output chest's is
        // the one kept.
        return inputOpen | outputOpen;
    }

    // The player who holds the chest's ZDO is the one using it.
    private static bool IsOpen(Container chest, ref Player opener)
    {
        if (!chest || !chest.m_nview.IsValid()) { return false; }
        ZDO zdo = chest.m_nview.GetZDO();
        if (!chest.IsInUse() && zdo.GetInt(ZDOVars.s_inUse, 0) == 0) { return false; }
        long owner = zdo.GetOwner();
        // If no player's ZDO has the chest's owner, opener stays null, but the chest still counts
        // as open.
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player.m_nview.IsValid() && player.m_nview.GetZDO().GetOwner() == owner)
            {
                opener = player;
            }
        }
        return true;
    }

    private Container GetChest(bool output)
    {
        if (!m_tree) { return null; }
        return output ? m_tree.GetOutput() : m_tree.GetInput();
    }

    private void WatchChests(Container input, Container output)
    {
        Watch(ref m_watchedInput, input ? input.GetInventory() : null);
        Watch(ref m_watchedOutput, output ? output.GetInventory() : null);
    }

    private void Watch(ref Inventory watched, Inventory inventory)
    {
        // The same inventory is never subscribed twice.
        if (watched == inventory) { return; }
        if (watched != null) { watched.m_onChanged -= OnChestChanged; }
        watched = inventory;
        if (watched != null) { watched.m_onChanged += OnChestChanged; }
    }

    private void OnChestChanged()
    {
        m_chestChanged = true;
    }

    private void Abort(string reason)
    {
        Sproti.Log.LogDebug($"sproti stops working: {reason}");
        GoHome();
    }

    // Someone is using the chest, he waits for it.
    private void AbortChestInUse(Container chest, bool resumePlanting = false)
    {
        Sproti.Log.LogDebug($"sproti waits: {chest.m_name} in use");
        m_resumePlanting = resumePlanting;
        m_waitChest = chest;
        m_waitCheckTimer = WaitCheckInterval;
        SetState(State.WaitChest);
    }

    private bool WaitChestFree(float dt)
    {
        if (!m_waitChest) { return false; }
        m_waitCheckTimer -= dt;
        if (m_waitCheckTimer > 0f) { return false; }
        m_waitCheckTimer = WaitCheckInterval;
        if (ChestInUse(m_waitChest)) { return false; }
        Sproti.Log.LogDebug($"sproti sees {m_waitChest.m_name} free again");
        m_waitChest = null;
        return true;
    }

    private void GoHome()
    {
        if (m_state != State.Inside)
        {
            SetState(State.Returning);
        }
    }

    public override void SetAlerted(bool alert)
    {
        // Every alarm restarts the thirty seconds.
        if (alert) { m_dangerTimer = 0f; }
        base.SetAlerted(alert);
    }

    // Hits from enemies, players, turrets and catapults count, and anything else that has an attacker.
    private static bool IsAttack(HitData hit)
    {
        // The pattern "or" chain binds inside "is", so this reads: one of these four hit types, or
        // any hit with an attacker.
        return hit.m_hitType is HitData.HitType.EnemyHit or HitData.HitType.PlayerHit or HitData.HitType.Turret
            or HitData.HitType.Catapult || hit.HaveAttacker();
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        // healing and status effects are not a threat, they must not set the timer running
        if (!IsAttack(hit))
        {
            // Only non-attacks reach the character's own damage handling, so attacks never hurt
            // him; they can only raise the alarm below.
            m_character.RPC_Damage(sender, hit);
            return;
        }
        Character attacker = hit.GetAttacker();
        // a player's hit is no alarm
        if (hit.m_hitType == HitData.HitType.PlayerHit || (attacker && attacker.IsPlayer()))
        {
            return;
        }
        // Only the owner raises the alarm.
        if (m_nview.IsOwner())
        {
            Sproti.Log.LogDebug($"sproti is attacked ({hit.m_hitType})");
            m_alarmFrom = attacker ? attacker.transform.position : hit.m_point;
            SetAlerted(true);
        }
    }
    public override void RPC_OnNearProjectileHit(long sender, Vector3 center, float range, ZDOID attacker)
    {
        GameObject instance = ZNetScene.instance.FindInstance(attacker);
        Character character = instance ? instance.GetComponent<Character>() : null;
        // `attacker` is any GameObject with a ZNetView, not only a character
        if (character && IsMonster(character))
        {
            Sproti.Log.LogDebug($"sproti hears a projectile of {character.m_name} ({character.GetFaction()})");
            m_alarmFrom = character.transform.position;
            // Projectiles of anything but monsters raise no alarm.
            base.RPC_OnNearProjectileHit(sender, center, range, attacker);
        }
    }

    // The first monster he can sense.
    private Character SensedMonster()
    {
        foreach (Character character in Character.GetAllCharacters())
        {
            if (IsMonster(character) && CanSenseTarget(character))
            {
                if (!IsAlerted())
                {
                    Sproti.Log.LogDebug($"sproti senses {character.m_name} ({character.GetFaction()})");
                }
                return character;
            }
        }
        return null;
    }

    // Not a player, not tamed, not dead, not skipped as a target, not an animal, not asleep, and not of
    // a friendly faction.
    private static bool IsMonster(Character character)
    {
        if (character.IsPlayer() || character.IsTamed() || character.IsDead() || character.m_aiSkipTarget) { return false; }
        BaseAI ai = character.GetBaseAI();
        // animals and sleepers are no threat
        if (ai is AnimalAI || (ai && ai.IsSleeping())) { return false; }
        Character.Faction faction = character.GetFaction();
        return faction switch
        {
            Character.Faction.Players or Character.Faction.AnimalsVeg or Character.Faction.Dverger
                or Character.Faction.PlayerSpawned or Character.Faction.TrainingDummy => false,
            _ => true,
        };
    }
    private SprotiTree m_foundTree;               // cached until the tree is loaded away

    private SprotiTree FindTree()
    {
        ZDOID id = m_nview.GetZDO().m_uid;
        // The cache holds while the tree object lives and still carries his id.
        if (m_foundTree && m_foundTree.SprotiId == id)
        {
            return m_foundTree;
        }
        m_foundTree = null;
        foreach (SprotiTree tree in SprotiTree.Instances)
        {
            if (tree.SprotiId == id)
            {
                m_foundTree = tree;
                break;
            }
        }
        return m_foundTree;
    }

    private void Update()
    {
        if (!m_nview.IsValid())
        {
            m_map.Remove();
            return;
        }
        bool inside = IsInside;
        SprotiTree tree = inside || !Sproti.MapMarker.Value ? null : FindTree();
        m_map.Update(tree && tree.IsValid ? tree.GetComponent<Piece>() : null, transform.position);
        bool alarmed = m_nview.GetZDO().GetBool(ZDOVars.s_alert, false);
        // snapped at the first frame the body exists, and again when the visibility changes without him fading
        if (!m_fadeStarted || inside != m_shownInside && !(inside && alarmed))
        {
            m_fade.Snap(!inside);
            // only when he actually went in or out, never at the first frame
            if (m_fadeStarted)
            {
                // the poof is where he was last seen outside
                NetSound.Play(NetSound.Pop, inside ? m_outsidePosition : transform.position, true, 1f, NetSound.PopPitch);
            }
        }
        // Remembered every frame outside, because he is moved home while inside and the pop
        // belongs at the last outside spot.
        if (!inside) { m_outsidePosition = transform.position; }
        m_fadeStarted = true;
        m_shownInside = inside;
        m_fade.Update(!inside, Time.deltaTime);
        string thought = GetThought(m_nview.GetZDO());
        if (thought != m_faceThought)
        {
            m_faceThought = thought;
            m_treeThought = thought != "" && Planting.IsTreeThought(thought);
        }
        // First match wins: tree lost, then alarm, then idle, then "?", then working.
        m_face.Set(m_nview.GetZDO().GetBool(TreeLostKey, false) ? SprotiFace.Expression.Judging
            : alarmed ? SprotiFace.Expression.Fleeing
            : inside || m_treeThought ? SprotiFace.Expression.Idling
            : thought == "?" ? SprotiFace.Expression.Judging
            : SprotiFace.Expression.Working);
        UpdateLookAt();
        // inside the tree the body has no collider and, for the owner, is held in place
        m_character.m_collider.enabled = !inside;
        // Only the owner freezes the body; on other clients it stays unfrozen.
        bool anchored = inside && m_nview.IsOwner();
        if (anchored != m_frozen)
        {
            m_frozen = anchored;
            m_character.m_body.constraints = anchored ? RigidbodyConstraints.FreezeAll : m_constraints;
            // Velocity is cleared at both changes.
            m_character.m_body.linearVelocity = Vector3.zero;
        }
    }

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            // State None makes the next frame in which the AI runs put him back into the tree from
            // scratch.
            m_state = State.None;
            m_crops = null;
            m_search = null;
            m_dangerTimer = 0f;
            return false;
        }
        // a freshly placed sproti starts invisible inside his tree
        if (m_state == State.None)
        {
            // Taken from the ZDO so a sproti whose AI starts on another client keeps the alarm it
            // had.
            m_alerted = m_nview.GetZDO().GetBool(ZDOVars.s_alert, false);
            m_dangerTimer = 0f;
            EnterTree(true, false);
        }
        UpdateDanger(dt);
        SetThought(Thought());
        // Only the Watching state names someone to face; every other state clears the target.
        ZDOID watching = m_state == State.Watching && m_opener ? m_opener.GetZDOID() : ZDOID.None;
        if (m_nview.GetZDO().GetZDOID(LookAtKey) != watching)
        {
            m_nview.GetZDO().Set(LookAtKey, watching);    // read by everyone, set by whoever runs the AI
        }
        // While fading, m_stateTime does not advance and no state logic runs, so timers like
        // StartleTime only start after the fade.
        if (m_fadeTimer > 0f)
        {
            // fading in or out, he stands still
            StopMoving();
            m_fadeTimer -= dt;
            if (m_fadeTimer <= 0f && m_state == State.Inside)
            {
                // A removal ends here, after he has faded into the tree.
                if (m_removing) { ZNetScene.instance.Destroy(gameObject); return false; }
                MoveHome();
            }
            return true;
        }
        m_stateTime += dt;
        // saplings need the nursery's area, without it the planting stops
        if (m_state is State.ToInput or State.ToSpot or State.Planting)
        {
            // Saplings stop when the nursery has no area or the tree is gone.
            if (m_piece && TreeRegrowth.Saplings.Contains(m_piece))
            {
                if (!m_tree || !m_tree.GetComponent<TreeNursery>().HasArea)
                {
                    m_spots = null;
                    Evaluate();
                    return true;
                }
            }
        }
        switch (m_state)
        {
            case State.Inside:
                StopMoving();
                // While alarmed, or while FreedSproti.MoveInAt holds for his tree, he neither
                // watches nor evaluates.
                if (!IsAlerted() && !FreedSproti.MoveInAt(FindTree()))
                {
                    if (ChestOpened(dt))
                    {
                        // someone opened one of his chests, he steps out to watch
                        Sproti.Log.LogDebug("sproti sees his chest opened, watches");
                        LeaveTree();
                        m_fadeTimer = 0f;
                        SetState(State.Watching);
                    }
                    else if ((m_chestChanged && !m_waitChest) || ZNet.instance.GetTimeSeconds() >= m_evaluateAt || WaitChestFree(dt))
                    {
                        Evaluate();
                    }
                }
                break;

            case State.Watching:
                StopMoving();
                if (AnyChestOpen(out Player rummager))
                {
                    // Held at zero while a chest is open, so the three seconds of lingering count
                    // from the moment it closes.
                    m_stateTime = 0f;
                    if (rummager) { m_opener = rummager; }
                }
                else if (m_chestChanged || ZNet.instance.GetTimeSeconds() >= m_evaluateAt || WaitChestFree(dt))
                {
                    Evaluate();
                    break;
                }
                else if (m_stateTime >= WatchLinger)
                {
                    // back inside without counting this as a look around
                    double wasDue = m_evaluateAt;
                    EnterTree(false, false);
                    m_evaluateAt = wasDue;
                    break;
                }
                // he faces whoever is at the chest
                if (m_opener) { LookAt(m_opener.transform.position); }
                break;

            case State.ToCrop:
                if (!m_crop || !m_crop.CanBePicked())
                {
                    NextCrop();
                    break;
                }
                switch (MoveStep(dt, m_crop.transform.position))
                {
                    case Move.Reached:
                        SetState(State.Picking);
                        break;
                    case Move.Failed:
                        Block(m_crop.transform.position, UnreachableBlockTime);
                        NextCrop();
                        break;
                }
                break;

            case State.Picking:
                UpdatePicking();
                break;

            case State.ToOutput:
                {
                    Container output = GetChest(true);
                    // The yield went into the chest while picking; reaching the chest or failing
                    // to reach it both end in a new search.
                    if (output == null || MoveStep(dt, output.transform.position) != Move.Going)
                    {
                        Evaluate();
                    }
                    break;
                }

            case State.ToInput:
                {
                    Container input = GetChest(false);
                    // Whether he reached the input chest or not, he goes on to the spots as long
                    // as the material is still there.
                    if (!input || MoveStep(dt, input.transform.position) != Move.Going)
                    {
                        if (input)
                        {
                            input.Load();
                            // the chest may have been emptied since the search
                            if (!Planting.HasMaterial(input, m_piece))
                            {
                                Evaluate();
                                break;
                            }
                        }
                        NextSpot();
                    }
                    break;
                }

            case State.ToSpot:
                switch (MoveStep(dt, m_spot))
                {
                    case Move.Reached:
                        SetState(State.Planting);
                        break;
                    case Move.Failed:
                        Block(m_spot, UnreachableBlockTime);
                        NextSpot();
                        break;
                }
                break;

            case State.Planting:
                UpdatePlanting();
                break;

            case State.ToCultivate:
                switch (MoveStep(dt, m_spot))
                {
                    case Move.Reached:
                        SetState(State.Cultivating);
                        break;
                    case Move.Failed:
                        Block(m_spot, UnreachableBlockTime);
                        NextCultivateSpot();
                        break;
                }
                break;

            case State.Cultivating:
                UpdateCultivating();
                break;

            case State.Startled:
                StopMoving();
                if (m_alarmFrom.HasValue) { LookAt(m_alarmFrom.Value); }
                if (m_stateTime >= StartleTime)
                {
                    EnterTree(false, true);
                }
                break;

            case State.WaitChest:
                StopMoving();
                if (m_waitChest) { LookAt(m_waitChest.transform.position); }
                if (WaitChestFree(dt))
                {
                    // the planting goes on where it stopped, as long as the same chest still holds the material
                    Container chest = GetChest(false);
                    // Resumes only for a planting wait, and only while IsFront holds for the input
                    // chest and the piece.
                    if (m_resumePlanting && chest && m_tree && Planting.IsFront(chest, m_piece))
                    {
                        Sproti.Log.LogDebug("sproti goes on planting");
                        m_resumePlanting = false;
                        SetState(State.Planting);
                    }
                    else
                    {
                        Evaluate();
                    }
                }
                else if (!m_waitChest || m_stateTime >= ChestWaitTime)
                {
                    Sproti.Log.LogDebug("sproti stops waiting for the chest, goes home");
                    SetState(State.Returning);
                }
                break;

            case State.Searching:
                StopMoving();
                // A search from outside also switches straight to Inside, without the startle.
                if (IsAlerted())
                {
                    // a monster showed up, the search stops
                    SetState(State.Inside);
                }
                else
                {
                    UpdateSearch();
                }
                break;

            case State.Returning:
                // the chest he waited for is free again
                if (WaitChestFree(dt))
                {
                    Evaluate();
                }
                else if (MoveStep(dt, m_returnTo) != Move.Going)
                {
                    // EnterTree without a fade moves him home at once, so a failed way back still
                    // ends at home.
                    EnterTree(false, false); // arrived, or there is no way back
                }
                break;
        }
        return true;
    }

    // Stays danger for thirty seconds after the last alarm, each alarm renews it.
    private void UpdateDanger(float dt)
    {
        m_senseTimer -= dt;
        if (m_senseTimer <= 0f)
        {
            // he looks more often when someone is near
            m_senseTimer = Character.IsCharacterInRange(transform.position, SenseRange) ? SenseIntervalNear : SenseIntervalFar;
            Character monster = SensedMonster();
            if (monster)
            {
                m_alarmFrom = monster.transform.position;
                SetAlerted(true);
            }
        }
        if (!IsAlerted()) { return; }
        m_dangerTimer += dt;
        // Thirty seconds after the last alarm; then the next look for work comes at once.
        if (m_dangerTimer > TimeToSafe)
        {
            Sproti.Log.LogDebug("sproti feels safe again");
            SetAlerted(false);
            m_evaluateAt = 0d;
        }
        else if (m_state != State.Inside && m_state != State.Startled && !(m_state == State.Searching && IsInside))
        {
            // outside he vanishes into the tree, a search from inside stops on its own
            Sproti.Log.LogDebug("sproti is alarmed, vanishes into the tree");
            StopMoving();
            m_fadeTimer = 0f;
            SetState(State.Startled);
        }
    }
    // 💭 over his head
    private string Thought()
    {
        // none at all once he is being removed
        if (m_removing) { return ""; }
        // "!" while fading into the tree, "?" while fading out of it.
        if (m_fadeTimer > 0f) { return IsInside ? "!" : "?"; }
        return m_state switch
        {
            State.ToCrop or State.Picking or State.ToOutput => m_harvestThought,
            State.ToInput or State.ToSpot or State.Planting => m_plantThought,
            State.ToCultivate or State.Cultivating => "Cultivator",
            State.Returning => "home",
            State.Startled => "!",
            State.Searching => IsInside ? "" : "?",
            State.WaitChest or State.Watching => "?", // someone is at his chest
            State.Inside => IsAlerted() ? "!" : "",
            _ => "",
        };
    }
    // The puppet faces whoever the ZDO names, looked up again until found.
    private void UpdateLookAt()
    {
        ZDOID wanted = m_nview.GetZDO().GetZDOID(LookAtKey);
        // While the named character is not found, its instance is looked up again every frame.
        if (wanted == m_lookAt && (wanted.IsNone() || m_puppet.LookTarget)) { return; }
        m_lookAt = wanted;
        GameObject instance = wanted.IsNone() ? null : ZNetScene.instance.FindInstance(wanted);
        m_puppet.LookTarget = instance ? instance.GetComponent<Character>() : null;
    }

    // Written only when it changes, the server keeps ZDOs of clients too and queues it to every one of them.
    private void SetThought(string thought)
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetString(ThoughtKey, "") != thought)
        {
            zdo.Set(ThoughtKey, thought);
        }
    }

    private void SetState(State state)
    {
        // these lists come from one search, the state that used them is over
        if (state is not State.ToCrop and not State.Picking) { m_crops = null; }
        if (state != State.Searching) { m_search = null; }
        // Captured once, so the target does not shift while he walks back.
        if (state == State.Returning) { m_returnTo = Home; }
        m_state = state;
        m_stateTime = 0;
        // Gives Own a fresh request in the new state.
        m_lastRequest = 0;
        // he runs only when startled
        m_character.SetRun(state == State.Startled);
    }
}
