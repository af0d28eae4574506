// Stand-in for the Unity engine: colliders, rigidbodies, joints, physics queries and the physics step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity physics. Each collider builds a world-space Shape from its transform and
    /// settings on demand, and caches it with its bounds until the matrix or a setting changes.
    /// Queries walk the static collider list, prune by those bounds and by the layer and trigger
    /// filter, then test the exact shape. The static Step integrates rigidbodies, parents before
    /// children, applying gravity, drag and spin before settling each on the nearest static
    /// collider below. Sweeps move a shape along the direction in steps, then bisect to the first
    /// contact.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum PhysicMaterialCombine { Average, Multiply, Minimum, Maximum }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None, PositionAndRotation, PositionOnly }

    public class PhysicMaterial : Object
    {
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
        public float bounciness { get; set; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicMaterialCombine frictionCombine { get; set; }
        public PhysicMaterialCombine bounceCombine { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform { get { var rb = rigidbody; return rb != null ? rb.transform : collider != null ? collider.transform : null; } }
    }

    public class Collision
    {
        public Collider collider { get; set; }
        public Vector3 impulse { get; set; }
        public Vector3 relativeVelocity { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public PhysicMaterial material { get => sharedMaterial ??= new PhysicMaterial(); set => sharedMaterial = value; }
        public float contactOffset { get; set; } = 0.01f;
        public Rigidbody attachedRigidbody
        {
            get { for (var t = transform; t != null; t = t.parent) { var rb = t.GetComponent<Rigidbody>(); if (rb != null) return rb; } return null; }
        }
        public Bounds bounds { get { Cached(); return new Bounds((mn + mx) * 0.5f, mx - mn); } }
        public Vector3 ClosestPoint(Vector3 position) => Shape().Closest(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Shape().Ray(ray.origin, ray.direction.normalized, maxDistance, out float t, out var n)) return false;
            hitInfo = new RaycastHit { collider = this, distance = t, point = ray.origin + ray.direction.normalized * t, normal = n };
            return true;
        }
        internal override void OnComponentAdded() => all.Add(this);
        // World shape and bounds, rebuilt when the world matrix or a setting changes.
        Matrix4x4 cm; Shape cs; internal Vector3 mn, mx; internal bool stale = true;
        internal Shape Shape() => Cached();
        internal ref readonly Shape Cached()
        {
            var m = transform.localToWorldMatrix;
            if (stale || m.m00 != cm.m00 || m.m10 != cm.m10 || m.m20 != cm.m20 || m.m01 != cm.m01 || m.m11 != cm.m11 || m.m21 != cm.m21
                || m.m02 != cm.m02 || m.m12 != cm.m12 || m.m22 != cm.m22 || m.m03 != cm.m03 || m.m13 != cm.m13 || m.m23 != cm.m23)
            {
                Vector3 x = new Vector3(m.m00, m.m10, m.m20), y = new Vector3(m.m01, m.m11, m.m21), z = new Vector3(m.m02, m.m12, m.m22);
                float sx = x.magnitude, sy = y.magnitude, sz = z.magnitude;
                cs = Make(new Vector3(m.m03, m.m13, m.m23), sx > 0 ? x / sx : Vector3.right, sy > 0 ? y / sy : Vector3.up, sz > 0 ? z / sz : Vector3.forward, new Vector3(sx, sy, sz));
                cs.Aabb(out mn, out mx); cm = m; stale = false;
            }
            return ref cs;
        }
        internal Shape ShapeAt(Vector3 p, Quaternion q)
        {
            var s = transform.lossyScale;
            return Make(p, q * Vector3.right * Mathf.Sign(s.x), q * Vector3.up * Mathf.Sign(s.y), q * Vector3.forward * Mathf.Sign(s.z), new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }
        internal abstract Shape Make(Vector3 o, Vector3 ax, Vector3 ay, Vector3 az, Vector3 s);
        internal static Vector3 At(Vector3 o, Vector3 ax, Vector3 ay, Vector3 az, Vector3 s, Vector3 l) => o + ax * (l.x * s.x) + ay * (l.y * s.y) + az * (l.z * s.z);
    }

    public class BoxCollider : Collider
    {
        Vector3 ce, sz = Vector3.one;
        public Vector3 center { get => ce; set { ce = value; stale = true; } }
        public Vector3 size { get => sz; set { sz = value; stale = true; } }
        internal override Shape Make(Vector3 o, Vector3 ax, Vector3 ay, Vector3 az, Vector3 s) =>
            new Shape { box = true, c = At(o, ax, ay, az, s, center), ax = ax, ay = ay, az = az, h = new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f };
    }

    public class SphereCollider : Collider
    {
        Vector3 ce; float ra = 0.5f;
        public Vector3 center { get => ce; set { ce = value; stale = true; } }
        public float radius { get => ra; set { ra = value; stale = true; } }
        internal override Shape Make(Vector3 o, Vector3 ax, Vector3 ay, Vector3 az, Vector3 s)
        {
            var c = At(o, ax, ay, az, s, center);
            return UnityEngine.Shape.Capsule(c, c, radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z)));
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 ce; float ra = 0.5f, he = 2f; int di = 1;
        public Vector3 center { get => ce; set { ce = value; stale = true; } }
        public float radius { get => ra; set { ra = value; stale = true; } }
        public float height { get => he; set { he = value; stale = true; } }
        public int direction { get => di; set { di = value; stale = true; } }
        internal override Shape Make(Vector3 o, Vector3 ax, Vector3 ay, Vector3 az, Vector3 s)
        {
            var c = At(o, ax, ay, az, s, center);
            int d = Mathf.Clamp(direction, 0, 2);
            var axis = d == 0 ? ax : d == 1 ? ay : az;
            float along = s[d], across = Mathf.Max(s[(d + 1) % 3], s[(d + 2) % 3]);
            float r = radius * across, half = Mathf.Max(0, height * along * 0.5f - r);
            return UnityEngine.Shape.Capsule(c - axis * half, c + axis * half, r);
        }
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> all = new List<Rigidbody>();
        Vector3 v, w; Vector3? com;
        internal bool sleeping; internal int idle; internal Vector3 lastPos; internal Quaternion lastRot;
        public Vector3 velocity { get => v; set { v = value; sleeping = false; } }
        public Vector3 angularVelocity { get => w; set { w = value; sleeping = false; } }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// Interpolation, collision detection mode, solver iteration counts and the depenetration
        /// limit are stored but never read here, whereas Unity uses them in its simulation.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 1e10f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        /// <summary>
        /// Unless it is set, this is the center of the combined bounds of the body's enabled
        /// non-trigger colliders, whereas Unity derives it from the shapes and volumes of those
        /// colliders.
        /// </summary>
        public Vector3 centerOfMass
        {
            get => com ?? Quaternion.Inverse(rotation) * (ColliderCenter() - position);
            set => com = value;
        }
        public Vector3 worldCenterOfMass => com.HasValue ? position + rotation * com.Value : ColliderCenter();
        public Vector3 position { get => transform.position; set { transform.position = value; sleeping = false; } }
        public Quaternion rotation { get => transform.rotation; set { transform.rotation = value; sleeping = false; } }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        /// <summary>
        /// Moves the transform at once, whereas Unity applies MovePosition during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector3 position) => this.position = position;
        public void MoveRotation(Quaternion rot) => rotation = rot;
        /// <summary>
        /// Changes velocity immediately, using the fixed time step, whereas Unity gathers forces
        /// and applies them in the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime, m = Mathf.Max(mass, 1e-7f);
            velocity += mode switch { ForceMode.Force => force * (dt / m), ForceMode.Acceleration => force * dt, ForceMode.Impulse => force / m, _ => force };
        }
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance = float.PositiveInfinity, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var own = OwnColliders(); var hits = new Dictionary<Collider, RaycastHit>();
            foreach (var c in own)
            {
                if (!c.enabled || c.isTrigger) continue;
                foreach (var h in Physics.Sweep(c.Shape(), direction, maxDistance, -1, queryTriggerInteraction, own))
                    if (!hits.TryGetValue(h.collider, out var old) || h.distance < old.distance) hits[h.collider] = h;
            }
            return new List<RaycastHit>(hits.Values).ToArray();
        }
        internal override void OnComponentAdded() => all.Add(this);
        internal List<Collider> OwnColliders()
        {
            var list = new List<Collider>();
            foreach (var c in GetComponentsInChildren<Collider>()) if (c.attachedRigidbody == this) list.Add(c);
            return list;
        }
        Vector3 ColliderCenter()
        {
            bool any = false; Vector3 mn = default, mx = default;
            foreach (var c in OwnColliders())
            {
                if (!c.enabled || c.isTrigger) continue;
                c.Cached(); Vector3 a = c.mn, b = c.mx;
                if (!any) { mn = a; mx = b; any = true; } else { mn = Vector3.Min(mn, a); mx = Vector3.Max(mx, b); }
            }
            return any ? (mn + mx) * 0.5f : position;
        }

        // One fixed step: gravity, drag, rotation, motion, and rest on the static collider below.
        internal static void Step()
        {
            // Bodies never push each other or push any collider sideways, and no collision or
            // trigger messages are sent, unlike Unity. The only contact is the downward rest test
            // in Integrate.
            float dt = Time.fixedDeltaTime;
            all.RemoveAll(r => r == null);
            var dyn = new List<(Rigidbody rb, int depth, Vector3 p, Quaternion q)>();
            foreach (var rb in all)
            {
                if (rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                var t = rb.transform; int depth = 0; for (var p = t.parent; p != null; p = p.parent) depth++;
                dyn.Add((rb, depth, t.position, t.rotation));
            }
            if (dyn.Count == 0) return;
            dyn.Sort((a, b) => a.depth.CompareTo(b.depth));
            foreach (var (rb, _, p, q) in dyn) rb.Integrate(dt, p, q);
        }

        void Integrate(float dt, Vector3 p, Quaternion q)
        {
            var t = transform;
            if (t.position != p || t.rotation != q) t.SetPositionAndRotation(p, q);
            if (sleeping && p == lastPos && q == lastRot && ++idle % 250 != 0) return;
            var k = constraints;
            if (useGravity) v += Physics.gravity * dt;
            v *= Mathf.Max(0, 1 - drag * dt); w *= Mathf.Max(0, 1 - angularDrag * dt);
            if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            if ((k & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation) w = Vector3.zero;
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            if (w.sqrMagnitude > 1e-12f)
            {
                var pivot = worldCenterOfMass; var turn = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized);
                t.SetPositionAndRotation(pivot + turn * (p - pivot), turn * q);
            }
            var delta = v * dt; bool grounded = false;
            if (v.y <= 0 && detectCollisions && (k & RigidbodyConstraints.FreezePositionY) == 0)
            {
                var own = OwnColliders(); bool any = false; Vector3 mn = default, mx = default;
                foreach (var c in own)
                {
                    if (!c.enabled || c.isTrigger) continue;
                    c.Cached(); Vector3 a = c.mn, b = c.mx;
                    if (!any) { mn = a; mx = b; any = true; } else { mn = Vector3.Min(mn, a); mx = Vector3.Max(mx, b); }
                }
                if (!any) mn = mx = t.position;
                var from = new Vector3((mn.x + mx.x) * 0.5f + delta.x, (mn.y + mx.y) * 0.5f, (mn.z + mx.z) * 0.5f + delta.z);
                float half = (mx.y - mn.y) * 0.5f, reach = half - delta.y + 1e-3f;
                if (Physics.Nearest(from, Vector3.down, reach, -1, QueryTriggerInteraction.Ignore, own, true, out var hit))
                {
                    grounded = true; delta.y = hit.point.y - mn.y;
                    v.y = 0; w = Vector3.zero;
                    var flat = new Vector3(v.x, 0, v.z); float speed = flat.magnitude, slow = 0.6f * -Physics.gravity.y * dt;
                    v = speed > slow ? flat * ((speed - slow) / speed) : Vector3.zero;
                }
            }
            if (delta != Vector3.zero) t.position += delta;
            sleeping = grounded && v == Vector3.zero && w == Vector3.zero;
            lastPos = t.position; lastRot = t.rotation;
        }
    }

    /// <summary>
    /// Joints only store their settings. Nothing here moves connected bodies, enforces limits or
    /// breaks a joint, unlike Unity.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
        public float bounciness { get; set; }
        public float contactDistance { get; set; }
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool autoSyncTransforms { get; set; }
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        static readonly bool[] layerIgnore = new bool[32 * 32];

        /// <summary>
        /// Empty here because every query rereads transforms through Cached, so there is nothing to
        /// push, unlike Unity, where this applies pending transform changes to the physics engine.
        /// </summary>
        public static void SyncTransforms() { }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains((collider1, collider2));
        /// <summary>
        /// The matrix is stored, but neither the step nor any query reads it, while in Unity it
        /// stops colliders on those layers from colliding.
        /// </summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) => layerIgnore[layer1 * 32 + layer2] = layerIgnore[layer2 * 32 + layer1] = ignore;
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => layerIgnore[layer1 * 32 + layer2];

        static int sweepCount;
        internal static List<Collider> Colliders() { if (++sweepCount % 64 == 0) Collider.all.RemoveAll(c => c.destroyed); return Collider.all; }
        static bool Accept(Collider c, int mask, QueryTriggerInteraction q) =>
            c.enabled && (!c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers))
            && (mask & (1 << c.gameObject.layer)) != 0 && c.gameObject.activeInHierarchy;

        static List<RaycastHit> Rays(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var list = new List<RaycastHit>(); var d = direction.normalized;
            if (d == Vector3.zero) return list;
            foreach (var c in Colliders())
            {
                if (c.destroyed || !c.enabled) continue;
                ref readonly var s = ref c.Cached();
                if (!Geo.RayAabb(origin, d, c.mn, c.mx, out var t0, out var t1) || t1 < 0 || t0 > maxDistance || !Accept(c, mask, q)) continue;
                if (s.Ray(origin, d, maxDistance, out var t, out var n))
                    list.Add(new RaycastHit { collider = c, distance = t, point = origin + d * t, normal = n });
            }
            return list;
        }

        // Nearest ray hit, skipping the given colliders (and, when onlyStatic, bodies that move).
        internal static bool Nearest(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q, List<Collider> skip, bool onlyStatic, out RaycastHit hit)
        {
            hit = default; bool found = false;
            foreach (var h in Rays(origin, direction, maxDistance, mask, q))
            {
                if (found && h.distance >= hit.distance) continue;
                if (skip != null && skip.Contains(h.collider)) continue;
                if (skip != null && ignored.Count > 0 && skip.Exists(c => ignored.Contains((c, h.collider)))) continue;
                if (onlyStatic) { var rb = h.collider.attachedRigidbody; if (rb != null && (!rb.isKinematic || !rb.detectCollisions)) continue; }
                hit = h; found = true;
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(origin, direction, maxDistance, layerMask, queryTriggerInteraction, null, false, out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(origin, direction, maxDistance, layerMask, queryTriggerInteraction, null, false, out _);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction, null, false, out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Rays(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Rays(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length); hits.CopyTo(0, results, 0, n); return n;
        }

        static Collider[] Overlap(Shape s, int mask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>(); s.Aabb(out var amn, out var amx);
            foreach (var c in Colliders())
            {
                if (c.destroyed || !c.enabled) continue;
                ref readonly var t = ref c.Cached();
                if (Geo.AabbHit(amn, amx, c.mn, c.mx) && Accept(c, mask, q) && Geo.Overlap(s, t)) list.Add(c);
            }
            return list.ToArray();
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Box(center, Norm(orientation), halfExtents), layerMask, queryTriggerInteraction);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Capsule(position, position, radius), layerMask, queryTriggerInteraction);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).Length > 0;
        static Quaternion Norm(Quaternion q) => q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0 ? Quaternion.identity : q;

        // Sweep of a shape along a unit direction: sampled steps, then bisection to the first touch.
        internal static List<RaycastHit> Sweep(Shape s, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q, List<Collider> skip = null)
        {
            var list = new List<RaycastHit>(); var d = direction.normalized;
            if (d == Vector3.zero) return list;
            var e = s.HalfSize; float step = Mathf.Max(s.MinSize, 1e-3f);
            foreach (var c in Colliders())
            {
                if (c.destroyed || !c.enabled || (skip != null && skip.Contains(c))) continue;
                var t = c.Shape();
                if (!Geo.RayAabb(s.c, d, c.mn - e, c.mx + e, out var t0, out var t1) || t1 < 0 || t0 > maxDistance || !Accept(c, mask, q)) continue;
                t0 = Mathf.Max(t0, 0); t1 = Mathf.Min(t1, maxDistance);
                if (t0 == 0 && Geo.Overlap(s, t)) { list.Add(new RaycastHit { collider = c, distance = 0, point = Vector3.zero, normal = -d }); continue; }
                float st = Mathf.Max(step, (t1 - t0) / 400f), lo = t0, hi = -1;
                for (float x = t0; ; x += st)
                {
                    if (x > t1) x = t1;
                    if (Geo.Overlap(s.Moved(d * x), t)) { hi = x; break; }
                    lo = x; if (x >= t1) break;
                }
                if (hi < 0) continue;
                for (int i = 0; i < 14; i++) { float m = (lo + hi) * 0.5f; if (Geo.Overlap(s.Moved(d * m), t)) hi = m; else lo = m; }
                var at = s.Moved(d * lo); var from = at.box ? at.c : Geo.SegPoint(at.p0, at.p1, t.c);
                var p = t.Closest(from); var n = from - p;
                list.Add(new RaycastHit { collider = c, distance = lo, point = p, normal = n.sqrMagnitude > 1e-12f ? n.normalized : -d });
            }
            return list;
        }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(Shape.Capsule(origin, origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation = default, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(Shape.Box(center, Norm(orientation), halfExtents), direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(Shape.Capsule(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance) =>
            Geo.Penetration(colliderA.ShapeAt(positionA, rotationA), colliderB.ShapeAt(positionB, rotationB), out direction, out distance);
    }
}
