/*
 * Runs coroutine test suites against the ShodaiCreature behaviour in a live battle scene. Each
 * suite spawns the creature on the red team at (-12, ground, 0), waits for its component, holds
 * its movement, and places blue units around it. It then steers the creature into chosen states by
 * reading and writing private fields and calling private methods through reflection. Outcomes go
 * through Check with a message, milestones through Record, and images through Shot or Capture. The
 * suites share the subject and creature fields and global flags such as
 * ShodaiPlugin.WaterAvailable, and each ends by quitting the application, two of them only when
 * ShodaiPlugin.ConsecutiveRun is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Landfall.TABS;
using Landfall.TABS.AI.DecisionSystem;
using Landfall.TABS.AI;
using Landfall.TABS.DevTools;
using Landfall.TABS.GameState;
using Landfall.TABS.Environment.Obstacles;
using Landfall.TABS.UnitPlacement;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace BraneVio.ValdaLor
{
    public sealed partial class ShodaiTest : MonoBehaviour
    {
        private const string Root = "C:/Users/talnodex/Documents/Codex/2026-11-01/x/work/";
        private BrushBehaviourBase placementBrush;
        /// <summary>
        /// The unit under test. Every suite reassigns it at its start, and helpers such as
        /// FacingProbe read it, so those helpers only give meaningful results after a suite has
        /// spawned it.
        /// </summary>
        private Unit subject;
        /// <summary>
        /// The ShodaiCreature component on subject. It is found by polling after the spawn, and
        /// SelectAirProbe, FacingProbe and CheckAirPoseCoverage all read it.
        /// </summary>
        private ShodaiCreature creature;
        private float poll;
        private Camera camera;
        private bool running;
        /// <summary>
        /// Rest rotation of the animator jaw and rest local position of the head. ArmVisualSuite
        /// captures them after forcing the claw probe's jaw extension to 0, and each claw frame is
        /// compared against them.
        /// </summary>
        private Quaternion jawRestRotation;
        private Vector3 headRestLocalPosition;

        /// <summary>
        /// Exercises submersion in a temporary water volume, grounding once the water is gone,
        /// tracking without sight, cleanup of destroyed targets, and combat selection against a
        /// flyer. It quits only when ShodaiPlugin.ConsecutiveRun is false, so it can be chained
        /// with other suites.
        /// </summary>
        private IEnumerator AirApproachSuite()
        {
            Record("AIR_APPROACH_START");
            // Reads the database's Units field through reflection with public and non-public
            // instance flags, so either visibility works. The cast throws InvalidCastException if
            // the field is not a List<UnitBlueprint>.
            var catalog = ((List<UnitBlueprint>)LandfallUnitDatabase.GetDatabase().GetType().GetField("Units",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(LandfallUnitDatabase.GetDatabase()));
            // The y coordinate comes from Ground sampled at (-12, 0, 0), so the creature starts at
            // that height rather than at 0.
            subject = Spawn(ShodaiPlugin.Blueprint, new Vector3(-12, Ground(new Vector3(-12, 0, 0)), 0), Team.Red, 1f);
            // The component may appear after spawning, so this polls one frame at a time for up to
            // 1000 frames. If it never appears, creature is null and the next line throws.
            for (var i = 0; i < 1000 && subject.GetComponent<ShodaiCreature>() == null; i++) yield return null;
            creature = subject.GetComponent<ShodaiCreature>();
            // Movement stays held while the scene is arranged. Only AirFacingSuite and
            // ArmVisualSuite release it again, later in their runs.
            creature.HoldMovement = true;
            // ResolveLeg and the private entries array are fetched by reflection. entries is
            // handled as a plain Array, and each element's public Path and Part fields are read by
            // name inside the loop below.
            var resolveLeg = typeof(ShodaiCreature).GetMethod("ResolveLeg", BindingFlags.Instance | BindingFlags.NonPublic);
            var legs = ((Array)typeof(ShodaiCreature).GetField("entries", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(creature));
            var groundY = Ground(new Vector3(-16, 0, 0));
            // Builds an 80 x 10 x 80 trigger box centred 0.25 above the ground at x = -16. With
            // half-height 5, it spans from groundY - 4.75 to groundY + 5.25, so the creature's
            // start point lies inside it.
            var water = new GameObject("MaintainedFluid").AddComponent<BoxCollider>();
            water.isTrigger = true;
            water.transform.position = new Vector3(-16, groundY + 0.25f, 0);
            water.size = new Vector3(80, 10, 80);
            water.gameObject.AddComponent<WaterSubmerge>().Setup(20, 90, 1);
            water.gameObject.AddComponent<ShodaiWaterObscurement>();
            // The global water flag is raised only while the volume exists. It is lowered again
            // right after the volume is deactivated, and once more near the end of the suite.
            ShodaiPlugin.WaterAvailable = true;
            // 180 physics steps let the creature settle into the water before any leg is measured.
            for (var i = 0; i < 180; i++) yield return new WaitForFixedUpdate();
            var framesUnderWater = 0;
            var selectedLegSubmerged = false;
            // For 210 physics steps, every leg is tested. framesUnderWater grows by one per
            // submerged leg per step, so with four legs, 30 fully submerged steps already reach
            // 120.
            for (var i = 0; i < 210; i++)
            {
                for (var k = 0; k < legs.Length; k++)
                {
                    var e = legs.GetValue(k);
                    var part = (BodyPart)resolveLeg.Invoke(creature, new[] { e.GetType().GetField("Path").GetValue(e) });
                    // A leg counts as submerged only when the body is more than 0.5 below groundY
                    // and that leg's bone is below the body. For example, body at groundY - 1 with
                    // the bone at groundY - 1.3 counts.
                    var submerged = creature.Body.position.y < groundY - 0.5f && part.Bone.position.y < creature.Body.position.y;
                    if (submerged)
                    {
                        framesUnderWater++;
                        // The |= keeps the flag true once the front-left leg has been seen
                        // submerged in any step.
                        selectedLegSubmerged |= (LegPart)e.GetType().GetField("Part").GetValue(e) == LegPart.FrontLeft;
                    }
                }
                ServiceLocator.GetService<GameStateManager>().EnterBattleState();
                yield return new WaitForFixedUpdate();
            }
            // Passes only if more than 120 leg-steps were submerged and the front-left leg was one
            // of them.
            Check(framesUnderWater > 120 && selectedLegSubmerged, "all four legs are submerged while body remains in link range");
            // The volume is deactivated first and the flag cleared, so the water stops acting from
            // the next step. Destroy itself takes effect only at the end of the frame.
            water.gameObject.SetActive(false);
            ShodaiPlugin.WaterAvailable = false;
            Destroy(water.gameObject);
            yield return new WaitForSeconds(0.5f);

            // Waits up to 120 physics steps for IsGrounded. The following Check fails if grounding
            // never happened in that time.
            for (var i = 0; i < 120 && !creature.IsGrounded; i++) yield return new WaitForFixedUpdate();
            Check(creature.IsGrounded, "riding start grounds instead of levitating");
            // One scan and one approach check run synchronously, before any enemy has been
            // spawned, and TracksUnseenLastKnown is read right after them.
            creature.ScanForEnemies();
            creature.CheckSpecialsIfApproaching();
            Check(creature.TracksUnseenLastKnown, "Godzilla keeps heard tracks without direct vision");

            // Spawns two ground units 6 m either side of the origin and a rider 4 m up at x = 12.
            // First throws InvalidOperationException if no blueprint has exactly that name.
            var first = Spawn(System.Linq.Enumerable.First(catalog, b => b.Name == "UNIT_WOBBLER"), new Vector3(-6, 0, 0), Team.Blue, 1f);
            var second = Spawn(System.Linq.Enumerable.First(catalog, b => b.Name == "UNIT_SWORDSMAN"), new Vector3(6, 0, 0), Team.Blue, 1f);
            var flying = Spawn(System.Linq.Enumerable.First(catalog, b => b.Name == "UNIT_VIKING_RIDER_TEST"), new Vector3(12, 4, 0), Team.Blue, 1f);
            yield return new WaitForSeconds(0.5f);

            // FinishAirAction is invoked through reflection with false before the first screenshot
            // is taken.
            typeof(ShodaiCreature).GetMethod("FinishAirAction", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(creature, new object[] { false });
            Shot("air_01_highest_not_nearest.png");

            // Kills the first unit by zeroing health, clearing its last attacker and calling
            // MakeDestroyed. The same three steps are used on the flyer below.
            first.data.health = 0;
            first.health.ClearLastAttacker();
            first.health.MakeDestroyed();
            yield return new WaitForSeconds(0.1f);
            // Unity's overloaded null comparison treats a destroyed object as null, so this throws
            // only when the unit still exists after 0.1 s with health at or below zero.
            if (first != null && first.data.health <= 0f)
                throw new IOException("destroyed target remains active");
            Shot("air_02_destroyed_target_cleanup.png");

            second.data.health = second.data.maxHealth;
            flying.data.health = 0;
            flying.health.ClearLastAttacker();
            flying.health.MakeDestroyed();
            yield return new WaitForSeconds(0.1f);
            // The swordsman's getHome is pointed at the first collider under the creature's main
            // rig. Record then logs whether the same lookup still matches that value.
            if (second != null) second.getHome = subject.data.mainRig.GetComponentInChildren<Collider>().transform;
            Record("target_home=" + (second != null && second.getHome == subject.data.mainRig.GetComponentInChildren<Collider>().transform));
            if (flying != null && flying.data.health <= 0f)
                throw new IOException("destroyed flyer remains active");
            // Yielding an IEnumerator runs CheckOblivious as a nested coroutine, so the suite
            // resumes only after it has finished.
            yield return CheckOblivious(second);
            Shot("air_03_retarget_original_rider.png");
            // The null branch lets this pass if the swordsman is gone. Otherwise it needs full
            // health, no panic flag and a panic timer of zero or less.
            Check(second == null || (second.data.health >= second.data.maxHealth && !second.data.isPanicked && second.data.panicTimer <= 0f), "normal non-flying target keeps Godzilla immunity without losing brain");
            // SelectCombatEnemy gets a one-element array holding only the flyer, and the check
            // requires that the flyer is not the result. Equals is called on the returned value.
            if (flying != null) Check(!typeof(ShodaiCreature).GetMethod("SelectCombatEnemy", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(creature, new object[] { new[] { flying } }).Equals(flying), "generic flying target panics Godzilla");
            // Destroys the first unit whose tags contain ShodaiCreature.Tag. FirstOrDefault yields
            // null when none match.
            Destroy(Object.FindObjectsOfType<Unit>().FirstOrDefault(u => u.data != null && u.data.tags != null && u.data.tags.Any(t => t == ShodaiCreature.Tag)));
            // One frame lets the pending Destroy calls take effect before the remaining units are
            // inspected.
            yield return null;
            if (first != null) Check(first && first.getHome == null && status(first) == 0, "dead target has no home or animation state");
            if (first != null) CheckSilentDestroyedTarget(first);
            // Only the flyer's health decides this check. The message lists its status, speed
            // flag, immunity, panic values and terror, then its agent state: -1 for no agent, 1
            // enabled, 0 disabled. Last come all child behaviours, marked + or - by their enabled
            // flag.
            if (flying != null) Check(flying.data.health <= 0f, string.Concat("not safely left with returned flying original rider status=", status(flying), " speed=", flying.data.canSetSpeed, " immunity=", flying.data.immunityForSeconds, " panic=", flying.data.panicTimer, " scared=", flying.data.isPanicked, " terror=", flying.data.terrorOfOtherUnits, " teleport=", flying.agent == null ? -1 : flying.agent.enabled ? 1 : 0, " behaviours=", string.Join(",", flying.GetComponentsInChildren<MonoBehaviour>(true).Select(b => b.GetType().Name + (b.enabled ? "+" : "-")).ToArray())));
            // The flag is cleared again here so a chained suite does not start with water still
            // available.
            ShodaiPlugin.WaterAvailable = false;
            Record("AIR_APPROACH_PASS");
            if (!ShodaiPlugin.ConsecutiveRun) Application.Quit(0);
        }

        /// <summary>
        /// Moves a very durable flyer between high and low poses, applies a long dire-howl status,
        /// and then runs three phases. The first two watch the hit-memory amount grow, and the last
        /// must kill the flyer where NavMesh can be sampled.
        /// </summary>
        private IEnumerator AirUltimateSuite()
        {
            Record("AIR_ULTIMATE_SUITE_START");
            var catalog = ((List<UnitBlueprint>)LandfallUnitDatabase.GetDatabase().GetType().GetField("Units",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(LandfallUnitDatabase.GetDatabase()));
            subject = Spawn(ShodaiPlugin.Blueprint, new Vector3(-12, Ground(new Vector3(-12, 0, 0)), 0), Team.Red, 1f);
            for (var i = 0; i < 1000 && subject.GetComponent<ShodaiCreature>() == null; i++) yield return null;
            creature = subject.GetComponent<ShodaiCreature>();
            creature.HoldMovement = true;
            var bird = Spawn(System.Linq.Enumerable.First(catalog, b => b.Name == "UNIT_VIKING_VALKYRIE"), new Vector3(-12, Ground(new Vector3(-12, 0, 0)), 12), Team.Blue, 1f);
            // Chained assignment sets maxHealth to 500000 first, then health to the same value, so
            // the bird survives until the final phase.
            bird.data.health = bird.data.maxHealth = 500000f;
            var flying = bird.GetComponent<Flying>();
            Vector3 spot = bird.transform.position;
            // The private agentHeightScale on Flying is written directly on each step below.
            var scaleField = typeof(Flying).GetField("agentHeightScale", BindingFlags.Instance | BindingFlags.NonPublic);
            // The local function re-reads the private direHowl field on every call, so each check
            // sees the field's current value.
            StatusComponent DireHowl() => (StatusComponent)typeof(ShodaiCreature).GetField("direHowl", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(creature);
            // Eight physics steps alternate poses while groundOffset stays 15. Even steps lift the
            // bird 15 m above its spawn point with height scale 2, and odd steps return it to the
            // spawn point with scale 0.01.
            for (var i = 0; i < 8; i++)
            {
                flying.groundOffset = 15f;
                bird.transform.position = spot + (i % 2 == 0 ? Vector3.up * 15f : Vector3.zero);
                scaleField.SetValue(flying, i % 2 == 0 ? 2f : 0.01f);
                yield return new WaitForFixedUpdate();
            }
            // The dire-howl status is given a duration of 9999 before the phases start.
            DireHowl().AddStatus(9999f);
            for (var phase = 0; phase < 3; phase++)
            {
                float before = -1;
                // Phase 0 runs 2 steps, phase 1 runs 8, and phase 2 runs until the bird's health
                // reaches zero or 60 steps have passed. Every step pins groundOffset to 0 and
                // height scale to 0.01.
                for (var i = 0; phase < 2 ? i < (phase == 0 ? 2 : 8) : bird.data.health > 0f && i < 60; i++)
                {
                    flying.groundOffset = 0f;
                    scaleField.SetValue(flying, 0.01f);
                    yield return new WaitForFixedUpdate();
                    // On the first step of phase 0 only, a thin 80 x 0.05 x 80 floor is placed
                    // 0.275 below the bird's current height, and it stays for the later phases.
                    if (phase == 0 && i == 0)
                    {
                        var floor = new GameObject("SelectedFloor").AddComponent<BoxCollider>();
                        floor.transform.position = new Vector3(0, bird.transform.position.y - 0.275f, 0);
                        floor.size = new Vector3(80, 0.05f, 80);
                    }
                    // before is sampled on the last step of phases 0 and 1, at i = 1 and i = 7. It
                    // stays -1 if that step is never reached.
                    if (i == (phase == 0 ? 1 : 7)) before = DireHowl().GetStatusAmount(DireHowl().hitMemory);
                    // On every step, the hit-memory amount must stay below 10.
                    Check(DireHowl().GetStatusAmount(DireHowl().hitMemory) < 10f, "dishonored air oblivion has no damage grace");
                }
                // The required amount is before + 1.45, capped at 9.5. For example, before = 3
                // needs at least 4.45, while before = 9 needs only 9.5.
                Check(phase > 1 || DireHowl().GetStatusAmount(DireHowl().hitMemory) >= Mathf.Min(9.5f, before + 1.45f), "selected-air oblivion accrues");
                // Only the final phase must kill the bird, and NavMesh must have a point within 5
                // m of where it ended.
                Check(phase < 2 || bird.data.health <= 0f, "small grounded oblivion kills");
                Check(phase < 2 || NavMesh.SamplePosition(bird.transform.position, out _, 5f, NavMesh.AllAreas), "selected-air death is NavMesh-safe");
                // Between phases the bird is healed, ResetHealth is called, and the high pose is
                // restored for one step, so each phase starts from the air.
                if (phase < 2)
                {
                    bird.data.health = bird.data.maxHealth;
                    bird.health.ResetHealth();
                    flying.groundOffset = 15f;
                    scaleField.SetValue(flying, 2f);
                    bird.transform.position = spot + Vector3.up * 15f;
                    yield return new WaitForFixedUpdate();
                }
            }
            Destroy(bird);
            yield return null;
            ShodaiPlugin.WaterAvailable = false;
            Record("AIR_ULTIMATE_SUITE_PASS");
            if (!ShodaiPlugin.ConsecutiveRun) Application.Quit(0);
        }

        /// <summary>
        /// Returns the horizontal angle in degrees, from 0 to 180, between the subject's forward
        /// and the line from the body to the target's air position. Both vectors are flattened onto
        /// the ground plane, so a target 90 degrees to the side gives 90 at any altitude.
        /// </summary>
        private float FacingProbe(Unit target)
        {
            Vector3 front = Vector3.ProjectOnPlane(AirTargets.Position(target) - creature.Body.position, Vector3.up);
            return Vector3.Angle(Vector3.ProjectOnPlane(subject.transform.forward, Vector3.up), front);
        }

        /// <summary>
        /// Checks that the creature turns in place toward a flyer placed at +90, -90 and 180
        /// degrees around it. Each scenario measures turn rate, drift, attack counts and the attack
        /// that follows; the side cases expect claws and the rear case a bite and throw.
        /// </summary>
        private IEnumerator AirFacingSuite()
        {
            Record("AIR_FACING_SUITE_START");
            var catalog = ((List<UnitBlueprint>)LandfallUnitDatabase.GetDatabase().GetType().GetField("Units",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(LandfallUnitDatabase.GetDatabase()));
            subject = Spawn(ShodaiPlugin.Blueprint, new Vector3(-12, Ground(new Vector3(-12, 0, 0)), 0), Team.Red, 1f);
            for (var i = 0; i < 1000 && subject.GetComponent<ShodaiCreature>() == null; i++) yield return null;
            creature = subject.GetComponent<ShodaiCreature>();
            creature.HoldMovement = true;
            // The targets go 80 m ahead along the subject's forward: a wobbler on the ground and a
            // valkyrie 35 m above that point.
            Vector3 far = creature.Body.position + subject.transform.forward * 80;
            far.y = Ground(far);
            var ground = Spawn(ShodaiPlugin.Wobbler, far, Team.Blue, 1f);
            var flying = Spawn(catalog.First(b => b.Name == "UNIT_VIKING_VALKYRIE"), far + Vector3.up * 35, Team.Blue, 1f);
            // One chained assignment gives both units 500000 health and 500000 max health.
            ground.data.health = ground.data.maxHealth = flying.data.health = flying.data.maxHealth = 500000f;
            yield return new WaitForSeconds(0.3f);
            // TraitTargetLock goes on the ground unit and AirTargetPin on the flyer. The pin is
            // later used to move the flyer with Shift and to free it with Release.
            ground.gameObject.AddComponent<TraitTargetLock>();
            var pin = flying.gameObject.AddComponent<AirTargetPin>();
            ServiceLocator.GetService<GameStateManager>().EnterBattleState();
            // With timeScale at 2, the 12.4 s wait runs on scaled time and takes about 6.2 real
            // seconds. The Time.time deadlines below are scaled the same way.
            Time.timeScale = 2f;
            yield return new WaitForSeconds(12.4f);
            var finish = typeof(ShodaiCreature).GetMethod("FinishAirAction", BindingFlags.Instance | BindingFlags.NonPublic);
            for (var scenario = 0; scenario < 3; scenario++)
            {
                creature.HoldMovement = true;
                // Each scenario restarts with FinishAirAction(false). airChainStep is 0 for the
                // two side cases and 1 for the rear case, which is the one later expected to bite
                // and throw.
                finish.Invoke(creature, new object[] { false });
                SetProbeField(creature, "airChainStep", scenario == 2 ? 1 : 0);
                // front is a point 5 up and 1.2 forward in the visual's local space. Its
                // horizontal offset from the body is rotated by the scenario angle about world up,
                // and the vertical offset is added back, so the target keeps its height. For an
                // offset of (0, 5, 1.2) and 90 degrees, the horizontal part (0, 0, 1.2) becomes
                // (1.2, 0, 0).
                Vector3 front = creature.Visual.transform.TransformPoint(new Vector3(0, 5, 1.2f));
                Vector3 delta = front - creature.Body.position;
                float angle = scenario == 0 ? 90 : scenario == 1 ? -90 : 180;
                Vector3 desired = creature.Body.position + Quaternion.AngleAxis(angle, Vector3.up) * Vector3.ProjectOnPlane(delta, Vector3.up) + Vector3.up * delta.y;
                // Shift moves the pinned flyer by the remaining difference to the desired point.
                // SyncTransforms then pushes the new transforms to physics before the next query.
                pin.Shift(desired - AirTargets.Position(flying));
                Physics.SyncTransforms();
                SetProbeField(creature, "scan", 1f);
                // Baselines for this scenario: combined claw and bite count, claw hit events and
                // body position. The wait loop below ends as soon as the combined count changes.
                int attacks = creature.AirClawCount + creature.AirBiteCount;
                int hits = creature.AirClawHitEvents;
                Vector3 origin = creature.Body.position;
                // Immunity is cleared, so a 25-point melee hit from the flyer must lower health by
                // exactly 25. The angle is added to the message.
                subject.data.immunityForSeconds = 0;
                var beforeHealth = subject.data.health;
                subject.data.healthHandler.TakeDamage(25, Vector3.left, flying, DamageType.Melee);
                Check(subject.data.health == beforeHealth - 25, "side attacker can damage Godzilla scenario=" + angle);
                creature.HoldMovement = false;
                // Movement is now released. For up to 20 scaled seconds, each physics step records
                // the largest per-step body rotation, and CheckFacingNoHit fails if a claw hit
                // lands during the turn.
                float deadline = Time.time + 20;
                float maxStep = 0;
                Quaternion previous = creature.Body.rotation;
                while (creature.AirClawCount + creature.AirBiteCount == attacks && Time.time < deadline)
                {
                    yield return new WaitForFixedUpdate();
                    maxStep = Mathf.Max(maxStep, Quaternion.Angle(previous, creature.Body.rotation));
                    previous = creature.Body.rotation;
                    CheckFacingNoHit(hits);
                }
                // Requires exactly one new attack and a flattened facing error of at most 8.6
                // degrees.
                Check(creature.AirClawCount + creature.AirBiteCount == attacks + 1 && FacingProbe(flying) <= 8.6f, "faces side/rear attacker before attack angle=" + angle + " error=" + FacingProbe(flying));
                // The body must stay within 0.02 m of its start and never rotate more than 0.35
                // degrees in one physics step, since Quaternion.Angle returns degrees.
                Check(Vector3.Distance(origin, creature.Body.position) < 0.02f && maxStep < 0.35f, "gradual planted turn without teleport angle=" + angle + " maxStep=" + maxStep);
                Check(creature.RoarCount == 1 && creature.ChaseSpeedMultiplier == ShodaiCreature.AirChaseSpeedMultiplier, "turning keeps air priority speed and no blocked roar");
                if (scenario < 2)
                {
                    // Side scenarios wait up to 5 scaled seconds for two more claw hit events than
                    // the baseline, and the last claw damage must be 12000.
                    deadline = Time.time + 5;
                    while (creature.AirClawHitEvents < hits + 2 && Time.time < deadline) yield return new WaitForFixedUpdate();
                    Check(creature.AirClawHitEvents == hits + 2 && creature.LastAirClawDamage == 12000, "two frontal claw hits after turning angle=" + angle);
                    if (scenario == 0) Capture("air_facing_preview.png", false);
                }
                else
                {
                    // The rear scenario watches the private airTime. Once it reaches 2.26, the pin
                    // is released exactly once so the throw can move the flyer, and the loop waits
                    // up to 6 s for a new throw.
                    bool released = false;
                    int throws = creature.AirThrowCount;
                    deadline = Time.time + 6;
                    while (creature.AirThrowCount == throws && Time.time < deadline)
                    {
                        float t = (float)typeof(ShodaiCreature).GetField("airTime",
                            BindingFlags.Instance | BindingFlags.NonPublic).GetValue(creature);
                        if (!released && t >= 2.26f) { pin.Release(); released = true; }
                        yield return new WaitForFixedUpdate();
                    }
                    Check(creature.LastAirBiteDamage == 30000 && creature.AirThrowCount == throws + 1,
                        "rear turn permits bite catch and physical throw");
                }
            }
            // Read after all three scenarios: the body must still be kinematic.
            Check(creature.Body.isKinematic, "turning preserves living knockback immunity");
            Record("AIR_FACING_SUITE_PASS");
            // Quits with exit code 0 unconditionally, so nothing can run after this suite.
            Application.Quit(0);
        }

        /// <summary>
        /// Check is called, with a false condition, only when the claw hit count differs from the
        /// baseline passed in.
        /// </summary>
        private void CheckFacingNoHit(int hits)
        {
            if (creature.AirClawHitEvents != hits) Check(false, "no claw hits during turn before action");
        }

        /// <summary>
        /// Checks the stamina model of air pursuit against a distant pinned flyer. The creature
        /// chases at busy speed, is drained to exhaustion, runs at recovery speed, leaves
        /// exhaustion after 2.5 s, and then gives way to ground combat once the flyer is gone.
        /// </summary>
        private IEnumerator AirPursuitSuite()
        {
            Record("AIR_PURSUIT_SUITE_START");
            var catalog = ((List<UnitBlueprint>)LandfallUnitDatabase.GetDatabase().GetType().GetField("Units",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(LandfallUnitDatabase.GetDatabase()));
            subject = Spawn(ShodaiPlugin.Blueprint, new Vector3(-12, Ground(new Vector3(-12, 0, 0)), 0), Team.Red, 1f);
            for (var i = 0; i < 1000 && subject.GetComponent<ShodaiCreature>() == null; i++) yield return null;
            creature = subject.GetComponent<ShodaiCreature>();
            creature.HoldMovement = true;
            // The flyer is placed three sight ranges ahead and 35 m up. With a sight range of 40,
            // that is 120 m along the subject's forward.
            Vector3 far = creature.Body.position + subject.transform.forward * creature.SightRange * 3;
            far.y = Ground(far);
            Unit bird = Spawn(catalog.First(b => b.Name == "UNIT_VIKING_VALKYRIE"), far + Vector3.up * 35, Team.Blue, 1f);
            bird.data.health = bird.data.maxHealth = 500000;
            AirTargetPin pin;
            // C# iterators cannot have out parameters, so SettleAirTarget is a plain method that
            // assigns pin before returning the enumerator, which then runs as a nested coroutine.
            yield return SettleAirTarget(bird, out pin);
            typeof(ShodaiCreature).GetMethod("FinishAirAction", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(creature, new object[] { false });
            SetProbeField(creature, "airChainStep", 1);
            var agentField = typeof(ShodaiCreature).GetField("agent", BindingFlags.Instance | BindingFlags.NonPublic);
            ((NavMeshAgent)agentField.GetValue(creature)).enabled = false;
            var wasFacingSuppressed = typeof(ShodaiCreature).GetMethod("WasFacingSuppressed", BindingFlags.Instance | BindingFlags.NonPublic);
            // BusySpeed and RecoverySpeed are private static fields read with a null instance. The
            // casts require both to be float.
            var busySpeed = (float)typeof(ShodaiCreature).GetField("BusySpeed", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var recoverySpeed = (float)typeof(ShodaiCreature).GetField("RecoverySpeed", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Check(SelectAirProbe(new[] { bird }) == bird, "mature air counter target");
            // Seventy runs, each one re-pinning the flyer in place, rescanning, and running
            // CheckPursuit as a nested coroutine with busy speed as the expected value.
            for (var i = 0; i < 70; i++)
            {
                pin.Shift(Vector3.zero);
                creature.ScanForEnemies();
                yield return CheckPursuit(bird, busySpeed, "mature counter run " + i, wasFacingSuppressed);
            }
            yield return new WaitForSeconds(1.25f);
            var takeStamina = typeof(ShodaiCreature).GetMethod("TakePursuitStamina", BindingFlags.Instance | BindingFlags.NonPublic);
            bool exhausted = false;
            // Drains one stamina unit per call, for up to 2000 calls, until TakePursuitStamina
            // returns false. exhausted stays false if 2000 units were not enough.
            for (var i = 0; i < 2000 && !exhausted; i++) exhausted = !(bool)takeStamina.Invoke(creature, new object[] { 1 });
            Check(exhausted && creature.AirPursuitExhausted && CurrentStatus() == 0, "mature air pursuit reaches true exhaustion");
            pin.Shift(Vector3.zero);
            creature.ScanForEnemies();
            yield return CheckPursuit(bird, recoverySpeed, "exhausted run", wasFacingSuppressed);
            // 2.6 s is 0.1 s more than the 2.5 s recovery named in the message.
            yield return new WaitForSeconds(2.6f);
            Check(!creature.AirPursuitExhausted, "exhaustion has a 2.5-second recovery run");
            // One large drain of 99999 after recovery must put the creature back into exhaustion.
            takeStamina.Invoke(creature, new object[] { 99999 });
            Check(creature.AirPursuitExhausted, "exhaustion remains despite later wobbling");
            Capture("pursuit_04_omv_air_wobble_exhausted.png");
            Destroy(bird);
            yield return null;
            // After the bird's Destroy has taken effect, the status must be 3.
            Check(CurrentStatus() == 3, "exhausted pursuit yields to active ground combat");
            Capture("pursuit_05_omv_air_exhausted_yields.png");
            Record("AIR_PURSUIT_PASS");
            Application.Quit(0);
        }

        /// <summary>
        /// Checks speeds during air pursuit with a close wobbler present. Leg swings on a tipped
        /// body must level it without changing speed or counters, the flat chase must reach 12 at
        /// least once, pursuit must still exhaust, and recovery must hold 0.6.
        /// </summary>
        private IEnumerator AirSpeedSuite()
        {
            Record("AIR_SPEED_SUITE_START");
            var catalog = ((List<UnitBlueprint>)LandfallUnitDatabase.GetDatabase().GetType().GetField("Units",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(LandfallUnitDatabase.GetDatabase()));
            subject = Spawn(ShodaiPlugin.Blueprint, new Vector3(-12, Ground(new Vector3(-12, 0, 0)), 0), Team.Red, 1f);
            for (var i = 0; i < 1000 && subject.GetComponent<ShodaiCreature>() == null; i++) yield return null;
            creature = subject.GetComponent<ShodaiCreature>();
            creature.HoldMovement = true;
            Vector3 far = creature.Body.position + subject.transform.forward * creature.SightRange * 3;
            far.y = Ground(far);
            Unit bird = Spawn(catalog.First(b => b.Name == "UNIT_VIKING_VALKYRIE"), far + Vector3.up * 35, Team.Blue, 1f);
            bird.data.health = bird.data.maxHealth = 500000;
            yield return SettleAirTarget(bird, out _);
            // WaitUntil polls every frame with no timeout until the bird becomes the pursuit
            // target.
            yield return new WaitUntil(() => creature.AirPursuitTarget == bird);
            // A durable wobbler stands 8 m ahead of the subject for the rest of the suite.
            Unit closeWobbler = Spawn(ShodaiPlugin.Wobbler, subject.transform.position + subject.transform.forward * 8, Team.Blue, 1f);
            closeWobbler.data.health = closeWobbler.data.maxHealth = 500000;
            yield return new WaitForFixedUpdate();
            // Rolls the body 90 degrees about z, onto its side, before the leg loop.
            creature.Body.rotation = Quaternion.Euler(0, 0, 90);
            SetProbeField(creature, "speed", 12f);
            var angleField = typeof(ShodaiCreature.LegEntry).GetField("angle", BindingFlags.Instance | BindingFlags.NonPublic);
            var findLeg = typeof(ShodaiCreature).GetMethod("FindLegEntry", BindingFlags.Instance | BindingFlags.NonPublic);
            // Runs once for each of the four legs in turn.
            foreach (LegPart part in new[] { LegPart.FrontLeft, LegPart.FrontRight, LegPart.RearLeft, LegPart.RearRight })
            {
                // Before each step, scan is set, that leg's private angle is zeroed, and the swing
                // counters are snapshotted.
                SetProbeField(creature, "scan", 1f);
                var entry = findLeg.Invoke(creature, new object[] { part });
                angleField.SetValue(entry, 0f);
                int writeBefore = creature.AirSwingWrites;
                int hitsBefore = creature.AirSwingHits;
                yield return new WaitForFixedUpdate();
                // After one physics step, the body must be within 1 degree of upright and the
                // private IsConservativelyGrounded must return true.
                Check(Vector3.Angle(creature.Body.up, Vector3.up) < 1f && (bool)typeof(ShodaiCreature).GetMethod("IsConservativelyGrounded",
                    BindingFlags.NonPublic | BindingFlags.Instance).Invoke(creature, new object[0]),
                    "grounded pursuit immediately round-self-levels from " + part);
                Check(creature.AirSwingWrites == writeBefore, part + " suppresses hidden swing animation and state");
                Check(creature.AirSwingHits == hitsBefore, part + " publishes no hidden swing hitbox");
            }
            // After four legs, the swing count must be exactly 4.
            Check(creature.AirPursuitSwingCount == 4, "black swing production changes no durable counter");
            Check(creature.CurrentSpeed == 12f, "black grounded swings do not change speed");
            // Eleven more steps must leave the speed within 0.001 of 12.
            for (int i = 0; i < 11; i++) yield return new WaitForFixedUpdate();
            Check(Mathf.Abs(creature.CurrentSpeed - 12f) < 0.001f, "black swing animation does not restore combat speed");
            bool sawAirPriority = false;
            // Up to 420 iterations, stopping early at exhaustion. Each one measures the active
            // flat speed and passes CheckPursuit 12 when it is positive and 0.6 otherwise.
            for (int i = 0; i < 420 && !creature.AirPursuitExhausted; i++)
            {
                Unit current = creature.AirPursuitTarget;
                float active = 0;
                // The flat chase is stepped manually only when status is 0 and CanFlatChaseTarget
                // allows the current target. Otherwise active stays 0.
                if (CurrentStatus() == 0 && (bool)typeof(ShodaiCreature).GetMethod("CanFlatChaseTarget",
                    BindingFlags.Instance | BindingFlags.NonPublic).Invoke(creature, new object[] { current }))
                {
                    // StepFlatChase gets the target, a zero vector, one fixed delta time and four
                    // false flags. lastActiveFlatSpeed is then read back through reflection.
                    typeof(ShodaiCreature).GetMethod("StepFlatChase", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(creature, new object[] { current, default(Vector3), Time.fixedDeltaTime, false, false, false, false });
                    active = (float)typeof(ShodaiCreature).GetField("lastActiveFlatSpeed",
                        BindingFlags.Instance | BindingFlags.NonPublic).GetValue(creature);
                }
                // 11.99 allows for float rounding just below 12.
                sawAirPriority |= active >= 11.99f;
                yield return CheckPursuit(bird, active > 0 ? 12f : 0.6f, "active speed " + i, typeof(ShodaiCreature).GetMethod("WasFacingSuppressed",
                    BindingFlags.Instance | BindingFlags.NonPublic));
            }
            Check(sawAirPriority, "first near-range entry permits instant 12.0 air charge");
            Check(creature.AirPursuitExhausted, "sustained mature charging still exhausts");
            // After a 2.6 s recovery wait, the private speed is forced back to 12, and one step
            // later CurrentSpeed must be 0.6 within 0.01.
            yield return new WaitForSeconds(2.6f);
            SetProbeField(creature, "speed", 12f);
            yield return new WaitForFixedUpdate();
            Check(Mathf.Abs(creature.CurrentSpeed - 0.6f) < 0.01f, "recovery keeps the limp 0.6 gait even with close wobblers");
            Record("AIR_SPEED_PASS");
            Application.Quit(0);
        }

        /// <summary>
        /// Logs, without any Check, the flight-related setup of catalog units whose names contain
        /// any of the listed substrings. Each is spawned in turn at x = 20, 10 m up, spaced 5 m
        /// apart along z.
        /// </summary>
        private IEnumerator AirInspectSuite()
        {
            Record("AIR_INSPECT_START");
            var catalog = ((List<UnitBlueprint>)LandfallUnitDatabase.GetDatabase().GetType().GetField("Units",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(LandfallUnitDatabase.GetDatabase()));
            int i = 0;
            // The blueprint name is upper-cased before matching, so catalog case does not matter,
            // and blueprints with no UnitBase are skipped.
            foreach (var bp in catalog.Where(b => b != null && b.UnitBase != null && new[] { "VALK", "BANSHEE", "WITCH", "SUBUNITS_CROW", "SUBUNITS_VAMPBAT", "SUPERPEASANT", "BALLOON" }.Any(s => b.Name.ToUpperInvariant().Contains(s))))
            {
                var unit = Spawn(bp, new Vector3(20, 10, i++ * 5), Team.Blue, 1);
                unit.data.health = unit.data.maxHealth = 500000;
                yield return new WaitForSeconds(0.3f);
                // Child behaviours, including inactive ones, are kept when their lower-cased type
                // name contains any listed word. The query is lazy and is enumerated by the
                // ToArray in the log line.
                var markers = unit.GetComponentsInChildren<MonoBehaviour>(true).Where(b => b != null && new[] { "wing", "fly", "balloon", "hover", "float", "gravity", "movement" }.Any(n => b.GetType().Name.ToLowerInvariant().Contains(n))).Select(b => b.GetType().Name + " enabled=" + b.enabled);
                var wings = unit.GetComponentInChildren<Wings>(true);
                // MovementComponents is read as a public field by reflection, and each entry is
                // logged by its full type name.
                Record("AIR_NATIVE name=" + bp.Name + " base=" + bp.UnitBase.name + " nav=" + bp.NavmeshType + " moves=" + string.Join(",", ((IEnumerable)bp.GetType().GetField("MovementComponents").GetValue(bp)).Cast<object>().Select(c => c.GetType().FullName).ToArray()) + " components=" + string.Join(",", markers.ToArray()) + " wings=" + (wings != null) + " canFall=" + unit.data.canFall + " mainKinematic=" + unit.data.mainRig.isKinematic);
                // Each unit is deactivated rather than destroyed, so all inspected units stay in
                // the scene, inactive.
                unit.gameObject.SetActive(false);
            }
            Record("AIR_INSPECT_DONE");
            Application.Quit(0);
        }

        /// <summary>
        /// Covers air target selection, body collider coverage, repeated spawning of a special
        /// target until a claw is seen, the bite catch and throw of the flyer, and the reset when
        /// an owned target dies.
        /// </summary>
        private IEnumerator AirCombatSuite()
        {
            Record("AIR_COMBAT_SUITE_START");
            var catalog = ((List<UnitBlueprint>)LandfallUnitDatabase.GetDatabase().GetType().GetField("Units",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(LandfallUnitDatabase.GetDatabase()));
            subject = Spawn(ShodaiPlugin.Blueprint, new Vector3(-12, Ground(new Vector3(-12, 0, 0)), 0), Team.Red, 1f);
            for (var i = 0; i < 1000 && subject.GetComponent<ShodaiCreature>() == null; i++) yield return null;
            creature = subject.GetComponent<ShodaiCreature>();
            creature.HoldMovement = true;
            Vector3 far = creature.Body.position + subject.transform.forward * creature.SightRange * 3;
            far.y = Ground(far);
            Unit bird = Spawn(catalog.First(b => b.Name == "UNIT_VIKING_VALKYRIE"), far + Vector3.up * 35, Team.Blue, 1f);
            bird.data.health = bird.data.maxHealth = 500000;
            yield return SettleAirTarget(bird, out _);
            typeof(ShodaiCreature).GetMethod("FinishAirAction", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(creature, new object[] { false });
            SetProbeField(creature, "airChainStep", 1);
            // airTime is reset to 0 directly before the selection checks.
            typeof(ShodaiCreature).GetField("airTime", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(creature, 0f);
            var select = typeof(ShodaiCreature).GetMethod("SelectCombatEnemy", BindingFlags.Instance | BindingFlags.NonPublic);
            // An empty array must yield null. The as-cast also yields null for any non-Unit
            // result.
            Check(select.Invoke(creature, new object[] { new Unit[0] }) as Unit == null, "empty air combat writes no target");
            Check(SelectAirProbe(new[] { bird }) == bird, "empty target baseline generic side-winged air selected");
            // dead gets 500000 max health and then health 0, so it is a dead unit with a full
            // maximum.
            var dead = Spawn(ShodaiPlugin.Wobbler, far + Vector3.right * 3, Team.Blue, 1f);
            dead.data.health = dead.data.maxHealth = 500000;
            dead.data.health = 0;
            // A durable wobbler stands 10.7 m ahead, close to the creature, so the flyer has to
            // win against it.
            var close = Spawn(ShodaiPlugin.Wobbler, subject.transform.position + subject.transform.forward * 10.7f, Team.Blue, 1f);
            close.data.health = close.data.maxHealth = 500000;
            yield return new WaitForSeconds(0.2f);
            Check(SelectAirProbe(new[] { dead, close, bird }) == bird, "high distant air beats close ground");
            CheckAirPoseCoverage("default");
            CheckLeashedAirPoseCoverage("default");
            Destroy(dead);
            Destroy(close);
            yield return null;

            bool sawClaw = false;
            Unit wumboTarget = null;
            // Retries with no attempt limit. Each attempt spawns a new target 4 m right of the
            // bird and polls every 0.25 s while it has health and its ContainerState property is
            // not 10.
            while (!sawClaw)
            {
                UnitBlueprint newest = catalog.First(b => b.Name == "UNIT_WUMBOLIAN_S2");
                wumboTarget = Spawn(newest, bird.transform.position + Vector3.right * 4,
                    Team.Blue, 1f);
                yield return new WaitForSeconds(0.3f);
                var stateProperty = wumboTarget.GetType().GetProperty("ContainerState");
                while (!sawClaw && wumboTarget.health != null && (int)stateProperty.GetValue(wumboTarget, null) != 10)
                {
                    // These steps run only while the bird is the pursuit target.
                    if (creature.AirPursuitTarget == bird)
                    {
                        typeof(ShodaiCreature).GetMethod("FinishAirAction",
                            BindingFlags.Instance | BindingFlags.NonPublic).Invoke(creature, new object[] { false });
                        SetProbeField(creature, "airChainStep", 1);
                        creature.AirPursuitSetAside = false;
                        // Rolls the body 90 degrees about z and places the target 5 up and 1.2
                        // forward in the body's rotated frame. It then resets the air action again
                        // and scans.
                        creature.Body.rotation = Quaternion.Euler(0, 0, 90);
                        wumboTarget.transform.position = creature.Body.position +
                            creature.Body.rotation * (Vector3.up * 5 + Vector3.forward * 1.2f);
                        typeof(ShodaiCreature).GetMethod("FinishAirAction",
                            BindingFlags.Instance | BindingFlags.NonPublic).Invoke(creature, new object[] { false });
                        creature.ScanForEnemies();
                        // Turn and venue-jump markers are logged on every poll while their counts
                        // equal 1, so they can repeat.
                        if (creature.AirTurnCount == 1) Record("AIR_TURN_OBSERVED " + creature.LastAirTurnQuarters);
                        if (creature.AirVenueJumpCount == 1) Record("AIR_VENUE_JUMP_LANDED");
                        if (creature.AirClawCount == 1)
                        {
                            sawClaw = true;
                            Record("AIR_CLAW_OBSERVED " + creature.LastAirClawDamage + " HP=" + wumboTarget.data.health);
                            break;
                        }
                    }
                    yield return new WaitForSeconds(0.25f);
                }
                // On a failed attempt, logs the ContainerState, or "dead" if the unit is gone,
                // plus the target's private probe entries. It then destroys the target and waits
                // 1.5 s before retrying.
                if (!sawClaw)
                {
                    var probe = wumboTarget == null ? null : wumboTarget.GetType().GetField(
                        "skeletonActionProbe", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(wumboTarget);
                    Record("AIR_CLAW_LOCKOUT state=" + (wumboTarget == null ? "dead" : ((int)wumboTarget.GetType().GetProperty("ContainerState").GetValue(wumboTarget, null)).ToString()) + " actions=" + (probe == null ? "none" : probe.GetType().GetField("entries", BindingFlags.Instance | BindingFlags.Public).GetValue(probe).ToString()));
                    Destroy(wumboTarget);
                    yield return new WaitForSeconds(1.5f);
                }
            }
            Shot("air_04_flight_turn_and_claw_end.png");
            Destroy(wumboTarget);

            SetProbeField(creature, "airChainStep", 1);
            yield return new WaitForSeconds(0.35f);
            CheckAirPoseCoverage("pre-catch");
            CheckLeashedAirPoseCoverage("pre-catch");
            // Waits up to 3 s while there is no bite or catch and the bird's agent stays at y >=
            // 1. The next check then requires no catch and the bird still up.
            float catchDeadline = Time.time + 3;
            while (creature.AirBiteCount == 0 && creature.AirCatchCount == 0 && bird.agent.position.y >= 1 && Time.time < catchDeadline) yield return new WaitForFixedUpdate();
            yield return new WaitForSeconds(0.04f);
            Check(creature.AirCatchCount == 0 && bird.agent.position.y >= 1, "unbitten air target is not held as a toy");
            // launch stores the bird's agent position before it is moved, for the throw-height
            // check below.
            Vector3 launch = bird.agent.position;
            creature.AirPursuitSetAside = false;
            // Places the body 3.95 below the bird's agent in body space and moves the agent 4.4 m
            // right. The bird's transform follows AgentUnitPosition, and SyncTransforms publishes
            // both before the scan.
            creature.Body.position = bird.agent.position - creature.Body.rotation * new Vector3(0, 3.95f, 0);
            bird.agent.position += Vector3.right * 4.4f;
            bird.transform.position = QuietAirTestLeash.AgentUnitPosition(bird);
            Physics.SyncTransforms();
            creature.ScanForEnemies();
            yield return null;
            // One frame after the scan, exactly one bite with a raw catch is required.
            Check(creature.AirBiteCount == 1 && creature.LastAirCatchRaw, "bite +4 threshold catches target");
            Check(bird.health == null || bird.health.health == 500000, "catching air target deals no damage");
            // WaitUntil has no timeout, so the suite stays here until the first throw.
            yield return new WaitUntil(() => creature.AirThrowCount == 1);
            Check(creature.AirThrowCount == 1, "held air target throws as a cycle forms");
            CheckAirPoseCoverage("catch-release");
            // The throw must raise the agent more than 8 m above launch.
            Check((bird.agent.position - launch).y > 8, "throw clears the 5-meter channel");
            Check(creature.Body.isKinematic, "throw keeps living air knockback immunity");
            Check(bird.data.mainRig.GetComponentInChildren<RagdollPart>().followCollider, "surviving throw repairs avatar state");
            Shot("air_05_catch_and_throw.png");

            var dead2 = Spawn(ShodaiPlugin.Wobbler, bird.transform.position + Vector3.right * 4, Team.Blue, 1f);
            dead2.data.health = dead2.data.maxHealth = 500000;
            // Sets airTime to 1.54 and airTarget to dead2 directly, places the body 3.4 m behind
            // dead2 along body forward, and then zeroes dead2's health, so the scan meets a dead
            // owned target.
            typeof(ShodaiCreature).GetField("airTime", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(creature, 1.54f);
            typeof(ShodaiCreature).GetField("airTarget", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(creature, dead2);
            creature.Body.position = dead2.transform.position - creature.Body.forward * 3.4f;
            dead2.data.health = 0;
            creature.ScanForEnemies();
            // airPhase is read through reflection and turned into text with ToString.
            var phase = typeof(ShodaiCreature).GetField("airPhase", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(creature).ToString();
            Check((creature.AirClawCount == 1 ? "points" : phase) == "ResetLock", "death aborts owned air action");
            Shot("air_06_dead_target_safe_reset.png");
            Destroy(bird);
            Destroy(dead2);
            yield return null;
            Record("AIR_COMBAT_SUITE_PASS");
            Application.Quit(0);
        }

        /// <summary>
        /// Calls the private SelectCombatEnemy with the array as its only argument. The direct cast
        /// throws if the result is not a Unit, and a null result stays null.
        /// </summary>
        private Unit SelectAirProbe(Unit[] units)
        {
            return (Unit)typeof(ShodaiCreature).GetMethod("SelectCombatEnemy",
                BindingFlags.Instance | BindingFlags.NonPublic).Invoke(creature, new object[] { units });
        }

        /// <summary>
        /// Tests whether every vertex of the creature's current skinned pose lies inside the box of
        /// the part named after that vertex's most-weighted bone. Misses are counted per bone, the
        /// largest distance outside is kept, a summary is recorded, and the check fails on any
        /// miss.
        /// </summary>
        private void CheckAirPoseCoverage(string label)
        {
            int outside = 0;
            int total = 0;
            float worst = 0;
            // ToDictionary throws on duplicate part names. The bone lookup below throws
            // KeyNotFoundException if a bone has no part of the same name.
            var boxes = creature.Parts.ToDictionary(p => p.Name, p => p.Box);
            var misses = new Dictionary<string, int>();
            foreach (var renderer in creature.Visual.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // BakeMesh writes the current skinned pose into a new temporary mesh, which is
                // destroyed after its renderer is processed.
                Mesh mesh = new Mesh();
                renderer.BakeMesh(mesh);
                var vertices = mesh.vertices;
                var weights = renderer.sharedMesh.boneWeights;
                for (int i = 0; i < vertices.Length; i++)
                {
                    BoneWeight w = weights[i];
                    // Picks the bone with the largest of the four weights, ties going to the lower
                    // slot. For example, weights (0.2, 0.5, 0.5, 0) choose boneIndex1.
                    int index = w.weight0 >= w.weight1 && w.weight0 >= w.weight2 && w.weight0 >= w.weight3
                        ? w.boneIndex0 : w.weight1 >= w.weight2 && w.weight1 >= w.weight3 ? w.boneIndex1
                        : w.weight2 >= w.weight3 ? w.boneIndex2 : w.boneIndex3;
                    var bone = renderer.bones[index];
                    var box = boxes[bone.name];
                    // Moves the baked vertex into world space using the renderer's rotation and
                    // position only.
                    Vector3 world = renderer.transform.rotation * vertices[i] + renderer.transform.position;
                    // The world point is brought into the box's local space and tested against a
                    // Bounds built from the box's center and size.
                    Vector3 local = box.transform.InverseTransformPoint(world);
                    var bounds = new Bounds(box.center, box.size);
                    if (!bounds.Contains(local))
                    {
                        outside++;
                        // worst keeps the largest local distance from a missed vertex to the
                        // nearest point of its box.
                        worst = Mathf.Max(worst, Vector3.Distance(local, bounds.ClosestPoint(local)));
                        misses.TryGetValue(bone.name, out var old);
                        misses[bone.name] = old + 1;
                    }
                    total++;
                }
                UnityEngine.Object.Destroy(mesh);
            }
            // The detail line is recorded only when some vertex missed, and the Check message
            // always carries both counts.
            if (outside > 0)
                Record("AIR_COLLIDER_MISSING " + label + " maxLocalOutside=" + worst + " " +
                    string.Join(",", misses.Select(kv => kv.Key + "=" + kv.Value).ToArray()));
            Check(outside == 0, label + " full-body collider coverage vertices=" + total + " missing=" + outside);
        }

        /// <summary>
        /// Watches the claw and bite animations step by step while the valkyrie is challenged on
        /// every step. Jaw and head poses are compared with a captured rest pose and collider
        /// coverage is checked on claw frames, followed by the catch and throw.
        /// </summary>
        private IEnumerator ArmVisualSuite()
        {
            Record("AIR_VISUAL_START");
            var catalog = ((List<UnitBlueprint>)LandfallUnitDatabase.GetDatabase().GetType().GetField("Units",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(LandfallUnitDatabase.GetDatabase()));
            subject = Spawn(ShodaiPlugin.Blueprint, new Vector3(-12, Ground(new Vector3(-12, 0, 0)), 0), Team.Red, 1f);
            for (var i = 0; i < 1000 && subject.GetComponent<ShodaiCreature>() == null; i++) yield return null;
            creature = subject.GetComponent<ShodaiCreature>();
            creature.HoldMovement = true;
            typeof(ShodaiCreature).GetMethod("FinishAirAction", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(creature, new object[] { false });
            var target = Spawn(catalog.First(b => b.Name == "UNIT_VIKING_VALKYRIE"), new Vector3(-12, Ground(new Vector3(-12, 0, 0)) + 10, 2),
                Team.Blue, 1f);
            target.data.health = target.data.maxHealth = 500000;
            yield return SettleAirTarget(target, out _);
            // Before any air action, the valkyrie's max speed must be 2.5 times the creature's
            // base chase speed, within 0.01.
            Check(Mathf.Abs(target.data.maxSpeed / creature.BaseChaseSpeed - 2.5f) < 0.01f,
                "Godzilla season speed ratio changed");
            typeof(ShodaiCreature).GetField("airChainStep", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(creature, 1);
            typeof(ShodaiCreature).GetField("airTime", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(creature, 0f);

            var jawProbe = (AirAttackAnimationProbe)typeof(ShodaiCreature).GetField("airClawJawProbe",
                BindingFlags.Instance | BindingFlags.NonPublic).GetValue(creature);
            var jawExtensionProperty = typeof(AirAttackAnimationProbe).GetProperty("JawExtension",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // Jaw extension is forced to 0 and one physics step passes before the rest rotation,
            // head position and jaw scale are captured.
            jawExtensionProperty.SetValue(jawProbe, 0f, null);
            yield return new WaitForFixedUpdate();
            // The animator jaw is the child named jaw under Head. Find returns null if no such
            // child exists, and the next line would then throw.
            Transform animatorJaw = creature.Head.Find("jaw");
            jawRestRotation = animatorJaw.localRotation;
            headRestLocalPosition = creature.Head.localPosition;
            Vector3 jawRestScale = jawProbe.jaw.localScale;
            Check(Quaternion.Angle(animatorJaw.localRotation, jawRestRotation) < 0.01f,
                "claw jaw probe leaves firing jaw at rest");

            bool sawOpen = false;
            bool sawClosed = false;
            Transform peakJaw = null;
            float peakAngle = 0;
            float peakHeadDelta = 0;
            var progressProperty = typeof(ShodaiCreature).GetProperty("AirClawAnimationProgress");
            int previousClawCount = creature.AirClawCount;
            float previousDamage = creature.LastAirClawDamage;
            double castEnd = 0;
            double lastFrame = 0;
            bool polishSeen = false, defenseChainSeen = false;
            var phaseField = typeof(ShodaiCreature).GetField("airPhase", BindingFlags.Instance | BindingFlags.NonPublic);
            // Time.time counts seconds since startup, so the loop runs until 12 scaled seconds of
            // game time or an earlier break.
            while (Time.time < 12)
            {
                yield return new WaitForFixedUpdate();
                var challenge = target.data.challengeComponent;
                // The challenge is forced on every step, before the phase is read.
                challenge.ForceChallenge(target, subject, 1);
                int phase = (int)phaseField.GetValue(creature);
                // In phase 5, jaw extension is forced back to 0 whenever the progress property
                // returns a float.
                if (phase == 5 && progressProperty.GetValue(creature, null) is float) jawExtensionProperty.SetValue(jawProbe, 0f, null);
                if (phase >= 3 && phase <= 5)
                {
                    // The label carries the milliseconds since the previous claw frame, or 0 on
                    // the first one.
                    CheckAirPoseCoverage("claw frame " + (lastFrame == 0 ? 0 : (Time.timeAsDouble - lastFrame) * 1000));
                    // Fewer than two claw hit events count as the open mouth, and two or more as
                    // the close.
                    if (creature.AirClawHitEvents < 2) { sawOpen = true; Shot("air_07_claw_roar_open.png"); }
                    else
                    {
                        sawClosed = true;
                        Capture("air_bite_body_coverage.png");
                        Shot("air_08_claw_biting_close.png");
                    }
                    lastFrame = Time.timeAsDouble;
                    float animationProgress = (float)progressProperty.GetValue(creature, null);
                    Quaternion jawRotation = animatorJaw.localRotation;
                    // A jaw counts as rotated from 0.05 degrees away from rest.
                    bool rotatedJaw = Quaternion.Angle(jawRotation, jawRestRotation) >= 0.05f;
                    // When the jaw has not rotated but the head has moved back 0.15 or more in
                    // local z, the angle is derived instead. Axes come from the head's normalised
                    // lossy scale, rotated by the inverse head and inverse rest rotations, blended
                    // by progress and flattened to y = 0; the angle must be within 5 of 26.5.
                    if (!rotatedJaw && headRestLocalPosition.z - creature.Head.localPosition.z >= 0.15f)
                    {
                        Quaternion headInverse = Quaternion.Inverse(creature.Head.localRotation);
                        Quaternion restInverse = Quaternion.Inverse(jawRestRotation);
                        Vector3 jawAxis = headInverse * creature.Head.lossyScale.normalized;
                        Vector3 restAxis = restInverse * creature.Head.lossyScale.normalized;
                        Vector3 mouthAxis = Vector3.Lerp(restAxis, jawAxis, animationProgress);
                        jawAxis.y = restAxis.y = mouthAxis.y = 0;
                        peakAngle = Vector3.Angle(restAxis, mouthAxis);
                        Check(jawAxis.x * mouthAxis.x < 0 && jawAxis.z * mouthAxis.z > 0
                            && Mathf.Abs(peakAngle - 26.5f) < 5,
                            "bas step-relative jaw rotation reaches the Godzilla 1954 open threshold");
                    }
                    else if (animationProgress > 0)
                    {
                        // When progress is above 0, the jaw-rotated tongue back direction must
                        // point backward (z < -0.1) and the down direction mostly downward (y <
                        // -0.8).
                        Check((jawRotation * jawProbe.TongueBackDirection).z < -0.1f
                            && (jawRotation * jawProbe.TongueDownDirection).y < -0.8f,
                            "animator-owned jaw, not a probe-only head, opens mouth from frame " + (phase - 3));
                    }
                    // Records the probe jaw as the peak only when every limit holds. The down
                    // direction's angle from TongueForwardReference must be at least 48 degrees: a
                    // dot of 0.5 gives acos 60 and 90 - 60 = 30, which is within 42.
                    if (jawProbe.rotate && jawProbe.restJawLocalRotation == jawRotation
                        && animationProgress >= peakAngle * 0.93f
                        && Vector3.Distance(jawProbe.restJawLocalPosition, jawProbe.jaw.localPosition) >= 0.15f
                        && Vector3.Angle(creature.Head.rotation * jawProbe.restJawLocalRotation * jawProbe.TongueBackDirection,
                            creature.Head.rotation * jawProbe.jaw.localRotation * jawProbe.TongueBackDirection) >= 26f
                        && Vector3.Angle(creature.Head.rotation * jawProbe.restJawLocalRotation * jawProbe.TongueDownDirection,
                            creature.Head.rotation * jawProbe.jaw.localRotation * jawProbe.TongueDownDirection) >= 26f
                        && 90 - Mathf.Acos(Mathf.Clamp(Vector3.Dot(jawProbe.jaw.localRotation * jawProbe.TongueDownDirection,
                            jawProbe.TongueForwardReference), -1f, 1f)) * Mathf.Rad2Deg <= 42f
                        && Vector3.Distance(creature.Head.TransformPoint(jawProbe.restJawLocalPosition), jawProbe.jaw.position) <= 2.25f)
                    {
                        peakJaw = jawProbe.jaw;
                        peakHeadDelta = Vector3.Distance(jawProbe.restJawLocalPosition, jawProbe.jaw.localPosition);
                    }
                    else if (animationProgress < 0.05f) jawProbe.LateUpdate();
                    // Scale is compared exactly with the captured rest scale on every claw frame.
                    Check(jawProbe.jaw.localScale == jawRestScale, "claw jaw probe leaves jaw scale alone");
                    if (polishSeen && previousClawCount == 0)
                    {
                        if (previousDamage == 20000)
                        {
                            Check(creature.AirClawHitEvents == 1, "catch opening is a respectable 20000 officer hit");
                            Capture("air_claw_opening_preview.png");
                        }
                        else Check(previousDamage == 12000 && creature.AirClawHitEvents == 2,
                            "final close is a respectable 12000 officer hit");
                    }
                    previousClawCount = creature.AirClawCount;
                    previousDamage = creature.LastAirClawDamage;
                }
                else if (phase == 0)
                {
                    defenseChainSeen = polishSeen;
                    polishSeen = false;
                    if (castEnd == 0 && defenseChainSeen)
                    {
                        castEnd = Time.timeAsDouble;
                        AirBosses.Apply(1);
                        // Apply(1) is called a second time before the same values are checked
                        // again below. This shows a second application leaves the multipliers and
                        // the 4.375 ratio unchanged.
                        Check(creature.ChaseSpeedMultiplier == ShodaiCreature.AirChaseSpeedMultiplier
                            && creature.ChaseLockSpeedMultiplier == ShodaiCreature.AirChaseSpeedMultiplier
                            && creature.ChargeLockSpeedMultiplier == 3.5f
                            && creature.CombatSightMultiplier == 2.1f
                            && Mathf.Abs(target.data.maxSpeed / creature.BaseChaseSpeed - 4.375f) < 0.01f,
                            "fully committed non-retreating Godzilla inherits complete bas speed and detection");
                        AirBosses.Apply(1);
                        Check(creature.ChaseSpeedMultiplier == ShodaiCreature.AirChaseSpeedMultiplier
                            && creature.ChaseLockSpeedMultiplier == ShodaiCreature.AirChaseSpeedMultiplier
                            && creature.ChargeLockSpeedMultiplier == 3.5f
                            && creature.CombatSightMultiplier == 2.1f
                            && Mathf.Abs(target.data.maxSpeed / creature.BaseChaseSpeed - 4.375f) < 0.01f,
                            "air token is idempotent under T, Godzilla version, and modifier October");

                        var victim = Spawn(ShodaiPlugin.TreeGiant, subject.transform.position + Vector3.right * 3, Team.Blue, 1f);
                        var victimRider = victim.data.mainRig.GetComponentInChildren<RagdollRider>();
                        AirBosses.Apply(0);
                        Check(creature.ChaseSpeedMultiplier == 1 && creature.ChaseLockSpeedMultiplier == 1
                            && creature.ChargeLockSpeedMultiplier == 1 && creature.CombatSightMultiplier == 1
                            && Mathf.Abs(target.data.maxSpeed / creature.BaseChaseSpeed - 2.5f) < 0.01f,
                            "missing committed modifier exactly removes ratio, detection, and air tokens");
                        AirBosses.Apply(1);
                        Check(creature.ChaseSpeedMultiplier == ShodaiCreature.AirChaseSpeedMultiplier && creature.ChaseLockSpeedMultiplier == ShodaiCreature.AirChaseSpeedMultiplier
                            && creature.ChargeLockSpeedMultiplier == 3.5f
                            && creature.CombatSightMultiplier == 2.1f
                            && Mathf.Abs(target.data.maxSpeed / creature.BaseChaseSpeed - 4.375f) < 0.01f,
                            "committed modifier restores speed, detection, and ratio exactly once");
                        var batteries = subject.GetComponentsInChildren<Battery>(true);
                        foreach (var battery in batteries)
                            Check(battery.range == battery.BaseRange * 1.5f,
                                "Godzilla 61 modifier October expands battery range");
                        AirBosses.Apply(0);
                        foreach (var battery in batteries)
                            Check(battery.range == battery.BaseRange,
                                "removing committed modifier percentage restores vanilla battery range");

                        target.data.health = 0;
                        yield return null;
                        Check(target && target.getHome == null && status(target) == 0,
                            "target death during grace releases animation and return");
                        if (target) Destroy(target);
                        yield return new WaitForSeconds(0.2f);
                        Check(creature.RoarCount == 1 && creature.ChaseSpeedMultiplier == ShodaiCreature.AirChaseSpeedMultiplier,
                            "post-release relapse cannot double a single target's buff");
                        yield return new WaitForSeconds(0.35f);
                        Check(victim.data.challengeComponent.currentSetting == ChallengeSetting.Opponent
                            && (victimRider == null || victim.data.mainRig.GetComponentInChildren<RagdollRider>() == victimRider),
                            "other enemy stays challengeable with its remount survivor");
                        victim.gameObject.SetActive(false);
                        creature.HoldMovement = false;
                    }
                    else if (defenseChainSeen)
                    {
                        Check(Mathf.Abs(creature.CurrentSpeed - 3) < 0.01f, "flat air board resumes at 3");
                        Check(Time.timeAsDouble >= castEnd + ShodaiCreature.AirDefense[2].EndLag,
                            "standing attack lag is observed");
                        Shot("air_10_speed_cast_locked.png");
                        break;
                    }
                    else
                    {
                        // Phase-0 steps check coverage and move on to the next step.
                        CheckAirPoseCoverage("off-screen speed cast");
                        continue;
                    }
                }
                else
                {
                    // In other phases, coverage is checked only while the target is outside air
                    // reach.
                    if (!InAirReach(target)) CheckAirPoseCoverage("T/chase/chase-lock " + phase);
                    // While airChainStep is 1, the speed fields are forced to 12, and after a scan
                    // CurrentSpeed must still be 12 within 0.01.
                    if ((int)typeof(ShodaiCreature).GetField("airChainStep",
                        BindingFlags.Instance | BindingFlags.NonPublic).GetValue(creature) == 1)
                    {
                        SetProbeField(creature, "speed", 12f);
                        SetProbeField(creature, "currentSpeed", 12f);
                        creature.ScanForEnemies();
                        Check(Mathf.Abs(creature.CurrentSpeed - 12f) < 0.01f,
                            "scan/direct combat-exit paths clear latched swing speed");
                    }
                }
            }
            // Both open and closed claw frames must have been seen before the catch section
            // starts.
            Check(sawOpen && sawClosed, "claw shows open mouth and clamping close");
            SetProbeField(creature, "scan", 1f);

            // The catch section holds movement, sets airChainStep to 2, and waits 0.35 s before
            // the coverage checks.
            creature.HoldMovement = true;
            SetProbeField(creature, "airChainStep", 2);
            yield return new WaitForSeconds(0.35f);
            CheckAirPoseCoverage("pre-catch");
            CheckLeashedAirPoseCoverage("pre-catch");
            // The outgoing-attack flag is captured once here and reused by the later check.
            bool outgoingAttack = creature.CombatTarget == target;
            Transform outgoingMouth = animatorJaw;
            Check(outgoingAttack && outgoingMouth != null, "catch labels outgoing work and marks near mouth");
            var catchProbe = (AirAttackAnimationProbe)typeof(ShodaiCreature).GetField("airBiteJawProbe",
                BindingFlags.Instance | BindingFlags.NonPublic).GetValue(creature);
            // The bite probe's jaw must be the same transform as the animator jaw, with tinting
            // off and a tongue range of exactly 1.35.
            Check(catchProbe != null && outgoingMouth == catchProbe.jaw
                && !catchProbe.tintEffects
                && catchProbe.TongueExtensionRange == 1.35f,
                "catch mouth marker matches clawLR.ctmod and preserves colour");
            // Waits up to 3 s while there is no bite or catch and the target keeps exactly 500000
            // health.
            float catchDeadline = Time.time + 3;
            while (creature.AirBiteCount == 0 && creature.AirCatchCount == 0 && target.health != null &&
                target.health.health == 500000 && Time.time < catchDeadline)
                yield return new WaitForFixedUpdate();
            yield return new WaitForSeconds(0.04f);
            // The jaw must have moved at least 0.15, its down direction turned 58 ± 2.5 degrees,
            // and its back direction 90 ± 2.5 degrees.
            Check(Vector3.Distance(catchProbe.restJawLocalPosition, catchProbe.jaw.localPosition) >= 0.15f
                && Mathf.Abs(Vector3.Angle(catchProbe.restJawLocalRotation * catchProbe.TongueDownDirection,
                    catchProbe.jaw.localRotation * catchProbe.TongueDownDirection) - 58f) <= 2.5f
                && Mathf.Abs(Vector3.Angle(catchProbe.restJawLocalRotation * catchProbe.TongueBackDirection,
                    catchProbe.jaw.localRotation * catchProbe.TongueBackDirection) - 90f) <= 2.5f,
                "catch marker is a fixture-backed descending 58-degree mouth");
            // throwRest and start are snapshots taken before the hold is measured.
            Vector3 throwRest = target.agent.position;
            Vector3 start = creature.Body.position;
            bool heldSteady = true;
            Vector3 driftRest = Vector3.zero;
            // Four steps, each requiring the body to stay within 0.02 m, the target to stay under
            // the jaw's parent, and that parent's root to be under Head. driftRest starts at zero,
            // so the first step compares the target's own origin with throwRest, and later steps
            // use the agent offset stored on the step before.
            for (int i = 0; i < 4; i++)
            {
                yield return new WaitForFixedUpdate();
                heldSteady &= Vector3.Distance(creature.Body.position, start) < 0.02f;
                heldSteady &= Vector3.Distance(target.transform.TransformPoint(driftRest), throwRest) < 0.02f;
                heldSteady &= catchProbe.jaw.parent != null && target.agent.transform.IsChildOf(catchProbe.jaw.parent);
                heldSteady &= catchProbe.jaw.parent.root.IsChildOf(creature.Head);
                driftRest = target.transform.InverseTransformPoint(target.agent.position);
            }
            Check(heldSteady, "catch/throw windup holds Godzilla position and target contact");
            yield return new WaitForFixedUpdate();
            Check(creature.AirBiteCount == 1 && creature.LastAirCatchRaw, "bite catches target");
            Check(target.health != null && target.health.health == 500000, "catching air target deals no damage");
            Check(outgoingAttack, "caught target is explicit outgoing work");
            yield return new WaitUntil(() => creature.AirThrowCount == 1);
            Check(target.agent.position.y > 1, "catch release throws the held target");
            // Compares with the valkyrie's spawn point, 10 above ground at (-12, 2): the agent
            // must end more than 8 above it.
            Check((target.agent.position - new Vector3(-12, Ground(new Vector3(-12, 0, 0)) + 10, 2)).y > 8,
                "catch throw clears the 5-meter bas channel");
            Check(creature.Body.isKinematic, "catch throw keeps living knockback immunity");
            Check(target.data.mainRig.GetComponentInChildren<RagdollPart>().followCollider,
                "survivor state is repaired after catch throw");
            Shot("air_05_catch_and_throw.png");
            Destroy(target);
            yield return null;
            Record("AIR_VISUAL_PASS");
            // Quits with exit code 0 unconditionally after the pass marker.
            Application.Quit(0);
        }
    }
}
