/*
 * Checks CoilHeadMod from outside through the Host base class: Scene moves the rig, NPCs and
 * Fusion peers, Run advances the mod, and each assertion reads the log, BoneMenu page elements,
 * the pelvis position, the stub renderer's recorded draws, Harmony patch info or Fusion metadata.
 * Most timings are read against the settings that the enable message logs: 2.5 s look time, 2 s
 * release delay, 20 s freeze and 20 s cooldown. Menu entries are found by their display text, so
 * renaming a page or an element changes what these lookups find.
 */
using BoneLib.BoneMenu;
using CoilHead.Example;
using HarmonyLib;
using LabFusion.Entities;
using LabFusion.Player;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CoilHead.Tests;

/// <summary>One test a feature, through CoilHeadMod as the host drives it.</summary>
public sealed class FeatureTests : Host
{
    /// <summary>
    /// The metadata key the freeze state is published under; the values written here are either an
    /// F value with fields separated by bars, or R.
    /// </summary>
    private const string Key = "MannequinMod.Pose.v1";
    private Vector3 Pelvis => Scene.Rig.physicsRig.m_pelvis.position;
    private static Element StatusLine => Page.Root!.Find<Page>("Coil Head").Elements[0];
    private static Page Sub(string name) => Page.Root!.Find<Page>("Coil Head").Find<Page>(name);

    [Fact]
    public void LoadFindsTheModByItsMelonInfoAndReadsTheSavedSettings()
    {
        Directory.CreateDirectory("UserData");
        File.WriteAllText("UserData/MelonPreferences.cfg", "[MannequinMod]\nLookSeconds = 4\nFreezeSeconds = 30\n");
        Mod.OnDeinitializeMelon();
        // The host's mod is deinitialised before it is replaced, and a fresh root page with one
        // frame lets the new mod add its menu before it is enabled.
        Mod = Scene.Load(); Page.Root = new("Root", Color.white); Scene.Frame(Mod);
        Scene.Enable(NPCs);
        Assert.Contains("[Coil Head] Coil Head 1.2.7 loaded [shared PC/Quest; Fusion 1.14.3 compatibility checked].", Log);
        // LookSeconds 4 and FreezeSeconds 30 come from the file, while the 2 s release delay and
        // 20 s cooldown are the values the other enable messages log.
        Assert.Contains("Coil Head enabled. Look time 4s; release delay 2s; freeze 30s; cooldown 20s.", Log);
    }

    [Fact]
    public void MenuIsBuiltOncePerRootPage()
    {
        Run(.5);
        var first = Page.Root!;
        Assert.Single(first.Elements, e => e.ElementName == "Coil Head");
        Assert.Equal(6, Sub("Settings").Elements.Count);
        Assert.Equal(2, Sub("Display & highlights").Elements.Count);
        // Swapping in a new root and running one frame must add the menu to it once, while the old
        // root still holds only its single entry.
        Page.Root = new("Root", Color.white); Scene.Frame(Mod);
        Assert.Single(Page.Root.Elements, e => e.ElementName == "Coil Head");
        Assert.Single(first.Elements);
    }

    [Fact]
    public void SettingChangedInTheMenuIsClampedSavedAndBackAfterARestart()
    {
        var cone = Sub("Settings").Find<IntElement>("View cone (degrees)");
        // Ten presses go past the limit, so both a fresh ModSettings loaded from disk and the live
        // SightQuery.ViewAngle have to show the value stopped at 100.
        for (int press = 0; press < 10; press++) cone.Press();
        var restarted = new ModSettings(); restarted.Load();
        Assert.Equal((100, 100f), (restarted.ViewAngle, SightQuery.ViewAngle));
    }

    [Fact]
    public void EnableThenEmergencyReleaseFreesAndDisables()
    {
        Scene.Enable(NPCs); Run(3);
        Assert.StartsWith("FROZEN", StatusLine.ElementName);
        Scene.Menu<FunctionElement>("Emergency release / disable").Press();
        // Walk (1, 0, 0) over Run(.5) gives the 0.5 offset along x that the pelvis must reach
        // after the release.
        Scene.Walk = new(1, 0, 0); var held = Pelvis; Run(.5);
        Near(held + new Vector3(.5f, 0, 0), Pelvis);
        Assert.Contains("Coil Head enabled. Look time 2.5s; release delay 2s; freeze 20s; cooldown 20s.", Log);
        Assert.Contains("Coil Head disabled; released.", Log);
        Assert.False(Scene.Menu<BoolElement>("Enable Coil Head").Value);
        Assert.Equal("OFF  /  COILHEAD", StatusLine.ElementName);
    }

    [Theory, InlineData(false), InlineData(true)]
    public void AnNpcThatSeesThePlayerFreezesHimButNotThroughAWall(bool wall)
    {
        // The 4 × 4 × 0.2 box centred at (0, 1, 2) spans x −2..2, y −1..3 and z 1.9..2.1, a slab
        // across the z axis between the origin and the watcher drawn at (0, 1, 4).
        if (wall) { var box = new GameObject("Wall").AddComponent<BoxCollider>(); box.transform.position = new(0, 1, 2); box.size = new(4, 4, .2f); }
        Scene.Enable(NPCs); Run(3);
        Assert.Equal(!wall, Log.Contains("Frozen: 0 player(s), 1 NPC(s)."));
    }

    [Fact]
    public void AFusionPlayerWhoseFreshGazeSeesThePlayerWatches()
    {
        Scene.OpenLobby(); Scene.AddRemote(new(-1.5f, 0, 3));
        Scene.Enable(0); Run(3);
        Assert.Contains("Frozen: 1 player(s), 0 NPC(s).", Log);
    }

    [Fact]
    public void FreezeCycleHoldsThePoseThenReleasesCountsDownAndCoolsDown()
    {
        Scene.Walk = new(.5f, 0, 0); Scene.Enable(NPCs);
        // Two seconds is still inside the 2.5 s look time, and the next second passes it, so the
        // status turns to FROZEN.
        Run(2); Assert.StartsWith("LOOK TIME", StatusLine.ElementName);
        Run(1); var held = Pelvis;
        Assert.StartsWith("FROZEN", StatusLine.ElementName); Assert.Equal(new Color(1, .9f, .08f), StatusLine.ElementColor);
        Run(2); Near(held, Pelvis);
        // Once the NPC is turned away, the 2 s release delay applies: at 1.9 the player is still
        // FROZEN, and at 1.9 + 0.3 = 2.2 the release comes and the pelvis moves off the held x.
        Scene.TurnNpcAway(); Run(1.9);
        Assert.StartsWith("FROZEN", StatusLine.ElementName);
        Run(.3);
        Assert.Contains("Released: unseen; pose callbacks cleared.", Log);
        Assert.StartsWith("FREE  /  COUNTDOWN", StatusLine.ElementName); Assert.NotEqual(held.x, Pelvis.x);
        Run(16);
        Assert.StartsWith("FREE TO MOVE", StatusLine.ElementName); Assert.Equal(new Color(.2f, 1, .72f), StatusLine.ElementColor);
        Run(20);
        Assert.Equal("READY  /  UNSEEN", StatusLine.ElementName);
    }

    [Fact]
    public void CountdownHudShowsTheSecondsInTheHeadsetCorner()
    {
        Scene.Enable(NPCs); Run(3);
        var text = Assert.Single(Object.FindObjectsOfType<UnityEngine.UI.Text>());
        var root = text.transform.parent!;
        // The HUD shows the 20 s freeze time on layer 5, the same layer the outline draws use.
        Assert.Equal(("20", 5), (text.text, text.gameObject.layer));
        Assert.Same(Scene.Camera.transform, root.parent);
        // The HUD root sits to the lower left of the view and at least 1.15 in front of the camera
        // it is parented under.
        Assert.True(root.localPosition.x < 0 && root.localPosition.y < 0 && root.localPosition.z >= 1.15f);
        Sub("Display & highlights").Find<BoolElement>("VR countdown").Press(); Scene.Frame(Mod);
        Assert.Empty(Object.FindObjectsOfType<UnityEngine.UI.Text>());
    }

    [Fact]
    public void WatcherOutlinesDrawInTheChosenColourAndNotWhenSwitchedOff()
    {
        Scene.Enable(NPCs); Run(.5);
        var draw = Assert.Single(Graphics.Draws);
        // One outline per watcher, drawn at the NPC's place (0, 1, 4); a single press of the enum
        // switches the colour to white.
        Assert.Equal((5, new Color(1, .9f, .02f)), (draw.Layer, draw.Color));
        Near(new(0, 1, 4), draw.Matrix.MultiplyPoint3x4(Vector3.zero));
        Sub("Settings").Find<EnumElement>("Outline color").Press(); Scene.Frame(Mod);
        Assert.Equal(Color.white, Assert.Single(Graphics.Draws).Color);
        Sub("Display & highlights").Find<BoolElement>("Watcher outlines").Press(); Scene.Frame(Mod);
        Assert.Empty(Graphics.Draws);
    }

    [Theory, InlineData(RuntimePlatform.WindowsPlayer), InlineData(RuntimePlatform.Android)]
    public void OutgoingPoseIsHeldByTheHookOnPcAndTheHookIsSkippedOnQuest(RuntimePlatform platform)
    {
        Application.platform = platform;
        var readSkeleton = AccessTools.Method(typeof(RigPose), nameof(RigPose.ReadSkeleton));
        // Postfix count before the mod runs, with ?? 0 for a method Harmony has not patched; on
        // Quest it must stay the same.
        int hooks = Harmony.GetPatchInfo(readSkeleton)?.Postfixes.Count ?? 0;
        Scene.OpenLobby(); Scene.Enable(NPCs); Run(3);
        var hand = Scene.Rig.physicsRig.leftHand!;
        // The hand moves 1 along z after the freeze, so on PC the pose read for sending must still
        // carry the frozen position at tracked point 1.
        var frozen = hand.position; hand.position += new Vector3(0, 0, 1);
        var sent = new RigPose(); sent.ReadSkeleton(new(Scene.Rig));
        if (platform == RuntimePlatform.Android)
        {
            Assert.Contains("Quest Fusion: fresh-pose polling and metadata pose holds; managed detours skipped.", Log);
            Assert.Equal(hooks, Harmony.GetPatchInfo(readSkeleton)?.Postfixes.Count ?? 0);
        }
        else
        {
            Assert.Contains("PC Fusion: outgoing-pose hook ready", Log);
            Near(frozen, sent.TrackedPoints[1]!.position);
        }
    }

    [Fact]
    public void OwnFreezeIsPublishedAndAPeersFreezeIsHeldOnHisRig()
    {
        Scene.OpenLobby();
        var remote = Scene.AddRemote(new(-1.5f, 0, 3));
        var peer = remote.PlayerID!.Metadata!.Metadata;
        var remotePelvis = remote.RigRefs!.RigManager!.physicsRig.m_pelvis;
        Scene.Enable(Both); Run(3);
        // The own freeze is published with a 32-hex-digit field, a number and the 20 s freeze
        // time.
        Assert.Matches(@"^F\|[0-9a-f]{32}\|\d+\|20$", LocalPlayer.Metadata!.Metadata.Values[Key]);
        Scene.Walk = new(1, 0, 0);
        peer.TrySetMetadata(Key, "F|peer|1|10"); Run(.4);
        var held = remotePelvis.position;
        // The peer keeps rewriting its freeze with a rising second field every 0.4 s, and his
        // pelvis must stay where it was first held.
        for (int write = 2; write <= 5; write++) { peer.TrySetMetadata(Key, $"F|peer|{write}|10"); Run(.4); }
        Near(held, remotePelvis.position);
        peer.TrySetMetadata(Key, "R"); Run(.5);
        // More than 0.4 past the held x after R shows that the hold on his rig was lifted.
        Assert.True(remotePelvis.position.x > held.x + .4f);
        Scene.Menu<FunctionElement>("Emergency release / disable").Press();
        Assert.False(LocalPlayer.Metadata.Metadata.Values.ContainsKey(Key));
    }

    [Fact]
    public void TwoQuickTapsOfBothTriggersWithYAndBDisable()
    {
        Scene.Enable(NPCs); Run(.2);
        for (int tap = 0; tap < 2; tap++)
            foreach (bool down in new[] { true, false })
            {
                // Each tap holds both triggers at 1 and both B buttons down for one 0.1 run, then
                // lets go for another, so the two taps together take 0.4.
                Scene.Left.Trigger = Scene.Right.Trigger = down ? 1 : 0;
                Scene.Left.BButton = Scene.Right.BButton = down;
                Run(.1);
            }
        Assert.Contains("Coil Head disabled; released.", Log);
    }

    [Theory, InlineData(RuntimePlatform.Android, "assets/echolocation/shaders/echovertexcolor.shader"), InlineData(RuntimePlatform.WindowsPlayer, "UI/Default")]
    public void OnAndroidTheEmbeddedBundleSuppliesTheCountdownShader(RuntimePlatform platform, string shader)
    {
        Application.platform = platform;
        Scene.Enable(NPCs); Run(3);
        // On Android the countdown text takes its shader from the embedded bundle's asset name; on
        // PC it keeps UI/Default.
        Assert.Equal(shader, Assert.Single(Object.FindObjectsOfType<UnityEngine.UI.Text>()).material!.shader.name);
    }

    [Fact]
    public void SceneChangeReleasesEverythingAndShutdownRemovesTheHud()
    {
        Scene.OpenLobby(); var remote = Scene.AddRemote(new(-1.5f, 0, 3));
        remote.PlayerID!.Metadata!.Metadata.TrySetMetadata(Key, "F|peer|1|10");
        Scene.Enable(Both); Run(3);
        Mod.OnSceneWasLoaded(1, "Next");
        // The scene change must clear both rigs' late-update callbacks and onBeforeRender, remove
        // the HUD and withdraw the published freeze.
        Assert.Null(Scene.Rig.OnPostLateUpdate); Assert.Null(remote.RigRefs!.RigManager!.OnPostLateUpdate); Assert.Null(Application.onBeforeRender);
        Assert.Empty(Object.FindObjectsOfType<UnityEngine.UI.Text>());
        Assert.False(LocalPlayer.Metadata!.Metadata.Values.ContainsKey(Key));
        // The mod is still enabled, so a further run brings the HUD back, and deinitialising then
        // leaves no Canvas.
        Run(3); Assert.NotEmpty(Object.FindObjectsOfType<UnityEngine.UI.Text>());
        Mod.OnDeinitializeMelon();
        Assert.Empty(Object.FindObjectsOfType<Canvas>());
    }
}
