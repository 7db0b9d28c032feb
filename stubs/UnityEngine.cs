// Stand-in for Unity's UnityEngine assembly, which can't be had here: only the members the plugin
// calls, with plain bodies. Not shipped with the plugin.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { DontUnloadUnusedAsset = 32 }

    public class Object
    {
        // Every object made, for Resources.FindObjectsOfTypeAll
        internal static readonly List<Object> all = new List<Object>();

        public string name;
        public HideFlags hideFlags;

        public Object() { all.Add(this); }

        /// <summary>
        /// Does nothing, unlike Unity, which keeps the target's root object through later scene
        /// loads; loading a scene here destroys nothing.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Copies the original's GameObject with its children and components. References inside
        /// the copied hierarchy point at the copies, and each copied component wakes, as in Unity.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var copies = new Dictionary<Object, Object>();
            Copy(original is Component c ? c.gameObject : (GameObject)(Object)original, parent, copies);
            foreach (Object copy in copies.Values) Remap(copy, copies);
            foreach (Object copy in copies.Values.ToList()) if (copy is Component component) GameObject.Wake(component);
            // The copy keeps the original's name, unlike Unity, which adds "(Clone)" to the copy's
            // name.
            return (T)copies[original];
        }

        static Object Clone(Object source, Dictionary<Object, Object> copies)
        {
            Object copy = (Object)source.MemberwiseClone();
            all.Add(copy);
            return copies[source] = copy;
        }

        static void Copy(GameObject source, Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = (GameObject)Clone(source, copies);
            copy.components = new List<Component>();
            foreach (Component component in source.components)
            {
                var part = (Component)Clone(component, copies);
                part.gameObject = copy;
                copy.components.Add(part);
            }
            copy.transform.children = new List<Transform>();
            copy.transform.parentTransform = null;
            copy.transform.SetParent(parent, false);
            foreach (Transform child in source.transform.children) Copy(child.gameObject, copy.transform, copies);
        }

        static void Remap(Object copy, Dictionary<Object, Object> copies)
        {
            for (Type type = copy.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(copy);
                    if (value is Object o && copies.TryGetValue(o, out Object mapped)) field.SetValue(copy, mapped);
                    else if (value is Array array)
                    {
                        // Arrays are copied, as Unity serializes them with the object
                        array = (Array)array.Clone();
                        for (int i = 0; i < array.Length; i++)
                            if (array.GetValue(i) is Object e && copies.TryGetValue(e, out Object m)) array.SetValue(m, i);
                        field.SetValue(copy, array);
                    }
                }
            }
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        public int layer;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>As in Unity, the new component's Awake runs before AddComponent returns.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            Wake(component);
            return component;
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal static void Wake(Component component)
        {
            MethodInfo awake = component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // An exception thrown in Awake reaches the caller here, unlike Unity, which logs it
            // and lets AddComponent or Instantiate return.
            try { awake?.Invoke(component, null); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;

        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>(GetComponents<T>());
            foreach (Transform child in transform.children) found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class MonoBehaviour : Component { }
    public class ScriptableObject : Object { }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }

        /// <summary>
        /// worldPositionStays is ignored and localPosition is kept, unlike Unity, which with true
        /// changes the local position, rotation and scale so the world pose stays.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
        }

        /// <summary>
        /// A root object gives 0, unlike Unity, which gives its index among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(index, this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, sizeDelta;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        // The anchors are taken to meet at the parent's pivot, so the anchored position is the
        // local position.
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        /// <summary>
        /// Built from sizeDelta and pivot alone, unlike Unity, which also uses the anchors and the
        /// parent's size; the two agree only when the anchors meet at one point.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(Vector2 a, float d) => d * a;
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);

        public static void RGBToHSV(Color c, out float H, out float S, out float V)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), delta = max - min;
            V = max;
            S = max > 0f ? delta / max : 0f;
            if (delta <= 0f) { H = 0f; return; }
            if (max == c.r) H = (c.g - c.b) / delta;
            else if (max == c.g) H = 2f + (c.b - c.r) / delta;
            else H = 4f + (c.r - c.g) / delta;
            H = Mathf.Repeat(H / 6f, 1f);
        }

        public static Color HSVToRGB(float H, float S, float V) => HSVToRGB(H, S, V, true);

        /// <summary>Without hdr the channels are clamped to 0-1.</summary>
        public static Color HSVToRGB(float H, float S, float V, bool hdr)
        {
            float h = Mathf.Repeat(H, 1f) * 6f, f = h - (float)Math.Floor(h);
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            Color c;
            switch ((int)h % 6)
            {
                case 0: c = new Color(V, t, p); break;
                case 1: c = new Color(q, V, p); break;
                case 2: c = new Color(p, V, t); break;
                case 3: c = new Color(p, q, V); break;
                case 4: c = new Color(t, p, V); break;
                default: c = new Color(V, p, q); break;
            }
            if (!hdr) c = new Color(Mathf.Clamp(c.r, 0f, 1f), Mathf.Clamp(c.g, 0f, 1f), Mathf.Clamp(c.b, 0f, 1f));
            return c;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
    }

    /// <summary>The host sets the clock: nothing advances it here.</summary>
    public static class Time
    {
        public static float unscaledTime;
        public static float deltaTime;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// Writes the same way Log does, unlike Unity, which marks the message as an error.
        /// </summary>
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.all.OfType<T>().ToArray();
    }

    public class Shader : Object
    {
        readonly (string name, Rendering.ShaderPropertyType type)[] properties;
        public Shader(params (string name, Rendering.ShaderPropertyType type)[] properties) { this.properties = properties; }
        public int GetPropertyCount() => properties.Length;
        public Rendering.ShaderPropertyType GetPropertyType(int index) => properties[index].type;
        public string GetPropertyName(int index) => properties[index].name;
        internal bool Has(string name) => properties.Any(p => p.name == name);
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) : this(source.shader) { colors = new Dictionary<string, Color>(source.colors); }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => shader.Has(name);
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
        public void SetColor(string name, Color value) => colors[name] = value;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name;
        public int buildIndex;
    }

    public static class SceneManager
    {
        /// <summary>The scenes in build order: a scene's build index is its place here, else -1.</summary>
        public static readonly List<string> buildScenes = new List<string>();
        static Scene active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// The scene becomes active and sceneLoaded fires before this returns, unlike Unity, which
        /// loads it in the next frame; a name missing from buildScenes still loads with build index
        /// -1, where Unity logs an error and loads nothing.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var scene = new Scene { name = sceneName, buildIndex = buildScenes.IndexOf(sceneName) };
            if (mode == LoadSceneMode.Single) active = scene;
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
