// Stand-in for the game itself: its content as plain as will run (boxes for meshes, silence for
// sounds) and the part that boots it, starts a run and loads the shop or a level.
using System;
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Game
{
    public const string RadioModule = "Level/Shop/Modules/Module - Shop - N - Middle Stands";

    /// <summary>"Shop", "Level", or empty before the first load.</summary>
    public static string scene = "";

    /// <summary>Builds the kept managers and content, then lets BepInEx load the plugins in the game folder.</summary>
    public static void Boot(string gameFolder)
    {
        Engine.LoadScene(keepNothing: true);
        PhotonNetwork.LeaveRoom();
        scene = "";
        UnityEngine.InputSystem.Mouse.current.leftButton.isPressed = false;
        Object.DontDestroyOnLoad(Part("Game Managers", null, default, typeof(GameDirector), typeof(StatsManager), typeof(PunManager), typeof(AudioManager), typeof(MissionUI), typeof(EnemyDirector)));
        AudioManager.instance.SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
        var assets = Part("Assets", null, default).transform;
        assets.gameObject.SetActive(false);
        Object.DontDestroyOnLoad(assets);

        var pan = Box(Part("Item Melee Frying Pan", assets, default, typeof(PhotonView), typeof(Rigidbody), typeof(PhysGrabObject), typeof(ItemAttributes),
            typeof(PhysGrabObjectImpactDetector), typeof(ItemMelee), typeof(AudioSource)), new Vector3(0.3f, 0.05f, 0.5f));
        pan.GetComponent<AudioSource>().clip = Silence("Pan Hit", 0.5f);
        var body = Part("Collider", pan.transform, default, typeof(BoxCollider), typeof(PhysGrabObjectCollider));
        body.layer = 16;
        body.GetComponent<BoxCollider>().size = new Vector3(0.3f, 0.05f, 0.5f);
        Part("Hurt Collider", pan.transform, default, typeof(HurtCollider));
        Part("Force Grab Point", pan.transform, new Vector3(0, 0, -0.2f));
        Part("Center of Mass", pan.transform, default);
        pan.GetComponent<PhotonView>().ObservedComponents = [pan.GetComponent<PhysGrabObject>(), pan.GetComponent<ItemMelee>()];
        var item = pan.GetComponent<ItemAttributes>().item = new Item
        {
            name = pan.name, itemName = "Frying Pan", itemType = SemiFunc.itemType.melee, maxAmount = 2, maxAmountInShop = 1, physicalItem = true,
            prefab = new PrefabRef { Prefab = pan }, value = new Value { name = "Value Frying Pan", valueMin = 1000, valueMax = 1500 }
        };
        StatsManager.instance.itemDictionary[item.name] = item;

        var module = Part("Module - Shop - N - Middle Stands", assets, default);
        var radio = Part("Shop Radio", module.transform, new Vector3(0, 1, 0), typeof(Rigidbody), typeof(ShopRadio), typeof(AudioSource));
        radio.transform.localRotation = Quaternion.Euler(0, 90, 0);
        (radio.GetComponent<ShopRadio>().musicSource = radio.GetComponent<AudioSource>()).clip = Silence("Shop Music", 30);
        Box(Part("Frame", Part("Radio Mesh", radio.transform, default).transform, new Vector3(0, 0.15f, 0)), new Vector3(0.2f, 0.3f, 0.6f));
        Resources.assets[RadioModule] = module;

        Chainloader.Start(gameFolder);
    }

    public static void StartRun() => StatsManager.instance.RunStartStats();
    public static void Buy(string itemName) => StatsManager.instance.itemsPurchased[itemName] = StatsManager.instance.itemsPurchased.GetValueOrDefault(itemName) + 1;

    /// <summary>The radio module, four small shelves and a checkout; the shop stocks itself.</summary>
    public static void LoadShop(bool bare = false)
    {
        Load("Shop");
        var module = Object.Instantiate(Resources.Load<GameObject>(RadioModule), new Vector3(0, 0, 3), Quaternion.identity);
        if (bare) Object.DestroyImmediate(module.GetComponentInChildren<ShopRadio>().gameObject);
        for (var shelf = 0; shelf < 4; shelf++) Part($"Small Shelf {shelf + 1}", null, new Vector3(shelf - 2, 1, 2), typeof(ItemVolume));
        var checkout = Part("Checkout", null, new Vector3(3, 0, 0), typeof(ExtractionPoint)).GetComponent<ExtractionPoint>();
        checkout.isShop = true;
        checkout.surplusSpawnTransform = Part("Surplus Spawn", checkout.transform, Vector3.up).transform;
        var pending = new List<PunManager.ItemSpawn>();
        Part("Shop Manager", null, default, typeof(ShopManager)).GetComponent<ShopManager>().ShopInitialize(pending);
        pending.ForEach(PunManager.instance.ItemSpawnApply);
    }

    /// <summary>A cart with its walls, and each bought item standing in front of the player.</summary>
    public static void LoadLevel()
    {
        Load("Level");
        var cart = Part("Cart", null, new Vector3(0.8f, 0, 3), typeof(PhotonView), typeof(PhysGrabCart));
        cart.transform.localRotation = Quaternion.Euler(0, 90, 0);
        Part("In Cart", cart.transform, new Vector3(0, 0.5f, 0)).transform.localScale = new Vector3(1.2f, 0.6f, 0.7f);
        var walls = Part("Cart Wall Collider", cart.transform, default).transform;
        foreach (var side in new[] { 1, -1 })
        {
            Part("End Wall", walls, new Vector3(0.62f * side, 0.5f, 0), typeof(BoxCollider)).GetComponent<BoxCollider>().size = new Vector3(0.04f, 0.6f, 0.74f);
            Part("Side Wall", walls, new Vector3(0, 0.5f, 0.37f * side), typeof(BoxCollider)).GetComponent<BoxCollider>().size = new Vector3(1.28f, 0.6f, 0.04f);
        }
        cart.GetComponent<PhysGrabCart>().cartGrabPoint = Part("Cart Grab Point", cart.transform, new Vector3(0, 0.9f, -0.6f)).transform;
        var place = new Vector3(0, 0.8f, 1.5f);
        foreach (var (name, count) in StatsManager.instance.itemsPurchased)
            for (var copy = 0; copy < count; copy++, place.x -= 0.6f)
                Object.Instantiate(StatsManager.instance.itemDictionary[name].prefab.Prefab, place, Quaternion.identity);
    }

    static void Load(string name)
    {
        Engine.LoadScene();
        scene = name;
        var player = Part("Player", null, default, typeof(PhotonView), typeof(PlayerAvatar), typeof(PhysGrabber));
        var camera = Part("Main Camera", player.transform, new Vector3(0, 1.5f, 0), typeof(Camera), typeof(PlayerLocalCamera));
        var avatar = player.GetComponent<PlayerAvatar>();
        (avatar.isLocal, avatar.photonView, avatar.localCamera) = (true, player.GetComponent<PhotonView>(), camera.GetComponent<PlayerLocalCamera>());
        avatar.photonView.OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
        (GameDirector.instance.PlayerList, GameDirector.instance.MainCamera) = ([avatar], camera.GetComponent<Camera>());
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        Cursor.lockState = CursorLockMode.Locked;
    }

    static AudioClip Silence(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);

    static GameObject Box(GameObject part, Vector3 size)
    {
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = part.name, bounds = new Bounds(Vector3.zero, size) };
        part.AddComponent<MeshRenderer>().sharedMaterials = [new Material { name = "Blank" }];
        return part;
    }

    static GameObject Part(string name, Transform parent, Vector3 position, params Type[] components)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        foreach (var type in components) part.AddComponent(type);
        return part;
    }
}
