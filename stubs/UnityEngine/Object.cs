// Stand-in for the Unity engine's UnityEngine.Object: identity, name, the engine's "fake null"
// (a destroyed object compares == null), Instantiate (copies a GameObject tree and points the
// references inside it at the copies) and Destroy (takes effect at the end of the frame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Instantiate goes through Copy. An asset is cloned by its own CopyAsset. A GameObject tree is
    /// rebuilt by CopyNode, which records each original-to-copy pair in one map. CopyFields and
    /// CopyValue then use that map so that references inside the tree point at the copies. Finally
    /// the root is placed, every copied object is registered with StandInLoop, and the root is
    /// activated if it is active in the hierarchy.
    /// </summary>
    public enum HideFlags { DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }

    // Marks a non-public field that Instantiate copies.
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int s_nextId;
        [NonSerialized] public int m_instanceId = ++s_nextId;
        [NonSerialized] public bool m_destroyed;
        [NonSerialized] public string m_name;
        [NonSerialized] public HideFlags m_hideFlags;

        public Object() { if (!(this is GameObject || this is Component)) StandInLoop.RegisterAsset(this); }

        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get => m_hideFlags; set => m_hideFlags = value; }
        public int GetInstanceID() => m_instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.m_destroyed, bn = b is null || b.m_destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => m_instanceId;

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Copy(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Copy(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Copy(original, parent, false, (position, rotation));

        // Assets (meshes, materials...) copy themselves; Mesh and Texture2D copy their arrays.
        public virtual Object CopyAsset() => (Object)MemberwiseClone();

        static Object Copy(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                Object asset = original.CopyAsset();
                asset.m_instanceId = ++s_nextId;
                asset.m_name = original.m_name + "(Clone)";
                StandInLoop.RegisterAsset(asset);
                return asset;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component, Component)>();
            GameObject root = CopyNode(src, map, pairs);
            foreach (var (s, d) in pairs) CopyFields(s, d, s.GetType(), map);
            root.name = src.name + "(Clone)";
            Transform rt = root.transform, st = src.transform;
            if (parent != null && !pose.HasValue && !worldStays)
            {
                rt.SetParentRaw(parent);
                rt.m_localPosition = st.m_localPosition; rt.m_localRotation = st.m_localRotation; rt.m_localScale = st.m_localScale;
            }
            else
            {
                rt.m_localScale = st.m_localScale;
                rt.SetParentRaw(parent);
                rt.position = pose?.pos ?? st.position;
                rt.rotation = pose?.rot ?? st.rotation;
                if (parent != null && worldStays) rt.m_localScale = Div(st.lossyScale, parent.lossyScale);
            }
            foreach (GameObject go in root.transform.SubtreeObjects()) StandInLoop.Register(go);
            if (root.activeInHierarchy) root.Activate(true);
            return map[original] as Object;
        }

        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

        static GameObject CopyNode(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, false);
            go.m_active = src.m_active; go.m_layer = src.m_layer; go.m_tag = src.m_tag; go.m_hideFlags = src.m_hideFlags;
            map[src] = go;
            foreach (Component c in src.m_components)
            {
                if (c.m_destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = go;
                if (copy is Behaviour b) b.m_enabled = ((Behaviour)c).m_enabled;
                go.m_components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in src.transform.m_children)
                CopyNode(child.gameObject, map, pairs).transform.SetParentRaw(go.transform);
            return go;
        }

        // The engine copies the fields it serializes: public or [SerializeField], not static, readonly or
        // [NonSerialized]; no delegates or dictionaries. Object references inside the tree point at the copies.
        public static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true))) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType) || IsOtherCollection(f.FieldType)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
        }

        static bool IsOtherCollection(Type t) => !t.IsArray && t != typeof(string) && typeof(IEnumerable).IsAssignableFrom(t)
            && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));

        static readonly Dictionary<Type, bool> s_holdsRefs = new Dictionary<Type, bool>();
        static bool HoldsReferences(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return false;
            if (!s_holdsRefs.TryGetValue(t, out bool r))
                s_holdsRefs[t] = r = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => !f.FieldType.IsValueType || HoldsReferences(f.FieldType));
            return r;
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string) return v;
            if (v.GetType().IsValueType)
            {
                if (!HoldsReferences(v.GetType())) return v;
                object boxed = RuntimeHelpers.GetUninitializedObject(v.GetType());
                CopyFields(v, boxed, v.GetType(), map);
                return boxed;
            }
            if (v is Object) return map.TryGetValue(v, out object m) ? m : v;
            if (map.TryGetValue(v, out object done)) return done;
            Type t = v.GetType();
            if (v is Array a)
            {
                Array na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
                return na;
            }
            if (v is IList l && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (object e in l) nl.Add(CopyValue(e, map));
                return nl;
            }
            // A class without [Serializable] keeps the very same instance in the clone here,
            // whereas Unity does not serialize such a field, so its clone keeps what its own field
            // initializer gives.
            if (!t.IsDefined(typeof(SerializableAttribute), false)) return v;
            object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            map[v] = copy;
            CopyFields(v, copy, t, map);
            return copy;
        }

        // ---- Destroy ----
        public static void Destroy(Object obj)
        {
            if (obj != null) StandInLoop.ScheduleDestroy(obj);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (obj != null) obj.DestroyNow();
        }

        public virtual void DestroyNow() => m_destroyed = true;

        // ---- Find ----
        // The components of type T on the active objects.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            StandInLoop.LiveObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.m_components).OfType<T>().Where(o => o != null).ToArray();
        /// <summary>
        /// Only components are searched in this stub, so asking for GameObject gives an empty
        /// array, whereas Unity returns the active GameObjects; the sort mode is ignored.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
    }
}
