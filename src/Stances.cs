/*
 * Holds default labels for up to eight native idles and applies a chosen one to the local scout.
 * Ready is the gate checked before opening, while the wheel is open and at apply time. Apply plays
 * the idle locally when offline, outside a room or without a detected RPC. Otherwise it sends a
 * buffered RPC on the scout's own view after removing this player's earlier buffered copies.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ScoutExpressions;

internal static class Stances
{
    internal static readonly string[] Names = { "Confident", "Determined", "Focused", "Observant", "Excited", "Centered", "Hidden Hands", "Prepared" };

    /// <summary>
    /// Example: maxIdles 12 gives 8, and −3 gives 0.
    /// </summary>
    internal static int Count(Character scout) => Mathf.Clamp(scout.refs.customization.maxIdles, 0, Names.Length);

    internal static bool Ready(Character scout) =>
        scout && scout == Character.localCharacter && !scout.isBot && scout.data && !scout.data.dead && !scout.data.passedOut &&
        scout.refs != null && scout.refs.animations && scout.refs.customization && scout.refs.view && scout.refs.view.IsMine;

    internal static string Apply(Character scout, int index, IdleReceiver receiver)
    {
        // Checked again because the scout or its idle range may have changed since the wheel
        // opened.
        if (!Ready(scout) || index < 0 || index >= Count(scout))
            return "Skipped selection because the scout or idle range changed.";
        if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || receiver == IdleReceiver.Unavailable)
        {
            scout.refs.animations.SetIdle(index);
            return $"Applied idle {index} locally.";
        }

        PhotonView view = scout.refs.view;
        Player local = PhotonNetwork.LocalPlayer;
        if (local == null || view.ViewID <= 0 || view.Owner != local)
            return "Skipped selection because the local scout's network view is not ready.";
        // Clear this player's older buffered idle RPCs before buffering the new one.
        bool cleared = PhotonNetwork.RemoveBufferedRPCs(view.ViewID, IdleProtocol.Message, new[] { local.ActorNumber });
        // If removal reports failure, the RPC is sent unbuffered, so no further buffered entry is
        // added.
        RpcTarget target = cleared ? RpcTarget.AllBuffered : RpcTarget.All;
        view.RPC(IdleProtocol.Message, target, index);
        return $"Sent idle {index} on owned view {view.ViewID} ({target}, cache replacement queued={cleared}).";
    }
}
