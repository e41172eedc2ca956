// Stand-in for Photon PUN: offline unless the host joins the stand-in room as master or as a client.
// An RPC whose targets take in the local player runs at once with the local player as sender,
// AllBuffered ones stay in the room's buffer, and those for other players go to Sent for the host to
// read. The host delivers other players' RPCs with PhotonView.Receive and switches the master.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Pun;

public enum RpcTarget { MasterClient, AllBuffered }

[AttributeUsage(AttributeTargets.Method)]
public sealed class PunRPC : Attribute { }

public interface IPunObservable { }

public struct PhotonMessageInfo(Player sender)
{
    public Player Sender => sender;
}

/// <summary>Stand-in only: an RPC as it left this client, for a target or one player.</summary>
public sealed record Rpc(int ViewID, string Method, object Target, object[] Parameters);

public static class PhotonNetwork
{
    public static bool InRoom { get; private set; }
    public static Player LocalPlayer { get; private set; } = new(1);
    public static Player MasterClient { get; private set; }
    public static bool IsMasterClient => InRoom && MasterClient.ActorNumber == LocalPlayer.ActorNumber;
    public static readonly List<Rpc> Sent = new(), Buffered = new();

    /// <summary>Stand-in only: the room's clock less this machine's.</summary>
    public static double TimeOffset;

    /// <summary>The room's time in seconds, which wraps after 2^32 milliseconds.</summary>
    public static double Time => (ulong)((UnityEngine.Time.timeAsDouble + TimeOffset) * 1000) % 4294967296UL / 1000d;

    static int lastViewID;

    /// <summary>Stand-in only: the views already in the scene get their IDs.</summary>
    public static void JoinRoom(Player local, Player master)
    {
        (InRoom, LocalPlayer, MasterClient) = (true, local, master);
        foreach (var view in Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None)) view.AssignID();
    }

    public static void LeaveRoom()
    {
        (InRoom, LocalPlayer, MasterClient, TimeOffset) = (false, new Player(1), null, 0);
        Sent.Clear();
        Buffered.Clear();
    }

    /// <summary>Stand-in only.</summary>
    public static void SwitchMaster(Player master)
    {
        MasterClient = master;
        foreach (var callbacks in Object.FindObjectsByType<MonoBehaviourPunCallbacks>(FindObjectsSortMode.None)) callbacks.OnMasterClientSwitched(master);
    }

    public static void RemoveBufferedRPCs(int viewId = 0, string methodName = null) => Buffered.RemoveAll(rpc => rpc.ViewID == viewId && rpc.Method == methodName);
    internal static int NextViewID() => ++lastViewID;
}

public class MonoBehaviourPunCallbacks : MonoBehaviour
{
    public PhotonView photonView => GetComponent<PhotonView>();
    public virtual void OnMasterClientSwitched(Player newMasterClient) { }
}

public sealed class PhotonView : MonoBehaviour
{
    public int ViewID, OwnerActorNr;
    public List<Component> ObservedComponents = new();
    MonoBehaviour[] rpcTargets;
    void Awake() => AssignID();

    internal void AssignID()
    {
        if (PhotonNetwork.InRoom && ViewID == 0) ViewID = PhotonNetwork.NextViewID();
    }

    public static PhotonView Find(int viewID) => Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None).FirstOrDefault(view => view.ViewID == viewID);
    public void RefreshRpcMonoBehaviourCache() => rpcTargets = GetComponents<MonoBehaviour>();

    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        var local = target == RpcTarget.AllBuffered || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
        var rpc = new Rpc(ViewID, methodName, target, parameters);
        if (target == RpcTarget.AllBuffered) PhotonNetwork.Buffered.Add(rpc);
        if (PhotonNetwork.InRoom && (target == RpcTarget.AllBuffered || !local)) PhotonNetwork.Sent.Add(rpc);
        if (local) Receive(PhotonNetwork.LocalPlayer, methodName, parameters);
    }

    public void RPC(string methodName, Player targetPlayer, params object[] parameters)
    {
        if (targetPlayer.IsLocal) Receive(targetPlayer, methodName, parameters);
        else PhotonNetwork.Sent.Add(new Rpc(ViewID, methodName, targetPlayer, parameters));
    }

    /// <summary>Runs the [PunRPC] method of that name on this object's behaviours, as sent by sender.</summary>
    public void Receive(Player sender, string methodName, params object[] parameters)
    {
        foreach (var behaviour in rpcTargets ??= GetComponents<MonoBehaviour>())
        {
            var method = behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(PunRPC)));
            var withInfo = method?.GetParameters().LastOrDefault()?.ParameterType == typeof(PhotonMessageInfo);
            method?.Invoke(behaviour, withInfo ? [.. parameters, new PhotonMessageInfo(sender)] : parameters);
        }
    }
}
