/*
 * Combat and audio hooks for a custom battle unit, built from Harmony patches on the game's
 * attack, damage, selection and sound methods plus self-managing MonoBehaviours. While any roar
 * source is registered through Begin and End, RoarSilence cancels attacks and damage from units on
 * other teams, and Pulse deals rate-limited energy damage to them. A static flag set around the
 * roar's own damage call lets that damage pass the same gate. ShodaiSelectionAudio sets a
 * thread-static flag during a unit-button selection so that a vocal prefix can swap the native
 * sound for its own clip. The effect components, TraitTargetLock and WhiteHeatSteamDeath, read
 * ShodaiCreature.Battle or their own timers to decide when to stop or destroy themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameMode;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace BraneVio.ValdaLor
{
    /// <summary>
    /// Static state shared by every patch below; Install must run once before Begin, End or Pulse
    /// change anything, because the prefixes are what read the sources set.
    /// </summary>
    internal static class RoarSilence
    {
        /// <summary>
        /// Creatures between Begin and End; being a set, a repeated Begin adds nothing and one End
        /// removes the creature however many Begins came first.
        /// </summary>
        static readonly HashSet<ShodaiCreature> sources = new HashSet<ShodaiCreature>();
        /// <summary>
        /// True only while Pulse calls TakeDamage, so AllowDamage lets roar damage through even
        /// when the source's own unit is silenced by a roar from the opposing team.
        /// </summary>
        static bool roarDamage;
        public static void Install()
        {
            var harmony = new Harmony("codex.branevio.roar-silence");
            var allow = new HarmonyMethod(typeof(RoarSilence), nameof(AllowAttack));
            // All seven attack entry points share one prefix that takes the patched object as a
            // Component; a false return skips the original call.
            harmony.Patch(AccessTools.Method(typeof(Unit), nameof(Unit.Attack), new[] { typeof(Vector3), typeof(Rigidbody), typeof(Vector3) }), prefix: allow);
            harmony.Patch(AccessTools.Method(typeof(WeaponHandler), nameof(WeaponHandler.Attack)), prefix: allow);
            harmony.Patch(AccessTools.Method(typeof(MeleeWeapon), nameof(MeleeWeapon.Attack)), prefix: allow);
            harmony.Patch(AccessTools.Method(typeof(RangeWeapon), nameof(RangeWeapon.Attack)), prefix: allow);
            harmony.Patch(AccessTools.Method(typeof(RangeWeaponWindUp), nameof(RangeWeaponWindUp.Fire)), prefix: allow);
            harmony.Patch(AccessTools.Method(typeof(PlayerWeaponHandler), nameof(PlayerWeaponHandler.StartSwing)), prefix: allow);
            harmony.Patch(AccessTools.Method(typeof(FpsRangeWeaponHandler), nameof(FpsRangeWeaponHandler.Shoot)), prefix: allow);
            // The damage prefix binds by argument position: __0 is the amount and __2 the
            // attacking Unit.
            harmony.Patch(AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.TakeDamage), new[] { typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) }), prefix: new HarmonyMethod(typeof(RoarSilence), nameof(AllowDamage)));
        }
        public static void Begin(ShodaiCreature source) { sources.Add(source); }
        public static void End(ShodaiCreature source)
        {
            sources.Remove(source);
            // Clearing the cooldowns once no source remains lets the next roar's first Pulse hit
            // every enemy at once instead of waiting out an old timestamp.
            if (sources.Count == 0) lastTick.Clear();
        }
        /// <summary>
        /// Returns true when at least one enabled, living source belongs to a team other than the
        /// unit's; a null unit, an empty set or no battle gives false, and destroyed sources left
        /// in the set fail the Unity null check.
        /// </summary>
        public static bool IsSilenced(Unit unit)
        {
            if (unit == null || sources.Count == 0 || !ShodaiCreature.Battle) return false;
            foreach (var source in sources)
                if (source != null && source.isActiveAndEnabled && source.Unit != null && !source.Unit.dead && source.Unit.Team != unit.Team) return true;
            return false;
        }
        static bool AllowAttack(Component __instance)
        {
            if (sources.Count == 0) return true;
            // Weapons are children of their unit; objects with no Unit parent fall back to the
            // unit that spawned their TeamHolder. If neither is found, unit stays null and the
            // attack is allowed.
            var unit = __instance.GetComponentInParent<Unit>();
            if (unit == null)
            {
                var teamHolder = __instance.GetComponentInParent<TeamHolder>();
                if (teamHolder != null && teamHolder.spawner != null) unit = teamHolder.spawner.GetComponentInParent<Unit>();
            }
            return !IsSilenced(unit);
        }
        /// <summary>
        /// Zero or negative amounts, roar damage and null attackers always pass; otherwise the hit
        /// is dropped when the attacker is silenced.
        /// </summary>
        static bool AllowDamage(float __0, Unit __2) { return __0 <= 0f || roarDamage || !IsSilenced(__2); }
        /// <summary>
        /// Fixed-time stamp of each unit's last roar hit, used as a one-second cooldown.
        /// </summary>
        static readonly Dictionary<Unit, float> lastTick = new Dictionary<Unit, float>();
        public static void Pulse(ShodaiCreature source)
        {
            // Scans every Unit in the scene on each call, so the cost grows with unit count;
            // allies and dead units are skipped.
            foreach (var unit in UnityEngine.Object.FindObjectsOfType<Unit>())
            {
                if (unit.Team == source.Unit.Team || unit.dead || unit.data == null || unit.data.Dead || unit.data.health <= 0f) continue;
                // A unit hit at fixedTime 10.0 is skipped until 10.99, so calling Pulse every
                // fixed step still lands about one hit per second.
                if (lastTick.TryGetValue(unit, out var previous) && Time.fixedTime - previous < 0.99f) continue;
                lastTick[unit] = Time.fixedTime;
                roarDamage = true;
                // Base damage 40 doubles to 80 for units AirTargets.IsFlying reports as flying;
                // the source unit is passed as attacker.
                try { unit.data.healthHandler.TakeDamage(40f * (AirTargets.IsFlying(unit) ? 2f : 1f), Vector3.zero, source.Unit, DamageType.Energy); }
                finally { roarDamage = false; }
            }
        }
    }

    /// <summary>
    /// Short-lived shockwave: three looping rings, each starting 0.24 s after the one before, grow
    /// and fade, and then the object destroys itself.
    /// </summary>
    public sealed class RoarAirWave : MonoBehaviour
    {
        /// <summary>
        /// 72 points put 5 degrees between neighbouring vertices.
        /// </summary>
        const int Segments = 72;
        readonly LineRenderer[] rings = new LineRenderer[3];
        Material material;
        float age;
        void Awake()
        {
            // One material shared by all rings and owned by this component, which destroys it in
            // OnDestroy.
            material = new Material(Shader.Find("Sprites/Default"));
            for (int n = 0; n < rings.Length; n++)
            {
                var go = new GameObject("PressureRing");
                go.transform.SetParent(transform, false);
                var line = go.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.loop = true;
                line.positionCount = Segments;
                line.sharedMaterial = material;
                line.enabled = false;
                rings[n] = line;
            }
        }
        void Update()
        {
            age += Time.deltaTime;
            for (int n = 0; n < rings.Length; n++)
            {
                // Per-ring local time; the third ring starts at age 0.48 s.
                float local = age - n * 0.24f;
                var line = rings[n];
                // Each ring shows for 2.45 s of local time, so the last one ends at 2.93 s, just
                // before the object is destroyed at 2.95 s.
                line.enabled = local >= 0f && local < 2.45f;
                if (!line.enabled) continue;
                // The radius grows 31 units per second from 0.65, e.g. 31.65 at local 1.0; alpha
                // follows a sine arch that peaks at 0.56 halfway through, at local 1.225.
                float radius = 0.65f + local * 31f;
                float alpha = 0.56f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(local / 2.45f));
                line.startColor = line.endColor = new Color(0.78f, 0.92f, 1f, alpha);
                line.widthMultiplier = 0.19f + local * 0.11f;
                for (int i = 0; i < Segments; i++)
                {
                    float angle = i * Mathf.PI * 2f / Segments;
                    // Points are in local space, and the z term moves each ring 18 units per
                    // second along the object's forward axis as it widens.
                    line.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, local * 18f));
                }
            }
            if (age >= 2.95f) Destroy(gameObject);
        }
        void OnDestroy()
        {
            if (material != null) Destroy(material);
        }
    }

    /// <summary>
    /// Swaps the sound the game plays when a unit button is selected for a custom clip, only for
    /// the plugin's blueprint and only during placement.
    /// </summary>
    public static class ShodaiSelectionAudio
    {
        /// <summary>
        /// Private game fields read by reflection; unitId and unlocked are checked in Initialize,
        /// while a null players or nativeSource only skips mixer routing.
        /// </summary>
        static readonly FieldInfo unitId = AccessTools.Field(typeof(UnitButton), "m_unitID");
        static readonly FieldInfo unlocked = AccessTools.Field(typeof(UnitButton), "m_unlocked");
        static readonly FieldInfo players = AccessTools.Field(typeof(SoundPlayer), "audioPlayers");
        static readonly FieldInfo nativeSource = AccessTools.Field(typeof(AudioPlayer), "source");
        static readonly System.Random random = new System.Random(Environment.TickCount ^ 0x033AF4D3);
        /// <summary>
        /// True only inside a SelectUnit call for the blueprint's button; ThreadStatic keeps the
        /// flag per thread.
        /// </summary>
        [ThreadStatic] static bool selecting;
        public static AudioSource Source { get; private set; }
        public static int PlayCount { get; private set; }
        public static int LastIndex { get; private set; }
        public static bool Installed { get; private set; }
        public static int SuppressedNativeVocals { get; private set; }
        static UnitBlueprint Blueprint { get { return ShodaiPlugin.Blueprint; } }
        public static void Initialize(GameObject host)
        {
            // Installed is set only after both patches succeed, so repeat calls after a success do
            // nothing.
            if (Installed) return;
            Source = host.AddComponent<AudioSource>();
            Source.playOnAwake = false;
            Source.loop = false;
            Source.spatialBlend = 0f;
            Source.volume = 0.85f;
            Source.pitch = 1f;
            Source.dopplerLevel = 0f;
            Source.priority = 64;
            LastIndex = -1;
            var harmony = new Harmony("codex.shodaigoji.selection020");
            var select = AccessTools.Method(typeof(UnitButton), nameof(UnitButton.SelectUnit), new[] { typeof(bool) });
            if (select == null || unitId == null || unlocked == null) throw new InvalidOperationException("Native selection signature unavailable.");
            // Before runs as prefix, After as postfix and Finally as finalizer, so the flag is
            // restored whether SelectUnit returns or throws. The finalizer returns the same
            // exception, so it is still thrown.
            harmony.Patch(select, Hook(nameof(Before), 0), Hook(nameof(After), 800), null, Hook(nameof(Finally), 0));
            var vocal = AccessTools.Method(typeof(SoundPlayer), "PlaySoundEffectNonAlloc", new[] { typeof(TFBGames.AudioPathData), typeof(float), typeof(Vector3), typeof(SoundEffectVariations.MaterialType), typeof(Transform), typeof(float) });
            if (vocal == null) throw new InvalidOperationException("Native vocal signature unavailable.");
            harmony.Patch(vocal, Hook(nameof(Vocal), 0));
            Installed = true;
        }
        static HarmonyMethod Hook(string name, int priority) { return new HarmonyMethod(typeof(ShodaiSelectionAudio), name) { priority = priority }; }
        /// <summary>
        /// Holds the flag's outer value so a nested selection restores it rather than clearing it;
        /// Restored stops the postfix and the finalizer from restoring twice.
        /// </summary>
        sealed class Scope { public bool Previous; public bool Restored; public void Restore() { if (Restored) return; Restored = true; selecting = Previous; } }
        static void Before(UnitButton __instance, bool __0, out Scope __state)
        {
            __state = new Scope { Previous = selecting };
            bool unlockedButton = (bool)unlocked.GetValue(__instance);
            // Selecting any unlocked button, even another unit's, cuts the clip already playing.
            if (unlockedButton) Stop();
            // Set only for an unlocked button, a true argument and a button whose unit ID matches
            // the blueprint's GUID.
            selecting = unlockedButton && __0 && Blueprint != null && (DatabaseID)unitId.GetValue(__instance) == Blueprint.Entity.GUID;
        }
        static void After(Scope __state) { if (__state != null) __state.Restore(); }
        static Exception Finally(Exception __exception, Scope __state) { if (__state != null) __state.Restore(); return __exception; }
        static bool Vocal(SoundPlayer __instance, ref AudioPlayer __result)
        {
            // When the custom clip plays, the native vocal is skipped with a null result and
            // counted; if TryPlay fails the native sound plays as usual.
            if (!selecting || !TryPlay(__instance)) return true;
            __result = null; SuppressedNativeVocals++; return false;
        }
        static bool TryPlay(SoundPlayer player)
        {
            // Outside placement, or with no clip loaded, returns false so the native vocal is
            // kept.
            if (Source == null || !IsPlacing()) return false;
            int index; var clip = Choose(out index);
            if (clip == null) return false;
            // While Source has no mixer group, it takes the group of the first native player that
            // has one, so the custom clip goes through the same group.
            if (player != null && Source.outputAudioMixerGroup == null && players != null && nativeSource != null)
            {
                var collection = players.GetValue(player) as System.Collections.IEnumerable;
                if (collection != null) foreach (var item in collection)
                {
                    var native = item as AudioPlayer; var audio = native == null ? null : nativeSource.GetValue(native) as AudioSource;
                    if (audio != null && audio.outputAudioMixerGroup != null) { Source.outputAudioMixerGroup = audio.outputAudioMixerGroup; break; }
                }
            }
            // Stopping first makes a reselection restart the clip from its beginning.
            Source.Stop(); Source.clip = clip; Source.Play(); LastIndex = index; PlayCount++;
            return true;
        }
        static AudioClip Choose(out int index)
        {
            // Always index 0 and the roar's blocked clip, which may be null before loading;
            // TryPlay then falls back to the native sound.
            index = 0;
            return ShodaiRoarAudio.BlockedClip;
        }
        static bool IsPlacing()
        {
            // A missing GameStateManager registration throws KeyNotFoundException, which counts as
            // not placing.
            try { var state = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>(); return state != null && state.GameState == Landfall.TABS.GameState.GameState.Placements; }
            catch (KeyNotFoundException) { return false; }
        }
        public static void Stop() { if (Source != null && Source.isPlaying) Source.Stop(); }
        /// <summary>
        /// Called repeatedly from outside; stops the clip when placement ends, when the brush
        /// changes to another unit, or when the game-mode service is missing.
        /// </summary>
        public static void Tick()
        {
            if (Source == null || !Source.isPlaying) return;
            if (!IsPlacing()) { Stop(); return; }
            try { var service = ServiceLocator.GetService<GameModeService>(); if (service != null && service.CurrentGameMode != null && service.CurrentGameMode.Brush != null && service.CurrentGameMode.Brush.UnitToSpawn != Blueprint) Stop(); }
            catch (KeyNotFoundException) { Stop(); }
        }
    }
    internal static class ShodaiStepAudio
    {
        public const float VolumeScale = 1.4f;
        public static AudioClip Clip { get; private set; }
        /// <summary>
        /// Clip stays null until the returned enumerator has run to its end.
        /// </summary>
        public static IEnumerator Load() { return ShodaiRoarAudio.LoadEmbedded("Kaiju_Showa_Footstep_Heavy.ogg", AudioType.OGGVORBIS, c => Clip = c); }
    }

    /// <summary>
    /// Sandbox mode whose battle-state and winner hooks are empty overrides, so neither event runs
    /// the base class code.
    /// </summary>
    public sealed class TraitValidationMode : SandboxGameMode
    {
        public override void OnEnterBattleState() { }
        public override void OnWinnerDecided(Team winningTeam, string text) { }
    }

    /// <summary>
    /// Pins a unit in its starting pose: poses are saved in Awake, other scripts are switched off
    /// in Start, and each fixed step puts the bodies back while the unit lives. Once it dies the
    /// bodies become dynamic and fall.
    /// </summary>
    public sealed class TraitTargetLock : MonoBehaviour
    {
        Rigidbody[] rigs;
        Vector3[] points;
        Quaternion[] rotations;
        Unit owner;
        void Awake()
        {
            owner = GetComponent<Unit>();
            rigs = GetComponentsInChildren<Rigidbody>();
            points = rigs.Select(r => r.position).ToArray();
            rotations = rigs.Select(r => r.rotation).ToArray();
            // Kinematic at once, so physics cannot move the bodies before the first FixedUpdate.
            foreach (var rig in rigs) rig.isKinematic = true;
        }
        void Start()
        {
            // Disable every script except this lock and the unit, data, health and team components.
            foreach (var behavior in GetComponentsInChildren<MonoBehaviour>())
            {
                if (behavior == this || behavior is Unit || behavior is DataHandler || behavior is HealthHandler || behavior is TeamHolder) continue;
                behavior.enabled = false;
                var batched = behavior as Landfall.MonoBatch.BatchedMonobehaviour;
                if (batched != null) ServiceLocator.GetService<Landfall.MonoBatch.MonoBatchService>().RemoveBatchedBehaviour(batched);
            }
        }
        /// <summary>
        /// Moves the transform and the saved pose by the same delta so the next FixedUpdate does
        /// not snap back; points of destroyed bodies still shift.
        /// </summary>
        public void Shift(Vector3 delta)
        {
            owner.transform.position += delta;
            for (int i = 0; i < rigs.Length; i++)
            {
                points[i] += delta;
                if (rigs[i]) rigs[i].position = points[i];
            }
        }
        void FixedUpdate()
        {
            bool alive = owner.data.health > 0f && !owner.data.Dead;
            if (alive)
            {
                // Forced every step while alive: lifeTime is kept at least 1 and
                // immunityForSeconds is cleared.
                owner.data.lifeTime = Mathf.Max(1f, owner.data.lifeTime);
                owner.data.immunityForSeconds = 0f;
            }
            for (int i = 0; i < rigs.Length; i++)
                if (rigs[i])
                {
                    // After death the bodies become dynamic and are no longer restored, so physics
                    // takes over.
                    rigs[i].isKinematic = alive;
                    if (alive)
                    {
                        rigs[i].position = points[i];
                        rigs[i].rotation = rotations[i];
                    }
                }
        }
    }

    static class WhiteHeatAudio
    {
        /// <summary>
        /// Both clips stay null until their loading enumerators finish.
        /// </summary>
        public static AudioClip Breath, Jet;
        public static IEnumerator LoadBreath() { return ShodaiRoarAudio.LoadEmbedded("WhiteHeat_Breath.ogg", AudioType.OGGVORBIS, c => Breath = c); }
        public static IEnumerator LoadJet() { return ShodaiRoarAudio.LoadEmbedded("WhiteHeat_Steam.ogg", AudioType.OGGVORBIS, c => Jet = c); }
    }

    static class WhiteHeatDefense
    {
        public static void Install()
        {
            var harmony = new Harmony("codex.branevio.white-heat-defense");
            var takeDamage = AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.TakeDamage), new[] { typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) });
            // Priority.First runs this before other TakeDamage prefixes, including
            // RoarSilence.AllowDamage, which then sees the reduced amount.
            harmony.Patch(takeDamage, prefix: new HarmonyMethod(typeof(WhiteHeatDefense), nameof(ReduceIncoming)) { priority = Priority.First });
        }
        static void ReduceIncoming(HealthHandler __instance, ref float __0)
        {
            if (__0 <= 0f) return;
            var creature = __instance.GetComponentInParent<ShodaiCreature>();
            // Protected creatures take 5 percent of a positive hit, e.g. 200 becomes 10; any
            // ShodaiCreature above the health handler counts.
            if (creature != null && creature.WhiteHeatProtected) __0 *= 0.05f;
        }
    }

    /// <summary>
    /// One-shot steam burst; Spawn builds the object, and this component destroys it after 3.2 s or
    /// when the battle ends.
    /// </summary>
    public sealed class WhiteHeatSteamDeath : MonoBehaviour
    {
        static Material shared;
        static Texture2D texture;
        public static int TotalBursts { get; private set; }
        public static void Spawn(Vector3 point, float scale)
        {
            // Texture and material are created on the first Spawn and shared by all later bursts.
            if (shared == null) { texture = WhiteHeatVfx.MakePuff(); shared = new Material(Shader.Find("Sprites/Default")); shared.mainTexture = texture; }
            var go = new GameObject("Kaiju_CoreKill_SteamExplosion");
            go.transform.position = point;
            go.AddComponent<WhiteHeatSteamDeath>();
            // Stopped and cleared right after creation so the settings below apply before
            // playback; emission and shape are off, so only the Emit loop makes particles.
            var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // World space keeps particles in place if the object moves, and AlwaysSimulate keeps
            // them updating off-screen.
            var main = ps.main; main.loop = true; main.playOnAwake = false; main.maxParticles = 100; main.simulationSpace = ParticleSystemSimulationSpace.World; main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var em = ps.emission; em.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            var size = ps.sizeOverLifetime; size.enabled = true;
            // Size runs from 0.25 at spawn to 1 at 16 percent of lifetime, then to 2.2 at the end.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, .25f), new Keyframe(.16f, 1f), new Keyframe(1f, 2.2f)));
            var color = ps.colorOverLifetime; color.enabled = true;
            var gradient = new Gradient { colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(.77f, .79f, .8f), 1f) },
                alphaKeys = new[] { new GradientAlphaKey(.85f, 0f), new GradientAlphaKey(.7f, .2f), new GradientAlphaKey(0f, 1f) } };
            color.color = gradient;
            // Speed is pulled toward a cap of 3 with dampen 0.12, so the fast starting burst slows
            // into drifting steam.
            var limit = ps.limitVelocityOverLifetime; limit.enabled = true; limit.limit = 3f; limit.dampen = .12f;
            var renderer = ps.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = shared; renderer.renderMode = ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            for (int i = 0; i < 64; i++)
            {
                var emit = new ParticleSystem.EmitParams();
                emit.position = point + UnityEngine.Random.insideUnitSphere * scale * .35f;
                // The int overload of Range gives 5 to 12; at scale 4 that is 10 to 24, plus 3
                // straight up.
                emit.velocity = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(5, 13) * Mathf.Sqrt(scale) + Vector3.up * 3f;
                emit.startSize = scale * UnityEngine.Random.Range(1.1f, 2.3f); emit.startLifetime = UnityEngine.Random.Range(1.3f, 2.8f);
                emit.startColor = new Color(.98f, .99f, .97f, .8f); emit.rotation = UnityEngine.Random.Range(0, 360);
                ps.Emit(emit, 1);
            }
            TotalBursts++;
        }
        float age;
        /// <summary>
        /// 3.2 s outlasts the longest particle life of 2.8 s; the burst also goes as soon as the
        /// battle ends.
        /// </summary>
        void Update() { age += Time.deltaTime; if (age > 3.2f || !ShodaiCreature.Battle) Destroy(gameObject); }
    }
}
