/*
 * Registers Sproti's Tree as a hammer piece and runs each placed copy as a home. When vanilla
 * prefabs become available, the piece is cloned from the workbench and given its requirements,
 * biomes, crafting station, work-area radius and creature spawner. Each valid loaded tree joins a
 * static list and bumps a shared version counter when it loads or unloads. The ZDO owner does
 * one-time setup, guarded by ZDO flags: it spawns the chests, paves the path and starts the
 * move-in. Update drives markers, lantern, cultivator prop and thought text, and reapplies perks
 * when the ZDO perk bitmask changes; Harmony patches adjust hover text, alt-use, placement biome
 * checks and the builder name.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Sproti
{
    // Sproti's tree: a buildable home with a seed and a harvest chest, a
    // lantern lit at night and a spawner for Sproti.
    internal class SprotiTree : MonoBehaviour
    {
        public const string TreePrefab = "Sproti_Tree";
        /// <summary>
        /// Work radius in world units while the Radius perk bit is unset; Radius switches to
        /// PerkRadius once it is set.
        /// </summary>
        private const float BaseRadius = 10f;
        internal const float PerkRadius = 12f;
        /// <summary>
        /// Counter that only increases. Awake of a valid tree, removal of a registered tree in
        /// OnDestroy, and any SetCreator on a tree or nursery marker bump it, so a cached copy that
        /// differs means the homes or their builders changed.
        /// </summary>
        internal static int HomesVersion;
        /// <summary>
        /// ZDO flags like these two keep the owner's one-time actions in Awake from repeating when
        /// the tree is loaded again or another client becomes owner.
        /// </summary>
        private const string ChestsSpawnedKey = "sproti_chests_spawned";
        private const string PavedKey = "sproti_paved";
        /// <summary>
        /// ZDO string holding the builder's player name; RememberBuilder writes it and BuilderName
        /// reads it.
        /// </summary>
        private const string CreatorNameKey = "sproti_creator_name";
        private const float MarkerShowTime = 10f;
        /// <summary>
        /// FindAt treats a tree as matching when it lies within this horizontal distance of the
        /// queried position.
        /// </summary>
        public const float AnchorTolerance = 0.3f;
        private const float SurfaceSearch = 1.5f; // upright distance to the ground under the house position
        /// <summary>
        /// Rebuilt on every access; OnGround's raycast hits only colliders on these layers.
        /// </summary>
        private static int SurfaceMask => LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        private const string CultivatorPrefab = "Cultivator";
        private const float UseDistanceMargin = 1.5f; // +Use click range
        /// <summary>
        /// Written into the cloned prefab's WearNTear, so every placed tree starts with this much
        /// health.
        /// </summary>
        private const float Health = 2000f;
        private const float ThoughtHeight = 0.1f; // Thought slot above the fenced ground's surface
        /// <summary>
        /// Per-instance map pin: Update refreshes it each frame with the piece or null, and
        /// OnDestroy removes it.
        /// </summary>
        private readonly SprotiMap m_map = new SprotiMap(SprotiMap.TreeIcon, false);

        /// <summary>
        /// Raised from OnDestroy, and only for trees that were added to Instances.
        /// </summary>
        internal static event Action Unloaded;

        /// <summary>
        /// Must run before vanilla prefabs are available so that AddPrefabs gets its callback; it
        /// also adds the English and German strings.
        /// </summary>
        public static void Register()
        {
            // AddPrefabs unsubscribes itself on its first call, so the piece and related prefabs
            // are built once.
            PrefabManager.OnVanillaPrefabsAvailable += AddPrefabs;
            // Keys are referenced with a "$" prefix in piece configs and hover text; "$1" in
            // sproti_friend is filled with the builder's name by FriendName.
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", new Dictionary<string, string>
            {
                { "piece_sproti_tree", "Sproti's Tree" },
                { "piece_sproti_tree_desc", "Home of Sproti, whom you freed from the greydwarfs." },
                { "sproti_chest_input", "Seed chest" },
                { "sproti_chest_output", "Harvest chest" },
                { "sproti_creature", "Sproti" },
                { "sproti_friend", "$1's friend Sproti" },
                { "sproti_show_radius", "Show area" },
                { "msg_sproti_has_home", "Sproti already has a tree" },
                { "msg_sproti_needs_room", "Sproti's Tree needs more room" },
                { "msg_sproti_foreign_area", "Too close to another player's Sproti" },
                { "msg_sproti_wont_grow", "doesn't grow here" },
                { "msg_sproti_no_nursery", "No active tree nursery" },
                { "sproti_freed_1", "HAAA, free at last! So, ye brought down the nest?" },
                { "sproti_freed_2", "Was about to break free meself, mind ye." },
                { "sproti_freed_3", "Thing is... they wrecked me home. Handy with a hammer, are ye?" },
                { "sproti_freed_4", "Build a new home for me, and I'll tend yer crops. Fair bargain." },
                { "sproti_freed_next", "Continue" },
                { "sproti_movein_1", "Finished, are ye? Let me have a look..." },
                { "sproti_movein_2", "Oh. Well, it's standin', at least." },
                { "sproti_movein_3", "Hmm, better than nothin'. Thanks." },
                { "sproti_movein_4", "Seeds and cultivator in the left chest. Ye'll find the harvest in the right." },
                { "sproti_movein_5", "Fond of trees, are ye? I can grow those, too!" },
                { "sproti_movein_6", "And keep yer hands off me things! Work to be done. Off ye go!" },
                { "sproti_perk_radius", "Bigger work area" },
                { "sproti_perk_radius_desc", "Enlarges Sproti's work area. Requires a level 1 cultivator. "
                    + "Use the tree or equip another cultivator to see the current radius." },
                { "sproti_perk_regrowth", "Regrowth" },
                { "sproti_perk_regrowth_desc", "Stumps of felled trees in Sproti's work area and in the "
                    + "tree nursery grow back automatically." },
                { "sproti_perk_chests", "Storage expansion" },
                { "sproti_perk_chests_desc", "Sproti's seed and harvest chest grow to 24 slots." },
                { "msg_sproti_perk_level1", "Only level 1 items can be used" },
                { "sproti_improve", "Improve" },
                { "sproti_regenerating", "Tree is regenerating" },
                { "sproti_nursery", "Sproti's Tree Nursery" },
                { "sproti_nursery_line", "Tree Nursery" },
                { "sproti_nursery_desc", "Must be built near Sproti's Tree. Sproti plants trees here." },
                { "msg_sproti_nursery_no_home", "Build Sproti's Tree first" },
                { "msg_sproti_nursery_distance", "Must be built near Sproti's Tree" },
                { "msg_sproti_nursery_exists", "Sproti already has a tree nursery" },
                { "msg_sproti_nursery_inactive_exists", "Remove inactive tree nursery first" },
                { "msg_sproti_nursery_checking", "Checking for an existing tree nursery…" },
                { "msg_sproti_nursery_now_inactive", "Sproti's Tree Nursery is now inactive" },
                { "sproti_inactive", "Inactive" },
                { "sproti_too_far", "TOO FAR" },
                { "sproti_no_tree", "NO TREE" }
            });

            LocalizationManager.Instance.GetLocalization().AddTranslation("German", new Dictionary<string, string>
            {
                { "sproti_freed_1", "HAAA, endlich frei! Du hast also das Nest zerlegt?" },
                { "sproti_freed_2", "Wär eh gleich selber ausgebüxt, nur dass du's weißt." },
                { "sproti_freed_3", "Die Sache ist... die haben mein Haus zerstört. Kannst mit'm Hammer umgehen, hm?" },
                { "sproti_freed_4", "Bau mir ein neues Haus, dann kümmer ich mich um deine Felder. Abgemacht." },
                { "sproti_freed_next", "Weiter" },
                { "sproti_movein_1", "Fertig, ja? Na, dann lass mal sehen..." },
                { "sproti_movein_2", "Oh. Stehen tut's immerhin." },
                { "sproti_movein_3", "Hmm, besser als nix. Danke." },
                { "sproti_movein_4", "Saat und Pflug in die linke Kiste. Die Ernte findest du rechts." },
                { "sproti_movein_5", "Magst Bäume, hm? Die kann ich auch pflanzen!" },
                { "sproti_movein_6", "Und Finger weg von meinem Kram! Hab zu tun. Ab mit dir!" },
                { "piece_sproti_tree", "Sprotis Baum" },
                { "piece_sproti_tree_desc", "Zuhause von Sproti, den du von den Grauzwergen befreit hast." },
                { "sproti_chest_input", "Saatkiste" },
                { "sproti_chest_output", "Erntekiste" },
                { "sproti_creature", "Sproti" },
                { "sproti_friend", "$1s Freund Sproti" },
                { "sproti_show_radius", "Bereich zeigen" },
                { "msg_sproti_has_home", "Sproti hat schon einen Baum" },
                { "msg_sproti_needs_room", "Sprotis Baum braucht mehr Platz" },
                { "msg_sproti_foreign_area", "Zu nah am Sproti eines anderen Spielers" },
                { "msg_sproti_wont_grow", "wächst hier nicht" },
                { "msg_sproti_no_nursery", "Keine aktive Baumschule" },
                { "sproti_perk_radius", "Größerer Umkreis" },
                { "sproti_perk_radius_desc", "Vergrößert Sprotis Arbeitsbereich. Benötigt einen Pflug der Stufe 1. Benutze den Baum oder rüste einen anderen Pflug aus, um den aktuellen Radius zu sehen." },
                { "sproti_perk_regrowth", "Nachwachsen" },
                { "sproti_perk_regrowth_desc", "Stümpfe gefällter Bäume in Sprotis Arbeitsbereich und in der Baumschule wachsen automatisch nach." },
                { "sproti_perk_chests", "Lagervergrößerung" },
                { "sproti_perk_chests_desc", "Sprotis Saat- und Erntekiste wachsen auf 24 Slots." },
                { "msg_sproti_perk_level1", "Nur Gegenstände der Stufe 1 möglich" },
                { "sproti_improve", "Verbessern" },
                { "sproti_regenerating", "Baum wird bald nachwachsen" },
                { "sproti_nursery", "Sprotis Baumschule" },
                { "sproti_nursery_line", "Baumschule" },
                { "sproti_nursery_desc", "Muss in der Nähe von Sprotis Baum gebaut werden. Sproti pflanzt hier Bäume." },
                { "msg_sproti_nursery_no_home", "Bau zuerst Sprotis Baum" },
                { "msg_sproti_nursery_distance", "Muss in der Nähe von Sprotis Baum gebaut werden" },
                { "msg_sproti_nursery_exists", "Sproti hat bereits eine Baumschule" },
                { "msg_sproti_nursery_inactive_exists", "Entferne zuerst die inaktive Baumschule" },
                { "msg_sproti_nursery_checking", "Prüfe vorhandene Baumschule…" },
                { "msg_sproti_nursery_now_inactive", "Sprotis Baumschule ist jetzt inaktiv" },
                { "sproti_inactive", "Inaktiv" },
                { "sproti_too_far", "ZU WEIT" },
                { "sproti_no_tree", "KEIN BAUM" }
            });
        }

        private static void AddPrefabs()
        {
            // Unsubscribing first keeps a later raise of the event from adding the prefabs twice.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefabs;
            TreeRegrowth.ConfigurePrefabs();
            TreeNursery.AddPrefabs();

            // The creature prefab must exist before FreedSproti and AddSpawner, which both take
            // it.
            var creature = SprotiCreature.CreatePrefab();
            FreedSproti.CreatePrefab(creature);
            Cultivating.CreatePrefab();
            DoorPath.CreatePrefab();

            var pieceConfig = new PieceConfig
            {
                Name = "$piece_sproti_tree",
                Description = "$piece_sproti_tree_desc",
                PieceTable = "Hammer",
                CraftingStation = "piece_workbench",
                Icon = Sproti.LoadSprite("Sproti.build_icon_tree.png")
            };
            pieceConfig.AddRequirement("ElderBark", 25);
            pieceConfig.AddRequirement("FineWood", 10);
            pieceConfig.AddRequirement("Acorn", 1);
            pieceConfig.AddRequirement("Bronze", 2);

            // Jotunn clones the workbench prefab, so the copy brings its CraftingStation,
            // WearNTear, circle markers and effect areas; the steps below reshape those.
            var tree = new CustomPiece(TreePrefab, "piece_workbench", pieceConfig);
            // The biome mask is also enforced on the placement ghost by the BiomeFirst patch.
            tree.Piece.m_onlyInBiome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest
                | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;
            tree.Piece.m_groundOnly = true;
            tree.PiecePrefab.GetComponent<WearNTear>().m_health = Health;
            SprotiHouse.Attach(tree.PiecePrefab);
            // SetupStation returns the reconfigured station, and TreePerks.AddItems attaches the
            // perk items to it.
            TreePerks.AddItems(SetupStation(tree.PiecePrefab));
            TreeChest.AddPrefabs();
            // On the prefab, Awake finds no valid ZNetView and returns early, so the prefab never
            // joins Instances.
            tree.PiecePrefab.AddComponent<SprotiTree>();
            tree.PiecePrefab.AddComponent<TreeNursery>();
            // Sets the base radius on the prefab; placed trees resize themselves later in
            // ApplyPerks once the Radius perk is set.
            SetAreaRadius(tree.PiecePrefab, BaseRadius);
            AddSpawner(tree.PiecePrefab, creature);
            PieceManager.Instance.AddPiece(tree);
        }

        /// <summary>
        /// Turns the cloned workbench station into a plain perk station: no basic recipes, no roof
        /// or fire requirement, no repair, no build range, and none of the workbench's visual
        /// helper objects.
        /// </summary>
        private static CraftingStation SetupStation(GameObject tree)
        {
            var station = tree.GetComponent<CraftingStation>();
            station.m_name = "$piece_sproti_tree";
            station.m_showBasicRecipies = false;
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;
            station.m_canRepair = false;
            station.m_rangeBuild = 0f; // guidance circles are ours
            station.m_extraRangePerLevel = 0f;
            station.m_roofCheckPoint = null;
            station.m_connectionPoint = null;
            station.m_areaMarker = null;
            station.m_effectAreaCollider = null;
            station.m_inUseObject = null;
            station.m_haveFireObject = null;
            // Reach is measured so the player can use the station from the home spot: an offset 3
            // units long gives a use distance of 4.5.
            station.m_useDistance = SprotiHouse.HomeOffset.magnitude + UseDistanceMargin;
            return station;
        }

        // Work area size: all circle markers and the player base share it.
        private static void SetAreaRadius(GameObject tree, float workRadius)
        {
            foreach (var marker in tree.GetComponentsInChildren<CircleProjector>(true)) marker.m_radius = workRadius;
            foreach (var area in tree.GetComponentsInChildren<EffectArea>(true))
            {
                var col = area.GetComponent<Collider>();
                // Collider radii are in local space, so the world radius is divided by the
                // object's x scale: a radius of 12 at scale 2 becomes 6. This assumes uniform
                // scale.
                float localRadius = workRadius / area.transform.lossyScale.x;
                // Only player-base areas are resized; any other effect area keeps its cloned size,
                // and a warning is logged.
                if ((area.m_type & EffectArea.Type.PlayerBase) == 0)
                {
                    Sproti.Log.LogWarning($"tree area {area.name} ({area.m_type}) keeps its size");
                }
                else if (col is SphereCollider sphere) sphere.radius = localRadius;
                else if (col is CapsuleCollider capsule) capsule.radius = localRadius;
                else Sproti.Log.LogWarning("tree player base " + area.name + " has collider " + (col?.GetType().Name ?? "none") + ", keeps its size");
            }
        }

        private static void AddSpawner(GameObject tree, GameObject creature)
        {
            var spawner = tree.AddComponent<CreatureSpawner>();
            spawner.m_creaturePrefab = creature;
            spawner.m_minLevel = 1;
            spawner.m_maxLevel = 1;
            // The unit is minutes, so a missing Sproti can respawn after 30 seconds.
            spawner.m_respawnTimeMinuts = 0.5f;
            // The spawner acts only when a player is within this distance.
            spawner.m_triggerDistance = 60f;
            spawner.m_spawnAtDay = true;
            spawner.m_spawnAtNight = true;
            spawner.m_spawnInPlayerBase = true;
            spawner.m_spawnInterval = 5;        // seconds between checks
            spawner.m_requiredGlobalKey = "";
            spawner.m_blockingGlobalKey = "";
            // An empty effect list means the spawn plays no effects.
            spawner.m_spawnEffects = new EffectList();
        }

        // Hover line for the tree's nursery: active, or placed out of reach.
        private static string NurseryLine(SprotiTree tree)
        {
            // An invalid tree adds no line to the hover text.
            if (!tree.IsValid) return "";
            // A nursery inside reach shows as an active green line.
            if (tree.GetComponent<TreeNursery>().HasArea)
                return "\n<color=#9fd27a>+ $sproti_nursery_line</color>";
            // Otherwise the line warns "too far" when the creator has a placed nursery marker or a
            // recorded nursery in NurseryLimit; when neither exists, no line is shown.
            long creator = tree.GetComponent<Piece>().GetCreator();
            bool placed = NurseryMarker.Of(creator).Any();
            return placed || (NurseryLimit.Get(creator, out var info) && info.HasNursery)
                ? "\n<color=red>+ $sproti_nursery_line ($sproti_too_far)</color>"
                : "";
        }

        // Sproti's title with the builder's name, if known.
        public string FriendName
        {
            get
            {
                if (!IsValid) return null;
                string name = BuilderName(m_nview);
                // Localize substitutes the builder name for "$1" in the sproti_friend string.
                return name == null ? null : Localization.instance.Localize("$sproti_friend", name);
            }
        }

        /// <summary>
        /// Returns null when the view is missing or invalid, or the stored name is blank, so
        /// callers only need a null check.
        /// </summary>
        private static string BuilderName(ZNetView nview)
        {
            string name = nview && nview.IsValid() ? nview.GetZDO().GetString(CreatorNameKey, "") : null;
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }

        // A piece name followed by its builder's name, if known.
        internal static string WithBuilder(string title, ZNetView nview)
        {
            string name = BuilderName(nview);
            return name == null ? title : title + " (" + name + ")";
        }

        /// <summary>
        /// The house offset is turned by the tree's rotation before it is added; an offset of
        /// (0,0,2) on a tree turned 90° about Y lands at (2,0,0) from the tree, then snaps to the
        /// surface below.
        /// </summary>
        public Vector3 HomePosition => OnGround(transform.position + transform.rotation * SprotiHouse.HomeOffset);
        internal bool IsValid => m_nview && m_nview.IsValid();
        /// <summary>
        /// Bitmask of unlocked perks read from the tree's ZDO; it is 0 while the view is invalid.
        /// </summary>
        public int Perks => IsValid ? TreePerks.Unlocked(m_nview.GetZDO()) : 0;

        /// <summary>
        /// The spawner links the spawned creature through the tree ZDO's Spawned connection; this
        /// reads that link.
        /// </summary>
        public ZDOID SprotiId => IsValid
            ? m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned)
            : ZDOID.None;

        // The Sproti spawned by this home, if it is loaded.
        public SprotiAI GetSproti()
        {
            var id = SprotiId;
            // FindInstance yields nothing when the Sproti is not loaded, so the method returns
            // null in that case too.
            var instance = id.IsNone() ? null : ZNetScene.instance.FindInstance(id);
            return instance ? instance.GetComponent<SprotiAI>() : null;
        }

        public Container GetInput() => GetChest(TreeChest.Kind.Input);
        public Container GetOutput() => GetChest(TreeChest.Kind.Output);

        /// <summary>
        /// Finds a chest by its kind at the expected offset position rather than through a stored
        /// reference. The position passed in is not snapped to the ground, unlike ChestPosition.
        /// </summary>
        private Container GetChest(TreeChest.Kind kind)
        {
            var pos = transform.position + transform.rotation * SprotiHouse.ChestOffset(kind);
            var chest = TreeChest.FindAt(kind, pos);
            return chest ? chest.Container : null;
        }

        /// <summary>
        /// Spawn position of a chest: the same rotated offset, dropped onto the surface below.
        /// </summary>
        public Vector3 ChestPosition(TreeChest.Kind kind)
        {
            return OnGround(transform.position + transform.rotation * SprotiHouse.ChestOffset(kind));
        }

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            // Prefab copies and objects without a valid network view stop here, so Update and
            // OnDestroy skip them; m_markers stays null.
            if (!m_nview || !m_nview.IsValid()) return;
            Instances.Add(this);
            HomesVersion++;
            m_piece = GetComponent<Piece>();
            // The markers are stored as GameObjects so Update can switch them on and off.
            m_markers = GetComponentsInChildren<CircleProjector>(true).Select(marker => marker.gameObject).ToArray();
            // Missing child paths leave these fields null, which SetActive tolerates.
            m_lanternLight = transform.Find(SprotiHouse.LanternLightPath)?.gameObject;
            m_cultivator = transform.Find(SprotiHouse.CultivatorPath)?.gameObject;
            var thoughtBase = transform.Find(SprotiHouse.ThoughtPath);
            m_thought = thoughtBase ? SprotiThought.Add(thoughtBase, ThoughtHeight) : null;
            m_station = GetComponent<CraftingStation>();
            // Starting with the current perks means Update reacts only to later changes; Start
            // does the first ApplyPerks.
            m_shownPerks = Perks;
            TreePerks.RegisterRpc(m_nview);
            // WearNTear calls OnDestroyed when the piece is broken or removed, so the chests and
            // Sproti go with it.
            GetComponent<WearNTear>().m_onDestroyed += OnDestroyed;
            // Only the owner spawns the chests, and the ZDO flag keeps them from being spawned
            // again.
            if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ChestsSpawnedKey))
                SpawnChests();
            // The owner paves the front path once and starts the move-in.
            if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(PavedKey))
            {
                // The flag is set before paving, so another load never paves or starts the move-in
                // a second time.
                m_nview.GetZDO().Set(PavedKey, true);
                DoorPath.Pave(transform);
                // Cultivating under the house is deferred to Start, and only this first-load
                // instance does it.
                m_cultivateHouse = true;
                FreedSproti.SpawnMoveIn(this);
            }
        }

        private void Start()
        {
            // Radius perks can change while the piece is out of load range;
            // make sure newly loaded trees are caught up from the ZDO.
            if (m_nview && m_nview.IsValid()) ApplyPerks();
            if (m_cultivateHouse) Cultivating.CultivateUnderHouse(this);
        }

        private void OnDestroy()
        {
            // Remove returns false for trees that were never registered, so the counter and the
            // event stay untouched for them.
            if (Instances.Remove(this))
            {
                HomesVersion++;
                Unloaded?.Invoke();
            }
            // The map pin is removed whether or not the tree was registered.
            m_map.Remove();
        }

        private ZNetView m_nview;
        // Work-area markers, shown on demand.
        private GameObject[] m_markers;
        private GameObject m_lanternLight;
        private GameObject m_cultivator;
        /// <summary>
        /// Set only by the first-time setup in Awake; Start reads it once.
        /// </summary>
        private bool m_cultivateHouse;
        private SprotiThought m_thought;
        private CraftingStation m_station;
        /// <summary>
        /// Perk bitmask last applied; Update compares it to detect newly unlocked perks.
        /// </summary>
        private int m_shownPerks;
        /// <summary>
        /// Time.time until which the markers stay visible after ShowAreas.
        /// </summary>
        private float m_showMarkersUntil;
        private Piece m_piece;

        public float Radius => HasPerk(TreePerks.Perk.Radius) ? PerkRadius : BaseRadius;

        // Applies unlocked perks: the work area grows with the Radius perk,
        // the chests with the Chests perk.
        private void ApplyPerks()
        {
            // Resizes the live instance's markers and player-base colliders to match the current
            // Radius.
            SetAreaRadius(gameObject, Radius);
            if (HasPerk(TreePerks.Perk.Chests))
            {
                TreePerks.EnlargeChest(GetInput());
                TreePerks.EnlargeChest(GetOutput());
            }
        }

        /// <summary>
        /// Tests one perk bit: with Perks 5 and a perk valued 4, 5 &amp; 4 = 4, which is nonzero,
        /// so the perk counts as unlocked.
        /// </summary>
        public bool HasPerk(TreePerks.Perk perk) => (Perks & (int)perk) != 0;

        // Inside the work circle or the nursery.
        public bool ContainsWorkPoint(Vector3 point)
            => Utils.DistanceXZ(point, transform.position) <= Radius || GetComponent<TreeNursery>().Contains(point);

        /// <summary>
        /// Each call restarts the full ten-second window.
        /// </summary>
        internal void ShowAreas() => m_showMarkersUntil = Time.time + MarkerShowTime;

        /// <summary>
        /// True while the ShowAreas window runs, while the local player holds an item dropped as
        /// the cultivator prefab, or while placing a nursery marker ghost; &amp;&amp; binds tighter
        /// than ||.
        /// </summary>
        internal bool MarkersVisible
        {
            get
            {
                var player = Player.m_localPlayer;
                var tool = player ? player.GetRightItem() : null;
                return Time.time < m_showMarkersUntil
                    || tool != null && tool.m_dropPrefab && tool.m_dropPrefab.name == CultivatorPrefab
                    || player && player.m_placementGhost
                        && player.m_placementGhost.GetComponent<NurseryMarker>();
            }
        }

        private void Update()
        {
            // Null markers means Awake bailed out, so nothing is driven.
            if (m_markers == null) return;
            var player = Player.m_localPlayer;
            // Passing null when the tree is invalid or map homes are off keeps the pin hidden.
            m_map.Update(IsValid && Sproti.MapHomes.Value ? m_piece : null, transform.position);
            bool show = MarkersVisible;
            foreach (var marker in m_markers) SetActive(marker, show);
            var sprotiId = SprotiId;
            var sprotiZdo = sprotiId.IsNone() ? null : ZDOMan.instance.GetZDO(sprotiId);
            // The tree's cultivator prop shows when no Sproti ZDO exists or Sproti is inside the
            // tree, and hides while he is out working.
            SetActive(m_cultivator, sprotiZdo == null || SprotiAI.IsInsideTree(sprotiZdo));
            SetActive(m_lanternLight, EnvMan.IsNight());
            // Shows an empty thought when there is no Sproti ZDO or house status is switched off.
            m_thought?.Show(sprotiZdo != null && Sproti.HouseStatus.Value ? SprotiAI.GetThought(sprotiZdo) : "");

            // Improvements can unlock a perk while the station tab is open.
            int perks = Perks;
            // A perk unlocked from anywhere reaches this tree through its ZDO; resizing happens
            // once per change.
            if (perks != m_shownPerks)
            {
                m_shownPerks = perks;
                ApplyPerks();
                // The crafting panel is refreshed only when the local player is using this tree's
                // station.
                if (player && player.GetCurrentCraftingStation() == m_station && InventoryGui.instance)
                    InventoryGui.instance.UpdateCraftingPanel();
            }
        }

        private static void SetActive(GameObject go, bool active)
        {
            // Skips null or destroyed objects and avoids calling SetActive when the state already
            // matches.
            if (go && go.activeSelf != active) go.SetActive(active);
        }

        private void SpawnChests()
        {
            // Spawned once by the owner.
            foreach (var kind in new[] { TreeChest.Kind.Input, TreeChest.Kind.Output })
                Instantiate(ZNetScene.instance.GetPrefab(TreeChest.PrefabName(kind)),
                    ChestPosition(kind), transform.rotation * SprotiHouse.ChestRotation(kind));
            // The flag is set only after both chests are instantiated.
            m_nview.GetZDO().Set(ChestsSpawnedKey, true);
        }

        private void OnDestroyed()
        {
            // Each chest found at its offset is asked to remove itself; a chest not found there is
            // left alone.
            foreach (var chest in new[] { GetInput(), GetOutput() })
                if (chest) chest.GetComponent<TreeChest>().RequestRemove();

            // Sproti leaves with his home.
            var sproti = GetSproti();
            if (sproti) sproti.RequestRemove();
            // FreedSproti is told about the removal after the chest and Sproti requests.
            FreedSproti.TreeRemoved(this);
        }

        // The topmost surface under the position, terrain and pieces alike,
        // apart from the tree itself.
        private Vector3 OnGround(Vector3 position)
        {
            // The ray starts 1.5 above the point and runs 3 units down, so only surfaces within
            // 1.5 above or below count.
            var hits = Physics.RaycastAll(position + Vector3.up * SurfaceSearch, Vector3.down,
                SurfaceSearch * 2f, SurfaceMask);
            // The ray points down, so the smallest hit distance is the topmost surface. Hits at
            // 1.0 and 2.0 below a start of y=11.5 give y=10.5.
            float best = float.MaxValue;
            foreach (var hit in hits)
                if (hit.distance < best && !hit.collider.GetComponentInParent<SprotiTree>())
                {
                    best = hit.distance;
                    position.y = hit.point.y;
                }
            return position;
        }

        // Whether the area around a position is active and loaded.
        public static bool IsLoaded(Vector3 position)
            => !ZNetScene.instance.OutsideActiveArea(position) && ZNetScene.instance.IsAreaReady(position);

        /// <summary>
        /// Holds only trees that were valid in Awake, and each entry is removed in OnDestroy; the
        /// finders still check IsValid.
        /// </summary>
        public static readonly List<SprotiTree> Instances = new List<SprotiTree>();

        /// <summary>
        /// Returns the first valid tree in list order within the horizontal tolerance, or null.
        /// </summary>
        public static SprotiTree FindAt(Vector3 position)
        {
            foreach (var tree in Instances)
                if (tree.IsValid && Utils.DistanceXZ(tree.transform.position, position) <= AnchorTolerance)
                    return tree;
            return null;
        }

        /// <summary>
        /// Uses full 3D distance, unlike FindAt's horizontal check; ties keep the earlier tree, and
        /// the result is null when no valid tree exists.
        /// </summary>
        public static SprotiTree FindNearest(Vector3 position)
        {
            SprotiTree best = null;
            float bestDistance = float.MaxValue;
            foreach (var tree in Instances)
            {
                float d = Vector3.Distance(position, tree.transform.position);
                if (tree.IsValid && d < bestDistance) { bestDistance = d; best = tree; }
            }
            return best;
        }

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
        private static class ImproveHover
        {
            /// <summary>
            /// Replaces the station's hover text for trees with the builder title, perk lines, the
            /// nursery line and the available actions.
            /// </summary>
            private static void Postfix(CraftingStation __instance, ref string __result)
            {
                var tree = __instance.GetComponent<SprotiTree>();
                if (!tree) return;
                string title = WithBuilder(__instance.m_name, tree.m_nview);
                title += TreePerks.HoverLines(tree.Perks) + NurseryLine(tree);
                // InUseDistance checks against the m_useDistance set in SetupStation.
                if (__instance.InUseDistance(Player.m_localPlayer))
                {
                    title += "\n[<color=yellow><b>$KEY_Use</b></color>] $sproti_improve";
                    title += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $sproti_show_radius";
                }
                else title += "\n<color=#888888>$piece_toofar</color>";
                __result = Localization.instance.Localize(title);
            }
        }

        // Alt+use shows the tree's work areas.
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
        private static class ShowRadius
        {
            /// <summary>
            /// Returning true lets the vanilla Interact run, which covers normal use and opening
            /// the station. An alt-use by the local player within reach shows the areas and skips
            /// the original, reporting success.
            /// </summary>
            private static bool Prefix(CraftingStation __instance, Humanoid user, bool repeat, bool alt,
                ref bool __result)
            {
                var tree = __instance.GetComponent<SprotiTree>();
                if (!tree || !tree.IsValid || !alt || repeat || user != Player.m_localPlayer
                    || !__instance.InUseDistance(user)) return true;
                tree.ShowAreas();
                __result = true;
                return false;
            }
        }

        // Marks the tree's placement ghost invalid outside its biomes.
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        private static class BiomeFirst
        {
            /// <summary>
            /// Sets the WrongBiome status when the ghost stands outside the piece's biome mask,
            /// overriding any other status except NoRayHits.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                var ghost = __instance.m_placementGhost;
                var piece = ghost ? ghost.GetComponent<Piece>() : null;
                if (!piece || piece.m_name != "$piece_sproti_tree" || piece.m_onlyInBiome == 0
                    || __instance.m_placementStatus == Player.PlacementStatus.NoRayHits) return;
                if ((Heightmap.FindBiome(ghost.transform.position) & piece.m_onlyInBiome) == 0)
                {
                    __instance.m_placementStatus = Player.PlacementStatus.WrongBiome;
                    __instance.SetPlacementGhostValid(false);
                }
            }
        }

        // Remembers who builds Sproti's home or nursery.
        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        private static class RememberBuilder
        {
            /// <summary>
            /// Bumps the counter on every client that sees the call. Only the owner client whose
            /// local player is the requested creator, and is recorded as creator, stores that
            /// player's name in the ZDO.
            /// </summary>
            private static void Postfix(Piece __instance, long uid)
            {
                if (!__instance.GetComponent<SprotiTree>()
                    && !__instance.GetComponent<NurseryMarker>()) return;
                HomesVersion++;
                var nview = __instance.GetComponent<ZNetView>();
                var player = Player.m_localPlayer;
                if (nview && nview.IsValid() && nview.IsOwner() && player && uid == player.GetPlayerID()
                    && __instance.GetCreator() == uid)
                    nview.GetZDO().Set(CreatorNameKey, player.GetPlayerName());
            }
        }
    }
}
