// Stand-in for the Unity engine: transforms (hierarchy, local and world pose, matrices).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;
        internal Transform par;
        internal List<Transform> children = new List<Transform>();
        // World pose cache; a dirty transform has only dirty descendants.
        Vector3 wp, wls; Quaternion wr; Matrix4x4 wm, wi; bool dirty = true, invOk, lsOk;
        internal Transform() { }

        internal void Dirty(bool force)
        {
            if (dirty && !force) return;
            dirty = true; invOk = lsOk = false;
            var c = children; for (int i = 0; i < c.Count; i++) c[i].Dirty(false);
        }
        void Ensure()
        {
            if (!dirty) return;
            if (par == null) { wp = lp; wr = lr; wm = Matrix4x4.TRS(lp, lr, ls); }
            else { par.Ensure(); wp = par.wm.MultiplyPoint3x4(lp); wr = Quaternion.Normalize(par.wr * lr); wm = par.wm * Matrix4x4.TRS(lp, lr, ls); }
            dirty = false;
        }
        // The inverse is composed level by level (exact per level) rather than inverting the world matrix.
        Matrix4x4 W2L()
        {
            Ensure();
            if (invOk) return wi;
            var m = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(lr), Vector3.one);
            float sx = Div(1, ls.x), sy = Div(1, ls.y), sz = Div(1, ls.z);
            m.m00 *= sx; m.m01 *= sx; m.m02 *= sx; m.m10 *= sy; m.m11 *= sy; m.m12 *= sy; m.m20 *= sz; m.m21 *= sz; m.m22 *= sz;
            var t = m.MultiplyVector(-lp); m.m03 = t.x; m.m13 = t.y; m.m23 = t.z;
            wi = par == null ? m : m * par.W2L(); invOk = true;
            return wi;
        }

        public Vector3 localPosition { get => lp; set { lp = value; Dirty(false); } }
        public Quaternion localRotation { get => lr; set { lr = Quaternion.Normalize(value); Dirty(false); } }
        public Vector3 localScale { get => ls; set { ls = value; Dirty(false); } }
        public Vector3 position
        {
            get { Ensure(); return wp; }
            set { lp = par == null ? value : par.W2L().MultiplyPoint3x4(value); Dirty(false); }
        }
        public Quaternion rotation
        {
            get { Ensure(); return wr; }
            set { lr = Quaternion.Normalize(par == null ? value : Quaternion.Inverse(par.rotation) * value); Dirty(false); }
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 lossyScale
        {
            get
            {
                if (par == null) return ls;
                Ensure(); if (lsOk) return wls;
                var m = wm; var q = Quaternion.Inverse(wr); lsOk = true;
                return wls = new Vector3((q * new Vector3(m.m00, m.m10, m.m20)).x, (q * new Vector3(m.m01, m.m11, m.m21)).y, (q * new Vector3(m.m02, m.m12, m.m22)).z);
            }
        }
        public Matrix4x4 localToWorldMatrix { get { Ensure(); return wm; } }
        public Matrix4x4 worldToLocalMatrix => W2L();

        public Vector3 TransformPoint(Vector3 p) { Ensure(); return wm.MultiplyPoint3x4(p); }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => rotation * new Vector3(x, y, z);
        public Vector3 TransformVector(Vector3 v) { Ensure(); return wm.MultiplyVector(v); }
        public Vector3 InverseTransformPoint(Vector3 p) => W2L().MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => W2L().MultiplyVector(v);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 position, Quaternion rotation) { lp = position; lr = Quaternion.Normalize(rotation); Dirty(false); }

        public Transform parent { get => par; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (Dead(p)) p = null;
            if (ReferenceEquals(p, par)) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Can't set a transform's parent to itself or one of its children."); return; }
            Vector3 pos = default, sc = default; Quaternion rot = default;
            if (worldPositionStays) { pos = position; rot = rotation; sc = lossyScale; }
            par?.children.Remove(this);
            par = p; p?.children.Add(this);
            if (worldPositionStays)
            {
                if (p == null) { lp = pos; lr = rot; ls = sc; }
                else
                {
                    lp = p.W2L().MultiplyPoint3x4(pos); lr = Quaternion.Normalize(Quaternion.Inverse(p.rotation) * rot);
                    var ps = p.lossyScale; ls = new Vector3(Div(sc.x, ps.x), Div(sc.y, ps.y), Div(sc.z, ps.z));
                }
            }
            Dirty(false);
            go.UpdateActive(go.self && (p == null || p.go.activeH));
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;
        public Transform root { get { var t = this; while (t.par != null) t = t.par; return t; } }
        public int childCount => children.Count;
        /// <summary>
        /// An index outside 0 to childCount minus 1 throws the list's ArgumentOutOfRangeException
        /// in this stub, whereas Unity throws a UnityException reporting that the transform child
        /// is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform f = null;
                foreach (var c in t.children) if (c.go.nm == part) { f = c; break; }
                if (f == null) return null;
                t = f;
            }
            return t;
        }
        public bool IsChildOf(Transform p)
        {
            if (Dead(p)) return false;
            for (var t = this; t != null; t = t.par) if (ReferenceEquals(t, p)) return true;
            return false;
        }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp); }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void Rotate(Vector3 eulers) => localRotation = lr * Quaternion.Euler(eulers);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => rotation = rotation * Quaternion.AngleAxis(angle, axis);
        public void Translate(Vector3 translation) => position += TransformDirection(translation);
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
