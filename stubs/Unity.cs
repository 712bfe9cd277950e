// Stand-in for the engine (UnityEngine, UnityEngine.Rendering, UnityEngine.InputSystem), which can't
// be had here: the members the plug-in and the host call, plain, with real maths. Objects live in one
// scene list, and Frames.Run is the host's frame driver.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }
    public enum FindObjectsSortMode { None }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum SpriteDrawMode { Simple, Tiled }
    public enum SpriteMeshType { FullRect, Tight }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum TextClipping { Overflow, Clip }
    public enum EventType { Layout, Repaint }
    public enum SystemLanguage { English, Japanese }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        // As in the engine, a destroyed object compares equal to null.
        private static bool Dead(Object? o) => o is null || o.destroyed;
        public static bool operator ==(Object? a, Object? b) => Dead(a) ? Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Removes a game object with its children at once, calling each behaviour's OnDestroy.</summary>
        public static void Destroy(Object target)
        {
            target.destroyed = true;
            // Unlike Unity, a component destroyed by itself only gets its flag: it stays in its
            // object's list and gets no OnDestroy. Everything happens at once, where Unity waits
            // until the end of the frame.
            if (target is not GameObject go) return;
            foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
            foreach (var component in go.components)
            {
                component.destroyed = true;
                (component as MonoBehaviour)?.Send("OnDestroy");
            }
            go.transform.parent?.children.Remove(go.transform);
            GameObject.Scene.Remove(go);
        }

        /// <summary>There is one scene and it is never unloaded, so every object already persists.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => GameObject.Scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new();
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Scene.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Unlike Unity, no OnEnable or OnDisable is sent.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T? GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T? GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>This object's components and its active children's, depth first.</summary>
        public T[] GetComponentsInChildren<T>()
            => gameObject.components.OfType<T>()
                .Concat(transform.children.Where(c => c.gameObject.activeInHierarchy).SelectMany(c => c.GetComponentsInChildren<T>()))
                .ToArray();

        public T? GetComponentInParent<T>()
            => GetComponent<T>() is { } own ? own : transform.parent == null ? default : transform.parent.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Calls an engine message (Awake, Update, OnGUI, OnDestroy) when the behaviour has it.</summary>
        internal void Send(string message)
            => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Vector3 _euler;

        public Transform? parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Keeps the local values; every caller passes worldPositionStays false.</summary>
        public void SetParent(Transform? parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        /// <summary>The parent's position plus the local one.</summary>
        public Vector3 position
        {
            // Unlike Unity, the parent's rotation and scale are ignored, so a child of a turned or
            // scaled parent sits at the plain sum.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public Vector3 eulerAngles
        {
            get
            {
                // Angles add per axis, which matches Unity's composed rotation only when all the
                // turns are about one axis.
                var e = parent == null ? _euler : parent.eulerAngles + _euler;
                return new Vector3(Mathf.Repeat(e.x, 360f), Mathf.Repeat(e.y, 360f), Mathf.Repeat(e.z, 360f));
            }
            set => _euler = parent == null ? value : value - parent.eulerAngles;
        }

        public Quaternion rotation
        {
            get => new(eulerAngles);
            set => eulerAngles = value.eulerAngles;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
    }

    public class Renderer : Component
    {
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite? sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; } = new(1f, 1f);
    }

    public class Collider : Component
    {
        /// <summary>World bounds; a collider with no shape of its own has none.</summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public sealed class MeshCollider : Collider { }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>Axis-aligned: the scaled box around its world centre.</summary>
        public override Bounds bounds
        {
            get
            {
                var s = Vector3.Scale(size, transform.lossyScale);
                // The size is scaled but not turned, so a rotated box keeps its unturned extents,
                // unlike Unity, whose bounds enclose the turned box.
                return new(transform.TransformPoint(center), new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }
    }

    public static class Physics
    {
        /// <summary>Live colliders on the masked layers whose bounds overlap the box, axis-aligned.</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Unlike Unity, orientation and queryTriggerInteraction are ignored, and bounds are
            // compared instead of the colliders' shapes.
            var query = new Bounds(center, halfExtents * 2f);
            var count = 0;
            foreach (var collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (count == results.Length) break;
                if ((layerMask & (1 << collider.gameObject.layer)) != 0 && collider.bounds.Intersects(query)) results[count++] = collider;
            }
            return count;
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "RoomVolume" };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here for the host; in Unity both are read-only.
        /// </summary>
        public static int width { get; set; }
        public static int height { get; set; }
    }

    public static class Application
    {
        /// <summary>
        /// Settable here for the host; in Unity it is read-only.
        /// </summary>
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
    }

    /// <summary>The host's frame driver; not an engine API.</summary>
    public static class Frames
    {
        /// <summary>The last frame's GUI.Label texts, each with the GUI.color it was drawn in.</summary>
        public static readonly List<(string Text, Color Color)> Labels = new();

        /// <summary>Advances the clock, runs Update and then a Repaint OnGUI on each enabled behaviour, and forgets the key presses.</summary>
        public static void Run(float seconds)
        {
            Time.unscaledTime += seconds;
            var behaviours = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            foreach (var behaviour in behaviours)
                if (behaviour != null && behaviour.enabled) behaviour.Send("Update");
            Labels.Clear();
            // Unity sends OnGUI for a Layout event and then a Repaint; here only Repaint, once a
            // frame.
            Event.current = new Event { type = EventType.Repaint };
            foreach (var behaviour in behaviours)
                if (behaviour != null && behaviour.enabled) behaviour.Send("OnGUI");
            Keyboard.current?.Forget();
        }
    }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new();
        public EventType type { get; set; } = EventType.Layout;
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) => (fontSize, fontStyle, alignment, richText, clipping) = (other.fontSize, other.fontStyle, other.alignment, other.richText, other.clipping);
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new();
        public static Color color { get; set; } = Color.white;
        /// <summary>Nothing is rendered here.</summary>
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// Unlike Unity, nothing is drawn; the text and the current GUI.color are recorded.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Frames.Labels.Add((text, color));
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Nothing is rendered here, so the pixels are not kept.</summary>
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }

        public void SetPixel(int x, int y, Color color) { }
        public void SetPixels(Color[] colors) { }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; } = null!;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight) => new() { texture = texture };
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        /// <summary>1 for zero, as in the engine.</summary>
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
    }

    /// <summary>
    /// Record equality is exact, unlike Unity, whose == allows a tiny difference.
    /// </summary>
    public record struct Color(float r, float g, float b, float a = 1f)
    {
        public static Color white => new(1f, 1f, 1f);
        public static Color black => new(0f, 0f, 0f);
    }

    public static class ColorUtility
    {
        private static int Byte(float f) => (int)Mathf.Clamp(Mathf.RoundToInt(f * 255f), 0f, 255f);
        public static string ToHtmlStringRGB(Color color) => $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";
    }

    public record struct Vector2(float x, float y);

    public record struct Vector3Int(int x, int y, int z);

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

        public float magnitude => Mathf.Sqrt(x * x + y * y + z * z);
        /// <summary>Too short a vector normalizes to zero.</summary>
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            var n = planeNormal.normalized;
            return vector - n * (vector.x * n.x + vector.y * n.y + vector.z * n.z);
        }
    }

    /// <summary>Kept as Euler angles in degrees.</summary>
    public readonly struct Quaternion
    {
        internal Quaternion(Vector3 euler) => eulerAngles = euler;
        public Vector3 eulerAngles { get; }
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new(new Vector3(x, y, z));

        /// <summary>Turns about z, then x, then y, as the engine applies Euler angles.</summary>
        public static Vector3 operator *(Quaternion rotation, Vector3 v)
        {
            const float radians = (float)(Math.PI / 180.0);
            var (x, y, z) = (rotation.eulerAngles.x * radians, rotation.eulerAngles.y * radians, rotation.eulerAngles.z * radians);
            v = new(v.x * Mathf.Cos(z) - v.y * Mathf.Sin(z), v.x * Mathf.Sin(z) + v.y * Mathf.Cos(z), v.z);
            v = new(v.x, v.y * Mathf.Cos(x) - v.z * Mathf.Sin(x), v.y * Mathf.Sin(x) + v.z * Mathf.Cos(x));
            return new(v.x * Mathf.Cos(y) + v.z * Mathf.Sin(y), v.y, -v.x * Mathf.Sin(y) + v.z * Mathf.Cos(y));
        }
    }

    public record struct Rect(float x, float y, float width, float height)
    {
        public float yMax => y + height;
    }

    public record struct Bounds(Vector3 center, Vector3 size)
    {
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;
        public bool Intersects(Bounds other)
            => min.x <= other.max.x && max.x >= other.min.x && min.y <= other.max.y && max.y >= other.min.y && min.z <= other.max.z && max.z >= other.min.z;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Escape, Backspace, Delete, LeftShift, RightShift,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
    }

    /// <summary>Set by the host for the next frame.</summary>
    public sealed class KeyControl
    {
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; set; }
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new();
        public static Keyboard? current { get; set; }
        public KeyControl this[Key key] => _keys.TryGetValue(key, out var control) ? control : _keys[key] = new KeyControl();
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];

        internal void Forget()
        {
            foreach (var control in _keys.Values) control.isPressed = control.wasPressedThisFrame = false;
        }
    }
}
