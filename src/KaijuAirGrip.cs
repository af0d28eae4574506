/*
 * Holds a caught unit in a creature's mouth and can later pin a unit in the air. Catch records
 * each rigidbody's physics settings and its pose relative to the contact point, disables flight
 * components and starts snapping. While held, Snap turns every body kinematic each FixedUpdate and
 * LateUpdate and places it relative to the mouth bone. Throw frees the bodies with a fixed
 * velocity, and 2.2 s later, or on Drop, Restore brings back the saved settings. AirTargetPin
 * instead freezes a unit at its Awake pose until Release, and Shift moves that frozen pose.
 */
using Landfall.TABS;
using System.Linq;
using UnityEngine;

namespace BraneVio.ValdaLor
{
    [DisallowMultipleComponent]
    public sealed class KaijuAirGrip : MonoBehaviour
    {
        /// <summary>
        /// One per rigidbody: the original flags and drag for Restore, plus a pose stored in the
        /// target's main-rig frame relative to the contact point.
        /// </summary>
        private sealed class BodyState
        {
            public Rigidbody Body;
            public bool Kinematic;
            public bool Gravity;
            public float Drag;
            public float AngularDrag;
            public RigidbodyConstraints Constraints;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        private Unit target;
        private ShodaiCreature owner;
        private Transform head;
        private Vector3 mouthLocal;
        private Quaternion followRotation;
        private BodyState[] bodies;
        private Behaviour[] flight;
        private bool[] flightEnabled;
        private bool originalMainKinematic;
        /// <summary>
        /// held and thrown are the two phases. restored makes Restore run only once, because Drop,
        /// the throw timeout and OnDestroy all reach it.
        /// </summary>
        private bool held, thrown, restored;
        private float thrownFor;

        public bool IsHeld => held;
        public bool IsThrown => thrown;

        public void Catch(ShodaiCreature source, Transform mouthBone, Vector3 localMouth, Vector3 contact)
        {
            owner = source;
            target = GetComponent<Unit>();
            head = mouthBone;
            mouthLocal = localMouth;
            // The original flag is kept so Restore can put it back for a unit that is still alive.
            originalMainKinematic = target.data.setMainRigKinematic;
            target.data.setMainRigKinematic = false;
            Quaternion targetRotation = target.data.mainRig.rotation;
            // This is the target's rotation relative to the head, so head.rotation *
            // followRotation keeps the same relative facing as the head turns.
            followRotation = Quaternion.Inverse(head.rotation) * targetRotation;
            Quaternion inv = Quaternion.Inverse(targetRotation);
            // Each body's offset from the contact point is rotated by the inverse rig rotation.
            // Snap reverses this with origin + rotation * Position, so if the mouth point sits on
            // the contact point and the head has not turned, every body stays where it was.
            bodies = target.GetComponentsInChildren<Rigidbody>()
                .Select(r => new BodyState
                {
                    Body = r,
                    Kinematic = r.isKinematic,
                    Gravity = r.useGravity,
                    Drag = r.drag,
                    AngularDrag = r.angularDrag,
                    Constraints = r.constraints,
                    Position = inv * (r.position - contact),
                    Rotation = inv * r.rotation
                }).ToArray();
            // Inactive children are included. Enabled states are saved in an array aligned with
            // flight by index before every flight component is switched off.
            flight = target.GetComponentsInChildren<MonoBehaviour>(true)
                .Where(b => b is Wings || b is Fly || b is BalloonBackPack).Cast<Behaviour>().ToArray();
            flightEnabled = flight.Select(b => b.enabled).ToArray();
            foreach (Behaviour b in flight) b.enabled = false;
            held = true;
            Snap();
        }

        private void Snap()
        {
            // A destroyed head or missing target makes this a no-op instead of an exception.
            if (!held || !head || target == null) return;
            Vector3 origin = head.TransformPoint(mouthLocal);
            Quaternion rotation = head.rotation * followRotation;
            target.data.setMainRigKinematic = false;
            foreach (BodyState b in bodies)
                if (b.Body)
                {
                    b.Body.isKinematic = true;
                    b.Body.useGravity = false;
                    b.Body.position = origin + rotation * b.Position;
                    b.Body.rotation = rotation * b.Rotation;
                }
        }

        public void Throw(Vector3 velocity)
        {
            if (!held) return;
            // Snapping first means the throw starts from the current mouth pose.
            Snap();
            held = false; thrown = true; thrownFor = 0f;
            foreach (BodyState b in bodies)
                if (b.Body)
                {
                    Rigidbody r = b.Body;
                    r.isKinematic = false;
                    r.useGravity = true;
                    // Constraints are cleared and drag is made tiny so the velocity carries. Each
                    // body also gets a spin of 2.5 rad/s about world up.
                    r.constraints = RigidbodyConstraints.None;
                    r.drag = 0.05f; r.angularDrag = 0.05f;
                    r.velocity = velocity;
                    r.angularVelocity = Vector3.up * 2.5f;
                }
        }

        public void Drop()
        {
            // Restore runs before Destroy, so the OnDestroy call that follows finds restored set
            // and returns.
            Restore();
            Destroy(this);
        }

        private void FixedUpdate()
        {
            if (held)
            {
                // The grip is dropped if the holder is gone or out of health, or if
                // ShodaiCreature.Battle is false.
                if (owner == null || owner.Unit == null || owner.Unit.data.health <= 0f || !ShodaiCreature.Battle) { Drop(); return; }
                Snap();
            }
            if (thrown)
            {
                // The flag is forced false again on every step of flight.
                if (target != null) target.data.setMainRigKinematic = false;
                thrownFor += Time.fixedDeltaTime;
                // With a 0.02 s fixed step, this ends the flight after about 110 steps.
                if (thrownFor >= 2.2f) { Restore(); Destroy(this); }
            }
        }

        private void LateUpdate()
        {
            // A second snap after animation keeps the unit on the mouth in the rendered frame.
            if (held) Snap();
        }

        private void Update()
        {
            // This catches a battle ending while the unit is in flight, which FixedUpdate only
            // checks while it is held.
            if ((held || thrown) && !ShodaiCreature.Battle) Drop();
        }

        private void Restore()
        {
            if (restored) return; restored = true; held = thrown = false;
            // For a unit that has died, the bodies are left non-kinematic with gravity and no
            // constraints, so it falls freely. Drag is restored in either case.
            bool alive = target != null && target.data != null && !target.data.Dead && target.data.health > 0f;
            if (target != null && target.data != null)
                target.data.setMainRigKinematic = alive && originalMainKinematic;
            if (bodies != null) foreach (BodyState b in bodies)
                if (b.Body)
                {
                    b.Body.isKinematic = alive && b.Kinematic;
                    b.Body.useGravity = alive ? b.Gravity : true;
                    b.Body.drag = b.Drag; b.Body.angularDrag = b.AngularDrag;
                    b.Body.constraints = alive ? b.Constraints : RigidbodyConstraints.None;
                }
            if (flight != null) for (int f = 0; f < flight.Length; ++f)
                if (flight[f]) flight[f].enabled = flightEnabled[f];
        }

        private void OnDestroy() { Restore(); }
    }

    /// <summary>
    /// Awake records every rigidbody's world pose and flags. It then disables every MonoBehaviour
    /// except the unit, data, health, team and flight types, and removes batched ones from the
    /// MonoBatch service.
    /// </summary>
    public sealed class AirTargetPin : MonoBehaviour
    {
        private Unit unit;
        private Rigidbody[] rigs;
        private Vector3[] points;
        private Quaternion[] rotations;
        private bool[] kinematic;
        private bool[] gravity;

        private void Awake()
        {
            unit = GetComponent<Unit>();
            rigs = GetComponentsInChildren<Rigidbody>();
            points = rigs.Select(r => r.position).ToArray();
            rotations = rigs.Select(r => r.rotation).ToArray();
            kinematic = rigs.Select(r => r.isKinematic).ToArray();
            gravity = rigs.Select(r => r.useGravity).ToArray();
            MonoBehaviour[] controllers = GetComponentsInChildren<MonoBehaviour>();
            foreach (MonoBehaviour controller in controllers)
            {
                if (controller == this || controller is Unit || controller is DataHandler || controller is HealthHandler || controller is TeamHolder ||
                    controller is Wings || controller is Fly || controller is BalloonBackPack) continue;
                controller.enabled = false;
                Landfall.MonoBatch.BatchedMonobehaviour batched = controller as Landfall.MonoBatch.BatchedMonobehaviour;
                if (batched != null) ServiceLocator.GetService<Landfall.MonoBatch.MonoBatchService>().RemoveBatchedBehaviour(batched);
            }
            Snap();
        }

        private void Snap()
        {
            for (int i = 0; i < rigs.Length; ++i)
                if (rigs[i])
                {
                    rigs[i].isKinematic = true;
                    rigs[i].useGravity = false;
                    rigs[i].position = points[i];
                    rigs[i].rotation = rotations[i];
                }
        }

        /// <summary>
        /// Moves the unit transform and every recorded point by the same delta, then snaps at once.
        /// </summary>
        public void Shift(Vector3 delta)
        {
            unit.transform.position += delta;
            for (int i = 0; i < points.Length; ++i) points[i] += delta;
            Snap();
        }

        /// <summary>
        /// Only the kinematic and gravity flags return. Controllers disabled in Awake stay
        /// disabled.
        /// </summary>
        public void Release()
        {
            enabled = false;
            for (int i = 0; i < rigs.Length; ++i)
                if (rigs[i])
                {
                    rigs[i].isKinematic = kinematic[i];
                    rigs[i].useGravity = gravity[i];
                }
        }

        private void FixedUpdate()
        {
            Snap();
            // Immunity is reset to zero on every physics step while pinned.
            unit.data.immunityForSeconds = 0f;
        }

        private void LateUpdate()
        {
            Snap();
        }
    }
}
