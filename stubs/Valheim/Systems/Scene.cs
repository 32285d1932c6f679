// Stand-in for Valheim's networked objects and scene: ZNetView, ZNetScene, Game, ObjectDB, PlayerProfile,
// and ValheimScene, the boot that builds the game scene the way the game's own scene holds it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

// Ties a GameObject to its ZDO; created with a new ZDO, or with the ZDO ZNetScene loads it from.
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    internal static ZDO s_initZDO;

    public bool m_persistent = true;
    public bool m_syncInitialScale;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            // Here the view stays with a null ZDO, unlike Valheim's ZNetView, which destroys
            // itself in this case.
            return;
        }
        m_zdo = s_initZDO;
        s_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale)
            {
                m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
            }
        }
        else if (m_zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero) != Vector3.zero)
        {
            transform.localScale = m_zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.one);
        }
        if (ZNetScene.instance)
        {
            ZNetScene.instance.m_instances[m_zdo] = this;
        }
    }

    // Destroyed without ZNetScene.Destroy: the object is gone all the same.
    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance)
        {
            ZNetScene.instance.Forget(this);
        }
    }

    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZDOMan.instance.GetSessionID());
        }
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (IsValid())
        {
            m_zdo.Set(ZDOVars.s_scaleHash, scale);
        }
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    // Without a target the call goes to the object's owner, as the game sends it.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(IsValid() ? m_zdo.GetOwner() : Everybody, method, parameters);

    // Every peer's copy of the object is this one: its handler runs here at once, as the target peer
    // (Everybody: as this one), so a handler reached by a peer that is not the owner finds it is not.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid() && m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
        {
            ZRoutedRpc.Deliver(f, parameters, targetID);
        }
    }
}

// Prefabs by name hash and the loaded objects by ZDO; loads and unloads objects around the reference point.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Where(prefab => prefab))
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void LateUpdate() => UpdateInstances();

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    // Only the owner may end a ZDO; another peer's object would load again.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            Forget(view);
        }
        Object.Destroy(go);
    }

    internal void Forget(ZNetView view)
    {
        ZDO zdo = view.GetZDO();
        view.ResetZDO();
        m_instances.Remove(zdo);
        if (zdo.IsOwner())
        {
            ZDOMan.instance.DestroyZDO(zdo);
        }
    }

    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance.IsZoneLoaded(point);
    public bool OutsideActiveArea(Vector3 point) => OutsideActiveArea(point, ZNet.instance.GetReferencePosition());
    public bool OutsideActiveArea(Vector3 point, Vector3 refPoint) =>
        !ZoneSystem.InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint));

    // ZDOs follow their objects; objects leaving the active area unload, ZDOs inside it load.
    public void UpdateInstances()
    {
        Vector3 reference = ZNet.instance.GetReferencePosition();
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToList())
        {
            if (!pair.Value)
            {
                m_instances.Remove(pair.Key);
                continue;
            }
            if (!pair.Value.gameObject.activeInHierarchy)
            {
                continue;
            }
            pair.Key.SetPosition(pair.Value.transform.position);
            pair.Key.SetRotation(pair.Value.transform.rotation);
            if (OutsideActiveArea(pair.Key.GetPosition(), reference))
            {
                pair.Value.ResetZDO();
                m_instances.Remove(pair.Key);
                if (!pair.Key.Persistent && pair.Key.IsOwner())
                {
                    ZDOMan.instance.DestroyZDO(pair.Key);
                }
                Object.Destroy(pair.Value.gameObject);
            }
        }
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
        {
            GameObject prefab;
            if (!m_instances.ContainsKey(zdo) && !OutsideActiveArea(zdo.GetPosition(), reference) && (prefab = GetPrefab(zdo.GetPrefab())))
            {
                ZNetView.s_initZDO = zdo;
                Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
                ZNetView.s_initZDO = null;
            }
        }
    }
}

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public string m_playerName;
    public long m_playerID;

    public PlayerProfile(string name, long playerID)
    {
        m_playerName = name;
        m_playerID = playerID;
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
}

// The running game: world settings, the local player's profile and spawn.
public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_resourceRate = 1f;
    public PlayerProfile m_playerProfile = new PlayerProfile("Viking", 1000L);

    private void Awake() => instance = this;

    // Runs once with the first frame; mods register their RPCs after it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // Puts the local player on the ground at the point.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        ZoneSystem.instance.UpdateZones(spawnPoint);
        spawnPoint.y = ZoneSystem.instance.GetGroundHeight(spawnPoint);
        Player player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        ZNet.instance.SetCharacterID(player.GetZDOID());
        if (GameCamera.instance)
        {
            GameCamera.instance.Follow();
        }
        Debug.Log("Game started: " + player.GetPlayerName() + " spawned at " + spawnPoint);
        return player;
    }

    public int ScaleDrops(GameObject drop, int amount) => ScaleDrops(amount);
    public int ScaleDrops(int amount) => Mathf.RoundToInt(amount * m_resourceRate);
}

// Items and recipes of the game.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items.Where(item => item))
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
            // Each item's data knows its prefab, as the game's registers set it.
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop)
            {
                drop.m_itemData.m_dropPrefab = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
}

// Builds the game scene as the game loads a world, runs its first frame and spawns the local player at the origin.
public static class ValheimScene
{
    public static void Load()
    {
        if (ZNet.instance)
        {
            return;
        }
        Make<ZNet>("_ZNet");
        Make<ClutterSystem>("_ClutterSystem");
        GameObject dbObject = new GameObject("_ObjectDB");
        GameObject sceneObject = new GameObject("_NetScene");
        dbObject.SetActive(false);
        sceneObject.SetActive(false);
        ObjectDB db = dbObject.AddComponent<ObjectDB>();
        ZNetScene scene = sceneObject.AddComponent<ZNetScene>();
        VanillaContent.Build(db, scene);
        GameObject grass = VanillaContent.GrassClutter();
        ClutterSystem.instance.m_clutter.Add(new ClutterSystem.Clutter { m_name = grass.name, m_prefab = grass, m_biome = Heightmap.Biome.Meadows });
        dbObject.SetActive(true);
        sceneObject.SetActive(true);
        Make<ZoneSystem>("_ZoneSystem");
        Make<EnvMan>("_EnvMan");
        _ = Localization.instance;
        Make<Game>("_Game");
        Make<Minimap>("_Minimap");
        Make<Chat>("_Chat");
        Make<Console>("_Console");
        Make<MessageHud>("_MessageHud");
        Make<InventoryGui>("_InventoryGui");
        Make<GameCamera>("_GameCamera");
        ObjectDB.instance.UpdateRegisters();
        ZoneSystem.instance.SetupLocations();
        EngineLoop.Step(0f);
        Game.instance.SpawnPlayer(Vector3.zero);
    }

    private static T Make<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();
}
