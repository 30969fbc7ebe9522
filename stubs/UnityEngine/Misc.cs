// Stand-in for the game engine: canvases, Resources, JsonUtility, scenes, the retained UI (buttons, events, the
// event system, text), and the Unity.Entities / Unity.Mathematics / Unity.Collections types the game exposes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Minimal UI, scene, JSON, event and ECS types that hold state in memory and do the engine's
    /// work only where their bodies show it.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool isRootCanvas
        {
            get { for (Transform t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() != null) return false; return true; }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => GameObject.Collect(typeof(T), true).ConvertAll(o => (T)o).ToArray();
    }

    /// <summary>Writes the serializable fields (public, or marked [SerializeField]) of an object as JSON.</summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType) chain.Insert(0, t);
            foreach (var type in chain)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsNotSerialized && !f.IsInitOnly)
                        yield return f;
        }

        static void NewLine(StringBuilder sb, bool pretty, int depth) { if (pretty) sb.Append('\n').Append(' ', depth * 4); }

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(obj.GetType()))
            {
                object v = f.GetValue(obj);
                if (!Serializable(f.FieldType)) continue;
                if (!first) sb.Append(',');
                first = false;
                NewLine(sb, pretty, depth + 1);
                sb.Append('"').Append(f.Name).Append(pretty ? "\": " : "\":");
                WriteValue(sb, v, f.FieldType, pretty, depth + 1);
            }
            if (!first) NewLine(sb, pretty, depth);
            sb.Append('}');
        }

        /// <summary>
        /// Here any non-generic value type counts as serializable, with or without [Serializable],
        /// and arrays and lists may nest. Unity's JsonUtility skips custom structs lacking
        /// [Serializable] and nested arrays or lists, so such fields appear in this output but not
        /// in Unity's.
        /// </summary>
        static bool Serializable(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsArray && Serializable(t.GetElementType())
            || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0])
            || (t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false)) && !t.IsGenericType && !typeof(Delegate).IsAssignableFrom(t);

        static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            switch (v)
            {
                case null when t == typeof(string): sb.Append("\"\""); return;
                case null when typeof(Object).IsAssignableFrom(t): sb.Append("{\"instanceID\":0}"); return;
                case null when t.IsArray || typeof(IList).IsAssignableFrom(t): sb.Append("[]"); return;
                case null: WriteObject(sb, Activator.CreateInstance(t), pretty, depth); return;
                case string s: sb.Append('"').Append(Escape(s)).Append('"'); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); return;
                case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); return;
                case Enum e: sb.Append(Convert.ToInt64(e, CultureInfo.InvariantCulture)); return;
                case char c: sb.Append((int)c); return;
                case Object u: sb.Append("{\"instanceID\":").Append(u.GetInstanceID()).Append('}'); return;
                case IList list:
                    Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                    sb.Append('[');
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        NewLine(sb, pretty, depth + 1);
                        WriteValue(sb, list[i], et, pretty, depth + 1);
                    }
                    if (list.Count > 0) NewLine(sb, pretty, depth);
                    sb.Append(']');
                    return;
            }
            if (t.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            WriteObject(sb, v, pretty, depth);
        }

        static string Escape(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            return sb.ToString();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }
        public int handle { get; }
        public string name { get; }
        public bool isLoaded => handle != 0;
        public bool IsValid() => handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        /// <summary>
        /// LoadScene swaps this value at once, whereas Unity finishes loading a scene on the next
        /// frame.
        /// </summary>
        static Scene _active = new Scene(1, "Main");
        public static Scene GetActiveScene() => _active;
        /// <summary>Makes the named scene the active one; each load is a new scene with its own handle.</summary>
        public static void LoadScene(string sceneName) => _active = new Scene(_active.handle + 1, sceneName);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        void OnEnable() => current = this;
        /// <summary>
        /// Disabling the current system leaves null even if another is still enabled; Unity falls
        /// back to another enabled event system.
        /// </summary>
        void OnDisable() { if (current == this) current = null; }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing here, while Unity recomputes the layout under the root at once, so sizes
        /// and positions read afterwards are not updated in this stub.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace Unity.Collections
{
    using System.Collections;
    using System.Collections.Generic;

    public struct NativeArray<T> : IEnumerable<T> where T : struct
    {
        readonly T[] _items;
        internal NativeArray(T[] items) { _items = items; }
        public int Length => _items?.Length ?? 0;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_items ?? new T[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
    }
}

namespace Unity.Entities
{
    /// <summary>An ECS world: the game registers its systems in it.</summary>
    public class World
    {
        readonly List<object> _managers = new List<object>();
        public World(string name) { Name = name; AllWorlds.Add(this); }
        public string Name { get; }
        public static List<World> AllWorlds { get; } = new List<World>();
        public bool IsCreated => AllWorlds.Contains(this);
        public T GetExistingManager<T>() where T : class
        {
            foreach (var m in _managers) if (m is T t) return t;
            return null;
        }
        public T CreateManager<T>() where T : class, new()
        {
            var m = new T();
            _managers.Add(m);
            return m;
        }
    }
}
