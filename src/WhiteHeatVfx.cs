/*
 * Draws a beam effect from a mouth point along an axis. It uses three writhing tube meshes, six
 * world-space particle clouds (mouth steam, dense body, outer vapor, impact spray, ground dust and
 * scorch), a point light and a glowing sphere attached to a head transform. Initialize must run
 * first, because it creates every mesh, material, cloud and light that Drive, Tick,
 * TargetHeatFeedback and Finish use. Each Drive call stores the beam pose and time, derives the
 * charge and strength ramps, and runs Tick to rebuild the meshes and emit particles. After Finish,
 * Update keeps ticking for two seconds from the head-relative mouth point and destroys the object
 * at eight; OnDestroy frees the runtime light, sphere, meshes, materials and texture.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace BraneVio.ValdaLor
{
    public sealed class WhiteHeatVfx : MonoBehaviour
    {
        /// <summary>
        /// The tube grid has Rings+1 cross-sections, each with Sides+1 vertices, so the last column
        /// repeats the first and the UVs can wrap. With 100 and 24 that is 101*25 = 2525 vertices
        /// and 100*24*6 = 14400 triangle indices.
        /// </summary>
        private const int Rings = 100;
        private const int Sides = 24;
        private readonly Mesh[] cores = new Mesh[3];
        private readonly MeshRenderer[] coreRenderers = new MeshRenderer[3];
        /// <summary>
        /// All three filaments share one vertex, color and UV buffer. Tick overwrites vertices and
        /// colors for one filament and copies them into its mesh before the next filament reuses
        /// the arrays.
        /// </summary>
        private readonly Vector3[] vertices = new Vector3[(Rings + 1) * (Sides + 1)];
        private readonly Color[] colors = new Color[(Rings + 1) * (Sides + 1)];
        private readonly Vector2[] uv = new Vector2[(Rings + 1) * (Sides + 1)];
        private readonly int[] triangles = new int[Rings * Sides * 6];
        private ParticleSystem mouth, body, outer, impact, dust, burn;
        private Material smoke, coreMat, rayMaterial;
        private Texture2D puff;
        private Transform head, mouthCore;
        private Material mouthMat;
        private Light glow;
        private float rayBrightness = 1.3f;
        private Vector3 residualLocal;
        /// <summary>
        /// ending stays at -1 while Drive controls the effect, and Finish sets it to 0 to start the
        /// fade-out timer. Each emit field is a fractional accumulator, so per-step particle rates
        /// below one carry over between steps instead of being lost.
        /// </summary>
        private float clock, ending = -1f, emitBody, emitOuter, emitMouth, emitImpact, emitDust;
        /// <summary>
        /// Maps a unit's instance id to the Time.time before which TargetHeatFeedback ignores that
        /// unit again.
        /// </summary>
        private readonly Dictionary<int, float> targetFeedbackAt = new Dictionary<int, float>();
        private Vector3 origin, axis = Vector3.forward, hit;
        private float length, scale, strength, charge;
        private bool hasHit;
        /// <summary>
        /// Scratch array for GetParticles and SetParticles. Its length of 1800 equals the largest
        /// cloud budget (body), so every live particle of any cloud fits.
        /// </summary>
        private ParticleSystem.Particle[] clipBuffer = new ParticleSystem.Particle[1800];
        public Vector3 Origin { get { return origin; } }
        /// <summary>
        /// Sums the live particles of all six clouds, so it is only meaningful after Initialize has
        /// created them.
        /// </summary>
        public int LiveParticles { get { return mouth.particleCount + body.particleCount + outer.particleCount + impact.particleCount + dust.particleCount + burn.particleCount; } }

        public void Initialize(Transform headBone)
        {
            head = headBone;
            puff = MakePuff();
            // Queue 3002 draws the smoke after the filament material at 3001, so vapor layers over
            // the white-hot tubes.
            smoke = new Material(Shader.Find("Sprites/Default")); smoke.mainTexture = puff; smoke.renderQueue = 3002;
            coreMat = new Material(Shader.Find("Sprites/Default")); coreMat.renderQueue = 3001;
            // The u coordinate runs around the tube from 0 to 1 and v runs along the beam from 0
            // to 1. These never change, so they are written once here.
            for (int ring = 0; ring <= Rings; ring++) for (int side = 0; side <= Sides; side++) uv[ring * (Sides + 1) + side] = new Vector2(side / (float)Sides, ring / (float)Rings);
            int cursor = 0;
            for (int ring = 0; ring < Rings; ring++) for (int side = 0; side < Sides; side++)
            {
                // next is the same side on the following ring. Each grid cell (current, current+1,
                // next, next+1) becomes two triangles.
                int current = ring * (Sides + 1) + side, next = current + Sides + 1;
                triangles[cursor++] = current; triangles[cursor++] = next; triangles[cursor++] = current + 1;
                triangles[cursor++] = current + 1; triangles[cursor++] = next; triangles[cursor++] = next + 1;
            }
            for (int i = 0; i < 3; i++)
            {
                var go = new GameObject("Irregular_White_Hot_Filament_" + i); go.transform.SetParent(transform, false);
                var filter = go.AddComponent<MeshFilter>(); var renderer = go.AddComponent<MeshRenderer>();
                // Vertices are assigned before triangles so that every triangle index already
                // points inside the vertex array. MarkDynamic suits meshes that are rewritten
                // every tick.
                cores[i] = new Mesh(); cores[i].MarkDynamic(); cores[i].vertices = vertices; cores[i].uv = uv; cores[i].triangles = triangles;
                filter.sharedMesh = cores[i]; renderer.sharedMaterial = coreMat; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
                coreRenderers[i] = renderer;
            }
            mouth = MakeCloud("Head_bound_directional_steam", 420);
            body = MakeCloud("Dense_fast_turbulent_volume", 1800);
            outer = MakeCloud("Torn_expanding_outer_vapor", 950);
            impact = MakeCloud("Collision_synchronized_steam", 950);
            dust = MakeCloud("Ground_contact_dust", 180);
            burn = MakeCloud("Small_white_hot_scorch_and_ash", 240);
            // A separate copy of the smoke material (with the same puff texture) goes to the body,
            // outer and impact clouds. ApplyRayBrightness can then tint them without touching the
            // mouth, dust and burn clouds, which keep smoke.
            rayMaterial = new Material(smoke); rayMaterial.name = "Brighter_white_heat_volume";
            foreach (var cloud in new[] { body, outer, impact })
            {
                cloud.GetComponent<ParticleSystemRenderer>().sharedMaterial = rayMaterial;
            }
            ApplyRayBrightness();
            var lightObject = new GameObject("Mouth_white_core_light"); lightObject.transform.SetParent(head, false);
            glow = lightObject.AddComponent<Light>(); glow.type = LightType.Point; glow.color = new Color(1f, .98f, .92f); glow.shadows = LightShadows.None; glow.range = 12; glow.intensity = 0;
            // The collider is removed at once so the visual sphere never takes part in physics.
            // The sphere gets its own material copy so Drive can fade its alpha separately from
            // coreMat.
            var coreSphere = GameObject.CreatePrimitive(PrimitiveType.Sphere); UnityEngine.Object.DestroyImmediate(coreSphere.GetComponent<Collider>()); mouthCore = coreSphere.transform; mouthCore.SetParent(head, false); mouthMat = new Material(coreMat);
            coreSphere.GetComponent<MeshRenderer>().sharedMaterial = mouthMat; coreSphere.name = "White_hot_oral_core";
        }

        private void ApplyRayBrightness()
        {
            // The brightness is clamped to 1..1.5 and written into the alpha of both beam
            // materials; the default of 1.3 passes through unchanged.
            float tint = Mathf.Clamp(rayBrightness, 1f, 1.5f);
            coreMat.color = new Color(1f, 1f, 1f, tint);
            rayMaterial.color = new Color(1f, 1f, 1f, tint);
        }

        private ParticleSystem MakeCloud(string name, int budget)
        {
            // The new system is stopped and cleared so it is empty and idle while its modules are
            // configured below.
            var go = new GameObject(name); go.transform.SetParent(transform, false); var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // World simulation space leaves particles where they were emitted when the head moves.
            // AlwaysSimulate keeps them aging even when off-screen.
            var main = ps.main; main.loop = true; main.playOnAwake = false; main.maxParticles = budget; main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0; main.startLifetime = 2f; main.startSize = 3; main.gravityModifier = 0;
            // With emission and shape disabled, particles appear only through explicit Emit calls.
            var emission = ps.emission; emission.enabled = false; var shape = ps.shape; shape.enabled = false;
            // Alpha rises from 0 to full in the first 7% of a particle's life, eases to 0.75 by
            // 45%, then fades out, while the color drifts from white to a cool grey.
            var color = ps.colorOverLifetime; color.enabled = true; var fade = new Gradient(); fade.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(new Color(.72f, .75f, .77f), 1) }, new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .07f), new GradientAlphaKey(.75f, .45f), new GradientAlphaKey(0, 1) }); color.color = fade;
            // Each particle grows from 0.45 to 1.65 times its start size over its life.
            var size = ps.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1, new AnimationCurve(new Keyframe(0, .45f), new Keyframe(.3f, 1), new Keyframe(1, 1.65f)));
            var noise = ps.noise; noise.enabled = true; noise.strength = 1.9f; noise.frequency = .24f; noise.scrollSpeed = 1.8f; noise.octaveCount = 2; noise.quality = ParticleSystemNoiseQuality.Medium;
            var renderer = go.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = smoke; renderer.renderMode = ParticleSystemRenderMode.Billboard; renderer.sortingFudge = .2f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            ps.Play(); return ps;
        }

        /// <summary>
        /// Builds a 128x128 soft cloud sprite whose edge and density are broken up by two scales of
        /// Perlin noise.
        /// </summary>
        internal static Texture2D MakePuff()
        {
            const int size = 128;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                // Pixel centres are mapped onto -1..1. For example, x = 0 gives u = (0.5/128)*2-1
                // ≈ -0.992.
                float u = ((x + .5f) / size) * 2f - 1f, v = ((y + .5f) / size) * 2f - 1f;
                float coarse = Mathf.PerlinNoise(u * 4.1f + 13, v * 4.1f + 41), fine = Mathf.PerlinNoise(u * 13 + 71, v * 13 + 21);
                float radius = Mathf.Sqrt(u * u + v * v);
                // A radial falloff is shifted by coarse noise and steepened by 3.4. At radius 0.8
                // with coarse 0.5 it gives (1-0.8)*3.4 = 0.68.
                float cloud = Mathf.Clamp01((1f - radius - (coarse - .5f) * .28f) * 3.4f);
                // The smoothstep c*c*(3-2c) softens the edge, so 0.68 becomes 0.4624*1.64 ≈ 0.758,
                // which is then thinned by both noise layers.
                float alpha = cloud * cloud * (3f - 2f * cloud) * (.45f + .55f * coarse) * (.72f + .28f * fine);
                // Tone is brighter toward negative u and positive v, giving the puff a fixed
                // shading gradient, plus slight fine-noise variation.
                float tone = .72f + .28f * Mathf.Clamp01((-.35f * u + .6f * v + 1f) * .6f) + .1f * (fine - .5f);
                pixels[y * size + x] = new Color(tone, tone * .995f, tone * .98f, alpha * .74f);
            }
            texture.SetPixels(pixels); texture.Apply(); texture.wrapMode = TextureWrapMode.Clamp; return texture;
        }

        /// <summary>
        /// Tick runs with Time.fixedDeltaTime, so the emission rates come out right when Drive is
        /// called once per fixed step.
        /// </summary>
        public void Drive(float time, Vector3 mouthPosition, Vector3 direction, float distance, bool collision, Vector3 impactPoint, float worldScale)
        {
            // residualLocal keeps the mouth point in head space so Update can keep following the
            // head after Finish.
            clock = time; origin = mouthPosition; axis = direction.normalized; length = distance; hit = impactPoint; scale = worldScale; hasHit = collision; residualLocal = head.InverseTransformPoint(origin);
            // charge eases from 0 to 1 between time 0 and WhiteHeatStart. InverseLerp clamps, so
            // it stays at 1 after that.
            charge = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0, ShodaiCreature.WhiteHeatStart, time));
            // strength is the product of a rise between WhiteHeatStart and 14.32 and a fall
            // between WhiteHeatEnd and WhiteHeatEmissionEnd. It is non-zero only while both
            // factors are.
            strength = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(ShodaiCreature.WhiteHeatStart, 14.32f, time)) * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(ShodaiCreature.WhiteHeatEnd, ShodaiCreature.WhiteHeatEmissionEnd, time)));
            // The light sits 0.6 units behind the mouth along the axis. Its intensity is
            // multiplied down to zero between time 45 and 50.
            glow.transform.position = origin - axis * .6f; glow.range = scale * 2f; glow.intensity = (charge * 1.3f + strength * 2f) * (1 - Mathf.InverseLerp(45, 50, time));
            // The sphere is a child of the head, so dividing by the head's lossyScale.x gives a
            // world diameter of scale*0.4*charge. The Max guards against dividing by zero.
            mouthCore.position = origin - axis * scale * .1f; mouthCore.localScale = Vector3.one * (scale * .4f * charge * (1 - Mathf.InverseLerp(45, 48, time))) / Mathf.Max(.001f, head.lossyScale.x);
            // The sphere's alpha eases up to 0.9 between WhiteHeatWarmup and WhiteHeatStart and
            // vanishes between time 45 and 48.
            mouthMat.color = new Color(1f, .99f, .94f, Mathf.SmoothStep(0, .9f, Mathf.InverseLerp(ShodaiCreature.WhiteHeatWarmup, ShodaiCreature.WhiteHeatStart, time)) * (1 - Mathf.InverseLerp(45, 48, time)));
            Tick(Time.fixedDeltaTime);
        }

        private void Tick(float dt)
        {
            // Builds a frame perpendicular to the beam. When the axis is nearly vertical, the
            // cross product with up is too short, so right is used instead.
            var side = Vector3.Cross(axis, Vector3.up); if (side.sqrMagnitude < .01f) side = Vector3.Cross(axis, Vector3.right); side.Normalize(); var up = Vector3.Cross(side, axis).normalized;
            // The beam front advances 350 units per second after WhiteHeatStart, capped at the
            // beam length. For example, 0.2 s after the start, visible = 70.
            float visible = Mathf.Min(length, Mathf.Max(0, clock - ShodaiCreature.WhiteHeatStart) * 350f);
            for (int i = 0; i < 3; i++)
            {
                // When strength or visible length is negligible, the filaments are hidden and
                // their meshes are left as they were.
                coreRenderers[i].enabled = strength > .005f && visible > .1f;
                if (!coreRenderers[i].enabled) continue;
                for (int ring = 0; ring <= Rings; ring++)
                {
                    // age is the moment the front passed distance d, so noise sampled by age makes
                    // shapes travel outward. The radius grows with distance, reaching
                    // scale*(0.075+0.025*18)*strength = 0.525*scale*strength from d = 18*scale
                    // onward.
                    float d = ring / (float)Rings * visible; float age = clock - d / 350f; float phase = d * .13f - clock * 16f; float waist = scale * (.075f + .025f * Mathf.Min(d / scale, 18)) * strength;
                    // The centreline wanders by 18% to 83% of the radius. The i terms shift the
                    // noise and phases so the three filaments twist apart.
                    float offset = waist * (.18f + Mathf.PerlinNoise(d * .19f + i * 7, age * 3.2f) * .65f);
                    Vector3 center = origin + axis * d + side * Mathf.Sin(phase * .47f + i * 2.1f) * offset + up * Mathf.Cos(phase * .61f + i * 1.7f) * offset;
                    for (int sd = 0; sd <= Sides; sd++)
                    {
                        float angle = sd * Mathf.PI * 2f / Sides;
                        // Three- and five-lobed sine terms plus noise make each cross-section
                        // irregular rather than round.
                        float warp = .62f + .24f * Mathf.Sin(angle * 3 + phase + i) + .18f * Mathf.Sin(angle * 5 - phase * .74f);
                        warp *= .7f + .6f * Mathf.PerlinNoise(d * .27f + i * 13, age * 5.1f + sd * .21f);
                        int v = ring * (Sides + 1) + sd; vertices[v] = center + (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * waist * warp;
                        // Fade-out starts past ring 88 and reaches 0 at ring 100 (for example,
                        // (1-0.95)*9 = 0.45). The second factor dims the rings nearest the mouth,
                        // and alpha pulses between 0.12 and 0.32 times vivid*strength.
                        float vivid = Mathf.Clamp01((1 - ring / (float)Rings) * 9) * Mathf.Clamp01(d / (scale * .08f) + .18f); colors[v] = new Color(1, .99f, .95f, vivid * strength * (.22f + .1f * Mathf.Sin(phase * .7f + angle)));
                    }
                }
                // Bounds are recalculated because the vertices move every tick; stale bounds could
                // cull a visible beam.
                cores[i].vertices = vertices; cores[i].colors = colors; cores[i].RecalculateBounds();
            }

            // Before WhiteHeatStart the rate climbs from 8 to 95 per second with charge.
            // Afterwards it is strength*25 plus 18 that fades out between time 47 and 54.
            float mouthSteamRate = clock < ShodaiCreature.WhiteHeatStart ? Mathf.Lerp(8, 95, charge) : strength * 25f + (1 - Mathf.InverseLerp(47, 54, clock)) * 18;
            // The rate accumulates per step. At 95 per second and dt 0.02 the step adds 1.9, so
            // one particle is emitted and 0.9 carries over.
            emitMouth += dt * Mathf.Max(0, mouthSteamRate); while (emitMouth >= 1) { emitMouth -= 1; Emit(mouth, origin + side * UnityEngine.Random.Range(-.3f, .3f), axis * UnityEngine.Random.Range(1.5f, 6) * Mathf.Lerp(1, 2, charge) + up * .6f, scale * Mathf.Lerp(.09f, .38f, charge), UnityEngine.Random.Range(1.2f, 2.8f), new Color(.8f, .81f, .8f, Mathf.Lerp(.16f, .68f, charge))); }
            if (strength > .005f && visible > 0)
            {
                // peakSpan is roughly the time a body particle needs to cross the beam at about
                // 350 units per second, clamped to 0.08..28.6 s.
                float cappedLength = Mathf.Min(visible, ShodaiCreature.WhiteHeatRange), peakSpan = Mathf.Clamp(cappedLength / 350f, .08f, 28.6f);
                // Shorter beams emit faster. For peakSpan 0.08 the body rate would be 1450/0.23 ≈
                // 6304, so the 370 cap applies; for peakSpan 10 it is 1450/10.15 ≈ 143.
                float bodyRate = Mathf.Min(370f, 1450f / (peakSpan + .15f)), outerRate = Mathf.Min(140f, 750f / (peakSpan + .9f));
                emitBody += dt * bodyRate * strength; emitOuter += dt * outerRate * strength;
                while (emitBody >= 1)
                {
                    // Body puffs start in a disc of radius 0.13*scale around the mouth, across the
                    // beam.
                    emitBody -= 1; float r = scale * .13f; var o = UnityEngine.Random.insideUnitCircle * r; Vector3 position = origin + side * o.x + up * o.y;
                    Emit(body, position, axis * UnityEngine.Random.Range(290, 380) + side * UnityEngine.Random.Range(-5, 5) + up * UnityEngine.Random.Range(-4, 7), Mathf.Max(10f, scale * UnityEngine.Random.Range(.55f, 1.0f)), peakSpan * UnityEngine.Random.Range(.85f, 1.0f), new Color(.98f, .98f, .95f, .82f * strength));
                }
                // Outer vapor spawns anywhere along the visible length. Its spread widens with
                // distance up to 28 scale units, and its size scales with that spread.
                while (emitOuter >= 1) { emitOuter -= 1; float d = UnityEngine.Random.Range(0, visible), w = scale * (.25f + Mathf.Min(d / scale, 28) * .035f); var o = UnityEngine.Random.insideUnitCircle * w; Emit(outer, origin + axis * d + side * o.x + up * o.y, axis * UnityEngine.Random.Range(85, 180) + side * UnityEngine.Random.Range(-10, 10) + up * UnityEngine.Random.Range(1, 9), w * UnityEngine.Random.Range(1.6f, 2.8f), UnityEngine.Random.Range(.5f, 1.6f), new Color(.91f, .93f, .94f, .25f * strength)); }
                // Impact steam starts only once the front is within 0.5 of the contact distance.
                if (hasHit && visible >= length - .5f)
                {
                    emitImpact += dt * 110 * strength;
                    while (emitImpact >= 1) { emitImpact -= 1; Vector3 velocity = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(5, 22) - axis * 8 + Vector3.up * 5; Emit(impact, hit - axis * .7f, velocity, scale * UnityEngine.Random.Range(.55f, 1.4f), UnityEngine.Random.Range(1.3f, 3), new Color(.96f, .97f, .95f, .74f)); }
                    float groundY = float.NegativeInfinity;
                    // Looks for ground straight below the hit point and keeps the highest
                    // upward-facing surface that belongs to no Unit and has no rigidbody or a
                    // kinematic one.
                    foreach (var h in Physics.RaycastAll(hit + Vector3.up, Vector3.down, scale * 2, ~0, QueryTriggerInteraction.Ignore))
                        if (h.normal.y > .5f && h.collider.GetComponentInParent<Unit>() == null && (h.rigidbody == null || h.rigidbody.isKinematic)) groundY = Mathf.Max(groundY, h.point.y);
                    if (!float.IsNegativeInfinity(groundY))
                    {
                        emitDust += dt * 30; while (emitDust >= 1) { emitDust -= 1; Emit(dust, new Vector3(hit.x, groundY + .25f, hit.z), UnityEngine.Random.insideUnitSphere * 5 + Vector3.up * 2, scale * .7f, 2.4f, new Color(.55f, .54f, .5f, .27f)); }
                    }
                }
            }
            // Runs whenever there is a hit, even at zero strength, so drifting body and outer
            // puffs never pass the contact point.
            if (hasHit) { ClipAtContact(body); ClipAtContact(outer); }
        }

        /// <summary>
        /// Plays a small steam, ember and soot burst at a unit's contact point, at most once per
        /// unit every 0.24 s.
        /// </summary>
        public void TargetHeatFeedback(Unit unit, Vector3 contact)
        {
            if (unit == null) return;
            float quietUntil;
            int id = unit.GetInstanceID();
            if (targetFeedbackAt.TryGetValue(id, out quietUntil) && Time.time < quietUntil) return;
            targetFeedbackAt[id] = Time.time + .24f;
            for (int count = 0; count < 3; count++) Emit(impact, contact, UnityEngine.Random.insideUnitSphere * 2 + Vector3.up * 3, UnityEngine.Random.Range(1.1f, 2.4f), UnityEngine.Random.Range(.5f, .9f), new Color(.92f, .94f, .92f, .4f));
            for (int ember = 0; ember < 2; ember++) Emit(burn, contact, UnityEngine.Random.insideUnitSphere + Vector3.up * 1.8f, UnityEngine.Random.Range(.18f, .4f), .6f, new Color(.84f, .54f, .25f, .6f));
            Emit(burn, contact, Vector3.up * 1.2f, .7f, .7f, new Color(.23f, .21f, .19f, .36f));
        }

        private void ClipAtContact(ParticleSystem ps)
        {
            int count = ps.GetParticles(clipBuffer); bool changed = false;
            // A particle whose projection on the axis lies more than 0.7 beyond the contact
            // distance is given zero remaining life, which removes it.
            for (int i = 0; i < count; i++) if (Vector3.Dot(clipBuffer[i].position - origin, axis) > length + .7f) { clipBuffer[i].remainingLifetime = 0f; changed = true; }
            // Write-back happens only when something was clipped.
            if (changed) ps.SetParticles(clipBuffer, count);
        }

        /// <summary>
        /// Emits one particle with the given start values plus a random spin and spin speed.
        /// </summary>
        private void Emit(ParticleSystem ps, Vector3 position, Vector3 velocity, float size, float lifetime, Color color)
        {
            ps.Emit(new ParticleSystem.EmitParams { position = position, velocity = velocity, startSize = size, startLifetime = lifetime, startColor = color, rotation = UnityEngine.Random.Range(0, 360), angularVelocity = UnityEngine.Random.Range(-75, 75) }, 1);
        }

        public void Finish()
        {
            // Setting ending to 0 starts the fade timer in Update. With strength at 0, the later
            // Ticks keep the filaments hidden and emit no body, outer or impact particles.
            ending = 0; strength = 0; foreach (var r in coreRenderers) r.enabled = false;
            foreach (var ps in new[] { mouth, body, outer, impact, dust, burn })
            {
                // Remaining lifetimes are capped at 6 s, so these particles expire before Update
                // destroys the object at 8 s.
                int count = ps.GetParticles(clipBuffer); for (int i = 0; i < count; i++) clipBuffer[i].remainingLifetime = Mathf.Min(clipBuffer[i].remainingLifetime, 6); ps.SetParticles(clipBuffer, count);
            }
        }

        private void Update()
        {
            // The object is destroyed as soon as ShodaiCreature.Battle is false, whether or not
            // Finish ran.
            if (!ShodaiCreature.Battle) { UnityEngine.Object.Destroy(gameObject); return; }
            // Until Finish sets ending, Update does nothing and Drive alone advances the effect.
            if (ending < 0) return; ending += Time.deltaTime; clock += Time.deltaTime;
            // For two seconds the mouth point follows the head through residualLocal. The null
            // check skips this once the head is gone.
            if (ending < 2 && head != null) { origin = head.TransformPoint(residualLocal); Tick(Time.deltaTime); }
            if (ending > 8) UnityEngine.Object.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The light and sphere are parented to the head, not this object, so they must be
            // destroyed explicitly. The materials, meshes and texture made at runtime are freed
            // here too.
            if (glow != null) UnityEngine.Object.Destroy(glow.gameObject);
            if (mouthCore != null) UnityEngine.Object.Destroy(mouthCore.gameObject);
            if (mouthMat != null) UnityEngine.Object.Destroy(mouthMat);
            foreach (var m in cores) if (m != null) UnityEngine.Object.Destroy(m);
            if (smoke != null) UnityEngine.Object.Destroy(smoke);
            if (coreMat != null) UnityEngine.Object.Destroy(coreMat);
            if (rayMaterial != null) UnityEngine.Object.Destroy(rayMaterial);
            if (puff != null) UnityEngine.Object.Destroy(puff);
        }
    }
}
