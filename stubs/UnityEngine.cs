// Stand-in for the Unity engine core (UnityEngine): plain objects with no rendering, and Engine, the frame loop
// that the host runs in place of the player loop.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public static implicit operator bool(Object value) { return value is not null && !value.destroyed; }
        /// <summary>
        /// Destruction is immediate: OnDisable, OnDestroy and removal from Engine's list all happen
        /// before Destroy returns, unlike Unity, which delays destruction until after the current
        /// update loop.
        /// </summary>
        public static void Destroy(Object value) { if (value) value.Release(); }
        internal virtual void Release() { destroyed = true; }
        public static T[] FindObjectsOfType<T>() where T : Component { return Engine.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.GetComponents<T>()).ToArray(); }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;
        public Transform transform { get; }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            Engine.objects.Add(this);
            foreach (var type in types) if (type != typeof(RectTransform)) AddComponent(type);
        }

        public bool activeInHierarchy { get { return activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only the flag changes and no OnEnable or OnDisable is called, unlike Unity, which calls
        /// them on the object's enabled behaviours.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        private Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // As in Unity, Awake runs as soon as the component is added.
            Engine.Call(component, "Awake");
            // No OnEnable follows Awake and Start is never called, unlike Unity, which calls
            // OnEnable right after Awake and Start before the behaviour's first Update.
            return component;
        }
        private void Attach(Component component) { component.gameObject = this; components.Add(component); }
        internal void Remove(Component component) { components.Remove(component); }

        internal override void Release()
        {
            foreach (var component in components.ToArray()) Destroy(component);
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            base.Release();
            Engine.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        internal override void Release()
        {
            if (this is Behaviour behaviour && behaviour.enabled) Engine.Call(this, "OnDisable");
            Engine.Call(this, "OnDestroy");
            base.Release();
            gameObject.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool enabled
        {
            get { return isEnabled; }
            // Turning a behaviour back on calls no OnEnable, unlike Unity.
            set { if (isEnabled && !value) { isEnabled = false; Engine.Call(this, "OnDisable"); } isEnabled = value; }
        }
        public bool isActiveAndEnabled { get { return this && enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { var coroutine = new Coroutine(this, routine); coroutine.Step(); return coroutine; }
        public void StopAllCoroutines() { Engine.coroutines.RemoveAll(c => c.owner == this); }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private float resumeAt;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

        /// <summary>Runs the routine to its next yield; a realtime wait holds it, anything else resumes next frame.</summary>
        internal void Step()
        {
            if (Time.unscaledTime < resumeAt) return;
            Engine.coroutines.Remove(this);
            try { if (!routine.MoveNext()) return; }
            catch (Exception error) { Console.WriteLine("[Error  : Unity] " + error); return; }
            // Any yield other than WaitForSecondsRealtime resumes on the next frame. That includes
            // an AsyncOperation or a nested IEnumerator, which Unity would wait on until done or
            // run to its end.
            resumeAt = routine.Current is WaitForSecondsRealtime wait ? Time.unscaledTime + wait.seconds : 0;
            Engine.coroutines.Add(this);
        }
    }

    public class AsyncOperation { }
    public sealed class WaitForSecondsRealtime { internal readonly float seconds; public WaitForSecondsRealtime(float time) { seconds = time; } }

    /// <summary>The frame loop; every time follows the frames run here, never the wall clock.</summary>
    public static class Engine
    {
        public const int FramesPerSecond = 60;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame: Update, then the coroutines, then LateUpdate.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time.time = Time.unscaledTime = Time.frameCount / (float)FramesPerSecond;
            Time.deltaTime = 1f / FramesPerSecond;
            Run("Update");
            foreach (var coroutine in coroutines.ToArray()) if (coroutine.owner) coroutine.Step();
            Run("LateUpdate");
        }

        /// <summary>Destroys every object and sets the clocks and input back to their start.</summary>
        public static void Reset()
        {
            foreach (var o in objects.ToArray()) Object.Destroy(o);
            objects.Clear(); coroutines.Clear();
            Time.frameCount = 0; Time.time = Time.unscaledTime = Time.deltaTime = 0;
            InputSystem.Keyboard.current = new InputSystem.Keyboard(); InputSystem.Mouse.current = new InputSystem.Mouse();
        }

        private static void Run(string message)
        {
            foreach (var o in objects.ToArray())
                foreach (var behaviour in o.GetComponents<MonoBehaviour>())
                    if (behaviour.isActiveAndEnabled) Call(behaviour, message);
        }

        internal static void Call(Component target, string message)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, message), out var method))
                methods[(type, message)] = method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException error) { Console.WriteLine("[Error  : Unity] " + error.InnerException); }
        }
    }

    /// <summary>
    /// There is no timeScale, so time always equals unscaledTime, and deltaTime is a fixed 1/60 set
    /// by the frame loop, unlike Unity's measured frame time.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale { get { return parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale); } }
        public Vector3 right { get { return rotation * new Vector3(1, 0, 0); } }
        /// <summary>
        /// worldPositionStays is ignored and position is stored per transform, so moving a parent
        /// leaves its children in place, unlike Unity, where they move with it.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = value;
            if (value != null) value.children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f), anchoredPosition, sizeDelta;
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }
        public Rect rect { get { var area = ScreenRect(); return new Rect(-pivot.x * area.width, -pivot.y * area.height, area.width, area.height); } }

        /// <summary>Where the rectangle lies on a 1920x1080 screen; a canvas covers the whole screen.</summary>
        internal Rect ScreenRect()
        {
            // The screen is fixed at 1920x1080 and CanvasScaler's settings are never read, unlike
            // Unity, which uses the real screen size and the scaler.
            if (GetComponent<Canvas>() != null || !(parent is RectTransform outer)) return new Rect(0, 0, 1920, 1080);
            var area = outer.ScreenRect();
            var min = area.position + Vector2.Scale(anchorMin, area.size) + offsetMin;
            var max = area.position + Vector2.Scale(anchorMax, area.size) + offsetMax;
            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) { return rect.ScreenRect().Contains(screenPoint); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }
        public static Vector2 up { get { return new Vector2(0, 1); } }
        public float sqrMagnitude { get { return x * x + y * y; } }
        public static float Distance(Vector2 a, Vector2 b) { return (float)Math.Sqrt((a - b).sqrMagnitude); }
        public static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public override string ToString() { return FormattableString.Invariant($"({x:0.00}, {y:0.00})"); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public static float Distance(Vector3 a, Vector3 b) { var d = a - b; return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z); }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public override string ToString() { return FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})"); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }
        /// <summary>Rotates the vector: v + 2w(q x v) + 2q x (q x v).</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }
        private static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1); } }
        public static Color red { get { return new Color(1, 0, 0); } }
        public static Color cyan { get { return new Color(0, 1, 1); } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 position { get { return new Vector2(x, y); } }
        public Vector2 size { get { return new Vector2(width, height); } }
        public bool Contains(Vector2 point) { return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
        public static float Clamp(float value, float min, float max) { return Math.Min(max, Math.Max(min, value)); }
        public static float Clamp01(float value) { return Clamp(value, 0, 1); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Repeat(float t, float length) { return Clamp(t - (float)Math.Floor(t / length) * length, 0, length); }
    }

    public static class Random
    {
        private static readonly System.Random source = new System.Random();
        public static float value { get { return (float)source.NextDouble(); } }
        /// <summary>
        /// value never reaches 1, so max is never returned, unlike Unity's float Range, which
        /// includes max.
        /// </summary>
        public static float Range(float min, float max) { return min + (max - min) * value; }
        public static int Range(int min, int max) { return max <= min ? min : source.Next(min, max); }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
    /// <summary>
    /// Always true, unlike Unity, where it turns false when the window loses focus.
    /// </summary>
    public static class Application { public static bool isFocused { get { return true; } } }
    public static class Debug { public static void LogWarning(object message) { Console.WriteLine("[Warning: Unity] " + message); } }

    public class Texture : Object { public int width { get; internal set; } public int height { get; internal set; } }
    public enum TextureFormat { RGBA32 = 4 }
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        public void SetPixels(Color[] colors) { }
        public void Apply() { }
    }
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>Takes only a real PNG: its signature, then the width and height from its header.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // JPG data, which Unity's LoadImage also accepts, returns false here.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(Signature)) return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }
    public sealed class Sprite : Object { public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite(); } }
    public sealed class Font : Object { }
    public static class Resources { public static T GetBuiltinResource<T>(string path) where T : Object, new() { return new T { name = path }; } }
    public sealed class Shader : Object { public static Shader Find(string name) { return new Shader { name = name }; } }
    public sealed class Material : Object { public Material(Shader shader) { } public Texture mainTexture { get; set; } }
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Color[] colors { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public void RecalculateBounds() { }
    }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public sealed class MeshRenderer : Component
    {
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }
    /// <summary>
    /// Any enabled camera counts, unlike Unity, which returns the first enabled camera tagged
    /// MainCamera.
    /// </summary>
    public sealed class Camera : Behaviour { public static Camera main { get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled); } } }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class Canvas : Behaviour { public RenderMode renderMode { get; set; } public int sortingOrder { get; set; } }
    public sealed class CanvasRenderer : Component { }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public enum AudioType { WAV = 20 }
    public sealed class AudioClip : Object { }
    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public bool mute { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop whatever loop is set to, unlike Unity, where a clip that
        /// does not loop stops at its end.
        /// </summary>
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }
}

namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On } }
