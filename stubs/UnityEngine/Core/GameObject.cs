// Stand-in for Unity's engine: GameObject, Component, Behaviour and MonoBehaviour with the object
// lifecycle (Awake and OnEnable on add to an active object, Start before the first update, OnDisable
// and OnDestroy). The frame loop that drives them is HostLoop. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Simulates Unity's object lifecycle: every GameObject made through a public constructor joins
    /// one static list that scene lookups and resets read, adding a component to an active object
    /// runs its Awake and OnEnable at once, and SetActive walks the hierarchy to wake or disable
    /// its behaviours.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        /// <summary>
        /// Only one required type is taken in this stub, unlike Unity, whose attribute also has
        /// constructors taking two or three required types.
        /// </summary>
        public RequireComponent(Type type) { m_Type0 = type; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public partial class GameObject : Object
    {
        private static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        internal bool dontDestroyOnLoad;

        /// <summary>
        /// Any int is kept in this stub, unlike Unity, which accepts only layers 0 to 31 and logs
        /// an error for any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is kept in this stub, unlike Unity, which throws when the tag is not defined
        /// in the project's tags.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components) AddComponent(t);
        }

        private GameObject(string name, bool register)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            if (register) all.Add(this);
        }

        internal static IEnumerable<GameObject> SceneObjects() => all.Where(g => g).ToArray();

        /// <summary>A root outside every scene, as an asset is: no scene change or reset destroys it.</summary>
        internal static GameObject NewAssetRoot(string name) => new GameObject(name, false);

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool before = activeInHierarchy;
            active = value;
            bool after = activeInHierarchy;
            if (before == after) return;
            foreach (GameObject g in SelfAndChildren().ToArray())
            {
                if (after && g.activeInHierarchy) g.WakeComponents();
                else if (!after) foreach (Behaviour b in g.components.OfType<Behaviour>().ToArray()) b.NotifyDisabled();
            }
        }

        internal IEnumerable<GameObject> SelfAndChildren()
        {
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject g in child.gameObject.SelfAndChildren()) yield return g;
        }

        internal void WakeComponents()
        {
            foreach (Component c in components.ToArray())
            {
                if (!c || !activeInHierarchy) continue;
                if (c is Behaviour b) b.Wake();
            }
        }

        /// <summary>Registers a freshly copied hierarchy in the scene and runs its Awake and OnEnable.</summary>
        internal void RegisterAndWake()
        {
            foreach (GameObject g in SelfAndChildren().ToArray())
            {
                if (!all.Contains(g)) all.Add(g);
            }
            foreach (GameObject g in SelfAndChildren().ToArray())
                if (g.activeInHierarchy) g.WakeComponents();
        }

        // ===== Components =====
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
                if (req.m_Type0 != null && !GetComponent(req.m_Type0)) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (c is Behaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c && c is T);
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => SelfAndChildren().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            // This stub checks parents whether they are active or not, unlike Unity, whose
            // GetComponentInParent without arguments skips components on inactive objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// This stub compares the plain name only, unlike Unity's GameObject.Find, which also
        /// accepts a path through the hierarchy separated by '/'.
        /// </summary>
        public static GameObject Find(string name) => SceneObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        internal void RemoveComponent(Component c) => components.Remove(c);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            transform.DetachFromParent();
            base.DestroyNow();
            transform.destroyed = true;
            all.Remove(this);
        }

        /// <summary>Copies a hierarchy without waking it; Object.Instantiate fills the fields and wakes it.</summary>
        internal static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, false)
            {
                active = source.active, layer = source.layer, tag = source.tag, hideFlags = source.hideFlags
            };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform || !c) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.Attach(copy);
                if (c is Behaviour b) ((Behaviour)cc).enabledFlag = b.enabledFlag;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyHierarchy(child.gameObject, map);
                childCopy.transform.AttachToParent(copy.transform);
            }
            return copy;
        }

        /// <summary>Destroys every scene root not kept by DontDestroyOnLoad (a scene change).</summary>
        internal static void UnloadScene()
        {
            foreach (GameObject g in SceneObjects())
                if (g && g.transform.parent == null && !g.dontDestroyOnLoad) g.DestroyNow();
        }

        internal static void DestroyAll()
        {
            foreach (GameObject g in SceneObjects()) if (g && g.transform.parent == null) g.DestroyNow();
            all.Clear();
        }
    }

    public partial class Component : Object
    {
        private GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner ? owner.transform : null;
        public override string name { get => owner ? owner.name : base.name; set { if (owner) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }

        internal void Attach(GameObject go) { owner = go; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b) b.NotifyDestroyed();
            owner?.RemoveComponent(this);
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        internal bool enabledFlag = true;
        internal bool awoken, enabledCalled, started;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (!awoken || !gameObject || !gameObject.activeInHierarchy) return;
                if (value) { if (!enabledCalled) { enabledCalled = true; HostLoop.Call(this, "OnEnable"); } }
                else NotifyDisabled();
            }
        }
        public bool isActiveAndEnabled => enabledFlag && gameObject && gameObject.activeInHierarchy;

        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                HostLoop.Track(this);
                HostLoop.Call(this, "Awake");
            }
            if (destroyed || !enabledFlag || enabledCalled || !gameObject || !gameObject.activeInHierarchy) return;
            enabledCalled = true;
            HostLoop.Call(this, "OnEnable");
        }

        internal void NotifyDisabled()
        {
            if (!enabledCalled) return;
            enabledCalled = false;
            HostLoop.Call(this, "OnDisable");
        }

        internal void NotifyDestroyed()
        {
            NotifyDisabled();
            if (awoken) HostLoop.Call(this, "OnDestroy");
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
    }
}
