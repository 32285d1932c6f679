/*
 * Places a creature in the world that plays a short scripted scene of dialogue lines and then
 * removes itself. All scene progress lives in the ZDO: start time, current line, when that line
 * began, scene, builder, abort flag and origin. Every client drives fading, turning, text and
 * teaching from those shared values, while only the owner advances lines or destroys the object.
 * The nest patch calls Spawn and the tree calls SpawnMoveIn, and both go through Create. Interact
 * sends the shown line to the owner by RPC to skip it, and move-in instances sit in a static list
 * so tree lookups and removals can find them.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Sproti;

// The sproti set free by smashing a spawner nest. The same creature also plays the move-in scene,
// where it carries the Sproti Tree back to the house.
internal class FreedSproti : MonoBehaviour, Hoverable, Interactable {
    public const string PrefabName = "Sproti_Freed";
    private const string NestPrefab = "Spawner_GreydwarfNest";
    /// <summary>
    /// ZDO keys for the shared scene state: StartKey is the tick time the creature appears, LineKey
    /// the current line index, LineStartKey the tick time that line began, OriginKey the point the
    /// scene refers back to (the nest, or the tree's position).
    /// </summary>
    private const string StartKey = "sproti_freed_start";
    private const string LineKey = "sproti_freed_line";
    private const string LineStartKey = "sproti_freed_line_start";
    private const string OriginKey = "sproti_freed_origin";

    /// <summary>
    /// Seconds after Start before CheckOrphaned runs.
    /// </summary>
    private const float OrphanCheckDelay = 2f;

    /// <summary>
    /// Sent by Interact and handled only by the owner, which advances the line.
    /// </summary>
    private const string NextRpc = "Sproti_FreedNext";

    // Which scene the freed sproti plays. Like every sproti field this lives in its ZDO.
    private const string SceneKey = "sproti_scene";
    /// <summary>
    /// BuilderKey holds the ID of the player the move-in belongs to, AbortedKey suppresses teaching
    /// once Abort ran, and AtTreeKey is set only by SpawnMoveIn and turns on the orphan check in
    /// Start.
    /// </summary>
    private const string BuilderKey = "sproti_scene_builder";
    private const string AbortedKey = "sproti_scene_aborted";
    private const string AtTreeKey = "sproti_scene_at_tree";

    /// <summary>
    /// Chance is the probability per qualifying nest kill, so 0.25 frees a sproti one time in four;
    /// Range bounds both the unaware-player check and who gets taught.
    /// </summary>
    private const float Chance = 0.25f;
    public const float Range = 50f;

    private enum Scene {
        // After smashing a Spawner: a new friend comes to live here.
        Freed,

        // The sproti moves back in.
        MoveIn,
    }

    private class SceneData {
        public string[] Lines;

        // Parallel to Lines.
        public SprotiFace.Expression[] Faces;

        /// <summary>
        /// First line index at which Teach runs; an index equal to Lines.Length means the end state
        /// after the last line, as with Freed (4 lines, TeachLine 4).
        /// </summary>
        public int TeachLine;

        // Ends with a pop instead of the appear sound.
        public bool PopOut;

        // The sproti faces the origin from this line to OriginTo.
        public int OriginFrom = -1;
        public int OriginTo = -1;
    }

    private static readonly SceneData Freed = new SceneData {
        Lines = new[] {
            "$sproti_freed_1",
            "$sproti_freed_2",
            "$sproti_freed_3",
            "$sproti_freed_4",
        },
        Faces = new[] {
            SprotiFace.Expression.Idling,
            SprotiFace.Expression.Working,
            SprotiFace.Expression.Judging,
            SprotiFace.Expression.Working,
        },
        TeachLine = 4,
    };

    private static readonly SceneData MoveIn = new SceneData {
        // A line without text is silence for its own length of time.
        Lines = new[] {
            "$sproti_movein_1",
            null,
            "$sproti_movein_2",
            "$sproti_movein_3",
            "$sproti_movein_4",
            "$sproti_movein_5",
            "$sproti_movein_6",
        },
        Faces = new[] {
            SprotiFace.Expression.Idling,
            SprotiFace.Expression.Idling,
            SprotiFace.Expression.Judging,
            SprotiFace.Expression.Working,
            SprotiFace.Expression.Working,
            SprotiFace.Expression.Idling,
            SprotiFace.Expression.Judging,
        },
        TeachLine = 5,
        OriginFrom = 1,
        OriginTo = 2,
        PopOut = true,
    };

    /// <summary>
    /// Awake sets the start this far in the future, so age is negative and the creature stays
    /// hidden for two seconds.
    /// </summary>
    private const float AppearDelay = 2f;

    /// <summary>
    /// A freed sproti lands 6 m beyond the nest on the side away from the attacker, within 30
    /// degrees either way.
    /// </summary>
    private const float NestDistance = 6f;
    private const float NestMaxAngle = 30f;

    /// <summary>
    /// Up to 12 random spots are tried; the capsule radius is also the collider radius, and the
    /// clearance is both the gap under the test capsule and how high a solid surface must be to
    /// count as a roof.
    /// </summary>
    private const int SpotTries = 12;
    private const float SpotRadius = 0.35f;
    private const float SpotClearance = 0.15f;
    private const int SpotSearchHeight = 30;

    private const string AppearSound = "sfx_lootspawn";

    /// <summary>
    /// After the last line the owner destroys the object this long after; end sounds also only play
    /// within this window, so reloading an ended creature stays silent.
    /// </summary>
    private const float RemoveDelay = 1f;

    /// <summary>
    /// A text line auto-advances after this many seconds, and Say shows the text for the same time.
    /// </summary>
    private const float LineTimeout = 10f;

    /// <summary>
    /// Length of a line without text; also passed to SprotiFade.
    /// </summary>
    private const float SilentTime = 1.5f;

    /// <summary>
    /// Teaching and marking the move-in as seen only happen within this many seconds of a line's
    /// start, so a client reaching the creature later does not trigger them.
    /// </summary>
    private const float TeachWindow = 5f;

    // Beyond this the text does not show at all.
    private const float TextCullDistance = 30f;

    /// <summary>
    /// Degrees per second; the fast rate is used in and just after the origin-facing lines.
    /// </summary>
    private const float TurnSpeed = 90f;
    private const float OriginTurnSpeed = 360f;

    private const int GroundSearch = 3;

    /// <summary>
    /// Builds the prefab from an empty Jotunn prefab with its default collider and mesh removed, a
    /// copy of the creature's Visual child, a non-solid layer and a capsule matching the sproti's
    /// size. Create relies on this prefab carrying a ZNetView.
    /// </summary>
    public static void CreatePrefab(GameObject creature) {
        GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName);
        Object.DestroyImmediate(prefab.GetComponent<Collider>());
        Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
        Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());

        GameObject visual = Object.Instantiate(creature.transform.Find("Visual"), prefab.transform, false).gameObject;
        visual.name = "Visual";

        prefab.layer = LayerMask.NameToLayer("piece_nonsolid");

        CapsuleCollider collider = prefab.AddComponent<CapsuleCollider>();
        collider.radius = SpotRadius;
        collider.height = SprotiVisual.Height;
        collider.center = new Vector3(0, SprotiVisual.Height * 0.5f, 0);

        prefab.AddComponent<FreedSproti>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
    }

    /// <summary>
    /// With terrainOnly the spot is snapped to the terrain; otherwise to the solid height so it can
    /// stand on built pieces, keeping the given y if none is found. The move-in scene is only set
    /// when a local player exists to be its builder.
    /// </summary>
    public static void Spawn(Vector3 position, Vector3 lookAt, Vector3 origin, bool terrainOnly, bool moveIn = false) {
        if (terrainOnly) {
            position.y = ZoneSystem.instance.GetGroundHeight(position);
        } else {
            if (ZoneSystem.instance.GetSolidHeight(position, out float height, GroundSearch)) {
                position.y = height;
            }
        }

        ZDO zdo = Create(position, lookAt, origin);
        if (moveIn && Player.m_localPlayer) {
            zdo.Set(SceneKey, (int) Scene.MoveIn);
            zdo.Set(BuilderKey, Player.m_localPlayer.GetPlayerID());
        }
    }

    // The freed sproti appears at the house and carries the tree back to where it was taken.
    public static void SpawnMoveIn(SprotiTree tree) {
        // Nothing happens without a local player, once this player has seen the move-in, or while
        // a move-in sproti for this player already exists.
        Player player = Player.m_localPlayer;
        if (!player || RecipeUnlock.HasSeenMoveIn(player)) {
            return;
        }

        foreach (FreedSproti freed in s_moveIns) {
            if (freed.m_nview.IsValid() && freed.m_nview.GetZDO().GetLong(BuilderKey, 0) == player.GetPlayerID()) {
                return;
            }
        }

        // Appears at the tree's home position facing the player, with the tree's current position
        // as origin.
        ZDO zdo = Create(tree.HomePosition, player.transform.position, tree.transform.position);
        zdo.Set(SceneKey, (int) Scene.MoveIn);
        zdo.Set(BuilderKey, player.GetPlayerID());
        zdo.Set(AtTreeKey, true);
    }

    /// <summary>
    /// Holds instances playing the MoveIn scene; Start adds them and OnDestroy removes them.
    /// </summary>
    private static readonly List<FreedSproti> s_moveIns = new List<FreedSproti>();

    /// <summary>
    /// The look direction is flattened so the creature stays upright; if lookAt is straight above
    /// or at the position it keeps the identity rotation. Keys set on the returned ZDO are still
    /// seen by Start, which runs after Instantiate returns, unlike Awake.
    /// </summary>
    private static ZDO Create(Vector3 position, Vector3 lookAt, Vector3 origin) {
        Vector3 direction = lookAt - position;
        direction.y = 0;

        Quaternion rotation = direction.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(direction) : Quaternion.identity;

        ZDO zdo = Object.Instantiate(ZNetScene.instance.GetPrefab(PrefabName), position, rotation).GetComponent<ZNetView>().GetZDO();
        zdo.Set(OriginKey, origin);
        return zdo;
    }

    /// <summary>
    /// Matches by origin in XZ within 0.1 m, since a move-in sproti's origin is the tree's
    /// position; a missing tree gives false.
    /// </summary>
    public static bool MoveInAt(SprotiTree tree) {
        foreach (FreedSproti freed in s_moveIns) {
            if (tree && Utils.DistanceXZ(freed.m_origin, tree.transform.position) < 0.1f) {
                return true;
            }
        }
        return false;
    }

    private ZNetView m_nview;
    private SceneData m_scene;
    private Vector3 m_origin;
    private Transform m_visual;
    private Collider m_collider;
    private SprotiFade m_fade;
    private SprotiFace m_face;
    private SprotiPuppet m_puppet;
    private bool m_appeared;
    /// <summary>
    /// Index of the line this client last displayed; -1 before the first one and used by Interact
    /// and hover text.
    /// </summary>
    private int m_shownLine = -1;

    private static float Seconds(long ticks) => (float) ticks / System.TimeSpan.TicksPerSecond;
    private static long Ticks(float seconds) => (long) (seconds * System.TimeSpan.TicksPerSecond);
    /// <summary>
    /// Network time, shared across clients so tick values stored in the ZDO compare between them.
    /// </summary>
    private static long Now => ZNet.instance.GetTime().Ticks;

    private string[] Lines => m_scene.Lines;

    private void Awake() {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) {
            return;
        }

        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetLong(StartKey) == 0) {
            long start = Now + Ticks(AppearDelay);
            zdo.Set(StartKey, start);
            zdo.Set(LineKey, 0);
            zdo.Set(LineStartKey, start);
        }

        m_nview.Register<int>(NextRpc, RPC_Next);

        // Abort is the handler registered for this view; TreeRemoved asks for removal through
        // OwnerRemoval.Request.
        OwnerRemoval.Register(m_nview, Abort);

        m_visual = transform.Find("Visual");
        m_collider = GetComponent<Collider>();
        m_fade = new SprotiFade(transform.Find("Visual/Rig"), SilentTime);
        // Starts fully hidden until Update finds age at or above zero.
        m_fade.Snap(false);
        m_face = new SprotiFace(transform.Find("Visual/Rig"));
        m_puppet = transform.Find("Visual/Rig").GetComponent<SprotiPuppet>();
    }

    private void Start() {
        if (!m_nview || !m_nview.IsValid()) {
            return;
        }

        ZDO zdo = m_nview.GetZDO();

        // A ZDO without SceneKey plays Freed; the origin falls back to the creature's own
        // position.
        bool moveIn = zdo.GetInt(SceneKey, (int) Scene.Freed) == (int) Scene.MoveIn;
        m_scene = moveIn ? MoveIn : Freed;
        m_origin = zdo.GetVec3(OriginKey, transform.position);

        m_face.Set(m_scene.Faces[0]);

        if (!moveIn) {
            return;
        }

        s_moveIns.Add(this);

        // A tree that is gone by now orphans the move-in sproti.
        if (zdo.GetBool(AtTreeKey)) {
            Invoke(nameof(CheckOrphaned), OrphanCheckDelay);
        }
    }

    private void OnDestroy() {
        s_moveIns.Remove(this);
        m_fade?.Destroy();
        if (Chat.instance) {
            Chat.instance.ClearNpcText(gameObject);
        }
    }

    private void Update() {
        if (!m_nview || !m_nview.IsValid() || m_scene == null) {
            return;
        }

        ZDO zdo = m_nview.GetZDO();
        long start = zdo.GetLong(StartKey);
        if (start == 0) {
            return;
        }

        float age = Seconds(Now - start);
        int line = zdo.GetInt(LineKey, 0);
        float onLine = Seconds(Now - zdo.GetLong(LineStartKey));
        bool hasLine = line < Lines.Length;

        // m_appeared makes this run once per instance; the age check skips the sound when a
        // long-existing creature is loaded.
        if (age >= 0 && !m_appeared) {
            m_appeared = true;

            // Only the owner plays it, and only right after appearing.
            if (m_nview.IsOwner() && age < RemoveDelay) {
                NetSound.Play(AppearSound, transform.position);
            }
        }

        // Hidden before the appearance time and after the last line, including after Abort.
        bool visible = age >= 0 && hasLine;

        if (visible != m_fade.Alpha > 0) {
            m_fade.Snap(visible);
        }

        m_collider.enabled = visible;

        bool faceOrigin = m_scene.OriginFrom >= 0 && line >= m_scene.OriginFrom && line <= m_scene.OriginTo;
        Turn(faceOrigin, m_scene.OriginFrom >= 0 && line >= m_scene.OriginFrom && line <= m_scene.OriginTo + 1);

        // Runs once per line change on every client, and only once that line's start time has
        // passed.
        if (onLine >= 0 && line != m_shownLine) {
            if (hasLine) {
                // A line without text is silence for its own length of time; the face still changes.
                if (Lines[line] != null) {
                    Say(Lines[line]);
                } else if (Chat.instance) {
                    Chat.instance.ClearNpcText(gameObject);
                }
                m_face.Set(m_scene.Faces[line]);
            } else {
                if (Chat.instance) {
                    Chat.instance.ClearNpcText(gameObject);
                }

                // The pop is played locally on each client, while the appear sound is played by
                // the owner over the network.
                if (onLine < RemoveDelay && age >= 0) {
                    if (m_scene.PopOut) {
                        NetSound.Play(NetSound.Pop, transform.position, true, pitch: NetSound.PopPitch);
                    } else if (m_nview.IsOwner()) {
                        NetSound.Play(AppearSound, transform.position);
                    }
                }
            }

            bool aborted = zdo.GetBool(AbortedKey);
            // Checked on each line change from TeachLine on, including the end state, unless the
            // scene was aborted.
            if (line >= m_scene.TeachLine && onLine < TeachWindow && !aborted) {
                Teach();
            }

            Player player = Player.m_localPlayer;
            // The move-in counts as seen only for its builder, at the end, within the window, not
            // aborted and once the nursery is known.
            if (!hasLine && m_scene == MoveIn && onLine < TeachWindow && !aborted && player && player.GetPlayerID() == zdo.GetLong(BuilderKey) && RecipeUnlock.IsNurseryKnown(player)) {
                RecipeUnlock.MarkMoveInSeen(player);
            }

            m_shownLine = line;
        }

        // Only the owner moves the scene on, so lines advance once for everyone.
        if (!m_nview.IsOwner()) {
            return;
        }

        if (hasLine) {
            // Text lines advance after LineTimeout, silent ones after SilentTime.
            if (onLine >= (Lines[line] != null ? LineTimeout : SilentTime)) {
                Advance(line);
            }
        } else if (onLine >= RemoveDelay) {
            m_nview.Destroy();
        }
    }

    /// <summary>
    /// Rotates only the Visual child toward the local player, so each client sees the sproti facing
    /// itself, or toward the origin when toOrigin is set.
    /// </summary>
    private void Turn(bool toOrigin, bool fast) {
        Player player = Player.m_localPlayer;
        if (!player || !m_visual) {
            return;
        }

        m_puppet.LookTarget = toOrigin ? null : player;

        Vector3 target = (toOrigin ? m_origin : player.transform.position) - m_visual.position;
        target.y = 0;
        if (target.sqrMagnitude < 0.0001f) {
            return;
        }

        m_visual.rotation = Quaternion.RotateTowards(m_visual.rotation, Quaternion.LookRotation(target), (fast ? OriginTurnSpeed : TurnSpeed) * Time.deltaTime);
    }

    /// <summary>
    /// Finds move-in sprotis whose origin matches the tree in XZ within 0.1 m and requests their
    /// removal from their owners.
    /// </summary>
    public static void TreeRemoved(SprotiTree tree) {
        foreach (FreedSproti freed in s_moveIns) {
            if (Utils.DistanceXZ(freed.m_origin, tree.transform.position) < 0.1f) {
                OwnerRemoval.Request(freed.m_nview);
            }
        }
    }

    /// <summary>
    /// Aborts only on the owner, and only when the origin's area is loaded and no tree stands
    /// there, so an unloaded area is not taken for a missing tree.
    /// </summary>
    private void CheckOrphaned() {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && SprotiTree.IsLoaded(m_origin) && !SprotiTree.FindAt(m_origin)) {
            Abort();
        }
    }

    /// <summary>
    /// Does nothing once the scene is over; otherwise jumps LineKey to Lines.Length, which Update
    /// treats as the end: hide, clear text, end sound, removal.
    /// </summary>
    private void Abort() {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(LineKey, 0) >= Lines.Length) {
            return;
        }

        zdo.Set(AbortedKey, true);
        zdo.Set(LineKey, Lines.Length);
        zdo.Set(LineStartKey, Now);
    }

    /// <summary>
    /// Advances only if the line is still the current one, so a repeated press or a stale RPC skips
    /// nothing further, and not before that line has started.
    /// </summary>
    private void Advance(int line) {
        ZDO zdo = m_nview.GetZDO();

        if (zdo.GetInt(LineKey, 0) != line || line >= Lines.Length || Seconds(Now - zdo.GetLong(LineStartKey)) < 0) {
            return;
        }

        zdo.Set(LineKey, line + 1);
        zdo.Set(LineStartKey, Now);
    }

    private void RPC_Next(long sender, int line) {
        if (m_nview.IsOwner()) {
            Advance(line);
        }
    }

    public bool Interact(Humanoid user, bool hold, bool alt) {
        // No interaction before the first line is shown or after the last.
        if (hold || !m_nview.IsValid() || m_shownLine < 0 || m_shownLine >= Lines.Length) {
            return false;
        }

        // The line is sent along, so that a press can only skip the line that was shown.
        m_nview.InvokeRPC(NextRpc, m_shownLine);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
        return false;
    }

    public string GetHoverText() {
        return m_shownLine < 0 || m_shownLine >= Lines.Length ? "" : Localization.instance.Localize("$sproti_creature\n[<color=yellow><b>$KEY_Use</b></color>] $sproti_freed_next");
    }

    public string GetHoverName() {
        return Localization.instance.Localize("$sproti_creature");
    }

    public float GetHoverOffset() {
        return 0;
    }

    private void Say(string text) {
        if (!Chat.instance) {
            return;
        }

        // Shown above the creature, culled beyond TextCullDistance and kept for LineTimeout,
        // matching the auto-advance.
        Chat.instance.SetNpcText(gameObject, Vector3.up * 1.51216f, TextCullDistance, LineTimeout, "$sproti_creature", text, false);
    }

    /// <summary>
    /// Runs on each client for its own local player, who must be within Range of the origin; Freed
    /// teaches the base recipe, MoveIn the nursery.
    /// </summary>
    private void Teach() {
        Player player = Player.m_localPlayer;
        if (!player || Vector3.Distance(player.transform.position, m_origin) > Range) {
            return;
        }

        if (m_scene == Freed && !RecipeUnlock.IsKnown(player)) {
            RecipeUnlock.Learn(player);
            return;
        }

        if (m_scene == MoveIn && !RecipeUnlock.IsNurseryKnown(player)) {
            RecipeUnlock.LearnNursery(player);
        }
    }

    // A free spot on the far side of the nest, on dry ground with nothing above it.
    private static bool TryFreeSpot(Vector3 nest, Vector3 attacker, out Vector3 spot) {
        // Direction from attacker to nest, flattened; if the attacker stands right above the nest
        // it falls back to world forward.
        Vector3 away = nest - attacker;
        away.y = 0;
        away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;

        spot = nest;
        for (int i = 0; i < SpotTries; ++i) {
            spot = nest + Quaternion.Euler(0, Random.Range(-NestMaxAngle, NestMaxAngle), 0) * away * NestDistance;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);

            Vector3 bottom = spot + Vector3.up * (SpotClearance + SpotRadius);
            Vector3 top = spot + Vector3.up * (SprotiVisual.Height - SpotRadius);
            // A solid surface found above ground plus clearance means a roof or piece over the
            // spot, so it is rejected.
            bool covered = ZoneSystem.instance.GetSolidHeight(spot, out float height, SpotSearchHeight) && height > spot.y + SpotClearance;
            bool underwater = spot.y < ZoneSystem.instance.m_waterLevel;
            if (!covered && !underwater && !Physics.CheckCapsule(bottom, top, SpotRadius, SpotMask)) {
                return true;
            }
        }

        // After all tries fail the caller uses the nest position itself.
        return false;
    }

    private static int SpotMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Destroy))]
    private static class NestDestroyed {
        /// <summary>
        /// Runs before a Destructible is destroyed, only for greydwarf nests killed by a player,
        /// and only while someone within Range lacks the recipe; the sproti faces the player and
        /// its origin is the nest.
        /// </summary>
        private static void Prefix(Destructible __instance, HitData hit) {
            if (hit == null || hit.GetAttacker() is not Player player || Utils.GetPrefabName(__instance.gameObject) != NestPrefab) {
                return;
            }

            Vector3 nest = __instance.transform.position;
            if (RecipeUnlock.AnyoneUnaware(nest, Range) && Random.value < Chance) {
                Sproti.Log.LogInfo($"sproti freed from nest at {nest}");
                Spawn(TryFreeSpot(nest, player.transform.position, out Vector3 spot) ? spot : nest, player.transform.position, nest, true);
            }
        }
    }
}
