// Stand-in for the Unity engine: GameObject, Component, Behaviour, MonoBehaviour and message lookup.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal List<Component> comps = new List<Component>(4);
        internal Transform tr;
        internal bool self = true, activeH = true, dying;
        int lay;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { nm = name; tr = new Transform { go = this }; comps.Add(tr); tr.OnComponentAdded(); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
        public Transform transform => tr;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored as the layer here, while Unity logs an error for a layer outside 0 to
        /// 31.
        /// </summary>
        public int layer { get => lay; set => lay = value; }
        public bool activeSelf => self;
        public bool activeInHierarchy => activeH;

        public void SetActive(bool value)
        {
            if (self == value || destroyed) return;
            self = value;
            var p = tr.parent;
            UpdateActive(value && (p == null || p.go.activeH));
        }
        internal void UpdateActive(bool now) { if (activeH == now) return; if (now) Activate(); else Deactivate(); }
        static void Gather(Transform t, List<GameObject> l) { l.Add(t.go); var ch = t.children; for (int i = 0; i < ch.Count; i++) if (ch[i].go.self) Gather(ch[i], l); }
        internal void Activate()
        {
            var l = new List<GameObject>(); Gather(tr, l);
            foreach (var g in l) g.activeH = true;
            foreach (var g in l)
                for (int i = 0; i < g.comps.Count && g.activeH; i++)
                {
                    var c = g.comps[i];
                    if (c is MonoBehaviour mb && !mb.awoken) mb.DoAwake();
                    if (c is Behaviour b && b.en && g.activeH && !c.destroyed) b.SetLive(true);
                }
        }
        internal void Deactivate()
        {
            var l = new List<GameObject>(); Gather(tr, l);
            foreach (var g in l) g.activeH = false;
            foreach (var g in l)
                for (int i = 0; i < g.comps.Count; i++)
                {
                    var c = g.comps[i];
                    if (c is Behaviour b) b.SetLive(false);
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                }
        }
        internal void DestroyTree()
        {
            if (destroyed || dying) return;
            var l = new List<GameObject>(); GatherAll(tr, l);
            foreach (var g in l) g.dying = true;
            foreach (var g in l) for (int i = 0; i < g.comps.Count; i++) if (g.comps[i] is Behaviour b) b.SetLive(false);
            foreach (var g in l) g.activeH = false;
            foreach (var g in l)
                for (int i = 0; i < g.comps.Count; i++)
                    if (g.comps[i] is MonoBehaviour mb && !mb.destroyed) { mb.StopAllCoroutines(); if (mb.awoken) Messages.Call(mb.msgs.onDestroy, mb); }
            var p = tr.parent;
            if (p != null && !p.go.dying) p.children.Remove(tr);
            foreach (var g in l) { g.destroyed = true; foreach (var c in g.comps) c.destroyed = true; }
            Registry.dirty = EngineLoop.dirty = true;
        }
        static void GatherAll(Transform t, List<GameObject> l) { l.Add(t.go); foreach (var c in t.children) GatherAll(c, l); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type == typeof(Transform))
            { Debug.LogError("AddComponent asking for invalid type " + type); return null; }
            var m = Messages.Of(type);
            foreach (var r in m.requires) if (!r.IsAbstract && GetComponent(r) == null) AddComponent(r);
            if (m.single && GetComponent(type) != null)
            { Debug.LogWarning($"Can't add component '{type.Name}' to {nm} because such a component is already added to the game object!"); return null; }
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this; comps.Add(c);
            c.OnComponentAdded();
            if (c is MonoBehaviour mb) { EngineLoop.Register(mb); if (activeH) mb.DoAwake(); }
            if (c is Behaviour b && b.en && activeH && !c.destroyed) b.SetLive(true);
            return c;
        }

        public T GetComponent<T>() { var l = comps; for (int i = 0; i < l.Count; i++) if (l[i] is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in comps) if (type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var r = new List<T>(); GetComponents(r); return r.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in comps) if (c is T t) results.Add(t); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => InChildren<T>(tr, includeInactive);
        static T InChildren<T>(Transform t, bool inc)
        {
            var g = t.go;
            if (!inc && !g.activeH) return default;
            var l = g.comps; for (int i = 0; i < l.Count; i++) if (l[i] is T r) return r;
            var ch = t.children; for (int i = 0; i < ch.Count; i++) { var r = InChildren<T>(ch[i], inc); if (r != null) return r; }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var r = new List<T>(); AllInChildren(tr, includeInactive, r); return r.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); AllInChildren(tr, includeInactive, results); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        static void AllInChildren<T>(Transform t, bool inc, List<T> r)
        {
            var g = t.go;
            if (!inc && !g.activeH) return;
            var l = g.comps; for (int i = 0; i < l.Count; i++) if (l[i] is T c) r.Add(c);
            var ch = t.children; for (int i = 0; i < ch.Count; i++) AllInChildren(ch[i], inc, r);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = tr; t != null; t = t.parent)
            {
                if (!includeInactive && !t.go.activeH) continue;
                var l = t.go.comps; for (int i = 0; i < l.Count; i++) if (l[i] is T r) return r;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            for (var t = tr; t != null; t = t.parent) if (includeInactive || t.go.activeH) foreach (var c in t.go.comps) if (c is T x) r.Add(x);
            return r.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>(); g.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
            }
            return g;
        }
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            bool rooted = name.StartsWith("/"); var path = name.TrimStart('/'); int s = path.IndexOf('/');
            string first = s < 0 ? path : path.Substring(0, s);
            foreach (var g in Registry.Live<GameObject>())
            {
                if (!g.activeH || g.nm != first || (rooted && g.tr.parent != null)) continue;
                if (s < 0) return g;
                var t = g.tr.Find(path.Substring(s + 1));
                if (t != null && t.go.activeH) return t.go;
            }
            return null;
        }
    }

    /// <summary>
    /// Only four shapes are defined in this stub, while Unity's PrimitiveType also has Plane and
    /// Quad, which CreatePrimitive here cannot make.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3 }
    public class MissingReferenceException : Exception { public MissingReferenceException(string m) : base(m) { } }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.tr;
        internal override string GetName() => go?.nm;
        internal override void SetName(string v) { if (go != null) go.nm = v; }
        internal virtual void OnComponentAdded() { }
        internal virtual void OnCloned(Func<Object, Object> remap) { }
        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (this is Behaviour b) b.SetLive(false);
            if (this is MonoBehaviour mb) { mb.StopAllCoroutines(); if (mb.awoken) Messages.Call(mb.msgs.onDestroy, mb); }
            go?.comps.Remove(this);
            destroyed = true; Registry.dirty = EngineLoop.dirty = true;
        }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        public void GetComponentsInChildren<T>(List<T> result) => go.GetComponentsInChildren(false, result);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool en = true, live;
        public bool enabled
        {
            get => en;
            set { if (en == value) return; en = value; if (go != null && go.activeH && !destroyed) SetLive(value); }
        }
        public bool isActiveAndEnabled => en && go != null && go.activeH;
        internal void SetLive(bool on)
        {
            if (live == on) return;
            live = on;
            if (this is MonoBehaviour mb)
            {
                if (on) { Messages.Call(mb.msgs.onEnable, mb); if (!mb.started) EngineLoop.pending.Add(mb); }
                else Messages.Call(mb.msgs.onDisable, mb);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal Messages msgs;
        internal List<Coroutine> cos;
        internal void DoAwake() { awoken = true; Messages.Call(msgs.awake, this); }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || go == null || !go.activeH)
            { Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!"); return null; }
            var c = new Coroutine(this, routine);
            (cos ??= new List<Coroutine>()).Add(c);
            EngineLoop.cos.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine)
        {
            if (cos == null || routine == null) return;
            for (int i = cos.Count - 1; i >= 0; i--) if (ReferenceEquals(cos[i].root, routine)) cos[i].Stop();
        }
        public void StopAllCoroutines()
        {
            if (cos == null || cos.Count == 0) return;
            var a = cos.ToArray(); cos.Clear();
            foreach (var c in a) c.done = true;
            EngineLoop.coDone = true;
        }
        public static void print(object message) => Debug.Log(message);
    }

    // Message methods of a script type, found once by reflection (any access, declared on the type or its bases).
    internal sealed class Messages
    {
        internal MethodInfo awake, onEnable, start, update, fixedUpdate, lateUpdate, onDisable, onDestroy;
        internal Type[] requires = Type.EmptyTypes;
        internal bool single;
        static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
        internal static Messages Of(Type t)
        {
            if (cache.TryGetValue(t, out var m)) return m;
            m = new Messages();
            if (typeof(MonoBehaviour).IsAssignableFrom(t) || typeof(ScriptableObject).IsAssignableFrom(t))
            {
                m.awake = Find(t, "Awake"); m.onEnable = Find(t, "OnEnable"); m.start = Find(t, "Start"); m.update = Find(t, "Update");
                m.fixedUpdate = Find(t, "FixedUpdate"); m.lateUpdate = Find(t, "LateUpdate"); m.onDisable = Find(t, "OnDisable"); m.onDestroy = Find(t, "OnDestroy");
            }
            var req = new List<Type>();
            foreach (RequireComponent a in t.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var r in new[] { a.m_Type0, a.m_Type1, a.m_Type2 }) if (r != null) req.Add(r);
            m.requires = req.ToArray();
            m.single = t.IsDefined(typeof(DisallowMultipleComponent), false);
            return cache[t] = m;
        }
        static MethodInfo Find(Type t, string n)
        {
            for (var b = t; b != null && b != typeof(MonoBehaviour) && b != typeof(ScriptableObject); b = b.BaseType)
            {
                var mi = b.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi != null) return mi;
            }
            return null;
        }
        internal static object Call(MethodInfo m, Object target)
        {
            if (m == null) return null;
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e, target); return null; }
        }
        internal static Action Bind(MethodInfo m, object target) =>
            m.ReturnType == typeof(void) ? (Action)m.CreateDelegate(typeof(Action), target) : () => m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}
