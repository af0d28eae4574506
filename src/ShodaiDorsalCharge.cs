using System.Collections.Generic;
using UnityEngine;

namespace BraneVio.ValdaLor
{
    /// <summary>
    /// Lights the dorsal plates on the white-heat clock through an overlay that shares the Dorsal
    /// skinned mesh and bones, so the original renderer, material and mesh are never touched.
    /// Each creature owns its energy texture: columns follow the plates' u from the tail tip (0)
    /// to the neck (1) and carry the level in alpha; rows are grey-white tonal layers.
    /// </summary>
    public sealed class ShodaiDorsalCharge : MonoBehaviour
    {
        private const int Width = 32, Height = 8;
        private const float FadeEnd = 55f, AbortSeconds = 3f;
        private float[] plates;
        private Color[] tones, pixels;
        private Material material;
        private float clock, abortTime = -1f;
        private bool ending;
        public SkinnedMeshRenderer Overlay { get; private set; }
        public Texture2D EnergyTexture { get; private set; }
        public int PlateCount { get { return plates == null ? 0 : plates.Length; } }
        public float TailLevel { get; private set; }
        public float BackLevel { get; private set; }
        public float NeckLevel { get; private set; }
        public float PeakLevel { get; private set; }
        public bool Active { get; private set; }

        /// <summary>
        /// A plate at position p (0 tail tip, 1 neck) starts at 6 + 5.5p s and eases to full at
        /// ignition (14 s), so the tail leads and the neck follows; all hold until the emission end
        /// (47.5 s) and ease out by 55 s. The steepest slope is 0.6 per second.
        /// </summary>
        public static float LevelAt(float time, float position)
        {
            float onset = ShodaiCreature.WhiteHeatWarmup + 5.5f * Mathf.Clamp01(position);
            return Mathf.SmoothStep(0, 1, Mathf.InverseLerp(onset, ShodaiCreature.WhiteHeatStart, time)) *
                (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(ShodaiCreature.WhiteHeatEmissionEnd, FadeEnd, time)));
        }

        public void Initialize(GameObject visual)
        {
            if (Overlay != null) return;
            SkinnedMeshRenderer dorsal = null;
            foreach (var renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)) if (renderer.name == "Dorsal") { dorsal = renderer; break; }
            plates = Plates(dorsal.sharedMesh.vertices);
            tones = new Color[Width * Height]; pixels = new Color[tones.Length];
            for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++)
            {
                // Four layers from grey to cold white, shifted every eight columns.
                float tone = .7f + .14f * ((y + x / 8) % 4) / 3f;
                tones[y * Width + x] = new Color(tone, tone * 1.015f, tone * 1.035f, .85f);
            }
            EnergyTexture = new Texture2D(Width, Height, TextureFormat.RGBA32, false); EnergyTexture.name = "Dorsal_Charge_Energy"; EnergyTexture.wrapMode = TextureWrapMode.Clamp;
            material = new Material(Shader.Find("Sprites/Default")); material.name = "Dorsal_Charge_Glow"; material.mainTexture = EnergyTexture; material.renderQueue = 3000;
            // The overlay sits at the Dorsal renderer's frame and starts off; it has no colliders.
            var go = new GameObject("Dorsal_Charge_Overlay"); go.SetActive(false); go.transform.SetParent(dorsal.transform, false);
            Overlay = go.AddComponent<SkinnedMeshRenderer>(); Overlay.sharedMesh = dorsal.sharedMesh; Overlay.bones = dorsal.bones; Overlay.rootBone = dorsal.bones[0];
            Overlay.updateWhenOffscreen = true; Overlay.sharedMaterial = material;
            Overlay.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; Overlay.receiveShadows = false;
            Refresh();
        }

        /// <summary>
        /// Plates are the connected pieces of the mesh: every three vertices form a triangle, and
        /// triangles join where they share a vertex position. Each plate's place along the spine is
        /// the arc length of a nearest-neighbour chain of plate centres from the rearmost one.
        /// </summary>
        private static float[] Plates(Vector3[] vertices)
        {
            var parent = new int[vertices.Length]; var seen = new Dictionary<(float, float, float), int>();
            for (int i = 0; i < vertices.Length; i++)
            {
                parent[i] = i; var key = (vertices[i].x, vertices[i].y, vertices[i].z);
                if (i % 3 != 0) parent[Root(parent, i)] = Root(parent, i - 1);
                if (seen.TryGetValue(key, out int other)) parent[Root(parent, i)] = Root(parent, other); else seen.Add(key, i);
            }
            var index = new Dictionary<int, int>(); var sums = new List<Vector3>(); var counts = new List<int>();
            for (int i = 0; i < vertices.Length; i++)
            {
                int root = Root(parent, i);
                if (!index.TryGetValue(root, out int plate)) { index.Add(root, plate = sums.Count); sums.Add(Vector3.zero); counts.Add(0); }
                sums[plate] += vertices[i]; counts[plate]++;
            }
            int n = sums.Count, current = 0; var centres = new Vector3[n]; var position = new float[n]; var done = new bool[n];
            for (int p = 0; p < n; p++) { centres[p] = sums[p] / counts[p]; if (centres[p].z < centres[current].z) current = p; }
            float length = 0; done[current] = true;
            for (int step = 1; step < n; step++)
            {
                int next = -1;
                for (int p = 0; p < n; p++) if (!done[p] && (next < 0 || (centres[p] - centres[current]).sqrMagnitude < (centres[next] - centres[current]).sqrMagnitude)) next = p;
                length += Vector3.Distance(centres[current], centres[next]); position[next] = length; done[next] = true; current = next;
            }
            for (int p = 0; p < n; p++) position[p] /= Mathf.Max(length, 1e-4f);
            return position;
        }

        private static int Root(int[] parent, int i)
        {
            while (parent[i] != i) i = parent[i] = parent[parent[i]];
            return i;
        }

        public void StartCharge()
        {
            Active = true; ending = false; abortTime = -1f; clock = 0;
            Overlay.gameObject.SetActive(true); Refresh();
        }

        public void Drive(float whiteHeatTime) { if (!Active) return; clock = whiteHeatTime; Refresh(); }

        /// <summary>At the natural end the residual glow keeps fading on its own clock.</summary>
        public void EndCharge() { if (Active && abortTime < 0) ending = true; }

        /// <summary>An interrupted charge fades from its current glow over three seconds.</summary>
        public void Abort() { if (Active && abortTime < 0) { abortTime = 0; ending = false; } }

        private void Update()
        {
            if (!Active || (!ending && abortTime < 0)) return;
            if (ending) clock += Time.deltaTime; else abortTime += Time.deltaTime;
            if (clock >= FadeEnd || abortTime >= AbortSeconds)
            {
                Active = ending = false; abortTime = -1f; TailLevel = BackLevel = NeckLevel = PeakLevel = 0;
                Overlay.gameObject.SetActive(false);
            }
            else Refresh();
        }

        /// <summary>
        /// Tail, back and neck levels are the mean over the plates in each third of the spine; the
        /// peak is the brightest plate.
        /// </summary>
        private void Refresh()
        {
            float fade = abortTime < 0 ? 1 : 1 - Mathf.SmoothStep(0, 1, abortTime / AbortSeconds), peak = 0;
            var sum = new float[3]; var count = new int[3];
            foreach (float position in plates)
            {
                float level = LevelAt(clock, position) * fade; int third = Mathf.Clamp((int)(position * 3), 0, 2);
                sum[third] += level; count[third]++; peak = Mathf.Max(peak, level);
            }
            TailLevel = sum[0] / Mathf.Max(1, count[0]); BackLevel = sum[1] / Mathf.Max(1, count[1]); NeckLevel = sum[2] / Mathf.Max(1, count[2]); PeakLevel = peak;
            for (int x = 0; x < Width; x++)
            {
                float level = LevelAt(clock, x / (Width - 1f)) * fade;
                for (int y = 0; y < Height; y++) { var c = tones[y * Width + x]; pixels[y * Width + x] = new Color(c.r, c.g, c.b, c.a * level); }
            }
            EnergyTexture.SetPixels(pixels); EnergyTexture.Apply();
        }

        private void OnDestroy()
        {
            if (Overlay != null) Destroy(Overlay.gameObject);
            if (material != null) Destroy(material);
            if (EnergyTexture != null) Destroy(EnergyTexture);
        }
    }
}
