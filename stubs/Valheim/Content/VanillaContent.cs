// Stand-in for the game's own prefabs and items: just those the mod clones, costs, plants or names, built in code
// with the components and child names the mod reads; art is blank (empty meshes, materials holding named textures).
using System.Linq;
using UnityEngine;

public static class VanillaContent
{
    private static GameObject s_holder;   // inactive, so the prefabs under it stay asleep until instantiated
    private static ObjectDB s_db;
    private static ZNetScene s_scene;

    public static void Build(ObjectDB db, ZNetScene scene)
    {
        s_db = db;
        s_scene = scene;
        s_holder = new GameObject("VanillaContent");
        s_holder.SetActive(false);
        // DontDestroyOnLoad has an empty body in these stubs, where there is one scene; in Unity
        // it would keep this root object alive across scene loads.
        Object.DontDestroyOnLoad(s_holder);

        ItemDrop wood = Item("Wood", "$item_wood", 50), stone = Item("Stone", "$item_stone", 50);
        ItemDrop fineWood = Item("FineWood", "$item_finewood", 50), resin = Item("Resin", "$item_resin", 50);
        Item("ElderBark", "$item_elderbark", 50);
        Item("Bronze", "$item_bronze", 30);
        Item("Iron", "$item_iron", 30);
        Item("Silver", "$item_silver", 30);
        Item("YmirRemains", "$item_ymirremains", 50);
        ItemDrop hide = Item("DeerHide", "$item_deerhide", 50);
        ItemDrop dandelion = Item("Dandelion", "$item_dandelion", 50);

        // building pieces and the workbench
        Piece workbench = Workbench(wood);
        GameObject chest = Prefab("piece_chest_wood", "piece");
        Pieces(chest, "$piece_chestwood", (wood, 10));
        Chest(chest, "$piece_chestwood", 5, 2);
        Part(chest, "New", "chest", "woodchest");
        Box(chest, "collider", new Vector3(1.5f, 1f, 1f));
        GameObject wall = Prefab("woodwall", "piece");
        Pieces(wall, "$piece_woodwall", (wood, 2));
        Part(wall, "New", "woodwall", "Planks5c_low");
        Box(wall, "collider", new Vector3(2f, 2f, 0.2f));
        Recipe(Tool("Hammer", "$item_hammer", Table("_HammerPieceTable", workbench.gameObject, chest, wall), "attach/hammer"),
            null, (wood, 3), (stone, 2));

        // terrain ops: the hoe's paving and the cultivator's tilling
        GameObject paving = TerrainOpPrefab("paved_road_v2", "$piece_pavedroad", TerrainModifier.PaintType.Paved, true, (stone, 1));
        Recipe(Tool("Hoe", "$item_hoe", Table("_HoePieceTable", paving), "attach/visual"), workbench.GetComponent<CraftingStation>(),
            (wood, 5), (stone, 2));
        GameObject cultivate = TerrainOpPrefab("cultivate_v2", "$piece_cultivate", TerrainModifier.PaintType.Cultivate, false);

        // crops: seeds planted on cultivated ground grow into pickables
        Heightmap.Biome farmland = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
        GameObject carrot = Crop("sapling_carrot", "$item_carrot", Item("CarrotSeeds", "$item_carrotseeds", 100), farmland,
            Pickable("Pickable_Carrot", Item("Carrot", "$item_carrot", 50, ItemDrop.ItemData.ItemType.Consumable), 1, true));
        GameObject turnip = Crop("sapling_turnip", "$item_turnip", Item("TurnipSeeds", "$item_turnipseeds", 100), farmland,
            Pickable("Pickable_Turnip", Item("Turnip", "$item_turnip", 50, ItemDrop.ItemData.ItemType.Consumable), 1, true));
        ItemDrop barleyItem = Item("Barley", "$item_barley", 50);
        GameObject barley = Crop("sapling_barley", "$item_barley", barleyItem, Heightmap.Biome.Plains,
            Pickable("Pickable_Barley", barleyItem, 2, true));

        // saplings grow into trees that leave a stump when felled
        Heightmap.Biome meadowsPlains = Heightmap.Biome.Meadows | Heightmap.Biome.Plains;
        GameObject[] saplings =
        {
            Sapling("Beech_Sapling", "$prop_beech_sapling", Item("BeechSeeds", "$item_beechseeds", 100), Heightmap.Biome.Meadows, 2f,
                Tree("Beech1", "$prop_beech", 0, wood)),
            Sapling("Oak_Sapling", "$prop_oak_sapling", Item("Acorn", "$item_oakseeds", 100), meadowsPlains, 3f,
                Tree("Oak1", "$prop_oak", 2, fineWood)),
            Sapling("Birch_Sapling", "$prop_birch_sapling", Item("BirchSeeds", "$item_birchseeds", 100), meadowsPlains, 2f,
                Tree("Birch1", "$prop_birch", 1, fineWood)),
            Sapling("FirTree_Sapling", "$prop_fir_sapling", Item("FirCone", "$item_fircone", 100),
                Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Mountain, 2f, Tree("FirTree", "$prop_fir", 0, wood)),
            Sapling("PineTree_Sapling", "$prop_pine_sapling", Item("PineCone", "$item_pinecone", 100), Heightmap.Biome.BlackForest, 2f,
                Tree("Pinetree_01", "$prop_pine", 0, wood)),
        };
        Tool("Cultivator", "$item_cultivator", Table("_CultivatorPieceTable", new[] { cultivate, carrot, turnip, barley }.Concat(saplings).ToArray()),
            "attach/default", 2);

        // creatures
        GameObject deer = Creature("Deer", "$enemy_deer", Character.Faction.AnimalsVeg, 10f, 2f, 9f);
        deer.AddComponent<AnimalAI>();
        deer.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = hide.gameObject, m_amountMax = 2 });
        GameObject greydwarf = Creature("Greydwarf", "$enemy_greydwarf", Character.Faction.ForestMonsters, 40f, 2f, 5f);
        greydwarf.AddComponent<MonsterAI>();
        greydwarf.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = resin.gameObject });
        GameObject player = Prefab("Player", "character");
        player.AddComponent<Rigidbody>();
        Capsule(player, 0.4f, 1.8f);
        player.AddComponent<Player>().m_faction = Character.Faction.Players;
        GameObject nest = Prefab("Spawner_GreydwarfNest");
        nest.AddComponent<Destructible>().m_health = 100f;
        Part(nest, "nest", "greydwarf_nest", "nest_d");
        Box(nest, "collider", new Vector3(2f, 2f, 2f));

        // sounds
        foreach (string sound in new[] { "sfx_pickable_pick", "sfx_lootspawn", "sfx_land" })
        {
            GameObject sfx = Prefab(sound);
            sfx.GetComponent<ZNetView>().m_persistent = false;
            sfx.AddComponent<ZSFX>();
        }

        // art the mod's house and chests clone: named children with blank meshes and named textures
        Pickable("Pickable_Dandelion", dandelion, 1, false);
        GameObject door = Prefab("ashwood_door", "piece");
        Part(door, "Frame/high ", "ashwood", "ashwood_d");
        Part(door, "door/high", "ashwood", "ashwood_d");
        GameObject lantern = Prefab("piece_dvergr_lantern", "piece");
        Part(lantern, "New/default", "dvergr_lantern", "dvergr_metal_d");
        Node(lantern, "New/Point Light").AddComponent<Light>();
        Part(lantern, "New/flare", "flare", "flare_d");
        Part(Prefab("vines", "piece_nonsolid"), "New/high", "Vines_Mat", "vines_d");
        Part(Prefab("shrub_2", "Default_small"), "shrub02", "shrub", "shrub_d");
        Part(Prefab("stubbe", "static_solid"), "stub_high", "stump", "stonemoss", "_MossTex");
        Part(Prefab("sign", "piece"), "New/wood_pole (1)", "wood", "Planks5c_low");
        Part(Prefab("Oak_log", "Default"), "log", "oak_log", "oak_log");
        Part(Prefab("mudpile", "static_solid"), "mud", "mudpile", "mudpile_d");
        Part(Prefab("CargoCrate", "piece"), "default (4)", "cargocrate", "cargocrate_d");
        GameObject barrel = Prefab("piece_chest_barrel", "piece");
        Chest(barrel, "$piece_chestbarrel", 4, 3);
        Part(barrel, "New/blackmetalchest", "barrel", "barrel_d");
        Part(barrel, "New/Open", "barrel", "barrel_d");
        Part(barrel, "New/Closed", "barrel", "barrel_d");
        Node(barrel, "floor_2x2_snow");
    }

    // The meadow grass the clutter system scatters, for ClutterSystem.m_clutter.
    public static GameObject GrassClutter()
    {
        GameObject grass = new GameObject("instanced_meadows_grass_short");
        grass.SetActive(false);
        InstanceRenderer renderer = grass.AddComponent<InstanceRenderer>();
        renderer.m_mesh = new Mesh { name = "grasscross" };
        renderer.m_material = Material("grasscross_meadows_short", "grass_meadows_d", "_MainTex");
        return grass;
    }

    private static GameObject Prefab(string name, string layer = "Default", bool net = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        if (net) { go.AddComponent<ZNetView>(); }
        s_scene.m_prefabs.Add(go);
        return go;
    }

    // The object at the '/'-separated path under the root, created as needed.
    private static GameObject Node(GameObject root, string path)
    {
        Transform at = root.transform;
        foreach (string name in path.Split('/'))
        {
            Transform next = at.Find(name);
            if (!next)
            {
                next = new GameObject(name).transform;
                next.SetParent(at, false);
                next.gameObject.layer = root.layer;
            }
            at = next;
        }
        return at.gameObject;
    }

    // A blank mesh whose material holds the named texture.
    private static GameObject Part(GameObject root, string path, string material, string texture, string slot = "_MainTex")
    {
        GameObject part = Node(root, path);
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = part.name };
        part.AddComponent<MeshRenderer>().sharedMaterial = Material(material, texture, slot);
        return part;
    }

    private static Material Material(string name, string texture, string slot)
    {
        Material material = new Material(Shader.Find("Standard")) { name = name };
        material.SetTexture(slot, new Texture2D(4, 4) { name = texture });
        return material;
    }

    private static BoxCollider Box(GameObject root, string path, Vector3 size)
    {
        BoxCollider box = Node(root, path).AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        return box;
    }

    private static CapsuleCollider Capsule(GameObject go, float radius, float height)
    {
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = height;
        capsule.center = new Vector3(0f, height / 2f, 0f);
        return capsule;
    }

    private static ItemDrop Item(string name, string token, int stack, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
    {
        GameObject go = Prefab(name, "item");
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = token;
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        drop.m_itemData.m_shared.m_itemType = type;
        // A blank icon, not readable, as the game's atlas icons are.
        Texture2D icon = new Texture2D(64, 64) { name = name };
        icon.Apply(false, true);
        drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(icon, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f)) };
        s_db.m_items.Add(go);
        return drop;
    }

    private static ItemDrop Tool(string name, string token, PieceTable table, string attach, int quality = 1)
    {
        ItemDrop tool = Item(name, token, 1, ItemDrop.ItemData.ItemType.Tool);
        tool.m_itemData.m_shared.m_buildPieces = table;
        tool.m_itemData.m_shared.m_maxQuality = quality;
        Part(tool.gameObject, attach, name.ToLowerInvariant(), name.ToLowerInvariant() + "_d");
        return tool;
    }

    private static PieceTable Table(string name, params GameObject[] pieces)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        PieceTable table = go.AddComponent<PieceTable>();
        table.m_pieces = pieces.ToList();
        return table;
    }

    private static void Recipe(ItemDrop item, CraftingStation station, params (ItemDrop item, int amount)[] costs)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item;
        recipe.m_craftingStation = station;
        recipe.m_resources = Requirements(costs);
        s_db.m_recipes.Add(recipe);
    }

    private static Piece.Requirement[] Requirements((ItemDrop item, int amount)[] costs)
        => costs.Select(c => new Piece.Requirement { m_resItem = c.item, m_amount = c.amount, m_recover = true }).ToArray();

    private static Piece Pieces(GameObject go, string token, params (ItemDrop item, int amount)[] costs)
    {
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_resources = Requirements(costs);
        if (go.layer == LayerMask.NameToLayer("piece")) { go.AddComponent<WearNTear>(); }
        return piece;
    }

    private static void Chest(GameObject go, string token, int width, int height)
    {
        Container container = go.AddComponent<Container>();
        container.m_name = token;
        container.m_width = width;
        container.m_height = height;
    }

    private static Piece Workbench(ItemDrop wood)
    {
        GameObject go = Prefab("piece_workbench", "piece");
        Piece piece = Pieces(go, "$piece_workbench", (wood, 10));
        WearNTear wear = go.GetComponent<WearNTear>();
        wear.m_health = 1000f;
        wear.m_new = Part(go, "New", "workbench", "workbench_d");
        wear.m_worn = Part(go, "Worn", "workbench", "workbench_d");
        wear.m_broken = Part(go, "Broken", "workbench", "workbench_d");
        Box(go, "collider", new Vector3(2f, 1f, 1f));
        foreach (string part in new[] { "floor_2x2_snow", "GuidePoint", "WorkbenchBroken_Destruction" }) { Node(go, part); }
        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        station.m_rangeBuild = 20f;
        station.m_roofCheckPoint = Node(go, "roof_check_pint").transform;
        station.m_connectionPoint = Node(go, "connectionEffectPoint").transform;
        GameObject marker = Node(go, "AreaMarker");
        marker.AddComponent<CircleProjector>().m_radius = 20f;
        Node(go, "AreaMarker/Particle System");
        station.m_areaMarker = marker;
        GameObject area = Node(go, "PlayerBase");
        area.layer = LayerMask.NameToLayer("character_trigger");
        area.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
        CapsuleCollider trigger = Capsule(area, 20f, 40f);
        trigger.isTrigger = true;
        return piece;
    }

    private static GameObject TerrainOpPrefab(string name, string token, TerrainModifier.PaintType paint, bool level, params (ItemDrop item, int amount)[] costs)
    {
        GameObject go = Prefab(name, "Default", false);
        Pieces(go, token, costs);
        TerrainOp op = go.AddComponent<TerrainOp>();
        op.m_settings.m_level = level;
        op.m_settings.m_smooth = !level;
        op.m_settings.m_paintCleared = true;
        op.m_settings.m_paintType = paint;
        op.m_settings.m_paintRadius = 2f;
        Node(go, "_effect");
        return go;
    }

    private static GameObject Pickable(string name, ItemDrop item, int amount, bool farming)
    {
        GameObject go = Prefab(name, "piece_nonsolid");
        Pickable pickable = go.AddComponent<Pickable>();
        pickable.m_itemPrefab = item.gameObject;
        pickable.m_amount = amount;
        pickable.m_pickRaiseSkill = farming ? Skills.SkillType.Farming : Skills.SkillType.None;
        pickable.m_hideWhenPicked = Part(go, "visual", name.ToLowerInvariant(), name.ToLowerInvariant() + "_d");
        go.AddComponent<SphereCollider>().radius = 0.2f;
        return go;
    }

    private static GameObject Planted(string name, string token, ItemDrop seed, Heightmap.Biome biome, float radius, GameObject grown)
    {
        GameObject go = Prefab(name, "piece_nonsolid");
        Pieces(go, token, (seed, 1));
        Plant plant = go.AddComponent<Plant>();
        plant.m_name = token;
        plant.m_biome = biome;
        plant.m_growRadius = radius;
        plant.m_grownPrefabs = new[] { grown };
        Part(go, "healthy", "sapling", "sapling_d");
        Part(go, "unhealthy", "sapling", "sapling_d").SetActive(false);
        go.AddComponent<SphereCollider>().radius = 0.1f;
        return go;
    }

    private static GameObject Crop(string name, string token, ItemDrop seed, Heightmap.Biome biome, GameObject pickable)
    {
        GameObject go = Planted(name, token, seed, biome, 0.5f, pickable);
        go.GetComponent<Piece>().m_cultivatedGroundOnly = true;
        Plant plant = go.GetComponent<Plant>();
        plant.m_needCultivatedGround = true;
        plant.m_growTime = 4000f;
        plant.m_growTimeMax = 5000f;
        return go;
    }

    private static GameObject Sapling(string name, string token, ItemDrop seed, Heightmap.Biome biome, float radius, GameObject tree)
    {
        GameObject go = Planted(name, token, seed, biome, radius, tree);
        Plant plant = go.GetComponent<Plant>();
        plant.m_growTime = 3000f;
        plant.m_growTimeMax = 5000f;
        plant.m_minScale = 0.8f;
        plant.m_maxScale = 1.2f;
        plant.m_tolerateCold = (biome & Heightmap.Biome.Mountain) != 0;
        return go;
    }

    // A tree whose trunk collider stands on static_solid, and its stump that regrowth replaces.
    private static GameObject Tree(string name, string token, int toolTier, ItemDrop wood)
    {
        GameObject stub = Prefab(name + "_Stub", "static_solid");
        Destructible destructible = stub.AddComponent<Destructible>();
        destructible.m_health = 40f;
        destructible.m_destructibleType = DestructibleType.Tree;
        stub.AddComponent<HoverText>().m_text = "$prop_treestump";
        Part(stub, "stub", "stump", "stonemoss", "_MossTex");
        Node(stub, "collider").AddComponent<CapsuleCollider>().radius = 0.5f;

        GameObject go = Prefab(name, "static_solid");
        TreeBase tree = go.AddComponent<TreeBase>();
        tree.m_name = token;
        tree.m_minToolTier = toolTier;
        tree.m_stubPrefab = stub;
        tree.m_trunk = Part(go, "trunk", "bark", name.ToLowerInvariant() + "_bark");
        tree.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = wood.gameObject, m_stackMin = 5, m_stackMax = 10, m_weight = 1f });
        Capsule(tree.m_trunk, 0.5f, 10f);
        return go;
    }

    private static GameObject Creature(string name, string token, Character.Faction faction, float health, float walk, float run)
    {
        GameObject go = Prefab(name, "character");
        go.AddComponent<Rigidbody>();
        Capsule(go, 0.5f, 1.5f);
        Character character = go.AddComponent<Character>();
        character.m_name = token;
        character.m_faction = faction;
        character.m_health = health;
        character.m_walkSpeed = walk;
        character.m_runSpeed = run;
        Node(go, "Visual/body").AddComponent<SkinnedMeshRenderer>().sharedMaterial = Material(name.ToLowerInvariant(), name.ToLowerInvariant() + "_d", "_MainTex");
        character.m_eye = Node(go, "Visual/Eye").transform;
        character.m_eye.localPosition = new Vector3(0f, 1.2f, 0.3f);
        go.AddComponent<CharacterDrop>();
        go.AddComponent<FootStep>();
        return go;
    }
}
