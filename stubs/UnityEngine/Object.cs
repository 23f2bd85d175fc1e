// Stand-in for the Unity engine's core (UnityEngine.Object, GameObject, Component, Transform,
// MonoBehaviour, coroutines, Time) and its player loop, stepped by the host in simulated time.
// Nothing is drawn; the scene, the life cycle and Instantiate work as the engine's do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        DontSave = 52,
        HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        internal bool destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public override string ToString()
        {
            return name + " (" + GetType().Name + ")";
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed;
            bool bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !ReferenceEquals(o, null) && !o.destroyed;
        }

        public override bool Equals(object other)
        {
            // Reference equality only: unlike Unity's Equals, a destroyed object does not equal
            // null here, though == still treats it as null.
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(this);
        }

        // Destroyed at the end of the frame.
        public static void Destroy(Object obj, float t = 0f)
        {
            // The delay t is ignored and the object always goes at the end of the current frame,
            // where Unity waits t seconds first.
            if (obj) Engine.pendingDestroy.Add(obj);
        }

        /// <summary>
        /// Does nothing here; Unity moves the object into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        // Components on active objects, as the engine's search gives them.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            // Only components are collected, so asking for GameObject finds nothing here, while
            // Unity returns the active game objects.
            foreach (GameObject go in Engine.objects.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                {
                    if (c is T t && !c.destroyed) found.Add(t);
                }
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, true, position, rotation);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        /// <summary>
        /// Any string is accepted here; Unity throws when a tag is set that is not defined in its
        /// tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject(string name)
        {
            this.name = name;
            Engine.objects.Add(this);
            Engine.Attach(this, typeof(Transform));
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            Engine.HierarchyChanged(this, was);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                // A RectTransform takes the place of the plain Transform.
                if (type == transform.GetType()) return transform;
                return Engine.ReplaceTransform(this, type);
            }
            Component c = Engine.Attach(this, type);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed) return t;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components)
            {
                if (c is T x && !c.destroyed) found.Add(x);
            }
            foreach (Transform child in t.children) Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                // Inactive parents are searched whatever includeInactive says; Unity skips them
                // when it is false.
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return Engine.objects.Where(g => g && g.activeInHierarchy && g.tag == tag).ToArray();
        }

        // A unit primitive with its mesh, renderer and collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Every primitive but the cube gets a CapsuleCollider and an empty mesh here; in Unity
            // a sphere gets a SphereCollider, a plane or quad a MeshCollider, and each mesh holds
            // its shape.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken, started, enabledCalled;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;

        public new string name
        {
            get { return owner.name; }
            set { owner.name = value; }
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return owner.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return owner.GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            return owner.GetComponentInParent<T>(includeInactive);
        }

        // Runs only while its object is active (and, for a Behaviour, enabled).
        internal virtual bool Live => owner != null && !destroyed && owner.activeInHierarchy;
    }

    public class Behaviour : Component
    {
        private bool on = true;

        public bool enabled
        {
            get { return on; }
            set
            {
                if (on == value) return;
                on = value;
                if (awoken && owner.activeInHierarchy)
                {
                    if (value) Engine.Enable(this);
                    else Engine.Disable(this);
                }
            }
        }

        internal override bool Live => on && base.Live;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // On an inactive object the coroutine is only marked done here, and a Coroutine is
            // still returned; Unity logs an error and does not start it.
            Coroutine c = new Coroutine(this, routine);
            Engine.coroutines.Add(c);
            c.Advance();
            return c;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Engine.Call(so, "Awake");
            Engine.Call(so, "OnEnable");
            return so;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Starts true, so yielding one resumes the coroutine at the next step; an operation from
        /// Unity stays not done until its work finishes.
        /// </summary>
        public bool isDone { get; internal set; } = true;
    }

    // A running coroutine: a stack of iterators, the nested ones on top.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        private object waitingOn;
        private float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        private bool Waiting()
        {
            switch (waitingOn)
            {
                case null: return false;
                case WaitForSeconds _: return Time.time < resumeAt;
                case Coroutine c: return !c.done;
                case AsyncOperation op: return !op.isDone;
                default: return false;
            }
        }

        // Runs the iterator up to its next yield, unless what it waits on is not over yet.
        internal void Advance()
        {
            if (done || Waiting()) return;
            waitingOn = null;
            while (stack.Count > 0)
            {
                if (!owner || !owner.gameObject.activeInHierarchy) { done = true; return; }
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Engine.Report(owner, "coroutine", e);
                    done = true;
                    return;
                }
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                waitingOn = y;
                if (y is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                return;
            }
            done = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// No time scale or wall clock here: unscaled time is the simulated step, and
        /// realtimeSinceStartup is Time.time rather than real seconds as in Unity.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
    }

    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        public Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = value; } }
        public Vector3 localScale { get { return localScl; } set { localScl = value; } }

        /// <summary>
        /// Read-only here; in Unity the parent setter reparents, keeping the world position, so
        /// this stub needs SetParent instead.
        /// </summary>
        public Transform parent => parentT;
        public int childCount => children.Count;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(localPos, localRot, localScl);
                return parentT == null ? m : parentT.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get { return parentT == null ? localPos : parentT.localToWorldMatrix.MultiplyPoint3x4(localPos); }
            set { localPos = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return parentT == null ? localRot : parentT.rotation * localRot; }
            set { localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = parentT == null ? Vector3.one : parentT.lossyScale;
                return Vector3.Scale(s, localScl);
            }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value.x, value.y, value.z); }
        }

        public Vector3 localEulerAngles
        {
            get { return localRot.eulerAngles; }
            set { localRot = Quaternion.Euler(value.x, value.y, value.z); }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            bool was = owner.activeInHierarchy;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scl = lossyScale;
            if (parentT != null) parentT.children.Remove(this);
            parentT = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScl = new Vector3(Div(scl.x, ps.x), Div(scl.y, ps.y), Div(scl.z, ps.z));
            }
            Engine.HierarchyChanged(owner, was);
        }

        private static float Div(float a, float b)
        {
            return b == 0f ? a : a / b;
        }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        // A child by name, or a path of names separated by '/'.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.owner.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentT)
            {
                if (t == p) return true;
            }
            return false;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            return localToWorldMatrix.MultiplyPoint3x4(p);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            return worldToLocalMatrix.MultiplyPoint3x4(p);
        }

        public Vector3 TransformDirection(Vector3 d)
        {
            return rotation * d;
        }

        public Vector3 InverseTransformDirection(Vector3 d)
        {
            return Quaternion.Inverse(rotation) * d;
        }
    }

    // The player loop: the host steps frames in simulated time; no wall clock.
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> magic = new Dictionary<(Type, string), MethodInfo>();

        // Exceptions thrown by scripts: logged and kept, as the engine's console would.
        public static readonly List<Exception> Exceptions = new List<Exception>();
        public static event Action FrameEnded;

        public static void Step(float dt = 1f / 30f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            List<Component> live = LiveComponents();
            foreach (Component c in live)
            {
                if (!c.started && c.Live)
                {
                    c.started = true;
                    Call(c, "Start");
                }
            }
            // This loop never calls FixedUpdate; Unity calls it at its fixed rate before Update.
            foreach (Component c in live)
            {
                if (c.started && c.Live) Call(c, "Update");
            }
            foreach (Coroutine co in coroutines.ToArray()) co.Advance();
            coroutines.RemoveAll(co => co.done);
            foreach (Component c in live)
            {
                if (c.started && c.Live) Call(c, "LateUpdate");
            }
            foreach (Component c in live)
            {
                // OnGUI runs once a frame here; Unity calls it several times a frame, once per GUI
                // event such as layout and repaint.
                if (c.started && c.Live) Call(c, "OnGUI");
            }
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            FrameEnded?.Invoke();
        }

        public static void Run(float seconds, float dt = 1f / 30f)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / dt));
            for (int i = 0; i < frames; i++) Step(dt);
        }

        // Destroys every object and starts the clock again.
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.transform.parent == null) DestroyNow(go);
            }
            objects.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            Exceptions.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
        }

        private static List<Component> LiveComponents()
        {
            List<Component> live = new List<Component>();
            foreach (GameObject go in objects.ToArray())
            {
                if (go.activeInHierarchy) live.AddRange(go.components);
            }
            return live;
        }

        internal static void Report(object where, string what, Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            Exceptions.Add(e);
            Console.Error.WriteLine("[engine] " + e.GetType().Name + " in " + where + " " + what + ": " + e);
        }

        private static MethodInfo Magic(Type type, string name)
        {
            if (magic.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                null, Type.EmptyTypes, null);
            }
            magic[(type, name)] = m;
            return m;
        }

        // Calls one of Unity's messages (Awake, Update...) when the object has it.
        internal static void Call(object target, string message)
        {
            MethodInfo m = Magic(target.GetType(), message);
            if (m == null) return;
            // A message declared to return IEnumerator (such as a coroutine Start) is only invoked
            // here, which builds the iterator without running its body; Unity starts such a
            // message as a coroutine.
            try { m.Invoke(target, null); }
            catch (Exception e) { Report(target, message, e); }
        }

        internal static Component Attach(GameObject go, Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.owner = go;
            go.components.Add(c);
            return c;
        }

        internal static Transform ReplaceTransform(GameObject go, Type type)
        {
            Transform old = go.transform;
            Transform t = (Transform)Activator.CreateInstance(type, true);
            t.owner = go;
            t.localPosition = old.localPosition;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            t.parentT = old.parentT;
            if (t.parentT != null) t.parentT.children[t.parentT.children.IndexOf(old)] = t;
            foreach (Transform child in old.children)
            {
                child.parentT = t;
                t.children.Add(child);
            }
            old.destroyed = true;
            go.components[0] = t;
            return t;
        }

        // Awake (once) and OnEnable, when a component comes alive on an active object.
        internal static void Wake(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken)
            {
                c.awoken = true;
                Call(c, "Awake");
            }
            if (c.Live && !c.enabledCalled) Enable(c);
        }

        internal static void Enable(Component c)
        {
            c.enabledCalled = true;
            Call(c, "OnEnable");
        }

        internal static void Disable(Component c)
        {
            if (!c.enabledCalled) return;
            c.enabledCalled = false;
            Call(c, "OnDisable");
        }

        // After SetActive or SetParent: wakes or disables the subtree as its activity changed.
        internal static void HierarchyChanged(GameObject go, bool wasActive)
        {
            if (Cloner.building > 0) return;
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            foreach (GameObject g in Subtree(go))
            {
                if (!g.activeInHierarchy && now) continue;
                foreach (Component c in g.components.ToArray())
                {
                    if (now) Wake(c);
                    else Disable(c);
                }
            }
        }

        internal static List<GameObject> Subtree(GameObject go)
        {
            List<GameObject> list = new List<GameObject>();
            Stack<Transform> todo = new Stack<Transform>();
            todo.Push(go.transform);
            while (todo.Count > 0)
            {
                Transform t = todo.Pop();
                list.Add(t.gameObject);
                for (int i = t.children.Count - 1; i >= 0; i--) todo.Push(t.children[i]);
            }
            return list;
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (obj is GameObject go)
            {
                List<GameObject> all = Subtree(go);
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.components.ToArray()) Remove(c);
                }
                foreach (GameObject g in all)
                {
                    g.destroyed = true;
                    objects.Remove(g);
                }
                if (go.transform.parentT != null) go.transform.parentT.children.Remove(go.transform);
                go.transform.parentT = null;
            }
            else if (obj is Component c && !(c is Transform))
            {
                Remove(c);
                c.owner.components.Remove(c);
            }
            else
            {
                // A Transform also ends up here and is only marked destroyed, whereas Unity
                // refuses to destroy a Transform and logs an error.
                obj.destroyed = true;
            }
        }

        private static void Remove(Component c)
        {
            if (c.destroyed) return;
            if (c.enabledCalled) Disable(c);
            if (c.awoken) Call(c, "OnDestroy");
            c.destroyed = true;
        }
    }

    // Object.Instantiate: a deep copy of the hierarchy as the engine serializes it.
    internal static class Cloner
    {
        internal static int building;

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original is Component comp)
            {
                Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                CloneObject(comp.gameObject, parent, worldStays, pos, rot, map);
                return (Object)map[comp];
            }
            if (original is GameObject go)
            {
                return CloneObject(go, parent, worldStays, pos, rot, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            }
            // Assets (materials, meshes, scriptable objects): a copy of all their fields.
            Object copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
            Dictionary<object, object> own = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            CopyFields(original, copy, true, own);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject CloneObject(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot,
                                              Dictionary<object, object> map)
        {
            building++;
            GameObject root;
            try
            {
                root = Build(src, map);
                foreach (KeyValuePair<object, object> pair in map.ToArray())
                {
                    if (pair.Key is Component from && !(from is Transform)) CopyComponent(from, (Component)pair.Value, map);
                }
                root.name = src.name + "(Clone)";
                if (parent != null) root.transform.SetParent(parent, worldStays);
                if (pos.HasValue) root.transform.position = pos.Value;
                if (rot.HasValue) root.transform.rotation = rot.Value;
            }
            finally
            {
                building--;
            }
            if (root.activeInHierarchy)
            {
                foreach (GameObject g in Engine.Subtree(root))
                {
                    if (!g.activeInHierarchy) continue;
                    foreach (Component c in g.components.ToArray()) Engine.Wake(c);
                }
            }
            return root;
        }

        private static GameObject Build(GameObject src, Dictionary<object, object> map)
        {
            GameObject go = new GameObject(src.name);
            map[src] = go;
            go.tag = src.tag;
            go.layer = src.layer;
            go.hideFlags = src.hideFlags;
            if (!src.activeSelf) go.SetActive(false);
            Transform st = src.transform;
            Transform t = st.GetType() == typeof(Transform) ? go.transform : Engine.ReplaceTransform(go, st.GetType());
            map[st] = t;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                map[c] = Engine.Attach(go, c.GetType());
            }
            foreach (Transform child in st.children)
            {
                GameObject cc = Build(child.gameObject, map);
                cc.transform.SetParent(t, false);
            }
            return go;
        }

        private static void CopyComponent(Component from, Component to, Dictionary<object, object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
            CopyFields(from, to, IsEngineType(from.GetType()), map);
        }

        // The engine's own types keep all their state; scripts keep what Unity serializes.
        private static bool IsEngineType(Type t)
        {
            string ns = t.Namespace ?? "";
            return ns.StartsWith("UnityEngine") || ns.StartsWith("TMPro");
        }

        private static void CopyFields(object from, object to, bool all, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                bool engine = all || IsEngineType(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized) continue;
                    if (t == typeof(Object) && f.Name != "<name>k__BackingField" && f.Name != "<hideFlags>k__BackingField") continue;
                    if (!engine && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField))) || !Serializable(f.FieldType))) continue;
                    f.SetValue(to, Copy(f.GetValue(from), map));
                }
            }
        }

        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (IsEngineType(t) && !typeof(Delegate).IsAssignableFrom(t)) return true;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static object Copy(object v, Dictionary<object, object> map)
        {
            // A null field stays null in the clone; Unity's serializer fills a null field of a
            // script's [Serializable] class with a new instance.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            Type t = v.GetType();
            if (t.IsValueType || v is string || v is Delegate) return v;
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Array a)
            {
                Array na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (object e in (IList)v) nl.Add(Copy(e, map));
                return nl;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System"))
            {
                object n = RuntimeHelpers.GetUninitializedObject(t);
                map[v] = n;
                CopyFields(v, n, true, map);
                return n;
            }
            return v;
        }
    }
}
