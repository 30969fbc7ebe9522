// Stand-in for the game engine: the object model (Object, GameObject, Component, Behaviour, MonoBehaviour),
// its registry with lifetime-aware ==, Instantiate, Destroy, FindObjectsOfType, and the behaviour messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int _nextId;
        internal readonly int _id = ++_nextId;
        internal bool _destroyed;
        string _name = "";

        public string name
        {
            get => Owner is GameObject g ? g._name : _name;
            set { if (Owner is GameObject g) g._name = value; else _name = value; }
        }

        // A component's name is its object's name.
        GameObject Owner => this as GameObject ?? (this as Component)?._go;

        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        internal static bool Alive(Object o) => (object)o != null && !o._destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? (object)a == b : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (Alive(obj)) EngineLoop.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.DestroyNow(); }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the target from being destroyed
        /// when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() => _destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)Cloner.CloneGameObject(go, parent, instantiateInWorldSpace);
            if (original is Component c)
            {
                GameObject copy = Cloner.CloneGameObject(c._go, parent, instantiateInWorldSpace, out var map);
                return (T)map[c];
            }
            var asset = (Object)Cloner.ShallowCopy(original);
            asset.name = original.name + "(Clone)";
            asset.CopiedFrom(original);
            return (T)asset;
        }

        // Lets assets with inner buffers (meshes, textures, materials) take their own copies after a clone.
        internal virtual void CopiedFrom(Object original) { }

        public static Object FindObjectOfType(Type type) { var all = FindObjectsOfType(type); return all.Length > 0 ? all[0] : null; }
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object[] FindObjectsOfType(Type type) => GameObject.Collect(type, false).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => GameObject.Collect(typeof(T), false).ConvertAll(o => (T)o).ToArray();
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal static readonly Dictionary<int, GameObject> Registry = new Dictionary<int, GameObject>();
        [ThreadStatic] internal static GameObject Constructing;

        internal string _name;
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            _name = name;
            Registry[_id] = this;
            _transform = (Transform)AttachNew(typeof(Transform));
        }

        internal GameObject(string name, Type transformType)
        {
            _name = name;
            Registry[_id] = this;
            _transform = (Transform)AttachNew(transformType);
        }

        public Transform transform => _transform;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Always the active scene in this stub, unlike Unity, which gives the scene the object
        /// belongs to; the two differ once more than one scene is loaded.
        /// </summary>
        public Scene scene => SceneManager.GetActiveScene();
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && ((object)_transform._parent == null || _transform._parent._go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            RefreshHierarchy();
        }

        internal void SetActiveQuiet(bool value) => _activeSelf = value;

        internal void RefreshHierarchy()
        {
            foreach (var c in _components.ToArray()) if (c is Behaviour b) b.Refresh();
            foreach (var child in _transform._children.ToArray()) child._go.RefreshHierarchy();
        }

        internal Component AttachNew(Type type)
        {
            var outer = Constructing;
            Constructing = this;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c._go = this;
                _components.Add(c);
                return c;
            }
            finally { Constructing = outer; }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component (its required components first), then sends Awake and OnEnable when active.</summary>
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return SwapTransform(type);
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            var c = AttachNew(type);
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
            if (c is Behaviour b) b.Refresh();
            return c;
        }

        // Adding a RectTransform replaces the plain Transform in place, keeping its place in the hierarchy.
        Transform SwapTransform(Type type)
        {
            Transform old = _transform;
            if (type.IsInstanceOfType(old)) return old;
            var t = (Transform)AttachNew(type);
            _components.Remove(t);
            _components[_components.IndexOf(old)] = t;
            t._localPosition = old._localPosition; t._localRotation = old._localRotation; t._localScale = old._localScale;
            t._parent = old._parent;
            if ((object)old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = t;
            foreach (var child in old._children) { child._parent = t; t._children.Add(child); }
            old._destroyed = true;
            return _transform = t;
        }

        internal Component GetComponent(Type type)
        {
            foreach (var c in _components) if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = _transform; (object)t != null; t = t._parent)
                if (t._go.activeInHierarchy && t._go.GetComponent(typeof(T)) is Component c) return (T)(object)c;
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Gather(this, typeof(T), includeInactive, list);
            return list.ToArray();
        }

        internal T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in _components) if (!c._destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        static void Gather<T>(GameObject go, Type type, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go._components) if (!c._destroyed && type.IsInstanceOfType(c)) into.Add((T)(object)c);
            foreach (var child in go._transform._children) Gather(child._go, type, includeInactive, into);
        }

        // Live objects of a type, in a stable order; inactive ones only when asked.
        internal static List<Object> Collect(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (var go in Registry.Values)
            {
                if (go._destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (var c in go._components) if (!c._destroyed && type.IsInstanceOfType(c)) found.Add(c);
            }
            return found;
        }

        /// <summary>Finds an active object by name, or by a path such as "Canvas/Menu/Button" from a root.</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (var go in Registry.Values)
            {
                if (go._destroyed || !go.activeInHierarchy || go._name != first) continue;
                if (name.StartsWith("/") && (object)go._transform._parent != null) continue;
                if (slash < 0) return go;
                Transform t = go._transform.Find(path.Substring(slash + 1));
                if ((object)t != null && t._go.activeInHierarchy) return t._go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
                // Plane falls to this case and gets a CapsuleCollider in this stub, unlike Unity,
                // which gives a plane a MeshCollider; Cylinder gets a CapsuleCollider in both.
                default: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (var child in _transform._children.ToArray()) child._go.DestroyNow();
            for (int i = _components.Count - 1; i >= 0; i--) _components[i].Teardown();
            _transform.Detach();
            _destroyed = true;
            Registry.Remove(_id);
        }
    }

    public class Component : Object
    {
        internal GameObject _go;

        protected Component() { _go = GameObject.Constructing; }

        public GameObject gameObject => _go;
        public Transform transform => _go?._transform;

        public T GetComponent<T>() => _go.GetComponent<T>();

        /// <summary>The first component whose class is named so.</summary>
        public Component GetComponent(string type) => _go._components.Find(c => !c._destroyed && c.GetType().Name == type);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (this is Transform) { Debug.LogError("Destroying a Transform is not permitted; destroy its GameObject."); return; }
            Teardown();
            _go._components.Remove(this);
        }

        // OnDisable and OnDestroy for behaviours, then the component is dead.
        internal virtual void Teardown()
        {
            if (_destroyed) return;
            if (this is MonoBehaviour mb)
            {
                if (mb._onEnabled) { mb._onEnabled = false; EngineLoop.Send(mb, Message.OnDisable); }
                if (mb._awoken) EngineLoop.Send(mb, Message.OnDestroy);
            }
            _destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; Refresh(); }
        }

        public bool isActiveAndEnabled => !_destroyed && _enabled && _go.activeInHierarchy;

        // Sends Awake on first activation, then OnEnable or OnDisable when the live state changes.
        internal void Refresh()
        {
            if (this is not MonoBehaviour mb || _destroyed) return;
            if (!mb._awoken && _go.activeInHierarchy)
            {
                mb._awoken = true;
                EngineLoop.Send(mb, Message.Awake);
            }
            bool live = isActiveAndEnabled && mb._awoken;
            if (live && !mb._onEnabled) { mb._onEnabled = true; EngineLoop.Send(mb, Message.OnEnable); }
            else if (!live && mb._onEnabled) { mb._onEnabled = false; EngineLoop.Send(mb, Message.OnDisable); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _onEnabled, _started;
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal object Waiting;
        internal float ResumeAt;
        internal int YieldFrame;
        internal bool Done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Frames.Push(routine); }
    }

    public class YieldInstruction { }
    public class AsyncOperation : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
        { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    internal enum Message { Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy, OnCollisionEnter }

    /// <summary>Copies a GameObject hierarchy, mapping references inside it to the copies (as the engine's Instantiate does).</summary>
    static class Cloner
    {
        static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static object ShallowCopy(object o) => Memberwise.Invoke(o, null);

        internal static GameObject CloneGameObject(GameObject original, Transform parent, bool worldStays) =>
            CloneGameObject(original, parent, worldStays, out _);

        internal static GameObject CloneGameObject(GameObject original, Transform parent, bool worldStays, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = Build(original, map);
            copy._name = original._name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            Transform t = copy._transform;
            if ((object)parent != null)
            {
                if (worldStays) { Vector3 p = original._transform.position; Quaternion r = original._transform.rotation; t.SetParent(parent, false); t.position = p; t.rotation = r; }
                else t.SetParent(parent, false);
            }
            foreach (var pair in map)
                if (pair.Value is MonoBehaviour mb) EngineLoop.Register(mb);
            copy.RefreshHierarchy();
            return copy;
        }

        static GameObject Build(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original._name, original._transform.GetType());
            copy.SetActiveQuiet(original.activeSelf);
            copy.layer = original.layer;
            copy.hideFlags = original.hideFlags;
            map[original] = copy;
            map[original._transform] = copy._transform;
            foreach (var c in original._components)
                if (!(c is Transform) && !c._destroyed) map[c] = copy.AttachNew(c.GetType());
            foreach (var child in original._transform._children)
            {
                GameObject cc = Build(child._go, map);
                cc._transform.AttachTo(copy._transform);
            }
            return copy;
        }

        static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        // Copies what the engine would serialize: every field of the engine's own components, and the public or
        // [SerializeField] fields of other components (the rest keep their initial values), remapping references into the copy.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (!FieldCache.TryGetValue(from.GetType(), out var fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        bool engine = t.Assembly == typeof(Object).Assembly;
                        if (f.IsInitOnly || t == typeof(MonoBehaviour) || t == typeof(Transform) && !f.Name.StartsWith("_local")) continue;
                        if (engine || f.IsPublic || f.IsDefined(typeof(SerializeField), false)) list.Add(f);
                    }
                FieldCache[from.GetType()] = fields = list.ToArray();
            }
            foreach (var f in fields)
            {
                object v = f.GetValue(from);
                if (v is Object u && map.TryGetValue(u, out var mapped)) v = mapped;
                else if (v is Object[] arr && arr.Length > 0 && arr.GetType().GetElementType() is Type et)
                {
                    var copyArr = (Object[])Array.CreateInstance(et, arr.Length);
                    for (int i = 0; i < arr.Length; i++) copyArr[i] = (object)arr[i] != null && map.TryGetValue(arr[i], out var m) ? m : arr[i];
                    v = copyArr;
                }
                else if (v is Array plain) v = plain.Clone();
                else if (v is IList l && v.GetType().IsGenericType)
                {
                    var copyList = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in l) copyList.Add(item is Object o && map.TryGetValue(o, out var m) ? m : item);
                    v = copyList;
                }
                // A field holding an instance of a plain class is set to the very same instance,
                // so original and clone share it, unlike Unity, which copies serialized values of
                // such classes and gives the clone its own instance; rebuilt lists also share
                // their non-engine items.
                f.SetValue(to, v);
            }
        }
    }
}
