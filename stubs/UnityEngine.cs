// Stand-in for UnityEngine (with .UI, .Events, .Rendering and .SceneManagement): a plain object
// model with a transform hierarchy, box-collider raycasts, and a renderer that only records what
// it is asked to draw. No engine runs here; the host sets the time and the platform and calls
// what is subscribed.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11 }
    public enum StereoTargetEyeMask { None, Left, Right, Both }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleCenter = 4 }

    /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
    public class Object : Il2CppObjectBase
    {
        private static int _lastId;
        private int _id = ++_lastId;
        private bool _destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        /// <summary>
        /// Destruction happens at once here, and OnDestroy runs before the call returns; Unity
        /// waits until the end of the current frame's update.
        /// </summary>
        public static void Destroy(Object? obj) { if (obj is null || obj._destroyed) return; obj._destroyed = true; obj.OnDestroy(); }
        private protected virtual void OnDestroy() { }
        /// <summary>
        /// Only the object's own fields are copied: a cloned GameObject shares the original's
        /// component list and transform and is not added to Live, whereas Unity clones the whole
        /// hierarchy with new components.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.MemberwiseClone();
            copy._id = ++_lastId; copy.name = original.name + "(Clone)";
            return copy;
        }
        /// <summary>
        /// Any object can be marked here, though LoadScene only looks at roots; Unity applies this
        /// only to root GameObjects, or components on them, and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { if ((target as GameObject ?? (target as Component)?.gameObject) is { } kept) kept.Kept = true; }
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().Where(c => c != null).ToArray();
        public static bool operator ==(Object? a, Object? b) => a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && _destroyed;
        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();
        internal bool Kept;
        private bool _active = true;
        public GameObject(string name, params Il2CppSystem.Type[] components)
        {
            this.name = name; Live.Add(this);
            transform = (Transform)Attach(components.Any(t => t.Managed == typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type.Managed)) Attach((Component)Activator.CreateInstance(type.Managed)!);
        }
        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && this != null && (transform.parent is not { } parent || parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;
        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());
        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault(c => c != null)!;
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var found = new List<T>(); Collect(found, includeInactive); return found.ToArray();
        }
        private void Collect<T>(List<T> found, bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(Components.OfType<T>().Where(c => c != null));
            foreach (var child in transform.Children) child.gameObject.Collect(found, includeInactive);
        }
        private Component Attach(Component component) { component.gameObject = this; Components.Add(component); return component; }
        private protected override void OnDestroy()
        {
            Live.Remove(this);
            foreach (var component in Components) Destroy(component);
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Transform? _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform? parent { get => _parent; set => SetParent(value, true); }
        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent is null ? local : _parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(localRotation) * ((_parent is null ? point : _parent.InverseTransformPoint(point)) - localPosition);
            return new(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
        public void SetParent(Transform? parent, bool worldPositionStays)
        {
            var (worldPosition, worldRotation) = (position, rotation);
            _parent?.Children.Remove(this); _parent = parent; parent?.Children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is not null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
    }

    public sealed class RectTransform : Transform { public Vector2 sizeDelta, anchorMin, anchorMax, pivot; }

    /// <summary>No simulation runs: position and rotation are those of its transform.</summary>
    public sealed class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public bool isKinematic;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void WakeUp() { }
    }

    public class Collider : Component { public bool enabled = true; }
    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            // Slab test in the box's own space; a ray that starts inside the box does not hit it,
            // as in Unity.
            var start = transform.InverseTransformPoint(origin) - center;
            var step = transform.InverseTransformPoint(origin + direction) - center - start;
            float[] o = { start.x, start.y, start.z }, d = { step.x, step.y, step.z }, half = { size.x / 2, size.y / 2, size.z / 2 };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                if (MathF.Abs(d[axis]) < 1e-8f) { if (MathF.Abs(o[axis]) > half[axis]) { distance = 0; return false; } continue; }
                float a = (-half[axis] - o[axis]) / d[axis], b = (half[axis] - o[axis]) / d[axis];
                near = MathF.Max(near, MathF.Min(a, b)); far = MathF.Min(far, MathF.Max(a, b));
            }
            distance = near;
            return near <= far && near >= 0 && near <= maxDistance;
        }
    }
    public struct RaycastHit { public Collider collider; public float distance; public Transform transform => collider.transform; }
    public static class Physics
    {
        /// <summary>Fills results with the enabled box colliders the ray enters, in no particular
        /// order, as in Unity, and returns how many.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance)
        {
            int count = 0;
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
                if (count < results.Length && box.enabled && box.Raycast(origin, direction.normalized, maxDistance, out var distance)) results[count++] = new() { collider = box, distance = distance };
            return count;
        }
    }

    public sealed class Camera : Behaviour
    {
        public enum StereoscopicEye { Left, Right }
        private readonly Matrix4x4[] _stereo = new Matrix4x4[2];
        /// <summary>The first enabled camera; no tags are kept here.</summary>
        public static Camera? main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;
        public int cullingMask = -1;
        public float nearClipPlane = .3f;
        public Matrix4x4 GetStereoProjectionMatrix(StereoscopicEye eye) => _stereo[(int)eye];
        public void SetStereoProjectionMatrix(StereoscopicEye eye, Matrix4x4 matrix) => _stereo[(int)eye] = matrix;
    }
    public sealed class Canvas : Behaviour { public Camera? worldCamera; public RenderMode renderMode; public int sortingOrder; }
    public sealed class Font : Object { }
    public static class Resources
    {
        private static readonly Dictionary<string, Object> Builtin = new();
        public static T GetBuiltinResource<T>(string path) where T : Object, new() =>
            Builtin.TryGetValue(path, out var found) && found is T kept && kept != null ? kept : (T)(Builtin[path] = new T { name = path });
    }

    /// <summary>The stand-in shaders declare no properties: a property exists once it is set.</summary>
    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _properties;
        public Material(Shader shader) { this.shader = shader; name = shader.name; _properties = new(); }
        public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; _properties = new(source._properties); }
        public Shader shader { get; }
        public int renderQueue { get; set; }
        public bool HasProperty(string name) => _properties.ContainsKey(name);
        public void SetInt(string name, int value) => _properties[name] = value;
        public void SetColor(string name, Color value) => _properties[name] = value;
        public void SetTexture(string name, Texture2D value) => _properties[name] = value;
    }
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new();
        public void Clear() => _colors.Clear();
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var color) ? color : default;
    }
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new();
        /// <summary>No GPU is asked: a host may mark a shader unsupported.</summary>
        public bool isSupported { get; set; } = true;
        /// <summary>
        /// A name never asked for before makes a new shader here, where Unity returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => Loaded.TryGetValue(name, out var shader) && shader != null ? shader : Loaded[name] = new Shader { name = name };
    }
    public sealed class Texture2D : Object { public static Texture2D whiteTexture { get; } = new() { name = "UnityWhite" }; }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// The getter gives the stored array itself, so writing into it changes the mesh; Unity's
        /// getter returns a copy.
        /// </summary>
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Color[] colors { get; private set; } = Array.Empty<Color>();
        public int vertexCount => vertices.Length;
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = min;
            foreach (var v in vertices)
            {
                min = new(MathF.Min(min.x, v.x), MathF.Min(min.y, v.y), MathF.Min(min.z, v.z));
                max = new(MathF.Max(max.x, v.x), MathF.Max(max.y, v.y), MathF.Max(max.z, v.z));
            }
            bounds = new((min + max) * .5f, max - min);
        }
        public void SetColors(Il2CppStructArray<Color> inColors)
        {
            colors = new Color[inColors.Length];
            for (int i = 0; i < colors.Length; i++) colors[i] = inColors[i];
        }
    }
    public sealed class MeshFilter : Component { public Mesh? sharedMesh; }
    public class Renderer : Component
    {
        public bool enabled = true;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh? sharedMesh;
        public Transform? rootBone;
        /// <summary>No bones deform here: the bake is the shared mesh, scaled by the transform when asked.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            var scale = useScale ? transform.lossyScale : Vector3.one;
            mesh.vertices = sharedMesh!.vertices.Select(v => Vector3.Scale(v, scale)).ToArray();
            mesh.subMeshCount = sharedMesh.subMeshCount;
        }
    }
    public static class Graphics
    {
        public readonly record struct DrawCall(Mesh Mesh, Matrix4x4 Matrix, int Layer, Color Color);
        /// <summary>Each draw since the host last cleared the list; nothing is rendered.</summary>
        public static readonly List<DrawCall> Draws = new();
        /// <summary>
        /// Only the mesh, matrix, layer and the block's _Color are kept; the material, camera,
        /// submesh, shadow and probe arguments are ignored, where Unity renders with them. A block
        /// that has no _Color records GetColor's default, not white.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera? camera, int submeshIndex,
            MaterialPropertyBlock? properties, ShadowCastingMode castShadows, bool receiveShadows, Transform? probeAnchor,
            LightProbeUsage lightProbeUsage, object? lightProbeProxyVolume) =>
            Draws.Add(new(mesh, matrix, layer, properties?.GetColor("_Color") ?? Color.white));
    }

    /// <summary>Unity's bundle format is not read here: any non-empty bytes make a bundle whose
    /// assets are made by name when loaded, and destroyed with it.</summary>
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> _loaded = new();
        public static AssetBundle? LoadFromMemory(byte[] binary) => binary.Length == 0 ? null : new AssetBundle();
        public T LoadAsset<T>(string name) where T : Object, new() { var asset = new T { name = name }; _loaded.Add(asset); return asset; }
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var asset in _loaded) Destroy(asset);
            _loaded.Clear(); Destroy(this);
        }
    }

    public static class Application
    {
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
        /// <summary>The host invokes it once a frame, before rendering.</summary>
        public static UnityAction? onBeforeRender;
    }
    public static class Time
    {
        /// <summary>Advanced by the host; both clocks run together here.</summary>
        public static double realtimeSinceStartupAsDouble { get; set; }
        public static float unscaledTime => (float)realtimeSinceStartupAsDouble;
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Destroys every root object that DontDestroyOnLoad did not keep; no scene is read.</summary>
        public static void LoadScene(int sceneBuildIndex)
        {
            foreach (var root in GameObject.Live.Where(g => !g.Kept && g.transform.parent is null).ToArray()) Object.Destroy(root);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        private static Material? _default;
        public static Material defaultGraphicMaterial => _default != null ? _default : _default = new Material(Shader.Find("UI/Default"));
        public Color color = Color.white;
        public Material? material;
        public bool raycastTarget = true;
    }
    public sealed class Text : Graphic
    {
        public string text = "";
        public Font? font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool supportRichText = true;
    }
    public sealed class Shadow : Behaviour { public Color effectColor; public Vector2 effectDistance; }
}

namespace UnityEngine.Events
{
    public sealed class UnityAction : Il2CppSystem.Delegate
    {
        private UnityAction(System.Action inner) : base(inner) { }
        public static implicit operator UnityAction(System.Action inner) => new(inner);
        public static UnityAction? operator +(UnityAction? a, UnityAction? b) => a == null ? b : b == null ? a : new(a.Inner + b.Inner);
        public static UnityAction? operator -(UnityAction? a, UnityAction? b) => a == null || b == null ? a : System.Delegate.Remove(a.Inner, b.Inner) is System.Action rest ? new(rest) : null;
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Always = 8 }
    public enum CullMode { Off }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum ShadowCastingMode { Off }
    public enum LightProbeUsage { Off }
}
