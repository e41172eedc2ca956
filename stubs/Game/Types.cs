// Stand-in for the game's own types (global namespace): the members that the plugin, the stand-in
// content and the host call. Methods that the plugin patches are kept from inlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public enum InputKey { Interact, Use }

public static class SemiFunc
{
    public enum itemType { item_upgrade, melee }
    public enum itemVolume { small, item_1 }
    public enum itemSecretShopType { none, Not_Secret }

    /// <summary>Stand-in only: the keys the host presses for one frame.</summary>
    public static readonly HashSet<InputKey> down = new();

    public static bool InputDown(InputKey key) => down.Contains(key);
    public static PlayerAvatar PlayerAvatarLocal() => GameDirector.instance.PlayerList.FirstOrDefault(player => player.isLocal);
    public static bool RunIsShop() => Game.scene == "Shop";
    public static bool RunIsLevel() => Game.scene == "Level";
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static void UIFocusText(string message, Color color, Color flashColor, float time) => Console.WriteLine($"[UI] {message}");
    public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly) =>
        Console.WriteLine(FormattableString.Invariant($"[Enemies] investigating {position} within {range} m"));
}

public class PrefabRef
{
    public GameObject Prefab;
}

public class Value : ScriptableObject
{
    public float valueMin, valueMax;
}

public class Item : ScriptableObject
{
    public string itemName, itemNameLocalized, description;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public int maxAmount, maxAmountInShop, minPlayerCount;
    public bool maxPurchase, physicalItem;
    public Value value;
    public PrefabRef prefab;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new();
    public Dictionary<string, int> itemsPurchased = new();
    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunStartStats() => itemsPurchased.Clear();
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;
    internal bool shopItem, blockExtraction;
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState, playSound = true, autoTurnOffWhenEquipped = true;
    public UnityEvent onToggle = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleItem(bool toggle) => toggleState = toggle;

    /// <summary>While the local player holds the item, Interact toggles it.</summary>
    void Update()
    {
        if (GetComponent<PhysGrabObject>().grabbedLocal && SemiFunc.InputDown(InputKey.Interact)) ToggleItem(!toggleState);
    }
}

public class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemVolume itemVolume;
    public SemiFunc.itemSecretShopType itemSecretShopType;
}

public class ItemMelee : MonoBehaviour { }
public class HurtCollider : MonoBehaviour { }
public class PhysGrabObjectCollider : MonoBehaviour { }

public class PhysGrabCart : MonoBehaviour
{
    public Transform cartGrabPoint;
}

public class ExtractionPoint : MonoBehaviour
{
    internal bool isShop;
    public Transform surplusSpawnTransform;
}

public class ShopRadio : MonoBehaviour
{
    public AudioSource musicSource;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => musicSource.Play();
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    void Awake() => instance = this;

    /// <summary>Stocks the shop's own items on free volumes; with no list each spawn is applied at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopInitialize(List<PunManager.ItemSpawn> pending)
    {
        var free = new Queue<ItemVolume>(FindObjectsByType<ItemVolume>(FindObjectsSortMode.None)
            .Where(volume => volume.itemSecretShopType == SemiFunc.itemSecretShopType.none && !volume.GetComponentInParent<ItemAttributes>()));
        foreach (var item in StatsManager.instance.itemDictionary.Values)
            for (var count = 0; count < item.maxAmountInShop && free.TryDequeue(out var volume); count++)
            {
                var spawn = new PunManager.ItemSpawn { prefab = item.prefab, position = volume.transform.position, rotation = volume.transform.rotation };
                if (pending == null) PunManager.instance.ItemSpawnApply(spawn);
                else pending.Add(spawn);
            }
    }
}

public class PunManager : MonoBehaviour
{
    public class ItemSpawn
    {
        public PrefabRef prefab;
        public Vector3 position;
        public Quaternion rotation;
    }

    public static PunManager instance;
    void Awake() => instance = this;

    public void ItemSpawnApply(ItemSpawn spawn) =>
        Instantiate(spawn.prefab.Prefab, spawn.position, spawn.rotation).GetComponent<ItemAttributes>().shopItem = true;
}

public class PhysGrabObject : MonoBehaviour, IPunObservable
{
    public bool grabbed, grabbedLocal, ignoreGrabPointCentering = true;
    public List<PhysGrabber> playerGrabbing = new();
    public Rigidbody rb;
    float grabDisabledUntil, kinematicUntil;
    internal bool GrabDisabled => Time.time < grabDisabledUntil;
    void Awake() => rb = GetComponent<Rigidbody>();
    public void OverrideGrabDisable(float time) => grabDisabledUntil = Time.time + time;

    public void OverrideKinematic(float time)
    {
        kinematicUntil = Time.time + time;
        rb.isKinematic = true;
    }

    /// <summary>The overrides lapse unless they are renewed.</summary>
    void Update()
    {
        if (kinematicUntil > 0 && Time.time >= kinematicUntil) (kinematicUntil, rb.isKinematic) = (0, false);
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public float breakSpeed = 5f;

    void OnCollisionEnter(Collision collision)
    {
        if (collision.relativeVelocity.magnitude >= breakSpeed) Break();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break() => Console.WriteLine($"[Game] {name} breaks on a hard hit");
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public float grabRange = 4f;
    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GrabInputActiveGet(bool held, bool pressed) => grabbed ? held : pressed;

    /// <summary>Grabs what the camera aims at within reach when grab input starts, and lets go when it ends.</summary>
    void Update()
    {
        var button = Mouse.current.leftButton;
        if (grabbed == GrabInputActiveGet(button.isPressed, button.wasPressedThisFrame)) return;
        var target = grabbedPhysGrabObject;
        if (!grabbed)
        {
            var view = GameDirector.instance.MainCamera.transform;
            var hits = new RaycastHit[16];
            var count = Physics.RaycastNonAlloc(view.position, view.forward, hits, grabRange, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            target = count == 0 ? null : hits.Take(count).MinBy(hit => hit.distance).collider.GetComponentInParent<PhysGrabObject>();
            if (!target || target.GrabDisabled) return;
        }
        target.grabbed = target.grabbedLocal = grabbed = !grabbed;
        if (grabbed) target.playerGrabbing.Add(this);
        else target.playerGrabbing.Remove(this);
        grabbedPhysGrabObject = grabbed ? target : null;
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }

    public static GameDirector instance;
    public gameState currentState;
    public Camera MainCamera;
    public List<PlayerAvatar> PlayerList = new();
    void Awake() => instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
    public PhotonView photonView;
    public PlayerLocalCamera localCamera;
}

public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public class MissionUI : MonoBehaviour
{
    public static MissionUI instance;
    void Awake() => instance = this;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;
    void Awake() => instance = this;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    void Awake() => instance = this;
}
