/*
 * Supplies the parts of a mod that needs to know who is watching the local player: clamped
 * preferences, a two-tap controller gesture, sight checks from AI brains and networked players
 * toward the local rig, gaze rebuilt from received poses, draw-matrix checks for mesh snapshots,
 * one-time setup of a Fusion pose hook and a headset camera lookup. Both scanners share
 * SightQuery, whose static ViewAngle sets the cone for every check. Each scanner fills a
 * caller-supplied list with the observers that see the head, a midsection point or the pelvis.
 * WatcherScanner relies on PlayerGaze.TryRead, which yields a gaze only while the received pose
 * keeps being replaced. ModSettings.Load must run before any property is read, because the
 * properties dereference the entries it creates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using MelonLoader;
using LabFusion.Entities;
using LabFusion.Network;
using UnityEngine;
using UnityEngine.UI;

namespace CoilHead
{
    /// <summary>
    /// Each property clamps on read as well as on write, so a value edited into the preferences
    /// file is still bounded when read. Every setter writes the category to disk at once.
    /// </summary>
    internal sealed class ModSettings
    {
        private MelonPreferences_Category _category;
        private MelonPreferences_Entry<int> _freeze;
        private MelonPreferences_Entry<int> _cooldown;
        private MelonPreferences_Entry<int> _angle;
        private MelonPreferences_Entry<float> _lookTime, _releaseDelay;
        private MelonPreferences_Entry<OutlineColor> _color;
        /// <summary>
        /// FreezeSeconds reads as 1 to 120, so a stored 0 reads as 1 and a stored 500 reads as 120.
        /// CooldownSeconds accepts 0.
        /// </summary>
        internal int FreezeSeconds { get => Math.Clamp(_freeze.Value, 1, 120); set { _freeze.Value = Math.Clamp(value, 1, 120); Save(); } }
        internal int CooldownSeconds { get => Math.Clamp(_cooldown.Value, 0, 120); set { _cooldown.Value = Math.Clamp(value, 0, 120); Save(); } }
        internal int ViewAngle { get => Math.Clamp(_angle.Value, 20, 100); set { _angle.Value = Math.Clamp(value, 20, 100); Save(); } }
        internal float LookSeconds { get => ClampLookTime(_lookTime.Value); set { _lookTime.Value = ClampLookTime(value); Save(); } }
        /// <summary>
        /// NaN or infinity falls back to the 2.5 s default instead of being clamped, because
        /// Math.Clamp would return NaN unchanged.
        /// </summary>
        private static float ClampLookTime(float value) => !float.IsFinite(value) ? 2.5f : Math.Clamp(value, 0f, 10f);
        internal float ReleaseSeconds { get => ClampRelease(_releaseDelay.Value); set { _releaseDelay.Value = ClampRelease(value); Save(); } }
        private static float ClampRelease(float value) => !float.IsFinite(value) ? 2f : Math.Clamp(value, 0f, 5f);
        /// <summary>
        /// A stored integer that names no enum member reads as Yellow. The setter stores its value
        /// as given.
        /// </summary>
        internal OutlineColor ColorChoice { get => Enum.IsDefined(typeof(OutlineColor), _color.Value) ? _color.Value : OutlineColor.Yellow; set { _color.Value = value; Save(); } }
        /// <summary>
        /// Yellow has no arm of its own and takes the default arm.
        /// </summary>
        internal Color Color => ColorChoice switch
        {
            OutlineColor.White => new Color(1f, 1f, 1f),
            OutlineColor.Cyan => new Color(0f, 1f, 1f),
            OutlineColor.Green => new Color(.2f, 1f, .15f),
            OutlineColor.Blue => new Color(.2f, .45f, 1f),
            OutlineColor.Purple => new Color(.65f, .25f, 1f),
            OutlineColor.Pink => new Color(1f, .25f, .65f),
            OutlineColor.Red => new Color(1f, .15f, .08f),
            _ => new Color(1f, .9f, .02f)
        };
        internal void Load()
        {
            // These keys are how values are found in the preferences file. The second argument of
            // each CreateEntry is the default used when no saved value exists.
            _category = MelonPreferences.CreateCategory("MannequinMod");
            _freeze = _category.CreateEntry("FreezeSeconds", 20);
            _cooldown = _category.CreateEntry("CooldownSeconds", 20);
            _angle = _category.CreateEntry("ViewAngleDegrees", 60);
            _lookTime = _category.CreateEntry("LookSeconds", 2.5f);
            _releaseDelay = _category.CreateEntry("ReleaseDelaySeconds", 2f);
            _color = _category.CreateEntry("OutlineColor", OutlineColor.Yellow);
        }
        private void Save() => _category.SaveToFile(false);
    }
    // Disable gesture: two quick taps of both triggers together with Y and B.
    internal sealed class DisableGesture
    {
        /// <summary>
        /// Neutral waits until every input has been released for 40 ms. Ready waits for the first
        /// press. Gathering allows 0.2 s from that press to complete the full chord. Held allows up
        /// to 0.4 s from the press for the release.
        /// </summary>
        private enum Phase { Neutral, Ready, Gathering, Held }
        private Phase _phase;
        private bool _leftDown, _rightDown, _firstTap;
        private double? _neutralSince;
        /// <summary>
        /// _last starts at negative infinity, so the first tick is never treated as a gap.
        /// </summary>
        private double _pressStarted, _firstReleased, _last = double.NegativeInfinity;
        /// <summary>
        /// Returns true on a single tick: when the second full chord forms within 0.65 s of the
        /// first release. Example: a press at 0.05 completes the chord at 0.10 and is released at
        /// 0.25. The next press at 0.50 completes at 0.60, and 0.60−0.25=0.35 is within 0.65, so
        /// the method fires and resets.
        /// </summary>
        public bool Tick(bool available, float leftTrigger, float rightTrigger, bool y, bool b, double now)
        {
            // Input that is unavailable or not finite drops all progress, so the gesture must
            // start again from a neutral hold.
            if (!available || !double.IsFinite(now) || !float.IsFinite(leftTrigger) || !float.IsFinite(rightTrigger))
            { Reset(); return false; }
            // A clock that runs backwards, or a gap of more than 0.5 s between ticks, resets the
            // state, so a stalled input stream cannot complete an old first tap.
            if (now < _last || (double.IsFinite(_last) && now - _last > .5)) Reset();
            _last = now;
            // Hysteresis: a trigger counts as down from 0.8 and stays down until it falls below
            // 0.55.
            _leftDown = leftTrigger >= (_leftDown ? .55f : .8f);
            _rightDown = rightTrigger >= (_rightDown ? .55f : .8f);
            // Neutral uses the lower 0.55 threshold, so a trigger between 0.55 and 0.8 that was
            // never down is neither down nor neutral.
            var neutral = leftTrigger < .55f && rightTrigger < .55f && !y && !b;
            var tap = _leftDown && _rightDown && y && b;
            // The first tap expires 0.65 s after its release. This check runs before the phases,
            // so a late second chord counts as a new first tap.
            if (_firstTap && now - _firstReleased > .65) _firstTap = false;
            if (_phase == Phase.Neutral)
            { _neutralSince = neutral ? _neutralSince ?? now : null; if (_neutralSince.HasValue && now - _neutralSince.Value >= .04) _phase = Phase.Ready; return false; }
            if (_phase == Phase.Ready)
            { if (!_leftDown && !_rightDown && !y && !b) return false; _pressStarted = now; _phase = Phase.Gathering; }
            if (_phase == Phase.Gathering)
            { if (now - _pressStarted > .2 || neutral) { CancelTap(); return false; } if (!tap) return false; if (_firstTap) { Reset(); return true; } _phase = Phase.Held; }
            if (_phase == Phase.Held)
            { if (now - _pressStarted > .4) { CancelTap(); return false; } if (neutral) { _firstTap = true; _firstReleased = now; _neutralSince = now; _phase = Phase.Neutral; } }
            return false;
        }
        private void CancelTap() { _phase = Phase.Neutral; _firstTap = false; _neutralSince = null; }
        public void Reset() { CancelTap(); _leftDown = _rightDown = false; _pressStarted = _firstReleased = 0; _last = double.NegativeInfinity; }
    }
    // Checks at most four brains per scan; the roster is rebuilt every two seconds.
    internal sealed class NpcWatcherScanner
    {
        /// <summary>
        /// Observers are carried across roster rebuilds by instance ID, so a brain keeps its check
        /// timing and its last result.
        /// </summary>
        private sealed class Observer { internal AIBrain Brain; internal bool Watching; internal float NextCheck, LastCheck; }
        private readonly List<Observer> _npcs = new();
        private readonly Dictionary<int, Observer> _previous = new();
        private readonly SightQuery _sight = new();
        private int _cursor;
        private float _nextRoster;
        internal void Scan(float now, RigManager local, List<AIBrain> watchers)
        {
            // Every 2 s the roster is rebuilt from all AIBrain objects in the scene, leaving out
            // brains that fail Alive. _previous maps old observers by instance ID only for the
            // duration of the rebuild.
            if (now>=_nextRoster){_nextRoster=now+2f;_previous.Clear();foreach(var old in _npcs)if(old.Brain!=null)_previous[old.Brain.GetInstanceID()]=old;_npcs.Clear();foreach(var brain in GameObject.FindObjectsOfType<AIBrain>()) if(Alive(brain))_npcs.Add(_previous.TryGetValue(brain.GetInstanceID(),out var kept)?kept:new Observer{Brain=brain});_previous.Clear();}
            // The midsection point lies 55% of the way from head to pelvis.
            var head=local.physicsRig.m_head.position; var pelvis=local.physicsRig.m_pelvis.position; var midsection=Vector3.Lerp(head,pelvis,.55f);
            int checks=0;
            // The cursor resumes where the previous scan stopped. Each scan makes at most one pass
            // and at most four due checks, so 12 brains that are all due are covered in three
            // scans.
            for(int i=0;i<_npcs.Count&&checks<4;i++)
            {
                if(_cursor>=_npcs.Count)_cursor=0; var observer=_npcs[_cursor++]; if(now<observer.NextCheck)continue;
                // Watching is cleared before the liveness test, so a brain that died after the
                // roster was built reports false. The brain is due again 0.05 s later.
                checks++; observer.NextCheck=now+.05f; observer.LastCheck=now; observer.Watching=false; var brain=observer.Brain; if(!Alive(brain))continue;
                var eye=brain.behaviour.eyeTran; var body=brain.puppetMaster.transform; var targetRoot=brain.puppetMaster.targetRoot;
                // The three points are tried head first, then midsection, then pelvis. The
                // puppet's body and its target root are both passed over, so the NPC's own
                // colliders never block the ray.
                observer.Watching=_sight.Visible(eye.position,eye.forward,body,local.transform,head,targetRoot)
                    || _sight.Visible(eye.position,eye.forward,body,local.transform,midsection,targetRoot)
                    || _sight.Visible(eye.position,eye.forward,body,local.transform,pelvis,targetRoot);
            }
            watchers.Clear();
            foreach(var observer in _npcs)
            {
                // A result older than 0.35 s, or one recorded after a clock jump backwards, is
                // discarded. This matters when brains wait several scans behind the four-check
                // cap.
                if (!observer.Watching||now<observer.LastCheck||now-observer.LastCheck>.35f||!Alive(observer.Brain)){observer.Watching=false;continue;}
                var eye=observer.Brain.behaviour.eyeTran;
                // Each stored result is confirmed against the current eye cone without a new
                // raycast, so an NPC that turns away drops out at once.
                if(!SightQuery.InCone(eye.position,eye.forward,head)  &&
                   !SightQuery.InCone(eye.position,eye.forward,midsection) &&
                   !SightQuery.InCone(eye.position,eye.forward,pelvis)) { observer.Watching=false; continue; }
                watchers.Add(observer.Brain);
            }
        }
        private static bool Alive(AIBrain brain)=>brain!=null&&brain.gameObject.activeInHierarchy&&!brain.isDead&&brain.puppetMaster!=null&&brain.puppetMaster.isAlive&&brain.behaviour!=null&&brain.behaviour.eyeTran!=null;
        internal void Clear(){_npcs.Clear();_previous.Clear();_cursor=0;_nextRoster=0;}
    }
    internal enum ObserverMode { Players, NPCs, Both }
    internal enum OutlineColor { Yellow, White, Cyan, Green, Blue, Purple, Pink, Red }
    /// <summary>
    /// Stays Pending until FusionPoseSupport.Ensure first runs.
    /// </summary>
    internal enum FusionPoseMode { Pending, HookFree, PcOutgoingHook }
    // ViewAngle is the full cone around the eye's forward, in degrees. The sight ray passes over
    // the observer's own body and root; its first other hit must be on the watched rig.
    internal sealed class SightQuery
    {
        /// <summary>
        /// Hits are sorted by distance because RaycastNonAlloc returns them in no guaranteed order.
        /// </summary>
        private static readonly Comparer<RaycastHit> Nearest=Comparer<RaycastHit>.Create((a,b)=>a.distance.CompareTo(b.distance));
        /// <summary>
        /// A ray that crosses more than 32 colliders reports only 32 of them.
        /// </summary>
        private readonly RaycastHit[] _hits=new RaycastHit[32];
        /// <summary>
        /// Half of this value is the allowed angle from forward, so 60 allows 30 degrees on each
        /// side.
        /// </summary>
        internal static float ViewAngle { get; set; } = 60;
        internal static bool InCone(Vector3 eye,Vector3 forward,Vector3 point)=>Vector3.Angle(forward,point-eye)<=ViewAngle*.5f;
        internal bool Visible(Vector3 eye,Vector3 forward,Transform observerBody,Transform watchedRoot,Vector3 point,Transform observerRoot)
        {
            if(!InCone(eye,forward,point))return false;
            // The ray ends at the target point, so colliders beyond the point are never
            // considered.
            var toPoint=point-eye;int count=Physics.RaycastNonAlloc(eye,toPoint,_hits,toPoint.magnitude);Array.Sort(_hits,0,count,Nearest);
            // The first hit that is not part of the observer decides the result: the point is
            // visible only if that hit belongs to the watched rig.
            for(int i=0;i<count;i++){var hit=_hits[i].transform;if(hit==null||observerBody!=null&&hit.IsChildOf(observerBody)||observerRoot!=null&&hit.IsChildOf(observerRoot))continue;return hit.IsChildOf(watchedRoot);}
            // When nothing other than the observer is hit, including when the sampled point has no
            // collider, the point counts as visible.
            return true;
        }
    }
    // Fusion players are rechecked at most every 0.05 s. Between checks a result stands for up to
    // 0.35 s while the fresh gaze still holds the player in its cone, as NPC results do.
    internal sealed class WatcherScanner
    {
        /// <summary>
        /// Each player has its own timing. Unlike the NPC scanner, no cap limits how many players
        /// are checked in one scan.
        /// </summary>
        private sealed class Observer { internal bool Watching; internal float NextCheck, LastCheck; }
        private readonly Dictionary<NetworkPlayer, Observer> _players = new();
        private readonly SightQuery _sight = new();
        internal void Scan(float now, RigManager local, List<NetworkPlayer> watchers)
        {
            var head=local.physicsRig.m_head.position; var pelvis=local.physicsRig.m_pelvis.position; var midsection=Vector3.Lerp(head,pelvis,.55f);
            watchers.Clear();
            foreach(var player in NetworkPlayer.Players)
            {
                var rig=player.RigRefs?.RigManager;
                // The local player, and players without a rig, a readable gaze or a distinct rig,
                // are removed from the map, so they start fresh when they return.
                if(player.PlayerID==null||player.PlayerID.IsMe||!player.HasRig||rig==null||rig==local||!PlayerGaze.TryRead(player,now,out var eye,out var forward)){_players.Remove(player);continue;}
                if(!_players.TryGetValue(player,out var observer))_players[player]=observer=new Observer();
                // A clock that has moved backwards forces an immediate recheck.
                if(now>=observer.NextCheck||now<observer.LastCheck)
                {
                    // Their own rig is passed over, so their body between eye and target never blocks.
                    observer.NextCheck=now+.05f; observer.LastCheck=now; var body=rig.physicsRig!=null?rig.physicsRig.transform:rig.transform;
                    observer.Watching=_sight.Visible(eye,forward,body,local.transform,head,rig.transform)
                        || _sight.Visible(eye,forward,body,local.transform,midsection,rig.transform)
                        || _sight.Visible(eye,forward,body,local.transform,pelvis,rig.transform);
                }
                if(observer.Watching&&now-observer.LastCheck<=.35f&&(SightQuery.InCone(eye,forward,head)||SightQuery.InCone(eye,forward,midsection)||SightQuery.InCone(eye,forward,pelvis)))watchers.Add(player);
            }
            // Departed players are dropped; the roster is compared only when it holds fewer players than are kept.
            if(_players.Count>NetworkPlayer.Players.Count)foreach(var gone in _players.Keys.Where(p=>!NetworkPlayer.Players.Contains(p)).ToList())_players.Remove(gone);
        }
        internal void Clear()=>_players.Clear();
    }
    // A player's gaze is read only while the received pose keeps changing
    // within 0.35 s of the last change.
    internal static class PlayerGaze
    {
        /// <summary>
        /// At holds the time the pose object last changed. Negative infinity means no change has
        /// been seen since the baseline was set.
        /// </summary>
        private sealed class Receipt { internal RigPose Pose; internal RigManager Rig; internal double At=double.NegativeInfinity; }
        /// <summary>
        /// Entries are held weakly, so they disappear along with their NetworkPlayer without being
        /// removed explicitly.
        /// </summary>
        private static readonly ConditionalWeakTable<NetworkPlayer, Receipt> Receipts=new();
        private static Receipt Observe(NetworkPlayer player, RigPose pose, RigManager rig, double now)
        {
            // On first sight, a new rig or a backwards clock, a baseline is stored with At at
            // negative infinity, so the pose must be replaced once more before the gaze can be
            // read. Poses are compared by reference, so changing the same pose object in place
            // never refreshes At.
            var receipt=Receipts.GetValue(player,_=>new Receipt()); if(receipt.Pose==null||receipt.Rig!=rig||now<receipt.At){receipt.Pose=pose;receipt.Rig=rig;receipt.At=double.NegativeInfinity;}else if(!ReferenceEquals(receipt.Pose,pose)){receipt.Pose=pose;receipt.At=now;}
            return receipt;
        }
        internal static void Received(NetworkPlayer player,double now)
        {
            // Stamps the current pose and rig as received now. TryRead then accepts them for 0.35
            // s as long as both stay the same.
            var receipt=Receipts.GetValue(player,_=>new Receipt());receipt.Pose=player.RigPose;receipt.Rig=player.RigRefs?.RigManager;receipt.At=now;
        }
        internal static void Clear() => Receipts.Clear();
        // The head direction is mapped through the expanded tracked playspace
        // when the player's skeleton provides one. NaN times are refused.
        internal static bool TryRead(NetworkPlayer player,double now,out Vector3 eye,out Vector3 forward)
        {
            eye=forward=Vector3.zero;if(!double.IsFinite(now))return false;
            var pose=player.RigPose;var headset=player.RigRefs?.Headset;var rig=player.RigRefs?.RigManager;
            if(!player.ReceivedPose||!player.HasRig||pose==null||headset==null||rig==null){Receipts.Remove(player);return false;}
            // The first tracked point is read in the space of the headset's parent.
            var receipt=Observe(player,pose,rig,now);if(!double.IsFinite(receipt.At)||now<receipt.At||now-receipt.At>.35||pose.TrackedPoints==null||pose.TrackedPoints.Length<1||pose.TrackedPoints[0]==null)return false;
            var local=pose.TrackedPoints[0];var parent=headset.parent;
            eye=parent!=null?parent.TransformPoint(local.position):local.position;
            var rotation=parent!=null?parent.rotation:Quaternion.identity;
            // The parent rotation is turned by the difference between the pose's expanded
            // playspace rotation and the skeleton's current playspace rotation.
            var playspace=player.RigSkeleton?.TrackedPlayspace; if(playspace!=null)rotation=pose.TrackedPlayspaceExpanded*Quaternion.Inverse(playspace.rotation)*rotation;
            forward=rotation*local.rotation*Vector3.forward;return true;
        }
    }
    // Skinned meshes are drawn without their transform's scale.
    internal static class EchoMeshSpace
    {
        /// <summary>
        /// Rejects a matrix that is not finite or not affine, snapshot bounds that are unusable,
        /// and world half-extents longer than 100 units. A skin scaled (2,2,2) still draws at unit
        /// scale, because TRS is given Vector3.one.
        /// </summary>
        internal static bool TryGetDrawMatrix(Renderer renderer, SkinnedMeshRenderer skin, Mesh snapshot, out Matrix4x4 matrix)
        {
            matrix=skin!=null?Matrix4x4.TRS(skin.transform.position,skin.transform.rotation,Vector3.one):renderer.localToWorldMatrix;
            for(int row=0;row<4;row++)for(int column=0;column<4;column++)if(!float.IsFinite(matrix[row,column]))return false;
            // The bottom row must be (0,0,0,1) within 1e-5, which MultiplyPoint3x4 below takes for
            // granted.
            if(Math.Abs(matrix[3,0])>.00001f||Math.Abs(matrix[3,1])>.00001f||Math.Abs(matrix[3,2])>.00001f||Math.Abs(matrix[3,3]-1)>.00001f)return false;
            var bounds=snapshot.bounds;if(!Usable(bounds))return false;
            var extents=bounds.extents;var center=matrix.MultiplyPoint3x4(bounds.center);
            // World half-extents of the transformed box: each axis sums absolute matrix entries
            // times the local extents. A 90° turn about Y applied to extents (1,2,3) gives
            // (3,2,1).
            var world=new Vector3(Math.Abs(matrix[0,0])*extents.x+Math.Abs(matrix[0,1])*extents.y+Math.Abs(matrix[0,2])*extents.z,
                Math.Abs(matrix[1,0])*extents.x+Math.Abs(matrix[1,1])*extents.y+Math.Abs(matrix[1,2])*extents.z,
                Math.Abs(matrix[2,0])*extents.x+Math.Abs(matrix[2,1])*extents.y+Math.Abs(matrix[2,2])*extents.z);
            // Squared lengths are compared, so a half-extent vector longer than 100 units is
            // refused.
            if(!Finite(center)||!Finite(world))return false;return world.sqrMagnitude<=100*100;
        }
        internal static bool SameScale(Vector3 first,Vector3 second)=>Finite(first)&&Finite(second)&&Close(first.x,second.x)&&Close(first.y,second.y)&&Close(first.z,second.z);
        /// <summary>
        /// Uses a relative tolerance of 1e-4 with a floor. 1.0 and 1.0001 match, and near zero the
        /// allowed difference is 1e-8.
        /// </summary>
        private static bool Close(float first,float second) => Math.Abs(first-second)<=.0001f*Math.Max(.0001f,Math.Max(Math.Abs(first),Math.Abs(second)));
        /// <summary>
        /// Zero-size bounds are refused, as are bounds with any negative extent.
        /// </summary>
        private static bool Usable(Bounds bounds) => Finite(bounds.center)&&Finite(bounds.extents)&&bounds.extents.x>=0&&bounds.extents.y>=0&&bounds.extents.z>=0&&bounds.extents.sqrMagnitude>0;
        private static bool Finite(Vector3 value)=>float.IsFinite(value.x)&&float.IsFinite(value.y)&&float.IsFinite(value.z);
    }

    internal sealed class FusionPoseSupport
    {
        internal FusionPoseMode Mode { get; private set; }
        /// <summary>
        /// Mode leaves Pending before the hook is tried, so the body runs only once and a failed
        /// hook is never retried. After a failure Mode stays HookFree.
        /// </summary>
        internal void Ensure(bool standalone, Action installPcOutgoingHook, Action<string> info, Action<string> warning)
        {
            if (Mode != FusionPoseMode.Pending) return;
            Mode = FusionPoseMode.HookFree;
            if (standalone) { info("Quest Fusion: fresh-pose polling and metadata pose holds; managed detours skipped."); return; }
            // GetBaseException reports the innermost cause, for example an error wrapped by
            // reflection.
            try { installPcOutgoingHook(); Mode=FusionPoseMode.PcOutgoingHook; info("PC Fusion: outgoing-pose hook ready; incoming gaze uses fresh-pose polling.");}
            catch(Exception exception) { warning("Coil Head Fusion outgoing hook unavailable; using hook-free pose holds: "+exception.GetBaseException().Message); }
        }
    }
    internal static class HeadsetView
    {
        /// <summary>
        /// Returns the first active, enabled camera on the controller rig that renders to a headset
        /// eye. Camera.main is used only when it passes the same test; otherwise the method returns
        /// null.
        /// </summary>
        internal static Camera Camera()
        {
            var cameras=BoneLib.Player.ControllerRig?.cameras;
            if(cameras!=null)for(var i=0;i<cameras.Length;i++)if(cameras[i]!=null&&cameras[i].isActiveAndEnabled&&cameras[i].stereoTargetEye!=StereoTargetEyeMask.None)return cameras[i];
            var main=UnityEngine.Camera.main;return main!=null&&main.isActiveAndEnabled&&main.stereoTargetEye!=StereoTargetEyeMask.None?main:null;
        }
        internal static int VisibleLayer(int mask)
        {
            // Layer 5 wins whenever the mask contains it; otherwise the lowest set layer is
            // returned. A mask with layers 2 and 5 returns 5, 0b1100 returns 2, and 0 returns -1.
            if((mask&(1<<5))!=0)return 5;
            for(var layer=0;layer<32;layer++)if((mask&(1<<layer))!=0)return layer;
            return -1;
        }
    }
}
