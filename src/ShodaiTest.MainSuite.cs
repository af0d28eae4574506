/*
 * Runs an in-game self-test coroutine that spawns a reference Ice Giant, then the plugin's
 * creature, and checks its health, mass, size eligibility, opening roar, anchoring, foot-contact
 * damage, hit forwarding, native projectile and melee hits, and ground recovery, logging each
 * result through Record and Check. Run is a strict sequence: the Ice Giant mass it measures first
 * is the yardstick for the later ten-times mass checks, and battle state is entered before the
 * roar checks that depend on it. It shares the subject, creature and running fields with the rest
 * of the partial class. When the suite passes it either quits under --hitbox-only or continues
 * into Demo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

namespace BraneVio.ValdaLor
{
    public sealed partial class ShodaiTest : MonoBehaviour
    {
        private IEnumerator Run()
        {
            // Stays true until the suite passes; a failure that stops the coroutine early leaves
            // it set.
            running = true;
            Record("SUITE_START scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

            // The prefab is instantiated before forceNoRandomSize is set, so the spawned reference
            // Ice Giant has a fixed size for the mass comparison.
            var ice = UnityEngine.Object.Instantiate(ShodaiPlugin.IceGiant);
            ice.forceNoRandomSize = true;
            var bossIce = Spawn(ice, new Vector3(25, Ground(new Vector3(25, 0, 0)), 0), Team.Blue, 1f);
            // Waits two frames so the spawned unit's rigidbodies exist before their masses are
            // summed.
            yield return null; yield return null;
            float actualIceMass = bossIce.GetComponentInChildren<RigidbodyHolder>().AllRigs.Sum(r => r.mass);
            Record("ICE_ACTUAL_MASS=" + actualIceMass.ToString("R") + " predicted=" + ShodaiPlugin.IceMass.ToString("R") + " height=" + ShodaiPlugin.IceHeight);
            // Passes when the relative error is under 0.0001; for example, a measured mass of
            // 1000.05 against a predicted 1000 gives 0.00005 and passes.
            Check(Mathf.Abs(actualIceMass / ShodaiPlugin.IceMass - 1f) < .0001f, "vanilla ice mass formula matches spawned rigidbodies");
            // Freezing keeps this reference unit in place; it is reused below as the equal-size
            // case for Eligible.
            bossIce.FreezeBody();
            var visual = ShodaiPlugin.CloneVisual();
            UnityEngine.Object.Destroy(visual);
            yield return null; yield return null;

            subject = Spawn(ShodaiPlugin.Blueprint, new Vector3(-12, Ground(new Vector3(-12, 0, 0)), 0), Team.Red, 1f);
            // Polls for up to 1000 frames until ShodaiCreature appears on the spawned subject; if
            // it never appears, creature stays null and the checks that start with creature !=
            // null fail.
            int delayed = 0;
            while (delayed++ < 1000 && subject.GetComponent<ShodaiCreature>() == null) yield return null;
            creature = subject.GetComponent<ShodaiCreature>();
            yield return null; yield return null;
            // Optional extra checks, each enabled by its own command-line flag.
            if (System.Environment.GetCommandLineArgs().Contains("--scale-check")) CheckScaleEighty(); if (System.Environment.GetCommandLineArgs().Contains("--showa-look")) CheckShowaAppearance();
            Check(creature != null && creature.Visual.GetComponent<Animation>().GetClip("Walk_Heavy_5sPerStep_InPlace") != null, "walk clip survives deletion of earlier placement");
            Check(creature != null && creature.Parts.Count >= 25, "anatomical collision boxes=" + creature.Parts.Count);
            Check(subject.data.health == ShodaiPlugin.Health && subject.data.maxHealth == ShodaiPlugin.Health, "HP=2500000");
            // The subject's summed rigidbody mass must be ten times the measured Ice Giant mass,
            // within 0.0001 of the ratio 10.
            Check(Mathf.Abs(subject.GetComponentInChildren<RigidbodyHolder>().AllRigs.Sum(r => r.mass) / actualIceMass - 10f) < .0001f, "native body mass API=10x Ice Giant");
            Check(Mathf.Abs(creature.TotalMass / actualIceMass - 10f) < .0001f, "body mass=10x Ice Giant total=" + creature.TotalMass);
            Check(!ShodaiCreature.Eligible(bossIce), "equal-size Ice Giant excluded");
            var db = LandfallUnitDatabase.GetDatabase();
            // Reads the database's Units field through reflection, looking at both public and
            // non-public instance members.
            var units = (List<UnitBlueprint>)db.GetType().GetField("Units", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(db);
            int classified = 0;
            // Each distinct unit base must measure a positive height; duplicates and null entries
            // are skipped before checking.
            foreach (var b in units.Where(x => x != null && x.UnitBase != null).Select(x => x.UnitBase).Distinct())
            { Check(Geometry.Measure(b).size.y > 0, "unit base geometry " + b.name); classified++; }
            Record("CLASSIFIED_BASES=" + classified);
            // A blue Ice Giant at 1.2 scale gives a unit larger than the creature for the
            // exclusion check.
            var bigger = Spawn(ice, new Vector3(40, Ground(new Vector3(40, 0, 0)), 0), Team.Blue, 1.2f);
            yield return new WaitForSeconds(.5f);
            bigger.FreezeBody(); Check(!ShodaiCreature.Eligible(bigger), "larger unit excluded");
            // An enemy Wobbler with 50000 HP both attacks and later receives roar pulses, so its
            // HP is checked exactly.
            var attackerPosition = new Vector3(38, Ground(new Vector3(38, 0, 7)), 7); var attacker = Spawn(ShodaiPlugin.Wobbler, attackerPosition, Team.Blue, 1); attacker.data.health = attacker.data.maxHealth = 50000;
            var targetPosition = attackerPosition + Vector3.left * 6; targetPosition.y = Ground(targetPosition); var target = Spawn(ShodaiPlugin.Wobbler, targetPosition, Team.Red, 1); target.data.health = target.data.maxHealth = 50000; target.FreezeBody(); target.gameObject.AddComponent<TraitTargetLock>();
            // The counter action records whether the enemy's native attack calls still get
            // through; EnterBattleState starts the opening roar.
            var before = attacker.data.mainRig.position; int nativeAttackCalls = 0; Action<Vector3, Rigidbody, Vector3> count = (d,r,p)=>nativeAttackCalls++; attacker.AddAttackAction(count); ServiceLocator.GetService<GameStateManager>().EnterBattleState(); yield return new WaitForSeconds(.5f);
            Check(creature.Roaring && creature.RoarCount == 1 && !creature.Walking, "battle begins with one stationary roar"); float healthBefore = subject.data.health;
            // Both a direct attack and damage attributed to the enemy are tried during the roar;
            // neither may change the count or the creature's HP.
            attacker.Attack(Vector3.left, creature.Body, creature.Body.position);
            subject.data.healthHandler.TakeDamage(123, Vector3.left, attacker, DamageType.Melee);
            Check(RoarSilence.IsSilenced(attacker) && !RoarSilence.IsSilenced(subject) && nativeAttackCalls == 0 && subject.data.health == healthBefore, "roar silences enemy attack calls and attributed damage only");
            yield return new WaitForSeconds(4.5f);
            CheckRoarAudio("opening");
            Check(GameObject.Find("Kaiju_RoarAirWave") != null, "roar launches visible air pressure wave");
            // Movement is measured on the horizontal plane only, more than 0.2 units from the
            // spawn position.
            Check(Vector3.ProjectOnPlane(attacker.data.mainRig.position - before, Vector3.up).magnitude > .2f, "silenced enemy can move");
            Capture("roar_wave_preview.png");
            // The waits since battle start add up to 0.5 + 4.5 + 7.15 = 12.15 seconds, just past
            // the twelve-second roar.
            yield return new WaitForSeconds(7.15f);
            Check(!creature.Roaring && !RoarSilence.IsSilenced(attacker), "opening roar and silence end after twelve seconds");
            // Twelve pulses of 40 damage remove 480, so 50000 becomes 49520.
            Check(attacker.data.health == 49520, "twelve roar pulses of 40 damage actual HP=" + attacker.data.health);
            attacker.Attack(Vector3.left, creature.Body, creature.Body.position);
            Check(nativeAttackCalls > 0, "native attack calls resume after silence");
            attacker.RemoveAttackAction(count); attacker.gameObject.SetActive(false); target.gameObject.SetActive(false);
            // The body is frozen and movement held so the foot stays put for the contact tests
            // below.
            creature.Body.constraints = RigidbodyConstraints.FreezeAll; creature.HoldMovement = true;
            // ResetGait runs after a fixed update so the frozen state has taken effect first.
            yield return new WaitForFixedUpdate(); creature.ResetGait();
            // Places the root at ground level plus the support offset, then syncs transforms so
            // colliders match before the impulse.
            creature.Body.position = new Vector3(creature.Body.position.x, creature.GroundLevel + creature.SupportOffset, creature.Body.position.z);
            Physics.SyncTransforms();
            // An impulse of 100000000 per axis must move the body less than 0.01 units and leave
            // it kinematic.
            var anchored = creature.Body.position; creature.Body.AddForce(Vector3.one * 100000000, ForceMode.Impulse);
            yield return new WaitForSeconds(.25f);
            Check(creature.Body.isKinematic && Vector3.Distance(anchored, creature.Body.position) < .01f, "knockback impulse leaves body anchored");
            // The left foot's collider centre, dropped to the ground, is where each footfall
            // target is placed.
            var footPoint = creature.Parts.First(p => p.Name == "Foot.L").Box.bounds.center; footPoint.y = Ground(footPoint);
            target = Spawn(ShodaiPlugin.Wobbler, footPoint, Team.Blue, 1); target.data.health = target.data.maxHealth = 50000; target.FreezeBody(); target.gameObject.AddComponent<TraitTargetLock>();
            yield return new WaitForSeconds(.55f);
            // The first contact takes 20000, so 50000 becomes 30000.
            creature.FootContacts(false);
            yield return new WaitForSeconds(.1f);
            Check(target.data.health == 30000, "contact damage exactly 20000 actual=" + target.data.health);
            yield return new WaitForSeconds(.35f);
            // A second call while the target still touches the foot must not hit again.
            creature.FootContacts(false);
            Check(target.data.health == 30000, "sustained contact deduplicated");
            var targetColliders = target.GetComponentsInChildren<Collider>();
            // Disabling the target's colliders simulates leaving the foot; resetting immunity and
            // re-enabling them then counts as a new contact, so 30000 drops to 10000.
            foreach (var c in targetColliders) c.enabled = false;
            Physics.SyncTransforms();
            yield return new WaitForSeconds(.35f);
            target.data.immunityForSeconds = 0;
            foreach (var c in targetColliders) c.enabled = true;
            Physics.SyncTransforms();
            yield return new WaitForSeconds(.2f);
            creature.FootContacts(false);
            Check(target.data.health == 10000, "separation and re-entry one new hit actual=" + target.data.health);
            creature.FootContacts(true);
            yield return new WaitForSeconds(1.2f);
            // Immunity is cleared so the lethal footfall is not blocked by the earlier hit.
            target.data.immunityForSeconds = 0;
            Record("PRE_KILL battle=" + ShodaiCreature.Battle + " hp=" + target.data.health + " dead=" + target.dead + " dataDead=" + target.data.Dead + " age=" + target.data.lifeTime + " collider=" + target.GetComponentInChildren<Collider>().enabled);
            creature.FootContacts(true);
            Check(target.dead || target.data.health <= 0, "footfall uses native death handling");
            footPoint = creature.Parts.First(p => p.Name == "Foot.L").Box.bounds.center; footPoint.y = Ground(footPoint);
            // A red ally on the creature's own team checks that footfall damage ignores team.
            var ally = Spawn(ShodaiPlugin.Wobbler, footPoint, Team.Red, 1); ally.data.health = ally.data.maxHealth = 50000; ally.FreezeBody(); ally.gameObject.AddComponent<TraitTargetLock>();
            yield return new WaitForSeconds(1);
            creature.FootContacts(false);
            Record("ALLY_DETAIL hp=" + ally.data.health + " alive=" + !ally.data.Dead + " age=" + ally.data.lifeTime + " immune=" + ally.data.immunityForSeconds + " battle=" + ShodaiCreature.Battle + " root=" + creature.Body.position + " foot=" + creature.Parts.First(p => p.Name == "Foot.L").Box.bounds.center + " placed=" + footPoint);
            Check(ally.data.health == 30000, "friendly smaller unit also takes 20000");
            float beforeTail = subject.data.health;
            // Damage given to the Tail.05 collider's relay must arrive unchanged at the creature's
            // HP.
            creature.Parts.First(p => p.Name == "Tail.05").Box.GetComponent<GodzillaDamageRelay>().TakeDamage(1234, Vector3.back, target, DamageType.Bullet);
            Check(subject.data.health == beforeTail - 1234, "tail hit forwards to native HP");
            yield return TestNativeHits();
            if (System.Environment.GetCommandLineArgs().Contains("--scale-check")) yield return TestExpandedHeadHit();
            // Pushes the root five units underground, then waits two fixed steps for recovery to
            // put it back.
            var intendedRoot = creature.Body.position; int recoveries = creature.RecoveryCount; creature.Body.position = intendedRoot - Vector3.up * 5; yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            Physics.SyncTransforms();
            Record("GROUND_DETAIL original=" + intendedRoot + " restored=" + creature.Body.position + " ground=" + creature.GroundLevel + " support=" + creature.SupportOffset + " lowestFoot=" + creature.Parts.Where(p => p.Foot).Min(p => p.Box.bounds.min.y));
            // Recovery must increase RecoveryCount and restore the root to within 0.1 of ground
            // plus support offset.
            Check(creature.RecoveryCount > recoveries && creature.Body.position.y >= creature.GroundLevel + creature.SupportOffset - .1f, "forced underground displacement recovered count=" + creature.RecoveryCount);
            creature.Body.constraints = RigidbodyConstraints.FreezeRotation; creature.HoldMovement = false;
            CheckCoverage();
            // HP is restored after the damage tests so captures and Demo start at full health.
            subject.data.health = subject.data.maxHealth = ShodaiPlugin.Health;
            Capture("trait_preview.png"); Capture("trait_colliders.png", true); Record("SUITE_PASS"); running = false;
            // With --hitbox-only the app exits with code 0 and Demo never runs.
            if (System.Environment.GetCommandLineArgs().Contains("--hitbox-only")) { Application.Quit(0); yield break; }
            yield return Demo();
        }

        private IEnumerator TestNativeHits()
        {
            Physics.SyncTransforms();
            // Each hitbox must be attached to the creature's body, and a Damagable must be found
            // from both the collider and its rigidbody.
            Check(creature.Parts.All(part => part.Box.attachedRigidbody == creature.Body && part.Box.GetComponentInParent<Damagable>() != null && part.Box.attachedRigidbody.GetComponentInParent<Damagable>() != null), "all 28 hitboxes resolve collider and rigidbody damage");
            var box = creature.Parts.First(p => p.Name == "Tail.05").Box;
            Vector3 center = box.bounds.center, origin = center + Vector3.up * 5;
            // Casts down from five units above the tail box's centre with range 10, so the ray
            // crosses the box.
            bool rayHit = box.Raycast(new Ray(origin, Vector3.down), out RaycastHit hit, 10);
            Check(rayHit, "ray hits tail collider");
            var probeObject = new GameObject("NativeProjectileDamageProbe");
            probeObject.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            var probe = probeObject.AddComponent<ProjectileHit>();
            // Replaces each null array field with a zero-length array of its element type, so the
            // probe built by AddComponent carries no null arrays when Hit runs.
            foreach (var field in typeof(ProjectileHit).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (field.FieldType.IsArray && field.GetValue(probe) == null) field.SetValue(probe, Array.CreateInstance(field.FieldType.GetElementType(), 0));
            // One allowed hit of 321 damage; the HP drop must equal it exactly.
            SetProbeField(probe, "damage", 321f); SetProbeField(probe, "allowedHits", 1);
            yield return null;
            float beforeNative = subject.data.health; probe.Hit(hit, 1);
            Check(beforeNative - subject.data.health == 321, "native projectile path applies damage at tail");
            if (probeObject) Destroy(probeObject);

            var meleeObject = new GameObject("NativeMeleeDamageProbe");
            // The melee probe copies the layer of the Wobbler's first solid weapon collider, so
            // the layer collision matrix treats it like a real club.
            var club = ShodaiPlugin.Wobbler.RightWeapon.GetComponentsInChildren<Collider>(true).First(c => !c.isTrigger);
            meleeObject.layer = club.gameObject.layer;
            Check(!Physics.GetIgnoreLayerCollision(meleeObject.layer, box.gameObject.layer), "native club layer collides with tail hitbox");
            meleeObject.transform.position = hit.point + Vector3.up * .8f;
            meleeObject.AddComponent<SphereCollider>().radius = .15f;
            // Gravity is off so only the set velocity moves the probe; continuous dynamic
            // detection keeps the fast probe from passing through the thin tail box.
            var rb = meleeObject.AddComponent<Rigidbody>(); rb.mass = 30; rb.useGravity = false; rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            var weapon = meleeObject.AddComponent<CollisionWeapon>();
            weapon.AddCollisionAction(new Action<Collision, float>((collision, impulse) => Record("MELEE_PROBE_CONTACT " + collision.collider.name + " impulse=" + collision.impulse.magnitude)));
            // Static damage makes the hit deal exactly 654 whatever the impact impulse.
            weapon.damage = 654; weapon.staticDamageValue = true;
            yield return new WaitForSeconds(.4f);
            // At 18 units per second the probe covers its 0.8-unit drop in about 0.04 seconds,
            // well inside the 0.25-second wait.
            beforeNative = subject.data.health; rb.velocity = Vector3.down * 18;
            yield return new WaitForSeconds(.25f);
            Check(beforeNative - subject.data.health == 654, "native melee collision applies damage at tail actual=" + (beforeNative - subject.data.health));
            UnityEngine.Object.Destroy(meleeObject);
        }
    }
}
