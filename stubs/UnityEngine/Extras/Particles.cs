// Stand-in for the Unity engine: particle systems (settings stored; emitted particles age and move) and gradients.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity particle systems and gradients. Each ParticleSystem keeps its settings in one
    /// Settings object, which the module structs read and write through, and it adds itself to a
    /// static list when added. Particles arrive only through Emit or SetParticles. The static Tick,
    /// when called, ages, accelerates, limits and moves them, and drops expired ones. Gradient
    /// evaluation finds the keys around a time and blends between them, or takes the later key in
    /// Fixed mode.
    /// </summary>
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum GradientMode { Blend, Fixed }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] ck = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        GradientAlphaKey[] ak = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])ck.Clone(); set { ck = (GradientColorKey[])value.Clone(); Array.Sort(ck, (a, b) => a.time.CompareTo(b.time)); } }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])ak.Clone(); set { ak = (GradientAlphaKey[])value.Clone(); Array.Sort(ak, (a, b) => a.time.CompareTo(b.time)); } }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float time)
        {
            float r = 1, g = 1, b = 1, a = 1;
            Key(ck.Length, i => ck[i].time, time, out int i0, out int i1, out float f);
            if (ck.Length > 0) { Color c0 = ck[i0].color, c1 = ck[i1].color; r = c0.r + (c1.r - c0.r) * f; g = c0.g + (c1.g - c0.g) * f; b = c0.b + (c1.b - c0.b) * f; }
            Key(ak.Length, i => ak[i].time, time, out i0, out i1, out f);
            if (ak.Length > 0) a = ak[i0].alpha + (ak[i1].alpha - ak[i0].alpha) * f;
            return new Color(r, g, b, a);
        }
        void Key(int n, Func<int, float> t, float x, out int i0, out int i1, out float f)
        {
            i0 = i1 = 0; f = 0;
            if (n == 0 || x <= t(0)) return;
            i0 = i1 = n - 1; if (x >= t(n - 1)) return;
            for (int i = 0; i < n - 1; i++) if (x < t(i + 1)) { i0 = i; i1 = i + 1; break; }
            f = mode == GradientMode.Fixed ? 1 : (x - t(i0)) / Mathf.Max(t(i1) - t(i0), 1e-6f);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float sortingFudge { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        internal static readonly List<ParticleSystem> all = new List<ParticleSystem>();
        internal sealed class Settings
        {
            public bool loop = true, playOnAwake = true; public int maxParticles = 1000;
            public ParticleSystemCullingMode culling; public ParticleSystemSimulationSpace space;
            public MinMaxCurve gravity = 0f, lifetime = 5f, size = 1f, speed = 5f, sizeOverLifetime = 1f, noiseStrength = 1f, noiseScroll = 0f, limit = 1f;
            public MinMaxGradient startColor = Color.white, colorOverLifetime = Color.white;
            public float duration = 5f, noiseFrequency = 0.5f, dampen;
            public int octaves = 1; public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;
            public bool emission = true, shape = true, color, sizeOn, noise, limitOn;
            public Settings Copy() => (Settings)MemberwiseClone();
        }
        internal Settings s = new Settings();
        List<Particle> parts = new List<Particle>();
        bool playing;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public bool isPlaying => playing;
        public bool isEmitting => playing;
        public bool isStopped => !playing && parts.Count == 0;
        public bool IsAlive() => playing || parts.Count > 0;
        public int particleCount => parts.Count;

        public void Play() => Play(true);
        /// <summary>
        /// Only sets the playing flag. Nothing here emits particles over time or stops emitting
        /// after the duration, whereas Unity emits at the emission rate and stops a non-looping
        /// system once its duration ends.
        /// </summary>
        public void Play(bool withChildren) { foreach (var p in Systems(withChildren)) p.playing = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Systems(withChildren)) { p.playing = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.parts.Clear(); }
        }
        public void Clear(bool withChildren = true) { foreach (var p in Systems(withChildren)) p.parts.Clear(); }
        ParticleSystem[] Systems(bool children) => children ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) Emit(new EmitParams(), 1);
        }
        /// <summary>
        /// Start values come from the constants only, and each particle flies in a uniformly random
        /// direction. This ignores the shape module and any start curves, whereas Unity samples the
        /// curves and places and aims particles by the shape module.
        /// </summary>
        public void Emit(EmitParams p, int count)
        {
            for (int i = 0; i < count && parts.Count < s.maxParticles; i++)
            {
                float life = p.lifeSet ? p.startLifetime : s.lifetime.constant;
                parts.Add(new Particle
                {
                    position = p.posSet ? p.position : s.space == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    velocity = p.velSet ? p.velocity : Random.onUnitSphere * s.speed.constant,
                    startLifetime = life, remainingLifetime = life,
                    startSize = p.sizeSet ? p.startSize : s.size.constant,
                    startColor = p.colorSet ? p.startColor : (Color32)s.startColor.color,
                    rotation = p.rotation, angularVelocity = p.angularVelocity,
                });
            }
        }
        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, parts.Count); parts.CopyTo(0, particles, 0, n); return n;
        }
        public void SetParticles(Particle[] particles, int size)
        {
            parts.Clear(); for (int i = 0; i < Math.Min(size, particles.Length); i++) parts.Add(particles[i]);
        }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);

        internal override void OnComponentAdded()
        {
            all.Add(this); playing = s.playOnAwake;
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }
        internal override void OnCloned(Func<Object, Object> remap) { s = s.Copy(); parts = new List<Particle>(parts); }

        // Each frame particles age, fall by the gravity modifier, are held to the velocity limit and move.
        internal static void Tick()
        {
            all.RemoveAll(p => p == null);
            float dt = Time.deltaTime;
            foreach (var ps in all)
            {
                if (ps.parts.Count == 0 || !ps.gameObject.activeInHierarchy) continue;
                var g = Physics.gravity * ps.s.gravity.constant;
                // Color, size and noise settings are stored but never applied here, unlike Unity,
                // which applies those modules while it simulates.
                for (int i = ps.parts.Count - 1; i >= 0; i--)
                {
                    var p = ps.parts[i];
                    p.remainingLifetime -= dt;
                    if (p.remainingLifetime <= 0) { ps.parts.RemoveAt(i); continue; }
                    p.velocity += g * dt;
                    if (ps.s.limitOn) { float sp = p.velocity.magnitude, lim = ps.s.limit.constant; if (sp > lim) p.velocity *= (sp - (sp - lim) * ps.s.dampen) / sp; }
                    p.position += p.velocity * dt; p.rotation += p.angularVelocity * dt;
                    ps.parts[i] = p;
                }
            }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public float angularVelocity { get; set; }
        }

        public struct EmitParams
        {
            internal bool posSet, velSet, lifeSet, sizeSet, colorSet;
            Vector3 pos, vel; float life, size; Color32 col;
            public Vector3 position { get => pos; set { pos = value; posSet = true; } }
            public Vector3 velocity { get => vel; set { vel = value; velSet = true; } }
            public float startLifetime { get => life; set { life = value; lifeSet = true; } }
            public float startSize { get => size; set { size = value; sizeSet = true; } }
            public Color32 startColor { get => col; set { col = value; colorSet = true; } }
            public float rotation { get; set; }
            public float angularVelocity { get; set; }
        }

        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public MinMaxCurve(float constant) { this.constant = constant; curveMultiplier = 0; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = multiplier; curveMultiplier = multiplier; this.curve = curve; }
            public float Evaluate(float time) => curve != null ? curve.Evaluate(time) * curveMultiplier : constant;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public Gradient gradient { get; set; }
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public Color Evaluate(float time) => gradient != null ? gradient.Evaluate(time) : color;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            readonly ParticleSystem ps; internal MainModule(ParticleSystem p) { ps = p; }
            public bool loop { get => ps.s.loop; set => ps.s.loop = value; }
            public bool playOnAwake { get => ps.s.playOnAwake; set => ps.s.playOnAwake = value; }
            public float duration { get => ps.s.duration; set => ps.s.duration = value; }
            public int maxParticles { get => ps.s.maxParticles; set => ps.s.maxParticles = value; }
            public ParticleSystemCullingMode cullingMode { get => ps.s.culling; set => ps.s.culling = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.s.space; set => ps.s.space = value; }
            public MinMaxCurve gravityModifier { get => ps.s.gravity; set => ps.s.gravity = value; }
            public MinMaxCurve startLifetime { get => ps.s.lifetime; set => ps.s.lifetime = value; }
            public MinMaxCurve startSize { get => ps.s.size; set => ps.s.size = value; }
            public MinMaxCurve startSpeed { get => ps.s.speed; set => ps.s.speed = value; }
            public MinMaxGradient startColor { get => ps.s.startColor; set => ps.s.startColor = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem ps; internal EmissionModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.s.emission; set => ps.s.emission = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem ps; internal ShapeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.s.shape; set => ps.s.shape = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps; internal ColorOverLifetimeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.s.color; set => ps.s.color = value; }
            public MinMaxGradient color { get => ps.s.colorOverLifetime; set => ps.s.colorOverLifetime = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps; internal SizeOverLifetimeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.s.sizeOn; set => ps.s.sizeOn = value; }
            public MinMaxCurve size { get => ps.s.sizeOverLifetime; set => ps.s.sizeOverLifetime = value; }
        }
        public struct NoiseModule
        {
            readonly ParticleSystem ps; internal NoiseModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.s.noise; set => ps.s.noise = value; }
            public MinMaxCurve strength { get => ps.s.noiseStrength; set => ps.s.noiseStrength = value; }
            public float frequency { get => ps.s.noiseFrequency; set => ps.s.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => ps.s.noiseScroll; set => ps.s.noiseScroll = value; }
            public int octaveCount { get => ps.s.octaves; set => ps.s.octaves = value; }
            public ParticleSystemNoiseQuality quality { get => ps.s.quality; set => ps.s.quality = value; }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem ps; internal LimitVelocityOverLifetimeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.s.limitOn; set => ps.s.limitOn = value; }
            public MinMaxCurve limit { get => ps.s.limit; set => ps.s.limit = value; }
            public float dampen { get => ps.s.dampen; set => ps.s.dampen = value; }
        }
    }
}
