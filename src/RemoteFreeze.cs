/*
 * Shares freeze state between players through network metadata under one key, and mirrors other
 * players' freezes on their rigs locally. Publish writes the local state. Update scans remote
 * players, feeds each value to that player's RemoteFreezeLease and captures, renews or releases a
 * remote PoseLock to match, and HoldFixed reapplies every held remote pose. Per-player state lives
 * in Peer entries, which are dropped once a player no longer passes the scan filters.
 */
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Metadata;
using MelonLoader;
using UnityEngine;

namespace CoilHead;

internal sealed class RemoteFreeze
{
    private const string Key = "MannequinMod.Pose.v1";
    private readonly Dictionary<NetworkPlayer, Peer> _peers = [];
    /// <summary>
    /// _seen collects players that passed this scan's filters, and _remove holds the rest for
    /// deletion after the loop, since the dictionary can't change while it is enumerated.
    /// </summary>
    private readonly HashSet<NetworkPlayer> _seen = [];
    private readonly List<NetworkPlayer> _remove = [];
    /// <summary>
    /// _token identifies one freeze; _sent is the last value written, used to skip identical writes
    /// and to know whether the key needs removing.
    /// </summary>
    private string _token = "", _sent = "";
    private long _sequence;
    private bool _wasFrozen;
    private double _nextSend;

    internal void Publish(bool enabled, bool frozen, int duration = 20)
    {
        NetworkMetadata? metadata = LocalPlayer.Metadata?.Metadata;
        if (metadata == null) return;
        double now = Time.realtimeSinceStartupAsDouble;
        // When disabled or offline, the key is removed only if something was written, and the
        // freeze is forgotten so the next one gets a new token.
        if (!enabled || !NetworkInfo.HasServer)
        {
            if (_sent.Length > 0 && metadata.TryRemoveMetadata(Key)) _sent = "";
            _wasFrozen = false;
            return;
        }
        // A new freeze gets a fresh token and restarts the sequence, and a zero next-send time
        // lets its first write go out at once.
        if (frozen && !_wasFrozen)
        {
            _token = Guid.NewGuid().ToString("N");
            _sequence = 0L;
            _nextSend = 0.0;
        }
        // While frozen, writes are spaced 0.4 s apart and each carries the next sequence number so
        // peers see a renewal, such as F|token|3|20.
        if (frozen && _wasFrozen && now < _nextSend) return;
        string text = frozen
            ? $"F|{_token}|{++_sequence}|{Math.Clamp(duration, 1, 120)}"
            : "R";
        // A failed write leaves _sent and _nextSend unchanged, so the next call tries again; an
        // unchanged R isn't rewritten.
        if (text != _sent && metadata.TrySetMetadata(Key, text))
        {
            _sent = text; _nextSend = now + .4;
        }
        _wasFrozen = frozen;
    }

    internal void Update(RigManager? localRig = null)
    {
        // Without a server every remote lock is stopped and forgotten.
        if (!NetworkInfo.HasServer) { ResetPeers(); return; }
        _seen.Clear();
        double now = Time.realtimeSinceStartupAsDouble;
        foreach (NetworkPlayer player in NetworkPlayer.Players)
        {
            try
            {
                // Players skipped here are not marked seen, so their Peer is retired after the
                // loop.
                if (player.PlayerID == null || player.PlayerID.IsMe || !player.PlayerID.IsValid || !player.HasRig || player.ForceHide) continue;
                RigManager? rig = player.RigRefs?.RigManager;
                if (rig == null || rig == localRig || rig.avatar == null || (rig.health != null && rig.health.curr_Health <= 0)) continue;
                var metadata = player.PlayerID.Metadata?.Metadata;
                // Marked seen before the key check, so a player who stops publishing keeps its
                // Peer but has its lock stopped.
                _seen.Add(player);
                if (metadata == null || !metadata.TryGetMetadata(Key, out string? v) ||
                    (v != "R" && !v.StartsWith("F|", StringComparison.Ordinal)))
                {
                    if (_peers.TryGetValue(player, out var cleanup))
                    {
                        cleanup.Lease.Observe(null, now);
                        cleanup.Pose.StopTracking();
                    }
                    continue;
                }
                if (!_peers.TryGetValue(player, out var peer)) _peers[player] = peer = new();
                var avatar = rig.avatar.transform;
                // A swapped rig or avatar invalidates the snapshot, so the lease ends and tracking
                // stops before the new rig is tracked.
                if (peer.Rig != rig || peer.Avatar != avatar)
                {
                    if (peer.Rig != null) peer.Lease.Observe(null, now);
                    peer.Pose.StopTracking();
                    peer.Rig = rig; peer.Avatar = avatar;
                }
                peer.Pose.Track(rig);
                // A new hold takes the duration from the lease, and every true result extends the
                // local 0.35 s lease.
                if (peer.Lease.Observe(v, now))
                {
                    if (!peer.Pose.Active) peer.Pose.Capture(rig, peer.Lease.Duration);
                    peer.Pose.Renew();
                }
                else peer.Pose.Release();
            }
            catch (Exception ex)
            {
                // Any failure for this player ends its lease and stops its lock, and the warning
                // is logged once per peer.
                if (_peers.TryGetValue(player, out var failed))
                {
                    failed.Lease.Observe(null, now);
                    failed.Pose.StopTracking();
                    if (!failed.Warned) { failed.Warned = true; MelonLogger.Warning("Coil Head remote pose released: " + ex.Message); }
                }
            }
        }
        // Players not seen this scan are retired and removed.
        _remove.Clear();
        foreach (var peer in _peers) if (!_seen.Contains(peer.Key)) _remove.Add(peer.Key);
        foreach (var player in _remove) { Retire(_peers[player].Pose); _peers.Remove(player); }
    }

    private void Retire(PoseLock pose) => pose.StopTracking();
    /// <summary>
    /// Reapplies each held remote body pose; a lock that throws has its lease ended and is
    /// released.
    /// </summary>
    internal void HoldFixed()
    {
        foreach (var peer in _peers.Values)
            try { peer.Pose.Hold(); }
            catch { peer.Lease.Observe(null, Time.realtimeSinceStartupAsDouble); peer.Pose.Release(); }
    }
    internal void ResetPeers()
    {
        foreach (var peer in _peers.Values) Retire(peer.Pose);
        _peers.Clear();
    }

    private sealed class Peer
    {
        internal RigManager? Rig;
        internal Transform? Avatar;
        internal bool Warned;
        internal readonly RemoteFreezeLease Lease = new();
        /// <summary>
        /// As a remote lock it keeps no skeleton or RigPose and never becomes PoseLock.Current.
        /// </summary>
        internal readonly PoseLock Pose = new(warning: m => MelonLogger.Warning(m), localOwner: false);
    }
}

/// <summary>
/// Reads a peer's published freeze, "F|token|sequence|duration" or "R". A new token starts a
/// lease and a higher sequence renews it; a lease not renewed within 0.75 s (a frozen peer writes
/// every 0.4 s) lapses.
/// </summary>
internal sealed class RemoteFreezeLease
{
    private const double Renewal = .75;
    private string? _token;
    private long _sequence;
    /// <summary>
    /// Negative infinity means there is no live lease.
    /// </summary>
    private double _until = double.NegativeInfinity;
    internal int Duration { get; private set; } = 20;

    internal bool Observe(string? value, double now)
    {
        // Null, "R" or a malformed value ends the lease. The token and sequence are kept, so the
        // same write can't start it again.
        if (value?.Split('|') is not ["F", { Length: > 0 } token, var sequenceText, var durationText] ||
            !long.TryParse(sequenceText, out long sequence) || !int.TryParse(durationText, out int duration))
        {
            _until = double.NegativeInfinity; return false;
        }
        // A different token starts a new lease with its own duration, and its sequence is accepted
        // whatever the number.
        if (token != _token) { _token = token; Duration = duration; }
        else if (sequence <= _sequence) return now <= _until;
        _sequence = sequence; _until = now + Renewal;
        return true;
    }
}
