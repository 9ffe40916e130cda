// Stand-in for UnityEngine's Instantiate: copies a hierarchy with its components (the real engine can't be had here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        sealed class RefEq : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => RuntimeHelpers.GetHashCode(o);
        }

        const BindingFlags Fields = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Assembly stubs = typeof(Object).Assembly;

        public static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose)
        {
            if (original is GameObject g) return CloneTree(g, parent, worldStays, pose, out _);
            if (original is Component c)
            {
                CloneTree(c.gameObject, parent, worldStays, pose, out var map);
                return map[c];
            }
            var copy = original.ShallowCopy();
            CopyFields(original, copy, new Dictionary<Object, Object>(new RefEq()), typeof(Object));
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject so) Frames.assets.Add(so);
            return copy;
        }

        static GameObject CloneTree(GameObject src, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose,
            out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(new RefEq());
            var root = Copy(src, null, map);
            root.name = src.name + "(Clone)";
            foreach (var kv in map.ToArray())
                if (kv.Key is Component from && !(from is Transform))
                    CopyFields(from, kv.Value, map, typeof(Component));
            foreach (var kv in map)
                if (kv.Key is GameObject a) ((GameObject)kv.Value).ActiveFlag = a.activeSelf;

            var t = root.transform;
            Vector3 wp = src.transform.position, ws = src.transform.lossyScale; Quaternion wr = src.transform.rotation;
            if (!(parent is null))
            {
                t.parentT = parent; parent.children.Add(t);
            }
            if (pose.HasValue) { t.position = pose.Value.pos; t.rotation = pose.Value.rot; }
            else if (parent is null || worldStays)
            {
                t.position = wp; t.rotation = wr;
                if (parent is null) t.localScale = ws;
            }
            Frames.Refresh(root);
            return root;
        }

        static GameObject Copy(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, false) { layer = src.layer };
            var t = g.transform;
            t.localPosition = src.transform.localPosition; t.localRotation = src.transform.localRotation; t.localScale = src.transform.localScale;
            if (!(parent is null)) { t.parentT = parent; parent.children.Add(t); }
            map[src] = g; map[src.transform] = t;
            foreach (var c in src.comps.ToArray())
                if (!(c is Transform) && !c.destroyed) map[c] = g.AddComponent(c.GetType());
            foreach (var ch in src.transform.children.ToArray())
                if (!ch.destroyed) Copy(ch.gameObject, t, map);
            return g;
        }

        // Stand-in classes keep all their state; the mod's own classes copy what Unity serializes
        // (public or [SerializeField] fields). References into the copied hierarchy point at the copies.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map, Type stop, int depth = 0)
        {
            for (var t = from.GetType(); t != null && t != stop && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(object); t = t.BaseType)
            {
                bool stub = t.Assembly == stubs;
                foreach (var f in t.GetFields(Fields))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType) || f.IsNotSerialized) continue;
                    if (!stub && (f.IsInitOnly || !(f.IsPublic || f.GetCustomAttributes().Any(a => a.GetType().Name == "SerializeField")))) continue;
                    if (Value(f.GetValue(from), stub, map, depth, out var v)) f.SetValue(to, v);
                }
            }
            if (from is Behaviour b) ((Behaviour)to).enabledFlag = b.enabledFlag;
        }

        static bool Value(object v, bool stub, Dictionary<Object, Object> map, int depth, out object r)
        {
            r = v;
            if (v == null) return true;
            if (v is Object o) { r = map.TryGetValue(o, out var c) ? c : o; return true; }
            var vt = v.GetType();
            // For the mod's own classes any struct is copied whole, even one without
            // [Serializable], which Unity would leave at its default; Object references inside a
            // struct also keep pointing at the originals, whereas Unity points them at the copies.
            if (vt.IsValueType || v is string || v is Type) return true;
            if (depth > 8) return stub;
            if (v is Array a)
            {
                var na = Array.CreateInstance(vt.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) if (Value(a.GetValue(i), stub, map, depth + 1, out var e)) na.SetValue(e, i);
                r = na; return true;
            }
            if (v is IList l && vt.IsGenericType && vt.GetConstructor(Type.EmptyTypes) != null)
            {
                var nl = (IList)Activator.CreateInstance(vt);
                foreach (var x in l) nl.Add(Value(x, stub, map, depth + 1, out var e) ? e : null);
                r = nl; return true;
            }
            if (!stub)
            {
                if (!vt.IsSerializable || vt.IsAbstract || typeof(Delegate).IsAssignableFrom(vt) || vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                    return false;
                r = Activator.CreateInstance(vt, true);
                CopyFields(v, r, map, typeof(object), depth + 1);
                return true;
            }
            try
            {
                if (v is IDictionary d && vt.GetConstructor(Type.EmptyTypes) != null)
                {
                    var nd = (IDictionary)Activator.CreateInstance(vt);
                    foreach (DictionaryEntry e in d) nd[e.Key] = Value(e.Value, stub, map, depth + 1, out var x) ? x : null;
                    r = nd; return true;
                }
                if (v is IEnumerable && vt.IsGenericType && vt.Namespace == "System.Collections.Generic")
                {
                    r = Activator.CreateInstance(vt, v); return true;
                }
            }
            catch (Exception) { r = v; }
            return true;
        }
    }
}
