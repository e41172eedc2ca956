/*
 * Plays a networked portable radio: the master client (or a single player) owns playing state,
 * volume, track, start time and cart mount, and broadcasts them as one snapshot RPC that every
 * client applies. Other clients send actions to the master, which checks the sender is near,
 * applies the action and republishes. Playback position comes from a shared clock, so all
 * listeners hear the same part of the track. On the master, the radio snaps onto a nearby cart
 * after being released. Hard impacts skip to the next track.
 */
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace IxviZo;

/// <summary>
/// Other code reads the constants Toggle, Quieter and Louder as action codes, for example from
/// VolumeEdge and Request.
/// </summary>
internal sealed class RadioPlayback : MonoBehaviourPunCallbacks
{
    internal const float Reach = 3.5f;
    internal const int Toggle = 0;
    internal const int Quieter = -1;
    internal const int Louder = 1;
    private const float PlayerRangeMultiplier = 1.5f;
    private const string StateRPC = "IxviZoState";
    private const string SyncRPC = "IxviZoRequestState";
    private ItemToggle toggle;
    private ItemAttributes attributes;
    private AudioSource speaker;
    private RadioGlow glow;
    private PhysGrabObject grab;
    private BoxCollider radioCollider;
    private PhysGrabCart cart;
    /// <summary>
    /// The mount pose is local to the cart's transform, and FollowCart reapplies it every
    /// LateUpdate.
    /// </summary>
    private Vector3 mountPoint;
    private Quaternion mountRotation = Quaternion.identity;
    /// <summary>
    /// The cart's PhotonView ID, or 0 when not mounted or offline; offline, Mounted depends on the
    /// cart reference alone.
    /// </summary>
    private int mountView;
    /// <summary>
    /// The mount state last passed to SetMounted; it lets LateUpdate and SetMounted undo a mount
    /// once Mounted turns false.
    /// </summary>
    private bool mountApplied;
    private bool previousBlock;
    private float waitForCartUntil;
    private bool wasHeld;
    private float mountRetryUntil;
    private float nextMountSearch;
    internal bool Mounted => cart || mountView != 0;
    internal bool GrabbedLocally => grab && grab.grabbedLocal;

    /// <summary>
    /// Inside a room every client reads the same Photon server time, so startedAt means the same
    /// moment to all of them.
    /// </summary>
    private static double Clock => PhotonNetwork.InRoom
        ? PhotonNetwork.Time
        : Time.timeAsDouble;
    private bool playing;
    private int volume;
    private string track = string.Empty;
    private double startedAt;
    /// <summary>
    /// It starts at -1 so the first RefreshAudio that has a clip always seeks and plays.
    /// </summary>
    private double playedSince = -1d;
    /// <summary>
    /// The master counts revisions up on each Publish; clients keep the highest revision seen from
    /// the current master and drop older snapshots.
    /// </summary>
    private int stateRevision;
    private int stateSender;
    private float nextImpact;
    private float nextNoise;
    private int lastInteractFrame = -1;
    private static readonly FieldInfo BlockExtraction = AccessTools.Field(typeof(ItemAttributes), "blockExtraction");

    private void Awake()
    {
        toggle = GetComponent<ItemToggle>();
        attributes = GetComponent<ItemAttributes>();
        grab = GetComponent<PhysGrabObject>();
        radioCollider = transform.Find("Radio grab bounds").GetComponent<BoxCollider>();
        speaker = GetComponents<AudioSource>().First(source => source.enabled);
        glow = GetComponent<RadioGlow>();
        volume = Plugin.Volume.Value;
    }

    private void Start()
    {
        grab.rb.ResetCenterOfMass();
        grab.rb.ResetInertiaTensor();
        if (!PhotonNetwork.InRoom)
            return;
        photonView.RefreshRpcMonoBehaviourCache();
        if (PhotonNetwork.IsMasterClient)
            Publish();
        else
            RequestState();
    }

    public override void OnMasterClientSwitched(Player newMasterClient)
    {
        if (newMasterClient.IsLocal)
            Publish();
        else
            RequestState();
    }

    /// <summary>
    /// Maps a hit on the radio to an action. A hit in the outer band of either side changes volume;
    /// anything else toggles. With size.x 1 the band starts 0.38 from the centre. A local hit x of
    /// -0.45 with a positive `across` gives side -0.45, which is Quieter; the same hit seen from
    /// behind flips the sign and gives Louder.
    /// </summary>
    internal int VolumeEdge(RaycastHit hit, Vector3 viewRight)
    {
        if (!playing && !Mounted || hit.collider != radioCollider)
            return Toggle;
        Transform t = radioCollider.transform;
        float across = Vector3.Dot(viewRight, t.right);
        // When the player looks along the radio's side, left and right are unclear, so the hit
        // counts as a toggle.
        if (Mathf.Abs(across) < 0.4f)
            return Toggle;
        float side = (t.InverseTransformPoint(hit.point).x - radioCollider.center.x) * Mathf.Sign(across);
        float edge = radioCollider.size.x * 0.38f;
        if (side < -edge)
            return Quieter;
        return side > edge ? Louder : Toggle;
    }

    internal void Request(int action)
    {
        if (action == Toggle)
        {
            // This keeps a toggle to one per frame, so two interaction paths in the same frame
            // can't switch the radio on and then off again.
            if (lastInteractFrame == Time.frameCount)
                return;
            lastInteractFrame = Time.frameCount;
        }
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
            ApplyAction(action, null);
        else if (photonView.ViewID != 0)
            photonView.RPC(nameof(IxviZoAction), RpcTarget.MasterClient, action);
    }

    [PunRPC]
    private void IxviZoAction(int action, PhotonMessageInfo info)
    {
        if (!PhotonNetwork.IsMasterClient || info.Sender == null || !GameDirector.instance)
            return;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            if (player && player.photonView && player.photonView.OwnerActorNr == info.Sender.ActorNumber)
            {
                // Only the first avatar owned by the sender is checked, and the action is applied
                // only if that avatar is within 5 units (25 squared).
                if ((player.transform.position - transform.position).sqrMagnitude <= 25f)
                    ApplyAction(action, info.Sender);
                break;
            }
    }

    private void ApplyAction(int action, Player requester)
    {
        if (action == Toggle)
        {
            // While mounted, toggling takes the radio off the cart and leaves playback as it is.
            if (Mounted)
            {
                Detach();
                return;
            }
            playing = !playing;
            if (playing && track.Length == 0)
                track = RadioMusic.FirstTrack;
            // Both switching on and switching off reset the start time, so the next play begins at
            // the start of the track.
            startedAt = Clock;
        }
        else if (action == Quieter || action == Louder)
        {
            if (!playing && !Mounted)
                return;
            int level = Mathf.Clamp(volume + action, 0, 10);
            // The requester sees the clamped level even when it doesn't change. At 10, Louder
            // shows 10/10 and returns before Publish.
            if (requester == null)
                ShowVolume(level);
            else
                photonView.RPC(nameof(IxviZoVolume), requester, level);
            if (volume == level)
                return;
            volume = level;
        }
        else
        {
            return;
        }
        RefreshAudio();
        Publish();
    }

    [PunRPC]
    private void IxviZoVolume(int level, PhotonMessageInfo info)
    {
        if (FromMaster(info))
            ShowVolume(level);
    }

    private static void ShowVolume(int level)
    {
        string text = "Głośność radia " + Mathf.Clamp(level, 0, 10) + "/10";
        Plugin.Instance.LogDebug(text);
        if (MissionUI.instance)
            SemiFunc.UIFocusText(text, new Color(1f, 0.83f, 0.45f), Color.black, 1.2f);
    }

    private void Publish()
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || photonView.ViewID == 0)
            return;
        stateRevision++;
        // Removing the earlier buffered snapshot means late joiners receive only the newest one.
        // AllBuffered also runs the RPC on the master, which accepts it because it is the sender.
        PhotonNetwork.RemoveBufferedRPCs(photonView.ViewID, StateRPC);
        photonView.RPC(StateRPC, RpcTarget.AllBuffered, Snapshot());
    }

    /// <summary>
    /// The element order must match the parameters of IxviZoState.
    /// </summary>
    private object[] Snapshot()
    {
        return new object[]
        {
            stateRevision, playing, volume, track, startedAt,
            mountView, mountPoint, mountRotation
        };
    }

    private void RequestState()
    {
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && photonView.ViewID != 0)
            photonView.RPC(SyncRPC, RpcTarget.MasterClient);
    }

    [PunRPC]
    private void IxviZoRequestState(PhotonMessageInfo info)
    {
        if (PhotonNetwork.IsMasterClient && info.Sender != null && photonView.ViewID != 0)
            photonView.RPC(StateRPC, info.Sender, Snapshot());
    }

    private static bool FromMaster(PhotonMessageInfo info)
    {
        Player master = PhotonNetwork.MasterClient;
        return info.Sender != null && master != null && info.Sender.ActorNumber == master.ActorNumber;
    }

    [PunRPC]
    private void IxviZoState(int revision, bool enabled, int level, string song,
        double start, int cartView, Vector3 point, Quaternion rotation, PhotonMessageInfo info)
    {
        if (!FromMaster(info))
            return;
        int sender = info.Sender.ActorNumber;
        // A new master starts a fresh revision sequence, so revisions are compared only while the
        // sender stays the same.
        if (stateSender == sender && revision <= stateRevision)
            return;
        stateSender = sender;
        stateRevision = revision;
        playing = enabled;
        volume = Mathf.Clamp(level, 0, 10);
        track = song ?? string.Empty;
        startedAt = start;
        // A different cart ID drops the cached cart so LateUpdate resolves the new one from the
        // view ID.
        if (mountView != cartView)
            cart = null;
        mountView = cartView;
        mountPoint = point;
        mountRotation = rotation;
        if (mountView != 0 && !cart)
            waitForCartUntil = Time.unscaledTime + 3f;
        SetMounted(Mounted);
        RefreshAudio();
    }

    private void RefreshAudio()
    {
        toggle.toggleState = playing;
        AudioClip clip = playing ? RadioMusic.GetTrack(track) : null;
        glow.SetPlaying(clip != null);
        if (!clip)
        {
            speaker.Stop();
            speaker.clip = null;
            return;
        }
        if (AudioManager.instance)
            speaker.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        // The curve makes low settings quieter. Level 5 gives 0.5^1.55, about 0.34.
        speaker.volume = Mathf.Pow(volume / 10f, 1.55f);
        speaker.minDistance = 2.25f;
        // Range grows with volume. Level 0 gives 3 × 1.5 = 4.5, level 5 gives 8.5 × 1.5 = 12.75
        // and level 10 gives 21 units.
        speaker.maxDistance = Mathf.Lerp(3f, 14f, volume / 10f) * PlayerRangeMultiplier;
        // Playback restarts only when the clip changed, playback stopped or a new start time
        // arrived, so calling this every frame does not keep seeking.
        if (speaker.clip != clip || !speaker.isPlaying || startedAt != playedSince)
        {
            playedSince = startedAt;
            speaker.clip = clip;
            double positionSeconds = Clock - startedAt;
            // PhotonNetwork.Time wraps at 2^32 milliseconds. If startedAt is 4294960 and Clock is
            // 10 after the wrap, -4294950 plus 4294967.296 gives 17.296 elapsed seconds.
            if (positionSeconds < -2147483d)
                positionSeconds += 4294967.296d;
            // The position is clamped at 0 for a start time slightly in the future, and wrapped by
            // clip length so playback loops in step.
            speaker.time = (float)(System.Math.Max(0d, positionSeconds) % clip.length);
            speaker.Play();
        }
    }

    private void Update()
    {
        bool master = SemiFunc.IsMasterClientOrSingleplayer();
        // The master fills in the first track once one is available, for a radio switched on while
        // no track was known.
        if (master && playing && track.Length == 0 && RadioMusic.FirstTrack.Length != 0)
        {
            track = RadioMusic.FirstTrack;
            Publish();
        }
        // This retries audio on any client whose clip doesn't yet match the track, for example
        // when GetTrack gave nothing earlier.
        if (playing && speaker.clip != RadioMusic.GetTrack(track))
            RefreshAudio();
        if (!master)
            return;
        bool held = grab.grabbed || grab.grabbedLocal || grab.playerGrabbing != null && grab.playerGrabbing.Count > 0;
        if (held)
            mountRetryUntil = 0f;
        else if (wasHeld && !Mounted)
        {
            mountRetryUntil = Time.time + 0.45f;
            nextMountSearch = Time.time;
        }
        wasHeld = held;
        if (!Mounted && Time.time < mountRetryUntil && Time.time >= nextMountSearch)
        {
            nextMountSearch = Time.time + 0.1f;
            TryMount();
        }
        // While audible in a level, the radio draws enemies to investigate its position every 2
        // seconds.
        if (playing && speaker.isPlaying && EnemyDirector.instance && SemiFunc.RunIsLevel() && Time.time >= nextNoise)
        {
            nextNoise = Time.time + 2f;
            SemiFunc.EnemyInvestigate(transform.position, 1.6f, false);
        }
    }

    private void TryMount()
    {
        Vector3 bestPoint = Vector3.zero;
        Quaternion bestRotation = Quaternion.identity;
        PhysGrabCart best = null;
        PhotonView bestView = null;
        // Candidates are compared by squared distance, so only slots within 0.9 units count.
        float bestDistance = 0.9f * 0.9f;
        float halfWidth = radioCollider.size.x * transform.lossyScale.x * 0.5f;
        float halfDepth = radioCollider.size.z * transform.lossyScale.z * 0.5f;
        foreach (PhysGrabCart candidate in FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None))
        {
            if (!RadioCartSlot.TryGet(candidate, transform.position, halfWidth, halfDepth, out Vector3 point, out Quaternion rotation))
                continue;
            float distance = (candidate.transform.TransformPoint(point) - transform.position).sqrMagnitude;
            if (distance > bestDistance || IsOccupied(candidate))
                continue;
            PhotonView view = candidate.GetComponentInParent<PhotonView>();
            // In a room, a cart without a view ID can't be sent to clients, so it is skipped.
            if (PhotonNetwork.InRoom && (!view || view.ViewID == 0))
                continue;
            bestDistance = distance;
            best = candidate;
            bestView = view;
            bestPoint = point;
            bestRotation = rotation;
        }
        if (!best)
            return;
        cart = best;
        mountView = PhotonNetwork.InRoom ? bestView.ViewID : 0;
        mountPoint = bestPoint;
        mountRotation = bestRotation;
        waitForCartUntil = 0f;
        mountRetryUntil = 0f;
        SetMounted(true);
        FollowCart();
        Publish();
        Plugin.Instance.LogInfo("Mounted portable radio on " + cart.name + ".");
    }

    /// <summary>
    /// This scans every radio, so a cart holds at most one mounted radio.
    /// </summary>
    private bool IsOccupied(PhysGrabCart candidate)
    {
        foreach (RadioPlayback other in FindObjectsByType<RadioPlayback>(FindObjectsSortMode.None))
            if (other != this && other.cart == candidate)
                return true;
        return false;
    }

    private void LateUpdate()
    {
        if (!Mounted && !mountApplied)
            return;
        // Clients receive only the view ID and resolve the cart lazily, because the view may not
        // exist yet when the snapshot arrives.
        if (!cart && mountView != 0)
        {
            PhotonView view = PhotonView.Find(mountView);
            if (view)
                cart = view.GetComponentInChildren<PhysGrabCart>();
        }
        if (cart)
        {
            FollowCart();
            return;
        }
        // Only the master detaches, and its Publish then clears the mount for everyone.
        if (Time.unscaledTime >= waitForCartUntil && SemiFunc.IsMasterClientOrSingleplayer())
            Detach();
    }

    private void FollowCart()
    {
        // The 0.2 s overrides are renewed each frame while following, so they lapse shortly after
        // the radio stops following the cart.
        grab.OverrideGrabDisable(0.2f);
        if (grab.rb && SemiFunc.IsMasterClientOrSingleplayer())
            grab.OverrideKinematic(0.2f);
        transform.SetPositionAndRotation(
            cart.transform.TransformPoint(mountPoint),
            cart.transform.rotation * mountRotation);
    }

    /// <summary>
    /// The early return keeps previousBlock from being overwritten by the forced true value when
    /// the same state is applied twice.
    /// </summary>
    private void SetMounted(bool mounted)
    {
        if (mountApplied == mounted)
            return;
        mountApplied = mounted;
        // A trigger collider keeps the radio from pushing against the cart it sits on.
        radioCollider.isTrigger = mounted;
        if (BlockExtraction == null)
            return;
        if (mounted)
        {
            previousBlock = (bool)BlockExtraction.GetValue(attributes);
            BlockExtraction.SetValue(attributes, true);
        }
        else
        {
            BlockExtraction.SetValue(attributes, previousBlock);
        }
    }

    private void Detach()
    {
        if (cart)
            transform.position += cart.transform.rotation * mountRotation * Vector3.forward * 0.14f;
        cart = null;
        mountView = 0;
        waitForCartUntil = 0f;
        mountRetryUntil = 0f;
        SetMounted(false);
        // The impact cooldown stops the drop after detaching from skipping a track.
        nextImpact = Time.time + 0.35f;
        Publish();
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.Break))]
    internal static class ChangeTrackOnImpact
    {
        /// <summary>
        /// Runs after Break on the radio's impact detector and skips the track on the master,
        /// unless mounted or still in cooldown.
        /// </summary>
        private static void Postfix(PhysGrabObjectImpactDetector __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;
            RadioPlayback radio = __instance.GetComponentInParent<RadioPlayback>();
            if (!radio || radio.Mounted || Time.time < radio.nextImpact)
                return;
            radio.AdvanceTrack();
        }
    }
    private void OnCollisionEnter(Collision collision)
    {
        if (Mounted || !SemiFunc.IsMasterClientOrSingleplayer() || Time.time < nextImpact || collision.contactCount == 0)
            return;
        ContactPoint contact = collision.GetContact(0);
        // Only the velocity along the contact normal counts, so a slide along a surface doesn't
        // change the track.
        if (Mathf.Abs(Vector3.Dot(collision.relativeVelocity, contact.normal)) >= 2.2f)
            AdvanceTrack();
    }

    private void AdvanceTrack()
    {
        string next = RadioMusic.NextTrack(track);
        // If NextTrack returns the current track (for example with one track), nothing changes and
        // no cooldown starts.
        if (next == track)
            return;
        nextImpact = Time.time + 0.35f;
        track = next;
        // A fresh start time makes every client start the new track at its beginning.
        startedAt = Clock;
        RefreshAudio();
        Publish();
    }
}
