/*
 * Two coroutine test suites drive a spawned Shodai unit through staged battles and report each
 * expectation through Check. Suite measures horizontal walk speed against ground and air targets
 * as they appear, die and move. AirSuite tests air-target priority, then the claw, bite, grab and
 * throw sequence, and release of the caught unit. Both fill the shared subject and creature fields
 * before any other step. Both hold movement until the opening roar ends, and both end by recording
 * a pass marker and quitting.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Audio;
using UnityEngine.Networking;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;

namespace BraneVio.ValdaLor {
 public sealed partial class ShodaiTest:MonoBehaviour {
  /// <summary>
  /// Speed is sampled as horizontal displacement over one second of scaled time, so every speed
  /// check compares against the same baseSpeed.
  /// </summary>
  System.Collections.IEnumerator Suite(){
   Record("AIR_SPEED_SUITE_START");
   var db=LandfallUnitDatabase.GetDatabase();
   // Reads the database's Units field by reflection, whether public or non-public.
   var units=(List<UnitBlueprint>)db.GetType().GetField("Units",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance).GetValue(db);
   // First throws if no blueprint has this name, which stops the coroutine.
   var valky=units.First(b=>b.Name=="UNIT_VIKING_VALKYRIE");
   subject=Spawn(ShodaiPlugin.Blueprint,new Vector3(-12,Ground(new Vector3(-12,0,0)),0),Team.Red,1);
   // Polls for up to 1000 frames until the creature component appears.
   for(int t=0;t<1000&&subject.GetComponent<ShodaiCreature>()==null;t++)yield return null;
   creature=subject.GetComponent<ShodaiCreature>();creature.HoldMovement=true;
   var fwd=subject.transform.forward;var ground=creature.Body.position+fwd*70;ground.y=Ground(ground);
   var wobbler=Spawn(ShodaiPlugin.Wobbler,ground,Team.Blue,1);
   // The near flyer sits 80 units ahead and the far one 90, both 25 up, so the near one is the
   // first air lock.
   var nearFlyer=Spawn(valky,creature.Body.position+fwd*80+Vector3.up*25,Team.Blue,1);
   var farFlyer=Spawn(valky,creature.Body.position+fwd*90+Vector3.up*25,Team.Blue,1);
   // High health keeps targets alive so that only the explicit health=0 lines end them.
   foreach(var unit in new[]{wobbler,nearFlyer,farFlyer}){float h=500000;unit.data.maxHealth=h;unit.data.health=h;}
   yield return new WaitForSeconds(.3f);
   wobbler.gameObject.AddComponent<TraitTargetLock>();nearFlyer.gameObject.AddComponent<AirTargetPin>();var pin=farFlyer.gameObject.AddComponent<AirTargetPin>();
   // Flyers stay inactive so the first sample sees only the ground target.
   nearFlyer.gameObject.SetActive(false);farFlyer.gameObject.SetActive(false);
   // WaitForSeconds uses scaled time, so at timeScale 2 each wait below lasts half as long in real
   // time.
   ServiceLocator.GetService<GameStateManager>().EnterBattleState();Time.timeScale=2;
   // The opening roar holds the walk before the speed test.
   yield return new WaitForSeconds(.5f);Check(creature.Roaring&&!creature.Walking,"opening roar still stops walking before speed test");
   // Movement is released 12.4 seconds after battle starts (0.5 + 11.9), after the opening roar.
   yield return new WaitForSeconds(11.9f);creature.HoldMovement=false;
   yield return new WaitForSeconds(4);
   // For example, a VisualScale of 10 gives baseSpeed 2.88, and the ground check allows ±0.03
   // around it.
   float baseSpeed=.288f*ShodaiPlugin.VisualScale;Vector3 p0=creature.Body.position;float t0=Time.time;yield return new WaitForSeconds(1);
   // ProjectOnPlane drops vertical motion so terrain height changes do not count as speed.
   float actual=Vector3.ProjectOnPlane(creature.Body.position-p0,Vector3.up).magnitude/(Time.time-t0);
   Check(creature.CombatTarget==wobbler&&creature.ChaseSpeedMultiplier==1&&Mathf.Abs(actual-baseSpeed)<.03f,$"ground chase actual speed={actual} base={baseSpeed}");
   nearFlyer.gameObject.SetActive(true);farFlyer.gameObject.SetActive(true);
   yield return new WaitForSeconds(3);
   p0=creature.Body.position;t0=Time.time;yield return new WaitForSeconds(1);
   float airChaseSpeed=Vector3.ProjectOnPlane(creature.Body.position-p0,Vector3.up).magnitude/(Time.time-t0);
   Check(creature.CombatTarget==nearFlyer&&creature.ChaseSpeedMultiplier==ShodaiCreature.AirChaseSpeedMultiplier&&Mathf.Abs(airChaseSpeed/baseSpeed-ShodaiCreature.AirChaseSpeedMultiplier)<.03f,$"native air lock actual chase speed={airChaseSpeed} ratio={airChaseSpeed/baseSpeed}");
   // RoarCount 1 means only the opening roar has happened.
   Check(creature.RoarCount==1&&creature.AirClawCount==0&&creature.AirBiteCount==0,"far air chase adds no blocked roar or out-of-reach attacks");
   // Once the locked air target dies, the next living air target keeps one
   // 1.75 multiplier instead of stacking 1.75 × 1.75.
   nearFlyer.data.health=0;yield return new WaitForFixedUpdate();yield return new WaitForFixedUpdate();
   // Two fixed updates give the creature a physics step to notice the death. Velocity may be at
   // most baseSpeed × multiplier + 0.01.
   Check(creature.CombatTarget==farFlyer&&creature.ChaseSpeedMultiplier==ShodaiCreature.AirChaseSpeedMultiplier&&subject.data.currentVelocity.magnitude<=baseSpeed*ShodaiCreature.AirChaseSpeedMultiplier+.01f,"replacement living air target retains one 1.75 multiplier without stacking");
   // A genuinely farther native air target releases the priority; after the
   // lock ages out, Shodai reacquires the closer living air target without
   // compounding on its already boosted walk speed.
   pin.Shift(creature.Body.position+fwd*110+Vector3.up*25-AirTargets.Position(farFlyer));
   yield return new WaitForSeconds(.6f);
   Check(creature.CombatTarget==wobbler&&creature.ChaseSpeedMultiplier==1&&subject.data.currentVelocity.magnitude<=baseSpeed+.01f,"air target leaving priority range restores ground speed");
   pin.Shift(creature.Body.position+fwd*80+Vector3.up*25-AirTargets.Position(farFlyer));
   yield return new WaitForSeconds(3);
   // After three seconds the far flyer is back at 80 units, and the speed ratio must be within
   // 0.03 of the multiplier.
   Check(creature.CombatTarget==farFlyer&&Mathf.Abs(subject.data.currentVelocity.magnitude/baseSpeed-ShodaiCreature.AirChaseSpeedMultiplier)<.03f,"reacquiring air restores exactly 1.75 speed without repeated multiplication");
   // Once the final live lock disappears, the exact multiplier must clear on the
   // next simulation step instead of leaking into post-battle motion or aging.
   farFlyer.data.health=0;yield return new WaitForFixedUpdate();yield return new WaitForFixedUpdate();
   Check(creature.CombatTarget==wobbler&&creature.ChaseSpeedMultiplier==1&&subject.data.currentVelocity.magnitude<=baseSpeed+.01f,"last locked air target death restores original speed on next physics update");
   // Step timing is unchanged, and the chase keeps knockback immunity and
   // terrain support.
   p0=creature.Body.position;t0=Time.time;yield return new WaitForSeconds(1);
   float restored=Vector3.ProjectOnPlane(creature.Body.position-p0,Vector3.up).magnitude/(Time.time-t0);
   Check(Mathf.Abs(restored/baseSpeed-1)<.03f,$"actual post-death ground chase speed={restored} ratio={restored/baseSpeed}");
   Check(creature.Visual.GetComponent<Animation>()["Walk_Heavy_5sPerStep_InPlace"].speed==1,"five-second step timing stays unchanged");
   Check(creature.Body.isKinematic&&creature.RecoveryCount==0,"accelerated chase keeps knockback immunity and terrain support");
   Record("AIR_SPEED_SUITE_PASS");Application.Quit(0);
  }
  /// <summary>
  /// The checks depend on order: classification and priority run before battle, air attacks after
  /// the roar, and the owner-death release last.
  /// </summary>
  System.Collections.IEnumerator AirSuite(){
   Record("AIR_COMBAT_SUITE_START");
   var units=(List<UnitBlueprint>)LandfallUnitDatabase.GetDatabase().GetType().GetField("Units",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance).GetValue(LandfallUnitDatabase.GetDatabase());
   var valky=units.First(b=>b.Name=="UNIT_VIKING_VALKYRIE");
   subject=Spawn(ShodaiPlugin.Blueprint,new Vector3(-12,Ground(new Vector3(-12,0,0)),0),Team.Red,1);
   for(int t=0;t<1000&&subject.GetComponent<ShodaiCreature>()==null;t++)yield return null;
   creature=subject.GetComponent<ShodaiCreature>();creature.HoldMovement=true;
   var fwd=subject.transform.forward;
   // Keep a grounded enemy ahead, a native enemy air unit, and a friendly
   // nearby flyer that the air brain must not recruit.
   var wobbler=Spawn(ShodaiPlugin.Wobbler,creature.Body.position+fwd*15,Team.Blue,1);
   var air=Spawn(valky,creature.Body.position+fwd*80+Vector3.up*15,Team.Blue,1);
   // This flyer is on the subject's own team, so priority and claw damage must ignore it.
   var friendlyFlyer=Spawn(valky,creature.Body.position+fwd*8+Vector3.up*12,Team.Red,1);
   foreach(var u in new[]{wobbler,air,friendlyFlyer}){float h=500000;u.data.maxHealth=h;u.data.health=h;}
   yield return new WaitForSeconds(.3f);
   wobbler.gameObject.AddComponent<TraitTargetLock>();friendlyFlyer.gameObject.AddComponent<TraitTargetLock>();
   var airPin=air.gameObject.AddComponent<AirTargetPin>();
   yield return null;
   Check(AirTargets.IsFlying(air)&&!AirTargets.IsFlying(wobbler),"native Valkyrie classified as air and Wobbler as ground");
   // The horizontal offset is sqrt(99.5² − 15²) ≈ 98.36, so with 15 up the target sits 99.5 units
   // from the body, just inside a 100 limit.
   airPin.Shift(creature.Body.position+subject.transform.forward*Mathf.Sqrt(99.5f*99.5f-15*15)+Vector3.up*15-AirTargets.Position(air));
   Check(SelectAirProbe(new[]{wobbler,air,friendlyFlyer})==air,"99.5m air target takes priority over closer ground and friendly air");
   // At 100.5 units the same setup tests the other side of the limit.
   airPin.Shift(creature.Body.position+subject.transform.forward*Mathf.Sqrt(100.5f*100.5f-15*15)+Vector3.up*15-AirTargets.Position(air));
   Check(SelectAirProbe(new[]{wobbler,air,friendlyFlyer})==wobbler,"100.5m air target yields priority to ground");
   Check(SelectAirProbe(new[]{air,friendlyFlyer})==air,"distant air remains a fallback when no ground enemies exist");
   // A flyer held just above the feet counts as a ground target.
   var foot=creature.Parts.First(p=>p.Name=="Foot.L").Box;var centre=foot.bounds.center;centre.y=Ground(centre)+1.2f;
   // SyncTransforms makes physics queries see the moved colliders before FindBlocker runs.
   airPin.Shift(centre-AirTargets.Position(air));Physics.SyncTransforms();
   // Calls the private FindBlocker with two null arguments, since new object[2] holds nulls.
   typeof(ShodaiCreature).GetMethod("FindBlocker",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(creature,new object[2]);
   Check(!AirTargets.IsFlying(air),"winged enemy below 10m uses ground classification near feet");
   // Place the enemy flyer above the head, with the friendly flyer beside it.
   var above=creature.Visual.transform.TransformPoint(new Vector3(0,5,1.2f));
   // The friendly flyer is placed 0.25 units to the right, close enough that a loose claw would
   // hit it.
   airPin.Shift(above-AirTargets.Position(air));friendlyFlyer.GetComponent<TraitTargetLock>().Shift(above+subject.transform.right*.25f-AirTargets.Position(friendlyFlyer));
   ServiceLocator.GetService<GameStateManager>().EnterBattleState();Time.timeScale=2;
   yield return new WaitForSeconds(.5f);
   Check(creature.Roaring&&creature.RoarCount==1&&!creature.FightingAir,"battle opening roar remains before air combat");
   yield return new WaitForSeconds(11.9f);
   Check(!creature.Roaring,"opening roar completes before air attack");
   // Restore full health before the staged air attacks.
   foreach(var u in new[]{wobbler,air,friendlyFlyer}){u.data.maxHealth=500000;u.data.health=500000;}
   creature.HoldMovement=false;
   var spine=creature.Visual.GetComponentsInChildren<Transform>().First(t=>t.name=="Spine");
   var chest=creature.Visual.GetComponentsInChildren<Transform>().First(t=>t.name=="Chest");
   var pelvis=creature.Visual.GetComponentsInChildren<Transform>().First(t=>t.name=="Pelvis");
   // Baseline local pose, used to measure how far the torso moves during the claw.
   Quaternion spine0=spine.localRotation,chest0=chest.localRotation;Vector3 pelvis0=pelvis.localPosition;float maxSpine=0,maxChest=0,maxPelvisShift=0;
   float until=Time.time+12;bool captured=false;
   while(creature.AirBiteCount==0&&Time.time<until){
    // Deviation is only tracked once a claw has started, so idle motion before it is excluded.
    if(creature.AirClawCount>0){maxSpine=Mathf.Max(maxSpine,Quaternion.Angle(spine0,spine.localRotation));maxChest=Mathf.Max(maxChest,Quaternion.Angle(chest0,chest.localRotation));maxPelvisShift=Mathf.Max(maxPelvisShift,Vector3.Distance(pelvis0,pelvis.localPosition));}
    // The preview is captured once, at the first claw hit.
    if(!captured&&creature.AirClawHitEvents>0){CheckAirPoseCoverage("air claw");Capture("air_claws_preview.png",false);captured=true;}
    yield return new WaitForFixedUpdate();
   }
   // Two strokes of 6000 each give 12000.
   Check(creature.AirClawCount==1&&creature.AirClawHitEvents==2&&creature.LastAirClawDamage==12000,$"two claw strokes deal 6000 each once total={creature.LastAirClawDamage} hits={creature.AirClawHitEvents}");
   Check(maxSpine<15&&maxChest<25&&maxPelvisShift<1e-05f,$"forceful upright claws with torso drive and no deep crouch spine={maxSpine} chest={maxChest} pelvisShift={maxPelvisShift}");
   // 500000 − 12000 = 488000 means each stroke hit once and the friendly flyer took nothing.
   Check(air.data.health==488000&&friendlyFlyer.data.health==500000,"claws damage enemy air only without duplicate collider hits");
   Check(creature.AirBiteCount==1&&creature.RoarCount==1,"air claw alternates into bite without a blocked roar");
   until=Time.time+5;bool pinReleased=false;
   while(creature.AirGrabCount==0&&Time.time<until){
    // Reads the private airTime each physics step; the pin is released once it reaches 2.26 so the
    // grab can move the target.
    float airTime=(float)typeof(ShodaiCreature).GetField("airTime",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(creature);
    if(!pinReleased&&airTime>=2.26f){airPin.Release();pinReleased=true;}
    yield return new WaitForFixedUpdate();
   }
   Check(creature.AirGrabCount==1&&creature.LastAirBiteDamage==30000,"air mouth contact deals 30000 and catches the native target");
   var grip=air.GetComponent<KaijuAirGrip>();
   Check(grip!=null&&grip.IsHeld&&air.data.mainRig.isKinematic,"caught target is physically held at the mouth");
   CheckAirPoseCoverage("air bite catch");Capture("air_bite_grab_preview.png",false);
   until=Time.time+3;
   while(creature.AirThrowCount==0&&Time.time<until)yield return new WaitForFixedUpdate();
   // After the throw the target's rig must be dynamic again and moving faster than 25.
   Check(creature.AirThrowCount==1&&!air.data.mainRig.isKinematic&&air.data.mainRig.velocity.magnitude>25,$"throw restores dynamic bodies and launches target velocity={air.data.mainRig.velocity}");
   var thrown=AirTargets.Position(air);yield return new WaitForSeconds(.65f);
   float travelled=Vector3.Distance(thrown,AirTargets.Position(air));
   // Over 0.65 seconds the thrown target must cover more than 12 units.
   Check(travelled>12,$"native flying target travels away after throw distance={travelled}");
   CheckAirPoseCoverage("air throw follow-through");
   Check(creature.Body.isKinematic,"Godzilla keeps its living knockback immunity during air attacks");
   // 488000 − 30000 = 458000, so the throw itself adds no damage.
   Check(air.data.health==458000,"air bite and throw apply exactly one 30000 damage event");
   yield return new WaitForSeconds(1.7f);
   Check(air.GetComponent<KaijuAirGrip>()==null&&air.GetComponentInChildren<Wings>(true).enabled,"temporary grip and throw release native flight controller");
   creature.HoldMovement=true;
   while(creature.FightingAir)yield return new WaitForFixedUpdate();
   Check(creature.RoarCount==1,"air engagement never consumes or triggers the first ground obstruction roar");
   air.gameObject.SetActive(false);friendlyFlyer.gameObject.SetActive(false);
   var feetTarget=creature.Parts.First(p=>p.Name=="Foot.L").Box.bounds.center;feetTarget.y=Ground(feetTarget);
   // The wobbler is placed 0.95 above the ground at the left foot to act as a ground obstruction.
   wobbler.GetComponent<TraitTargetLock>().Shift(feetTarget-AirTargets.Position(wobbler)+Vector3.up*.95f);
   // Sets the private scan field to 1 before releasing movement.
   SetProbeField(creature,"scan",1f);creature.HoldMovement=false;
   yield return new WaitForSeconds(.4f);
   // A second roar shows that air combat left the first-obstruction roar available.
   Check(creature.Roaring&&creature.RoarCount==2,"first subsequent ground obstruction still triggers its roar");
   air.gameObject.SetActive(true);
   var heldGrip=air.gameObject.AddComponent<KaijuAirGrip>();
   var head=creature.Visual.GetComponentsInChildren<Transform>().First(t=>t.name=="Head");
   // A grip is attached by hand at the head with zero offset, so owner death can be tested apart
   // from the bite.
   heldGrip.Catch(creature,head,Vector3.zero,AirTargets.Position(air));
   // Killing the owner must remove the grip within 0.2 seconds.
   subject.data.health=0;
   yield return new WaitForSeconds(.2f);
   Check(air.GetComponent<KaijuAirGrip>()==null&&air.GetComponentInChildren<Wings>(true).enabled,"owner death releases caught unit and restores native flight");
   Record("AIR_COMBAT_SUITE_PASS");Application.Quit(0);
  }
 }
}
