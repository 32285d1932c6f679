// Stand-in for Jotunn.Managers: keeps what a mod adds and registers it into the game's ZNetScene, ObjectDB, piece tables,
// Localization and console, from Harmony patches on the game (GamePatches) as the game sets these up.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised each time the game's prefabs exist (ZNetScene and ObjectDB awake); mods add theirs here.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        // Inactive holder of the mod's prefabs: a clone under it wakes only once instantiated into the world.
        private Transform Container
        {
            get
            {
                if (!m_container)
                {
                    m_container = new GameObject("Jotunn_Prefabs");
                    m_container.SetActive(false);
                    Object.DontDestroyOnLoad(m_container);
                }
                return m_container.transform;
            }
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source)
            {
                Logger.LogError($"cannot clone {baseName} as {name}: no such prefab");
                return null;
            }
            GameObject clone = Object.Instantiate(source, Container, false);
            clone.name = name;
            return clone;
        }

        /// <summary>A new prefab with a ZNetView, a box collider, a mesh filter and renderer.</summary>
        public GameObject CreateEmptyPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container, false);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<BoxCollider>();
            prefab.AddComponent<MeshFilter>();
            prefab.AddComponent<MeshRenderer>();
            return prefab;
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            m_prefabs[customPrefab.Prefab.name] = customPrefab.Prefab;
            Register(customPrefab.Prefab);
        }

        /// <summary>A mod prefab, else any loaded prefab of that name.</summary>
        public GameObject GetPrefab(string name) =>
            m_prefabs.TryGetValue(name, out GameObject prefab) ? prefab : Cache.GetPrefab<GameObject>(name);

        internal static void OnPrefabsAvailable()
        {
            foreach (Action handler in OnVanillaPrefabsAvailable?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Logger.LogError($"OnVanillaPrefabsAvailable handler {handler.Method.DeclaringType}.{handler.Method.Name} failed: {e}");
                }
            }
            foreach (GameObject prefab in Instance.m_prefabs.Values)
            {
                Register(prefab);
            }
        }

        /// <summary>Into the current ZNetScene, unless it knows the name already.</summary>
        internal static void Register(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            int hash = prefab.name.GetStableHashCode();
            if (scene && !scene.m_namedPrefabs.ContainsKey(hash))
            {
                scene.m_prefabs.Add(prefab);
                scene.m_namedPrefabs[hash] = prefab;
            }
        }

        public static class Cache
        {
            /// <summary>The game's registered prefab of that name, else any loaded object of the type and name.</summary>
            public static T GetPrefab<T>(string name) where T : Object
            {
                if (typeof(T) == typeof(GameObject))
                {
                    IEnumerable<GameObject> registered = (ZNetScene.instance ? ZNetScene.instance.m_prefabs : new List<GameObject>())
                        .Concat(ObjectDB.instance ? ObjectDB.instance.m_items : new List<GameObject>());
                    GameObject found = registered.FirstOrDefault(prefab => prefab && prefab.name == name);
                    if (found)
                    {
                        return found as T;
                    }
                }
                return Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => (Object)o && o.name == name);
            }
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        public void AddPiece(CustomPiece customPiece)
        {
            m_pieces.Add(customPiece);
            Register(customPiece);
        }

        internal void Register()
        {
            foreach (CustomPiece piece in m_pieces)
            {
                Register(piece);
            }
        }

        /// <summary>The piece with its config's costs and station resolved, into ZNetScene and its piece table.</summary>
        private static void Register(CustomPiece piece)
        {
            if (!ZNetScene.instance || !ObjectDB.instance)
            {
                return;
            }
            piece.Config.Apply(piece.Piece);
            PrefabManager.Register(piece.PiecePrefab);
            PieceTable table = FindTable(piece.Config.PieceTable);
            if (!table)
            {
                Logger.LogWarning($"piece table {piece.Config.PieceTable} of {piece.PiecePrefab.name} not found");
            }
            else if (!table.m_pieces.Contains(piece.PiecePrefab))
            {
                table.m_pieces.Add(piece.PiecePrefab);
            }
        }

        // A table by its tool's name ("Hammer") or its own ("_HammerPieceTable").
        private static PieceTable FindTable(string name) => ObjectDB.instance.m_items
            .Select(item => (item, table: item ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null))
            .FirstOrDefault(t => t.table && (t.item.name == name || t.table.name == name || t.table.name == $"_{name}PieceTable"))
            .table;
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        private readonly List<CustomItem> m_items = new List<CustomItem>();

        public void AddItem(CustomItem customItem)
        {
            m_items.Add(customItem);
            Register(customItem);
        }

        internal void Register()
        {
            foreach (CustomItem item in m_items)
            {
                Register(item);
            }
        }

        /// <summary>The item into ObjectDB and ZNetScene, its recipe resolved into ObjectDB.</summary>
        private static void Register(CustomItem item)
        {
            ObjectDB db = ObjectDB.instance;
            if (!db || !ZNetScene.instance)
            {
                return;
            }
            if (!db.m_items.Contains(item.ItemPrefab))
            {
                db.m_items.Add(item.ItemPrefab);
            }
            PrefabManager.Register(item.ItemPrefab);
            if (item.Recipe != null)
            {
                item.Recipe.Config.Apply(item.Recipe.Recipe);
                if (!db.m_recipes.Contains(item.Recipe.Recipe))
                {
                    db.m_recipes.Add(item.Recipe.Recipe);
                }
            }
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization m_localization = new CustomLocalization();

        /// <summary>The localization mods add their translations to.</summary>
        public CustomLocalization GetLocalization() => m_localization;

        /// <summary>English words first, the selected language's over them.</summary>
        internal void Apply(Localization game)
        {
            foreach (string language in new[] { "English", game.GetSelectedLanguage() }.Distinct())
            {
                if (m_localization.Languages.TryGetValue(language, out var words))
                {
                    foreach (var word in words)
                    {
                        game.AddWord(word.Key, word.Value);
                    }
                }
            }
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        /// <summary>Into the game's static command table (the ConsoleCommand registers itself); the console refuses
        /// cheat ones while cheats are off.</summary>
        public void AddConsoleCommand(ConsoleCommand command)
        {
            new Terminal.ConsoleCommand(command.Name, command.Help, args => command.Run(args.Args.Skip(1).ToArray()), command.IsCheat);
        }
    }
}
