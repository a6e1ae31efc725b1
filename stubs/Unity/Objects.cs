/*
 * Stand-in for UnityEngine's object model: objects, game objects, components and the messages
 * (Awake, OnEnable, OnDisable, OnDestroy) that Unity sends them, so that the plug-in's real code
 * runs in a plain process. Unity's per-frame messages are sent by EngineLoop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal bool _destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }

        /// <summary>
        /// A destroyed object compares equal to null, as in Unity.
        /// </summary>
        internal virtual bool Alive => !_destroyed;

        internal static bool IsLive(Object o) => !ReferenceEquals(o, null) && o.Alive;

        public static bool operator ==(Object a, Object b) => IsLive(a) ? IsLive(b) && ReferenceEquals(a, b) : !IsLive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Immediate; a second call on an object that is already going away does nothing, so an
        /// OnDisable that destroys its own object again is safe.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!IsLive(obj)) return;
            if (obj is GameObject go) go.Teardown();
            else obj._destroyed = true;
        }

        /// <summary>
        /// A copy with the same components and field values; each copied behaviour is woken as new.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy._active = original._active;
            foreach (Component c in original.Components.Where(c => !(c is Transform)))
                copy.Attach(c.Copy());
            return copy;
        }

        /// <summary>
        /// Only objects active in the hierarchy are found, so prefabs kept under an inactive root
        /// are not.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            Live.Add(this);
            foreach (Type t in components.Where(t => t != typeof(RectTransform))) Add(t);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)Add(typeof(T));

        private Component Add(Type type) => Attach((Component)Activator.CreateInstance(type, true));

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Sends OnEnable (with Awake first, when it has not run yet) or OnDisable to every behaviour
        /// whose object changes its activity in the hierarchy.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            List<GameObject> tree = Tree().ToList();
            List<GameObject> wasActive = tree.Where(g => g.activeInHierarchy).ToList();
            _active = value;
            foreach (GameObject g in tree)
            {
                bool now = g.activeInHierarchy;
                if (now == wasActive.Contains(g)) continue;
                foreach (Component c in g.Components.ToArray())
                    if (now) Wake(c);
                    else if (c is Behaviour b && b._awoken && b.enabled) Message(b, "OnDisable");
            }
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
            if (activeInHierarchy) Wake(c);
            return c;
        }

        internal void Teardown()
        {
            bool wasActive = activeInHierarchy;
            _destroyed = true;
            Live.Remove(this);
            foreach (Transform child in transform._children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, true);
            foreach (Behaviour b in Components.OfType<Behaviour>().Where(b => b._awoken).ToArray())
            {
                if (wasActive && b.enabled) Message(b, "OnDisable");
                Message(b, "OnDestroy");
            }
        }

        private IEnumerable<GameObject> Tree() =>
            new[] { this }.Concat(transform._children.SelectMany(c => c.gameObject.Tree()));

        private static void Wake(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (!b._awoken) { b._awoken = true; Message(b, "Awake"); }
            if (b.enabled) Message(b, "OnEnable");
        }

        /// <summary>
        /// Calls a message by name, private or not, as Unity does. Like Unity, an exception in a
        /// message is logged and does not reach the caller.
        /// </summary>
        internal static void Message(Behaviour target, string message)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Behaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
                catch (Exception e) { Console.WriteLine("[Error:Unity] " + t.Name + "." + message + ": " + e); }
                return;
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool Alive => !_destroyed && gameObject != null && !gameObject._destroyed;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal virtual Component Copy() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        internal bool _awoken;
        public bool enabled { get; set; } = true;

        internal override Component Copy()
        {
            var b = (Behaviour)base.Copy();
            b._awoken = false;
            return b;
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => _children.Count;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
        }

        public Transform GetChild(int index) => _children[index];
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Clamp(index, 0, _parent._children.Count), this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta, anchoredPosition;

        /// <summary>
        /// The parent's size spread over the anchors, plus sizeDelta; with no RectTransform parent,
        /// sizeDelta alone.
        /// </summary>
        public Rect rect
        {
            get
            {
                Vector2 size = parent is RectTransform p ? Vector2.Scale(p.rect.size, anchorMax - anchorMin) + sizeDelta : sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>
        /// The lower-left corner's offset from its anchor; setting it keeps the upper-right corner.
        /// </summary>
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 move = value - offsetMin;
                sizeDelta -= move;
                anchoredPosition += Vector2.Scale(move, Vector2.one - pivot);
            }
        }

        /// <summary>
        /// The upper-right corner's offset from its anchor; setting it keeps the lower-left corner.
        /// </summary>
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 move = value - offsetMax;
                sizeDelta += move;
                anchoredPosition += Vector2.Scale(move, pivot);
            }
        }
    }
}
