using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace BraneVio.ValdaLor
{
    public enum LegPart { FrontLeft, FrontRight, RearLeft, RearRight }

    /// <summary>
    /// Marks a water volume whose contents are hidden from view.
    /// </summary>
    public sealed class ShodaiWaterObscurement : MonoBehaviour { }

    /// <summary>
    /// Air boss modifier. Level 1 raises flyers' top speed 1.75× (from the speed saved at the first raise), the creature's
    /// lock and sight multipliers, and its batteries' range to 1.5× base; level 0 puts all back. Applying twice changes nothing.
    /// </summary>
    public static class AirBosses
    {
        public static int Level { get; private set; }
        private static readonly Dictionary<DataHandler, float> speeds = new();

        public static void Apply(int level)
        {
            Level = level;
            foreach (var unit in Object.FindObjectsOfType<Unit>())
            {
                if (unit.data == null) continue;
                if (level > 0 && !speeds.ContainsKey(unit.data) && AirTargets.IsFlying(unit)) speeds[unit.data] = unit.data.maxSpeed;
                if (speeds.TryGetValue(unit.data, out float speed)) unit.data.maxSpeed = level > 0 ? speed * ShodaiCreature.AirChaseSpeedMultiplier : speed;
                if (unit.GetComponent<ShodaiCreature>() != null)
                    foreach (var battery in unit.GetComponentsInChildren<Battery>(true))
                        battery.range = level > 0 ? battery.BaseRange * 1.5f : battery.BaseRange;
            }
            if (level <= 0) speeds.Clear();
        }
    }

    public static class QuietAirTestLeash
    {
        // The unit's place as its navigation agent's object holds it.
        public static Vector3 AgentUnitPosition(Unit unit) => unit.agent.transform.position;
    }

    /// <summary>
    /// Watches the jaw during air attacks and moves nothing: each LateUpdate, JawExtension is the jaw's turn from rest in
    /// degrees (or its shift, when rotate is off). The tongue directions are jaw-local axes.
    /// </summary>
    public sealed class AirAttackAnimationProbe : MonoBehaviour
    {
        public Transform jaw;
        public Vector3 restJawLocalPosition;
        public Quaternion restJawLocalRotation;
        public bool rotate = true, tintEffects;
        public Vector3 TongueBackDirection = Vector3.back, TongueDownDirection = Vector3.down, TongueForwardReference = Vector3.forward;
        public float TongueExtensionRange = 1.35f;
        private float JawExtension { get; set; }

        public void Initialize(Transform bone)
        {
            jaw = bone;
            restJawLocalPosition = bone.localPosition;
            restJawLocalRotation = bone.localRotation;
        }

        public void LateUpdate()
        {
            if (jaw) JawExtension = rotate ? Quaternion.Angle(restJawLocalRotation, jaw.localRotation) : Vector3.Distance(restJawLocalPosition, jaw.localPosition);
        }
    }
}
