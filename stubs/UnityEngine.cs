// Stand-in for the Unity engine's core (UnityEngine, UnityEngine.SceneManagement), which can't be had
// here. Only the members the plugin and the start call, doing the work they imply: objects with components
// and a transform tree, Destroy with OnDestroy, plain 2D rect math in screen pixels, input that the host
// sets for one frame, and a player loop that the host runs frame by frame (Update, coroutines).
// There is no renderer: nothing is drawn, and localScale is kept but does not change a rect.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Component> Live = new List<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private bool destroyed;

        public virtual string name { get; set; }

        // A destroyed object compares equal to null, as the engine's do.
        private static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        // Destroys a GameObject and its children at once: OnDestroy runs on each of their components.
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go == null) return;
            foreach (Transform child in go.transform) Destroy(child.gameObject);
            foreach (Component c in go.components)
            {
                SendMessage(c, "OnDestroy");
                c.destroyed = true;
                Live.Remove(c);
            }
            go.transform.SetParent(null, false);
            go.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.Where(c => c is T && c.gameObject.activeInHierarchy).Cast<T>().ToArray();

        // Calls an engine message (Awake, Update, OnDestroy) that the component's class declares; an
        // exception is logged, as the engine does, and does not stop the caller.
        internal static void SendMessage(Component c, string message)
        {
            (Type, string) key = (c.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo method))
                messages[key] = method = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { method?.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public int layer;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Add(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components)
                if (type != typeof(RectTransform)) Add(type);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;
        public T AddComponent<T>() where T : Component => (T)Add(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        private Component Add(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Live.Add(c);
            SendMessage(c, "Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class MonoBehaviour : Component
    {
        private sealed class Routine { public MonoBehaviour owner; public IEnumerator body; public float wake; }
        private static readonly List<Routine> routines = new List<Routine>();

        public void StartCoroutine(IEnumerator routine) => Step(new Routine { owner = this, body = routine });

        // Runs a coroutine to its next yield; a WaitForSecondsRealtime puts it to sleep for that long.
        private static void Step(Routine r)
        {
            routines.Remove(r);
            if (!r.body.MoveNext()) return;
            WaitForSecondsRealtime wait = r.body.Current as WaitForSecondsRealtime;
            r.wake = Time.unscaledTime + (wait != null ? wait.waitTime : 0f);
            routines.Add(r);
        }

        internal static void RunFrame()
        {
            foreach (MonoBehaviour mb in Live.OfType<MonoBehaviour>().ToArray())
                if (mb != null && mb.gameObject.activeInHierarchy) SendMessage(mb, "Update");
            foreach (Routine r in routines.ToArray())
            {
                if (r.owner == null) routines.Remove(r);
                else if (Time.unscaledTime >= r.wake) Step(r);
            }
        }
    }

    // The host's side of the engine's player loop: one call is one frame.
    public static class PlayerLoop
    {
        public static void RunFrame(float seconds)
        {
            Time.unscaledTime += seconds;
            MonoBehaviour.RunFrame();
            Input.EndFrame();
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public sealed class WaitForSecondsRealtime
    {
        public readonly float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public enum KeyCode { Backspace, Tab, Space, UpArrow, DownArrow, RightArrow, LeftArrow, RightShift, LeftShift }

    // The host sets the input before a frame; presses and clicks last for that one frame.
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        private static readonly HashSet<int> clicked = new HashSet<int>();

        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode key) => held.Contains(key) || pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static bool GetMouseButtonDown(int button) => clicked.Contains(button);

        public static void PressKey(KeyCode key) => pressed.Add(key);
        public static void HoldKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
        public static void ClickMouseButton(int button) => clicked.Add(button);

        internal static void EndFrame()
        {
            pressed.Clear();
            clicked.Clear();
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:0.#}, {y:0.#})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public override string ToString() => $"RGBA({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Texture2D : Object
    {
        public readonly int width, height;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public class Font : Object { }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Component
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();
    }

    public class Canvas : Component
    {
        public RenderMode renderMode;
        public Camera worldCamera;

        // The outermost canvas above this one, or this one when there is none.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        private readonly List<Transform> children = new List<Transform>();
        public Vector3 localScale = Vector3.one;

        public virtual Vector3 position { get; set; }
        public Transform parent => parentTransform;

        // Without a renderer the world position is not kept on a move (the plugin never asks it to be).
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parentTransform is null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f), anchoredPosition;

        // The edges measured from the anchors; setting one edge leaves the other where it is.
        public Vector2 offsetMin { get => anchoredPosition - sizeDelta * pivot; set => SetEdges(value, offsetMax); }
        public Vector2 offsetMax { get => anchoredPosition + sizeDelta * (Vector2.one - pivot); set => SetEdges(offsetMin, value); }

        private void SetEdges(Vector2 min, Vector2 max)
        {
            sizeDelta = max - min;
            anchoredPosition = min + sizeDelta * pivot;
        }

        // The rect in screen pixels. The anchors span a part of the parent's rect, sizeDelta is added to
        // that span, and anchoredPosition moves the pivot from its place between the anchors. A rect with
        // no rect above it (a canvas) has its pivot at anchoredPosition.
        private void WorldRect(out Vector2 min, out Vector2 size)
        {
            Vector2 from = Vector2.zero, span = Vector2.zero;
            if (parent is RectTransform p)
            {
                p.WorldRect(out Vector2 parentMin, out Vector2 parentSize);
                from = parentMin + parentSize * anchorMin;
                span = parentSize * (anchorMax - anchorMin);
            }
            size = span + sizeDelta;
            min = from + span * pivot + anchoredPosition - size * pivot;
        }

        public override Vector3 position
        {
            get { WorldRect(out Vector2 min, out Vector2 size); return min + size * pivot; }
            set => anchoredPosition += (Vector2)(value - position);
        }

        // Bottom left, top left, top right, bottom right.
        public void GetWorldCorners(Vector3[] corners)
        {
            WorldRect(out Vector2 min, out Vector2 size);
            corners[0] = min;
            corners[1] = new Vector3(min.x, min.y + size.y, 0f);
            corners[2] = min + size;
            corners[3] = new Vector3(min.x + size.x, min.y, 0f);
        }
    }

    public static class RectTransformUtility
    {
        // Every canvas is in screen pixels here, so the camera is not needed to place the point.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector3[] c = new Vector3[4];
            rect.GetWorldCorners(c);
            return screenPoint.x >= c[0].x && screenPoint.x <= c[2].x && screenPoint.y >= c[0].y && screenPoint.y <= c[2].y;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    // There are no scene files: loading a scene makes it the active one by name.
    public static class SceneManager
    {
        private static Scene active;
        public static Scene GetActiveScene() => active;
        public static void LoadScene(string sceneName) => active = new Scene { name = sceneName };
    }
}
