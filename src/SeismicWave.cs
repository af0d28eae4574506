/*
 * Expands a flat ring outward from this object each physics step and deals 2000 fall damage, once
 * per unit, to each enemy unit the ring passes over while that unit stands on ground. Initialize
 * must run first: it fixes team, speed and range, binds the shared roster and builds the
 * LineRenderer. Each FixedUpdate takes a per-step snapshot of live units from WaveTargets, which
 * every wave in the same step shares along with its grounded cache. It then redraws the ring and
 * destroys the object at full range, when the battle ends or when the owner is gone.
 */
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace BraneVio.ValdaLor
{
    public sealed class SeismicWave : MonoBehaviour
    {
        const int Segments = 96;
        static readonly Vector3[] circle = MakeCircle(); // pre-built unit circle
        static Material sharedMaterial; // one shared material avoids a per-ability leak
        /// <summary>
        /// Static counters that only grow, tallying roster rebuilds, scene searches, ground raycast
        /// passes and ring uploads across all waves.
        /// </summary>
        public static int RosterBuilds { get; private set; }
        public static int SceneSearches { get; private set; }
        public static int GroundQueries { get; private set; }
        public static int RingUploads { get; private set; }
        /// <summary>
        /// Units this wave has already handled, grounded or not, so each unit is tested at most
        /// once per wave.
        /// </summary>
        readonly HashSet<Unit> hit = new HashSet<Unit>();
        readonly Vector3[] positions = new Vector3[Segments];

        static Vector3[] MakeCircle()
        {
            var points = new Vector3[Segments];
            for (var i = 0; i < Segments; i++)
            {
                var a = i * 2f * Mathf.PI / Segments;
                points[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            }
            return points;
        }

        ShodaiCreature owner;
        Team team;
        float radius, speed, range;
        LineRenderer ring;

        public void Initialize(ShodaiCreature source)
        {
            owner = source; team = source.Unit.Team;
            // With WobblerHeight 1 the ring grows 5 units per second and stops at 100, so it lives
            // 20 seconds, or 1000 steps at a 0.02 fixed step.
            speed = 5f * ShodaiPlugin.WobblerHeight; range = 100f * ShodaiPlugin.WobblerHeight;
            WaveTargets.Bind(source.Unit);
            ring = gameObject.AddComponent<LineRenderer>();
            ring.useWorldSpace = false; ring.loop = true; ring.positionCount = Segments; ring.widthMultiplier = .2f;
            // Created on the first wave and reused by every later one.
            if (sharedMaterial == null) { sharedMaterial = new Material(Shader.Find("Sprites/Default")); sharedMaterial.name = "Kaiju shared seismic ring"; sharedMaterial.hideFlags = HideFlags.DontSave; }
            ring.sharedMaterial = sharedMaterial; ring.startColor = ring.endColor = new Color(.68f, .53f, .33f, .65f);
        }

        void FixedUpdate()
        {
            if (!ShodaiCreature.Battle || owner == null) { Destroy(gameObject); return; }
            // previous and radius bound the band swept this step; the first step starts at 0, so
            // units at the origin are included.
            var previous = radius; radius = Mathf.Min(range, radius + speed * Time.fixedDeltaTime);
            var innerSq = previous * previous; var outerSq = radius * radius;
            var origin = transform.position;
            var snapshot = WaveTargets.Snapshot();
            for (var s = 0; s < snapshot.Count; s++)
            {
                var entry = snapshot[s]; var target = entry.Unit;
                // Checked again because the snapshot holds allies and was built earlier in the
                // step, and another wave may have killed the unit since.
                if (target == null || !target.gameObject.activeInHierarchy || target.Team == team || target.dead || target.data == null || target.data.Dead || target.data.health <= 0f) continue;
                var dx = entry.Position.x - origin.x; var dz = entry.Position.z - origin.z;
                var dSq = dx * dx + dz * dz;
                // Squared distances avoid square roots; a unit exactly on a band edge falls in two
                // consecutive bands, so hit stops a second test.
                if (dSq < innerSq || dSq > outerSq || hit.Contains(target)) continue;
                hit.Add(target);
                if (WaveTargets.IsGrounded(target, entry.Position)) target.data.healthHandler.TakeDamage(2000f, Vector3.up, owner.Unit, DamageType.Fall);
            }
            // Points are local, so the ring follows the transform; the unit circle is scaled into
            // the reused buffer.
            for (var i = 0; i < Segments; i++) positions[i] = circle[i] * radius; ring.SetPositions(positions);
            RingUploads++;
            if (radius >= range) Destroy(gameObject);
        }

        /// <summary>One roster/ground snapshot per fixed step.</summary>
        static class WaveTargets
        {
            static readonly FieldInfo teamField = typeof(Unit).GetField("m_teamSystem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            static List<Unit> teamUnits;
            static readonly List<TargetEntry> targets = new List<TargetEntry>(256);
            static readonly List<Collider> colliders = new List<Collider>(32);
            static readonly Dictionary<Unit, bool> ground = new Dictionary<Unit, bool>();
            static RaycastHit[] rayHits = new RaycastHit[32];
            static float tick = float.NaN;

            /// <summary>
            /// teamUnits is static. Each Bind replaces it, and if reflection finds nothing the earlier
            /// list stays. With no list, Snapshot searches the whole scene.
            /// </summary>
            public static void Bind(Unit unit)
            {
                var teamSystem = teamField == null ? null : teamField.GetValue(unit);
                if (teamSystem == null) return;
                var method = teamSystem.GetType().GetMethod("GetAllUnits");
                // If the result is not a List<Unit>, the as cast stores null and later snapshots
                // fall back to the scene search.
                if (method != null) teamUnits = method.Invoke(teamSystem, null) as List<Unit>;
            }
            public static List<TargetEntry> Snapshot()
            {
                // Further calls in the same fixed step return the same list, so all waves share
                // one build per step.
                if (tick == Time.fixedTime) return targets;
                tick = Time.fixedTime;
                // Clearing ground here ties the grounded cache to the step, so IsGrounded is only
                // fresh if Snapshot ran first that step.
                targets.Clear(); ground.Clear();
                SeismicWave.RosterBuilds++;
                if (teamUnits != null) for (var i = 0; i < teamUnits.Count; i++) Add(teamUnits[i]);
                else { SeismicWave.SceneSearches++; foreach (var u in Object.FindObjectsOfType<Unit>()) Add(u); }
                return targets;
            }
            static void Add(Unit u)
            {
                if (u == null || !u.gameObject.activeInHierarchy || u.dead || u.data == null || u.data.Dead || u.data.health <= 0f) return;
                targets.Add(new TargetEntry { Unit = u, Position = u.data.mainRig != null ? u.data.mainRig.position : u.transform.position });
            }
            public static bool IsGrounded(Unit target, Vector3 root)
            {
                bool cached;
                if (ground.TryGetValue(target, out cached)) return cached;
                SeismicWave.GroundQueries++;
                var support = float.MinValue;
                int count;
                // The ray starts two TargetHeights above the root and travels five, reaching three
                // below it.
                var from = root + Vector3.up * (ShodaiPlugin.TargetHeight * 2f);
                var distance = ShodaiPlugin.TargetHeight * 5f;
                while ((count = Physics.RaycastNonAlloc(from, Vector3.down, rayHits, distance, ~0, QueryTriggerInteraction.Ignore)) == rayHits.Length) System.Array.Resize(ref rayHits, rayHits.Length * 2);
                for (var i = 0; i < count; i++)
                {
                    var hit = rayHits[i]; var c = hit.collider;
                    // Colliders of units, damageable objects, team holders, the placement cursor
                    // and layers 23 and 24 never count as ground.
                    if (c.GetComponentInParent<Landfall.TABS.UnitPlacement.PlacementCursor>() != null || c.gameObject.layer == 23 || c.gameObject.layer == 24 || c.GetComponentInParent<Unit>() != null || c.GetComponentInParent<Damagable>() != null || c.GetComponentInParent<TeamHolder>() != null) continue;
                    // Moving bodies, slopes with normal y under .5 and surfaces over one
                    // TargetHeight above the root are not support; the highest remaining hit is
                    // kept.
                    if (hit.rigidbody != null && !hit.rigidbody.isKinematic || hit.normal.y < .5f || hit.point.y > root.y + ShodaiPlugin.TargetHeight) continue;
                    support = Mathf.Max(support, hit.point.y);
                }
                var result = false;
                // With no support, support stays at float.MinValue and the unit is not grounded;
                // otherwise the root may sit at most .25 below it.
                if (support > float.MinValue && root.y >= support - .25f)
                {
                    colliders.Clear();
                    target.GetComponentsInChildren(false, colliders);
                    for (var i = 0; i < colliders.Count; i++)
                    {
                        var c = colliders[i];
                        if (c != null && c.enabled && !c.isTrigger && Mathf.Abs(c.bounds.min.y - support) <= .25f) { result = true; break; }
                    }
                }
                // Negative results are cached too, so later waves in the same step reuse them.
                ground[target] = result; return result;
            }
        }

        struct TargetEntry { public Unit Unit; public Vector3 Position; }
    }
}
