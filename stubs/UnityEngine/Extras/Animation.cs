// Stand-in for the Unity engine: animation curves, legacy clips and the Animation component.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers, BasedOnClipBounds, BasedOnUserBounds }

    public class AnimationCurve
    {
        Keyframe[] k;
        public AnimationCurve(params Keyframe[] keys) { k = keys == null ? new Keyframe[0] : (Keyframe[])keys.Clone(); Array.Sort(k, (a, b) => a.time.CompareTo(b.time)); }
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
        public Keyframe[] keys { get => (Keyframe[])k.Clone(); set { k = (Keyframe[])value.Clone(); Array.Sort(k, (a, b) => a.time.CompareTo(b.time)); } }
        public int length => k.Length;
        public Keyframe this[int index] => k[index];
        internal Keyframe[] raw => k;
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key)
        {
            int i = 0; while (i < k.Length && k[i].time < key.time) i++;
            if (i < k.Length && k[i].time == key.time) return -1;
            var n = new List<Keyframe>(k); n.Insert(i, key); k = n.ToArray(); return i;
        }
        /// <summary>
        /// This stub returns nothing and re-sorts the keys. Unity's MoveKey returns the key's new
        /// index.
        /// </summary>
        public void MoveKey(int index, Keyframe key) { k[index] = key; Array.Sort(k, (a, b) => a.time.CompareTo(b.time)); }

        public float Evaluate(float time)
        {
            int n = k.Length;
            if (n == 0) return 0;
            if (n == 1) return k[0].value;
            float t0 = k[0].time, t1 = k[n - 1].time, len = t1 - t0;
            if (len > 0 && (time < t0 || time > t1))
            {
                var mode = time < t0 ? preWrapMode : postWrapMode;
                if (mode == WrapMode.Loop) time = t0 + Repeat(time - t0, len);
                else if (mode == WrapMode.PingPong) { float r = Repeat(time - t0, len * 2); time = t0 + (r > len ? len * 2 - r : r); }
            }
            if (time <= t0) return k[0].value;
            if (time >= t1) return k[n - 1].value;
            int lo = 0, hi = n - 1;
            while (hi - lo > 1) { int m = (lo + hi) >> 1; if (k[m].time <= time) lo = m; else hi = m; }
            Keyframe a = k[lo], b = k[hi];
            float dt = b.time - a.time;
            if (dt <= 0) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
        static float Repeat(float t, float len) => t - Mathf.Floor(t / len) * len;
    }

    public sealed class AnimationClip : Object
    {
        // path -> channels (kind 0 position, 1 rotation, 2 scale; component 0..3)
        internal sealed class Channel { public string name; public int kind, index; public AnimationCurve curve; }
        internal Dictionary<string, List<Channel>> curves = new Dictionary<string, List<Channel>>();
        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length
        {
            get { float l = 0; foreach (var p in curves.Values) foreach (var c in p) if (c.curve.length > 0) l = Mathf.Max(l, c.curve.raw[c.curve.length - 1].time); return l; }
        }
        public bool empty => curves.Count == 0;

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            string prop = propertyName.Replace("m_LocalPosition", "localPosition").Replace("m_LocalRotation", "localRotation").Replace("m_LocalScale", "localScale");
            int dot = prop.LastIndexOf('.'); string head = dot < 0 ? prop : prop.Substring(0, dot);
            int kind = head == "localPosition" ? 0 : head == "localRotation" ? 1 : head == "localScale" ? 2 : -1;
            int index = dot < 0 ? -1 : "xyzw".IndexOf(prop[dot + 1]);
            relativePath ??= "";
            if (!curves.TryGetValue(relativePath, out var list)) curves[relativePath] = list = new List<Channel>();
            list.RemoveAll(c => c.name == prop);
            if (curve != null) list.Add(new Channel { name = prop, kind = kind, index = index, curve = curve });
        }
        AnimationCurve Find(List<Channel> list, string name) => list.Find(c => c.name == name)?.curve;
        public void ClearCurves() => curves.Clear();

        public void EnsureQuaternionContinuity()
        {
            foreach (var map in curves.Values)
            {
                AnimationCurve x = Find(map, "localRotation.x"), y = Find(map, "localRotation.y"), z = Find(map, "localRotation.z"), w = Find(map, "localRotation.w");
                if (x == null || y == null || z == null || w == null) continue;
                Keyframe[] kx = x.raw, ky = y.raw, kz = z.raw, kw = w.raw; int n = kx.Length;
                if (ky.Length != n || kz.Length != n || kw.Length != n) continue;
                for (int i = 1; i < n; i++)
                {
                    float dot = kx[i - 1].value * kx[i].value + ky[i - 1].value * ky[i].value + kz[i - 1].value * kz[i].value + kw[i - 1].value * kw[i].value;
                    if (dot >= 0) continue;
                    foreach (var a in new[] { kx, ky, kz, kw }) { var f = a[i]; f.value = -f.value; f.inTangent = -f.inTangent; f.outTangent = -f.outTangent; a[i] = f; }
                }
            }
        }

        public void SampleAnimation(GameObject go, float time)
        {
            var root = go.transform;
            foreach (var pair in curves)
            {
                var t = pair.Key.Length == 0 ? root : root.Find(pair.Key);
                if (t == null) continue;
                Vector3 p = t.localPosition, s = t.localScale; Quaternion q = t.localRotation; bool mp = false, mq = false, ms = false;
                float[] v = { p.x, p.y, p.z, 0, s.x, s.y, s.z, 0, q.x, q.y, q.z, q.w };
                foreach (var c in pair.Value)
                {
                    // Only local position, rotation and scale curves are applied. A curve on any
                    // other property is skipped, while Unity samples every animated property.
                    if (c.kind < 0 || c.index < 0 || (c.kind != 1 && c.index > 2)) continue;
                    v[(c.kind == 0 ? 0 : c.kind == 2 ? 4 : 8) + c.index] = c.curve.Evaluate(time);
                    if (c.kind == 0) mp = true; else if (c.kind == 1) mq = true; else ms = true;
                }
                p = new Vector3(v[0], v[1], v[2]); s = new Vector3(v[4], v[5], v[6]); q = new Quaternion(v[8], v[9], v[10], v[11]);
                if (mp) t.localPosition = p;
                if (ms) t.localScale = s;
                if (mq)
                {
                    float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
                    t.localRotation = m > 1e-8f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
                }
            }
        }
    }

    public class AnimationState
    {
        public AnimationClip clip { get; internal set; }
        public string name { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public float weight { get; set; } = 1f;
        public bool enabled { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => clip != null ? clip.length : 0f;
        public float normalizedTime { get => length > 0 ? time / length : 0f; set => time = value * length; }
        internal AnimationState Copy() => (AnimationState)MemberwiseClone();
    }

    public sealed class Animation : Behaviour
    {
        internal static readonly List<Animation> all = new List<Animation>();
        List<AnimationState> states = new List<AnimationState>();
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        /// <summary>
        /// cullingType and animatePhysics are only stored. Tick always samples each frame on
        /// Time.deltaTime, while Unity runs the animation in the physics loop when animatePhysics
        /// is on.
        /// </summary>
        public AnimationCullingType cullingType { get; set; }
        public bool animatePhysics { get; set; }
        public AnimationClip clip { get; set; }

        public AnimationState this[string name] => states.Find(s => s.name == name);
        public int GetClipCount() => states.Count;
        public void AddClip(AnimationClip clip, string newName)
        {
            var s = this[newName];
            if (s == null) states.Add(s = new AnimationState { name = newName });
            s.clip = clip; s.wrapMode = clip.wrapMode; s.time = 0; s.enabled = false;
        }
        public void RemoveClip(string clipName) => states.RemoveAll(s => s.name == clipName);
        public AnimationClip GetClip(string name) => this[name]?.clip;
        public bool isPlaying => states.Exists(s => s.enabled);
        public bool IsPlaying(string name) => this[name]?.enabled == true;
        public bool Play() => clip != null ? Play(states.Find(s => s.clip == clip)?.name ?? "") : states.Count > 0 && Play(states[0].name);
        public bool Play(string animation)
        {
            var s = this[animation];
            if (s == null) return false;
            foreach (var o in states) if (o != s && o.enabled) { o.enabled = false; o.time = 0; }
            s.enabled = true; s.weight = 1; return true;
        }
        public void Stop() { foreach (var s in states) { s.enabled = false; s.time = 0; } }
        public void Stop(string name) { var s = this[name]; if (s != null) { s.enabled = false; s.time = 0; } }
        public void Rewind() { foreach (var s in states) s.time = 0; }
        public bool Sample() { foreach (var s in states) if (s.enabled) s.clip.SampleAnimation(gameObject, s.time); return true; }

        internal override void OnComponentAdded() => all.Add(this);
        internal override void OnCloned(Func<Object, Object> remap) => states = states.ConvertAll(s => s.Copy());

        // Each frame, playing states advance by deltaTime * speed and sample their clip.
        internal static void Tick()
        {
            all.RemoveAll(a => a == null);
            float dt = Time.deltaTime;
            for (int i = 0; i < all.Count; i++)
            {
                var a = all[i];
                if (!a.isActiveAndEnabled) continue;
                foreach (var s in a.states)
                {
                    if (!s.enabled || s.clip == null) continue;
                    s.time += dt * s.speed;
                    float len = s.clip.length, t = s.time;
                    var mode = s.wrapMode != WrapMode.Default ? s.wrapMode : a.wrapMode != WrapMode.Default ? a.wrapMode : WrapMode.Once;
                    bool end = false;
                    if (len > 0)
                    {
                        if (mode == WrapMode.Loop) t = t - Mathf.Floor(t / len) * len;
                        else if (mode == WrapMode.PingPong) { t = t - Mathf.Floor(t / (2 * len)) * 2 * len; if (t > len) t = 2 * len - t; }
                        else if (t >= len || t < 0) { t = Mathf.Clamp(t, 0, len); end = mode == WrapMode.Once; }
                    }
                    s.clip.SampleAnimation(a.gameObject, t);
                    if (end) { s.enabled = false; s.time = 0; }
                }
            }
        }
    }
}
