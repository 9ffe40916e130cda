// Stand-in for UnityEngine's Object/GameObject/Component/Behaviour/MonoBehaviour/Transform/ScriptableObject (the real engine can't be had here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) { m_Type2 = requiredComponent3; }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        string objName = "";
        internal bool destroyed;

        public virtual string name { get => objName; set => objName = value; }
        public int GetInstanceID() => id;

        // Unity's null rules: a destroyed object equals null and is false.
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        static bool Same(Object a, Object b)
        {
            if (a is null) return b is null || b.destroyed;
            if (b is null) return a.destroyed;
            return ReferenceEquals(a, b);
        }
        public override bool Equals(object o) => (o is null || o is Object) && Same(this, o as Object);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal Object ShallowCopy()
        {
            var o = (Object)MemberwiseClone();
            o.id = ++nextId; o.destroyed = false;
            return o;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) Frames.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) Frames.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            var g = target as GameObject ?? (target as Component)?.gameObject;
            // Any object's hierarchy root is marked persistent here, even when the target sits
            // under a parent. Unity applies DontDestroyOnLoad only to root GameObjects, or
            // components on them, and logs a warning otherwise.
            if (g) g.transform.root.gameObject.persistent = true;
        }
        public static T FindObjectOfType<T>() where T : Object => Frames.Find<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Frames.Find<T>(false).ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, true, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)Cloner.Clone(original, parent, instantiateInWorldSpace, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, true, (position, rotation));
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        bool activeFlag = true;
        internal bool persistent, isAsset, dying;
        /// <summary>
        /// Any int is accepted. Unity's layer setter logs an error for values outside 0 to 31.
        /// </summary>
        public int layer;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool active)
        {
            this.name = name; activeFlag = active;
            transform = new Transform { go = this };
            comps.Add(transform);
            Frames.objects.Add(this);
        }

        internal bool ActiveFlag { get => activeFlag; set => activeFlag = value; }
        public bool activeSelf => activeFlag;
        public bool activeInHierarchy => ActiveChain(false);
        // An asset (not in the scene) is never live, but searches within it see its active parts.
        internal bool ActiveChain(bool assetCounts)
        {
            for (var t = transform; !(t is null); t = t.parentT)
                if (!t.go.activeFlag || (t.go.isAsset && !assetCounts)) return false;
            return true;
        }
        public void SetActive(bool value)
        {
            if (activeFlag == value || destroyed) return;
            activeFlag = value;
            Frames.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (need != null && !need.IsAbstract && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            comps.Add(c);
            if (c is MonoBehaviour mb) { Frames.behaviours.Add(mb); mb.Refresh(activeInHierarchy); }
            return c;
        }

        public T GetComponent<T>() { foreach (var c in comps) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in comps) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public Component GetComponent(string type)
        {
            foreach (var c in comps) if (!c.destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }
        public T[] GetComponents<T>() => comps.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => Walk(includeInactive).SelectMany(g => g.GetComponents<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; !(t is null); t = t.parentT)
                if (includeInactive || t.go.ActiveChain(true))
                {
                    var c = t.go.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }

        // This object and its descendants, depth first.
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !ActiveChain(true)) yield break;
            yield return this;
            foreach (var ch in transform.children.ToArray())
                foreach (var g in ch.go.Walk(includeInactive)) yield return g;
        }

        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            if (!primitiveMeshes.TryGetValue(type, out var mesh))
            {
                // the shape's bounding corners; enough for bounds and measurements
                Vector3 h = type switch
                {
                    PrimitiveType.Plane => new Vector3(5f, 0f, 5f),
                    PrimitiveType.Quad => new Vector3(0.5f, 0.5f, 0f),
                    PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(0.5f, 1f, 0.5f),
                    _ => new Vector3(0.5f, 0.5f, 0.5f)
                };
                var v = new List<Vector3>();
                // The mesh holds only the eight corners of the shape's box. Its bounds match
                // Unity's primitive of the same type, but its vertex count, triangles and normals
                // do not.
                for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
                primitiveMeshes[type] = mesh = new Mesh { name = type.ToString() };
                mesh.SetVertices(v);
            }
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                default: g.AddComponent<MeshCollider>(); break;
            }
            return g;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public Component GetComponent(string type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (this is MonoBehaviour mb && !destroyed && !(go is null)) mb.Refresh(go.activeInHierarchy);
            }
        }
        public bool isActiveAndEnabled => enabledFlag && !(go is null) && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, onEnabled, started;
        internal Hooks hooks => Hooks.For(GetType());

        public Coroutine StartCoroutine(IEnumerator routine) => Frames.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Frames.coroutines) if (c.owner == this && c.root == routine) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in Frames.coroutines) if (c.owner == this) c.done = true; }

        // Awake when first active, OnEnable/OnDisable as active+enabled changes.
        internal void Refresh(bool active)
        {
            if (destroyed) return;
            if (active && !awoken)
            {
                awoken = true;
                Frames.Call(this, hooks.Awake);
                if (destroyed) return;
                active = go.activeInHierarchy;
            }
            bool want = active && enabledFlag;
            if (want && !onEnabled) { onEnabled = true; Frames.Call(this, hooks.OnEnable); }
            else if (!want && onEnabled) { onEnabled = false; Frames.Call(this, hooks.OnDisable); }
            if (!active) StopAllCoroutines();
        }
    }

    // The message methods a script declares (any access, anywhere in its class chain).
    internal sealed class Hooks
    {
        public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy;
        static readonly Dictionary<Type, Hooks> cache = new Dictionary<Type, Hooks>();

        public static Hooks For(Type t)
        {
            lock (cache)
            {
                if (cache.TryGetValue(t, out var h)) return h;
                h = new Hooks();
                foreach (var f in typeof(Hooks).GetFields())
                    f.SetValue(h, Find(t, f.Name));
                return cache[t] = h;
            }
        }

        static MethodInfo Find(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value.normalized; }
        public Vector3 localScale { get => ls; set => ls = value; }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (!(t.parentT is null)) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentT)) return;
            for (var a = p; !(a is null); a = a.parentT) if (ReferenceEquals(a, this)) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p is null ? Vector3.one : p.lossyScale;
                ls = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            Frames.Refresh(go);
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 position
        {
            get => parentT is null ? lp : parentT.TransformPoint(lp);
            set => lp = parentT is null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT is null ? lr : (parentT.rotation * lr).normalized;
            set => lr = (parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value).normalized;
        }
        public Vector3 lossyScale => parentT is null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = lp + lr * Vector3.Scale(ls, p);
            return parentT is null ? q : parentT.TransformPoint(q);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = Quaternion.Inverse(lr) * ((parentT is null ? p : parentT.InverseTransformPoint(p)) - lp);
            return new Vector3(Div(q.x, ls.x), Div(q.y, ls.y), Div(q.z, ls.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(lp, lr, ls);
                return parentT is null ? m : parentT.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) =>
            Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = lr * q;
            else rotation = q * rotation;
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.children.FirstOrDefault(c => !c.destroyed && c.go.name == part);
                if (t is null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p)
        {
            for (var t = this; !(t is null); t = t.parentT) if (ReferenceEquals(t, p)) return true;
            return false;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var s = (ScriptableObject)Activator.CreateInstance(type, true);
            Frames.assets.Add(s);
            var h = Hooks.For(type);
            Frames.Call(s, h.Awake);
            Frames.Call(s, h.OnEnable);
            return s;
        }
    }
}
