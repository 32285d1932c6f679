using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Sproti
{
    /// <summary>
    /// The tree hull: a house assembled from cloned vanilla meshes, with the
    /// house prefab's markers and materials.
    /// </summary>
    internal static class SprotiHouse
    {
        private const string BundleName = "sproti";
        private const string HousePrefab = "Sproti_House";
        private const string Collider = "Sproti_Collider";
        private const string HomeMarker = "Sproti_Home";

        // the lantern is a cloned dvergr lantern; its light part is an own object, off by default
        private const string LanternPart = "Vanilla_piece_dvergr_lantern";
        private const string LanternPrefab = "piece_dvergr_lantern";
        private const string LanternLook = "New";
        private const string LanternLight = "Sproti_LanternLightOn";
        /// <summary>
        /// These paths are relative to the tree root, which holds the house under its prefab name.
        /// </summary>
        public const string LanternLightPath = HousePrefab + "/" + LanternPart + "/" + LanternLight;
        public const string CultivatorPath = HousePrefab + "/Vanilla_Cultivator";
        public const string ThoughtPath = HousePrefab + "/Sproti_Thought";

        // the house's sapling part, shown or hidden by the HouseSapling setting
        private const string SaplingPart = "Vanilla_Oak_Sapling";

        // the nursery prefab and its stump part
        private const string NurseryPrefab = "Sproti_Nursery";
        /// <summary>
        /// This path is relative to the nursery marker the prefab is attached under.
        /// </summary>
        public const string NurseryStumpPath = NurseryPrefab + "/Vanilla_stubbe";

        private const string VanillaPrefix = "Vanilla_";
        private const string StumpMaterial = "stump";
        private const string MossAlpha = "_MossAlpha";
        private const string BarkMaterial = "Sproti_Bark"; // the wall shell, tinted to warm bark

        // the snow part skipped when a chest look is cloned, and the wood chest's own look part
        private const string SnowPart = "floor_2x2_snow";
        private const string WoodChestLook = "New";

        private static Texture2D s_tintedBark;

        /// <summary>Chest layout of the tree: base-local offsets and rotations, read from the house's
        /// chest markers; the baked base rotation is subtracted when the chest is placed.</summary>
        public static Vector3 ChestOffset(TreeChest.Kind kind) => Chests[kind].offset;
        public static Quaternion ChestRotation(TreeChest.Kind kind) => Chests[kind].rotation;

        /// <summary>The home point, base-local; read from the house's home marker, (0, 0, 2) until then.</summary>
        public static Vector3 HomeOffset { get; private set; } = new Vector3(0f, 0f, 2f);

        /// <summary>The door stone step: the path start, a spot just behind the home point.</summary>
        public static Vector3 DoorOffset => HomeOffset - Vector3.forward * PathBehindHome;

        // the pebble path, base-local, its door end shifted a step behind the home point
        private const float PathHalfWidth = 0.9f;
        private const float PathBehindHome = 0.7f;
        private const float PathLength = 1.8f;
        private const float ChestClearance = 2f;

        /// <summary>True on the pebble path from the door step, widened by the margin.</summary>
        public static bool OnPath(Vector3 local, float margin)
        {
            // With the default home (0, 0, 2) the door step is at z 1.3. The path then spans z 1.3
            // to 3.1 and x from -0.9 to 0.9, and margin 0.5 widens this to z 0.8 to 3.6 and x from
            // -1.4 to 1.4.
            float along = local.z - DoorOffset.z;
            return Mathf.Abs(local.x - HomeOffset.x) <= PathHalfWidth + margin
                && along >= -margin && along <= PathLength + margin;
        }

        /// <summary>True within the chest clearance of either chest, widened by the margin.</summary>
        public static bool NearChest(Vector3 local, float margin)
        {
            // Chests is filled from the start, so this works before markers are read, using the
            // default layout.
            foreach (var (offset, _) in Chests.Values)
                if (new Vector2(local.x - offset.x, local.z - offset.z).magnitude <= ChestClearance + margin)
                    return true;
            return false;
        }

        /// <summary>Swaps the tree's workbench parts for the house; runs once, at tree build.</summary>
        public static void Attach(GameObject tree)
        {
            var prefab = LoadPrefab(HousePrefab);
            if (!prefab) { Sproti.Log.LogError("Sproti_House not found in asset bundle sproti; the tree keeps the workbench look"); return; }

            foreach (string part in WorkbenchParts)
            {
                var old = tree.transform.Find(part);
                if (old) Object.DestroyImmediate(old.gameObject);
                else Sproti.Log.LogWarning($"workbench part {part} not found");
            }

            // the workbench's build-state objects keep the tree the workbench look: new/worn/broken swaps and wood fragments
            var wearNTear = tree.GetComponent<WearNTear>();
            // With these cleared and fragments off, wear state changes no longer show workbench
            // pieces on the tree.
            wearNTear.m_new = null; wearNTear.m_worn = null; wearNTear.m_broken = null; wearNTear.m_snow = null;
            wearNTear.m_autoCreateFragments = false; wearNTear.m_fragmentRoots = null;

            var house = Object.Instantiate(prefab, tree.transform, false);
            house.name = HousePrefab;      // found by name when the sapling setting changes
            AddVanillaParts(house, VanillaParts);
            ShowSapling(house.transform);
            // The handler updates this house, which belongs to the tree prefab, so trees built
            // later match. It also updates each live tree's own copy.
            Sproti.HouseSapling.SettingChanged += (_, __) =>
            {
                ShowSapling(house.transform);
                foreach (var t in SprotiTree.Instances)
                {
                    var own = t.transform.Find(HousePrefab);
                    if (own) ShowSapling(own);
                }
            };
            AddLanternLight(house.transform);
            UseGameMaterials(house);

            int layer = LayerMask.NameToLayer("piece");
            foreach (var t in house.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;

            if (!house.transform.Find(Collider)) Sproti.Log.LogWarning("house has no Sproti_Collider");
            ReadMarkers(tree.transform, house.transform);
        }

        /// <summary>Replaces a chest's wood look with the vanilla look of its kind, placed at the house's
        /// part for that kind; a look with open and closed parts hands them to the container.</summary>
        public static void DressChest(GameObject chest, TreeChest.Kind kind)
        {
            var chestLook = ChestLooks[kind];
            var source = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(chestLook.prefab);
            var decoration = source ? source.transform.Find(chestLook.look) : null;
            // ChestParts only has an entry once ReadMarkers has found the part. This means Attach
            // must run before DressChest, or the chest keeps its wood look.
            if (!source || !decoration || !ChestParts.TryGetValue(kind, out var partMatrix))
            { Sproti.Log.LogWarning($"chest look {chestLook.prefab}/{chestLook.look} or house part {chestLook.part} not found, " +
                $"{kind} chest keeps the wood chest look"); return; }

            // The wood look is removed only after every source has been found. Any failure above
            // leaves the chest unchanged.
            var wood = chest.transform.Find(WoodChestLook);
            if (wood) Object.DestroyImmediate(wood.gameObject); else Sproti.Log.LogWarning("wood chest part New not found");

            // the source's look frame mapped onto the house part's frame in the chest
            Matrix4x4 toChest = partMatrix
                * (source.transform.worldToLocalMatrix * decoration.localToWorldMatrix).inverse;
            var look = new GameObject("Sproti_Look");
            look.transform.SetParent(chest.transform, false);
            // Splitting the matrix into position, rotation and scale is exact only when it has no
            // shear.
            look.transform.localPosition = toChest.GetColumn(3);
            look.transform.localRotation = toChest.rotation;
            look.transform.localScale = toChest.lossyScale;
            foreach (Transform part in source.transform)
                if (part.name != SnowPart)      // the structure's snow layer isn't the chest's
                    Object.Instantiate(part.gameObject, look.transform, false).name = part.name;
            foreach (var t in look.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = chest.layer;

            var container = chest.GetComponent<Container>();
            // A null open or closed part leaves the container with nothing to swap.
            container.m_open = chestLook.open == null ? null : look.transform.Find(chestLook.open)?.gameObject;
            container.m_closed = chestLook.closed == null ? null : look.transform.Find(chestLook.closed)?.gameObject;
        }

        /// <summary>Attaches the nursery prefab with its vanilla parts under the nursery marker.</summary>
        public static void AttachNursery(GameObject marker)
        {
            var prefab = LoadPrefab(NurseryPrefab);
            if (!prefab) { Sproti.Log.LogError("Sproti_Nursery not found in asset bundle sproti; the nursery stays invisible"); return; }

            var nursery = Object.Instantiate(prefab, marker.transform, false);
            nursery.name = NurseryPrefab;
            AddVanillaParts(nursery, NurseryParts);
            UseGameMaterials(nursery);

            int layer = LayerMask.NameToLayer("piece");
            foreach (var t in nursery.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
        }

        private static GameObject LoadPrefab(string name)
        {
            var bundle = Jotunn.Utils.AssetUtils.LoadAssetBundleFromResources(BundleName, typeof(SprotiHouse).Assembly);
            var prefab = bundle ? bundle.LoadAsset<GameObject>(name) : null;
            // Unloading with false frees the bundle but keeps the loaded prefab alive. It also
            // lets the next call load the same bundle again.
            if (bundle) bundle.Unload(false);
            return prefab;
        }

        /// <summary>Give every matching part of the house a cloned vanilla mesh, at the vanilla prefab's
        /// transform when prefabSpace, at the designated part's own transform otherwise. The first
        /// tuple element is the designated name.</summary>
        private static void AddVanillaParts(GameObject house, (string part, string prefab, string look, bool prefabSpace)[] vanillaParts)
        {
            var partsByName = house.GetComponentsInChildren<Transform>(true).ToLookup(t => t.name);   // Find only sees direct children
            foreach (var (part, prefab, look, prefabSpace) in vanillaParts)
            {
                var source = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(prefab);
                var decoration = source ? source.transform.Find(look) : null;
                // If the look object carries a mesh itself, only that mesh is used and its
                // children are ignored.
                var meshes = !decoration ? new MeshFilter[0]
                    : decoration.GetComponent<MeshFilter>() ? new[] { decoration.GetComponent<MeshFilter>() } : decoration.GetComponentsInChildren<MeshFilter>(true);
                var parts = meshes.Where(f => f.sharedMesh && f.GetComponent<MeshRenderer>())
                    .Select(f => (f.sharedMesh, f.GetComponent<MeshRenderer>().sharedMaterials,
                        prefabSpace ? source.transform.worldToLocalMatrix * f.transform.localToWorldMatrix : Matrix4x4.identity)).ToArray();

                if (parts.Length == 0) Sproti.Log.LogWarning($"{house.name} part {part} stays empty " +
                    $"(source {prefab}/{look} not found)");
                else AddVanillaPart(partsByName, part, parts);
            }
        }

        /// <summary>Shows or hides the house's sapling part by the HouseSapling setting; runs at build
        /// and when the setting changes.</summary>
        private static void ShowSapling(Transform house)
        {
            foreach (var t in house.GetComponentsInChildren<Transform>(true))
                if (t.name == SaplingPart) t.gameObject.SetActive(Sproti.HouseSapling.Value);
        }

        /// <summary>Adds the meshes as children of the named part, in the part's own space;
        /// a missing part is logged and skipped.</summary>
        private static void AddVanillaPart(ILookup<string, Transform> parts, string name,
            params (Mesh mesh, Material[] materials, Matrix4x4 local)[] meshes)
        {
            if (!parts.Contains(name)) { Sproti.Log.LogWarning($"house part {name} not found"); return; }

            // only childless parts get the meshes; the house may hold several parts of that name
            foreach (var part in parts[name])
                if (part.childCount <= 0)
                    foreach (var (mesh, materials, local) in meshes)
                    {
                        var decoration = new GameObject(name + "_Mesh") { layer = part.gameObject.layer };
                        decoration.transform.SetParent(part, false);
                        decoration.transform.localPosition = local.GetColumn(3);
                        decoration.transform.localRotation = local.rotation;
                        decoration.transform.localScale = local.lossyScale;
                        decoration.AddComponent<MeshFilter>().sharedMesh = mesh;
                        // Tinted copies are cached per source material, so every house shares
                        // them.
                        decoration.AddComponent<MeshRenderer>().sharedMaterials = materials.Select(Tinted).ToArray();
                    }
        }

        /// <summary>Reads the house markers for the tree's runtime constants, base-local; missing markers keep the old layout.</summary>
        private static void ReadMarkers(Transform tree, Transform house)
        {
            var home = house.Find(HomeMarker);
            // The offset is relative to the tree root, so it depends on where the house sits in
            // the tree prefab.
            if (home) HomeOffset = tree.InverseTransformPoint(home.position);
            else Sproti.Log.LogWarning($"house marker {HomeMarker} not found, home point stays at its old place");

            // Only the first transform of each name is kept.
            var markers = house.GetComponentsInChildren<Transform>(true).GroupBy(t => t.name)   // duplicate names would break the index
                                                               .ToDictionary(g => g.Key, g => g.First());
            foreach (var (kind, name) in new[] { (TreeChest.Kind.Input, "Sproti_ChestInput"), (TreeChest.Kind.Output, "Sproti_ChestOutput") })
            {
                // Find only looks at direct children, so the chest markers must sit at the top of
                // the house. Look parts, by contrast, are searched through the whole hierarchy.
                if (house.Find(name) is Transform chest)
                    Chests[kind] = (tree.InverseTransformPoint(chest.position),
                        Quaternion.Inverse(tree.rotation) * chest.rotation);     // base-local, the baked rotation subtracted on placement
                else Sproti.Log.LogWarning($"house marker {name} not found, chest stays at its old place");

                if (markers.TryGetValue(ChestLooks[kind].part, out var part))   // look prefab part frame in chest zero frame
                {
                    // This uses the chest pose read just above, or the default pose when that
                    // marker is missing.
                    var chestPoseLocalToZeroMatrix = Matrix4x4.TRS(
                        Chests[kind].offset, Chests[kind].rotation, Vector3.one);
                    // The chest pose is undone from the part's pose in the tree frame. The result
                    // is the part's frame as seen from the chest.
                    ChestParts[kind] = chestPoseLocalToZeroMatrix.inverse
                        * tree.worldToLocalMatrix * part.localToWorldMatrix;
                }
            }
        }

        /// <summary>The dvergr lantern's parts that make up the light: its point light and flare.</summary>
        private static readonly string[] LanternLightParts = { "Point Light", "flare" };

        /// <summary>The workbench parts the house replaces; everything else stays.</summary>
        private static readonly string[] WorkbenchParts =
        {
            "New", "Worn", "Broken", "collider", "floor_2x2_snow", "GuidePoint", "roof_check_pint", "connectionEffectPoint",
            "WorkbenchBroken_Destruction", "AreaMarker/Particle System"
        };

        /// <summary>Vanilla meshes for the house parts: part, source prefab, look path in the prefab, and whether
        /// the mesh keeps its pose in the prefab's frame.</summary>
        private static readonly (string part, string prefab, string look, bool prefabSpace)[] VanillaParts =
        {
            ("Vanilla_ashwood_door_frame", "ashwood_door", "Frame/high ", true), ("Vanilla_ashwood_door_door", "ashwood_door", "door/high", true),
            ("Vanilla_piece_dvergr_lantern", LanternPrefab, LanternLook + "/default", true),
            ("Vanilla_Cultivator", "Cultivator", "attach/default", false),
            ("Vanilla_Pickable_Dandelion", "Pickable_Dandelion", "visual", true), ("Vanilla_vines", "vines", "New/high", true), ("Vanilla_Vines", "vines", "New/high", false),
            ("Vanilla_shrub_2", "shrub_2", "shrub02", true), ("Vanilla_Oak_Sapling", "Oak_Sapling", "healthy", true)
        };

        /// <summary>The nursery's vanilla parts: the stump, a sign pole, tools and the saplings.</summary>
        private static readonly (string part, string prefab, string look, bool prefabSpace)[] NurseryParts =
        {
            ("Vanilla_stubbe", "stubbe", "stub_high", true), ("Vanilla_sign", "sign", "New/wood_pole (1)", true),
            ("Vanilla_Cultivator", "Cultivator", "attach/default", false), ("Vanilla_Hoe", "Hoe", "attach/visual", true),
            ("Vanilla_Oak_Sapling", "Oak_Sapling", "healthy", true), ("Vanilla_Beech_Sapling", "Beech_Sapling", "healthy", true),
            ("Vanilla_Birch_Sapling", "Birch_Sapling", "healthy", true), ("Vanilla_FirTree_Sapling", "FirTree_Sapling", "healthy", true),
            ("Vanilla_PineTree_Sapling", "PineTree_Sapling", "healthy", true)
        };

        /// <summary>Plants the game doesn't carry as pieces, cloned from the clutter system's prefabs.</summary>
        private static readonly string[] ClutterParts = { "instanced_meadows_grass_short" };

        /// <summary>Tints for cloned vanilla materials, by material name.</summary>
        private static readonly Dictionary<string, Color> Tints = new Dictionary<string, Color>
        {
            ["Vines_Mat"] = new Color(0.4f, 0.6f, 0.42f),                 // Vanilla_vines
            ["grasscross_meadows_short"] = new Color(0.6f, 0.75f, 0.7f),  // Vanilla_instanced_meadows_grass_short
            ["stump"] = new Color(0.75f, 0.58f, 0.45f)                    // Vanilla_stubbe
        };

        /// <summary>The house's tinted material copies per source material.</summary>
        private static readonly Dictionary<Material, Material> s_tinted = new Dictionary<Material, Material>();

        /// <summary>Bundle materials and the game texture each one takes: source prefab, texture name and texture slot.</summary>
        private static readonly Dictionary<string, (string prefab, string texture, string field)> Textures =
            new Dictionary<string, (string prefab, string texture, string field)>
        {
            ["Sproti_Bark"] = ("Oak_log", "oak_log", "_MainTex"),
            ["Sproti_Bark_Dark"] = ("Oak_log", "oak_log", "_MainTex"),
            ["Sproti_Planks"] = ("woodwall", "Planks5c_low", "_MainTex"),
            ["Sproti_DarkWood"] = ("woodwall", "Planks5c_low", "_MainTex"),
            ["Sproti_RoofWood"] = ("woodwall", "Planks5c_low", "_MainTex"),
            ["Sproti_Moss"] = ("stubbe", "stonemoss", "_MossTex"),
            ["Sproti_Moss_Dark"] = ("stubbe", "stonemoss", "_MossTex"),
            ["Sproti_Soil"] = ("mudpile", "mudpile_d", "_MainTex")
        };

        /// <summary>The warm bark color the wall shell's texture is tinted down to.</summary>
        private static readonly Color BarkTint = new Color(0.72f, 0.63f, 0.58f);

        /// <summary>Chest offsets and rotations, base-local, until the house markers are read.</summary>
        private static readonly Dictionary<TreeChest.Kind, (Vector3 offset, Quaternion rotation)> Chests =
            new Dictionary<TreeChest.Kind, (Vector3 offset, Quaternion rotation)>
        {
            [TreeChest.Kind.Input] = (new Vector3(2f, 0f, 0f), Quaternion.identity),
            [TreeChest.Kind.Output] = (new Vector3(-2f, 0f, 0f), Quaternion.identity)
        };

        /// <summary>Chest looks per kind: source prefab, look path, house part, and the open and closed parts.</summary>
        private static readonly Dictionary<TreeChest.Kind, (string prefab, string look, string part, string open, string closed)> ChestLooks =
            new Dictionary<TreeChest.Kind, (string prefab, string look, string part, string open, string closed)>
        {
            // The open and closed paths are looked up under the new look object, which holds the
            // source's children.
            [TreeChest.Kind.Input] = ("CargoCrate", "default (4)", "Vanilla_CargoCrate", null, null),
            [TreeChest.Kind.Output] = ("piece_chest_barrel", "New/blackmetalchest", "Vanilla_Barrel_body", "New/Open", "New/Closed")
        };

        /// <summary>The house part's frame in each chest's frame, read from the house markers.</summary>
        private static readonly Dictionary<TreeChest.Kind, Matrix4x4> ChestParts = new Dictionary<TreeChest.Kind, Matrix4x4>();

        /// <summary>Returns a tinted copy of a material listed in Tints, made once per material;
        /// the stump loses its moss. Other materials come back as they are.</summary>
        private static Material Tinted(Material material)
        {
            // The lookup goes by material name. Null and unlisted materials come back unchanged.
            if (!material || !Tints.TryGetValue(material.name, out var tint)) return material;
            if (!s_tinted.TryGetValue(material, out var mat))
            {
                mat = new Material(material) { name = material.name + "_sproti", color = tint };
                // The moss is only cleared when the shader has the property.
                if (material.name == StumpMaterial && mat.HasProperty(MossAlpha)) mat.SetFloat(MossAlpha, 0f);
                s_tinted.Add(material, mat);
            }
            return mat;
        }

        /// <summary>Clones the vanilla lantern's light parts into an own object under the house's lantern,
        /// off by default.</summary>
        private static void AddLanternLight(Transform house)
        {
            var fixture = house.Find(LanternPart);
            var source = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(LanternPrefab);
            var look = source ? source.transform.Find(LanternLook) : null;
            if (!fixture || !look)
            { Sproti.Log.LogWarning($"lantern light: {LanternPart} or {LanternPrefab}/{LanternLook} not found, the lantern stays dark"); return; }

            var on = new GameObject(LanternLight);
            on.transform.SetParent(fixture, false);
            // The holder is turned off before parts are cloned in, so the light starts dark.
            on.SetActive(false);
            foreach (var t in look.GetComponentsInChildren<Transform>(true))
                if (LanternLightParts.Contains(t.name))
                {
                    // Each light part keeps its pose relative to the lantern prefab's root. This
                    // matches the lantern mesh, which is placed in prefab space too.
                    var local = source.transform.worldToLocalMatrix * t.localToWorldMatrix;
                    var part = Object.Instantiate(t.gameObject, on.transform, false);
                    part.name = t.name;
                    part.transform.localPosition = local.GetColumn(3);
                    part.transform.localRotation = local.rotation;
                    part.transform.localScale = local.lossyScale;
                }
            // Fewer matches than names means a part is missing. More than that means duplicate
            // names in the source.
            if (on.transform.childCount != LanternLightParts.Length)
                Sproti.Log.LogWarning($"lantern light: {on.transform.childCount} of {LanternLightParts.Length} parts found in {LanternPrefab}/{LanternLook}");
        }

        /// <summary>Bundle materials listed in Textures become copies of the bark template material with the
        /// matching game texture, each distinct one made once; other materials stay as they are.</summary>
        private static void UseGameMaterials(GameObject house)
        {
            // Every listed material becomes a copy of this one, taking its shader and maps.
            // Without it nothing is replaced.
            var template = FindMaterial(Textures[BarkMaterial]);
            if (!template) { Sproti.Log.LogWarning("no template material for the house, it keeps the bundle's materials"); return; }

            // Copies are shared only within one call. The house and the nursery each get their own
            // set.
            var mapped = new Dictionary<Material, Material>();
            foreach (var renderer in house.GetComponentsInChildren<Renderer>(true))
            {
                // Only the first material slot is looked at and replaced. Renderers with more
                // slots keep the rest as they are.
                var old = renderer.sharedMaterial;
                if (!old || !Textures.TryGetValue(old.name, out var spec)) continue;

                if (!mapped.TryGetValue(old, out var mat))
                {
                    var game = FindMaterial(spec);
                    if (!game) Sproti.Log.LogWarning($"house material {old.name}: texture {spec.texture} not found, left without texture");
                    // StartsWith matches both Sproti_Bark and Sproti_Bark_Dark. Only these keep
                    // the template's normal map, which is the oak log's.
                    bool bark = old.name.StartsWith(BarkMaterial);   // the bark materials, on the template's own maps
                    bool shell = old.name == BarkMaterial;           // the wall shell, tinted to warm bark
                    mat = new Material(template) { name = old.name };
                    var texture = game ? game.GetTexture(spec.field) : null;
                    // A Null graphics device has nothing to blit or read back with. In that case
                    // the shell takes the raw game texture untinted.
                    mat.mainTexture = shell && texture && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null
                        ? TintedBark(texture) : texture;
                    mat.mainTextureScale = old.mainTextureScale;
                    mat.mainTextureOffset = old.mainTextureOffset;
                    // The shell's tint is already baked into its texture, so its colour is white.
                    // Tinting it again would darken it twice.
                    mat.color = shell ? Color.white : old.color;
                    mat.SetFloat("_Glossiness", old.GetFloat("_Glossiness"));
                    mat.SetFloat("_Metallic", old.GetFloat("_Metallic"));
                    if (!bark) { mat.SetTexture("_BumpMap", null); mat.DisableKeyword("_NORMALMAP"); }   // no matching maps exist
                    mapped.Add(old, mat);
                }
                renderer.sharedMaterial = mat;
            }
        }

        /// <summary>The wall shell's texture tinted to warm bark: a compressed copy of the source texture,
        /// tinted down to the bark color, made once.</summary>
        private static Texture2D TintedBark(Texture source)
        {
            // Only one tinted texture is ever made. Later calls return it whatever source they
            // pass.
            if (s_tintedBark) return s_tintedBark;

            // The source texture may not be CPU-readable, so it is drawn into a temporary render
            // target and read back from there. The read-write mode is sRGB so the colours survive
            // the round trip.
            var gpu = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render target is saved here and restored after ReadPixels. Other
            // rendering keeps drawing to whatever it had.
            var was = RenderTexture.active;
            Graphics.Blit(source, gpu);
            RenderTexture.active = gpu;
            s_tintedBark = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true) { name = source.name + "_sproti" };
            s_tintedBark.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);
            RenderTexture.active = was;
            RenderTexture.ReleaseTemporary(gpu);

            var pixels = s_tintedBark.GetPixels32();
            var tint = (Color32)BarkTint;
            for (int i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                // Each channel is scaled by tint/255 in integer maths. The byte product is an int
                // of at most 65025, so the cast back to byte cannot overflow. For example, red 200
                // with tint red 184 (0.72 × 255, rounded) gives 200 × 184 / 255 = 144. Alpha is
                // kept.
                pixels[i] = new Color32((byte)(p.r * tint.r / 255), (byte)(p.g * tint.g / 255), (byte)(p.b * tint.b / 255), p.a);
            }
            s_tintedBark.SetPixels32(pixels);
            s_tintedBark.wrapMode = source.wrapMode;
            s_tintedBark.filterMode = source.filterMode;
            s_tintedBark.anisoLevel = source.anisoLevel;
            // Mipmaps are rebuilt from the tinted pixels before compressing, so every level
            // carries the tint.
            s_tintedBark.Apply(true);
            s_tintedBark.Compress(true);
            // No mipmap rebuild this time. Passing true drops the CPU copy, so these pixels can't
            // be read again.
            s_tintedBark.Apply(false, true);
            return s_tintedBark;
        }

        /// <summary>First material in the prefab whose slot holds the wanted texture.</summary>
        private static Material FindMaterial((string prefab, string texture, string field) spec)
        {
            var prefab = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(spec.prefab);
            return prefab
                ? prefab.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
                    .FirstOrDefault(m => m && m.HasProperty(spec.field) && m.GetTexture(spec.field) is Texture t && t.name == spec.texture)
                : null;
        }

        /// <summary>Gives the tree prefab's house its clutter parts once the clutter system is up.</summary>
        [HarmonyPatch(typeof(ZoneSystem), "SetupLocations")]
        private static class AddClutterParts
        {
            /// <summary>
            /// This runs each time SetupLocations runs. Repeat runs add nothing, because a filled
            /// part is skipped.
            /// </summary>
            private static void Postfix()
            {
                var tree = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Sproti_Tree");
                var house = tree ? tree.transform.Find(HousePrefab) : null;
                // Without the clutter system there is no grass to copy. The house stays without it
                // and nothing is logged.
                if (!house || !ClutterSystem.instance) return;

                var partsByName = house.GetComponentsInChildren<Transform>(true).ToLookup(t => t.name);
                foreach (string prefabName in ClutterParts)
                {
                    var clutter = ClutterSystem.instance.m_clutter.Select(c => c.m_prefab)
                        .FirstOrDefault(p => p && p.name == prefabName);
                    var instanced = clutter ? clutter.GetComponent<InstanceRenderer>() : null;
                    if (!instanced || !instanced.m_mesh || !instanced.m_material)
                        Sproti.Log.LogWarning($"house part {VanillaPrefix}{prefabName} stays empty (clutter {prefabName} not found)");
                    else AddVanillaPart(partsByName, VanillaPrefix + prefabName,
                        (instanced.m_mesh, new[] { instanced.m_material }, Matrix4x4.identity));
                }
            }
        }
    }
}
