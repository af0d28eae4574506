/*
 * Three coroutine test suites for a creature unit, each following the same pattern: spawn it
 * through Spawn, poll until its ShodaiCreature component exists, store it in the shared subject
 * and creature fields, enter battle state, then assert behaviour with Check between Record start
 * and pass markers. The dorsal suite first drives the charge effect at chosen timeline points,
 * then renders a live charge to numbered JPEG frames, then tests an interrupted charge. It can
 * chain into WhiteHeatDamageSuite through a command-line flag. The footstep and music suites watch
 * counters and audio sources in real playback, and each suite that finishes quits the application
 * with exit code 0.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

namespace BraneVio.ValdaLor;

public sealed partial class ShodaiTest : MonoBehaviour
{
    private IEnumerator DorsalChargeSuite()
    {
        Record("DORSAL_CHARGE_SUITE_START");
        // The second creature is placed at x -100, z -65, far from the first, so it only serves as
        // an independent instance whose charge must stay dark.
        subject = Spawn(ShodaiPlugin.Blueprint, new Vector3(-12f, Ground(new Vector3(-12f, 0f, 0f)), 0f), Team.Red, 1f);
        Unit other = Spawn(ShodaiPlugin.Blueprint, new Vector3(-100f, Ground(new Vector3(-100f, 0f, -65f)), -65f), Team.Red, 1f);
        // Waits up to 1000 frames for both components. If either never appears, the GetComponent
        // calls below return null and the first member access fails.
        for (int i = 0; i < 1000 && (subject.GetComponent<ShodaiCreature>() == null || other.GetComponent<ShodaiCreature>() == null); i++)
            yield return null;
        creature = subject.GetComponent<ShodaiCreature>();
        creature.HoldMovement = true;
        ShodaiCreature otherCreature = other.GetComponent<ShodaiCreature>();
        otherCreature.HoldMovement = true;
        Vector3 forward = subject.transform.forward;
        Vector3 right = subject.transform.right;
        // The target stands 180 units straight ahead on the ground. Its health is raised to 1e8
        // after a 0.4 s wait so it survives the whole charge.
        Vector3 targetPosition = creature.Body.position + forward * 180f;
        targetPosition.y = Ground(targetPosition);
        Unit target = Spawn(ShodaiPlugin.IceGiant, targetPosition, Team.Blue, 1f);
        yield return new WaitForSeconds(0.4f);
        target.gameObject.AddComponent<TraitTargetLock>();
        target.data.health = target.data.maxHealth = 1e8f;
        // First throws if no skinned renderer is named Dorsal. The material, mesh and colour are
        // captured so the checks further down can compare against them exactly.
        SkinnedMeshRenderer dorsal = creature.Visual.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.name == "Dorsal");
        Material dorsalMaterial = dorsal.sharedMaterial;
        Mesh dorsalMesh = dorsal.sharedMesh;
        Color dorsalColor = dorsalMaterial.color;
        ServiceLocator.GetService<GameStateManager>().EnterBattleState();
        // WaitForSeconds uses scaled time, so at double speed these 12.4 game seconds pass in
        // about 6.2 real seconds. The scale is reset before the charge starts.
        Time.timeScale = 2f;
        yield return new WaitForSeconds(12.4f);
        Time.timeScale = 1f;
        SetProbeField(creature, "whiteTarget", target);
        CallCreature("BeginWhiteHeat", new object[0]);
        ShodaiDorsalCharge charge = subject.GetComponent<ShodaiDorsalCharge>();
        // The second charge component is added and initialized by hand, so the suite can compare
        // two instances. They should share one overlay mesh but each have their own energy
        // texture.
        ShodaiDorsalCharge otherCharge = other.gameObject.AddComponent<ShodaiDorsalCharge>();
        otherCharge.Initialize(otherCreature.Visual);
        Check(charge.PlateCount >= 20, "charge follows actual connected dorsal plates count=" + charge.PlateCount);
        Check(charge.Overlay.sharedMesh.vertices.SequenceEqual(dorsalMesh.vertices) && charge.Overlay.sharedMesh.boneWeights.Length == dorsalMesh.boneWeights.Length, "overlay preserves original fin geometry and skinning");
        Check(charge.Overlay.bones.SequenceEqual(dorsal.bones) && charge.Overlay.GetComponentsInChildren<Collider>(true).Length == 0, "glowing fins follow existing bones without new collision geometry");
        Check(charge.Overlay.sharedMesh == otherCharge.Overlay.sharedMesh && charge.EnergyTexture != otherCharge.EnergyTexture, "multiple Godzillas share geometry but have separate charge textures");
        // Drive takes an explicit timeline time, so each stage is checked without waiting. At 5.9
        // nothing glows, at 7.2 only the tail glows dimly, at 10.8 the glow is ordered tail over
        // back over neck, and at 14 all plates are above 0.84.
        charge.Drive(5.9f);
        Check(charge.PeakLevel < 0.001f, "preheat stays at the original dorsal appearance");
        charge.Drive(7.2f);
        Check(charge.TailLevel > 0f && charge.TailLevel < 0.12f && charge.BackLevel < 0.001f && charge.NeckLevel < 0.001f, "tail starts dim before back and neck");
        charge.Drive(10.8f);
        Check(charge.TailLevel > charge.BackLevel && charge.BackLevel > charge.NeckLevel, "energy progresses continuously from tail through back toward neck");
        charge.Drive(13.5f);
        float tailBeforeIgnition = charge.TailLevel;
        charge.Drive(14f);
        Check(charge.NeckLevel > 0.84f && charge.TailLevel > 0.84f && charge.TailLevel >= tailBeforeIgnition, "all fins reach peak together at white heat ignition");
        Check(!otherCharge.Active && otherCharge.PeakLevel == 0f, "one caster does not light another Godzilla");
        Color[] pixels = charge.EnergyTexture.GetPixels();
        Check(pixels.All(c => c.r <= 0.854f && c.g <= 0.869f && c.b <= 0.884f && c.a <= 0.861f) && pixels.Min(c => c.r) < pixels.Max(c => c.r) - 0.1f, "cold white remains bounded with gray-white tonal layers");
        float maxDelta = 0f;
        // Samples LevelAt every 0.02 from 5 to 56, about 2550 steps, and keeps the largest jump
        // between neighbouring samples. Any step of 0.02 or more fails the smoothness check.
        float previousLevel = ShodaiDorsalCharge.LevelAt(5f, 0.5f);
        for (float time = 5.02f; time < 56f; time += 0.02f)
        {
            float level = ShodaiDorsalCharge.LevelAt(time, 0.5f);
            maxDelta = Mathf.Max(maxDelta, Mathf.Abs(level - previousLevel));
            previousLevel = level;
        }
        Check(maxDelta < 0.02f, "charge flash and fade curve has no abrupt on-off step maxDelta=" + maxDelta);
        // At 48 the peak must exceed 0.5, and three timeline units later at 51 it must be lower
        // but still above zero. This shows the fade is gradual rather than a cut.
        charge.Drive(48f);
        float emissionPeak = charge.PeakLevel;
        charge.Drive(51f);
        Check(emissionPeak > 0.5f && charge.PeakLevel > 0f && charge.PeakLevel < emissionPeak, "emission end begins gradual residual dorsal fade");
        Check(dorsal.sharedMaterial == dorsalMaterial && dorsal.sharedMesh == dorsalMesh && dorsal.sharedMaterial.color == dorsalColor, "original dorsal material and mesh remain unchanged while charging");
        charge.Drive(0f);
        // The white-heat clock is written through its backing field. Live playback then continues
        // from time 5 instead of starting the timeline over.
        SetProbeField(creature, "<WhiteHeatTime>k__BackingField", 5f);
        CameraSetup();
        camera.fieldOfView = 43f;
        camera.farClipPlane = 1000f;
        Vector3 center = creature.Body.position;
        // The camera sits 64 units behind, 84 to the right and 44 above the body. It looks at a
        // point 15 behind and 25 up, so the whole back and tail are in view.
        camera.transform.position = center - forward * 64f + right * 84f + Vector3.up * 44f;
        camera.transform.LookAt(center - forward * 15f + Vector3.up * 25f);
        RenderTexture renderTexture = new RenderTexture(1280, 720, 24);
        renderTexture.antiAliasing = 2;
        Texture2D frame = new Texture2D(1280, 720, TextureFormat.RGB24, false);
        string frameFolder = "C:/Users/tester/Documents/Codex/2026-11-01/x/work/dorsal_charge_frames";
        Directory.CreateDirectory(frameFolder);
        // With captureFramerate 24, each rendered frame advances game time by exactly 1/24 s
        // regardless of real time. The 552 frames therefore cover 23 s of game time.
        Time.captureFramerate = 24;
        for (int frameIndex = 0; frameIndex < 552; frameIndex++)
        {
            if (frameIndex == 264)
                SetProbeField(creature, "<WhiteHeatTime>k__BackingField", 45f);
            yield return new WaitForEndOfFrame();
            // ReadPixels copies from RenderTexture.active, so the camera output is made active for
            // the read. The previous active texture and camera target are restored afterwards, so
            // normal rendering is unaffected. Frames are written as five-digit names such as
            // 00072.jpg at JPEG quality 93.
            camera.targetTexture = renderTexture;
            RenderTexture previousActive = RenderTexture.active;
            camera.Render();
            RenderTexture.active = renderTexture;
            frame.ReadPixels(new Rect(0f, 0f, 1280f, 720f), 0, 0);
            frame.Apply();
            File.WriteAllBytes(frameFolder + "/" + frameIndex.ToString("D5") + ".jpg", frame.EncodeToJPG(93));
            RenderTexture.active = previousActive;
            camera.targetTexture = null;
            // Logs the three plate levels every 72 frames, which is every 3 s of captured time.
            if (frameIndex % 72 == 0)
                Record("DORSAL_FRAME=" + frameIndex + " tail=" + charge.TailLevel + " back=" + charge.BackLevel + " neck=" + charge.NeckLevel);
        }
        // Clearing captureFramerate returns time to real pacing. The waits below are then measured
        // normally.
        Time.captureFramerate = 0;
        renderTexture.Release();
        Destroy(renderTexture);
        Destroy(frame);
        Check(!creature.WhiteHeating && !charge.Active && charge.PeakLevel == 0f && !charge.Overlay.gameObject.activeSelf, "normal completion smoothly returns to original material and turns overlay off");
        Check(dorsal.sharedMaterial == dorsalMaterial && dorsal.sharedMesh == dorsalMesh && dorsalMaterial.color == dorsalColor, "original suit material is restored exactly after natural fade");
        SetProbeField(creature, "whiteTarget", target);
        CallCreature("BeginWhiteHeat", new object[0]);
        // Setting the clock to WhiteHeatStart and waiting one physics step lets the charge reach
        // its ignition peak. That peak is the reference for the cancel checks.
        SetProbeField(creature, "<WhiteHeatTime>k__BackingField", ShodaiCreature.WhiteHeatStart);
        yield return new WaitForFixedUpdate();
        float interruptedPeak = charge.PeakLevel;
        CallCreature("CancelWhiteHeat", new object[0]);
        yield return null;
        // One frame after cancelling, the charge must still be active at over 95% of that peak.
        // After 0.8 s it must be lower but nonzero, and after a further 2.6 s, 3.4 s in total, it
        // must be fully off with the original material back.
        Check(charge.Active && charge.PeakLevel > interruptedPeak * 0.95f, "interrupted charge also avoids instantaneous blackout");
        yield return new WaitForSeconds(0.8f);
        Check(charge.PeakLevel > 0f && charge.PeakLevel < interruptedPeak, "interrupted glow continues fading");
        yield return new WaitForSeconds(2.6f);
        Check(!charge.Active && charge.PeakLevel == 0f && dorsal.sharedMaterial == dorsalMaterial, "interrupted glow cleans up and restores original appearance");
        // The body stays kinematic and keeps all 28 parts after the effect.
        Check(creature.Body.isKinematic && creature.Parts.Count == 28, "dorsal effect preserves body collision and knockback immunity");
        Record("DORSAL_CHARGE_SUITE_PASS");
        // Without the flag the run ends here with exit code 0. With it, every unit is deactivated
        // and a frame is yielded, so the damage suite starts without these units in the scene.
        if (!Environment.GetCommandLineArgs().Contains("--dorsal-with-damage"))
        {
            Application.Quit(0);
            yield break;
        }
        foreach (Unit unit in FindObjectsOfType<Unit>())
            unit.gameObject.SetActive(false);
        yield return null;
        yield return WhiteHeatDamageSuite();
    }

    private IEnumerator FootAudioSuite()
    {
        Record("FOOT_AUDIO_SUITE_START");
        subject = Spawn(ShodaiPlugin.Blueprint, new Vector3(-12f, Ground(new Vector3(-12f, 0f, 0f)), 0f), Team.Red, 1f);
        for (int i = 0; i < 1000 && subject.GetComponent<ShodaiCreature>() == null; i++)
            yield return null;
        creature = subject.GetComponent<ShodaiCreature>();
        creature.HoldMovement = true;
        Vector3 targetPosition = creature.Body.position + subject.transform.forward * 80f;
        targetPosition.y = Ground(targetPosition);
        // The target is given 500000 health after spawning, then locked as the target 0.3 s later.
        Unit target = Spawn(ShodaiPlugin.Wobbler, targetPosition, Team.Blue, 1f);
        target.data.health = target.data.maxHealth = 500000f;
        yield return new WaitForSeconds(0.3f);
        target.gameObject.AddComponent<TraitTargetLock>();
        AudioClip clip = ShodaiStepAudio.Clip;
        // The decoded clip must be mono, 48000 Hz, and within 0.01 s of 3.8 s long.
        Check(clip != null && clip.channels == 1 && clip.frequency == 48000 && Mathf.Abs(clip.length - 3.8f) < 0.01f, "embedded mono Ogg Vorbis decodes at 48kHz for 3.8s");
        float[] samples = new float[clip.samples];
        // The decoded samples must peak above 0.1 so the clip is not silent, and below 1 so
        // nothing is clipped.
        Check(clip.GetData(samples, 0) && samples.Max(x => Mathf.Abs(x)) < 1f && samples.Max(x => Mathf.Abs(x)) > 0.1f, "decoded footstep contains audio without clipping");
        Check(creature.FootSoundEvents == 0, "placement produces no footsteps");
        ServiceLocator.GetService<GameStateManager>().EnterBattleState();
        Time.timeScale = 1f;
        yield return new WaitForSeconds(12.4f);
        Check(creature.FootSoundEvents == 0 && !creature.Walking, "opening stationary roar produces no footsteps");
        // After 12.4 s of holding still with no footsteps, releasing movement must give exactly
        // one sound event and one footfall within 0.2 s.
        creature.HoldMovement = false;
        yield return new WaitForSeconds(0.2f);
        Check(creature.FootSoundEvents == 1 && creature.Footfalls == 1, "first walking footfall plays exactly one footstep");
        AudioSource source = subject.GetComponentsInChildren<AudioSource>().First(s => s.clip == clip);
        Check(source.isPlaying && source.spatialBlend == 1f && !source.loop && source.dopplerLevel == 0f, "footstep plays as a nonlooping 3D ground source");
        float lastSoundTime = creature.LastFootSoundTime;
        int soundEvents = creature.FootSoundEvents;
        float deadline = Time.time + 6f;
        // Polls each physics step for up to 6 s until the sound counter changes. The next event
        // must land 5 s after the previous one, within 0.05 s.
        while (creature.FootSoundEvents == soundEvents && Time.time < deadline)
            yield return new WaitForFixedUpdate();
        Check(creature.FootSoundEvents == soundEvents + 1 && Mathf.Abs(creature.LastFootSoundTime - lastSoundTime - 5f) < 0.05f, "next walking step sounds once after five seconds");
        // Exactly two sources carry the footstep clip, so later steps reuse existing sources
        // instead of adding new ones.
        Check(subject.GetComponentsInChildren<AudioSource>().Count(s => s.clip == clip) == 2, "left and right feet reuse two spatial audio sources");
        soundEvents = creature.FootSoundEvents;
        deadline = Time.time + 6f;
        while (creature.FootSoundEvents == soundEvents && Time.time < deadline)
            yield return new WaitForFixedUpdate();
        Check(creature.FootSoundEvents == 3 && creature.Footfalls == 3, "third step keeps one sound per landing");
        // The start point is compared at the unit's own height, so only horizontal movement
        // counts. The unit must have moved more than 5 units.
        Check(Vector3.Distance(subject.transform.position, new Vector3(-12f, subject.transform.position.y, 0f)) > 5f && creature.Body.isKinematic, "walking movement and knockback immunity preserved");
        // Health 0 kills the unit. Within 0.2 s no footstep source may still be playing.
        subject.data.health = 0f;
        yield return new WaitForSeconds(0.2f);
        Check(subject.GetComponentsInChildren<AudioSource>().Where(s => s.clip == clip).All(s => !s.isPlaying), "death stops remaining footstep playback");
        Record("FOOT_AUDIO_SUITE_PASS");
        Application.Quit(0);
    }

    private IEnumerator MusicSuite()
    {
        Record("MUSIC_START");
        ShodaiBattleMusic music = FindObjectOfType<ShodaiBattleMusic>();
        // Reads the music component's private source field through reflection. If there is no such
        // field, GetField returns null and this line throws.
        AudioSource source = (AudioSource)typeof(ShodaiBattleMusic).GetField("source", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(music);
        subject = Spawn(ShodaiPlugin.Blueprint, new Vector3(-12f, Ground(new Vector3(-12f, 0f, 0f)), 0f), Team.Red, 1f);
        for (int i = 0; i < 1000 && subject.GetComponent<ShodaiCreature>() == null; i++)
            yield return null;
        creature = subject.GetComponent<ShodaiCreature>();
        creature.HoldMovement = true;
        yield return new WaitForSeconds(0.3f);
        // Before battle starts, the track must already be loaded, looping and fully 2D
        // (spatialBlend 0), but not yet playing.
        Check(source.clip != null && source.loop && source.spatialBlend == 0f && !source.isPlaying, "battle music decoded as a looping 2D track and silent during placement");
        ServiceLocator.GetService<GameStateManager>().EnterBattleState();
        // The plugin refreshes the music every 0.1 s of unscaled time.
        yield return new WaitForSeconds(0.3f);
        Check(source.isPlaying, "battle music plays while a living Godzilla fights");
        // Killing the only spawned unit must stop the music within the next 0.3 s wait.
        subject.data.health = 0f;
        yield return new WaitForSeconds(0.3f);
        Check(!source.isPlaying, "battle music stops when no living Godzilla remains");
        Record("MUSIC_PASS");
        Application.Quit(0);
    }
}
