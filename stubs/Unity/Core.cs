// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour, ScriptableObject, Time, coroutines) and its player loop. A host drives it
// with EngineLoop.Frame(dt): Start, Update, coroutines and OnGUI run as in a Unity frame. A destroyed
// object compares equal to null; Instantiate makes a real deep clone with references remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int nextId = 1;
        private readonly int id = nextId++;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object other ? this == other : (o == null && destroyed);
        public override int GetHashCode() => id;

        /// <summary>
        /// Destruction takes effect at once here, and Destroy and DestroyImmediate act alike.
        /// Unity's Destroy waits until after the current frame's update loop, and only
        /// DestroyImmediate destroys at once.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go) go.DestroyNow();
            else if (o is Component c) c.DestroyComponent();
            else o.destroyed = true;
        }
        public static void DestroyImmediate(Object o) => Destroy(o);

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            if (typeof(Component).IsAssignableFrom(typeof(T)))
                return GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
            if (typeof(T) == typeof(GameObject)) return GameObject.Live.Where(g => g.activeInHierarchy).Cast<T>().ToArray();
            return new T[0];
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            Object c = Cloner.Clone(original, parent);
            Transform t = c is GameObject g ? g.transform : ((Component)c).transform;
            t.position = position; t.rotation = rotation;
            return (T)c;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        /// <summary>
        /// Does nothing in this stub. Unity moves the root object into a scene that outlives scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object here. Unity's CreateInstance also sends Awake and OnEnable to
        /// the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    namespace SceneManagement
    {
        public struct Scene
        {
            internal bool valid;
            public bool IsValid() => valid;
        }
    }

    public static class LayerMask
    {
        private static readonly string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "Scanner" };
        /// <summary>
        /// Layer names come from this fixed table here; in Unity they come from the project's layer
        /// settings. A name that is missing, null or empty gives -1.
        /// </summary>
        public static int NameToLayer(string n) => string.IsNullOrEmpty(n) ? -1 : Array.IndexOf(layers, n);
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;
        internal bool isPrefab;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            Live.Add(this);
        }

        /// <summary>Turns this hierarchy into an asset (a prefab): out of the scene, never found or updated.</summary>
        public GameObject MarkAsPrefab()
        {
            foreach (Transform t in transform.SelfAndDescendants()) { t.gameObject.isPrefab = true; Live.Remove(t.gameObject); }
            return this;
        }

        public SceneManagement.Scene scene => new SceneManagement.Scene { valid = !isPrefab && !destroyed };
        public bool activeInHierarchy => !destroyed && !isPrefab && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool activeSelfState => activeSelf;
        public void SetActive(bool on)
        {
            if (activeSelf == on) return;
            activeSelf = on;
            // Only a first activation sends Awake and OnEnable, through EnsureAwake. Turning an
            // object off sends no OnDisable, and turning it on again sends no second OnEnable.
            // Unity sends OnDisable and OnEnable on every change.
            if (on) foreach (Transform t in transform.SelfAndDescendants()) foreach (Component c in t.gameObject.components.ToList()) (c as MonoBehaviour)?.EnsureAwake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            (c as MonoBehaviour)?.EnsureAwake();
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        internal void DestroyNow()
        {
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToList()) c.DestroyComponent(false);
            transform.SetParent(null, false);
            destroyed = true;
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        private GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public new string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag => go.tag;
        internal void Attach(GameObject g) { go = g; }

        internal void DestroyComponent(bool detach = true)
        {
            if (destroyed) return;
            // Only OnDestroy is sent here. Unity first sends OnDisable to an enabled behaviour on
            // an active object, then OnDestroy.
            if (this is MonoBehaviour mb) mb.Call("OnDestroy");
            destroyed = true;
            if (detach) go.components.Remove(this);
        }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            foreach (Transform t in transform.SelfAndDescendants())
                if (includeInactive || t.gameObject.isPrefab || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.components.OfType<T>());
            return list.ToArray();
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentT;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform c in Children.ToList()) foreach (Transform d in c.SelfAndDescendants()) yield return d;
        }

        public Matrix4x4 localToWorldMatrix => (parentT != null ? parentT.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = localScale;
                Matrix4x4 inv = Matrix4x4.Scale(new Vector3(1f / s.x, 1f / s.y, 1f / s.z)) * Matrix4x4.Rotate(Quaternion.Inverse(localRotation)) * Matrix4x4.Translate(-localPosition);
                return parentT != null ? inv * parentT.worldToLocalMatrix : inv;
            }
        }
        public Vector3 position
        {
            get => parentT != null ? parentT.localToWorldMatrix.MultiplyPoint(localPosition) : localPosition;
            set => localPosition = parentT != null ? parentT.worldToLocalMatrix.MultiplyPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT != null ? parentT.rotation * localRotation : localRotation;
            set => localRotation = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value;
        }
        public Vector3 lossyScale => parentT != null ? Vector3.Scale(parentT.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint(p);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 sc = lossyScale;
            parentT?.Children.Remove(this);
            parentT = p;
            p?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            localScale = new Vector3(sc.x / ps.x, sc.y / ps.y, sc.z / ps.z);
        }
        public bool IsChildOf(Transform other)
        {
            if (other == null) return false;
            for (Transform t = this; t != null; t = t.parentT) if (ReferenceEquals(t, other)) return true;
            return false;
        }
        public Transform Find(string path)
        {
            Transform cur = this;
            foreach (string part in path.Split('/'))
            {
                cur = cur.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (cur == null) return null;
            }
            return cur;
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;
        /// <summary>
        /// Setting enabled here can only trigger the first Awake and OnEnable. Unity sends OnEnable
        /// or OnDisable on every change for a behaviour on an active object.
        /// </summary>
        public bool enabled { get => on; set { on = value; if (value) (this as MonoBehaviour)?.EnsureAwake(); } }
        public bool isActiveAndEnabled => on && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction { internal Coroutine() { } }
    public class AsyncOperation : YieldInstruction { public bool isDone { get; internal set; } }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float s) { seconds = s; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal void EnsureAwake()
        {
            // Here Awake also waits until the behaviour is enabled. Unity sends Awake as soon as
            // the GameObject is active, even to a disabled behaviour, and holds back only
            // OnEnable.
            if (awoken || !isActiveAndEnabled) return;
            awoken = true;
            Call("Awake");
            Call("OnEnable");
        }
        internal void Call(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new EngineLoop.Routine { Owner = this };
            c.Stack.Push(routine);
            EngineLoop.Routines.Add(c);
            EngineLoop.Step(c);
            return new Coroutine();
        }
        public void StopAllCoroutines() => EngineLoop.Routines.RemoveAll(r => r.Owner == this);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>The player loop: the host calls Frame once per frame.</summary>
    public static class EngineLoop
    {
        internal sealed class Routine { public MonoBehaviour Owner; public Stack<IEnumerator> Stack = new Stack<IEnumerator>(); public object Wait; public float WaitUntil; }
        internal static readonly List<Routine> Routines = new List<Routine>();

        public static void Frame(float dt)
        {
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += dt;
            Time.frameCount++;
            Input.BeginFrame();
            List<MonoBehaviour> all = Behaviours();
            foreach (MonoBehaviour b in all) if (b.isActiveAndEnabled && !b.started) { b.EnsureAwake(); b.started = true; b.Call("Start"); }
            // This loop sends only Start, Update, coroutine steps and OnGUI. Unity also runs
            // FixedUpdate and LateUpdate each frame, and calls OnGUI once per GUI event, often
            // more than once a frame.
            foreach (MonoBehaviour b in Behaviours()) if (b.isActiveAndEnabled && b.started) b.Call("Update");
            foreach (Routine r in Routines.ToList()) Step(r);
            GUILayout.BeginPass();
            foreach (MonoBehaviour b in Behaviours()) if (b.isActiveAndEnabled) b.Call("OnGUI");
            GUILayout.EndPass();
            Input.EndFrame();
        }

        /// <summary>Frames at a fixed step for the given number of seconds.</summary>
        public static void Run(float seconds, float dt = 0.05f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += dt) Frame(dt);
        }

        private static List<MonoBehaviour> Behaviours() =>
            GameObject.Live.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.components.ToList()).OfType<MonoBehaviour>().ToList();

        internal static void Step(Routine r)
        {
            if (r.Owner == null || !r.Owner.gameObject.activeInHierarchy) { Routines.Remove(r); return; }
            if (r.Wait is AsyncOperation op && !op.isDone) return;
            if (r.Wait is WaitForSeconds && Time.time < r.WaitUntil) return;
            r.Wait = null;
            while (r.Stack.Count > 0)
            {
                IEnumerator top = r.Stack.Peek();
                if (!top.MoveNext()) { r.Stack.Pop(); continue; }
                object cur = top.Current;
                if (cur is IEnumerator nested) { r.Stack.Push(nested); continue; }
                if (cur is AsyncOperation op2 && op2.isDone) continue;
                if (cur is WaitForSeconds w) r.WaitUntil = Time.time + w.seconds;
                r.Wait = cur;
                return;
            }
            Routines.Remove(r);
        }
    }

    /// <summary>Instantiate: a deep copy of an object or hierarchy, with references inside it remapped to the copy.</summary>
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            Object result;
            if (original is GameObject go) result = CloneTree(go, parent, map);
            else if (original is Component comp) result = CloneTree(comp.gameObject, parent, map).components[comp.gameObject.components.IndexOf(comp)];
            else { result = (Object)Activator.CreateInstance(original.GetType(), true); map[original] = result; CopyFields(original, result, map); result.name = original.name + "(Clone)"; return result; }
            foreach (var kv in map.ToList()) if (kv.Key is Component src && !(src is Transform)) CopyFields(src, kv.Value, map);
            foreach (var kv in map.ToList()) if (kv.Value is MonoBehaviour mb && mb.gameObject.activeInHierarchy) mb.EnsureAwake();
            return result;
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var dst = new GameObject(src.name + (parent == null || map.Count == 0 ? "(Clone)" : "")) { layer = src.layer, tag = src.tag };
            if (map.Count > 0) dst.name = src.name;
            map[src] = dst; map[src.transform] = dst.transform;
            if (!src.activeSelfState) dst.SetActive(false);
            dst.transform.SetParent(parent, false);
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            dst.transform.localScale = src.transform.localScale;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(dst);
                dst.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.Children) CloneTree(child.gameObject, dst.transform, map);
            return dst;
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field not marked NonSerialized or readonly is copied here,
                    // private ones included. Unity's Instantiate copies only serialized fields,
                    // that is public ones and those marked SerializeField.
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    if (f.DeclaringType == typeof(Component) || f.DeclaringType == typeof(MonoBehaviour) || f.Name.Contains("k__BackingField") && f.DeclaringType == typeof(GameObject)) continue;
                    f.SetValue(dst, Copy(f.GetValue(src), map));
                }
            if (src is Object so && dst is Object d2 && !(dst is Component)) d2.hideFlags = so.hideFlags;
        }

        private static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (map.TryGetValue(v, out object m)) return m;
            Type t = v.GetType();
            if (v is Object) return v;
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType) return v;
            if (v is Array arr)
            {
                var a2 = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) a2.SetValue(Copy(arr.GetValue(i), map), i);
                return a2;
            }
            if (v is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l2 = (IList)Activator.CreateInstance(t);
                foreach (object o in list) l2.Add(Copy(o, map));
                return l2;
            }
            if (t.IsSerializable && t.Assembly == typeof(Object).Assembly && !typeof(Delegate).IsAssignableFrom(t))
            {
                object c = Activator.CreateInstance(t, true);
                map[v] = c;
                CopyFields(v, c, map);
                return c;
            }
            return v;
        }
    }
}
