// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, RectTransform): plain replacement, see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    /// <summary>Base of every engine object. A destroyed object compares equal to null.</summary>
    public partial class Object
    {
        static int s_nextId;
        /// <summary>
        /// Instance ids in this stub come from a shared counter that starts at 1 and only grows.
        /// Unity assigns its own ids and can give negative ones, so code should not rely on these
        /// numbers or their order.
        /// </summary>
        internal int m_id = System.Threading.Interlocked.Increment(ref s_nextId);
        internal bool m_destroyed;
        string m_name = "";

        public virtual string name { get { return m_name; } set { m_name = value ?? ""; } }
        public HideFlags hideFlags { get; set; }

        internal static bool IsNull(Object o) { return o is null || o.m_destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public static implicit operator bool(Object exists) { return !IsNull(exists); }
        public override bool Equals(object other)
        {
            if (other is null) return IsNull(this);
            Object o = other as Object;
            return !(o is null) && this == o;
        }
        public override int GetHashCode() { return m_id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        internal Object CloneShallow()
        {
            // MemberwiseClone copies every field, including private ones that are not serialized,
            // so a clone keeps that runtime state. Unity's Instantiate copies only serialized
            // fields, so fields that are not serialized start from their initializers in the
            // clone.
            Object c = (Object)MemberwiseClone();
            c.m_id = System.Threading.Interlocked.Increment(ref s_nextId);
            c.m_destroyed = false;
            return c;
        }
        /// <summary>Called on a fresh shallow copy made by Instantiate (deep-copies owned buffers).</summary>
        internal virtual void AfterClone() { }

        // ---- destruction ----
        struct Delayed { public Object obj; public float due; }
        static readonly List<Object> s_pending = new List<Object>();
        static readonly List<Delayed> s_delayed = new List<Delayed>();

        /// <summary>Marks the object destroyed now (it compares equal to null); it leaves the scene at the end of the frame.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is null || obj.m_destroyed) return;
            if (obj is Transform) { Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead."); return; }
            // The due time is compared with Time.time at the next FlushDestroyed. Until then the
            // object stays live and still compares unequal to null.
            if (t > 0f) { s_delayed.Add(new Delayed { obj = obj, due = Time.time + t }); return; }
            // This marks the object destroyed at once, so it compares equal to null immediately
            // after Destroy returns. In Unity, Destroy is deferred: the object still compares
            // unequal to null for the rest of the current frame.
            obj.MarkDestroyed();
            s_pending.Add(obj);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (obj is null) return;
            if (obj is Transform) { Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead."); return; }
            bool was = obj.m_destroyed;
            obj.MarkDestroyed();
            s_pending.Remove(obj);
            if (!was || obj is GameObject || obj is Component) obj.Teardown();
        }

        /// <summary>
        /// This stub does nothing here, because it keeps one scene and loads no others. Unity moves
        /// the target's root GameObject into a separate scene so it survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void MarkDestroyed() { m_destroyed = true; }
        /// <summary>Runs OnDisable/OnDestroy and takes the object out of the scene.</summary>
        internal virtual void Teardown() { }

        /// <summary>End-of-frame step: delayed destroys that fell due, then every pending destroy leaves the scene.</summary>
        internal static void FlushDestroyed()
        {
            for (int i = s_delayed.Count - 1; i >= 0; i--)
            {
                if (s_delayed[i].due > Time.time) continue;
                Object o = s_delayed[i].obj;
                s_delayed.RemoveAt(i);
                if (!o.m_destroyed) { o.MarkDestroyed(); s_pending.Add(o); }
            }
            while (s_pending.Count > 0)
            {
                Object[] batch = s_pending.ToArray();
                s_pending.Clear();
                foreach (Object o in batch)
                {
                    try { o.Teardown(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        // ---- lookup ----
        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> res = new List<T>();
            foreach (Object o in FindLive(typeof(T))) res.Add((T)o);
            return res.ToArray();
        }
        public static Object FindObjectOfType(Type type)
        {
            List<Object> all = FindLive(type);
            return all.Count > 0 ? all[0] : null;
        }
        public static Object[] FindObjectsOfType(Type type) { return FindLive(type).ToArray(); }

        static List<Object> FindLive(Type type)
        {
            List<Object> res = new List<Object>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) res.Add(go);
                foreach (Component c in go.m_components)
                    if (!c.m_destroyed && type.IsInstanceOfType(c)) res.Add(c);
            }
            return res;
        }

        // ---- instantiation ----
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneObject(original, null, true, false, default(Vector3), default(Quaternion));
        }
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, false, false, default(Vector3), default(Quaternion));
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)CloneObject(original, parent, worldPositionStays, false, default(Vector3), default(Quaternion));
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)CloneObject(original, null, true, true, position, rotation);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, true, true, position, rotation);
        }

        static readonly HashSet<Type> s_coreTypes = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform) };

        static Object CloneObject(Object original, Transform parent, bool worldStays, bool placed, Vector3 position, Quaternion rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo is null)
            {
                Object plain = original.CloneShallow();
                plain.AfterClone();
                plain.name = original.name + "(Clone)";
                return plain;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<Component> made = new List<Component>();
            GameObject root = CloneTree(srcGo, null, map, made);
            root.name = srcGo.name + "(Clone)";
            foreach (Component c in made) RemapFields(c, map);

            Transform st = srcGo.transform, rt = root.transform;
            if (placed)
            {
                rt.SetParentRaw(parent);
                rt.position = position;
                rt.rotation = rotation;
            }
            else if (parent is null || worldStays)
            {
                Vector3 p = st.position; Quaternion r = st.rotation;
                rt.SetParentRaw(parent);
                rt.position = p;
                rt.rotation = r;
            }
            else
            {
                rt.SetParentRaw(parent);
            }
            root.RefreshTree();
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<Component> made)
        {
            GameObject go = new GameObject(GameObject.Bare.Yes, src.name);
            go.m_activeSelf = src.m_activeSelf;
            go.m_layer = src.m_layer;
            go.m_tag = src.m_tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            foreach (Component c in src.m_components)
            {
                if (c.m_destroyed) continue;
                Component cc = (Component)c.CloneShallow();
                cc.m_gameObject = go;
                if (cc is Behaviour b) b.ResetLifecycle();
                cc.AfterClone();
                go.m_components.Add(cc);
                map[c] = cc;
                made.Add(cc);
            }
            Transform t = go.transform;
            t.m_parent = null;
            t.m_children = new List<Transform>();
            if (!(parent is null)) { t.m_parent = parent; parent.m_children.Add(t); }
            foreach (Transform ch in src.transform.m_children.ToArray())
                if (!ch.gameObject.m_destroyed) CloneTree(ch.gameObject, t, map, made);
            return go;
        }

        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && !s_coreTypes.Contains(t); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only fields that point directly at an Object are remapped to their clones.
                    // References held inside arrays, lists or nested serializable classes still
                    // point at the source hierarchy. Unity also remaps references inside the
                    // clone's serialized lists and arrays.
                    if (f.FieldType.IsValueType) continue;
                    object v = f.GetValue(c);
                    if (v == null) continue;
                    try
                    {
                        // A UnityEvent field gets a brand-new empty instance, which drops both
                        // runtime listeners and listeners set in the Inspector. Unity's
                        // Instantiate keeps the persistent, serialized listeners and drops only
                        // the runtime ones.
                        if (v is Object o && map.TryGetValue(o, out Object m)) f.SetValue(c, m);
                        else if (IsUnityEvent(v.GetType())) f.SetValue(c, Activator.CreateInstance(v.GetType(), true));
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>Runtime listeners are not copied by Instantiate: event objects get a fresh instance in the clone.</summary>
        static bool IsUnityEvent(Type t)
        {
            for (; t != null; t = t.BaseType)
                if (t.Namespace == "UnityEngine.Events" && t.Name.StartsWith("UnityEvent", StringComparison.Ordinal)) return true;
            return false;
        }
    }

    public partial class GameObject : Object
    {
        /// <summary>Every live GameObject of the scene.</summary>
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal int m_layer;
        internal string m_tag = "Untagged";

        internal enum Bare { Yes }
        internal GameObject(Bare bare, string name)
        {
            this.name = name;
            s_all.Add(this);
        }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            s_all.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components != null)
                foreach (Type c in components) AddComponent(c);
        }

        public Transform transform { get { return (Transform)m_components[0]; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any int is stored as the layer here. Unity accepts only layers 0 to 31 and logs an error
        /// for other values.
        /// </summary>
        public int layer { get { return m_layer; } set { m_layer = value; } }
        /// <summary>
        /// Any string is accepted as a tag here, and CompareTag just compares the strings. Unity
        /// throws when a tag is set that is not defined in the Tag Manager, and it logs an error
        /// when CompareTag is given such a tag.
        /// </summary>
        public string tag { get { return m_tag; } set { m_tag = value; } }
        public bool CompareTag(string tag) { return m_tag == tag; }
        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                if (!m_activeSelf) return false;
                Transform p = transform.m_parent;
                return p is null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            RefreshTree();
        }

        /// <summary>Brings every behaviour of this subtree in line with its active/enabled state (Awake, OnEnable, OnDisable).</summary>
        internal void RefreshTree()
        {
            foreach (Component c in m_components.ToArray())
                if (c is Behaviour b) b.RefreshState();
            foreach (Transform ch in transform.m_children.ToArray()) ch.gameObject.RefreshTree();
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: not a component type: " + componentType);
            // This stub returns null and logs nothing when the type is Transform.
            if (componentType == typeof(Transform)) return null;
            if (componentType == typeof(RectTransform)) return EnsureRectTransform();
            if (NeedsRectTransform(componentType)) EnsureRectTransform();
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            // The root canvas is sized once, from the Screen size at the time it is added. Later
            // changes to Screen.width or Screen.height do not resize it.
            if (componentType == typeof(Canvas) || typeof(Canvas).IsAssignableFrom(componentType))
            {
                // A root canvas covers the screen: its rect spans (0,0)..(Screen.width, Screen.height).
                RectTransform rt = (RectTransform)transform;
                if (rt.m_parent is null)
                {
                    // With the default anchors at (0.5, 0.5), a screen of 1920x1080 gives
                    // sizeDelta 1920x1080 and anchoredPosition 960x540. The root has no parent
                    // rect, so AnchorReference gives (0, 0), and rect then spans -960..960 by
                    // -540..540 around the pivot.
                    rt.m_sizeDelta = new Vector2(Screen.width, Screen.height);
                    rt.m_anchoredPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                }
            }
            if (c is Behaviour b) b.RefreshState();
            return c;
        }

        static bool NeedsRectTransform(Type t)
        {
            for (; t != null; t = t.BaseType)
                if (t.Namespace == "UnityEngine.UI" || t == typeof(Canvas)) return true;
            return false;
        }

        /// <summary>Replaces the plain Transform by a RectTransform, keeping parent, children and local values.</summary>
        internal RectTransform EnsureRectTransform()
        {
            Transform old = transform;
            if (old is RectTransform have) return have;
            RectTransform rt = new RectTransform();
            rt.m_gameObject = this;
            rt.m_localRotation = old.m_localRotation;
            rt.m_localScale = old.m_localScale;
            rt.m_z = old.m_localPosition.z;
            rt.m_children = old.m_children;
            foreach (Transform ch in rt.m_children) ch.m_parent = rt;
            rt.m_parent = old.m_parent;
            if (!(old.m_parent is null))
            {
                int i = old.m_parent.m_children.IndexOf(old);
                if (i >= 0) old.m_parent.m_children[i] = rt;
            }
            rt.m_anchoredPosition = new Vector2(old.m_localPosition.x, old.m_localPosition.y);
            m_components[0] = rt;
            old.m_destroyed = true;
            return rt;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && c is T t) return t;
            return default(T);
        }
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            List<T> res = new List<T>();
            foreach (Component c in m_components)
                if (!c.m_destroyed && c is T t) res.Add(t);
            return res.ToArray();
        }
        public Component[] GetComponents(Type type)
        {
            List<Component> res = new List<Component>();
            foreach (Component c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) res.Add(c);
            return res.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> res = new List<T>();
            CollectInChildren(this, includeInactive, res);
            return res.ToArray();
        }
        static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> res)
        {
            if (go.m_destroyed) return;
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_components)
                if (!c.m_destroyed && c is T t) res.Add(t);
            foreach (Transform ch in go.transform.m_children.ToArray())
                CollectInChildren(ch.gameObject, includeInactive, res);
        }
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            foreach (Component c in GetComponentsInChildren<Component>(includeInactive))
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; !(t is null); t = t.m_parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> res = new List<T>();
            for (Transform t = transform; !(t is null); t = t.m_parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                res.AddRange(go.GetComponents<T>());
            }
            return res.ToArray();
        }

        // ---- scene lookup ----
        /// <summary>Finds an active GameObject by name, or by a path "a/b" (leading "/" anchors at a root).</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name.StartsWith("/", StringComparison.Ordinal);
            string[] parts = name.Trim('/').Split('/');
            foreach (GameObject go in s_all.ToArray())
            {
                if (go.m_destroyed || !go.activeInHierarchy || go.name != parts[parts.Length - 1]) continue;
                Transform t = go.transform;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.m_parent;
                    ok = !(t is null) && t.name == parts[i];
                }
                if (ok && rooted && !(t.m_parent is null)) ok = false;
                if (ok) return go;
            }
            return null;
        }
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            List<GameObject> res = new List<GameObject>();
            foreach (GameObject go in s_all.ToArray())
                if (!go.m_destroyed && go.activeInHierarchy && go.m_tag == tag) res.Add(go);
            return res.ToArray();
        }

        // ---- destruction ----
        internal override void MarkDestroyed()
        {
            m_destroyed = true;
            foreach (Component c in m_components) c.m_destroyed = true;
            foreach (Transform ch in transform.m_children) ch.gameObject.MarkDestroyed();
        }
        internal override void Teardown()
        {
            TeardownTree();
            Transform t = transform;
            if (!(t.m_parent is null)) { t.m_parent.m_children.Remove(t); t.m_parent = null; }
        }
        void TeardownTree()
        {
            foreach (Transform ch in transform.m_children.ToArray()) ch.gameObject.TeardownTree();
            foreach (Component c in m_components.ToArray())
                if (c is Behaviour b) b.RunTeardown();
            s_all.Remove(this);
        }
    }

    public partial class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject?.transform; } }
        public override string name
        {
            get { return m_gameObject is null ? base.name : m_gameObject.name; }
            set { if (m_gameObject is null) base.name = value; else m_gameObject.name = value; }
        }
        public string tag { get { return m_gameObject.tag; } set { m_gameObject.tag = value; } }
        public bool CompareTag(string tag) { return m_gameObject.CompareTag(tag); }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return m_gameObject.GetComponents(type); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { return m_gameObject.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return m_gameObject.GetComponentInParent<T>(includeInactive); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInParent<T>(includeInactive); }

        internal override void Teardown()
        {
            if (this is Behaviour b) b.RunTeardown();
            m_gameObject?.m_components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_awoken, m_live, m_started, m_destroyCalled;

        public bool enabled
        {
            get { return m_enabled; }
            set { if (m_enabled == value) return; m_enabled = value; RefreshState(); }
        }
        public bool isActiveAndEnabled { get { return !m_destroyed && m_enabled && !(m_gameObject is null) && m_gameObject.activeInHierarchy; } }

        internal void ResetLifecycle() { m_awoken = m_live = m_started = m_destroyCalled = false; }

        /// <summary>Awake on first activation, then OnEnable/OnDisable when the enabled-and-active state changes (MonoBehaviours only).</summary>
        internal void RefreshState()
        {
            if (!(this is MonoBehaviour)) return;
            bool goActive = !m_destroyed && !(m_gameObject is null) && m_gameObject.activeInHierarchy;
            if (goActive && !m_awoken)
            {
                m_awoken = true;
                // Awake, OnEnable and OnDisable are called here as messages when the state
                // changes. Start, Update and other per-frame messages are not called from this
                // class.
                EngineHost.Call(this, "Awake");
                goActive = !m_destroyed && m_gameObject.activeInHierarchy;
            }
            bool live = goActive && m_enabled;
            if (live == m_live) return;
            m_live = live;
            EngineHost.Call(this, live ? "OnEnable" : "OnDisable");
        }

        internal void RunTeardown()
        {
            if (!(this is MonoBehaviour)) return;
            if (m_live) { m_live = false; EngineHost.Call(this, "OnDisable"); }
            if (m_awoken && !m_destroyCalled) { m_destroyCalled = true; EngineHost.Call(this, "OnDestroy"); }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = new Quaternion(0f, 0f, 0f, 1f);
        internal Vector3 m_localScale = new Vector3(1f, 1f, 1f);

        internal Transform() { }

        // ---- hierarchy ----
        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (!(t.m_parent is null)) t = t.m_parent; return t; } }
        public int childCount { get { return m_children.Count; } }
        public Transform GetChild(int index) { return m_children[index]; }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_parent)) return;
            for (Transform a = parent; !(a is null); a = a.m_parent)
                if (ReferenceEquals(a, this)) { Debug.LogError("SetParent: a transform cannot become its own descendant."); return; }
            if (worldPositionStays)
            {
                Vector3 p = position; Quaternion r = rotation; Vector3 s = lossyScale;
                SetParentRaw(parent);
                position = p;
                rotation = r;
                Vector3 ps = parent is null ? new Vector3(1f, 1f, 1f) : parent.lossyScale;
                m_localScale = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
            }
            else SetParentRaw(parent);
            m_gameObject?.RefreshTree();
        }

        internal void SetParentRaw(Transform parent)
        {
            if (!(m_parent is null)) m_parent.m_children.Remove(this);
            m_parent = parent;
            if (!(parent is null)) parent.m_children.Add(this);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !(t is null); t = t.m_parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>Finds a child by name, or a descendant by a path "a/b" (inactive ones included).</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform ch in cur.m_children)
                    if (!ch.m_destroyed && ch.name == part) { next = ch; break; }
                if (next is null) return null;
                cur = next;
            }
            return cur;
        }

        public int GetSiblingIndex() { return m_parent is null ? 0 : m_parent.m_children.IndexOf(this); }
        /// <summary>
        /// The index is clamped into 0..count, so int.MaxValue from SetAsLastSibling places the
        /// transform last. This method does nothing on a root transform, while Unity reorders root
        /// objects within the scene.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            if (m_parent is null) return;
            List<Transform> l = m_parent.m_children;
            l.Remove(this);
            if (index < 0) index = 0;
            if (index > l.Count) index = l.Count;
            l.Insert(index, this);
        }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }

        // ---- local and world space ----
        public virtual Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }
        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value; } }
        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; } }

        public Vector3 position
        {
            get { return m_parent is null ? localPosition : m_parent.TransformPoint(localPosition); }
            set { localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { m_localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale
        {
            get { return m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); }
        }
        public Vector3 forward { get { return rotation * new Vector3(0f, 0f, 1f); } }
        public Vector3 up { get { return rotation * new Vector3(0f, 1f, 0f); } }
        public Vector3 right { get { return rotation * new Vector3(1f, 0f, 0f); } }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 v = localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
            return m_parent is null ? v : m_parent.TransformPoint(v);
        }
        public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 v = m_parent is null ? position : m_parent.InverseTransformPoint(position);
            v = Quaternion.Inverse(m_localRotation) * (v - localPosition);
            return new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));
        }
        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }

        internal static float Div(float a, float b) { return b == 0f ? 0f : a / b; }
    }

    public partial class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }

        internal Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        internal Vector2 m_anchoredPosition;
        internal Vector2 m_sizeDelta = new Vector2(100f, 100f);
        internal float m_z;

        internal RectTransform() { }

        public Vector2 anchorMin { get { return m_anchorMin; } set { m_anchorMin = value; } }
        public Vector2 anchorMax { get { return m_anchorMax; } set { m_anchorMax = value; } }
        public Vector2 pivot { get { return m_pivot; } set { m_pivot = value; } }
        public Vector2 anchoredPosition { get { return m_anchoredPosition; } set { m_anchoredPosition = value; } }
        public Vector2 sizeDelta { get { return m_sizeDelta; } set { m_sizeDelta = value; } }

        /// <summary>The parent's rect (zero-size when the parent is not a RectTransform).</summary>
        Rect ParentRect()
        {
            RectTransform p = m_parent as RectTransform;
            // A parent that is not a RectTransform gives an empty rect at the origin. A child
            // under such a parent, or at the root, then gets its size from sizeDelta alone,
            // whatever its anchors are.
            return p is null ? new Rect(0f, 0f, 0f, 0f) : p.rect;
        }

        /// <summary>Position of the anchor reference point (the anchor box point at the pivot's fraction) in the parent's space.</summary>
        Vector2 AnchorReference()
        {
            Rect pr = ParentRect();
            float ax = m_anchorMin.x + (m_anchorMax.x - m_anchorMin.x) * m_pivot.x;
            float ay = m_anchorMin.y + (m_anchorMax.y - m_anchorMin.y) * m_pivot.y;
            return new Vector2(pr.x + pr.width * ax, pr.y + pr.height * ay);
        }

        public override Vector3 localPosition
        {
            get { Vector2 r = AnchorReference(); return new Vector3(r.x + m_anchoredPosition.x, r.y + m_anchoredPosition.y, m_z); }
            set { Vector2 r = AnchorReference(); m_anchoredPosition = new Vector2(value.x - r.x, value.y - r.y); m_z = value.z; }
        }

        /// <summary>The rect in local space: size from the anchor span of the parent's rect plus sizeDelta, placed around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Rect pr = ParentRect();
                float w = pr.width * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x;
                float h = pr.height * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y;
                return new Rect(-m_pivot.x * w, -m_pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get { return new Vector2(m_anchoredPosition.x - m_sizeDelta.x * m_pivot.x, m_anchoredPosition.y - m_sizeDelta.y * m_pivot.y); }
            set
            {
                Vector2 cur = offsetMin;
                float dx = value.x - cur.x, dy = value.y - cur.y;
                m_sizeDelta = new Vector2(m_sizeDelta.x - dx, m_sizeDelta.y - dy);
                m_anchoredPosition = new Vector2(m_anchoredPosition.x + dx * (1f - m_pivot.x), m_anchoredPosition.y + dy * (1f - m_pivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get { return new Vector2(m_anchoredPosition.x + m_sizeDelta.x * (1f - m_pivot.x), m_anchoredPosition.y + m_sizeDelta.y * (1f - m_pivot.y)); }
            set
            {
                Vector2 cur = offsetMax;
                float dx = value.x - cur.x, dy = value.y - cur.y;
                m_sizeDelta = new Vector2(m_sizeDelta.x + dx, m_sizeDelta.y + dy);
                m_anchoredPosition = new Vector2(m_anchoredPosition.x + dx * m_pivot.x, m_anchoredPosition.y + dy * m_pivot.y);
            }
        }

        /// <summary>Corners in local space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements."); return; }
            Rect r = rect;
            float x0 = r.x, y0 = r.y, x1 = r.x + r.width, y1 = r.y + r.height;
            fourCornersArray[0] = new Vector3(x0, y0, 0f);
            fourCornersArray[1] = new Vector3(x0, y1, 0f);
            fourCornersArray[2] = new Vector3(x1, y1, 0f);
            fourCornersArray[3] = new Vector3(x1, y0, 0f);
        }
        /// <summary>Corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }
}
