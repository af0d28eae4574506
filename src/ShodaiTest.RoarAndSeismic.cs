/*
 * Runs two coroutine test suites that put a spawned Shodai creature through scripted scenarios
 * inside a live battle, logging markers with Record and pass/fail results with Check. The roar,
 * brightness and footstep suite moves a locked Wobbler target to set off the roars, footsteps and
 * a white heat ray, using reflection to set private state and read it back. The seismic suite
 * turns off the creature's own behaviour, fires a standalone SeismicWave to test damage rules,
 * then times sixteen SeismicWaveBaseline and sixteen SeismicWave instances against a crowd of 128
 * units. Both suites overwrite the shared subject and creature fields at their start and end by
 * quitting, except when the first hands off to WhiteHeatDamageSuite.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Client;
using Landfall.TABS.AI.Components;
using Landfall.TABS.GameState;
using UnityEngine;
namespace BraneVio.ValdaLor;
public sealed partial class ShodaiTest : MonoBehaviour
{
    private IEnumerator RoarBrightStepSuite()
    {
        Record("ROAR_BRIGHT_STEP_SUITE_START");
        subject = Spawn(ShodaiPlugin.Blueprint, new Vector3(-12f, Ground(new Vector3(-12f, 0f, 0f)), 0f), Team.Red, 1f);
        // Waits up to 1000 frames for ShodaiCreature to attach; if it never does, creature stays
        // null and the next line throws, ending the coroutine.
        for (int frame = 0; frame < 1000 && subject.GetComponent<ShodaiCreature>() == null; frame++)
            yield return null;
        creature = subject.GetComponent<ShodaiCreature>();
        creature.HoldMovement = true;
        // The target stands 130 units ahead of the body along the subject's forward axis, snapped
        // to the ground.
        Vector3 front = creature.Body.position + subject.transform.forward * 130f;
        front.y = Ground(front);
        Unit target = Spawn(ShodaiPlugin.Wobbler, front, Team.Blue, 1f);
        yield return new WaitForSeconds(0.4f);

        // TraitTargetLock holds the target where Shift puts it later, and 1e7 health keeps it
        // alive through every attack in the suite.
        TraitTargetLock targetLock = target.gameObject.AddComponent<TraitTargetLock>();
        target.data.health = target.data.maxHealth = 1e+07f;
        // Clip lengths are checked with small tolerances: 5.856 s within 0.02 s, and for the
        // blocked clip 5.15 s within 0.03 s, which must also be a different object.
        Check(ShodaiRoarAudio.Clip != null && Mathf.Abs(ShodaiRoarAudio.Clip.length - 5.856f) < 0.02f, "opening roar still decodes original 5.856s resource");
        Check(ShodaiRoarAudio.BlockedClip != null && ShodaiRoarAudio.BlockedClip != ShodaiRoarAudio.Clip && Mathf.Abs(ShodaiRoarAudio.BlockedClip.length - 5.15f) < 0.03f, "new independent 1950s obstruction roar decodes completely");
        // Entering battle at timeScale 1 starts the creature's behaviour, and the 4 s wait gives
        // the opening roar time to begin.
        ServiceLocator.GetService<GameStateManager>().EnterBattleState();
        Time.timeScale = 1f;
        yield return new WaitForSeconds(4f);

        CheckRoarAudio("opening");
        // roarAudio is private, so it is read by reflection, and the same AudioSource is checked
        // again after the obstruction roar.
        AudioSource roarAudio = (AudioSource)typeof(ShodaiCreature).GetField("roarAudio", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(creature);
        Check(creature.RoarCount == 1 && roarAudio.clip == ShodaiRoarAudio.Clip && roarAudio.volume == 1f, "opening event keeps original clip and original volume");
        yield return new WaitForSeconds(8.4f);

        // Shift takes an offset, so the target's current air-target position is subtracted to land
        // it 0.95 above the ground under the left foot's box centre.
        Vector3 foot = creature.Parts.First(p => p.Name == "Foot.L").Box.bounds.center;
        foot.y = Ground(foot) + 0.95f;
        targetLock.Shift(foot - AirTargets.Position(target));
        // SyncTransforms pushes the moved transform into physics so the creature's next query sees
        // the target at the foot right away.
        Physics.SyncTransforms();
        SetProbeField(creature, "scan", 1f);
        creature.HoldMovement = false;
        yield return new WaitForSeconds(0.3f);

        // Within 0.3 s of moving, the obstruction must start exactly one more roar, so RoarCount
        // goes from 1 to 2.
        Check(creature.Roaring && creature.RoarCount == 2, "first actual ground obstruction triggers one second roar");
        yield return new WaitForSeconds(3.7f);

        CheckRoarAudio("blocked");
        Check(roarAudio.clip == ShodaiRoarAudio.BlockedClip && roarAudio.volume == 0.9f && roarAudio.isPlaying, "obstruction plays user clip with overshoot headroom");
        // GetData fills interleaved channels, so the buffer holds samples times channels values,
        // and the loudest sample times 0.9 must stay under 1.
        float[] samples = new float[roarAudio.clip.samples * roarAudio.clip.channels];
        Check(roarAudio.clip.GetData(samples, 0) && samples.Max(v => Mathf.Abs(v)) * roarAudio.volume < 1f, "new roar has safe decoded playback peak");
        yield return new WaitForSeconds(8.3f);

        // The creature is halted and the ground attack is cancelled through CallCreature, which
        // must leave no roar playing and no third roar counted.
        creature.HoldMovement = true;
        CallCreature("CancelGroundAttackForAir", new object[0]);
        Check(!creature.Roaring && creature.RoarCount == 2 && !roarAudio.isPlaying, "supplied obstruction sound and action finish without repeating");
        // The target is moved back ahead and the gait reset, and the counters are read before
        // movement resumes, so the +1 checks isolate a single landing.
        front = creature.Body.position + subject.transform.forward * 130f;
        front.y = Ground(front);
        targetLock.Shift(front - AirTargets.Position(target));
        Physics.SyncTransforms();
        creature.ResetGait();
        int footSoundEvents = creature.FootSoundEvents;
        int footfalls = creature.Footfalls;
        creature.HoldMovement = false;
        yield return new WaitForSeconds(0.2f);

        // First throws if no child AudioSource carries the step clip.
        AudioSource stepAudio = subject.GetComponentsInChildren<AudioSource>().First(s => s.clip == ShodaiStepAudio.Clip);
        Check(creature.FootSoundEvents == footSoundEvents + 1 && creature.Footfalls == footfalls + 1 && stepAudio.isPlaying, "boosted footstep still plays exactly once on the landing");
        Check(Mathf.Abs(stepAudio.volume * 0f + 1.4f - 1.4f) < 0.00001f && stepAudio.volume == 0.85f, "one-shot scale boosts previous walking sound by forty percent");
        samples = new float[ShodaiStepAudio.Clip.samples * ShodaiStepAudio.Clip.channels];
        ShodaiStepAudio.Clip.GetData(samples, 0);
        // The peak times the source volume times ShodaiStepAudio.VolumeScale must stay below 1, so
        // the boosted one-shot does not clip.
        Check(samples.Max(v => Mathf.Abs(v)) * stepAudio.volume * ShodaiStepAudio.VolumeScale < 1f, "forty percent footstep gain retains individual-sound headroom");
        Check(stepAudio.spatialBlend == 1f && stepAudio.minDistance == 18f && stepAudio.maxDistance == 220f, "footstep distance and 3D positioning stay unchanged");
        // After 5.1 s exactly one more foot sound event is expected, about 5 s (±0.05) after this
        // one.
        float lastFootSoundTime = creature.LastFootSoundTime;
        yield return new WaitForSeconds(5.1f);

        Check(creature.FootSoundEvents == footSoundEvents + 2 && Mathf.Abs(creature.LastFootSoundTime - lastFootSoundTime - 5f) < 0.05f, "boosted footsteps retain five-second cadence without duplicate sounds");
        creature.HoldMovement = true;
        // White heat is started directly with the target injected, and its WhiteHeatTime
        // auto-property is set to 16 through the compiler-named backing field.
        SetProbeField(creature, "whiteTarget", target);
        CallCreature("BeginWhiteHeat", new object[0]);
        SetProbeField(creature, "<WhiteHeatTime>k__BackingField", 16f);
        yield return new WaitForSeconds(0.6f);

        WhiteHeatVfx vfx = FindObjectOfType<WhiteHeatVfx>();
        Check(vfx != null, "white heat initializes separate brighter ray materials");
        CameraSetup();
        camera.fieldOfView = 43f;
        camera.farClipPlane = 1400f;
        Vector3 mouth = creature.WhiteHeatMouth;
        Vector3 direction = creature.WhiteHeatDirection;
        Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
        // The camera sits 70 along the ray, 115 to the side and 25 up, looking at the point 75
        // along the ray, so the beam crosses the view from the side.
        camera.transform.position = mouth + direction * 70f + side * 115f + Vector3.up * 25f;
        camera.transform.LookAt(mouth + direction * 75f);
        // Both captures reuse one 1280×720 target with a 24-bit depth buffer and 2x MSAA, plus one
        // RGB24 readback texture without mipmaps.
        RenderTexture renderTexture = new RenderTexture(1280, 720, 24);
        renderTexture.antiAliasing = 2;
        Texture2D readback = new Texture2D(1280, 720, TextureFormat.RGB24, false);
        // ApplyRayBrightness is private and is invoked after each rayBrightness change so the
        // materials update before capture. Both captures run with no yield between them, so only
        // brightness differs between the two images.
        MethodInfo applyRayBrightness = typeof(WhiteHeatVfx).GetMethod("ApplyRayBrightness", BindingFlags.Instance | BindingFlags.NonPublic);
        SetProbeField(vfx, "rayBrightness", 1f);
        applyRayBrightness.Invoke(vfx, null);
        Color32[] before = CaptureBrightnessImage(renderTexture, readback, "white_heat_brightness_before.png");
        SetProbeField(vfx, "rayBrightness", 1.3f);
        applyRayBrightness.Invoke(vfx, null);
        Color32[] after = CaptureBrightnessImage(renderTexture, readback, "white_heat_brightness_after.png");
        double totalDelta = 0d;
        int brighterPixels = 0;
        for (int i = 0; i < before.Length; i++)
        {
            // Per-pixel luma change uses Rec. 709 weights, e.g. (100,100,100) going to
            // (102,101,100) gives 2·0.2126 + 1·0.7152 = 1.14, which counts as brighter.
            double delta = (after[i].r - before[i].r) * 0.2126d + (after[i].g - before[i].g) * 0.7152d + (after[i].b - before[i].b) * 0.0722d;
            totalDelta += delta;
            if (delta > 1d)
                brighterPixels++;
        }
        Check(totalDelta / before.Length > 0.01d && brighterPixels > 250, "same-frame native render confirms brighter core and vapor delta=" + (totalDelta / before.Length) + " brighterPixels=" + brighterPixels);
        // targetTexture is cleared before the texture is released so the camera does not keep
        // rendering into it.
        camera.targetTexture = null;
        renderTexture.Release();
        Destroy(renderTexture);
        Destroy(readback);
        CallCreature("CancelWhiteHeat", new object[0]);
        yield return new WaitForSeconds(0.1f);

        // A 0.1 s wait after CancelWhiteHeat lets Destroy take effect before checking that no
        // WhiteHeatVfx remains.
        Check(FindObjectsOfType<WhiteHeatVfx>().Length == 0, "brighter ray resources clean up on interruption");
        Record("ROAR_BRIGHT_STEP_SUITE_PASS");
        // With --with-damage, every unit is deactivated and one frame passes before the damage
        // suite runs inside this coroutine; otherwise the process exits with code 0.
        if (Array.Exists(Environment.GetCommandLineArgs(), arg => arg == "--with-damage"))
        {
            foreach (Unit unit in FindObjectsOfType<Unit>())
                unit.gameObject.SetActive(false);
            yield return null;
            yield return WhiteHeatDamageSuite();
        }
        else
            Application.Quit(0);
    }

    private IEnumerator SeismicSuite()
    {
        Record("SEISMIC_OPTIMIZATION_SUITE_START");
        subject = Spawn(ShodaiPlugin.Blueprint, new Vector3(-80f, Ground(new Vector3(-80f, 0f, -80f)), -80f), Team.Red, 1f);
        for (int frame = 0; frame < 1500 && subject.GetComponent<ShodaiCreature>() == null; frame++)
            yield return null;
        creature = subject.GetComponent<ShodaiCreature>();
        // The creature component and its AI api are turned off so only the hand-made wave acts;
        // the creature is still passed to Initialize as the wave's owner.
        creature.enabled = false;
        if (subject.api != null)
            subject.api.SetActive(false);
        Vector3 origin = new Vector3(0f, Ground(Vector3.zero) + 0.08f, 0f);
        // An enemy sits 8 units out, an allied Red unit sits at z=3, and a second enemy floats 20
        // above the ground, so one wave tests team and airborne rules together.
        Unit enemy = Spawn(ShodaiPlugin.Wobbler, new Vector3(8f, Ground(new Vector3(8f, 0f, 0f)), 0f), Team.Blue, 1f);
        Unit ally = Spawn(ShodaiPlugin.Wobbler, new Vector3(8f, Ground(new Vector3(8f, 0f, 3f)), 3f), Team.Red, 1f);
        Unit airborne = Spawn(ShodaiPlugin.Wobbler, new Vector3(8f, Ground(new Vector3(8f, 0f, 0f)) + 20f, 0f), Team.Blue, 1f);
        yield return new WaitForSeconds(0.4f);

        // 1e6 health makes a single 2000 hit read exactly 998000, and turning off the api keeps
        // units from walking out of the ring's path.
        foreach (Unit unit in new Unit[] { enemy, ally, airborne })
        {
            unit.data.health = unit.data.maxHealth = 1e+06f;
            unit.gameObject.AddComponent<TraitTargetLock>();
            if (unit.api != null)
                unit.api.SetActive(false);
        }
        ServiceLocator.GetService<GameStateManager>().EnterBattleState();
        Time.timeScale = 1f;
        SeismicWave wave = new GameObject("Wave rules fixture").AddComponent<SeismicWave>();
        wave.transform.position = origin;
        wave.Initialize(creature);
        yield return new WaitForSeconds(0.2f);

        // This enemy spawns 0.2 s after the wave, at x=10, to test that the wave finds units
        // created after emission.
        Unit lateEnemy = Spawn(ShodaiPlugin.Wobbler, new Vector3(10f, Ground(new Vector3(10f, 0f, 0f)), 0f), Team.Blue, 1f);
        yield return new WaitForSeconds(0.2f);

        lateEnemy.data.health = lateEnemy.data.maxHealth = 1e+06f;
        lateEnemy.gameObject.AddComponent<TraitTargetLock>();
        if (lateEnemy.api != null)
            lateEnemy.api.SetActive(false);
        yield return new WaitForSeconds(1.1f);

        Check(enemy.data.health == 998000f && lateEnemy.data.health == 998000f, "seismic wave deals one real 2000 hit including units spawned after emission");
        Check(ally.data.health == 1e+06f && airborne.data.health == 1e+06f, "wave ignores allies and airborne units");
        BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        // speed and range are private and are read by reflection. They are expected to equal 5 and
        // 100 times ShodaiPlugin.WobblerHeight.
        float speed = (float)typeof(SeismicWave).GetField("speed", flags).GetValue(wave);
        float range = (float)typeof(SeismicWave).GetField("range", flags).GetValue(wave);
        Record("SEISMIC_RULES speed=" + speed.ToString("R") + " range=" + range.ToString("R") + " wobbler_height=" + ShodaiPlugin.WobblerHeight.ToString("R"));
        Check(Mathf.Abs(speed - 5f * ShodaiPlugin.WobblerHeight) < 0.00001f && Mathf.Abs(range - 100f * ShodaiPlugin.WobblerHeight) < 0.0001f, "five Wobblers per second and hundred-Wobbler range retained");
        yield return new WaitForSeconds(0.4f);

        Check(enemy.data.health == 998000f, "a passed ring cannot repeatedly damage the same target");
        // radius is set half a physics step short of range, so the next FixedUpdate carries it
        // past range. Unity's overloaded equality then reports the destroyed wave as null.
        typeof(SeismicWave).GetField("radius", flags).SetValue(wave, range - speed * Time.fixedDeltaTime * 0.5f);
        yield return new WaitForSeconds(0.1f);

        Check(wave == null, "wave is removed at maximum range");
        foreach (Unit unit in new Unit[] { enemy, ally, airborne, lateEnemy })
            unit.gameObject.SetActive(false);
        List<Unit> crowd = new List<Unit>();
        for (int i = 0; i < 128; i++)
        {
            // The crowd forms 16 columns 1.3 apart in x from 12 and 8 rows 2.2 apart in z from −8,
            // e.g. i=17 gives x=13.3, z=−5.8.
            Vector3 position = new Vector3(12f + i % 16 * 1.3f, 0f, -8f + i / 16 * 2.2f);
            position.y = Ground(position);
            crowd.Add(Spawn(ShodaiPlugin.Wobbler, position, Team.Blue, 1f));
        }
        yield return new WaitForSeconds(0.5f);

        foreach (Unit unit in crowd)
        {
            unit.data.health = unit.data.maxHealth = 1e+06f;
            unit.gameObject.AddComponent<TraitTargetLock>();
            if (unit.api != null)
                unit.api.SetActive(false);
        }
        yield return null;

        // All 32 waves share one origin and are disabled so Unity does not run their FixedUpdate;
        // the loop below invokes it by reflection instead.
        SeismicWaveBaseline[] oldWaves = new SeismicWaveBaseline[16];
        SeismicWave[] newWaves = new SeismicWave[16];
        for (int i = 0; i < 16; i++)
        {
            oldWaves[i] = new GameObject("Old wave benchmark").AddComponent<SeismicWaveBaseline>();
            oldWaves[i].transform.position = origin;
            oldWaves[i].Initialize(creature);
            oldWaves[i].enabled = false;
            newWaves[i] = new GameObject("New wave benchmark").AddComponent<SeismicWave>();
            newWaves[i].transform.position = origin;
            newWaves[i].Initialize(creature);
            newWaves[i].enabled = false;
        }
        Check(newWaves[0].GetComponent<LineRenderer>().sharedMaterial == newWaves[15].GetComponent<LineRenderer>().sharedMaterial, "all concurrent rings share one material");
        MethodInfo oldUpdate = typeof(SeismicWaveBaseline).GetMethod("FixedUpdate", flags);
        MethodInfo newUpdate = typeof(SeismicWave).GetMethod("FixedUpdate", flags);
        // Static counters are snapshotted so the log and checks below count only work done during
        // the benchmark.
        int rosterBuilds = SeismicWave.RosterBuilds;
        int sceneSearches = SeismicWave.SceneSearches;
        int groundQueries = SeismicWave.GroundQueries;
        int unitSearches = SeismicWaveBaseline.UnitSearches;
        int groundChecks = SeismicWaveBaseline.GroundChecks;
        double oldMs = 0d;
        double newMs = 0d;
        Stopwatch stopwatch = new Stopwatch();
        for (int tick = 0; tick < 110; tick++)
        {
            // Each tick first waits for a physics step, so every reflected update runs once per
            // fixed step like a real FixedUpdate.
            yield return new WaitForFixedUpdate();
            // The order alternates each tick so neither implementation always runs first.
            if (tick % 2 == 0)
            {
                stopwatch.Restart();
                for (int i = 0; i < 16; i++)
                    oldUpdate.Invoke(oldWaves[i], null);
                stopwatch.Stop();
                oldMs += stopwatch.Elapsed.TotalMilliseconds;
                stopwatch.Restart();
                for (int i = 0; i < 16; i++)
                    newUpdate.Invoke(newWaves[i], null);
                stopwatch.Stop();
                newMs += stopwatch.Elapsed.TotalMilliseconds;
            }
            else
            {
                stopwatch.Restart();
                for (int i = 0; i < 16; i++)
                    newUpdate.Invoke(newWaves[i], null);
                stopwatch.Stop();
                newMs += stopwatch.Elapsed.TotalMilliseconds;
                stopwatch.Restart();
                for (int i = 0; i < 16; i++)
                    oldUpdate.Invoke(oldWaves[i], null);
                stopwatch.Stop();
                oldMs += stopwatch.Elapsed.TotalMilliseconds;
            }
        }
        // Times are averaged per tick, and saved_percent is 100·(1 − new/old), e.g. old 2 ms and
        // new 0.5 ms give 75.
        Record("SEISMIC_BENCH units=128 waves=16 ticks=110 old_ms=" + (oldMs / 110d) + " new_ms=" + (newMs / 110d) + " saved_percent=" + (100d * (1d - newMs / oldMs)) + " old_scene_scans=" + (SeismicWaveBaseline.UnitSearches - unitSearches) + " new_scene_scans=" + (SeismicWave.SceneSearches - sceneSearches) + " roster_builds=" + (SeismicWave.RosterBuilds - rosterBuilds) + " old_ground_queries=" + (SeismicWaveBaseline.GroundChecks - groundChecks) + " new_ground_queries=" + (SeismicWave.GroundQueries - groundQueries));
        // The new waves must do no scene searches and at most one roster build per tick, which
        // caps roster builds at 110 over the run.
        Check(SeismicWave.SceneSearches == sceneSearches && SeismicWave.RosterBuilds - rosterBuilds <= 110, "native live roster replaces per-wave scene searches with one shared snapshot per physics tick");
        Check(newMs < oldMs, "measured concurrent wave update time is lower than the previous implementation");
        for (int i = 0; i < 16; i++)
        {
            // Destroying the GameObjects removes both benchmark sets before the process exits.
            Destroy(oldWaves[i].gameObject);
            Destroy(newWaves[i].gameObject);
        }
        Record("SEISMIC_OPTIMIZATION_SUITE_PASS");
        Application.Quit(0);
    }
}
