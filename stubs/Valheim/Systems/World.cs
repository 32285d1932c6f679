// Stand-in for Valheim's world: ZoneSystem (zones, ground, global keys), Heightmap (biomes, paint mask), TerrainOp,
// Location, PrivateArea, ShieldGenerator, Floating, EnvMan, EffectArea, CircleProjector and ClutterSystem.
// The world is flat: ground at 32 m everywhere, above the water level of 30 m.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// A flat test world: each frame ZoneSystem loads a square of zones around ZNet's reference
/// position and destroys the zones outside it. Each zone is a Heightmap object whose box collider's
/// top sits at m_groundHeight. Heightmaps, locations, wards and shields add themselves to static
/// lists in Awake and leave them in OnDestroy, and the static queries scan those lists, skipping
/// destroyed entries. Paint is stored in one world-wide dictionary keyed by whole-metre vertex, and
/// Paint writes only to vertices that a loaded zone covers.
/// </summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

// Zones of 64 m; the zones around the reference point are loaded, each a Heightmap with a ground collider.
public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public float m_groundHeight = 32f;
    public int m_activeArea = 1;
    public int m_activeDistantArea = 1;
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public List<GameObject> m_locations = new List<GameObject>();
    private readonly Dictionary<Vector2s, Heightmap> m_zones = new Dictionary<Vector2s, Heightmap>();

    private void Awake() => instance = this;

    private void Update() => UpdateZones(ZNet.instance.GetReferencePosition());

    // The location prefabs the world can place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLocations()
    {
        m_locations = ZNetScene.instance.m_prefabs.Where(prefab => prefab && prefab.GetComponent<Location>()).ToList();
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);

    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        int area = instance ? instance.m_activeArea : 1;
        return Math.Abs(zone.x - refCenterZone.x) <= area && Math.Abs(zone.y - refCenterZone.y) <= area;
    }

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2s zone) => m_zones.TryGetValue(zone, out Heightmap heightmap) && heightmap;

    // Loads the zones within the active and distant area of the point, unloads the others.
    public void UpdateZones(Vector3 point)
    {
        Vector2s center = GetZone(point);
        int reach = m_activeArea + m_activeDistantArea;
        foreach (Vector2s zone in m_zones.Keys.ToList())
        {
            if (Math.Abs(zone.x - center.x) > reach || Math.Abs(zone.y - center.y) > reach)
            {
                if (m_zones[zone])
                {
                    Object.Destroy(m_zones[zone].gameObject);
                }
                m_zones.Remove(zone);
            }
        }
        for (int x = center.x - reach; x <= center.x + reach; x++)
        {
            for (int y = center.y - reach; y <= center.y + reach; y++)
            {
                Vector2s zone = new Vector2s(x, y);
                if (!IsZoneLoaded(zone))
                {
                    m_zones[zone] = CreateZone(zone);
                }
            }
        }
    }

    private Heightmap CreateZone(Vector2s zone)
    {
        GameObject go = new GameObject("Heightmap " + zone);
        go.layer = LayerMask.NameToLayer("terrain");
        go.transform.position = GetZonePos(zone);
        BoxCollider ground = go.AddComponent<BoxCollider>();
        ground.size = new Vector3(c_ZoneSize, c_ZoneSize, c_ZoneSize);
        ground.center = new Vector3(0f, m_groundHeight - c_ZoneSize / 2f, 0f);
        return go.AddComponent<Heightmap>();
    }

    /// <summary>
    /// Valheim samples the heightmap's terrain here. This stub always gives m_groundHeight, and it
    /// sets that height even when no loaded zone covers the point and the result is false.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = m_groundHeight;
        return Heightmap.FindHeightmap(p);
    }

    public float GetGroundHeight(Vector3 p) => GetGroundHeight(p, out float height) ? height : p.y;

    // The highest solid (ground, pieces, static objects) below heightMargin above the point.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        if (Physics.Raycast(p + Vector3.up * heightMargin, Vector3.down, out RaycastHit hit, 2000f, mask, QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        height = 0f;
        return false;
    }

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLower());
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLower());
    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLower());
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved
    }
}

// One zone's ground. The paint mask (r dirt, g cultivated, b paved) has a value per 1 m vertex and is
// kept for the world, so paint stays when a zone unloads. Biomes come from regions tests add, else Meadows.
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Mistlands = 512
    }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    private static readonly List<(Vector3 center, float radius, Biome biome)> s_biomeRegions = new List<(Vector3, float, Biome)>();
    private static readonly Dictionary<(int, int), Color> s_paintMask = new Dictionary<(int, int), Color>();

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    // The later region wins where regions overlap.
    public static void AddBiomeRegion(Vector3 center, float radius, Biome biome) => s_biomeRegions.Add((center, radius, biome));
    public static void ClearBiomeRegions() => s_biomeRegions.Clear();

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(heightmap => heightmap && heightmap.IsPointInside(point));

    public static Biome FindBiome(Vector3 point)
    {
        for (int i = s_biomeRegions.Count - 1; i >= 0; i--)
        {
            if (Utils.DistanceXZ(point, s_biomeRegions[i].center) <= s_biomeRegions[i].radius)
            {
                return s_biomeRegions[i].biome;
            }
        }
        return Biome.Meadows;
    }

    public Biome GetBiome(Vector3 point) => FindBiome(point);

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = ZoneSystem.c_ZoneSize / 2f + radius;
        Vector3 center = transform.position;
        return Mathf.Abs(point.x - center.x) <= half && Mathf.Abs(point.z - center.z) <= half;
    }

    // The vertex nearest the point.
    public static (int, int) WorldToVertex(Vector3 worldPos) => (Mathf.FloorToInt(worldPos.x + 0.5f), Mathf.FloorToInt(worldPos.z + 0.5f));

    public Color GetPaintMask(Vector3 worldPos) => s_paintMask.TryGetValue(WorldToVertex(worldPos), out Color paint) ? paint : Color.clear;
    public bool IsCultivated(Vector3 worldPos) => GetPaintMask(worldPos).g > 0.5f;

    // Paints every loaded vertex within the radius toward the paint type's colour, by strength (1 = fully).
    public static void Paint(Vector3 worldPos, float radius, TerrainModifier.PaintType type, float strength)
    {
        Color target = type switch
        {
            TerrainModifier.PaintType.Dirt => new Color(1f, 0f, 0f, 0f),
            TerrainModifier.PaintType.Cultivate => new Color(0f, 1f, 0f, 0f),
            TerrainModifier.PaintType.Paved => new Color(0f, 0f, 1f, 0f),
            _ => Color.clear
        };
        for (int x = Mathf.FloorToInt(worldPos.x - radius); x <= Mathf.CeilToInt(worldPos.x + radius); x++)
        {
            for (int z = Mathf.FloorToInt(worldPos.z - radius); z <= Mathf.CeilToInt(worldPos.z + radius); z++)
            {
                Vector3 vertex = new Vector3(x, worldPos.y, z);
                if (Utils.DistanceXZ(vertex, worldPos) <= radius && FindHeightmap(vertex))
                {
                    Color current = s_paintMask.TryGetValue((x, z), out Color paint) ? paint : Color.clear;
                    s_paintMask[(x, z)] = Color.Lerp(current, target, strength);
                }
            }
        }
    }
}

// A terrain operation: once placed it paints the ground within its paint radius, then removes itself.
// Level, raise and smooth leave the flat ground as it is.
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level;
        public bool m_raise;
        public bool m_smooth;
        public bool m_paintCleared = true;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
        public bool m_halfOffset;
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
    public GameObject m_spawnOnPlaced;

    private void Awake()
    {
        if (m_settings.m_paintCleared)
        {
            Heightmap.Paint(transform.position, m_settings.m_paintRadius, m_settings.m_paintType, m_settings.m_paintStrength);
        }
        m_onPlacedEffect.Create(transform.position, Quaternion.identity);
        if (m_spawnOnPlaced)
        {
            Object.Instantiate(m_spawnOnPlaced, transform.position, Quaternion.identity);
        }
        Object.Destroy(gameObject);
    }
}

// A location; no-build ones forbid building within their exterior radius.
public class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_exteriorRadius + radius;

    public static bool IsInsideNoBuildLocation(Vector3 point) => s_allLocations.Any(location => location && location.m_noBuild && location.IsInside(point, 0f));

    // Places a location (for tests and commands).
    public static Location Create(Vector3 position, float radius, bool noBuild = true)
    {
        Location location = new GameObject("Location").AddComponent<Location>();
        location.transform.position = position;
        location.m_exteriorRadius = radius;
        location.m_noBuild = noBuild;
        return location;
    }
}

// A ward: enabled, it keeps everyone but its builder and the permitted players from its area.
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public Piece m_piece;
    public ZNetView m_nview;
    public List<long> m_permitted = new List<long>();

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
    public bool HaveLocalAccess() => Player.m_localPlayer && (m_piece && m_piece.GetCreator() == Player.m_localPlayer.GetPlayerID() || IsPermitted(Player.m_localPlayer.GetPlayerID()));

    // Whether the local player may build or use things at the point.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Any(area => area && area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess());
}

public class ShieldGenerator : MonoBehaviour
{
    public static readonly List<ShieldGenerator> m_instances = new List<ShieldGenerator>();
    public float m_radius = 20f;

    private void Awake() => m_instances.Add(this);
    private void OnDestroy() => m_instances.Remove(this);

    public static bool IsInsideShield(Vector3 point) =>
        m_instances.Any(shield => shield && Vector3.Distance(shield.transform.position, point) < shield.m_radius);
}

public class WaterVolume : MonoBehaviour
{
}

public class Floating : MonoBehaviour
{
    // There is no water volume but the sea, so under water means below the water level.
    public static bool IsUnderWater(Vector3 position, ref WaterVolume previousAndOut) => position.y < ZoneSystem.instance.m_waterLevel;
}

// Time of day from the game clock: a day is m_dayLengthSec long, night in its first and last quarter.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800L;

    private void Awake() => instance = this;

    public float GetDayFraction() => (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);

    public static bool IsNight()
    {
        float fraction = instance ? instance.GetDayFraction() : 0.5f;
        return fraction < 0.25f || fraction > 0.75f;
    }
}

// An area effect; its collider gives its extent.
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        PlayerBase = 4
    }

    public Type m_type = Type.None;

    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f) =>
        Physics.OverlapSphere(point, radius).Select(collider => collider.GetComponent<EffectArea>())
            .FirstOrDefault(area => area && (area.m_type & type) != 0);
}

// A circle of segment markers (children) on the ground at m_radius.
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
    public readonly List<GameObject> m_segments = new List<GameObject>();

    private void Start() => UpdateSegments();
    private void Update() => UpdateSegments();

    public void UpdateSegments()
    {
        if (m_segments.Count != m_nrOfSegments || m_segments.Any(segment => !segment))
        {
            m_segments.ForEach(segment => Object.Destroy(segment));
            m_segments.Clear();
            for (int i = 0; i < m_nrOfSegments; i++)
            {
                GameObject segment = m_prefab ? Object.Instantiate(m_prefab, transform) : new GameObject("segment");
                segment.transform.SetParent(transform, false);
                m_segments.Add(segment);
            }
        }
        for (int i = 0; i < m_segments.Count; i++)
        {
            float angle = i * 2f * Mathf.PI / m_segments.Count;
            Vector3 position = transform.position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * m_radius;
            position.y = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(position) : position.y;
            m_segments[i].transform.position = position;
            m_segments[i].transform.rotation = Quaternion.Euler(0f, angle * Mathf.Rad2Deg + 90f, 0f);
        }
    }
}

// Draws grass and small plants; the mod borrows the clutter prefabs' meshes.
public class ClutterSystem : MonoBehaviour
{
    [Serializable]
    public class Clutter
    {
        public string m_name = "";
        public Heightmap.Biome m_biome;
        public GameObject m_prefab;
    }

    public static ClutterSystem instance;
    public List<Clutter> m_clutter = new List<Clutter>();

    private void Awake() => instance = this;
}

public class InstanceRenderer : MonoBehaviour
{
    public Mesh m_mesh;
    public Material m_material;
}
