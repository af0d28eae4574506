/*
 * Supports a large creature with three small types. One pairs a named box collider with a foot
 * flag and exposes the collider's parent as its bone. One is a damage target that forwards each
 * hit to its owner unit's health handler. The last is a one-off ground ring that widens and fades
 * over 0.7 seconds and then destroys its own object.
 */
using Landfall.TABS;
using UnityEngine;

namespace BraneVio.ValdaLor
{
    public sealed class BodyPart
    {
        public string Name;
        public BoxCollider Box;
        public bool Foot;
        // The bone that carries the box.
        public Transform Bone => Box.transform.parent;
    }

    public sealed class GodzillaDamageRelay : Damagable
    {
        public Unit Owner;

        public override void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType type)
        {
            // Hits are dropped once the owner is missing or dead, so a relay that outlives its
            // unit does nothing.
            if (Owner != null && !Owner.dead) Owner.data.healthHandler.TakeDamage(damage, direction, damager, type);
        }
    }

    public sealed class StepRing : MonoBehaviour
    {
        private LineRenderer line;
        private Material mat;
        private float age;

        private void Start()
        {
            line = gameObject.AddComponent<LineRenderer>();
            mat = new Material(Shader.Find("Sprites/Default"));
            line.sharedMaterial = mat;
            // Points are in local space, so the ring stays centred on this object and follows its
            // rotation.
            line.loop = true; line.positionCount = 48; line.useWorldSpace = false;
            line.widthMultiplier = 0.055f;
        }
        private void Update()
        {
            age += Time.deltaTime;
            // The radius grows linearly from 0.7 to 5.0 over 0.7 s, and Lerp clamps it at 5
            // afterwards. For example, at age 0.35 it is 2.85.
            float r = Mathf.Lerp(0.7f, 5.0f, age / 0.7f);
            for (int i = 0; i < 48; ++i)
            {
                float a = i * Mathf.PI * 2f / 48f;
                line.SetPosition(i, new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
            }
            // Alpha starts at 0.22, is 0.11 halfway through and reaches zero at 0.7 s, just as the
            // object is destroyed.
            Color c = new Color(0.45f, 0.4f, 0.3f, Mathf.Max(0f, 0.22f * (1f - age / 0.7f)));
            line.startColor = line.endColor = c;
            if (age > 0.7f) Destroy(gameObject);
        }
        /// <summary>
        /// The material is created in Start and belongs to this ring alone, so it is freed here.
        /// </summary>
        private void OnDestroy() { if (mat != null) Destroy(mat); }
    }
}
