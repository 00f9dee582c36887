// Stand-in for the game's scenes: the layers, the prefabs, the start scene and the game scene, built in code.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

public static class GameScene
{
    /// <summary>The layer names the game uses, by index.</summary>
    public static readonly string[] LayerNames =
    {
        "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
        "piece", "terrain", "item", "WaterVolume", "static_solid", "Default_small", "piece_nonsolid", "vehicle",
        "character_net", "sky",
    };

    private static GameObject s_prefabRoot;
    private static Material s_material;
    private static Mesh s_box;
    private static readonly List<GameObject> s_scene = new List<GameObject>();

    public static readonly List<GameObject> NetPrefabs = new List<GameObject>();
    public static readonly List<GameObject> OtherPrefabs = new List<GameObject>();

    public static void DefineLayers()
    {
        for (int i = 0; i < LayerNames.Length; i++)
            if (LayerNames[i].Length > 0) Layers.Define(i, LayerNames[i]);
    }

    public static int Layer(string name) => LayerMask.NameToLayer(name);

    private static Material SharedMaterial => s_material != null ? s_material : (s_material = new Material(Shader.Find("Standard")) { name = "GameDefault" });

    /// <summary>A unit box, for the simple shapes of the stand-in world.</summary>
    public static Mesh Box
    {
        get
        {
            if (s_box != null) return s_box;
            s_box = new Mesh { name = "Box" };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) != 0 ? 0.5f : -0.5f, (i & 2) != 0 ? 1f : 0f, (i & 4) != 0 ? 0.5f : -0.5f));
            s_box.SetVertices(v);
            s_box.triangles = new[]
            {
                0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
                2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
            };
            s_box.RecalculateNormals();
            s_box.RecalculateBounds();
            return s_box;
        }
    }

    private static GameObject NewPrefab(string name, string layer, bool net)
    {
        if (s_prefabRoot == null)
        {
            s_prefabRoot = new GameObject("_Prefabs");
            s_prefabRoot.SetActive(false);
            Object.DontDestroyOnLoad(s_prefabRoot);
        }
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot.transform, false);
        if (layer != null) go.layer = Layer(layer);
        (net ? NetPrefabs : OtherPrefabs).Add(go);
        return go;
    }

    private static void AddShape(GameObject go, Vector3 scale)
    {
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.transform.localScale = scale;
        visual.layer = go.layer;
        visual.AddComponent<MeshFilter>().sharedMesh = Box;
        visual.AddComponent<MeshRenderer>().sharedMaterial = SharedMaterial;
    }

    private static T Net<T>(GameObject go, bool persistent) where T : Component
    {
        go.AddComponent<ZNetView>().m_persistent = persistent;
        return go.AddComponent<T>();
    }

    /// <summary>Makes every prefab once: creatures, nature, items, pieces, tables, clutter, effects.</summary>
    public static void BuildPrefabs()
    {
        if (s_prefabRoot != null) return;
        NetPrefabs.Clear();
        OtherPrefabs.Clear();

        GameObject player = NewPrefab("Player", "character", true);
        player.AddComponent<ZNetView>();
        player.AddComponent<Rigidbody>();
        player.AddComponent<CapsuleCollider>();
        AddShape(player, new Vector3(0.6f, 1.8f, 0.6f));
        GameObject eye = new GameObject("EyePos");
        eye.transform.SetParent(player.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.AddComponent<Player>();

        GameObject zone = NewPrefab("Zone", "terrain", false);
        GameObject ground = new GameObject("Terrain");
        ground.transform.SetParent(zone.transform, false);
        ground.layer = Layer("terrain");
        ground.AddComponent<MeshFilter>();
        ground.AddComponent<MeshRenderer>();
        ground.AddComponent<MeshCollider>();
        ground.AddComponent<Heightmap>().m_material = new Material(Shader.Find("Custom/Heightmap")) { name = "Terrain" };

        GameObject tree = NewPrefab("Tree", "static_solid", true);
        Net<BoxCollider>(tree, true).size = new Vector3(1f, 8f, 1f);
        AddShape(tree, new Vector3(1f, 8f, 1f));
        tree.AddComponent<TreeBase>();
        GameObject rock = NewPrefab("Rock", "static_solid", true);
        Net<BoxCollider>(rock, true).size = new Vector3(2f, 1.5f, 2f);
        AddShape(rock, new Vector3(2f, 1.5f, 2f));
        // A rock is broken with a pickaxe; chopping does nothing to it.
        rock.AddComponent<Destructible>().m_damages.m_chop = HitData.DamageModifier.Immune;

        GameObject wood = NewPrefab("Wood", "item", true);
        Net<ItemDrop>(wood, true);
        wood.AddComponent<Rigidbody>();
        wood.AddComponent<BoxCollider>().size = new Vector3(1f, 0.3f, 0.3f);
        wood.AddComponent<Floating>().m_waterLevelOffset = 0.2f;
        AddShape(wood, new Vector3(1f, 0.3f, 0.3f));

        GameObject fish = NewPrefab("Fish", "character", true);
        Net<Fish>(fish, true).m_minDepth = 1f;
        fish.AddComponent<ItemDrop>();
        AddShape(fish, new Vector3(0.2f, 0.15f, 0.5f));

        // A plain creature: it walks and swims like any character, with no mind of its own.
        GameObject boar = NewPrefab("Boar", "character", true);
        Net<Rigidbody>(boar, true);
        boar.AddComponent<CapsuleCollider>();
        boar.AddComponent<Character>();
        AddShape(boar, new Vector3(0.8f, 0.9f, 1.4f));

        GameObject boat = NewPrefab("Boat", "vehicle", true);
        Ship ship = Net<Ship>(boat, true);
        boat.AddComponent<Rigidbody>().mass = 1000f;
        GameObject hull = new GameObject("FloatCollider");
        hull.transform.SetParent(boat.transform, false);
        hull.layer = boat.layer;
        BoxCollider box = hull.AddComponent<BoxCollider>();
        box.size = new Vector3(3f, 1f, 8f);
        ship.m_floatCollider = box;
        Piece boatPiece = boat.AddComponent<Piece>();
        boatPiece.m_name = "Boat";
        boatPiece.m_waterPiece = true;
        AddShape(boat, new Vector3(3f, 1f, 8f));

        GameObject wall = NewPrefab("Wall", "piece", true);
        Net<Piece>(wall, true).m_name = "Wall";
        wall.AddComponent<WearNTear>();
        wall.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
        AddShape(wall, new Vector3(2f, 2f, 0.2f));

        GameObject level = NewPrefab("ground_level", "piece_nonsolid", true);
        Net<Piece>(level, false).m_name = "Level ground";
        level.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_level = true, m_levelRadius = 2f };
        GameObject raise = NewPrefab("ground_raise", "piece_nonsolid", true);
        Net<Piece>(raise, false).m_name = "Raise ground";
        raise.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_raise = true, m_raiseRadius = 1.5f, m_raiseDelta = 0.5f };
        GameObject dig = NewPrefab("ground_dig", "piece_nonsolid", true);
        dig.AddComponent<ZNetView>();
        dig.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_raise = true, m_raiseRadius = 1f, m_raiseDelta = -0.5f };

        GameObject hoe = NewPrefab("_HoePieceTable", null, false);
        hoe.AddComponent<PieceTable>().m_pieces = new List<GameObject> { level, raise };
        GameObject hammer = NewPrefab("_HammerPieceTable", null, false);
        hammer.AddComponent<PieceTable>().m_pieces = new List<GameObject> { wall, boat };

        GameObject spawnList = NewPrefab("_SpawnList", null, false);
        spawnList.AddComponent<SpawnSystemList>().m_spawners = new List<SpawnSystem.SpawnData>
        {
            new SpawnSystem.SpawnData
            {
                m_name = "Fish", m_prefab = fish, m_biome = (Heightmap.Biome)(-1), m_inWater = true, m_maxSpawned = 3,
                m_groupSizeMin = 1, m_groupSizeMax = 3, m_maxLevel = 3, m_spawnInterval = 120f,
            },
        };
        GameObject zoneCtrl = NewPrefab("_ZoneCtrl", null, true);
        Net<SpawnSystem>(zoneCtrl, true).m_spawnLists = new List<SpawnSystemList> { spawnList.GetComponent<SpawnSystemList>() };

        GameObject bird = NewPrefab("Bird", "effect", false);
        bird.AddComponent<RandomFlyingBird>();
        AddShape(bird, new Vector3(0.3f, 0.2f, 0.3f));

        GameObject grass = NewPrefab("instanced_vass", null, false);
        grass.AddComponent<InstanceRenderer>();
        GameObject pebbles = NewPrefab("instanced_small_rock1", null, false);
        pebbles.AddComponent<InstanceRenderer>();
        NewPrefab("fx_lavasplash_small", "effect", false);
    }

    public static GameObject Prefab(string name)
    {
        foreach (GameObject go in NetPrefabs) if (go.name == name) return go;
        foreach (GameObject go in OtherPrefabs) if (go.name == name) return go;
        return null;
    }

    private static GameObject Add(string name)
    {
        GameObject go = new GameObject(name);
        s_scene.Add(go);
        return go;
    }

    /// <summary>The start screen; the new-world dialog lives there.</summary>
    public static FejdStartup LoadStartScene(string worldFolder)
    {
        FejdStartup.s_worldFolder = worldFolder;
        return Add("_StartScene").AddComponent<FejdStartup>();
    }

    /// <summary>Builds the game scene in the game's order: scene objects, then the network (which loads the world),
    /// then the HUD. <paramref name="prefabsReady"/> runs once the network scene holds the game's prefabs.</summary>
    public static void LoadGameScene(System.Action prefabsReady)
    {
        Add("_Game").AddComponent<Game>();
        Add("_MonoUpdaters").AddComponent<MonoUpdaters>();
        ZNetScene scene = Add("_NetScene").AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(NetPrefabs);
        scene.m_nonNetViewPrefabs.AddRange(OtherPrefabs);
        foreach (GameObject prefab in NetPrefabs) scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in OtherPrefabs) scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        prefabsReady?.Invoke();

        ZoneSystem zones = Add("_ZoneSystem").AddComponent<ZoneSystem>();
        zones.m_zonePrefab = Prefab("Zone");
        zones.m_zoneCtrlPrefab = Prefab("_ZoneCtrl");
        zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = "Tree", m_prefab = Prefab("Tree"), m_min = 1f, m_max = 4f });
        zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = "Rock", m_prefab = Prefab("Rock"), m_min = 0f, m_max = 2f });
        ClutterSystem clutter = Add("_Clutter").AddComponent<ClutterSystem>();
        clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "grass", m_prefab = Prefab("instanced_vass"), m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Plains, m_amount = 30, m_scaleMin = 0.8f, m_scaleMax = 1.2f });
        clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "pebbles", m_prefab = Prefab("instanced_small_rock1"), m_biome = (Heightmap.Biome)(-1), m_amount = 3, m_scaleMin = 0.5f, m_scaleMax = 1f });
        Add("_TerrainLod").AddComponent<TerrainLod>();

        GameObject sun = Add("_Sun");
        Light light = sun.AddComponent<Light>();
        light.type = LightType.Directional;
        light.shadows = LightShadows.Soft;
        EnvMan env = Add("_EnvMan").AddComponent<EnvMan>();
        env.m_dirLight = light;
        Add("_AudioMan").AddComponent<AudioMan>();

        GameObject ocean = Add("_Ocean");
        ocean.layer = Layer("WaterVolume");
        BoxCollider sea = ocean.AddComponent<BoxCollider>();
        sea.isTrigger = true;
        sea.size = new Vector3(WorldGenerator.WorldRadius * 2f, 200f, WorldGenerator.WorldRadius * 2f);
        sea.center = new Vector3(0f, WorldGenerator.WaterLevel - 100f, 0f);
        WaterVolume.s_ocean = ocean.AddComponent<WaterVolume>();
        GameObject surface = new GameObject("WaterSurface");
        surface.transform.SetParent(ocean.transform, false);
        surface.transform.position = new Vector3(0f, WorldGenerator.WaterLevel, 0f);
        surface.layer = Layer("Water");
        Mesh plane = new Mesh { name = "Sea" };
        float r = WorldGenerator.WorldRadius;
        plane.SetVertices(new List<Vector3> { new Vector3(-r, 0f, -r), new Vector3(r, 0f, -r), new Vector3(-r, 0f, r), new Vector3(r, 0f, r) });
        plane.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        plane.RecalculateNormals();
        plane.RecalculateBounds();
        surface.AddComponent<MeshFilter>().sharedMesh = plane;
        Material water = new Material(Shader.Find("Custom/Water")) { name = "Water" };
        water.SetTexture("_NormalFine", new Texture2D(4, 4) { name = "WaterNormalFine" });
        surface.AddComponent<MeshRenderer>().sharedMaterial = water;

        GameObject camera = Add("_GameMainCamera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<AudioListener>();
        GameObject sky = new GameObject("SkyCamera");
        sky.transform.SetParent(camera.transform, false);
        sky.AddComponent<Camera>();
        camera.AddComponent<CameraEffects.PostProcessing>();
        camera.AddComponent<CameraEffects>();
        camera.AddComponent<GameCamera>();
        GameObject probe = Add("_ReflectionProbe");
        probe.AddComponent<ReflectionProbe>();
        probe.AddComponent<ReflectionUpdate>();

        Add("_Network").AddComponent<ZNet>();

        Add("_Console").AddComponent<Console>();
        Add("_Chat").AddComponent<Chat>();
        Add("_Hud").AddComponent<Hud>();
        Add("_MessageHud").AddComponent<MessageHud>();
        Add("_Menu").AddComponent<Menu>();
        Add("_Minimap").AddComponent<Minimap>();
        Add("_TextInput").AddComponent<TextInput>();
        Add("_StoreGui").AddComponent<StoreGui>();
        Add("_InventoryGui").AddComponent<InventoryGui>();
    }

    /// <summary>Makes the local player at a point on the ground (near the origin when the point is under water).</summary>
    public static Player SpawnPlayer(Vector3 point)
    {
        WorldGenerator generator = WorldGenerator.instance;
        if (generator != null)
        {
            // A new player is placed by walking out from the origin along a line, in 16-unit
            // steps, until the ground lies at least one unit above the water. If none is found
            // within 2000 units, the last point is used. The game instead spawns a new player at
            // its fixed start location.
            for (float r = 0f; r < 2000f && generator.GetHeight(point.x, point.z) < WorldGenerator.WaterLevel + 1f; r += 16f)
                point = new Vector3(r, 0f, r * 0.5f);
            point.y = generator.GetHeight(point.x, point.z);
        }
        ZNet.instance?.SetReferencePosition(point);
        GameObject go = Object.Instantiate(Prefab("Player"), point, Quaternion.identity);
        go.name = "Player";
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        player.m_buildPieces = Prefab("_HoePieceTable").GetComponent<PieceTable>();
        player.UpdateAvailablePiecesList();
        for (int i = 0; i < 3; i++)
        {
            GameObject bird = Object.Instantiate(Prefab("Bird"), point + new Vector3(10f * i - 10f, 15f, 20f), Quaternion.identity);
            bird.name = "Bird";
            s_scene.Add(bird);
        }
        return player;
    }

    /// <summary>Destroys every object of the scenes.</summary>
    public static void Unload()
    {
        foreach (GameObject go in s_scene) if (go != null) Object.DestroyImmediate(go);
        s_scene.Clear();
    }
}
