// The host's part: loads the mod as MelonLoader does, builds a small stand-in scene, and drives
// its frames in Unity's order.
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Utilities;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace CoilHead.Example;

/// <summary>
/// Holds one built scene's local rig, NPC and headset camera. Build must come first, because it
/// resets global state, and OpenLobby, AddRemote and TurnNpcAway read the Rig and Npc that Build
/// sets.
/// </summary>
public sealed class Scene
{
    /// <summary>
    /// Frame advances the clock by exactly this step, about 0.0111 s, so 90 frames make one second.
    /// </summary>
    public const double Step = 1 / 90.0;
    public RigManager Rig = null!;
    public AIBrain Npc = null!;
    public Camera Camera = null!;
    /// <summary>
    /// Build puts these two into MarrowGame.xr, so setting their fields is how input reaches the
    /// mod.
    /// </summary>
    public readonly XRController Left = new(), Right = new();
    /// <summary>How fast, in metres a second, the host moves every rig's bodies.</summary>
    public Vector3 Walk;

    /// <summary>Finds the mod by the MelonInfo of the CoilHead assembly, creates it and initialises it.</summary>
    public static MelonMod Load()
    {
        // GetCustomAttribute gives null when the assembly has no MelonInfo, and reading info then
        // throws. CreateInstance needs a public parameterless constructor on the named type.
        var info = Assembly.Load("CoilHead").GetCustomAttribute<MelonInfoAttribute>()!;
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        mod.OnInitializeMelon();
        return mod;
    }

    /// <summary>Clears the last scene, then places the local player with a headset camera and one
    /// NPC four metres in front whose eye faces the player.</summary>
    public static Scene Build()
    {
        // Resetting the lobby flag, the player list, the local metadata, the draws and the menu
        // root lets Build start a run afresh. After the root page is replaced, a page made under
        // the old root is no longer found by Menu and Status.
        SceneManager.LoadScene(0);
        NetworkInfo.HasServer = false; NetworkPlayer.Players.Clear(); LocalPlayer.Metadata = null;
        Application.platform = RuntimePlatform.WindowsPlayer; Graphics.Draws.Clear(); Page.Root = new("Root", Color.white);
        var scene = new Scene { Rig = BuildRig("Local rig", Vector3.zero) };
        var head = scene.Rig.physicsRig.m_head;
        Player.RigManager = scene.Rig; Player.Head = head;
        Player.LeftController = Child(scene.Rig.transform, "Left controller").gameObject.AddComponent<BaseController>();
        Player.RightController = Child(scene.Rig.transform, "Right controller").gameObject.AddComponent<BaseController>();
        scene.Camera = Child(head, "Headset camera").gameObject.AddComponent<Camera>();
        Player.ControllerRig = Child(scene.Rig.transform, "Controller rig").gameObject.AddComponent<ControllerRig>();
        Player.ControllerRig.cameras = new[] { scene.Camera };
        MarrowGame.xr = new XRApi { LeftController = scene.Left, RightController = scene.Right };
        scene.Npc = BuildNpc(new(0, 0, 4), head.position);
        return scene;
    }

    public static RigManager BuildRig(string name, Vector3 position)
    {
        var rig = new GameObject(name).AddComponent<RigManager>();
        rig.transform.position = position;
        var physics = rig.physicsRig = Child(rig.transform, "PhysicsRig").gameObject.AddComponent<PhysicsRig>();
        Rigidbody Body(string part, float height)
        {
            var body = Child(physics.transform, part, new(0, height, 0)).gameObject.AddComponent<Rigidbody>();
            body.gameObject.AddComponent<BoxCollider>().size = new(.3f, .3f, .3f);
            return body;
        }
        // Pelvis at 1 m, head at 1.7 m, feet at 0.1 m and knee at 0.5 m. Frame's Walk moves only
        // these four bodies, through selfRbs, and not the hands or the avatar.
        var (pelvis, head, feet, knee) = (Body("Pelvis", 1f), Body("Head", 1.7f), Body("Feet", .1f), Body("Knee", .5f));
        physics.selfRbs = new[] { pelvis, head, feet, knee };
        (physics.m_pelvis, physics.m_head, physics.rbFeet, physics.rbKnee) = (pelvis.transform, head.transform, feet, knee);
        (physics.leftHand, physics.rightHand) = (Child(physics.transform, "Left hand", new(-.3f, 1.2f, .3f)), Child(physics.transform, "Right hand", new(.3f, 1.2f, .3f)));
        rig.avatar = Child(rig.transform, "Avatar").gameObject.AddComponent<Avatar>();
        var hips = Child(rig.avatar.transform, "Hips", new(0, 1, 0));
        Child(hips, "Spine", new(0, .3f, 0));
        var skin = Child(hips, "Body").gameObject.AddComponent<SkinnedMeshRenderer>();
        (skin.sharedMesh, skin.rootBone) = (Box(.4f, 1.8f, .3f), hips);
        rig.health = rig.gameObject.AddComponent<Health>();
        return rig;
    }

    /// <summary>
    /// The body sits 1 m up with a 2 m tall box mesh and collider, so it spans the ground to 2 m.
    /// </summary>
    public static AIBrain BuildNpc(Vector3 position, Vector3 lookAt)
    {
        var brain = new GameObject("NPC").AddComponent<AIBrain>();
        brain.transform.position = position;
        brain.behaviour = brain.gameObject.AddComponent<BehaviourBaseNav>();
        brain.behaviour.eyeTran = Child(brain.transform, "Eye", new(0, 1.6f, 0));
        Face(brain.behaviour.eyeTran, lookAt);
        brain.puppetMaster = Child(brain.transform, "PuppetMaster").gameObject.AddComponent<PuppetMaster>();
        brain.puppetMaster.targetRoot = Child(brain.transform, "Root");
        var body = Child(brain.puppetMaster.transform, "Body", new(0, 1, 0)).gameObject;
        body.AddComponent<MeshFilter>().sharedMesh = Box(.5f, 2f, .5f);
        body.AddComponent<MeshRenderer>();
        body.AddComponent<BoxCollider>().size = new(.5f, 2f, .5f);
        return brain;
    }

    /// <summary>Opens a Fusion lobby with the local player in it.</summary>
    public void OpenLobby()
    {
        // Build empties the player list, so this must follow it. LocalPlayer.Metadata is the local
        // player's own PlayerMetadata object, so what the mod publishes also shows on the local
        // NetworkPlayer. That player has no RigSkeleton, so it gets no RigPose.
        NetworkInfo.HasServer = true;
        var local = new NetworkPlayer { PlayerID = new() { IsMe = true }, RigRefs = new() { RigManager = Rig, Headset = Rig.physicsRig.m_head } };
        LocalPlayer.Metadata = local.PlayerID.Metadata;
        NetworkPlayer.Players.Add(local);
    }

    /// <summary>A remote player whose head faces the local player's; each frame brings a fresh pose.</summary>
    public NetworkPlayer AddRemote(Vector3 position)
    {
        // Program's (-1.5, 0, 3) puts the remote head at (-1.5, 1.7, 3). Facing (0, 1.7, 0) gives
        // yaw atan2(1.5, -3) ≈ 153.4° and pitch 0.
        var rig = BuildRig("Remote rig", position);
        Face(rig.physicsRig.m_head, Rig.physicsRig.m_head.position);
        var player = new NetworkPlayer { PlayerID = new(), RigRefs = new() { RigManager = rig, Headset = rig.physicsRig.m_head }, RigSkeleton = new(rig) };
        NetworkPlayer.Players.Add(player);
        return player;
    }

    /// <summary>Presses "Who can freeze you" that many times from Players, then "Enable Coil Head".</summary>
    public static void Enable(int modePresses)
    {
        // The mode presses go before the enable press. A bool press toggles, so a second Enable
        // turns the mod off again.
        for (int press = 0; press < modePresses; press++) Menu<EnumElement>("Who can freeze you").Press();
        Menu<BoolElement>("Enable Coil Head").Press();
    }

    /// <summary>
    /// The eye aims 10 m along +z at its own height, giving yaw 0 and pitch 0, away from the player
    /// at the origin.
    /// </summary>
    public void TurnNpcAway() => Face(Npc.behaviour.eyeTran, Npc.transform.position + new Vector3(0, 1.6f, 10));

    /// <summary>One frame: the fixed step, then update, late update, the rigs' post-late update
    /// and the before-render callbacks.</summary>
    public void Frame(MelonMod mod)
    {
        // The clock moves first so every callback sees the new time. Poses are read before Walk
        // moves the bodies, so a pose shows the rig before this frame's move. A Walk of (0.2, 0,
        // 0) moves each body about 0.0022 m a frame.
        Time.realtimeSinceStartupAsDouble += Step;
        Graphics.Draws.Clear();
        foreach (var player in NetworkPlayer.Players)
            if (player.RigSkeleton != null) { var pose = new RigPose(); pose.ReadSkeleton(player.RigSkeleton); player.RigPose = pose; }
        var rigs = Object.FindObjectsOfType<RigManager>();
        foreach (var rig in rigs)
            foreach (var body in rig.physicsRig.selfRbs) body.position += Walk * (float)Step;
        mod.OnFixedUpdate();
        mod.OnUpdate();
        mod.OnLateUpdate();
        foreach (var rig in rigs) rig.OnPostLateUpdate?.Invoke();
        Application.onBeforeRender?.Invoke();
    }

    /// <summary>
    /// The loop stops within half a step of the end so that rounding adds no frame. For one second,
    /// 89 frames leave the clock 0.011 s short, and the 90th frame reaches the end.
    /// </summary>
    public void Run(MelonMod mod, double seconds) { for (var end = Time.realtimeSinceStartupAsDouble + seconds; Time.realtimeSinceStartupAsDouble < end - Step / 2;) Frame(mod); }

    /// <summary>The "Coil Head" page's element of that name, or its status line.</summary>
    public static T Menu<T>(string name) where T : Element => Page.Root!.Find<Page>("Coil Head").Find<T>(name);
    /// <summary>
    /// Find throws when there is no "Coil Head" page, and Elements[0] throws on an empty page.
    /// </summary>
    public static string Status => Page.Root!.Find<Page>("Coil Head").Elements[0].ElementName;

    /// <summary>
    /// The NPC's eye at (0, 1.6, 4) facing (0, 1.7, 0) gives to = (0, 0.1, -4). That is yaw 180°
    /// and pitch -atan2(0.1, 4) ≈ -1.4°, and a negative X angle tilts the eye up.
    /// </summary>
    public static void Face(Transform eye, Vector3 target)
    {
        var to = target - eye.position;
        float yaw = MathF.Atan2(to.x, to.z) * 180 / MathF.PI, pitch = -MathF.Atan2(to.y, MathF.Sqrt(to.x * to.x + to.z * to.z)) * 180 / MathF.PI;
        eye.rotation = Quaternion.Euler(pitch, yaw, 0);
    }

    /// <summary>
    /// SetParent with worldPositionStays false means the position at is measured from the parent.
    /// </summary>
    public static Transform Child(Transform parent, string name, Vector3 at = default)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false); child.localPosition = at;
        return child;
    }

    /// <summary>
    /// Each corner takes its signs from the bits of its index: bit 0 picks x, bit 1 picks y and bit
    /// 2 picks z. Index 5 gives (x/2, -y/2, z/2), and the bounds become a box centred on the
    /// origin.
    /// </summary>
    private static Mesh Box(float x, float y, float z)
    {
        var mesh = new Mesh { name = "Box" };
        mesh.vertices = new Vector3[8].Select((_, i) => new Vector3((i & 1) == 0 ? -x / 2 : x / 2, (i & 2) == 0 ? -y / 2 : y / 2, (i & 4) == 0 ? -z / 2 : z / 2)).ToArray();
        mesh.RecalculateBounds();
        return mesh;
    }
}
