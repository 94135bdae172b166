// Stand-in for LabFusion: the lobby flag, the player list with each player's rig references and
// received pose, player metadata, and the rig pose that Fusion reads from a skeleton to send.
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using LabFusion.Player;
using UnityEngine;

namespace LabFusion.Network
{
    public static class NetworkInfo { public static bool HasServer { get; set; } }
}

namespace LabFusion.SDK.Metadata
{
    public sealed class NetworkMetadata
    {
        public Dictionary<string, string> Values { get; } = new();
        public bool TryGetMetadata(string key, [MaybeNullWhen(false)] out string value) => Values.TryGetValue(key, out value);
        public bool TrySetMetadata(string key, string value) { Values[key] = value; return true; }
        public bool TryRemoveMetadata(string key) => Values.Remove(key);
    }
}

namespace LabFusion.Player
{
    public sealed class PlayerMetadata { public SDK.Metadata.NetworkMetadata Metadata { get; } = new(); }
    public sealed class PlayerID
    {
        public bool IsMe { get; set; }
        public bool IsValid { get; set; } = true;
        public PlayerMetadata? Metadata { get; set; } = new();
    }
    public static class LocalPlayer { public static PlayerMetadata? Metadata { get; set; } }
}

namespace LabFusion.Entities
{
    public sealed class NetworkPlayer
    {
        public static List<NetworkPlayer> Players { get; } = new();
        public PlayerID? PlayerID { get; set; }
        public RigRefs? RigRefs { get; set; }
        public bool HasRig => RigRefs?.RigManager != null;
        public bool ForceHide { get; set; }
        public RigSkeleton? RigSkeleton { get; set; }
        public RigPose RigPose { get; set; } = null!;
        public bool ReceivedPose => RigPose != null;
    }
    public sealed class RigRefs { public RigManager? RigManager { get; set; } public Transform? Headset { get; set; } }

    /// <summary>The tracked transforms of a rig: the playspace, head and hands, and the pelvis body.</summary>
    public sealed class RigSkeleton
    {
        public RigSkeleton(RigManager rig)
        {
            var physics = rig.physicsRig;
            TrackedPlayspace = rig.transform;
            Tracked = new[] { physics.m_head, physics.leftHand, physics.rightHand };
            PhysicsPelvis = physics.m_pelvis.GetComponent<Rigidbody>();
        }
        public Transform TrackedPlayspace { get; }
        public Transform?[] Tracked { get; }
        public Rigidbody PhysicsPelvis { get; }
    }
    public sealed class SerializedLocalTransform { public Vector3 position; public Quaternion rotation = Quaternion.identity; }
    public sealed class PelvisPose
    {
        public Vector3 Position, Velocity, AngularVelocity;
        public Quaternion Rotation = Quaternion.identity;
        public void CopyTo(PelvisPose other) { other.Position = Position; other.Rotation = Rotation; other.Velocity = Velocity; other.AngularVelocity = AngularVelocity; }
    }
    public struct ControllerPose { public Vector2 ThumbstickAxis; }
    public sealed class RigPose
    {
        public SerializedLocalTransform?[] TrackedPoints = new SerializedLocalTransform?[3];
        public PelvisPose PelvisPose = new();
        public ControllerPose LeftController, RightController;
        public float CrouchTarget, FeetOffset;
        public Quaternion TrackedPlayspaceExpanded = Quaternion.identity;
        /// <summary>Reads head and hands relative to the playspace, and the pelvis body. Kept out
        /// of line so that a Harmony postfix on it runs for every caller.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReadSkeleton(RigSkeleton skeleton)
        {
            var playspace = skeleton.TrackedPlayspace;
            TrackedPlayspaceExpanded = playspace.rotation;
            for (int i = 0; i < TrackedPoints.Length; i++)
                if (skeleton.Tracked[i] is { } point && point != null)
                    TrackedPoints[i] = new() { position = playspace.InverseTransformPoint(point.position), rotation = Quaternion.Inverse(playspace.rotation) * point.rotation };
            var pelvis = skeleton.PhysicsPelvis;
            PelvisPose = new() { Position = pelvis.position, Rotation = pelvis.rotation, Velocity = pelvis.velocity, AngularVelocity = pelvis.angularVelocity };
        }
    }
}
