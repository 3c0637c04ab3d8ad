// Stand-in for Photon PUN 2: one local player, a room that can be joined and left, and RPCs that
// run on the local view's scripts, with the room's buffer of AllBuffered calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

[AttributeUsage(AttributeTargets.Method)]
public sealed class PunRPC : Attribute { }

public struct PhotonMessageInfo { }

public enum RpcTarget { All, AllBuffered }

public static class PhotonNetwork
{
    private static readonly List<(int view, string method, int actor, object[] parameters)> buffered = new();

    public static Player LocalPlayer { get; } = new(1);
    public static bool InRoom { get; private set; }
    public static bool OfflineMode { get; set; }

    /// <summary>Host: the calls the room keeps for players who join later, oldest first.</summary>
    public static IReadOnlyList<(int view, string method, int actor, object[] parameters)> BufferedRPCs => buffered;

    /// <summary>Host: the local player creates a room and is in it.</summary>
    public static bool CreateRoom(string roomName) => InRoom = true;

    public static bool LeaveRoom()
    {
        buffered.Clear();
        InRoom = false;
        return true;
    }

    /// <summary>Drops the room's buffered calls of that view and method by those players.</summary>
    public static bool RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null)
    {
        if (!InRoom) return false;
        buffered.RemoveAll(call => (viewId == 0 || call.view == viewId) && (methodName == null || call.method == methodName) &&
            (callersActorNumbers == null || callersActorNumbers.Contains(call.actor)));
        return true;
    }

    internal static void Buffer(int view, string method, object[] parameters) => buffered.Add((view, method, LocalPlayer.ActorNumber, parameters));
}

public sealed class PhotonView : MonoBehaviour
{
    public int ViewID { get; set; }
    public Player Owner { get; set; }
    public bool IsMine => Owner == PhotonNetwork.LocalPlayer;

    /// <summary>Runs the [PunRPC] method on this object's scripts; AllBuffered also keeps the call in the room.</summary>
    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        if (target == RpcTarget.AllBuffered) PhotonNetwork.Buffer(ViewID, methodName, parameters);
        // The first [PunRPC] method of that name on each script that takes these values, or these and a PhotonMessageInfo.
        bool Takes(ParameterInfo[] wanted, bool withInfo) =>
            wanted.Length == parameters.Length + (withInfo ? 1 : 0) && (!withInfo || wanted[parameters.Length].ParameterType == typeof(PhotonMessageInfo));
        foreach (MonoBehaviour script in GetComponents<MonoBehaviour>())
            foreach (MethodInfo method in script.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name != methodName || !method.IsDefined(typeof(PunRPC))) continue;
                bool withInfo = Takes(method.GetParameters(), true);
                if (!withInfo && !Takes(method.GetParameters(), false)) continue;
                method.Invoke(script, withInfo ? parameters.Append(new PhotonMessageInfo()).ToArray() : parameters);
                break;
            }
    }
}
