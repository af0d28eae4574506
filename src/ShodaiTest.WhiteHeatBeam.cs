/*
 * Runs the white-heat ultimate suite as one coroutine. It spawns the Shodai creature facing a Red
 * target and six dummies, starts the battle, and drives the creature's private trigger methods
 * through CallCreature to check the ground-chain, air-chain and low-health thresholds. It then
 * records 1416 frames through a scripted camera while checking each frame for zero damage,
 * suspended attacks and a head-bound effect origin. Afterwards it checks cleanup, real starts from
 * chain counters, the range cap and interruption on death, then quits. Results go through Record
 * and Check, and state is shared with the other partial files through subject, creature and
 * camera.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace BraneVio.ValdaLor
{
    public sealed partial class ShodaiTest : MonoBehaviour
    {
        /// <summary>
        /// The Red target spawned 170 units ahead of the creature. Its health is raised to one
        /// million, so any damage shows up as health below max.
        /// </summary>
        private Unit targetUnit;
        private IEnumerator WhiteHeatSuite()
        {
            Record("WHITE_HEAT_SUITE_START");
            subject = Spawn(ShodaiPlugin.Blueprint,
                new Vector3(-12f, Ground(new Vector3(-12f, 0f, 0f)), 0f), Team.Blue);
            // Polls for up to 1000 frames until the ShodaiCreature component has been added to the
            // spawned unit.
            for (int wait = 0; wait < 1000 && subject.GetComponent<ShodaiCreature>() == null; wait++)
                yield return null;
            creature = subject.GetComponent<ShodaiCreature>();
            creature.HoldMovement = true;
            // The target is placed relative to Body, so HoldMovement is set first and the body is
            // read after that.
            Vector3 targetPosition = creature.Body.position + subject.transform.forward * 170f;
            targetPosition.y = Ground(targetPosition);
            targetUnit = Spawn(ShodaiPlugin.IceGiant, targetPosition, Team.Red);
            targetUnit.data.maxHealth = targetUnit.data.health = 1000000f;
            yield return new WaitForSeconds(0.4f);
            // The lock is added after a 0.4 s wait. Its Shift later receives a displacement
            // (desired minus current position), not an absolute position.
            var targetLock = targetUnit.gameObject.AddComponent<TraitTargetLock>();
            var dummies = new Unit[6];
            for (int i = 0; i < dummies.Length; i++)
            {
                // Sideways offsets (i-2.5)*2.1 give -5.25, -3.15, -1.05, 1.05, 3.15 and 5.25, all
                // 3 units beyond the target.
                dummies[i] = Spawn(ShodaiPlugin.Wobbler,
                    targetPosition + subject.transform.right * ((i - 2.5f) * 2.1f) + subject.transform.forward * 3f,
                    Team.Red);
                dummies[i].data.health = dummies[i].data.maxHealth = 100000f;
            }
            yield return new WaitForSeconds(0.4f);
            foreach (var dummy in dummies) dummy.gameObject.AddComponent<TraitTargetLock>();
            ServiceLocator.GetService<GameStateManager>().EnterBattleState();
            // WaitForSeconds counts scaled time, so the 12.4 game seconds pass in about 6.2 real
            // seconds before the scale returns to 1.
            Time.timeScale = 2f;
            yield return new WaitForSeconds(12.4f);
            Time.timeScale = 1f;

            // Counter threshold coverage is checked without running the 30s coroutine.
            CallCreature("ResetWhiteHeatBattle");
            // One full ground chain is GroundAttackCompleted for indices 0 through 4. Two chains
            // must not qualify and the third must.
            for (int loop = 0; loop < 2; loop++)
                for (int index = 0; index < 5; index++)
                    CallCreature("GroundAttackCompleted", index);
            Check(creature.GroundRounds == 2 && !(bool)CallCreature("WantsWhiteHeat"),
                "two full ground chains do not trigger ultimate");
            for (int index = 0; index < 5; index++) CallCreature("GroundAttackCompleted", index);
            Check(creature.GroundRounds == 3 && (bool)CallCreature("WantsWhiteHeat"),
                "three full ground chains qualify");
            CallCreature("ResetWhiteHeatBattle");
            for (int loop = 0; loop < 4; loop++)
            {
                // One full air chain is indices 0 then 1. Four chains must not qualify and the
                // fifth must.
                CallCreature("AirAttackCompleted", 0);
                CallCreature("AirAttackCompleted", 1);
            }
            Check(creature.AirRounds == 4 && !(bool)CallCreature("WantsWhiteHeat"),
                "four full air chains do not trigger ultimate");
            CallCreature("AirAttackCompleted", 0);
            CallCreature("AirAttackCompleted", 1);
            Check(creature.AirRounds == 5 && (bool)CallCreature("WantsWhiteHeat"),
                "five full air chains qualify");

            // Exactly 30 percent does not activate and clears; just below activates once.
            CallCreature("ResetWhiteHeatBattle");
            subject.data.health = subject.data.maxHealth * 0.30f;
            Check(!(bool)CallCreature("WantsWhiteHeat"), "exactly 30 percent HP is above the strict low-health trigger");
            // Health is left at 29 percent so the creature's own update, not a direct call, starts
            // the ultimate.
            subject.data.health = subject.data.maxHealth * 0.29f;

            // Restoring full health here lets the later equality checks measure only damage dealt
            // during white heat.
            foreach (var dummy in dummies) dummy.data.health = dummy.data.maxHealth;
            targetUnit.data.health = targetUnit.data.maxHealth;
            // With captureFramerate at 24, each rendered frame advances game time by 1/24 s
            // however long it takes to encode. This makes t = frame/24 exact. The wait allows up
            // to 20 physics steps for the start.
            Time.captureFramerate = 24;
            for (int wait = 0; wait < 20 && !creature.WhiteHeating; wait++) yield return new WaitForFixedUpdate();
            Check(creature.WhiteHeating && creature.WhiteHeatTrigger == "low health" &&
                  creature.LowHealthWhiteHeatUsed,
                "low health starts exclusive white heat once");
            Check(WhiteHeatAudio.Breath != null && WhiteHeatAudio.Jet != null,
                "embedded breathing and steam audio decoded");

            CameraSetup();
            // The render camera mirrors Landfall's gameplay scope range; captured
            // frames contain no controls or debugging text.
            camera.farClipPlane = 1600f;
            camera.fieldOfView = 43f;
            var fill = new GameObject("WhiteHeat_Demo_Fill");
            var fillLight = fill.AddComponent<Light>();
            fillLight.type = LightType.Directional;
            fillLight.intensity = 0.75f;
            fillLight.color = new Color(1f, .96f, .89f);
            fillLight.shadows = LightShadows.None;
            fill.transform.rotation = Quaternion.Euler(32f, -65f, 0f);
            string directory = "C:/Users/tester/Documents/Codex/2026-11-01/x/work/whiteheat_frames";
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(directory);
            // The 1280x720 target has a 24-bit depth buffer and 2x MSAA. The RGB24 texture matches
            // the ReadPixels rectangle and has no mipmaps.
            var renderTexture = new RenderTexture(1280, 720, 24);
            renderTexture.antiAliasing = 2;
            var image = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            // Axes and focus are frozen at capture start, so every shot is framed from the
            // creature's starting pose.
            Vector3 forward = subject.transform.forward;
            Vector3 right = subject.transform.right;
            Vector3 focus = creature.Body.position;
            int activeFrames = 0, hitFrames = 0;
            float driftMaximum = 0f;
            // 1416 frames at 24 fps give 59 seconds of footage.
            const int frameCount = 1416;
            for (int frame = 0; frame < frameCount; frame++)
            {
                yield return new WaitForEndOfFrame();
                float t = frame / 24f;
                if (t > 17f && t < 40f)
                    targetLock.Shift(targetPosition + right * (Mathf.Sin((t - 17f) * .22f) * 5f) - targetUnit.transform.position);
                Vector3 mouth = creature.WhiteHeatMouth;
                // Shot schedule in seconds: wide gameplay view to 6, mouth close-up to 14, high
                // side view to 32, low downstream view to 40, high side view to 51, then gameplay
                // framing.
                if (t < 6f)
                {
                    // Open on Landfall's normal far-left gameplay framing: the
                    // Giant still dominates the scene, but the complete
                    // mouth is no longer the entire frame.
                    camera.fieldOfView = 43f;
                    camera.transform.position = focus + forward * 64f + right * 77f + Vector3.up * 39f;
                    camera.transform.LookAt(focus + Vector3.up * 30f);
                }
                else if (t < 14f)
                {
                    camera.fieldOfView = 40f;
                    camera.transform.position = mouth + forward * 25f + right * 22f + Vector3.up * 2f;
                    camera.transform.LookAt(mouth - forward * 1.5f);
                }
                else if (t < 32f)
                {
                    // Clear late-body establishing shot. The tail/rear-body handoff
                    // happens here, before the close shock wave reaches the camera.
                    camera.fieldOfView = 51f;
                    camera.transform.position = focus + right * 151f + forward * 76f + Vector3.up * 66f;
                    camera.transform.LookAt(focus + forward * 78f + Vector3.up * 21f);
                }
                else if (t < 40f)
                {
                    // Low, ground-level downstream view so the massive shock
                    // reads against a real horizon. Pulled just far enough back to
                    // keep the Giant's full rear silhouette, with the opposite
                    // firing line as an optical leading edge.
                    camera.fieldOfView = 49f;
                    camera.transform.position = targetPosition + right * 40f - forward * 28f + Vector3.up * 19f;
                    camera.transform.LookAt(targetPosition + Vector3.up * 5f);
                }
                else if (t < 51f)
                {
                    camera.fieldOfView = 51f;
                    camera.transform.position = focus + right * 151f + forward * 76f + Vector3.up * 66f;
                    camera.transform.LookAt(focus + forward * 78f + Vector3.up * 21f);
                }
                else
                {
                    // Return to normal gameplay framing well before the Giant's
                    // post-use recovery finishes, so the match-end reveal matches
                    // Landfall rather than remaining a cinematic endpoint.
                    camera.fieldOfView = 43f;
                    camera.transform.position = focus + forward * 64f + right * 77f + Vector3.up * 39f;
                    camera.transform.LookAt(focus + Vector3.up * 32f);
                }
                camera.targetTexture = renderTexture;
                // ReadPixels reads from RenderTexture.active, so the render target must become
                // active before the read. The prior active texture and a null targetTexture are
                // restored so normal screen rendering resumes.
                var priorRender = RenderTexture.active;
                camera.Render();
                RenderTexture.active = renderTexture;
                image.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
                image.Apply();
                // Frame numbers are zero-padded to five digits, for example frame 37 becomes
                // 00037.jpg, at JPEG quality 93.
                File.WriteAllBytes(directory + "/" + frame.ToString("D5") + ".jpg",
                    image.EncodeToJPG(93));
                RenderTexture.active = priorRender;
                camera.targetTexture = null;
                if (creature.WhiteHeating)
                {
                    // During the ultimate, any health below max, or any nonzero ordinary attack
                    // counter, records a failure on that frame.
                    if (!(targetUnit.data.health == targetUnit.data.maxHealth &&
                          dummies.All(unit => unit.data.health == unit.data.maxHealth)))
                        Check(false, "prototype white heat never damages enemy or nearby units");
                    if (creature.StompCount + creature.TailSweepCount + creature.BiteCount +
                        creature.AirClawCount + creature.AirBiteCount != 0)
                        Check(false, "ordinary attacks suspended during ultimate");
                    var vfx = FindObjectOfType<WhiteHeatVfx>();
                    // Drift is the largest distance seen between the effect's origin and the live
                    // mouth position.
                    if (vfx != null) driftMaximum = Mathf.Max(driftMaximum,
                        Vector3.Distance(vfx.Origin, creature.WhiteHeatMouth));
                    // The window from WhiteHeatTime 15 to 45 is 30 s, or 720 frames at 24 fps. The
                    // final check allows 716 to 723 to absorb boundary frames.
                    if (creature.WhiteHeatTime >= 15f && creature.WhiteHeatTime < 45f)
                    {
                        activeFrames++;
                        if (creature.WhiteHeatHasHit) hitFrames++;
                    }
                }
                // Logs once every 144 frames, which is every 6 seconds.
                if (frame % 144 == 0)
                    Record("WHITE_FRAME=" + frame + " t=" + t + " phase=" + creature.WhiteHeatPhase +
                        " range=" + creature.WhiteHeatDistance + " hit=" + creature.WhiteHeatHasHit);
                // Frame 480 (t=20) is copied as the preview image, overwriting any earlier copy.
                if (frame == 480)
                    File.Copy(directory + "/" + frame.ToString("D5") + ".jpg",
                        "C:/Users/tester/Documents/Codex/2026-11-01/x/work/whiteheat_preview.jpg", true);
                // These frames fall at t = 6, 14, 30 and 47.
                if (frame == 144 || frame == 336 || frame == 720 || frame == 1128)
                    // Sample while the output is active rather than between uses;
                    // otherwise inactive ground/idle animation can look superficially fine.
                    if (creature.WhiteHeating) CheckAirPoseCoverage("white heat t=" + (t));
            }
            // Setting captureFramerate to 0 returns time stepping to real time.
            Time.captureFramerate = 0;
            camera.targetTexture = null;
            renderTexture.Release();
            UnityEngine.Object.Destroy(renderTexture);
            UnityEngine.Object.Destroy(image);
            Check(activeFrames >= 716 && activeFrames <= 723, "sustained output lasts thirty seconds at 24fps frames=" + activeFrames);
            Check(hitFrames > 600 && driftMaximum < .001f, "head-bound origin and collision-synchronized feedback hitFrames=" + hitFrames + " drift=" + driftMaximum);
            Check(targetUnit.data.health == targetUnit.data.maxHealth &&
                  dummies.All(unit => unit.data.health == unit.data.maxHealth),
                "full six-stage prototype deals zero damage");
            // By the end of capture the ultimate must have finished, with both counters cleared
            // and the low-health trigger no longer asking again.
            Check(!creature.WhiteHeating && creature.GroundRounds == 0 && creature.AirRounds == 0 &&
                  !(bool)CallCreature("WantsWhiteHeat"), "recovery clears counters and low-health trigger does not loop");

            yield return new WaitForSeconds(0.4f);
            Check(FindObjectsOfType<WhiteHeatVfx>().Length == 0,
                "residual steam and effects clean up after recovery");
            // Full health keeps the low-health trigger from competing, so the start must be
            // credited to three ground chains.
            subject.data.health = subject.data.maxHealth;
            CallCreature("ResetWhiteHeatBattle");
            for (int loop = 0; loop < 3; loop++)
                for (int index = 0; index < 5; index++)
                    CallCreature("GroundAttackCompleted", index);
            yield return new WaitForSeconds(0.2f);
            Check(creature.WhiteHeating && creature.WhiteHeatTrigger == "three ground chains",
                "ground chain threshold actually starts the controller");

            // Push the target far beyond reach to confirm the range cap.
            Vector3 anchor = AirTargets.Position(targetUnit);
            // The displacement puts the target 12000 units ahead of the frozen focus and 35 units
            // up.
            targetLock.Shift(focus + forward * 12000f + Vector3.up * 35f - anchor);
            // Writes private state directly through SetProbeField, then runs one UpdateWhiteHeat,
            // so WhiteHeatDistance reflects this single update.
            SetProbeField(creature, "<WhiteHeatTime>k__BackingField", 14.2f);
            SetProbeField(creature, "whiteYaw", 0f);
            SetProbeField(creature, "whitePitch", 0f);
            CallCreature("UpdateWhiteHeat");
            Check(Mathf.Abs(creature.WhiteHeatDistance - ShodaiCreature.WhiteHeatRange) < 0.1f,
                "maximum range is ten thousand metres");
            // Shifts the target back by the displacement from its current position to the saved
            // anchor.
            targetLock.Shift(anchor - AirTargets.Position(targetUnit));
            // Cancelling and resetting clears the ground-chain run before five air chains are fed.
            CallCreature("CancelWhiteHeat");
            CallCreature("ResetWhiteHeatBattle");
            for (int loop = 0; loop < 5; loop++)
            {
                CallCreature("AirAttackCompleted", 0);
                CallCreature("AirAttackCompleted", 1);
            }
            yield return new WaitForSeconds(0.1f);
            Check(creature.WhiteHeating && creature.WhiteHeatTrigger == "five air chains",
                "air chain threshold actually starts the controller");
            // Zero health alone must end white heat and remove every WhiteHeatVfx within 0.1 s.
            subject.data.health = 0f;
            yield return new WaitForSeconds(0.1f);
            Check(!creature.WhiteHeating && FindObjectsOfType<WhiteHeatVfx>().Length == 0,
                "death interrupts and destroys ultimate effects safely");
            Record("WHITE_HEAT_SUITE_PASS");
            Application.Quit();
        }
    }
}
