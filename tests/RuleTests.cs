/*
 * Drives each gameplay rule class directly, with hand-advanced clocks, and asserts the outcomes
 * that define it, without running the scene's frame loop. Timer tests step time through a shared
 * helper in fixed 0.05 s ticks and read back the freeze flag, look time and countdown. The
 * gesture, sight, lease, pose, settings, countdown display, mesh bounds, silhouette baking and
 * gaze tests each build only the objects they need, some through the scene from Host.
 */
using CoilHead.Example;
using LabFusion.Entities;
using UnityEngine;
using Xunit;

namespace CoilHead.Tests;

/// <summary>The rules the features rest on, class by class.</summary>
public sealed class RuleTests : Host
{
    /// <summary>
    /// The final Tick at time 0 while unwatched seeds the clock, so every later tick in a test
    /// measures from zero.
    /// </summary>
    private static WatchTimer Timer() { var timer = new WatchTimer(); timer.Configure(20, 20, 2.5f, 2); timer.Tick(true, false, 0); return timer; }
    /// <summary>
    /// Advances in 0.05 s steps and returns only the last tick's frozen state; the 1e-6 margin
    /// keeps rounding drift from adding a step, so 1.5 s is exactly 30 ticks.
    /// </summary>
    private static bool Tick(WatchTimer timer, ref double now, double seconds, bool watched)
    {
        bool frozen = false;
        for (var end = now + seconds - 1e-6; now < end;) frozen = timer.Tick(true, watched, now += .05);
        return frozen;
    }

    [Fact]
    public void LookTimeAddsUpWhileWatchedPausesWhileUnseenAndIgnoresTimeGoingBack()
    {
        var timer = Timer(); double now = 0;
        // After 1.5 s watched and 3 s unseen, look time has paused rather than reset, so one more
        // second watched reaches the 2.5 s look threshold.
        Tick(timer, ref now, 1.5, true); Tick(timer, ref now, 3, false);
        // A time 10 s in the past is ignored and leaves the 1.5 s of look time unchanged.
        Assert.False(timer.Tick(true, true, now - 10));
        Assert.Equal(1.5, timer.LookElapsed, 3);
        Assert.True(Tick(timer, ref now, 1, true));
        Assert.True(timer.CountdownActive);
        // A NaN time clears both the look time and the countdown.
        Assert.False(timer.Tick(true, true, double.NaN));
        Assert.Equal((0.0, false), (timer.LookElapsed, timer.CountdownActive));
    }

    [Fact]
    public void ReleaseDelayFreesWhileTheCountdownRunsOnAndTheFinalFiveSecondsBarANewFreeze()
    {
        var timer = Timer(); double now = 0;
        Tick(timer, ref now, 2.6, true);
        // The freeze begins at 2.5 s of watching and still holds after 1.9 s unseen; 0.2 s more
        // releases it, a release delay of about 2 s.
        Assert.True(Tick(timer, ref now, 1.9, false));
        Assert.False(Tick(timer, ref now, .2, false));
        Assert.Equal((true, 0.0), (timer.CountdownActive, timer.LookElapsed));
        // After a release, 2.4 s of watching is not enough; the full 2.5 s must build again, and
        // the countdown keeps running meanwhile.
        Assert.False(Tick(timer, ref now, 2.4, true));
        Assert.True(Tick(timer, ref now, .2, true));
        Tick(timer, ref now, 2.1, false);
        // Steps until 4.9 s of the countdown remain, so 3 s of watching, more than enough
        // elsewhere, must not freeze.
        Tick(timer, ref now, timer.FreezeRemaining - 4.9, false);
        Assert.False(Tick(timer, ref now, 3, true));
    }

    [Fact]
    public void CountdownExpiryReleasesAndStartsTheCooldownInWhichNothingFreezes()
    {
        var timer = Timer(); double now = 0;
        Tick(timer, ref now, 2.6, true);
        // Watching throughout, the countdown expires and the last tick reports no freeze.
        Assert.False(Tick(timer, ref now, 20, true));
        Assert.InRange(timer.CooldownRemaining, 19, 20);
        Assert.False(Tick(timer, ref now, 19.9, true));
        // Only after the roughly 20 s cooldown ends can 2.5 s of fresh watching freeze again.
        Assert.True(Tick(timer, ref now, 2.7, true));
    }

    [Theory]
    [InlineData(.1, .3, 2, true)]
    [InlineData(.6, .3, 2, false)]
    [InlineData(.1, 1, 2, false)]
    [InlineData(.1, .3, 1, false)]
    public void DisableGestureNeedsTwoQuickTaps(double press, double gap, int taps, bool disables)
    {
        var gesture = new DisableGesture(); double now = 0; bool fired = false;
        // Ticks every 0.02 s, with both inputs and both flags pressed or released together; any
        // firing tick counts.
        void Hold(bool down, double seconds) { for (var end = now + seconds; now < end;) fired |= gesture.Tick(true, down ? 1 : 0, down ? 1 : 0, down, down, now += .02); }
        Hold(false, .1);
        for (int tap = 0; tap < taps; tap++) { Hold(true, press); Hold(false, gap); }
        Assert.Equal(disables, fired);
    }

    [Fact]
    public void SightNeedsTheConePassesOverTheObserversOwnBodyAndIsBlockedByAnythingElse()
    {
        SightQuery.ViewAngle = 60;
        var (eye, target) = (new Vector3(0, 10, 0), new Vector3(0, 10, 5));
        var observer = new GameObject("Observer").transform;
        var watched = new GameObject("Watched").transform;
        BoxCollider Box(Transform parent, float z) { var box = Scene.Child(parent, "Box", new(0, 10, z)).gameObject.AddComponent<BoxCollider>(); return box; }
        Box(observer, 1); Box(watched, 5);
        var sight = new SightQuery();
        // A point 4 units aside at 5 units ahead, about 39 degrees off forward, lies outside a 60
        // degree view angle.
        Assert.False(SightQuery.InCone(eye, Vector3.forward, new(4, 10, 5)));
        // The observer's own box sits between eye and target but does not block the view.
        Assert.True(sight.Visible(eye, Vector3.forward, observer, watched, target, new GameObject("Root").transform));
        Box(new GameObject("Wall").transform, 3);
        // A box on an unrelated object at z 3 blocks the line of sight.
        Assert.False(sight.Visible(eye, Vector3.forward, observer, watched, target, observer));
    }

    [Fact]
    public void RemoteFreezeLeaseStartsRenewsLapsesAndEnds()
    {
        var lease = new RemoteFreezeLease();
        Assert.True(lease.Observe("F|a|1|12", 0)); Assert.Equal(12, lease.Duration);
        Assert.True(lease.Observe("F|a|2|12", .4));
        // Repeating counter 2 almost a second later does not renew it; counter 3 at 1.4 s starts
        // it again.
        Assert.False(lease.Observe("F|a|2|12", 1.3));
        Assert.True(lease.Observe("F|a|3|12", 1.4));
        // A non-number counter, a bare "R" and null each end the lease, and the old message cannot
        // revive it.
        foreach (var ended in new[] { "F|a|x|12", "R", null })
        {
            Assert.False(lease.Observe(ended, 1.5));
            Assert.False(lease.Observe("F|a|3|12", 1.5));
        }
        // A message under a new name starts a fresh lease, with Duration taken from it.
        Assert.True(lease.Observe("F|b|1|7", 1.6)); Assert.Equal(7, lease.Duration);
    }

    [Fact]
    public void PoseLockLapsesWithoutRenewAndAtItsDeadlineAndReleaseRestoresTheBones()
    {
        double now = 0;
        var rig = Scene.BuildRig("Held rig", Vector3.zero);
        var (pelvis, spine) = (rig.physicsRig.m_pelvis, rig.avatar.GetComponentsInChildren<Transform>().First(t => t.gameObject.name == "Spine"));
        var pose = new PoseLock(() => now, localOwner: false);
        pose.Capture(rig, 1);
        // Hold pulls the moved pelvis back to its captured position at (0, 1, 0).
        pelvis.position = new(5, 5, 5); pose.Hold();
        Near(new(0, 1, 0), pelvis.position);
        // Without a Renew, by 0.4 s the lock has lapsed and Hold no longer moves the pelvis.
        now = .4; pelvis.position = new(5, 5, 5); pose.Hold();
        Assert.Equal((false, 5f), (pose.Active, pelvis.position.x));
        pose.Capture(rig, 1);
        // Captured at 0.4 s and renewed every 0.3 s, the lock is still active at 1.3 s but gone at
        // 1.6 s, about one second after capture.
        while (pose.Active && now < 3) { now += .3; pose.Renew(); }
        Assert.Equal(1.6, now, 3);
        pose.Capture(rig, 1);
        spine.localPosition = new(2, 2, 2); pose.Release();
        Near(new(0, .3f, 0), spine.localPosition);
        pose.StopTracking();
    }

    [Fact]
    public void ModSettingsClampEachValue()
    {
        var settings = new ModSettings(); settings.Load();
        // Each value is out of range, and each lands on a bound or on its default.
        settings.FreezeSeconds = 0; settings.CooldownSeconds = 500; settings.ViewAngle = 5;
        settings.LookSeconds = float.NaN; settings.ReleaseSeconds = 9; settings.ColorChoice = (OutlineColor)42;
        Assert.Equal((1, 120, 20, 2.5f, 5f, OutlineColor.Yellow), (settings.FreezeSeconds, settings.CooldownSeconds, settings.ViewAngle, settings.LookSeconds, settings.ReleaseSeconds, settings.ColorChoice));
    }

    [Fact]
    public void CountdownReadingRoundsUpAndPlacementFallsBackOnABadProjection()
    {
        var timer = new WatchTimer(); timer.Configure(20, 20, 0, 2);
        // With zero look time the first watched tick freezes; at 19.8 s, 0.2 s of 20 remain.
        timer.Tick(true, true, 0); timer.Tick(true, true, 19.8);
        var reading = CountdownReading.Read(true, timer);
        // The 0.2 s reads as 1 whole second and as a fraction of 0.2 / 20 = 0.01.
        Assert.Equal((true, 1), (reading.Visible, reading.Seconds)); Assert.Equal(.01f, reading.Fraction, 3);
        Assert.False(CountdownReading.Read(false, timer).Visible);
        // All-zero projection inputs fall back to the fixed placement at depth 1.15.
        Assert.Equal(CountdownPlacement.Fallback(1.15f), CountdownPlacement.Position(1.15f, 0, 0, 1, 0, 1, 0, 1, 0));
        Near(new(-.345f, -.276f, 1.15f), CountdownPlacement.Position(1.15f, 1, 0, 1, 0, 1, 0, 1, 0));
    }

    [Fact]
    public void EchoMeshSpaceRefusesANonFiniteOrOversizedBox()
    {
        var renderer = new GameObject("Mesh").AddComponent<MeshRenderer>();
        // The mesh spans -1 to 1, so its box is 2 units wide before scaling.
        var mesh = new Mesh { vertices = new[] { -Vector3.one, Vector3.one } }; mesh.RecalculateBounds();
        Assert.True(EchoMeshSpace.TryGetDrawMatrix(renderer, null!, mesh, out _));
        // Scaling x by 200 makes the box 400 units wide, which is refused.
        renderer.transform.localScale = new(200, 1, 1);
        Assert.False(EchoMeshSpace.TryGetDrawMatrix(renderer, null!, mesh, out _));
        renderer.transform.localScale = new(float.NaN, 1, 1);
        Assert.False(EchoMeshSpace.TryGetDrawMatrix(renderer, null!, mesh, out _));
    }

    [Fact]
    public void ANewerScanIsBakedOnceTheBakeTimerAllows()
    {
        var renderer = new PlayerSilhouetteRenderer(_ => { });
        var skin = new GameObject("Watcher").AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.one } };
        var target = new SilhouetteTarget(skin.transform);
        // Frames at 0, 0.1 and 0.3 s carry scans stamped 0, 0.1 and 0.1; the mesh is changed after
        // each frame.
        foreach (var (now, scan) in new[] { (0f, 0f), (.1f, .1f), (.3f, .1f) })
        {
            renderer.BeginFrame(now); Graphics.Draws.Clear();
            renderer.Draw(now, target, true, 1, 0, Color.red, scanTime: scan);
            skin.sharedMesh.vertices = new[] { Vector3.zero, Vector3.one * 2 };
        }
        // Draws are cleared each frame, so the single draw is from the 0.3 s frame and shows the
        // mesh changed after 0.1 s, baked once the timer allowed.
        Assert.Equal(Vector3.one * 2, Assert.Single(Graphics.Draws).Mesh.vertices[1]);
    }

    [Fact]
    public void PlayerGazeReadsOnlyAFreshPose()
    {
        var remote = Scene.AddRemote(new(0, 0, 3));
        RigPose Received() { var pose = new RigPose(); pose.ReadSkeleton(remote.RigSkeleton!); return remote.RigPose = pose; }
        Received();
        // The first received pose cannot be read at 10 s.
        Assert.False(PlayerGaze.TryRead(remote, 10, out _, out _));
        Received();
        Assert.True(PlayerGaze.TryRead(remote, 10.1, out var eye, out var forward));
        Near(new(0, 1.7f, 3), eye);
        Near(new(0, 0, -1), forward);
        // By 10.5 s the pose read at 10.1 s is no longer fresh enough to read.
        Assert.False(PlayerGaze.TryRead(remote, 10.5, out _, out _));
    }
}
