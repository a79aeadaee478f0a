// Example host: does the BepInEx loader's part (folders, creating the Plugin component) and sets up a
// run in the stand-in game: a player with a bag, pouch and items, a gamemode offering a Half Inventory
// binding, a level of walls and handholds, a vendor, a foe, sounds, texts and a radio. The tests use it too.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using SubStructureFog;
using TMPro;
using UnityEngine;

/// <summary>
/// Set once by Load; a non-null value here is what makes later Load calls return at once.
/// </summary>
public static class ExampleGame
{
    public static Plugin Plugin;
    public static WKAssetDatabase Assets;
    /// <summary>
    /// Built in BuildAssets. NewRun reads its gamemode name to find the saved trinket list, so Load
    /// must run before NewRun.
    /// </summary>
    public static M_Gamemode Mode;
    public static ENT_Player Player;
    public static Inventory Bag;
    public static Camera Eye;
    public static CL_GameManager Manager;
    public static WorldLoader Loader;
    public static M_Subregion Subregion;
    /// <summary>
    /// NewRun replaces this list with what GenerateSubregion returns, and enters the first level
    /// right away, so it must not be empty.
    /// </summary>
    public static List<M_Level> Levels;
    public static ENV_VendingMachine Vendor;
    public static DEN_Crawler Crawler;
    public static UT_AudioClipHandler Sounds;

    /// <summary>The loader's part, done once per process: folders under root, then the Plugin on its own object.</summary>
    public static void Load(string root)
    {
        // A second call does nothing, so the folder root, the manager object and the asset
        // database are set up only once per process.
        if (Plugin != null) return;
        Paths.SetRoot(root);
        var host = new GameObject("BepInEx_Manager");
        // Kept across scene loads, and NewRun's sweep skips it because it carries the Plugin
        // component.
        Object.DontDestroyOnLoad(host);
        Plugin = host.AddComponent<Plugin>();
        // The database is registered with CL_AssetManager, which Prefab and AddToBag later search
        // by name.
        Assets = BuildAssets();
        CL_AssetManager.InitializeAssetManager(Assets);
    }

    /// <summary>Clears the scene (but the plug-in) and starts a new run with the binding chosen.</summary>
    public static void NewRun(bool chooseBinding = true)
    {
        // Every root object except the one carrying Plugin is destroyed. Children go with their
        // roots, so the level, player and camera from an earlier run all go.
        foreach (GameObject g in Object.FindObjectsOfType<GameObject>())
            if (g.transform.parent == null && g.GetComponent<Plugin>() == null) Object.Destroy(g);
        // The saved list is emptied first. With chooseBinding false, the run starts with no
        // binding; with true, it holds FogBinding.TrinketName exactly once.
        StatManager.saveData.GetGamemodeTrinkets(Mode.GetGamemodeName(true)).Clear();
        if (chooseBinding) StatManager.saveData.GetGamemodeTrinkets(Mode.GetGamemodeName(true)).Add(FogBinding.TrinketName);

        Manager = new GameObject("GameManager").AddComponent<CL_GameManager>();
        // The gamemode is assigned before StartRun, which reads the manager's state.
        Manager.gamemode = Mode;
        Manager.gameObject.AddComponent<FXManager>();
        // Each run starts from a new FXData rather than the previous run's.
        FXManager.fxData = new FXManager.FXData();
        Loader = new GameObject("WorldLoader").AddComponent<WorldLoader>();
        Loader.seed = 1234;
        Levels = Loader.GenerateSubregion(Subregion);
        Levels[0].OnEnter();

        var p = new GameObject("Player");
        // The player stays inactive while its components and children are added. In Unity, Awake
        // on components added to an inactive object waits until SetActive(true), when the bag
        // root, pouch, sounds and camera are already in place.
        p.SetActive(false);
        Player = p.AddComponent<ENT_Player>();
        Bag = p.AddComponent<Inventory>();
        Bag.playerInventoryRoot = new GameObject("BagRoot").transform;
        Bag.playerInventoryRoot.SetParent(p.transform, false);
        Bag.pouches.Add(new Inventory.Pouch());
        Sounds = new GameObject("PlayerSounds").AddComponent<UT_AudioClipHandler>();
        Sounds.transform.SetParent(p.transform, false);
        Sounds.clips.Add(Tone("jump"));
        Sounds.clips.Add(Tone("footstep"));
        Eye = new GameObject("Camera").AddComponent<Camera>();
        Eye.transform.SetParent(p.transform, false);
        // Raised 1.6 units above the player's origin, at roughly eye height.
        Eye.transform.localPosition = new Vector3(0, 1.6f, 0);
        p.SetActive(true);
        // Items go in after activation and before StartRun, so the run starts with them in the
        // bag.
        foreach (string prefab in new[] { "Item_Food_Bar", "Item_Piton", "Item_Rebar" }) AddToBag(prefab);
        Manager.StartRun(Player);

        Vendor = new GameObject("Vendor").AddComponent<ENV_VendingMachine>();
        Vendor.transform.position = new Vector3(3, 0, -4);
        // One button that sells food for nothing, so a purchase can be made without money.
        Vendor.buttons = new[] { new ENV_VendingMachine.VendingButton { purchase = Prefab("Item_Food_Bar"), price = 0 } };
        Crawler = new GameObject("Denizen_Crawler").AddComponent<DEN_Crawler>();
        Crawler.transform.position = new Vector3(0, 0, -3);
    }

    public static Item AddToBag(string prefab)
    {
        Item item = Prefab(prefab).GetComponent<Item_Object>().itemData.GetClone(null, false);
        // Each item goes 0.3 further along x than the one before. Example: with bagItems.Count of
        // 2, the item is placed at (0.6, 0, 1).
        Bag.AddItemToInventoryScreen(new Vector3(Bag.bagItems.Count * 0.3f, 0, 1), item, true, false, true);
        return item;
    }

    public static GameObject Prefab(string name) => CL_AssetManager.GetAssetGameObject(name, "");

    public static AudioClip Tone(string name)
    {
        // 4410 mono samples at 44100 Hz make a clip 0.1 s long.
        var clip = AudioClip.Create(name, 4410, 1, 44100, false);
        // A sine wave of amplitude 0.5 that advances 0.1 radians per sample, about 702 Hz at this
        // sample rate.
        clip.SetData(Enumerable.Range(0, 4410).Select(i => Mathf.Sin(i * 0.1f) * 0.5f).ToArray(), 0);
        return clip;
    }

    private static GameObject Box(string name, Vector3 at, Vector3 size, Transform parent, Color c)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.transform.localScale = size;
        go.AddComponent<BoxCollider>();
        var tex = new Texture2D(8, 8);
        // Pixel i of the 8x8 texture takes colour c when i plus its row number is even. Example: i
        // = 0 gives c, i = 1 gives white, and i = 8, the start of row 1, gives 9 % 2 = 1, so
        // white. The result is a checkerboard.
        tex.SetPixels(Enumerable.Range(0, 64).Select(i => (i + i / 8) % 2 == 0 ? c : Color.white).ToArray());
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { mainTexture = tex, color = c };
        return go;
    }

    private static GameObject ItemPrefab(string name, params string[] tags)
    {
        // Item prefabs are 0.3-unit red cubes at the origin, with no parent.
        GameObject go = Box(name, Vector3.zero, Vector3.one * 0.3f, null, new Color(0.8f, 0.2f, 0.2f, 1f));
        Item_Object io = go.AddComponent<Item_Object>();
        // prefabName repeats the asset name, so a clone made by AddToBag or ActionMemory can be
        // looked up again by that name.
        io.itemData = new Item { prefabName = name, itemTags = tags.ToList() };
        return go.MarkAsPrefab();
    }

    private static WKAssetDatabase BuildAssets()
    {
        var db = ScriptableObject.CreateInstance<WKAssetDatabase>();
        db.id = db.name = "base";
        db.prefabAssets.Add(ItemPrefab("Item_Food_Bar", "food"));
        db.prefabAssets.Add(ItemPrefab("Item_Pills", "pills"));
        // These four items get no tags.
        foreach (string n in new[] { "Item_Piton", "Item_Rebar", "Item_Beans", "Item_Rubble" }) db.prefabAssets.Add(ItemPrefab(n));

        var perk = ScriptableObject.CreateInstance<Perk>();
        perk.name = perk.id = "Perk_Binding_HalfInventory";
        perk.title = "Half Inventory";
        perk.icon = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        // Tagged "binding"; the trinket below grants this perk.
        perk.tags.Add("binding");
        db.perkAssets.Add(perk);
        var binding = ScriptableObject.CreateInstance<Trinket>();
        binding.name = "Binding_HalfInventory";
        binding.icon = perk.icon;
        binding.perksToGrant.Add(perk);
        var list = ScriptableObject.CreateInstance<TrinketList>();
        list.bindings.Add(binding);
        // A second binding with no perks, so the gamemode offers two choices.
        var second = ScriptableObject.CreateInstance<Trinket>();
        second.name = "Binding_NoPouches";
        second.icon = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        list.bindings.Add(second);
        Mode = ScriptableObject.CreateInstance<M_Gamemode>();
        // The gamemode's available trinkets are the two bindings above.
        Mode.name = "GM_Standard"; Mode.gamemodeName = "Standard"; Mode.availableTrinkets = list;
        db.gamemodeAssets.Add(Mode);

        // A shaft: a wall ahead (z = 5) and one behind (z = -5), each with small holds 1-13 m up.
        var level = new GameObject("Level_Shaft");
        M_Level l = level.AddComponent<M_Level>();
        foreach (float z in new[] { 5f, -5f })
        {
            Box("Wall", new Vector3(0, 10, z), new Vector3(30, 30, 0.2f), level.transform, Color.grey);
            // Twelve holds per wall in four columns. Example: i = 5 gives x = 1 * 2.5 - 4 = -1.5
            // and height 1 + 5 = 6. Each hold sits 0.2 toward the shaft's middle, at z 4.8 for the
            // front wall and -4.8 for the back.
            for (int i = 0; i < 12; i++)
                Box("Hold", new Vector3((i % 4) * 2.5f - 4f, 1 + i, z - (z > 0 ? 1f : -1f) * 0.2f), Vector3.one * 0.25f, level.transform, new Color(0.9f, 0.8f, 0.1f, 1f))
                    .AddComponent<CL_Handhold>();
        }
        level.MarkAsPrefab();
        Subregion = ScriptableObject.CreateInstance<M_Subregion>();
        Subregion.name = Subregion.subregionName = "Shafts";
        // The same M_Level component is listed three times under the one id.
        for (int i = 0; i < 3; i++) Subregion.levels.Add(new M_Level.LevelAssetHolder { id = "Level_Shaft", level = l });
        var region = ScriptableObject.CreateInstance<M_Region>();
        region.regionName = "Depths";
        // One region with one subregion group that holds the Shafts subregion.
        region.subregionGroups.Add(new M_Region.SubregionGroup { subregions = { Subregion } });
        db.regionAssets.Add(region);
        return db;
    }
}
