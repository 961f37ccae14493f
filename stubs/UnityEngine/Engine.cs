// Stand-in of the Unity engine: objects, components, behaviours and the frame loop, only as far as
// the plugin and the other stand-ins call them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";

        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once and reaches only the object and its own components;
            // Unity defers it to the end of the frame and also destroys child objects.
            if (obj is GameObject go) { foreach (var c in go.components) c.destroyed = true; GameObject.All.Remove(go); }
            if (obj is not null) obj.destroyed = true;
        }

        /// <summary>A copy of original's GameObject, each component copied field by field, under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Component
        {
            var copy = new GameObject(original.gameObject.name);
            copy.components.Clear();
            foreach (var component in original.gameObject.components)
            {
                // Copies are shallow field-by-field clones, with no child objects and no Awake
                // call; Unity copies the hierarchy and calls Awake on the new behaviours.
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            copy.transform.parent = parent;
            return (T)copy.components[original.gameObject.components.IndexOf(original)];
        }

        /// <summary>
        /// Gives at most one component per GameObject, the first match, where Unity returns every
        /// matching component.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.All.Select(go => go.GetComponent<T>()).Where(c => c != null).ToArray();

        // Unity's comparison: a destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => obj != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();

        /// <summary>
        /// Every object starts with a RectTransform here, where Unity gives a plain Transform.
        /// </summary>
        public GameObject(string name = "GameObject") { this.name = name; All.Add(this); AddComponent<RectTransform>(); }

        public Transform transform => GetComponent<Transform>();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // As in Unity, a GameObject holds one Graphic, such as a text.
            if (type == typeof(TMPro.TextMeshProUGUI) && GetComponent<TMPro.TextMeshProUGUI>() != null) return null;
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            if (component is MonoBehaviour behaviour) behaviour.Invoke("Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => components.FirstOrDefault(c => c is T && !c.destroyed) as T;
        public T[] GetComponents<T>() where T : class => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponent<T>() ?? transform.parent?.GetComponentInParent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        internal void Invoke(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(this, null);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>The engine's frame, run by the lobby: Start once, then FixedUpdate, Update, LateUpdate and OnGUI.</summary>
    public static class Frame
    {
        public static void Step(float seconds)
        {
            Time.unscaledTime += seconds;
            GUI.Drawn.Clear();
            foreach (var b in Live()) if (!b.started) { b.started = true; b.Invoke("Start"); }
            // FixedUpdate runs exactly once per step; Unity runs it on a fixed timestep, so zero
            // or several times in a frame.
            foreach (var b in Live()) b.Invoke("FixedUpdate");
            foreach (var b in Live()) b.Invoke("Update");
            foreach (var b in Live()) b.Invoke("LateUpdate");
            foreach (var b in Live()) b.Invoke("OnGUI");
        }

        public static void Quit() { foreach (var go in GameObject.All.ToArray()) Object.Destroy(go); }

        private static List<MonoBehaviour> Live() =>
            GameObject.All.ToArray().SelectMany(go => go.components).OfType<MonoBehaviour>().Where(b => b != null).ToList();
    }

    public static class Debug { }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp01(float f) => Math.Clamp(f, 0f, 1f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed size here; Unity reports the actual screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum FontStyle { Normal, Bold }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyleState normal = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; normal.textColor = other.normal.textColor; }
    }

    public class GUISkin { public GUIStyle label = new(); }

    public static class GUI
    {
        /// <summary>Every label drawn in the current frame, for the lobby's screen command.</summary>
        public static readonly List<string> Drawn = new();
        public static GUISkin skin { get; } = new();
        public static Color color { get; set; } = new(1, 1, 1);
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";
        public float fontSize = 20f;
        public UnityEngine.RectTransform rectTransform => (UnityEngine.RectTransform)transform;
    }
}
