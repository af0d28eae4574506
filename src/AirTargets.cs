/*
 * Measures how far a unit's body sits above the highest gently sloped static surface directly
 * below it, by casting one ray straight down through every layer. IsFlying applies the fixed
 * threshold to that measurement. Position supplies the body point, using the main rig when one
 * exists and the unit transform otherwise.
 */
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using UnityEngine;
using UnityEngine.AI;

namespace BraneVio.ValdaLor
{
    public static class AirTargets
    {
        // Avoids starting an air package for a creature still in ground contact.
        public const float MinimumAirHeight = 10f;
        /// <summary>
        /// Returns false with height 0 when the unit or its data is missing, or when no surface
        /// qualifies. The result is clamped so it is never negative.
        /// </summary>
        public static bool HeightAboveGround(Unit unit, out float height)
        {
            height = 0f;
            if (unit == null || unit.data == null) return false;
            Vector3 body = Position(unit);
            float ground = float.NegativeInfinity;
            // The ray starts 0.05 above the body, so a floor exactly at body height is still hit.
            foreach (var hit in Physics.RaycastAll(body + Vector3.up * .05f, Vector3.down,
                float.PositiveInfinity, ~0, QueryTriggerInteraction.Ignore))
            {
                var collider = hit.collider;
                // Skips hits steeper than about 60 degrees (normal y below 0.5), placement
                // cursors, layers 23 and 24, anything belonging to a unit, damagable or team
                // holder, and non-kinematic rigidbodies.
                if (hit.normal.y < .5f || collider.GetComponentInParent<PlacementCursor>() != null ||
                    collider.gameObject.layer == 23 || collider.gameObject.layer == 24 ||
                    collider.GetComponentInParent<Unit>() != null ||
                    collider.GetComponentInParent<Damagable>() != null ||
                    collider.GetComponentInParent<TeamHolder>() != null ||
                    (hit.rigidbody != null && !hit.rigidbody.isKinematic)) continue;
                // The highest remaining hit counts as ground. With the body at y=30 and hits at 2
                // and 8, ground is 8 and height is 22.
                ground = Mathf.Max(ground, hit.point.y);
            }
            if (float.IsNegativeInfinity(ground)) return false;
            height = Mathf.Max(0f, body.y - ground);
            return true;
        }
        public static bool IsFlying(Unit unit)
        {
            return HeightAboveGround(unit, out float height) && height >= MinimumAirHeight;
        }
        public static Vector3 Position(Unit unit)
        {
            return unit.data != null && unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position;
        }
    }
}
