/*
 * Freezes a rig in place by recording its rigidbodies and avatar transforms while it is free, then
 * writing those recorded poses back after each rig late update, before each render and on each
 * Hold call. The hold lasts until a short renewable lease or a hard deadline runs out. Track
 * subscribes both callbacks, and while nothing is held the late-update callback keeps the snapshot
 * fresh through Record. Capture turns the latest snapshot into the held set, Renew extends it, and
 * Release restores bone local poses. A local-owner lock also freezes a recorded RigPose, which
 * AfterReadSkeleton copies into later skeleton reads of the same rig.
 */
using LabFusion.Entities;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.Events;

namespace CoilHead;

internal sealed class PoseLock
{
    /// <summary>
    /// Time source in seconds that every deadline is compared against; a non-finite reading during
    /// a hold releases it.
    /// </summary>
    private readonly Func<double> _clock;
    private readonly Action<string>? _warning;
    private readonly bool _localOwner;
    /// <summary>
    /// _started is the capture time, _leaseUntil lapses 0.35 s after the last Capture or Renew, and
    /// _hardDeadline caps the hold whatever renewals arrive.
    /// </summary>
    private double _started, _leaseUntil, _hardDeadline;
    private RigManager? _rig;
    private Il2CppSystem.Action? _lateCallback;
    private UnityAction? _renderCallback;
    /// <summary>
    /// Set on Capture only by a local-owner lock and read by AfterReadSkeleton; Release clears it
    /// only while it still points to this instance.
    /// </summary>
    internal static PoseLock? Current { get; private set; }
    public bool Active { get; private set; }
    /// <summary>
    /// History lists are refreshed while free, and the unprefixed lists are the copies held during
    /// a capture, emptied on Release; _bodyIds stops one rigidbody being added twice.
    /// </summary>
    private readonly List<Body> _historyBodies = [], _bodies = [];
    private readonly List<Bone> _historyBones = [], _bones = [];
    private readonly HashSet<int> _bodyIds = [];
    /// <summary>
    /// Negative infinity marks the snapshot as stale, so the next Capture records afresh.
    /// </summary>
    private double _historyTime = double.NegativeInfinity;
    private RigSkeleton? _skeleton;
    private RigPose? _historyPose, _networkPose;

    internal PoseLock(Func<double>? clock = null, Action<string>? warning = null, bool localOwner = true)
    {
        _clock = clock ?? (() => Time.realtimeSinceStartupAsDouble);
        _warning = warning;
        _localOwner = localOwner;
    }

    internal void Track(RigManager rig)
    {
        // The same rig keeps its subscriptions and snapshot; any other rig first drops everything
        // tied to the old one.
        if (_rig == rig) return;
        StopTracking();
        _rig = rig;
        try
        {
            _bodyIds.Clear();
            // AddBody skips the feet and knee bodies when they are null or already among selfRbs.
            foreach (var rb in rig.physicsRig.selfRbs) AddBody(rb);
            AddBody(rig.physicsRig.rbFeet);
            AddBody(rig.physicsRig.rbKnee);

            // Inactive transforms are included, so hidden avatar parts are held and restored as
            // well.
            foreach (var bone in rig.avatar.GetComponentsInChildren<Transform>(true))
                if (bone != null) _historyBones.Add(ReadBone(bone));

            // Only the local owner keeps a skeleton and RigPose; a remote lock never freezes
            // network pose data.
            if (_localOwner)
            {
                _skeleton = new(rig);
                _historyPose = new();
            }
            // The delegates are kept in fields so StopTracking can remove the same instances.
            _lateCallback = new Action(AfterRigLateUpdate);
            _renderCallback = new Action(BeforeRender);
            rig.OnPostLateUpdate += _lateCallback;
            Application.onBeforeRender += _renderCallback;
            Record();
        }
        catch { StopTracking(); throw; }
    }

    private void AddBody(Rigidbody? rb)
    {
        if (rb != null && _bodyIds.Add(rb.GetInstanceID()))
            _historyBodies.Add(new(rb, rb.position, rb.rotation));
    }
    private static Bone ReadBone(Transform bone) =>
        new(bone, bone.position, bone.rotation, bone.localPosition, bone.localRotation);

    private void Record()
    {
        // While held the snapshot is left alone, so Release restores the captured locals and the
        // frozen RigPose keeps its values.
        if (Active || _rig == null) return;
        // Entries whose object is gone keep their last recorded pose.
        for (int i = 0; i < _historyBodies.Count; i++)
        {
            var rb = _historyBodies[i].Value;
            if (rb != null) _historyBodies[i] = new(rb, rb.position, rb.rotation);
        }
        for (int i = 0; i < _historyBones.Count; i++)
            if (_historyBones[i].Value != null) _historyBones[i] = ReadBone(_historyBones[i].Value);
        if (_localOwner) _historyPose!.ReadSkeleton(_skeleton!);
        _historyTime = _clock();
    }

    public void Capture(RigManager rig, double duration = 20)
    {
        if (Active) return;
        Release(); Track(rig);
        double now = _clock();
        // A non-finite clock leaves the rig tracked but not held.
        if (!double.IsFinite(now)) return;
        try
        {
            // A move of more than 2 units (squared distance over 4) of the first body since the
            // last record counts as a jump, so the older snapshot isn't reused.
            bool teleported = _historyBodies.Count > 0 &&
                (_historyBodies[0].Value.position - _historyBodies[0].Position).sqrMagnitude > 4f;

            // Re-records when the clock went backwards, the snapshot is older than 0.2 s, or the
            // rig jumped; for example, history at 10.0 and now 10.3 gives 0.3 > 0.2, so a fresh
            // record is taken.
            if (now < _historyTime || now - _historyTime > .2 || teleported) Record();
            foreach (var body in _historyBodies)
                if (body.Value != null) _bodies.Add(body);
            _bones.AddRange(_historyBones);
            // This refers to the same RigPose object as the history, so zeroing velocities and
            // thumbsticks below changes the history pose too.
            _networkPose = _historyPose;
            if (_networkPose != null)
            {
                _networkPose.PelvisPose.AngularVelocity = _networkPose.PelvisPose.Velocity = Vector3.zero;
                _networkPose.LeftController.ThumbstickAxis = _networkPose.RightController.ThumbstickAxis = Vector2.zero;
            }

            _started = now;
            // A non-finite duration becomes 20 and any duration is clamped to 1–120 s; for
            // example, capture at 100 with 500 gives a deadline of 220.
            _hardDeadline = now + Math.Clamp(double.IsFinite(duration) ? duration : 20, 1, 120);
            // Without Renew the hold ends 0.35 s after capture.
            _leaseUntil = now + .35;
            Active = true;
            if (_localOwner) Current = this;
            HoldVisual();
        }
        catch { Release(); throw; }
    }

    public void Renew()
    {
        double now = _clock();
        if (!Active) return;
        // Renewing past the deadline or after the clock went back releases instead; for example,
        // with a deadline of 120, Renew at 119.9 sets the lease to 120, not 120.25.
        if (!double.IsFinite(now) || now < _started || now >= _hardDeadline) Release();
        else _leaseUntil = Math.Min(now + .35, _hardDeadline);
    }

    /// <summary>
    /// Releases as a side effect when any time bound fails, so a caller that sees false finds the
    /// lock already released.
    /// </summary>
    private bool CanHold()
    {
        if (!Active) return false;
        double now = _clock();
        if (!double.IsFinite(now) || now < _started || now >= _leaseUntil || now >= _hardDeadline)
            { Release(); return false; }
        return true;
    }

    public void Hold()
    {
        if (!CanHold()) return;
        foreach (var (rb, p, r) in _bodies)
        {
            if (rb == null) continue;
            // Velocity is cleared only on non-kinematic bodies; every live body is then placed at
            // its recorded pose with its transform moved to match.
            if (!rb.isKinematic) { rb.velocity = rb.angularVelocity = Vector3.zero; }
            rb.position = p; rb.rotation = r;
            rb.transform.SetPositionAndRotation(p, r);
        }
    }

    public void HoldVisual()
    {
        if (!CanHold()) return;
        // Hold re-checks the lease and may release, so bones are written only if the lock is still
        // active.
        Hold(); if (!Active) return;
        foreach (var (bone, p, r, _, _) in _bones)
            if (bone != null) bone.SetPositionAndRotation(p, r);
    }

    /// <summary>
    /// Works when nothing is held: the lists are empty and no warning is raised.
    /// </summary>
    public void Release()
    {
        bool wasActive = Active;
        Active = false;
        if (Current == this) Current = null;
        _networkPose = null;
        _leaseUntil = _hardDeadline = 0;
        int failed = 0;
        // Bones return to the local pose recorded before capture, and each failing part is counted
        // rather than stopping the rest.
        foreach (var (bone, _, _, lp, lr) in _bones)
            try { if (bone != null) { bone.localPosition = lp; bone.localRotation = lr; } } catch { failed++; }
        foreach (var (rb, _, _) in _bodies)
            try { if (rb != null && !rb.isKinematic) { rb.velocity = rb.angularVelocity = Vector3.zero; rb.WakeUp(); } } catch { failed++; }
        _bodies.Clear(); _bones.Clear();
        // Forces the next Capture to record again instead of reusing the pre-capture snapshot.
        if (wasActive) _historyTime = double.NegativeInfinity;
        if (wasActive && failed > 0) Warn($"Coil Head released; {failed} unavailable rig parts skipped. No native movement locks were set.");
    }

    internal void StopTracking()
    {
        Release();
        // Each unsubscribe is tried on its own, so a failure in one still lets the other run and
        // the fields get cleared.
        try { if (_rig != null && (Il2CppSystem.Delegate?)_lateCallback != null) _rig.OnPostLateUpdate -= _lateCallback; }
        catch (Exception ex) { Warn("Coil Head late callback cleanup: " + ex.Message); }
        try { if ((Il2CppSystem.Delegate?)_renderCallback != null) Application.onBeforeRender -= _renderCallback; }
        catch (Exception ex) { Warn("Coil Head render callback cleanup: " + ex.Message); }
        _lateCallback = null; _renderCallback = null; _rig = null; _historyPose = null; _skeleton = null;
        _historyBodies.Clear(); _historyBones.Clear(); _historyTime = double.NegativeInfinity;
    }

    private void Warn(string message)
    {
        // Exceptions from the warning sink are swallowed so reporting cannot interrupt cleanup.
        try { _warning?.Invoke(message); } catch { }
    }

    /// <summary>
    /// Reapplies the hold, or once it has lapsed releases and refreshes the snapshot for the next
    /// capture.
    /// </summary>
    private void AfterRigLateUpdate()
    {
        try
        {
            if (_rig == null) return;
            if (CanHold()) HoldVisual();
            else { Release(); Record(); }
        }
        catch (Exception ex) { Release(); Warn(ex.Message); }
    }

    private void BeforeRender()
    {
        try { HoldVisual(); }
        catch (Exception ex) { Release(); Warn(ex.Message); }
    }

    /// <summary>
    /// Replaces tracked points 1 and 2, the pelvis, both controllers, crouch target and feet offset
    /// of a freshly read pose with the frozen one, but only while a local lock holds and the
    /// skeleton's physics pelvis belongs to its rig; point 0 and other fields stay as read.
    /// </summary>
    internal static void AfterReadSkeleton(RigPose __instance, RigSkeleton skeleton)
    {
        var owner = Current;
        if (owner == null || !owner.CanHold() || owner._rig == null || owner._networkPose == null ||
            skeleton.PhysicsPelvis.transform != owner._rig.physicsRig.m_pelvis) return;
        var frozen = owner._networkPose;
        for (int point = 1; point < 3; point++) __instance.TrackedPoints[point] = frozen.TrackedPoints[point];
        frozen.PelvisPose.CopyTo(__instance.PelvisPose);
        __instance.LeftController = frozen.LeftController;
        __instance.RightController = frozen.RightController;
        __instance.CrouchTarget = frozen.CrouchTarget;
        __instance.FeetOffset = frozen.FeetOffset;
    }

    /// <summary>
    /// World position and rotation written back on each hold.
    /// </summary>
    private record struct Body(Rigidbody Value, Vector3 Position, Quaternion Rotation);

    /// <summary>
    /// World pose is written while held; local pose is restored on Release.
    /// </summary>
    private record struct Bone(Transform Value, Vector3 Position, Quaternion Rotation, Vector3 LocalPosition, Quaternion LocalRotation);
}
