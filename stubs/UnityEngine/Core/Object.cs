// Stand-in for the Unity engine: Object (null semantics, destroy, instantiate, find), its registry, ScriptableObject and attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal int id; internal bool destroyed, doomed; internal string nm;
        public Object() => Registry.Add(this);
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => nm;
        internal virtual void SetName(string v) => nm = v;
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";
        internal static bool Dead(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null, bn = (object)b == null;
            if (an || bn) return an ? bn || b.destroyed : a.destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (Dead(o) || o.doomed) return;
            if (o is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (t <= 0) o.doomed = true;
            EngineLoop.doomed.Add((o, Time.timeAsDouble + t));
        }
        public static void DestroyImmediate(Object o) => EngineLoop.DestroyNow(o);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, and the object is destroyed either way.
        /// Unity refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object o, bool allowDestroyingAssets) => EngineLoop.DestroyNow(o);
        /// <summary>
        /// DontDestroyOnLoad has an empty body in this stub, so it marks nothing and keeps nothing
        /// alive. In Unity, the object, or the root of its hierarchy, is kept when a new scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T FindObjectOfType<T>() where T : Object { foreach (var o in Registry.Live<T>()) if (Registry.Active(o)) return o; return null; }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var r = new List<T>();
            foreach (var o in Registry.Live<T>()) if (Registry.Active(o)) r.Add(o);
            return r.ToArray();
        }
        public static Object[] FindObjectsOfType(Type type)
        {
            var r = new List<Object>();
            foreach (var o in Registry.Live<Object>()) if (type.IsInstanceOfType(o) && Registry.Active(o)) r.Add(o);
            return r.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var c = Instantiate(original); var t = c is GameObject g ? g.transform : (c as Component)?.transform;
            if (t != null && parent != null)
            {
                var s = original is GameObject og ? og.transform : (original as Component).transform;
                if (worldPositionStays) t.SetParent(parent, true);
                else { t.SetParent(parent, false); t.localPosition = s.localPosition; t.localRotation = s.localRotation; t.localScale = s.localScale; }
            }
            return c;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var c = Instantiate(original); var t = c is GameObject g ? g.transform : (c as Component)?.transform;
            if (t != null) { if (parent != null) t.SetParent(parent, false); t.SetPositionAndRotation(position, rotation); }
            return c;
        }
        public static Object Instantiate(Object original)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return Cloner.CloneTree(go, out _);
            if (original is Component comp)
            {
                Cloner.CloneTree(comp.gameObject, out var map);
                return map[comp];
            }
            var c = (Object)original.MemberwiseClone();
            c.destroyed = c.doomed = false; Registry.Add(c);
            c.nm = original.nm + "(Clone)";
            foreach (var f in Cloner.Fields(c.GetType())) if (f.GetValue(c) is Array a) f.SetValue(c, a.Clone());
            return c;
        }
        internal Object Copy()
        {
            var c = (Object)MemberwiseClone(); c.destroyed = c.doomed = false; Registry.Add(c); return c;
        }
    }

    // Live objects by exact runtime type; destroyed ones are dropped at the end of the frame.
    internal static class Registry
    {
        static int nextId;
        internal static readonly Dictionary<Type, List<Object>> byType = new Dictionary<Type, List<Object>>();
        internal static int version;
        internal static bool dirty;
        internal static void Add(Object o)
        {
            o.id = ++nextId;
            var t = o.GetType();
            if (!byType.TryGetValue(t, out var l)) { byType[t] = l = new List<Object>(); version++; }
            l.Add(o);
        }
        static class Of<T> { internal static int ver = -1; internal static List<Object>[] lists; }
        internal static List<Object>[] ListsOf<T>()
        {
            if (Of<T>.ver != version)
            {
                var r = new List<List<Object>>();
                foreach (var kv in byType) if (typeof(T).IsAssignableFrom(kv.Key)) r.Add(kv.Value);
                Of<T>.lists = r.ToArray(); Of<T>.ver = version;
            }
            return Of<T>.lists;
        }
        internal static IEnumerable<T> Live<T>() where T : Object
        {
            var ls = ListsOf<T>();
            for (int k = 0; k < ls.Length; k++)
            {
                var l = ls[k];
                for (int i = 0; i < l.Count; i++) { var o = l[i]; if (!o.destroyed) yield return (T)o; }
            }
        }
        internal static bool Active(Object o) => o is Component c ? c.go != null && c.go.activeH : !(o is GameObject g) || g.activeH;
        static readonly Predicate<Object> isDead = o => o.destroyed;
        internal static void Compact()
        {
            if (!dirty) return;
            dirty = false;
            foreach (var l in byType.Values) l.RemoveAll(isDead);
        }
        internal static void Clear() { foreach (var l in byType.Values) { foreach (var o in l) o.destroyed = true; l.Clear(); } }
    }

    // Deep copy of a GameObject hierarchy with references inside it pointed at the copies.
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        internal static FieldInfo[] Fields(Type t)
        {
            if (fields.TryGetValue(t, out var r)) return r;
            var l = new List<FieldInfo>();
            for (var b = t; b != null && b != typeof(object); b = b.BaseType)
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var ft = f.FieldType;
                    if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string) || ft.IsPointer || typeof(Delegate).IsAssignableFrom(ft)) continue;
                    if (ft.IsValueType) continue;
                    l.Add(f);
                }
            return fields[t] = l.ToArray();
        }

        internal static GameObject CloneTree(GameObject src, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var gos = new List<GameObject>();
            Collect(src.transform, gos);
            var copies = new List<Object>();
            foreach (var g in gos)
            {
                var cg = (GameObject)g.Copy(); map[g] = cg; copies.Add(cg);
                foreach (var c in g.comps) { if (Object.Dead(c)) continue; var cc = (Component)c.Copy(); map[c] = cc; copies.Add(cc); }
            }
            var m = map;
            Func<Object, Object> remap = o => !Object.ReferenceEquals(o, null) && m.TryGetValue(o, out var n) ? n : o;
            foreach (var o in copies) Remap(o, m);
            foreach (var o in copies)
            {
                if (o is GameObject g) { g.activeH = false; g.comps.RemoveAll(c => c == null); }
                else if (o is Component c)
                {
                    if (c is Transform t) { t.Dirty(true); t.children.RemoveAll(x => x == null); }
                    if (c is Behaviour b) b.live = false;
                    if (c is MonoBehaviour mb) { mb.awoken = mb.started = false; mb.cos = null; }
                }
            }
            var root = (GameObject)map[src];
            var rt = root.transform; var st = src.transform;
            rt.par = null; rt.lp = st.position; rt.lr = st.rotation; rt.Dirty(true);
            root.nm = src.nm + "(Clone)";
            foreach (var o in copies) if (o is Component c) { c.OnCloned(remap); }
            foreach (var o in copies) if (o is Component c) { c.OnComponentAdded(); if (c is MonoBehaviour mb) EngineLoop.Register(mb); }
            if (root.self) root.Activate();
            return root;
        }
        static void Collect(Transform t, List<GameObject> l) { l.Add(t.go); foreach (var c in t.children) Collect(c, l); }

        static void Remap(Object o, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(o.GetType()))
            {
                var v = f.GetValue(o);
                if (v == null) continue;
                var n = Value(v, map);
                if (!ReferenceEquals(n, v)) f.SetValue(o, n);
            }
        }
        static object Value(object v, Dictionary<Object, Object> map)
        {
            if (v is Object u) return map.TryGetValue(u, out var n) ? n : u;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType && c.Rank == 1)
                    for (int i = 0; i < c.Length; i++) if (c.GetValue(i) is Object e && map.TryGetValue(e, out var n)) c.SetValue(n, i);
                return c;
            }
            var t = v.GetType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t, v);
                if (!t.GetGenericArguments()[0].IsValueType)
                    for (int i = 0; i < l.Count; i++) if (l[i] is Object e && map.TryGetValue(e, out var n)) l[i] = n;
                return l;
            }
            return v;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            var m = Messages.Of(type);
            Messages.Call(m.awake, o); Messages.Call(m.onEnable, o);
            return o;
        }
    }

    /// <summary>
    /// Only None and DontSave are defined in this stub. Unity's HideFlags has further members, such
    /// as HideInHierarchy and NotEditable, which cannot be named or combined here.
    /// </summary>
    public enum HideFlags { None = 0, DontSave = 52 }
    [AttributeUsage(AttributeTargets.Class, Inherited = false)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type a) { m_Type0 = a; }
        public RequireComponent(Type a, Type b) { m_Type0 = a; m_Type1 = b; }
        public RequireComponent(Type a, Type b, Type c) { m_Type0 = a; m_Type1 = b; m_Type2 = c; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    /// <summary>
    /// Both constructors discard their arguments. Unity's AddComponentMenu keeps the menu name and
    /// order, which it exposes as componentMenu and componentOrder.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } public AddComponentMenu(string menuName, int order) { } }
}
