/*
 * Runs two coroutine test suites on a spawned creature. Each suite drives the creature through a
 * scripted scenario, asserts outcomes with Check, logs markers with Record, and then calls
 * Application.Quit(0), so each suite has to be the last thing run. The height suite places target
 * units at measured heights through TraitTargetLock shifts, calling Physics.SyncTransforms after
 * each move so AirTargets reads fresh positions. It then enters battle and checks damage totals,
 * targeting and chase speed. The ragdoll suite kills the creature with native damage and samples
 * corpse physics over 504 captured frames. It then checks impulse response, cleanup on destroy,
 * and death during the white-heat attack.
 */
using BepInEx;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Landfall.TABS.AI.Components;
using System.Collections;
using System.IO;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace BraneVio.ValdaLor
{
    public sealed partial class ShodaiTest : MonoBehaviour
    {
        /// <summary>
        /// Spawns the creature with movement held and verifies its scale, health and mass. It then
        /// tests the 10 m air-classification rule at exact boundaries, on flat ground and on a
        /// raised platform, before running a timed battle.
        /// </summary>
        private IEnumerator HeightScaleSuite()
        {
            Record("HEIGHT_SCALE_SUITE_START");
            subject = Spawn(ShodaiPlugin.Blueprint, new Vector3(-12f, Ground(new Vector3(-12f,0,0)), 0f), Team.Red, 1f);
            // Waits at most 1000 frames for the component to appear. If it never does, creature
            // stays null and the next line throws.
            for (int i = 0; i < 1000 && subject.GetComponent<ShodaiCreature>() == null; i++) yield return null;
            creature = subject.GetComponent<ShodaiCreature>(); creature.HoldMovement = true;
            CheckScaleEighty(); CheckCoverage(); creature.ResetGait();
            // TotalMass must be ten times IceMass within 0.001. For example, a ratio of 10.0005
            // passes.
            Check(subject.data.health == ShodaiPlugin.Health && Mathf.Abs(creature.TotalMass / ShodaiPlugin.IceMass - 10) < 0.001f, "HP and ten-Ice-Giant mass preserved");
            // The point 80 units ahead has its y snapped to the terrain, so victims spawned there
            // stand on the ground.
            Vector3 far = creature.Body.position + subject.transform.forward * 80; far.y = Ground(far);
            Unit victim = Spawn(ShodaiPlugin.Wobbler, far, Team.Blue, 1f), raisedVictim = Spawn(ShodaiPlugin.Wobbler, far + Vector3.forward * 8f, Team.Blue, 1f);
            // Reads the database's Units field by reflection, whatever its visibility. First on
            // the next line throws if no blueprint has that name.
            var blueprints = (List<UnitBlueprint>)LandfallUnitDatabase.GetDatabase().GetType().GetField("Units", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(LandfallUnitDatabase.GetDatabase());
            Unit valkyrieVictim = Spawn(blueprints.First(b => b.Name == "UNIT_VIKING_VALKYRIE"), far + Vector3.back * 8f, Team.Blue, 1f);
            // 50000 health keeps every victim alive for the whole battle. The exact expected
            // totals checked after the battle start from this value.
            foreach (Unit u in new[] { victim, raisedVictim, valkyrieVictim }) u.data.health = u.data.maxHealth = 50000;
            yield return new WaitForSeconds(.3f);
            TraitTargetLock groundLock = victim.gameObject.AddComponent<TraitTargetLock>();
            TraitTargetLock raisedLock = raisedVictim.gameObject.AddComponent<TraitTargetLock>();
            TraitTargetLock valkyrieLock = valkyrieVictim.gameObject.AddComponent<TraitTargetLock>();
            float groundHeight = Ground(far);
            // Shift moves by a delta, so the delta is target height minus current height. With
            // ground at 3 and the victim at 4, the shift is 8.99, leaving it 9.99 m above ground.
            raisedLock.Shift(Vector3.up * (groundHeight + 9.99f - AirTargets.Position(raisedVictim).y));
            // Moved transforms are pushed into the physics scene so that IsFlying's queries see
            // the new position.
            Physics.SyncTransforms();
            Check(!AirTargets.IsFlying(raisedVictim), "ordinary Wobbler below 10m remains ground");
            // Exactly 10 m must count as air, so the threshold is inclusive.
            raisedLock.Shift(Vector3.up * (groundHeight + 10f - AirTargets.Position(raisedVictim).y));
            Physics.SyncTransforms();
            Check(AirTargets.IsFlying(raisedVictim), "ordinary Wobbler exactly 10m qualifies as air");
            // Raises the victim to 10.01 m so that small physics drift during battle cannot drop
            // it back under the threshold.
            raisedLock.Shift(Vector3.up * .01f);
            groundLock.Shift(Vector3.up * (groundHeight + 2f - AirTargets.Position(victim).y));
            valkyrieLock.Shift(Vector3.up * (groundHeight + 9.9f - AirTargets.Position(valkyrieVictim).y));
            Physics.SyncTransforms();
            Check(!AirTargets.IsFlying(valkyrieVictim), "winged native unit below 10m is ground under height rule");
            var platform = new GameObject("HeightTestPlatform");
            // The box is 1 unit tall and centred on the transform, so its top surface sits 0.5
            // above platform.transform.position.
            platform.transform.position = far + Vector3.forward * 30f + Vector3.up * 20f;
            BoxCollider raisedFloor = platform.AddComponent<BoxCollider>(); raisedFloor.size = new Vector3(10,1,10);
            // 10.4 above the box centre is 9.9 above its top surface, so the victim must still
            // read as ground.
            raisedLock.Shift(platform.transform.position + Vector3.up * 10.4f - AirTargets.Position(raisedVictim));
            Physics.SyncTransforms();
            Check(!AirTargets.IsFlying(raisedVictim), "height measured from local raised platform not world zero");
            // Adding 0.2 gives 10.1 above the surface, which crosses the threshold.
            raisedLock.Shift(Vector3.up * .2f); Physics.SyncTransforms();
            Check(AirTargets.IsFlying(raisedVictim), "10.1m above raised platform qualifies");
            // Returns the victim to its original column at 10.01 above far's ground height,
            // matching its pre-platform state.
            raisedLock.Shift(far + Vector3.forward * 8f + Vector3.up * 10.01f - AirTargets.Position(raisedVictim));
            // Destroyed immediately so that the floor no longer affects height measurement once
            // battle starts.
            DestroyImmediate(platform); Physics.SyncTransforms();
            // WaitForSeconds counts scaled time, so the waits below elapse at twice real speed.
            ServiceLocator.GetService<GameStateManager>().EnterBattleState(); Time.timeScale = 2f;
            yield return new WaitForSeconds(.5f);
            Check(creature.Roaring && !creature.Walking, "opening roar preserved at new scale");
            yield return new WaitForSeconds(11.9f);
            // After 0.5 + 11.9 = 12.4 s, twelve ticks of 40 leave 50000 − 480 = 49520. The check
            // uses exact equality, so one extra or missed tick fails it.
            Check(victim.data.health == 49520 && valkyrieVictim.data.health == 49520, "ground and low winged targets take 40 per second for twelve ticks");
            // Twelve ticks of 80 remove 960, leaving 49040.
            Check(raisedVictim.data.health == 49040, "height-qualified non-flying unit takes 80 per second for twelve ticks");
            Check(creature.CombatTarget == raisedVictim && creature.ChaseSpeedMultiplier == ShodaiCreature.AirChaseSpeedMultiplier, "height-qualified unit gains air priority and 1.75 chase multiplier");
            // Dropping 2 m from about 10.01 leaves roughly 8 m. One fixed update lets the creature
            // reclassify the target and reset its multiplier to 1.
            raisedLock.Shift(Vector3.down * 2f); yield return new WaitForFixedUpdate();
            Check(!AirTargets.IsFlying(raisedVictim) && creature.ChaseSpeedMultiplier == 1, "descending below 10m restores ground classification and speed");
            // Each nested coroutine runs to completion before the next step.
            yield return TestNativeHits();
            yield return TestExpandedHeadHit();
            Vector3 oldPosition = creature.Body.position;
            // Sinks the body 5 m. After two physics steps it must have climbed back to within 0.1
            // of its old height and still be kinematic.
            creature.Body.position -= Vector3.up * 5f;
            yield return new WaitForFixedUpdate(); yield return new WaitForFixedUpdate();
            Check(creature.RecoveryCount > 0 && creature.Body.position.y >= oldPosition.y - .1f && creature.Body.isKinematic, "enlarged body recovers from underground and retains knockback immunity");
            Capture("scale80_height_preview.png", false);
            Capture("scale80_height_colliders.png", true);
            Record("HEIGHT_SCALE_SUITE_PASS");
            Application.Quit(0);
        }

        /// <summary>
        /// Kills the creature with native damage and measures the corpse frame by frame. It then
        /// checks impulses, cleanup, and death during the white-heat attack.
        /// </summary>
        private IEnumerator RagdollSuite()
        {
            Record("RAGDOLL_SUITE_START");
            Vector3 liveSpot = new Vector3(-8f,0,0); liveSpot.y = Ground(liveSpot);
            subject = Spawn(ShodaiPlugin.Blueprint, liveSpot, Team.Red, 1f);
            yield return new WaitForSeconds(.5f);
            creature = subject.GetComponent<ShodaiCreature>();
            creature.HoldMovement = true;
            // Two units are spawned far from the creature with 1e7 health so they survive the
            // whole run. The victim is used again in the final roar-silence check.
            Unit victim = Spawn(ShodaiPlugin.Wobbler, new Vector3(90f, Ground(new Vector3(90,0,70)),70f),Team.Blue,1);
            Unit player = Spawn(ShodaiPlugin.Wobbler, new Vector3(-90f, Ground(new Vector3(-90,0,70)),70f),Team.Red,1);
            player.data.health = player.data.maxHealth = 1e7f;
            player.gameObject.AddComponent<TraitTargetLock>();
            victim.data.health = victim.data.maxHealth = 1e7f;
            victim.gameObject.AddComponent<TraitTargetLock>();
            Check(creature != null && !creature.RagdollActive && creature.DeathBodies.Count == 0, "no ragdoll bodies or joints allocated while alive");
            Check(subject.data.health == ShodaiPlugin.Health && creature.Parts.Count == 28, "living health and full-body hit volumes unchanged");
            Vector3 launchAnchor = creature.Body.position;
            // A huge impulse on a kinematic body must leave it within 0.01 of its anchor.
            creature.Body.AddForce(Vector3.one * 100000000f, ForceMode.Impulse);
            yield return new WaitForSeconds(.2f);
            Check(creature.Body.isKinematic && Vector3.Distance(launchAnchor, creature.Body.position) < .01f, "living Godzilla remains immune to knockback");
            ServiceLocator.GetService<GameStateManager>().EnterBattleState();
            // Resets the gait after 12.4 s of battle so the head, pelvis and neck baselines are
            // taken from a neutral pose.
            yield return new WaitForSeconds(12.4f); creature.ResetGait();
            // ToDictionary throws if two bones share a name. The suite looks up Head and Pelvis by
            // name.
            var bones = creature.Visual.GetComponentsInChildren<Transform>().ToDictionary(t=>t.name);
            float originalHead = bones["Head"].position.y, originalPelvis = bones["Pelvis"].position.y;
            // Stores the head's rotation relative to the pelvis, so the neck angle measured later
            // ignores how the whole body turns.
            Quaternion originalNeck = Quaternion.Inverse(bones["Pelvis"].rotation) * bones["Head"].rotation;
            // Snapshots these counters so that later checks can prove the corpse adds no footfalls
            // or damage events.
            int footfalls = creature.Footfalls, damageEvents = creature.DamageEvents;
            CameraSetup(); camera.fieldOfView=43; camera.farClipPlane=800;
            var fill = new GameObject("Ragdoll_Demo_Fill"); var fillLight = fill.AddComponent<Light>(); fillLight.type=LightType.Directional; fillLight.intensity=.9f; fillLight.color=new Color(1f,.96f,.9f); fillLight.shadows=LightShadows.None; fill.transform.rotation=Quaternion.Euler(30,-60,0);
            // Frames are written to a fixed absolute folder, which is created if it is missing.
            string framePath="C:/Users/talnodex/Documents/Codex/2026-11-01/x/work/ragdoll_frames"; Directory.CreateDirectory(framePath);
            var shot=new RenderTexture(1280,720,24); shot.antiAliasing=4; var frame=new Texture2D(1280,720,TextureFormat.RGB24,false);
            Vector3 forward=subject.transform.forward, right=subject.transform.right;
            Vector3 focus=launchAnchor - forward*13 + Vector3.up*19, position=focus + right*118 + forward*100 + Vector3.up*47;
            // With captureFramerate at 24, game time advances 1/24 s per frame regardless of
            // render speed. The 504 frames therefore cover 21 s.
            camera.transform.position=position; camera.transform.LookAt(focus); Time.captureFramerate=24;
            float maxGap=0, maxSpeed=0, minimumFloor=float.MaxValue, maxTerrainPenetration=0, finalTerrainPenetration=0, maxNeckExcursion=0;
            for(int frameIndex=0;frameIndex<504;frameIndex++)
            {
                // At frame 24 (one second in), immunity is cleared so the lethal damage is not
                // ignored.
                if(frameIndex==24){ subject.data.immunityForSeconds=0; subject.data.healthHandler.TakeDamage(3000000,Vector3.zero); }
                yield return new WaitForEndOfFrame();
                // Checks are made four frames after the killing blow, giving death handling time
                // to build the ragdoll.
                if(frameIndex==28)
                {
                    Check(subject.data.Dead && creature.RagdollActive, "native lethal damage activates death ragdoll");
                    // 28 bodies linked as a tree need one joint fewer, so 27.
                    Check(creature.DeathBodies.Count==28 && creature.DeathJoints.Count==27, "28 physical bodies and 27 articulated joints");
                    Check(creature.DeathBodies.All(r=>!r.isKinematic && r.useGravity), "all corpse parts driven by native gravity");
                    Check(creature.Parts.All(p=>!p.Box.enabled) && !creature.Body.detectCollisions, "living animation envelopes disabled on corpse");
                    Check(Mathf.Abs(creature.TotalMass/(ShodaiPlugin.IceMass*10)-1)<.00001f,"corpse conserves ten Ice Giants of mass="+creature.TotalMass);
                    Check(subject.GetComponentInChildren<RigidbodyHolder>().AllRigs.Length==28 && subject.data.mainRig.name=="Ragdoll_Pelvis", "native rigidbody APIs point to corpse bodies and pelvis");
                }
                if(creature.RagdollActive)
                {
                    // Reset every frame, so after the loop this holds only the last frame's
                    // penetration. maxTerrainPenetration keeps the worst value over the whole run.
                    finalTerrainPenetration=0;
                    // Gap is the world distance between a joint's anchor on its own body and on
                    // the connected body. A perfectly held joint reads 0.
                    foreach(ConfigurableJoint joint in creature.DeathJoints) maxGap=Mathf.Max(maxGap, Vector3.Distance(joint.transform.TransformPoint(joint.anchor), joint.connectedBody.transform.TransformPoint(joint.connectedAnchor)));
                    // minimumFloor is the lowest collider bound relative to the spawn ground
                    // height, so negative values mean it dipped below that level.
                    foreach(Rigidbody rigidBody in creature.DeathBodies){maxSpeed=Mathf.Max(maxSpeed,rigidBody.velocity.magnitude);minimumFloor=Mathf.Min(minimumFloor,rigidBody.GetComponent<Collider>().bounds.min.y-liveSpot.y);}
                    foreach(Rigidbody rigidBody in creature.DeathBodies)
                    {
                        Collider solid=rigidBody.GetComponent<Collider>();
                        // OverlapBox on the axis-aligned bounds, across all layers and ignoring
                        // triggers, only gathers candidates. ComputePenetration below gives the
                        // true depth.
                        foreach(Collider other in Physics.OverlapBox(solid.bounds.center,solid.bounds.extents,Quaternion.identity,~0,QueryTriggerInteraction.Ignore))
                        {
                            // Units, damagables, layers 23 and 24, and anything with a rigidbody
                            // are skipped, so only static scenery counts as terrain.
                            if(other.GetComponentInParent<Unit>()!=null || other.GetComponentInParent<Damagable>()!=null || other.gameObject.layer==23 || other.gameObject.layer==24 || other.attachedRigidbody!=null) continue;
                            Vector3 direction;float distance;
                            if(Physics.ComputePenetration(solid,solid.transform.position,solid.transform.rotation,other,other.transform.position,other.transform.rotation,out direction,out distance))
                            { maxTerrainPenetration=Mathf.Max(maxTerrainPenetration,distance); finalTerrainPenetration=Mathf.Max(finalTerrainPenetration,distance); }
                        }
                    }
                    maxNeckExcursion=Mathf.Max(maxNeckExcursion,Quaternion.Angle(originalNeck, Quaternion.Inverse(bones["Pelvis"].rotation)*bones["Head"].rotation));
                }
                // Passing this command-line flag skips rendering, but every metric above is still
                // gathered.
                if(!Environment.GetCommandLineArgs().Contains("--ragdoll-skip-frames"))
                {
                    // Renders into the off-screen texture and restores the previously active
                    // render texture afterwards.
                    camera.targetTexture=shot; RenderTexture previous=RenderTexture.active; camera.Render(); RenderTexture.active=shot;
                    frame.ReadPixels(new Rect(0,0,1280,720),0,0); frame.Apply();
                    // Names are zero-padded to five digits, so frame 7 becomes 00007.jpg, encoded
                    // at quality 91.
                    File.WriteAllBytes(framePath+"/"+frameIndex.ToString("D5")+".jpg",frame.EncodeToJPG(91)); RenderTexture.active=previous; camera.targetTexture=null;
                }
                // Logs at frames 0, 96, 192, 288, 384 and 480.
                if(frameIndex%96==0) Record("RAGDOLL_FRAME="+frameIndex+" headY="+bones["Head"].position.y+" timeScale="+Time.timeScale+" pelvis="+bones["Pelvis"].position+" gap="+maxGap+" speed="+maxSpeed+" floor="+minimumFloor);
            }
            // captureFramerate stays at 24 until the end of the suite, so the later waits still
            // step in fixed 1/24 s increments.
            Time.timeScale=1f; Time.captureFramerate=24; shot.Release(); Destroy(shot); Destroy(frame);
            Check(originalHead-bones["Head"].position.y > 20f, "head falls by over twenty meters through physical collapse");
            Check(originalPelvis-bones["Pelvis"].position.y > 5f && maxNeckExcursion > 15f, "torso and neck articulate independently instead of falling as a statue");
            Check(maxGap < .6f && maxSpeed < 45f, "joints stay connected without explosive solver velocities gap="+maxGap+" maxSpeed="+maxSpeed);
            Check(maxTerrainPenetration < .75f, "actual terrain contact penetration stays below tolerance depth="+maxTerrainPenetration+" AABB lower bound="+minimumFloor);
            Check(finalTerrainPenetration < .12f, "settled corpse terrain penetration="+finalTerrainPenetration);
            Check(creature.RecoveryCount==0 && creature.Footfalls==footfalls && creature.DamageEvents==damageEvents, "corpse does not ground-snap walk or stomp");
            Check(!creature.Roaring && !creature.WhiteHeating && !creature.FightingAir, "death interrupts every attack controller");
            Rigidbody chest=creature.DeathBodies.First(r=>r.name=="Ragdoll_Chest"); Vector3 chestBeforeImpulse=chest.position;
            // An impulse of mass × 6 gives every body the same 6 m/s upward velocity change,
            // whatever its mass.
            foreach(Rigidbody rigidBody in creature.DeathBodies) rigidBody.AddForce(Vector3.up*rigidBody.mass*6,ForceMode.Impulse);
            for(int impulseFrame=0;impulseFrame<4;impulseFrame++) yield return null;
            Record("CORPSE_IMPULSE displacement="+Vector3.Distance(chestBeforeImpulse,chest.position)+" kinematic="+chest.isKinematic+" timeScale="+Time.timeScale);
            Check(Vector3.Distance(chestBeforeImpulse,chest.position)>.2f,"settled corpse still responds to external native physics impulses");
            Destroy(subject.gameObject);
            // Destroy takes effect at the end of the frame, so two frames pass before searching
            // for leftovers.
            yield return null; yield return null;
            Check(FindObjectsOfType<Rigidbody>().All(r=>!r.name.StartsWith("Ragdoll_")), "deleting unit cleans every corpse body and joint");
            // Respawns at the same spot to test death while an attack is running.
            subject = Spawn(ShodaiPlugin.Blueprint, liveSpot, Team.Red, 1f);
            for(int i=0;i<1000 && subject.GetComponent<ShodaiCreature>()==null;i++) yield return null;
            creature=subject.GetComponent<ShodaiCreature>(); yield return null;
            Check(creature != null, "secondary Godzilla initialization completed");
            CallCreature("BeginWhiteHeat");
            yield return new WaitForSeconds(.2f);
            // Immunity is cleared again so that this lethal hit lands during the attack.
            subject.data.immunityForSeconds=0; subject.data.healthHandler.TakeDamage(100000000,Vector3.zero);
            yield return new WaitForSeconds(.3f);
            Check(creature.RagdollActive && !creature.WhiteHeating && !creature.Roaring && !RoarSilence.IsSilenced(victim), "death during ultimate cancels shielded attack and roar silence");
            // Setting 0 returns game time to real-time stepping.
            Time.captureFramerate=0;
            Record("RAGDOLL_SUITE_PASS frames=504 fps=24 maxJointGap="+maxGap+" minimumFloor="+minimumFloor+" finalTerrainPenetration="+finalTerrainPenetration+" maxRelativeNeckAngle="+maxNeckExcursion);
            Application.Quit(0);
        }
    }
}
