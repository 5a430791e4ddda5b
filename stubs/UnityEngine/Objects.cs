// Stand-in for the Unity engine's scene: objects, GameObjects, components and transforms (without
// rotation), the frame step that plays the engine's player loop, Time and Input. The scene is the
// list of live GameObjects; a destroyed object compares equal to null, as Unity's == does.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private string _name = "";
        internal bool _destroyed;

        public Object() : base(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get => _name; set => _name = value; }

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static bool operator ==(Object x, Object y) => Alive(x) ? ReferenceEquals(x, y) : !Alive(y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        /// <summary>Takes the object out of the scene at once; a GameObject takes its children with it.</summary>
        public static void Destroy(Object obj)
        {
            // Unity defers destruction to the end of the current frame and sends OnDestroy, while
            // this stub removes the object at once and sends it no message.
            if (!Alive(obj)) return;
            if (obj is GameObject go)
            {
                go.transform._parent?._children.Remove(go.transform);
                go.transform._parent = null;
                go.DestroyTree();
                return;
            }
            if (obj is Component c) c.gameObject._components.Remove(c);
            obj._destroyed = true;
        }

        /// <summary>A deep copy of the GameObject, its children and their components; references that
        /// point inside the copied hierarchy point at the copies.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            // Unlike Unity, the copy keeps the original's name without a "(Clone)" suffix, and its
            // components get no Awake or OnEnable.
            GameObject copy = original.CopyTree(map);
            foreach (Object o in map.Values)
                for (Type t = o.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(o) is Object v && map.TryGetValue(v, out Object mapped))
                            f.SetValue(o, mapped);
            copy.transform._parent = null;
            if (worldPositionStays) copy.transform.localPosition = original.transform.position;
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        /// <summary>Active components of type T in the live scene.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Component
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject._live.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go._components)
                        if (c is T t) found.Add(t);
            return new Il2CppArrayBase<T>(found);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> _live = new List<GameObject>();
        internal List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public int layer;

        /// <summary>Components are added in order; a RectTransform among them replaces the Transform.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform t = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            t.gameObject = this;
            _components.Add(t);
            foreach (Type c in components)
                if (c != typeof(RectTransform)) AddComponent(c);
            _live.Add(this);
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here, whereas Unity also sends OnEnable or OnDisable to the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        /// <summary>The engine's and the game's types are native; a plugin's type must be registered.</summary>
        public Component AddComponent(Type type)
        {
            if (type.Assembly != typeof(GameObject).Assembly && !ClassInjector.IsRegistered(type))
                throw new InvalidOperationException($"{type.FullName} is not registered in IL2CPP and cannot be added as a component.");
            // Unity sends Awake, and OnEnable for an active, enabled behaviour, as the component
            // is added; this stub only constructs it.
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            _components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in _components) if (c is T t) return t;
            return null;
        }

        public Il2CppArrayBase<T> GetComponents<T>() where T : Component
        {
            var found = new List<T>();
            foreach (Component c in _components) if (c is T t) found.Add(t);
            return new Il2CppArrayBase<T>(found);
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return new Il2CppArrayBase<T>(found);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> into) where T : Component
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go._components) if (c is T t) into.Add(t);
            foreach (Transform child in go.transform._children) Collect(child.gameObject, includeInactive, into);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform._children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in _components) c._destroyed = true;
            _destroyed = true;
            _live.Remove(this);
        }

        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var go = (GameObject)ShallowCopy();
            go._components = new List<Component>();
            map[this] = go;
            foreach (Component c in _components)
            {
                var copy = (Component)c.ShallowCopy();
                copy.gameObject = go;
                go._components.Add(copy);
                map[c] = copy;
            }
            go.transform._children = new List<Transform>();
            foreach (Transform child in transform._children)
            {
                GameObject childCopy = child.gameObject.CopyTree(map);
                childCopy.transform._parent = go.transform;
                go.transform._children.Add(childCopy.transform);
            }
            _live.Add(go);
            return go;
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
            gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>The first T on this object or an ancestor, on active objects only.</summary>
        public T GetComponentInParent<T>() where T : Component
        {
            if (!gameObject.activeInHierarchy) return null;
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// Setting enabled only stores the flag, whereas Unity would also send OnEnable or
        /// OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;

        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => _parent;
        public int childCount => _children.Count;
        public Vector3 forward => Vector3.forward;

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        /// <summary>World position = parent position + parent lossy scale × local position.</summary>
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + Vector3.Scale(_parent.lossyScale, localPosition);
            set
            {
                if (_parent == null) { localPosition = value; return; }
                Vector3 d = value - _parent.position, s = _parent.lossyScale;
                localPosition = new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
            }
        }

        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays) position = world;
        }

        /// <summary>
        /// For a root, this stub gives 0 and SetSiblingIndex does nothing, whereas Unity orders
        /// root objects within the scene.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Min(index, _parent._children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            Vector3 p = position, s = lossyScale;
            fourCornersArray[0] = p + Vector3.Scale(s, new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = p + Vector3.Scale(s, new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = p + Vector3.Scale(s, new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = p + Vector3.Scale(s, new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    /// <summary>The engine's player loop, which a frame of the game runs: advances Time, then calls
    /// Start once and Update on every active, enabled MonoBehaviour. (Not a Unity API: the example and
    /// the tests step frames through it.)</summary>
    public static class PlayerLoop
    {
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (GameObject go in GameObject._live.ToArray())
                foreach (Component c in go._components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb._destroyed || !mb.isActiveAndEnabled) continue;
                    // Only Start and Update are sent; Unity's loop also sends Awake, OnEnable,
                    // FixedUpdate, LateUpdate and other messages, none of which run here.
                    if (!mb._started) { mb._started = true; Send(mb, "Start"); }
                    Send(mb, "Update");
                }
        }

        // Unity calls these messages by name, whatever their access; an exception is logged and the
        // frame goes on.
        private static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo m = mb.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { m?.Invoke(mb, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"[Error:Unity] {e.InnerException}"); }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }

        internal static void Advance(float seconds)
        {
            // There is no time scale: deltaTime is the step as given, where Unity's is scaled by
            // Time.timeScale.
            deltaTime = seconds;
            unscaledTime += seconds;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => _held.Contains(key);

        /// <summary>Holds a key down or lets it go. (Not a Unity API: the keyboard's part.)</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down) _held.Add(key); else _held.Remove(key);
        }
    }

    public enum KeyCode
    {
        /// <summary>
        /// Members are numbered from 0 upward in this order, unlike Unity's KeyCode, whose values
        /// follow character codes (A is 97, Backspace 8), so casts to int differ.
        /// </summary>
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4,
    }
}
