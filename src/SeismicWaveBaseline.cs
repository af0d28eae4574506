/*
 * Expands the same damaging ground ring with no shared state: each physics step it searches the
 * scene for every Unit, takes each unit's horizontal distance with a square root, checks grounding
 * through owner.TerrainY and sets the ring points one at a time. Each instance owns its own
 * material and destroys it on teardown.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace BraneVio.ValdaLor
{
    public sealed class SeismicWaveBaseline : MonoBehaviour
    {
        const int Segments = 96; readonly HashSet<Unit> hit = new HashSet<Unit>();
        public static int UnitSearches, GroundChecks;
        ShodaiCreature owner; Team team; float radius, speed, range; LineRenderer ring; Material material;
        public void Initialize(ShodaiCreature source)
        {
            owner = source; team = source.Unit.Team; speed = 5f * ShodaiPlugin.WobblerHeight; range = 100f * ShodaiPlugin.WobblerHeight;
            ring = gameObject.AddComponent<LineRenderer>(); ring.useWorldSpace = false; ring.loop = true; ring.positionCount = Segments; ring.widthMultiplier = .2f;
            material = new Material(Shader.Find("Sprites/Default")); ring.sharedMaterial = material; ring.startColor = ring.endColor = new Color(.68f, .53f, .33f, .65f);
        }
        void FixedUpdate()
        {
            if (!ShodaiCreature.Battle || owner == null) { Destroy(gameObject); return; }
            var previous = radius; radius = Mathf.Min(range, radius + speed * Time.fixedDeltaTime);
            UnitSearches++; // Baseline-only full pass; product uses one snapshot/tick.
            foreach (var target in Object.FindObjectsOfType<Unit>())
            {
                if (target.Team == team || target.dead || target.data == null || target.data.Dead || target.data.health <= 0f || hit.Contains(target)) continue;
                var p = target.data.mainRig != null ? target.data.mainRig.position : target.transform.position;
                // Horizontal distance only: the vertical offset is removed before the length is
                // taken.
                var d = Vector3.ProjectOnPlane(p - transform.position, Vector3.up).magnitude;
                // A unit counts when previous <= d <= radius, the band swept this step.
                if (d < previous || d > radius) continue;
                hit.Add(target);
                if (IsGrounded(target, p)) target.data.healthHandler.TakeDamage(2000f, Vector3.up, owner.Unit, DamageType.Fall);
            }
            for (var i = 0; i < Segments; i++) { var a = i * 2f * Mathf.PI / Segments; ring.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius)); }
            if (radius >= range) Destroy(gameObject);
        }
        /// <summary>
        /// Fails when TerrainY finds no height or the root is more than .25 below it; otherwise
        /// needs an enabled solid collider whose bottom is within .25 of that height.
        /// </summary>
        bool IsGrounded(Unit target, Vector3 root) { GroundChecks++; float y; if (!owner.TerrainY(root, out y) || root.y < y - .25f) return false; foreach (var c in target.GetComponentsInChildren<Collider>()) if (c.enabled && !c.isTrigger && Mathf.Abs(c.bounds.min.y - y) <= .25f) return true; return false; }
        /// <summary>
        /// Each instance created its own material in Initialize, so it is released here.
        /// </summary>
        void OnDestroy() { if (material != null) Destroy(material); }
    }
}
