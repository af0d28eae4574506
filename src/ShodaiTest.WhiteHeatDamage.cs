/*
 * Runs a scripted check of the creature's white heat attack: it spawns the creature and an
 * immortal enemy, starts battle, places a row of dummy units along the breath line, and calls the
 * creature's private methods by name to fire damage pulses and resolve the stream path. It then
 * asserts per-unit damage, hitbox deduplication, wall blocking, kill handling and the 95 percent
 * incoming-damage shield across damage types, time points, a collider relay and a native
 * projectile. Later steps let the real controller tick on its own and compare pulse counts with
 * health lost. Shared fields `subject` and `creature` carry state between steps, so the steps must
 * stay in this order.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using MovementSystem;
namespace BraneVio.ValdaLor{public sealed partial class ShodaiTest:MonoBehaviour
{IEnumerator WhiteHeatDamageSuite()
{Record("WHITE_HEAT_DAMAGE_SUITE_START");
subject=Spawn(ShodaiPlugin.Blueprint,new Vector3(-12,Ground(new Vector3(-12,0,0))),Team.Red,1);
// Polls for up to 1000 frames because the creature component is attached after spawning rather
// than at once.
for(int waits=0;waits<1000 && subject.GetComponent<ShodaiCreature>()==null;waits++)yield return null;
creature=subject.GetComponent<ShodaiCreature>();creature.HoldMovement=true;
Vector3 forward=subject.transform.forward;Vector3 right=subject.transform.right;Vector3 line=creature.Body.position+forward*180;line.y=Ground(line);
Unit target=Spawn(ShodaiPlugin.Wobbler,line,Team.Blue,1);yield return new WaitForSeconds(.4f);
// Ten million health keeps the enemy alive through every hit in the suite.
target.gameObject.AddComponent<TraitTargetLock>();target.data.health=target.data.maxHealth=10000000;
ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>().EnterBattleState();
Time.timeScale=1;
// Lets the battle run before the fixtures are placed relative to the creature's current body
// position.
yield return new WaitForSeconds(12.4f);
Vector3 mouth=creature.Body.position+forward*30+Vector3.up*35;
// Lateral offsets paired by index with distances along the stream; entries 0, 1, 7 and 8 sit on
// the centre line, and entry 8 sits 8 units behind the mouth.
float[] radii={0,0,9,10,14,18,19,0,0};
float[] along={20,45,70,90,110,130,150,160,-8};
Unit[] fixtures=new Unit[radii.Length];Vector3[] homes=new Vector3[radii.Length];
// Each offset fixture goes 0.25 beyond its listed radius; index 7 spawns on the creature's own
// team.
for(int i=0;i<fixtures.Length;i++){homes[i]=mouth+forward*along[i]+right*(radii[i]>0?radii[i]+.25f:0);fixtures[i]=Spawn(ShodaiPlugin.Wobbler,homes[i],i==7?Team.Red:Team.Blue,1);}
yield return new WaitForSeconds(.4f);
for(int i=0;i<fixtures.Length;i++)PositionWhiteFixture(fixtures[i],homes[i]);
Physics.SyncTransforms();
CallCreature("PulseWhiteHeatDamage",mouth,forward,200f);
// Expected damage per fixture for one pulse, e.g. radius 9 still takes the full 7000, radius 10
// takes 6300 and radius 19 takes none; the friendly index 7 and rear index 8 take none.
float[] expected={7000,7000,7000,6300,3500,700,0,0,0};
for(int i=0;i<fixtures.Length;i++)Check(Mathf.Abs(fixtures[i].data.maxHealth-fixtures[i].data.health-expected[i])<.2f,"native tick radius="+radii[i]+" along="+along[i]+" damage="+(fixtures[i].data.maxHealth-fixtures[i].data.health)+" expected="+expected[i]);
// Adds a second collider under fixture 0 so the next pulse touches that unit through two hitboxes.
GameObject secondBody=new GameObject("Second_body_hitbox");secondBody.transform.SetParent(fixtures[0].transform,false);secondBody.transform.position=homes[0]+Vector3.up*.1f;secondBody.AddComponent<SphereCollider>().radius=.2f;
foreach(Unit u in fixtures)ResetWhiteFixture(u);
Physics.SyncTransforms();
CallCreature("PulseWhiteHeatDamage",mouth,forward,200f);
Check(fixtures[0].data.maxHealth-fixtures[0].data.health==7000,"multiple body hitboxes deduplicate to one tick");
// Writes the auto-properties' backing fields directly, since the stream mouth and direction have
// no public setter.
SetProbeField(creature,"<WhiteHeatMouth>k__BackingField",mouth);SetProbeField(creature,"<WhiteHeatDirection>k__BackingField",forward);
CallCreature("ResolveWhiteHeatPath");
Check(creature.WhiteHeatDistance>160,"stream does not end at the first enemy or friendly body");
// The 2-unit-thick box is centred 80 units ahead and faces the stream, so its near face lies at
// 79, the distance checked below.
GameObject wall=new GameObject("WhiteHeat_Static_Blocker");wall.transform.position=mouth+forward*80;wall.transform.rotation=Quaternion.LookRotation(forward);wall.AddComponent<BoxCollider>().size=new Vector3(80,80,2);
Physics.SyncTransforms();
CallCreature("ResolveWhiteHeatPath");
Check(creature.WhiteHeatHasHit && Mathf.Abs(creature.WhiteHeatDistance-79)<.03f,"real obstacle terminates the piercing stream");
foreach(Unit u in fixtures)ResetWhiteFixture(u);
CallCreature("PulseWhiteHeatDamage",mouth,forward,200f);
// Fixture 0 at 20 units is in front of the wall; fixture 3 at 90 units is behind it.
Check(fixtures[0].data.maxHealth-fixtures[0].data.health==7000 && fixtures[3].data.health==fixtures[3].data.maxHealth,"wall protects targets behind it while targets in front take damage");
DestroyImmediate(wall);DestroyImmediate(secondBody);foreach(Unit u in fixtures)ResetWhiteFixture(u);Physics.SyncTransforms();

/* Central death uses native Unit health/death, then emits an independent visual-only explosion. */
int burstsBefore=WhiteHeatSteamDeath.TotalBursts;
// Both health values are below one pulse's damage at their spot (7000 core, 700 at radius 18), so
// both units die from this pulse.
fixtures[0].data.health=5000;fixtures[5].data.health=500;
CallCreature("PulseWhiteHeatDamage",mouth,forward,200f);
Check(!ShodaiCreature.Eligible(fixtures[0]) && fixtures[0].data.health<=0 && fixtures[5].data.health<=0,"central and peripheral ticks use native death handling");
Check(WhiteHeatSteamDeath.TotalBursts==burstsBefore+1,"central kill emits one steam explosion while peripheral kill does not");
// Fixture 7 is the friendly unit; its health is sampled before the explosion has time to play out.
float healthBeforeCorpseExplosion=fixtures[7].data.health;
yield return new WaitForSeconds(.15f);
Check(fixtures[7].data.health==healthBeforeCorpseExplosion,"steam corpse explosion is visual and does not add collateral damage");
// Fixtures are hidden so they cannot absorb or alter damage in the shield probes that follow.
foreach(Unit u in fixtures)if(u!=null)u.gameObject.SetActive(false);
SetProbeField(creature,"whiteTarget",target);CallCreature("BeginWhiteHeat");
// Health is set high enough for every probe hit below, and immunity is cleared before the damage
// probes.
subject.data.health=1500000;subject.data.immunityForSeconds=0;
// Each damage type is tried: 20000 incoming must remove exactly 1000, which is the 95 percent
// reduction.
foreach(DamageType type in System.Enum.GetValues(typeof(DamageType))){float before=subject.data.health;subject.data.healthHandler.TakeDamage(20000,Vector3.zero,target,type);Check(Mathf.Abs(before-subject.data.health-1000)<.2f,"95 percent protection native type="+type);}
float healthBefore=subject.data.health;subject.data.healthHandler.TakeDamage(20000,Vector3.zero,null,DamageType.None);Check(healthBefore-subject.data.health==1000,"unattributed environmental damage receives 95 percent protection");
// Negative damage acts as healing and must arrive in full.
healthBefore=subject.data.health;subject.data.healthHandler.TakeDamage(-10000,Vector3.zero,null,DamageType.None);Check(subject.data.health-healthBefore==10000,"healing is not reduced by the shield");
// Sample times inside the active window must cut 10000 to 500.
foreach(float t in new[]{0f,6f,14f,44.9f,47.49f}){float sampleTime=t;SetProbeField(creature,"<WhiteHeatTime>k__BackingField",sampleTime);float start=subject.data.health;subject.data.healthHandler.TakeDamage(10000,Vector3.zero,target,DamageType.Heat);Check(start-subject.data.health==500,"protection active through preparation and emission time="+sampleTime);}
// From 47.5 onward the full 10000 must land.
foreach(float t in new[]{47.5f,50f}){float sampleTime=t;SetProbeField(creature,"<WhiteHeatTime>k__BackingField",sampleTime);float start=subject.data.health;subject.data.healthHandler.TakeDamage(10000,Vector3.zero,target,DamageType.Heat);Check(start-subject.data.health==10000,"protection ends after the last emitted hot stream time="+sampleTime);}
SetProbeField(creature,"<WhiteHeatTime>k__BackingField",10f);
// Damage sent through the tail collider's relay must be reduced once, giving 1000, not reduced a
// second time.
GodzillaDamageRelay relay=creature.Parts.First(p=>p.Name=="Tail.05").Box.GetComponent<GodzillaDamageRelay>();
healthBefore=subject.data.health;relay.TakeDamage(20000,Vector3.zero,target,DamageType.Ordinary);
Check(healthBefore-subject.data.health==1000,"collider damage relay applies shield once");
// The same heat damage on the plain enemy must land unreduced.
float targetHealthBefore=target.data.health;target.data.healthHandler.TakeDamage(10000,Vector3.zero,subject,DamageType.Heat);Check(targetHealthBefore-target.data.health==10000,"patch leaves ordinary units unchanged");
CallCreature("CancelWhiteHeat");float cancelled=subject.data.health;subject.data.healthHandler.TakeDamage(10000,Vector3.zero,null,DamageType.None);Check(cancelled-subject.data.health==10000 && !creature.WhiteHeatProtected,"cancellation restores normal incoming damage");

/* A native projectile filtered through its REAL ProjectileHit -> Unit.Hit ->
Health.TakeDamage chain. */
yield return ShieldProjectileProbe(target);
// Placed 30 units above the body line, 100 units forward, so the hit is found by collider rather
// than by the earlier fixture row.
Vector3 radialEnemyPosition=creature.Body.position+forward*100+Vector3.up*30;
Unit radialEnemy=Spawn(ShodaiPlugin.IceGiant,radialEnemyPosition,Team.Blue,1);
yield return new WaitForSeconds(.4f);radialEnemy.gameObject.AddComponent<TraitTargetLock>();radialEnemy.data.health=radialEnemy.data.maxHealth=10000000;target.gameObject.SetActive(false);SetProbeField(creature,"enemy",radialEnemy);SetProbeField(creature,"whiteTarget",radialEnemy);CallCreature("BeginWhiteHeat");
// A time before the stream's start is used, so no damage should land yet.
SetProbeField(creature,"<WhiteHeatTime>k__BackingField",13.5f);
float radialBefore=radialEnemy.data.health;yield return new WaitForSeconds(.2f);
Check(radialEnemy.data.health==radialBefore,"warmup does not apply stream damage");
/* Native ShodaiCreature.Controller owns stream damage, so the pulse count and health
loss measured here come from the actual tick rate, not a copied damage formula in the
test harness. */
SetProbeField(creature,"<WhiteHeatTime>k__BackingField",ShodaiCreature.WhiteHeatStart);SetProbeField(creature,"whiteDamageClock",0f);
// Gives the controller time to begin pulsing before counting starts.
yield return new WaitForSeconds(.4f);
int ticksBefore=creature.WhiteHeatPulseCount;float ticksStart=Time.time;
radialBefore=radialEnemy.data.health;
yield return new WaitForSeconds(1.02f);
int actualTicks=creature.WhiteHeatPulseCount-ticksBefore;
float ticksElapsed=Time.time-ticksStart;
// Over about 1.02 seconds the count should be near 10.2; a gap of up to 1.2 from ten per second is
// accepted to allow for frame timing.
Check(actualTicks>=10 && Mathf.Abs(actualTicks-(ticksElapsed*10))<1.2f,"real controller emits damage at ten pulses per second ticks="+actualTicks+" elapsed="+ticksElapsed);
// Each pulse must deal exactly the 7000 core damage, so total loss equals pulses times 7000 within
// 1.
Check(Mathf.Abs(radialBefore-radialEnemy.data.health-(actualTicks*7000))<1,"native colliders receive one 7000 core hit per actual pulse total="+(radialBefore-radialEnemy.data.health));
Check(creature.WhiteHeatDistance>Vector3.Distance(creature.WhiteHeatMouth,radialEnemy.data.mainRig.position),"visual stream passes through target towards world geometry or maximum range");
Capture("whiteheat_damage_preview.png",false);
// Jumping to the emission end must stop both damage pulses and protection.
SetProbeField(creature,"<WhiteHeatTime>k__BackingField",ShodaiCreature.WhiteHeatEmissionEnd);
radialBefore=radialEnemy.data.health;actualTicks=creature.WhiteHeatPulseCount;
yield return new WaitForSeconds(.2f);
Check(radialEnemy.data.health==radialBefore && creature.WhiteHeatPulseCount==actualTicks && !creature.WhiteHeatProtected,"no residual damage or protection after hot emission ends");
CallCreature("CancelWhiteHeat");
/* Death must remove the protection and every active stream effect. */
subject.data.health=0;yield return new WaitForSeconds(.1f);
// Polled 0.1 seconds after health is set to zero.
Check(!creature.WhiteHeatProtected && Object.FindObjectsOfType<WhiteHeatVfx>().Length==0,"death clears protection and all active stream effects");
// Exits the player with code 0 once all checks have run.
Record("WHITE_HEAT_DAMAGE_SUITE_PASS");Application.Quit(0);
}

/* Exercises the actual BoxCollider -> ProjectileHit.Hit -> Unit.Hit ->
Health.TakeDamage chain with a plainshield reduction instead of a synthetic hit. */
IEnumerator ShieldProjectileProbe(Unit enemy)
{
 // Protection must be active, so the attack is started against the given enemy first.
 SetProbeField(creature,"whiteTarget",enemy);CallCreature("BeginWhiteHeat");
 BoxCollider tail=creature.Parts.First(p=>p.Name=="Tail.05").Box;
 // Casts from 5 units above the tail box's centre straight down, up to 10 units, to get a real
 // surface hit.
 Check(tail.Raycast(new Ray(tail.bounds.center+Vector3.up*5,Vector3.down),out RaycastHit centre,10),"projectile probe hits Godzilla tail");
 /* ProjectileHit is the game's own component. Added this way its array fields stay
 null, so every array field it holds is materialised empty. */
 GameObject bulletObject=new GameObject("ShieldedNativeProjectile");bulletObject.transform.rotation=Quaternion.LookRotation(Vector3.down,Vector3.forward);
 // The projectile faces downward to match the ray that produced the hit.
 ProjectileHit bullet=bulletObject.AddComponent<ProjectileHit>();
 // Every null array field, public or private, is filled with an empty array of its element type so
 // that the hit code sees empty arrays instead of null.
 foreach(var field in typeof(ProjectileHit).GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic)) if(field.FieldType.IsArray && field.GetValue(bullet)==null) field.SetValue(bullet,System.Array.CreateInstance(field.FieldType.GetElementType(),0));
 // The private damage and hit-count fields are set by reflection: 20000 damage, one allowed hit.
 SetProbeField(bullet,"damage",20000f);
 SetProbeField(bullet,"allowedHits",1);
 // One frame passes after the component is added before the recorded raycast hit is fed to it.
 yield return null;float before=subject.data.health;bullet.Hit(centre,1);
 // Only 1000 of 20000 must get through, so the shield applies once along the whole projectile
 // path.
 Check(before-subject.data.health==1000,"native projectile damage receives exactly one 95 percent reduction");
 Object.Destroy(bulletObject);
 // Ends the attack so later steps start without protection.
 CallCreature("CancelWhiteHeat");
}}}
