// Stand-in for the Unity engine (UnityEngine), which cannot be had here: not the real engine.
// Objects, components and their hierarchy, copies, a clock that the host advances, and plain values,
// just enough for the plugin's own code to run for real. Nothing is drawn and no sound is played.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> s_live = new();
        internal bool m_destroyed;
        private string m_name = "";

        public Object() { s_live.Add(this); }
        public virtual string name { get => m_name; set => m_name = value; }
        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;

        internal static IEnumerable<T> Live<T>() => s_live.OfType<T>().ToArray();

        /// <summary>Ends every live object, so that the next game starts in an empty world.</summary>
        internal static void DestroyAll() { foreach (var o in s_live.OfType<GameObject>().Where(g => !g.transform.parent).ToArray()) DestroyImmediate(o); s_live.Clear(); }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy : o is GameObject g && g.activeInHierarchy).ToArray();

        /// <summary>
        /// worldPositionStays is ignored: the copy always keeps the original's local position and
        /// rotation under the parent, as Unity does only when it is false.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) =>
            Place(Clone(original), parent, original.transform.localPosition, original.transform.localRotation);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Place(Clone(original), null, position, rotation);

        private static GameObject Place(GameObject copy, Transform parent, Vector3 position, Quaternion rotation)
        {
            copy.transform.localPosition = position; copy.transform.localRotation = rotation;
            copy.transform.SetParent(parent, false);
            return copy;
        }

        /// <summary>Copies the whole hierarchy; references to objects inside it point at their copies.</summary>
        private static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject Shell(GameObject source)
            {
                var go = new GameObject(source.name, false) { layer = source.layer, m_active = source.m_active };
                map[source] = go;
                foreach (var c in source.m_components)
                {
                    var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                    copy.gameObject = go; go.m_components.Add(copy); map[c] = copy;
                }
                foreach (Transform child in source.transform) Shell(child.gameObject);
                return go;
            }
            // The copy keeps the original's name, whereas Unity's Instantiate adds "(Clone)" to
            // the root's name.
            GameObject root = Shell(original);
            // Copies every instance field of each component, private and unserialized ones
            // included, and skips only delegates. Unity copies only serialized fields.
            foreach (var pair in map)
                if (pair.Key is Component c)
                    for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(pair.Value, CopyValue(f.GetValue(c), map));
            root.transform.m_parent = null;
            return root;
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: case string: return value;
                case Delegate: return null;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case Array array:
                    var items = (Array)array.Clone();
                    for (int i = 0; i < items.Length; i++) items.SetValue(CopyValue(array.GetValue(i), map), i);
                    return items;
                case IList list:
                    var newList = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) newList.Add(CopyValue(item, map));
                    return newList;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            object clone = RuntimeHelpers.GetUninitializedObject(type);
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(clone, CopyValue(f.GetValue(value), map));
            return clone;
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                Transform transform = go.transform;
                foreach (Transform child in transform) DestroyImmediate(child.gameObject);
                foreach (var c in go.m_components.Skip(1).Reverse().ToArray()) DestroyImmediate(c);
                transform.m_parent?.m_children.Remove(transform);
                transform.m_destroyed = true;
                s_live.Remove(transform);
            }
            else if (obj is Component component)
            {
                component.gameObject.m_components.Remove(component);
                if (component.m_awake) component.Call("OnDestroy");
            }
            obj.m_destroyed = true;
            s_live.Remove(obj);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        internal bool m_active = true;
        public int layer;

        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            if (withTransform) m_components.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag and wakes newly active components. Unlike Unity, no OnEnable or
        /// OnDisable is ever called.
        /// </summary>
        public void SetActive(bool value) { m_active = value; Wake(this); }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this; m_components.Add(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Below<T>(includeInactive).ToArray();
        private IEnumerable<T> Below<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return Enumerable.Empty<T>();
            return m_components.OfType<T>().Concat(transform.m_children.SelectMany(c => c.gameObject.Below<T>(includeInactive)));
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return default;
        }

        /// <summary>Runs Awake once for each component of an active hierarchy.</summary>
        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToArray()) c.Wake();
            foreach (Transform child in go.transform) Wake(child.gameObject);
        }
    }

    public class Component : Object
    {
        internal bool m_awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void Wake()
        {
            if (m_awake || !this) return;
            m_awake = true;
            // Awake and OnDestroy are the only messages this stub calls. Unlike Unity, OnEnable,
            // OnDisable, Start and Update never run; repeating work runs only through Time.
            Call("Awake");
        }
        internal void Call(string method)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// Matches direct children by exact name only. Unity's Find also accepts a slash-separated
        /// path.
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.name == n);
        public Vector3 lossyScale => m_parent ? Vector3.Scale(m_parent.lossyScale, localScale) : localScale;
        public Vector3 position => m_parent ? m_parent.TransformPoint(localPosition) : localPosition;
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return m_parent ? m_parent.TransformPoint(p) : p;
        }
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            GameObject.Wake(gameObject);
        }
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Time.Repeat(this, methodName, time, repeatRate);
    }

    public class ScriptableObject : Object { }

    /// <summary>The game clock. The host advances it; repeating invocations run as it passes them.</summary>
    public static class Time
    {
        private sealed class Invocation { public MonoBehaviour target; public string method; public float next, rate; }
        private static readonly List<Invocation> s_invocations = new();
        public static float time { get; private set; }

        internal static void Repeat(MonoBehaviour target, string method, float delay, float rate) =>
            s_invocations.Add(new Invocation { target = target, method = method, next = time + delay, rate = rate });

        /// <summary>
        /// The clock moves only when this is called, not on its own each frame as Unity's does.
        /// </summary>
        public static void Advance(float seconds)
        {
            time += seconds;
            foreach (var i in s_invocations.ToArray())
            {
                if (!i.target) { s_invocations.Remove(i); continue; }
                for (; i.next <= time && i.target; i.next += i.rate)
                    if (i.target.isActiveAndEnabled) i.target.Call(i.method);
            }
        }

        internal static void Reset() { time = 0; s_invocations.Clear(); }
    }

    /// <summary>
    /// Quit here leaves the process running so a new game can start, unlike Unity, which closes the
    /// player.
    /// </summary>
    public static class Application
    {
        /// <summary>Ends the running game: every object is destroyed and the clock starts again.</summary>
        public static void Quit() { Object.DestroyAll(); Time.Reset(); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>().ToArray();
    }

    public static class SystemInfo
    {
        /// <summary>Null when the process was started with -nographics, as a dedicated server is.</summary>
        public static readonly GraphicsDeviceType graphicsDeviceType =
            Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft also reads properties, dictionaries and top-level arrays. Unity's JsonUtility
        /// does not, and it fills only public or [SerializeField] fields.
        /// </summary>
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(axis, v) * 2;
            return v + t * q.w + Vector3.Cross(axis, t);
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * .5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }
        private void SetMinMax(Vector3 low, Vector3 high) { size = high - low; center = low + size * .5f; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>(), normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public int[] triangles = Array.Empty<int>();
        public Bounds bounds;
        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.FirstOrDefault(), Vector3.zero);
            foreach (var v in vertices) bounds.Encapsulate(v);
        }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public class Renderer : Behaviour { public Material sharedMaterial; }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }
    public class Collider : Behaviour { }
    public sealed class BoxCollider : Collider { public Vector3 center, size; }
    public sealed class Rigidbody : Component { public float mass = 1f; }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public sealed class LODGroup : Behaviour
    {
        private LOD[] m_lods = Array.Empty<LOD>();
        public void SetLODs(LOD[] lods) => m_lods = lods;
        public LOD[] GetLODs() => m_lods;
        /// <summary>
        /// Does nothing here; Unity recomputes the group's bounds from its renderers.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes the size from a PNG's header; false for anything that is no PNG.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            // Reads only the size and never decodes pixels. JPEG data, which Unity also loads,
            // gives false here.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            texture.width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            texture.height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is dropped, whereas a Unity sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect };
    }

    public sealed class Material : Object
    {
        private readonly HashSet<string> m_properties;
        private readonly Dictionary<string, object> m_values = new();
        private readonly HashSet<string> m_keywords = new();
        public Texture mainTexture;
        public Vector2 mainTextureScale = Vector2.one, mainTextureOffset;

        public Material(params string[] properties) { m_properties = new HashSet<string>(properties); }
        public Material(Material source)
        {
            m_properties = new HashSet<string>(source.m_properties); m_values = new Dictionary<string, object>(source.m_values);
            m_keywords = new HashSet<string>(source.m_keywords); mainTexture = source.mainTexture; name = source.name;
        }
        public bool HasProperty(string property) => m_properties.Contains(property);
        public void SetColor(string property, Color value) => m_values[property] = value;
        public void SetTexture(string property, Texture value) => m_values[property] = value;
        public void SetFloat(string property, float value) => m_values[property] = value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float min, max;
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; }
            public static implicit operator MinMaxCurve(float value) => new(value, value);
        }
        public sealed class MainModule { public MinMaxCurve startSize, startLifetime, startSpeed; public Color startColor; public int maxParticles; }
        public sealed class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime; }
        public sealed class ShapeModule { public float radius; }

        public MainModule main { get; private set; } = new();
        public EmissionModule emission { get; private set; } = new();
        public ShapeModule shape { get; private set; } = new();
        /// <summary>
        /// Does nothing here; Unity stops the system emitting and, with StopEmittingAndClear,
        /// removes its particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }
    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public bool mute, loop, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        /// <summary>
        /// Changes only through Play and Stop, even with no clip. playOnAwake is never acted on,
        /// whereas Unity starts an enabled source that has a clip when it awakes.
        /// </summary>
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}
