// Stand-in for the Unity engine: meshes, skinning and renderers.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Meshes hold copied arrays that skinning and renderers read back, and renderers hand out
    /// per-renderer material copies on first access, with bounds worked out from the mesh and
    /// transform instead of from drawing.
    /// </summary>
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    // Arrays are copied in and out and never changed in place, so clones may share them.
    public sealed class Mesh : Object
    {
        Vector3[] v = new Vector3[0], n = new Vector3[0]; Vector4[] tan = new Vector4[0]; Vector2[] uv0 = new Vector2[0], uv1 = new Vector2[0];
        Color[] col = new Color[0]; BoneWeight[] bw = new BoneWeight[0]; Matrix4x4[] bp = new Matrix4x4[0]; int[][] sub = { new int[0] };
        static T[] In<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        public Mesh() { }
        public Vector3[] vertices { get => In(v); set { v = In(value); RecalculateBounds(); } }
        public Vector3[] normals { get => In(n); set => n = In(value); }
        public Vector4[] tangents { get => In(tan); set => tan = In(value); }
        public Vector2[] uv { get => In(uv0); set => uv0 = In(value); }
        public Vector2[] uv2 { get => In(uv1); set => uv1 = In(value); }
        public Color[] colors { get => In(col); set => col = In(value); }
        public BoneWeight[] boneWeights { get => In(bw); set => bw = In(value); }
        public Matrix4x4[] bindposes { get => In(bp); set => bp = In(value); }
        public int vertexCount => v.Length;
        /// <summary>
        /// The format limits nothing here, whereas Unity refuses more than 65535 vertices while the
        /// format is UInt16.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int subMeshCount
        {
            get => sub.Length;
            set { var s = new int[Math.Max(0, value)][]; for (int i = 0; i < s.Length; i++) s[i] = i < sub.Length ? sub[i] : new int[0]; sub = s; }
        }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in sub) all.AddRange(s); return all.ToArray(); }
            // Indices are stored without checking them against vertexCount, unlike Unity, which
            // rejects a triangle array that points past the vertices.
            set { sub = new[] { In(value) }; }
        }
        public int[] GetTriangles(int submesh) => In(sub[submesh]);
        public int[] GetIndices(int submesh) => In(sub[submesh]);
        /// <summary>
        /// A submesh index past the end grows subMeshCount here, unlike Unity, which reports an
        /// error for it.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) { if (submesh >= sub.Length) subMeshCount = submesh + 1; sub[submesh] = In(triangles); }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void Clear() { v = n = new Vector3[0]; tan = new Vector4[0]; uv0 = uv1 = new Vector2[0]; col = new Color[0]; bw = new BoneWeight[0]; sub = new[] { new int[0] }; bounds = default; }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void RecalculateBounds()
        {
            if (v.Length == 0) { bounds = default; return; }
            Vector3 mn = v[0], mx = v[0];
            foreach (var p in v) { mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p); }
            bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }
        public void RecalculateNormals()
        {
            var acc = new Vector3[v.Length];
            foreach (var s in sub)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(v[s[i + 1]] - v[s[i]], v[s[i + 2]] - v[s[i]]);
                    acc[s[i]] += f; acc[s[i + 1]] += f; acc[s[i + 2]] += f;
                }
            for (int i = 0; i < acc.Length; i++) acc[i] = acc[i].normalized;
            n = acc;
        }
        /// <summary>
        /// Tangents depend only on the normal, not on the UVs as in Unity: each is the normal
        /// crossed with up, or with right when the normal is nearly vertical, with w always 1.
        /// </summary>
        public void RecalculateTangents()
        {
            var t = new Vector4[v.Length];
            for (int i = 0; i < t.Length; i++)
            {
                var nn = i < n.Length ? n[i] : Vector3.up;
                var d = Vector3.Cross(nn, Mathf.Abs(nn.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                t[i] = new Vector4(d.x, d.y, d.z, 1);
            }
            tan = t;
        }
        internal void SetSkinned(Vector3[] verts, Vector3[] norms, Mesh from)
        {
            v = verts; n = norms; tan = from.tan; uv0 = from.uv0; uv1 = from.uv1; col = from.col; sub = from.sub;
            bw = new BoneWeight[0]; bp = new Matrix4x4[0]; RecalculateBounds();
        }
        internal Vector3[] rawVertices => v;
        internal Vector3[] rawNormals => n;
        internal BoneWeight[] rawWeights => bw;
        internal Matrix4x4[] rawBindposes => bp;
    }

    public sealed class MeshFilter : Component
    {
        Mesh own;
        public Mesh sharedMesh { get; set; }
        public Mesh mesh
        {
            get { if (sharedMesh != null && own != sharedMesh) { own = Instantiate(sharedMesh); own.name = sharedMesh.name + " Instance"; sharedMesh = own; } return sharedMesh; }
            set { sharedMesh = own = value; }
        }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0]; bool owned;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        /// <summary>
        /// Only the enabled and active state count, unlike Unity, where this is true only while
        /// some camera would draw the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; owned = false; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = value == null ? new Material[0] : (Material[])value.Clone(); owned = false; } }
        public Material material { get { var m = materials; return m.Length > 0 ? m[0] : null; } set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                if (!owned) { mats = Array.ConvertAll(mats, m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }); owned = true; }
                return (Material[])mats.Clone();
            }
            set { sharedMaterials = value; owned = true; }
        }
        public virtual Bounds bounds { get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? World(f.sharedMesh.bounds, transform.localToWorldMatrix) : new Bounds(transform.position, Vector3.zero); } }
        public Bounds localBounds { get; set; }
        internal static Bounds World(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents, x = m.MultiplyVector(new Vector3(e.x, 0, 0)), y = m.MultiplyVector(new Vector3(0, e.y, 0)), z = m.MultiplyVector(new Vector3(0, 0, e.z));
            return new Bounds(c, new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z)) * 2);
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public override Bounds bounds => World(localBounds, (rootBone != null ? rootBone : transform).localToWorldMatrix);

        // Linear blend skinning; the result is in the renderer's position/rotation frame, world scale kept.
        public void BakeMesh(Mesh mesh)
        {
            var src = sharedMesh; if (src == null || mesh == null) return;
            var toLocal = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            Vector3[] v = src.rawVertices, n = src.rawNormals, ov = new Vector3[v.Length], on = new Vector3[n.Length];
            BoneWeight[] w = src.rawWeights; Matrix4x4[] bp = src.rawBindposes; var bs = bones ?? new Transform[0];
            if (w.Length != v.Length || bs.Length == 0)
            {
                var m = toLocal * transform.localToWorldMatrix;
                for (int i = 0; i < v.Length; i++) ov[i] = m.MultiplyPoint3x4(v[i]);
                for (int i = 0; i < n.Length; i++) on[i] = m.MultiplyVector(n[i]).normalized;
            }
            else
            {
                var mats = new Matrix4x4[bs.Length];
                for (int b = 0; b < bs.Length; b++) mats[b] = bs[b] == null ? toLocal * transform.localToWorldMatrix : (b < bp.Length ? toLocal * bs[b].localToWorldMatrix * bp[b] : toLocal * bs[b].localToWorldMatrix);
                for (int i = 0; i < v.Length; i++)
                {
                    var q = w[i]; Vector3 p = Vector3.zero, d = Vector3.zero; bool hasN = i < n.Length;
                    void Add(int bone, float wt) { if (wt == 0 || bone < 0 || bone >= mats.Length) return; p += mats[bone].MultiplyPoint3x4(v[i]) * wt; if (hasN) d += mats[bone].MultiplyVector(n[i]) * wt; }
                    Add(q.boneIndex0, q.weight0); Add(q.boneIndex1, q.weight1); Add(q.boneIndex2, q.weight2); Add(q.boneIndex3, q.weight3);
                    ov[i] = p; if (hasN) on[i] = d.normalized;
                }
            }
            mesh.SetSkinned(ov, on, src);
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] pts = new Vector3[2];
        public int positionCount { get => pts.Length; set => Array.Resize(ref pts, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => pts[index] = position;
        public Vector3 GetPosition(int index) => pts[index];
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < Math.Min(positions.Length, pts.Length); i++) pts[i] = positions[i]; }
        public int GetPositions(Vector3[] positions) { int c = Math.Min(positions.Length, pts.Length); Array.Copy(pts, positions, c); return c; }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }
}
