// Stand-in for SLZ's Marrow: the rig, NPC brain and XR input parts the mod reads, as plain
// components whose fields the host fills and whose callbacks the host invokes.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public sealed class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig = null!;
        public Avatar avatar = null!;
        public Health health = null!;
        /// <summary>The host invokes it after the rig's late update.</summary>
        public Il2CppSystem.Action? OnPostLateUpdate;
    }
    public sealed class PhysicsRig : MonoBehaviour
    {
        public Rigidbody[] selfRbs = Array.Empty<Rigidbody>();
        public Rigidbody? rbFeet, rbKnee;
        public Transform m_head = null!, m_pelvis = null!;
        public Transform? leftHand, rightHand;
    }
    public sealed class Avatar : MonoBehaviour { }
    public sealed class Health : MonoBehaviour { public float curr_Health = 100; }
    public sealed class BaseController : MonoBehaviour { }
    public sealed class ControllerRig : MonoBehaviour { public Camera[] cameras = Array.Empty<Camera>(); }
}

namespace Il2CppSLZ.Marrow.AI
{
    public sealed class AIBrain : MonoBehaviour
    {
        public bool isDead;
        public BehaviourBaseNav behaviour = null!;
        public PuppetMaster puppetMaster = null!;
    }
    public sealed class BehaviourBaseNav : MonoBehaviour { public Transform eyeTran = null!; }
    public sealed class PuppetMaster : MonoBehaviour { public bool isAlive = true; public Transform targetRoot = null!; }
}

namespace Il2CppSLZ.Marrow.Input
{
    public sealed class XRApi { public XRController? LeftController, RightController; }
    /// <summary>Set by the host from the controller it reads; BButton is Y on the left hand.</summary>
    public sealed class XRController { public float Trigger; public bool BButton; }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    public static class MarrowGame { public static Input.XRApi? xr; }
}
