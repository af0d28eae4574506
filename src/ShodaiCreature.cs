/*
 * Drives a large creature unit by replacing its native ragdoll with one kinematic motor Rigidbody,
 * box colliders parented to the visual's bones, and poses written bone by bone each physics step.
 * Initialize must run first: it builds the boxes, records restPose and sets ready, and every pose
 * routine starts from RestorePose so poses never pile up across steps. FixedUpdate picks one
 * behaviour per step in priority order: death ragdoll, placement reset, roar, white heat beam, air
 * combat against flying enemies, ground attacks on a blocking enemy, and finally walking through
 * DriveBody. Counters from completed ground and air chains decide when the white heat starts, and
 * FitBoxes precomputes per-bone bounds over every scripted pose.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using UnityEngine; using Landfall.TABS; using Landfall.TABS.UnitPlacement;
namespace BraneVio.ValdaLor { public sealed class ShodaiCreature:MonoBehaviour { public const float AirPriorityRange=100f; public const float AirChaseSpeedMultiplier=1.75f; public const float AirAttackFacingAngle=8f; private const float AirClawDuration=4.8f; private const float AirBiteDuration=5.8f; private const float AirThrowTime=3.65f;
/// <summary>
/// Ground attack timings in seconds of attackTime. The bite deals damage only between 2.4 and 3.03
/// s, the tail only between 1.45 and 2.12 s, and the stomp lands once at 2.2 s of a 3.4 s action. A
/// roar lasts 12 s, and its sound and screen shake begin 3.5 s in.
/// </summary>
private const float BiteDuration=5.1f; private const float BiteDamageStart=2.4f; private const float BiteDamageEnd=3.03f; private const float TailStrikeStart=1.45f; private const float TailStrikeEnd=2.12f; private const float TailDuration=3.65f; private const float RoarDuration=12f; private const float StompImpactTime=2.2f; private const float StompDuration=3.4f; private const float RoarSoundStart=3.5f;
/// <summary>
/// White heat timeline in seconds of WhiteHeatTime: the aiming weight builds from 6 to 14 s, damage
/// pulses run every 0.1 s from 14 s until 47.5 s, and the action ends at 51 s.
/// WhiteHeatDamageFactor is 1 inside the 9 unit core and loses 0.1 per unit beyond it, so it
/// reaches 0 exactly at the 19 unit outer radius used as the damage capsule radius.
/// </summary>
public const float WhiteHeatWarmup=6f; public const float WhiteHeatCharge=8f; public const float WhiteHeatOutput=30f; public const float WhiteHeatRecovery=6f; public const float WhiteHeatStart=14f; public const float WhiteHeatEnd=45f; public const float WhiteHeatDuration=51f; public const float WhiteHeatRange=10000f; public const float WhiteHeatCoreRadius=9f; public const float WhiteHeatOuterRadius=19f; public const float WhiteHeatTickSeconds=0.1f; public const float WhiteHeatEmissionEnd=47.5f;
/// <summary>
/// True only while the game state service exists and reports BattleState; outside battle
/// FixedUpdate resets the creature to its placement pose instead of fighting.
/// </summary>
public static bool Battle => ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>() is Landfall.TABS.GameState.GameStateManager gsm && gsm.GameState==Landfall.TABS.GameState.GameState.BattleState;
/// <summary>
/// nativeRigs and nativeColliders belong to the original unit and are forced kinematic and disabled
/// on every physics step. support is how far above the ground the motor body is held, and ground is
/// the last terrain height found. contacts and damagedAt hold the Time.time of each unit's last
/// foot contact and last damage, which FootContacts uses for its 0.18 s re-entry and 0.2 s damage
/// spacing. attackSequence cycles 0 to 4 to pick stomp, tail or bite.
/// </summary>
public Rigidbody Body; public Unit Unit; public GameObject Visual; private Animation walk; public readonly List<BodyPart> Parts=new(); public int RecoveryCount, Footfalls, DamageEvents; public string MotionStatus="initializing"; public bool Walking, HoldMovement; public float WalkClock; private PhysicMaterial surface; private Rigidbody[] nativeRigs; private Collider[] nativeColliders; private float support, ground, scan, poll; private Vector3 safe, motorVelocity; private float heading; private int lastStep=-1; private float turnSpeed, leanPitch, leanRoll; private Unit enemy; private bool ready, wasDead; private readonly Dictionary<Unit,float> contacts=new(); private readonly Dictionary<Unit,float> damagedAt=new(); private int attackSequence; private bool tailAttack, biteAttack; private BodyPart[] tailParts; private Vector3[] previousTailCenters; private readonly HashSet<Unit> tailVictims=new(); public readonly List<Rigidbody> DeathBodies=new(); public readonly List<ConfigurableJoint> DeathJoints=new(); private Transform[] deathBones; private GameObject corpseRoot; private PhysicMaterial corpseSurface; private SkinnedMeshRenderer[] corpseRenderers;
/// <summary>
/// restPose holds every visual bone's local pose, captured in BuildBoxes, and is the base that all
/// pose functions rotate from. roarEntry is the pose at the moment a roar started and is blended
/// out over its first 1.25 s. blockRoared makes the first blocked ground attack in each battle roar
/// instead of striking.
/// </summary>
private BodyPart attackFoot; private Unit attackTarget; private float attackTime; private Dictionary<Transform,Pose> roarEntry, restPose; private float roarRemaining; private bool wasInBattle; private bool blockRoared;
/// <summary>
/// bones maps transform names to the visual's bones, so lookups such as "Head" or "Tail.03" depend
/// on the rig's naming. deathLinks maps each bone to its ragdoll body once the creature dies.
/// roarTicks counts the one-second silence pulses already sent during the current roar.
/// </summary>
private Dictionary<string,Transform> bones; private readonly Dictionary<Transform,Rigidbody> deathLinks=new(); private ShodaiDorsalCharge dorsalCharge; private AudioSource roarAudio; private bool roarAudioPlayed; private int roarTicks; private bool airPulseEmitted; private float nextRoarShake; private RoarAirWave airWave;
/// <summary>
/// airApproachBest is the shortest flat distance reached while closing on airApproachTarget, and
/// airApproachProgressAt is when it last improved by more than 0.1; together they detect a stalled
/// approach. airProbeAt is the time after which ProbeAirReach must run again.
/// </summary>
private Unit airTarget,airProbeTarget,airApproachTarget; private float airApproachBest=float.MaxValue,airApproachProgressAt,airTime,airProbeAt,airDesiredCrouch;
/// <summary>
/// Results of ProbeAirReach for the current enemy: whether a bite pose or an arm reaches its
/// colliders now, and whether walking closer could bring the claws into reach. aerialBite switches
/// UpdateBite to the lower air damage and to catching the target.
/// </summary>
private bool airCanClaw,airCanBite,airClawApproachable,aerialBite;
private int airSequence;
private Vector3 airMouthLocal;
/// <summary>
/// Bone poses captured when an air action starts; the first 0.65 s of the action blend from these
/// toward the scripted pose.
/// </summary>
private Dictionary<Transform,Pose> airEntry;
private Collider[] airColliders;
/// <summary>
/// Palm and claw tip points of each hand in that hand's local space, set when a claw action starts
/// so they follow the animated hand.
/// </summary>
private Vector3[] airPalmLocal,airTipLocal;
private enum AirAction { None, Claws, Bite }
private AirAction airAction;
private KaijuAirGrip airGrip;
/// <summary>
/// One victim set per stroke (0 left, 1 right), so a stroke strikes each unit at most once per claw
/// action.
/// </summary>
private readonly HashSet<Unit>[] airClawVictims={new(),new()};
private readonly Vector3[] previousAirPalm=new Vector3[2],previousAirTip=new Vector3[2];
private readonly bool[] airClawSweep=new bool[2];
/// <summary>
/// Sized from the static BiteChain, which is already initialized because static field initializers
/// run before any instance is constructed.
/// </summary>
private readonly Quaternion[] airDesiredRotations=new Quaternion[BiteChain.Length];
private static readonly string[] BiteChain={"Spine","Chest","Neck","Head"};
/// <summary>
/// Pitch limits in degrees for each BiteChain bone in the same order; the spine may bend forward up
/// to 108 degrees while the head stays between -38 and 52.
/// </summary>
private static readonly float[] MaxBitePitch={108,70,67,52},MinBitePitch={0,-20,-30,-38};
public int BiteCount{get;private set;}public float LastBiteDamage{get;private set;}
/// <summary>
/// Mouth, upper and lower jaw points and the head's forward and right axes, taken in head or jaw
/// space from fixed root-space positions while the bones are at rest, so they move with the posed
/// head.
/// </summary>
private Vector3 biteMouthLocal,biteUpperLocal,biteLowerLocal,biteForwardLocal,biteRightLocal,previousBiteCenter;
private Collider[] biteTargetColliders;
/// <summary>
/// The attackTime at which the bite aim is solved again; it advances in 0.08 s steps.
/// </summary>
private float nextBiteRetarget;
private float biteCrouch,biteDesiredCrouch;
/// <summary>
/// biteRotations is the pose actually applied; each step it turns toward biteDesiredRotations at 55
/// degrees per second, so a retarget never snaps the neck.
/// </summary>
private readonly Quaternion[] biteRotations=new Quaternion[BiteChain.Length],biteDesiredRotations=new Quaternion[BiteChain.Length];
/// <summary>
/// biteHit limits a bite to one damaging hit; haveBiteSweep says whether previousBiteCenter comes
/// from a step inside the damage window and may be swept from.
/// </summary>
private bool biteHit,haveBiteSweep;
public int AirClawCount{get;private set;}public int AirClawHitEvents{get;private set;}public int AirBiteCount{get;private set;}public int AirGrabCount{get;private set;}public int AirThrowCount{get;private set;}
public float LastAirClawDamage{get;private set;}public float LastAirBiteDamage{get;private set;}
public bool FightingAir=>airAction!=AirAction.None;
public Unit CombatTarget=>enemy;
/// <summary>
/// Example: chasing a flying enemy during battle gives 1.75, raising BaseChaseSpeed by that factor;
/// against a ground enemy, or outside battle, it stays 1.
/// </summary>
public float ChaseSpeedMultiplier=>Battle&&Alive(Unit)&&Alive(enemy)&&AirTargets.IsFlying(enemy)?AirChaseSpeedMultiplier:1f;
// SolveGround's result, the motor speed and its cap, the head bone and the 0.4 s enemy rescan, as the harness reads them.
public bool IsGrounded{get;private set;} private float speed,currentSpeed; public float CurrentSpeed=>currentSpeed; public float BaseChaseSpeed=>0.288f*ShodaiPlugin.VisualScale; public Transform Head=>bones["Head"];
/// <summary>
/// Resets the 0.4 s scan timer and reselects from every Unit in the scene.
/// </summary>
public void ScanForEnemies(){scan=0;enemy=SelectCombatEnemy(FindObjectsOfType<Unit>());}
/// <summary>
/// Runs the white heat trigger check (UpdateWhiteHeat's start) while a living enemy is being approached.
/// </summary>
public void CheckSpecialsIfApproaching(){if(Battle&&!WhiteHeating&&Alive(enemy))UpdateWhiteHeat();}
/// <summary>
/// Enemies are picked from every unit on the field with no sight test, so unseen ones stay tracked. Sight reaches the air
/// priority range, widened by the air boss modifier.
/// </summary>
public bool TracksUnseenLastKnown=>true; public float SightRange=>AirPriorityRange*CombatSightMultiplier; public const string Tag="ShodaiGoji";
/// <summary>
/// With AirBosses.Level above 0 the chase lock becomes 1.75, the charge lock 3.5 and the sight
/// multiplier 2.1, so SightRange grows from 100 to 210.
/// </summary>
public float ChaseLockSpeedMultiplier=>AirBosses.Level>0?AirChaseSpeedMultiplier:1f; public float ChargeLockSpeedMultiplier=>AirBosses.Level>0?2*AirChaseSpeedMultiplier:1f; public float CombatSightMultiplier=>AirBosses.Level>0?2.1f:1f;
/// <summary>
/// Recovery after each air action's last strike, indexed like AirAction: claws end 1.37 s after the second stroke, the bite
/// 2.15 s after the throw.
/// </summary>
public static readonly (string Name,float EndLag)[] AirDefense={("None",0f),("Claws",AirClawDuration-3.43f),("Bite",AirBiteDuration-AirThrowTime)};
/// <summary>
/// AirSwingWrites counts every physics step spent in a claw action. LastAirTurnQuarters is the turn
/// still needed when a new turn began, in quarter turns: a 135 degree turn gives 1.5, which
/// Mathf.RoundToInt rounds to the even 2.
/// </summary>
public int AirSwingWrites{get;private set;} public int AirSwingHits=>AirClawHitEvents; public int AirPursuitSwingCount=>AirAttacks; public int AirTurnCount{get;private set;} public int LastAirTurnQuarters{get;private set;} public int AirVenueJumpCount{get;private set;} public int AirCatchCount=>AirGrabCount; public bool LastAirCatchRaw{get;private set;}
/// <summary>
/// Runs from 0 to 1 across the 4.8 s claw action and is 0 when no claw action is running.
/// </summary>
public float AirClawAnimationProgress=>airAction==AirAction.Claws?Mathf.Clamp01(airTime/AirClawDuration):0f;
/// <summary>
/// ClawRaise is pinned to 3, so the phases after it take 4 to 7. The NavMeshAgent is fetched or
/// added and then switched off in InitializeTracking, because the motor body moves the creature.
/// </summary>
private enum AirPhase{Idle,Turn,ClawRaise=3,ClawStrike,ClawRecover,Bite,ResetLock} private AirPhase airPhase; private AirAttackAnimationProbe airClawJawProbe,airBiteJawProbe; private StatusComponent direHowl; private UnityEngine.AI.NavMeshAgent agent;
/// <summary>
/// Air pursuit of the flying combat target. Each active chase step costs one of 250 stamina; running out exhausts the
/// pursuit for 2.5 s (refilled, set aside) while the motor limps at RecoverySpeed. BusySpeed is the stopped motor during an action.
/// </summary>
public bool AirPursuitSetAside; public Unit AirPursuitTarget=>!AirPursuitSetAside&&Alive(enemy)&&AirTargets.IsFlying(enemy)?enemy:null; public bool AirPursuitExhausted=>Time.time<exhaustedUntil;
/// <summary>
/// Pursuit stamina allows 250 one-point chase steps before exhaustion. lastActiveFlatSpeed is 0
/// whenever the last flat chase step did not spend stamina.
/// </summary>
private const int PursuitStamina=250; private int pursuitStamina=PursuitStamina; private float exhaustedUntil=-1, lastActiveFlatSpeed; private static readonly float BusySpeed=0f,RecoverySpeed=0.6f;
/// <summary>
/// While exhausted it refuses without touching stamina. When the cost exceeds what is left, stamina
/// is refilled at once, exhaustion lasts 2.5 s and pursuit is set aside; nothing here clears
/// AirPursuitSetAside again. Example with cost 1: 250 calls drain 250 to 0, and the 251st exhausts.
/// </summary>
private bool TakePursuitStamina(int cost){if(AirPursuitExhausted)return false;if(cost>pursuitStamina){pursuitStamina=PursuitStamina;exhaustedUntil=Time.time+2.5f;AirPursuitSetAside=true;return false;}pursuitStamina-=cost;return true;}
private bool WasFacingSuppressed()=>HoldMovement||RoarSilence.IsSilenced(Unit);
/// <summary>
/// Requires a flat distance above 2 (squared 4) and CanAdvance's terrain and sweep checks to allow
/// a step toward the target.
/// </summary>
private bool CanFlatChaseTarget(Unit target){if(!Alive(target))return false;Vector3 to=Vector3.ProjectOnPlane(AirTargets.Position(target)-Body.position,Vector3.up);return to.sqrMagnitude>4f&&CanAdvance(to.normalized);}
/// <summary>
/// One flat chase step toward aim (the target when zero): the heading turns at up to 12 deg/s and the motor runs at the
/// chase speed while stamina pays, else at BusySpeed or RecoverySpeed. lastActiveFlatSpeed is the chase speed applied, or 0.
/// </summary>
private void StepFlatChase(Unit target,Vector3 aim,float dt,bool hold,bool busy,bool blocked,bool recovering){lastActiveFlatSpeed=0;motorVelocity=Vector3.zero;if(hold||blocked||!CanFlatChaseTarget(target))return;if(aim==Vector3.zero)aim=AirTargets.Position(target);Vector3 to=Vector3.ProjectOnPlane(aim-Body.position,Vector3.up);if(to.sqrMagnitude>1e-4f)heading=Mathf.MoveTowardsAngle(heading,Quaternion.LookRotation(to).eulerAngles.y,12*dt);bool active=!busy&&!recovering&&TakePursuitStamina(1);if(active)lastActiveFlatSpeed=BaseChaseSpeed*ChaseSpeedMultiplier;motorVelocity=Quaternion.Euler(0,heading,0)*Vector3.forward*(active?lastActiveFlatSpeed:busy?BusySpeed:RecoverySpeed);}
/// <summary>
/// The limbs by body position; a biped's forelimbs are its arms. angle is the limb bone's turn from rest, read on lookup.
/// </summary>
public sealed class LegEntry{public LegPart Part;public string Path;internal float angle;}
private readonly LegEntry[] entries={new(){Part=LegPart.FrontLeft,Path="Hand.L"},new(){Part=LegPart.FrontRight,Path="Hand.R"},new(){Part=LegPart.RearLeft,Path="Foot.L"},new(){Part=LegPart.RearRight,Path="Foot.R"}};
private BodyPart ResolveLeg(string path)=>Parts.FirstOrDefault(p=>p.Name==path);
/// <summary>
/// Reads the limb bone's current turn away from its rest rotation and stores it on the shared
/// entry. First throws when the part has no entry, and a path with no matching box leaves
/// ResolveLeg null, which fails on .Bone.
/// </summary>
private LegEntry FindLegEntry(LegPart part){var entry=entries.First(e=>e.Part==part);var bone=ResolveLeg(entry.Path).Bone;entry.angle=Quaternion.Angle(restPose[bone].rotation,bone.localRotation);return entry;}
/// <summary>
/// Grounded by the terrain raycast and also within 0.08 of the height the motor keeps above that
/// ground.
/// </summary>
private bool IsConservativelyGrounded()=>IsGrounded&&Mathf.Abs(Body.position.y-ground-support)<=.08f;
/// <summary>
/// Jaw probes for the claw and bite actions, the roar's status, the tag, and the unit's navigation agent, kept off because
/// the motor body moves the creature.
/// </summary>
private void InitializeTracking(){var jaw=bones["Jaw"];airClawJawProbe=jaw.gameObject.AddComponent<AirAttackAnimationProbe>();airClawJawProbe.Initialize(jaw);airBiteJawProbe=jaw.gameObject.AddComponent<AirAttackAnimationProbe>();airBiteJawProbe.Initialize(jaw);direHowl=gameObject.AddComponent<StatusComponent>();agent=GetComponent<UnityEngine.AI.NavMeshAgent>()??gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();agent.enabled=false;(Unit.data.tags??=new()).Add(Tag);}
/// <summary>
/// Priority is the nearest flying enemy within 100 units, then the nearest ground enemy at any
/// range, then the nearest flying enemy at any range; the creature itself, dead units and teammates
/// are skipped, and null means none. Example: a flyer at 150 and a ground unit at 300 pick the
/// ground unit; moving the flyer to 80 picks the flyer.
/// </summary>
private Unit SelectCombatEnemy(IEnumerable<Unit> units){Unit nearestAir=null,nearestGround=null,nearestFlying=null;float nearestAirDistance=float.MaxValue,nearestGroundDistance=float.MaxValue,nearestFlyingDistance=float.MaxValue;foreach(var candidate in units){if(candidate==Unit||!Alive(candidate)||candidate.Team==Unit.Team)continue;float distance=(AirTargets.Position(candidate)-Body.position).sqrMagnitude;if(AirTargets.IsFlying(candidate)){if(distance<=AirPriorityRange*AirPriorityRange&&distance<nearestAirDistance){nearestAir=candidate;nearestAirDistance=distance;}if(distance<nearestFlyingDistance){nearestFlying=candidate;nearestFlyingDistance=distance;}}else if(distance<nearestGroundDistance){nearestGround=candidate;nearestGroundDistance=distance;}}return nearestAir??nearestGround??nearestFlying;}
/// <summary>
/// Drops a stomp, tail or bite in progress and restores the rest pose, so the air routine starts
/// from rest; it does nothing when no ground attack is running.
/// </summary>
private void CancelGroundAttackForAir(){if(attackFoot!=null||attackTarget!=null){RestorePose();attackFoot=null;attackTarget=null;tailAttack=biteAttack=false;}}
/// <summary>
/// Releases any held target before forgetting it, restores the pose only when an action was posing
/// the bones, and clears the approach and probe state so the next air engagement starts fresh.
/// </summary>
private void CancelAirCombat(){airPhase=AirPhase.Idle;if(airGrip!=null){airGrip.Drop();airGrip=null;}if(airAction!=AirAction.None)RestorePose();airAction=AirAction.None;airTarget=airProbeTarget=null;airColliders=null;aerialBite=false;airTime=airProbeAt=0;airApproachTarget=null;airApproachBest=float.MaxValue;}
/// <summary>
/// The collider cache is rebuilt only when the target changes or was cleared. The aim is the
/// closest point to from on any enabled, solid, active collider, pulled 4% of the visual scale
/// toward that collider's center, plus a lead of 0.08 s of the target's velocity capped at 10% of
/// scale; with no usable collider it stays on the torso or target position.
/// </summary>
private Vector3 AirAim(Unit target,Vector3 from){if(airProbeTarget!=target||airColliders==null){airProbeTarget=target;airColliders=target.GetComponentsInChildren<Collider>();}Vector3 best=target.data.torso!=null?target.data.torso.position:AirTargets.Position(target);float bestDistance=float.MaxValue;foreach(var c in airColliders){if(!c||!c.enabled||c.isTrigger||!c.gameObject.activeInHierarchy)continue;var p=c.ClosestPoint(from);float d=(p-from).sqrMagnitude;if(d<bestDistance){bestDistance=d;best=Vector3.MoveTowards(p,c.bounds.center,Visual.transform.lossyScale.x*0.04f);}}var rig=target.data.mainRig;if(rig!=null&&!rig.isKinematic)best+=Vector3.ClampMagnitude(rig.velocity*0.08f,Visual.transform.lossyScale.x*0.10f);return best;}
/// <summary>
/// Nearest distance from point to the cached colliders; float.MaxValue when nothing is cached or
/// usable, which makes every reach test fail.
/// </summary>
private float AirSurfaceDistance(Vector3 point){float best=float.MaxValue;if(airColliders!=null)foreach(var c in airColliders){if(!c||!c.enabled||c.isTrigger||!c.gameObject.activeInHierarchy)continue;best=Mathf.Min(best,Vector3.Distance(point,c.ClosestPoint(point)));}return best;}
/// <summary>
/// Tests reach without showing it: the live pose is saved, rest is applied, a bite is solved toward
/// the aim and posed as it would be at 2.95 s, and the bite counts as reachable when the mouth ends
/// within 0.36 times scale of the target's surface.
/// </summary>
private void ProbeAirReach(Unit target){airProbeTarget=target;airColliders=target.GetComponentsInChildren<Collider>();var current=restPose.Keys.ToDictionary(t=>t,t=>new Pose(t.localPosition,t.localRotation));RestorePose();var root=Visual.transform;var head=bones["Head"];airMouthLocal=head.InverseTransformPoint(root.TransformPoint(new Vector3(0,5.64f,0.97f)));var aim=AirAim(target,head.TransformPoint(airMouthLocal));airDesiredCrouch=BiteCrouchAmount(root,aim);SolveBite(root,bones,restPose,airMouthLocal,aim,airDesiredRotations,airDesiredCrouch);ApplyBitePose(root,bones,restPose,airDesiredRotations,2.95f,airDesiredCrouch);float scale=root.lossyScale.x;airCanBite=AirSurfaceDistance(head.TransformPoint(airMouthLocal))<=0.36f*scale;RestorePose();
// Each arm reaches its upper plus lower bone lengths plus 0.4 times scale from the shoulder. Claws
// are approachable when some collider's vertical gap to the shoulder is under that reach minus
// 0.15 scale, so walking could close the rest. The saved pose is then put back, and the probe
// repeats after 0.2 s.
airCanClaw=airClawApproachable=false;foreach(string side in new[]{".L",".R"}){var upper=bones["UpperArm"+side];var fore=bones["Forearm"+side];var hand=bones["Hand"+side];float reach=Vector3.Distance(upper.position,fore.position)+Vector3.Distance(fore.position,hand.position)+0.4f*scale;if(AirSurfaceDistance(upper.position)<=reach)airCanClaw=true;foreach(var c in airColliders){if(!c||!c.enabled||c.isTrigger||!c.gameObject.activeInHierarchy)continue;float outwardGap=Mathf.Max(c.bounds.min.y-upper.position.y,upper.position.y-c.bounds.max.y,0);if(outwardGap<reach-0.15f*scale)airClawApproachable=true;}}foreach(var pair in current){pair.Key.localPosition=pair.Value.position;pair.Key.localRotation=pair.Value.rotation;}airProbeAt=Time.time+0.2f;}
/// <summary>
/// A running action that holds nothing and has not reached the throw is abandoned when its living
/// target drifts more than 35 degrees off the body's facing.
/// </summary>
private bool UpdateAirCombat(){if(airAction!=AirAction.None&&airGrip==null&&airTime<AirThrowTime&&Alive(airTarget)&&AirFacingError(airTarget)>35f)FinishAirAction();
// When idle, only a flying enemy starts air combat, and the body turns first when off by more than
// 8 degrees. Chain step 1 asks for the bite, otherwise claws. With no claw reach, the approach is
// stalled within 2 units, or within max(2, 3 times scale) when blocked or without 0.1 units of
// progress for 2 s. Returning false hands the step to DriveBody so the creature walks closer; a
// stalled approach swings anyway.
if(airAction==AirAction.None){if(!Alive(enemy)||!AirTargets.IsFlying(enemy))return false;if(AirFacingError(enemy)>AirAttackFacingAngle){TurnToAirTarget(enemy);return true;}if(airProbeTarget!=enemy||Time.time>=airProbeAt)ProbeAirReach(enemy);bool bite=airChainStep==1;if(bite&&!airCanBite)bite=false;if(!bite&&!airCanClaw){Vector3 offset=Vector3.ProjectOnPlane(AirTargets.Position(enemy)-Body.position,Vector3.up);float distance=offset.magnitude;if(airApproachTarget!=enemy){airApproachTarget=enemy;airApproachBest=distance;airApproachProgressAt=Time.time;}if(distance<airApproachBest-0.1f){airApproachBest=distance;airApproachProgressAt=Time.time;}bool canAdvance=distance>2f&&CanAdvance(offset.normalized);float stallRange=Mathf.Max(2f,Visual.transform.lossyScale.x*3f);bool stalled=distance<=2f||distance<=stallRange&&(!canAdvance||Time.time-airApproachProgressAt>=2f);if(airClawApproachable&&canAdvance&&!stalled)return false;if(airCanBite)bite=stalled?airChainStep==1:true;else{if(!stalled)return false;bite=airChainStep==1;}}
StartAirAction(enemy,bite);}
// The action ends if its target dies while nothing is held, except a bite past its throw time,
// which plays out; it also ends before the throw if the enemy became a ground unit. The bite
// reuses the ground bite by feeding attackTarget and attackTime. The throw velocity is 36 along
// the flattened forward plus 0.65 right, plus 15 up, a length of sqrt(1296+225) = 39, the speed
// logged.
if(airGrip==null&&!Alive(airTarget)&&!(airAction==AirAction.Bite&&airTime>=AirThrowTime)){FinishAirAction();return false;}if(airGrip==null&&airTime<AirThrowTime&&enemy!=airTarget&&Alive(enemy)&&!AirTargets.IsFlying(enemy)){FinishAirAction();return false;}RestorePose();airTime+=Time.fixedDeltaTime;if(airAction==AirAction.Claws){UpdateAirClaws();}else{attackTarget=airTarget;attackTime=airTime;UpdateBite();ApplyAirThrowPose(Visual.transform,bones,restPose,airTime);MotionStatus=airGrip!=null?"air bite holding":"air bite";if(airTime>=AirThrowTime&&airGrip!=null){var destination=Vector3.ProjectOnPlane(Visual.transform.forward+Visual.transform.right*0.65f,Vector3.up).normalized;airGrip.Throw(destination*36+Vector3.up*15);airGrip=null;AirThrowCount++;ShodaiPlugin.Log.LogInfo("AIR_THROW speed=39 target="+airTarget.GetInstanceID());}}if(airTime<0.65f&&airEntry!=null){float blend=Ease(airTime,0,0.65f);foreach(var pair in airEntry){pair.Key.localPosition=Vector3.Lerp(pair.Value.position,pair.Key.localPosition,blend);pair.Key.localRotation=Quaternion.Slerp(pair.Value.rotation,pair.Key.localRotation,blend);}}FootContacts(false);SyncNative();if(airTime>=(airAction==AirAction.Claws?AirClawDuration:AirBiteDuration))FinishAirAction(true);return true;}
/// <summary>
/// Absolute yaw difference in degrees between the body and the flat direction to the target; 0 when
/// the target is nearly straight above.
/// </summary>
private float AirFacingError(Unit target){Vector3 offset=Vector3.ProjectOnPlane(AirTargets.Position(target)-Body.position,Vector3.up);if(offset.sqrMagnitude<0.0001f)return 0;var body=Body.rotation;return Mathf.Abs(Mathf.DeltaAngle(body.eulerAngles.y,Quaternion.LookRotation(offset).eulerAngles.y));}
/// <summary>
/// A turn is counted only on the step that enters the turning status. Turn speed chases twice the
/// remaining angle, capped at 12 degrees per second and changing by at most 30 per second each
/// second; a 90 degree error asks for 12 and reaches it after 0.4 s. Clearing airProbeAt makes
/// reach be probed again once facing.
/// </summary>
private void TurnToAirTarget(Unit target){motorVelocity=Vector3.zero;Walking=false;walk.Stop();RestorePose();Vector3 offset=Vector3.ProjectOnPlane(AirTargets.Position(target)-Body.position,Vector3.up);float desired=Quaternion.LookRotation(offset).eulerAngles.y;float angle=Mathf.DeltaAngle(heading,desired);if(MotionStatus!="turning to air target"){AirTurnCount++;LastAirTurnQuarters=Mathf.RoundToInt(Mathf.Abs(angle)/90);}airPhase=AirPhase.Turn;float dt=Time.fixedDeltaTime;turnSpeed=Mathf.MoveTowards(turnSpeed,Mathf.Clamp(angle*2,-12,12),30*dt);heading=Mathf.MoveTowardsAngle(heading,desired,Mathf.Abs(turnSpeed)*dt);leanPitch=Mathf.MoveTowards(leanPitch,0,5*dt);leanRoll=Mathf.MoveTowards(leanRoll,0,5*dt);Body.MoveRotation(Quaternion.Euler(0,heading,0)*Quaternion.Euler(leanPitch,0,leanRoll));MotionStatus="turning to air target";airProbeAt=0;FootContacts(false);SyncNative();}
/// <summary>
/// BeginBite raises BiteCount and clears aerialBite, so the air path takes the count back and sets
/// aerialBite afterwards, keeping ground and air bite tallies apart. Claw palm and tip points are
/// placed at fixed root-space positions on each side and stored in hand space.
/// </summary>
private void StartAirAction(Unit target,bool bite){airApproachTarget=null;airApproachBest=float.MaxValue;airEntry=restPose.Keys.ToDictionary(t=>t,t=>new Pose(t.localPosition,t.localRotation));airTarget=target;airAction=bite?AirAction.Bite:AirAction.Claws;airPhase=bite?AirPhase.Bite:AirPhase.ClawRaise;airTime=0;airSequence++;AirAttacks++;motorVelocity=Vector3.zero;turnSpeed=0;Walking=false;walk.Stop();RestorePose();if(bite){LastAirCatchRaw=false;attackTarget=target;BeginBite();BiteCount--;aerialBite=true;AirBiteCount++;LastAirBiteDamage=0;}else{AirClawCount++;LastAirClawDamage=0;airPalmLocal=new Vector3[2];airTipLocal=new Vector3[2];for(int index=0;index<2;index++){var hand=bones[index==0?"Hand.L":"Hand.R"];float side=index==0?-1:1;airPalmLocal[index]=hand.InverseTransformPoint(Visual.transform.TransformPoint(new Vector3(side*1.18f,3.78f,0.73f)));airTipLocal[index]=hand.InverseTransformPoint(Visual.transform.TransformPoint(new Vector3(side*1.18f,3.48f,1.18f)));airClawVictims[index].Clear();airClawSweep[index]=false;}}ShodaiPlugin.Log.LogInfo("AIR_ATTACK_START mode="+airAction+" target="+target.GetInstanceID());}
/// <summary>
/// Ends in ResetLock when the target died, else Idle. The air chain is credited with step 0 for
/// claws or 1 for the bite when the action ran to its end, or when the target is dead and the
/// action struck something.
/// </summary>
private void FinishAirAction(bool completed=false){airPhase=airAction!=AirAction.None&&!Alive(airTarget)?AirPhase.ResetLock:AirPhase.Idle;bool hit=!Alive(airTarget)&&(airAction==AirAction.Claws?airClawVictims[0].Count>0||airClawVictims[1].Count>0:LastAirBiteDamage>0);if(airAction!=AirAction.None&&(completed||hit))AirAttackCompleted(airAction==AirAction.Claws?0:1);if(airGrip!=null){airGrip.Drop();airGrip=null;}airAction=AirAction.None;airTarget=null;attackTarget=null;attackFoot=null;aerialBite=false;RestorePose();airProbeAt=0;}
/// <summary>
/// Catching needs a main rig on the target and no grip already on it, so a target already held by
/// any grip is only bitten.
/// </summary>
private void OnAirBiteContact(Vector3 point){LastAirBiteDamage=LastBiteDamage;if(airTarget==null||airGrip!=null||airTarget.data==null||airTarget.data.mainRig==null)return;if(airTarget.GetComponent<KaijuAirGrip>()!=null)return;airGrip=airTarget.gameObject.AddComponent<KaijuAirGrip>();airGrip.Catch(this,bones["Head"],biteMouthLocal,point);AirGrabCount++;LastAirCatchRaw=true;
ShodaiPlugin.Log.LogInfo("AIR_BITE_CATCH damage="+LastAirBiteDamage+" target="+airTarget.GetInstanceID());}
/// <summary>
/// The left claw strikes between 1.38 and 2.18 s and the right between 2.63 and 3.43 s; outside
/// these windows StrikeAirClaw only records hand positions for the next sweep.
/// </summary>
private void UpdateAirClaws(){AirSwingWrites++;airPhase=airTime<1.38f?AirPhase.ClawRaise:airTime<=3.43f?AirPhase.ClawStrike:AirPhase.ClawRecover;var root=Visual.transform;var head=bones["Head"];Vector3 aim=Alive(airTarget)?AirAim(airTarget,head.TransformPoint(airMouthLocal)):head.position;ApplyAirClawPose(root,bones,restPose,aim,airTime);MotionStatus="air claws";StrikeAirClaw(0,airTime>=1.38f&&airTime<=2.18f);StrikeAirClaw(1,airTime>=2.63f&&airTime<=3.43f);}
/// <summary>
/// active fades in over 0.45 s and out from 4 s to the action end. Each stroke centers on its
/// impact time, 1.65 s left and 2.90 s right: side-signed approach and strike curves twist pelvis,
/// spine and chest one way, then the other, while neck, head and the first four tail bones
/// counter-rotate by part of the sum. Both feet are then held at their rest placement.
/// </summary>
private static void ApplyAirClawPose(Transform root,Dictionary<string,Transform> bones,Dictionary<Transform,Pose> rest,Vector3 aim,float time){float active=Ease(time,0,0.45f)*(1-Ease(time,4f,AirClawDuration));float torsoYaw=0,torsoTwist=0,headYaw=0;float crouch=0,settle=0,yawImpact=0;for(int index=0;index<2;index++){float impact=index==0?1.65f:2.90f;float side=index==0?-1:1;float approach=Ease(time,impact-1.05f,impact-0.22f)*(1-Ease(time,impact-0.19f,impact+0.04f));float strike=Ease(time,impact-0.21f,impact+0.02f)*(1-Ease(time,impact+0.1f,impact+0.62f));float bodyApproach=Ease(time,impact-0.90f,impact-0.14f)*(1-Ease(time,impact-0.13f,impact+0.08f));float bodyStrike=Ease(time,impact-0.14f,impact+0.07f)*(1-Ease(time,impact+0.17f,impact+0.72f));torsoYaw+=side*(5*approach-6*strike);torsoTwist+=side*(7*approach-8*strike);yawImpact+=side*(9*bodyApproach-12*bodyStrike);crouch+=approach;settle+=bodyStrike;}RotateFromRest(bones["Pelvis"],rest,root.up,torsoYaw*active);RotateFromRest(bones["Spine"],rest,root.right,(-2.5f*crouch+3.5f*settle)*active);TwistInWorld(bones["Spine"],root.up,torsoTwist*active);RotateFromRest(bones["Chest"],rest,root.right,(-1.5f*crouch+2.8f*settle)*active);TwistInWorld(bones["Chest"],root.up,yawImpact*active);TwistInWorld(bones["Neck"],root.up,-(torsoYaw+torsoTwist+yawImpact)*0.45f*active);TwistInWorld(bones["Head"],root.up,-(torsoYaw+torsoTwist+yawImpact)*0.35f*active);for(int i=0;i<4;i++)TwistInWorld(bones["Tail."+i.ToString("00")],root.up,-torsoYaw*0.22f*active);PlantSlapLeg(root,bones,rest,".L");PlantSlapLeg(root,bones,rest,".R");
// time0 raises the hand from guard, time1 drives the strike through the aim, and time2 returns it
// to guard.
for(int index=0;index<2;index++){float side=index==0?-1:1;float impact=index==0?1.65f:2.90f;float time0=Ease(time,impact-1.05f,impact-0.20f);
float time1=Ease(time,impact-0.18f,impact+0.1f),time2=Ease(time,impact+0.18f,impact+0.92f);
// riseEnd is the share of time1 at which the palm reaches the aim: Ease(impact, impact-0.18,
// impact+0.1) is the smoothstep of 0.18/0.28, about 0.71. Before it the palm travels from rise to
// aim, after it on to readyAim, 0.7 scale toward the stroke's side and 0.22 scale down. The final
// lerp by active keeps the palm where it is while the action fades.
Transform hand=bones[index==0?"Hand.L":"Hand.R"];var bind=BindAirBone(root,hand,rest);var inverse=bind.inverse;Vector3 localPalm=inverse.MultiplyPoint3x4(root.TransformPoint(new Vector3(side*1.18f,3.78f,0.73f)));Vector3 localFingers=inverse.MultiplyVector(root.TransformDirection(new Vector3(0,-0.30f,0.45f))).normalized;Transform upper=bones[index==0?"UpperArm.L":"UpperArm.R"],fore=bones[index==0?"Forearm.L":"Forearm.R"];Vector3 guard=root.TransformPoint(new Vector3(side*1.18f,3.78f,0.73f));Vector3 rise=root.TransformPoint(new Vector3(side*1.85f,4.48f,-0.02f));Vector3 readyAim=aim-root.right*(side*0.70f*root.lossyScale.x)-root.up*(0.22f*root.lossyScale.x);Vector3 goal=Vector3.Lerp(guard,rise,time0);float riseEnd=Ease(impact,impact-0.18f,impact+0.1f);if(time1>0)goal=time1<=riseEnd?Vector3.Lerp(rise,aim,time1/riseEnd):Vector3.Lerp(aim,readyAim,(time1-riseEnd)/(1-riseEnd));goal=Vector3.Lerp(goal,guard,time2);goal=Vector3.Lerp(hand.TransformPoint(localPalm),goal,active);
// The arm's weight fades as the hand returns, and its roll about forward peaks at 22 degrees
// mid-strike through sin(time1·π), signed by side.
AimAirArm(root,upper,fore,hand,goal,side,localPalm,localFingers,bind.rotation,active*(1-time2),side*22*Mathf.Sin(time1*Mathf.PI)*active*(1-time2));}}
/// <summary>
/// Two-bone leg IK that holds the foot at its rest placement relative to the root. The reach is
/// clamped between |l1-l2| and l1+l2 so a knee solution exists, u is the knee's distance along the
/// hip-to-foot axis from the law of cosines, and the knee bends forward and 0.12 outward per side.
/// </summary>
private static void PlantSlapLeg(Transform root,Dictionary<string,Transform> bones,Dictionary<Transform,Pose> rest,string side){var upper=bones["Thigh"+side];var lower=bones["Shin"+side];var foot=bones["Foot"+side];var fb=BindAirBone(root,foot,rest);Vector3 goal=fb.GetColumn(3);Vector3 hip=upper.position;float l1=Vector3.Distance(hip,lower.position),l2=Vector3.Distance(lower.position,foot.position);Vector3 toward=goal-hip;float reach=Mathf.Clamp(toward.magnitude,Mathf.Abs(l1-l2)+1e-4f,l1+l2-1e-4f);Vector3 axis=toward.normalized;float u=(l1*l1-l2*l2+reach*reach)/(2*reach);Vector3 bend=Vector3.ProjectOnPlane(root.forward+root.right*(side==".L"?-0.12f:0.12f),axis).normalized;Vector3 knee=hip+axis*u+bend*Mathf.Sqrt(Mathf.Max(0,l1*l1-u*u));upper.rotation=Quaternion.FromToRotation(lower.position-hip,knee-hip)*upper.rotation;lower.rotation=Quaternion.FromToRotation(foot.position-lower.position,goal-lower.position)*lower.rotation;foot.rotation=fb.rotation;}
/// <summary>
/// The world matrix the bone would have at rest: root.localToWorldMatrix times each rest local
/// transform from the root down, with unit scale per step. Every ancestor up to root must have a
/// rest entry.
/// </summary>
private static Matrix4x4 BindAirBone(Transform root,Transform bone,Dictionary<Transform,Pose> rest){var chain=new Stack<Transform>();Transform node=bone;while(node!=root&&node!=null){chain.Push(node);node=node.parent;}Matrix4x4 matrix=root.localToWorldMatrix;while(chain.Count>0){var pose=rest[chain.Pop()];matrix*=Matrix4x4.TRS(pose.position,pose.rotation,Vector3.one);}return matrix;}
/// <summary>
/// The hand is turned so its fingers point along shoulder-to-goal, blended from the guard rotation
/// by weight and rolled; the wrist is then placed so the scaled palm offset lands on the goal, and
/// the two-bone solve bends the elbow outward and slightly down.
/// </summary>
private static void AimAirArm(Transform root,Transform upper,Transform fore,Transform hand,Vector3 palmGoal,float side,Vector3 palmLocal,Vector3 fingersLocal,Quaternion guardRotation,float weight,float roll){float scale=root.lossyScale.x;Quaternion rotation=Quaternion.FromToRotation(hand.TransformDirection(fingersLocal),(palmGoal-upper.position).normalized)*hand.rotation;rotation=Quaternion.Slerp(guardRotation,Quaternion.AngleAxis(roll,root.forward)*rotation,weight);Vector3 wrist=palmGoal-rotation*(palmLocal*scale);Vector3 shoulder=upper.position;float lengths=Vector3.Distance(shoulder,fore.position)+Vector3.Distance(fore.position,hand.position);Vector3 toward=wrist-shoulder;float reach=Mathf.Clamp(toward.magnitude,Mathf.Abs(Vector3.Distance(shoulder,fore.position)-Vector3.Distance(fore.position,hand.position))+1e-3f*scale,lengths-1e-3f*scale);Vector3 axis=toward.normalized;float u=(Vector3.Distance(shoulder,fore.position)*Vector3.Distance(shoulder,fore.position)-Vector3.Distance(fore.position,hand.position)*Vector3.Distance(fore.position,hand.position)+reach*reach)/(2*reach);Vector3 bend=Vector3.ProjectOnPlane(root.right*side-root.up*0.35f,axis).normalized;Vector3 elbow=shoulder+axis*u+bend*Mathf.Sqrt(Mathf.Max(0,Vector3.Distance(shoulder,fore.position)*Vector3.Distance(shoulder,fore.position)-u*u));upper.rotation=Quaternion.FromToRotation(fore.position-shoulder,elbow-shoulder)*upper.rotation;fore.rotation=Quaternion.FromToRotation(hand.position-fore.position,wrist-fore.position)*fore.rotation;hand.rotation=rotation;}
/// <summary>
/// Palm and tip positions are stored every step, but a sweep happens only when the previous step
/// was also active. The capsule between palm and tip has a radius of 0.19 times scale.
/// </summary>
private void StrikeAirClaw(int index,bool active){var hand=bones[index==0?"Hand.L":"Hand.R"];Vector3 palm=hand.TransformPoint(airPalmLocal[index]);Vector3 tip=hand.TransformPoint(airTipLocal[index]);bool hadPrevious=airClawSweep[index];Vector3 previousPalm=previousAirPalm[index],previousTip=previousAirTip[index];previousAirPalm[index]=palm;previousAirTip[index]=tip;airClawSweep[index]=active;if(!active)return;float radius=Visual.transform.lossyScale.x*0.19f;Physics.SyncTransforms();foreach(var collider in Physics.OverlapCapsule(palm,tip,radius,~0,QueryTriggerInteraction.Collide))HitAirClaw(collider,index,tip);
// Palm and tip are each swept from last step's position to catch units passed between steps; a
// jump longer than one scale unit is skipped.
if(hadPrevious)foreach(var pair in new[]{new[]{previousPalm,palm},new[]{previousTip,tip}}){Vector3 delta=pair[1]-pair[0];if(delta.sqrMagnitude<1e-6f||delta.magnitude>Visual.transform.lossyScale.x)continue;foreach(var hit in Physics.SphereCastAll(pair[0],radius,delta.normalized,delta.magnitude,~0,QueryTriggerInteraction.Collide))HitAirClaw(hit.collider,index,tip);}}
/// <summary>
/// Only living flying enemies not yet struck by this stroke and not immune are hit, for 6000
/// cutting damage. Damage dealt is the health drop; a unit is marked as struck even if nothing was
/// dealt, but hit events count only real damage.
/// </summary>
private void HitAirClaw(Collider collider,int index,Vector3 point){var unit=collider.GetComponentInParent<Unit>();if(!Alive(unit)||unit==Unit||unit.Team==Unit.Team||!AirTargets.IsFlying(unit)||airClawVictims[index].Contains(unit)||unit.data.immunityForSeconds>0)return;airClawVictims[index].Add(unit);float before=unit.data.health;unit.data.healthHandler.TakeDamage(6000,Visual.transform.forward,Unit,DamageType.Cutting);float dealt=Mathf.Max(0,before-unit.data.health);LastAirClawDamage+=dealt;if(dealt>0)AirClawHitEvents++;
ShodaiPlugin.Log.LogInfo("AIR_CLAW_HIT stroke="+index+" damage="+dealt+" target="+unit.GetInstanceID());}
/// <summary>
/// The neck winds back from 2.92 s, the head turns -20 degrees to lock between 3.02 and 3.72 s,
/// then head and chest swing +34 and +12 from 3.48 s, lining the yank up with the 3.65 s throw; all
/// fade out toward the 5.8 s end.
/// </summary>
private static void ApplyAirThrowPose(Transform root,Dictionary<string,Transform> bones,Dictionary<Transform,Pose> rest,float time){float wind=Ease(time,2.92f,3.42f)*(1-Ease(time,4.12f,AirBiteDuration));float lock_=Ease(time,3.02f,3.48f)*(1-Ease(time,3.48f,3.72f));float throwPhase=Ease(time,3.48f,3.76f)*(1-Ease(time,4.12f,AirBiteDuration));TwistInWorld(bones["Neck"],root.right,-8*wind);TwistInWorld(bones["Head"],root.up,-20*lock_+34*throwPhase);TwistInWorld(bones["Chest"],root.up,-7*lock_+12*throwPhase);}
/// <summary>
/// Samples 0 to 17 are claw poses and 18 onward bite poses. The aim walks a 3 by 3 grid in root
/// space: x at -0.9, 0 or 0.9 and height 1.2, 3.3 or 5.4. Bite items pick grip times 3.48, 3.78 or
/// 4.45 s by block of nine.
/// </summary>
private static void FitAirSample(Transform root,Dictionary<string,Transform> bones,Dictionary<Transform,Pose> rest,int sample){bool bite=sample>=18;int item=bite?sample-18:sample;var head=bones["Head"];Vector3 mouth=head.InverseTransformPoint(root.TransformPoint(new Vector3(0,5.64f,0.97f)));Vector3 aim=root.TransformPoint(new Vector3((item%3-1)*0.9f,1.2f+(item/3%3)*2.1f,1.15f));float crouch=BiteCrouchAmount(root,aim);var rotations=new Quaternion[BiteChain.Length];SolveBite(root,bones,rest,mouth,aim,rotations,crouch);foreach(var pair in rest){pair.Key.localPosition=pair.Value.position;pair.Key.localRotation=pair.Value.rotation;}if(bite){float gripTime=item<9?3.48f:item<18?3.78f:4.45f;ApplyBitePose(root,bones,rest,rotations,gripTime,crouch);ApplyAirThrowPose(root,bones,rest,gripTime);}else ApplyAirClawPose(root,bones,rest,aim,item<9?1.65f:2.90f);}
/// <summary>
/// Mouth points and axes are captured at rest, then the first aim is solved and copied into both
/// current and desired rotations, so the bite starts with no easing lag. Rest is restored
/// afterwards because SolveBite leaves the bones posed.
/// </summary>
private void BeginBite(){aerialBite=false;RestorePose();var root=Visual.transform;var head=bones["Head"];biteMouthLocal=head.InverseTransformPoint(root.TransformPoint(new Vector3(0,5.64f,0.97f)));biteUpperLocal=head.InverseTransformPoint(root.TransformPoint(new Vector3(0,5.7f,0.99f)));biteLowerLocal=bones["Jaw"].InverseTransformPoint(root.TransformPoint(new Vector3(0,5.61f,0.99f)));biteForwardLocal=head.InverseTransformDirection(root.forward);biteRightLocal=head.InverseTransformDirection(root.right);biteTargetColliders=attackTarget.GetComponentsInChildren<Collider>();Vector3 aim=LiveBiteAim(head.TransformPoint(biteMouthLocal));biteCrouch=biteDesiredCrouch=BiteCrouchAmount(root,aim);SolveBite(root,bones,restPose,biteMouthLocal,aim,biteRotations,biteCrouch);for(int i=0;i<biteRotations.Length;i++)biteDesiredRotations[i]=biteRotations[i];RestorePose();BiteCount++;LastBiteDamage=0;biteHit=false;haveBiteSweep=false;nextBiteRetarget=0.08f;}
/// <summary>
/// The collider cache is refreshed when none of it is enabled and solid. The aim nudges the closest
/// point 5% of scale toward the collider's center and leads by 0.1 s of rig velocity capped at 12%
/// of scale; a NaN or infinite velocity adds no lead.
/// </summary>
private Vector3 LiveBiteAim(Vector3 mouth){if(biteTargetColliders==null||!biteTargetColliders.Any(c=>c&&c.enabled&&!c.isTrigger))biteTargetColliders=attackTarget.GetComponentsInChildren<Collider>();Vector3 best=attackTarget.data.torso!=null?attackTarget.data.torso.position:attackTarget.transform.position+Vector3.up;float bestDistance=float.MaxValue;foreach(var c in biteTargetColliders){if(!c||!c.enabled||c.isTrigger||!c.gameObject.activeInHierarchy)continue;var p=c.ClosestPoint(mouth);float d=(p-mouth).sqrMagnitude;if(d<bestDistance){bestDistance=d;best=Vector3.MoveTowards(p,c.bounds.center,Visual.transform.lossyScale.x*0.05f);}}var rig=attackTarget.data.mainRig;if(rig!=null){Vector3 velocity=rig.velocity;if(!float.IsNaN(velocity.sqrMagnitude)&&!float.IsInfinity(velocity.sqrMagnitude))best+=Vector3.ClampMagnitude(velocity*0.1f,Visual.transform.lossyScale.x*0.12f);}return best;}
/// <summary>
/// Example: an aim 1.25 above the root in root space lies halfway between 0.6 and 1.9 and gives a
/// crouch of 0.13; at or below 0.6 it is the full 0.26, at or above 1.9 none.
/// </summary>
private static float BiteCrouchAmount(Transform root,Vector3 aim){return 0.26f*(1-Mathf.InverseLerp(0.6f,1.9f,root.InverseTransformPoint(aim).y));}
/// <summary>
/// Pelvis and legs are first reset to rest, so crouches never stack. For a positive amount the
/// feet's world positions and rotations are recorded, the pelvis drops by amount times scale and
/// shifts back by 18% of that, and the legs are re-solved below.
/// </summary>
private static void ApplyBiteCrouch(Transform root,Dictionary<string,Transform> bones,Dictionary<Transform,Pose> rest,float amount){var pelvis=bones["Pelvis"];pelvis.localPosition=rest[pelvis].position;foreach(string side in new[]{".L",".R"})foreach(string name in new[]{"Thigh","Shin","Foot"}){var bone=bones[name+side];bone.localPosition=rest[bone].position;bone.localRotation=rest[bone].rotation;}if(amount<=0.00001f)return;var feet=new[]{bones["Foot.L"],bones["Foot.R"]};var targets=feet.Select(foot=>foot.position).ToArray();var rotations=feet.Select(foot=>foot.rotation).ToArray();float scale=root.lossyScale.x;pelvis.localPosition+=pelvis.parent.InverseTransformVector((-root.up*amount-root.forward*(amount*0.18f))*scale);
// The same two-bone solve as the leg plant: each foot is pinned to its recorded position and
// rotation, and the knee bends toward the root's forward.
for(int i=0;i<feet.Length;i++){string side=i==0?".L":".R";var thigh=bones["Thigh"+side];var shin=bones["Shin"+side];var foot=feet[i];Vector3 hip=thigh.position;float upper=Vector3.Distance(hip,shin.position),lower=Vector3.Distance(shin.position,foot.position);Vector3 toward=targets[i]-hip;float reach=Mathf.Clamp(toward.magnitude,Mathf.Abs(upper-lower)+0.001f*scale,upper+lower-0.001f*scale);Vector3 axis=toward.normalized;float along=(upper*upper-lower*lower+reach*reach)/(2*reach);Vector3 bend=Vector3.ProjectOnPlane(root.forward,axis).normalized;Vector3 knee=hip+axis*along+bend*Mathf.Sqrt(Mathf.Max(0,upper*upper-along*along));thigh.rotation=Quaternion.FromToRotation(shin.position-hip,knee-hip)*thigh.rotation;shin.rotation=Quaternion.FromToRotation(foot.position-shin.position,targets[i]-shin.position)*shin.rotation;foot.rotation=rotations[i];}}
/// <summary>
/// Yaw toward the aim is clamped to ±80, with z held at 0.15 or more so an aim behind does not flip
/// it. The starting pitches share need, the mouth's height above the aim scaled over 0 to 5.2.
/// Eighteen passes then walk the chain from head to spine, rotating each bone by the signed angle
/// between mouth and aim seen from it, at most 18 degrees a step and within the limits. The bones
/// are left posed.
/// </summary>
private static void SolveBite(Transform root,Dictionary<string,Transform> bones,Dictionary<Transform,Pose> rest,Vector3 mouthLocal,Vector3 aim,Quaternion[] output,float crouch){ApplyBiteCrouch(root,bones,rest,crouch);var head=bones["Head"];var local=root.InverseTransformPoint(aim);float yaw=Mathf.Clamp(Mathf.Atan2(local.x,Mathf.Max(0.15f,local.z))*Mathf.Rad2Deg,-80,80);var axis=Quaternion.AngleAxis(yaw,root.up)*root.right;float need=root.InverseTransformPoint(head.TransformPoint(mouthLocal)).y-local.y;float differential=Mathf.InverseLerp(0,5.2f,need);float[]pitch={80*differential,34*differential,24*differential,12*differential};for(int iteration=0;iteration<18;iteration++){ApplyBiteChain(root,bones,rest,yaw,axis,pitch);for(int i=BiteChain.Length-1;i>=0;i--){var bone=bones[BiteChain[i]];var mouthRay=Vector3.ProjectOnPlane(head.TransformPoint(mouthLocal)-bone.position,axis);var targetRay=Vector3.ProjectOnPlane(aim-bone.position,axis);if(mouthRay.sqrMagnitude<1e-4f||targetRay.sqrMagnitude<1e-4f)continue;float change=Vector3.SignedAngle(mouthRay,targetRay,axis);pitch[i]=Mathf.Clamp(pitch[i]+Mathf.Clamp(change,-18,18),MinBitePitch[i],MaxBitePitch[i]);ApplyBiteChain(root,bones,rest,yaw,axis,pitch);}}for(int i=0;i<BiteChain.Length;i++)output[i]=bones[BiteChain[i]].localRotation;}
/// <summary>
/// The spine is set from rest, then yawed and pitched in world space; the other chain bones pitch
/// about the same axis from their own rest, so the chain must stay in BiteChain order.
/// </summary>
private static void ApplyBiteChain(Transform root,Dictionary<string,Transform> bones,Dictionary<Transform,Pose> rest,float yaw,Vector3 axis,float[] pitch){var spine=bones["Spine"];spine.localRotation=rest[spine].rotation;TwistInWorld(spine,root.up,yaw);TwistInWorld(spine,axis,pitch[0]);for(int i=1;i<BiteChain.Length;i++)RotateFromRest(bones[BiteChain[i]],rest,axis,pitch[i]);}
/// <summary>
/// Grip builds from 0.15 to 2.48 s and releases from 3.03 to 5.1 s, the end of the damage window
/// and of the bite. The jaw opens from 0.65 to 2.28 s and shuts between 2.48 and 2.79 s, inside the
/// 2.4 to 3.03 s damage window.
/// </summary>
private static void ApplyBitePose(Transform root,Dictionary<string,Transform> bones,Dictionary<Transform,Pose> rest,Quaternion[] rotations,float time,float crouch){float grip=Ease(time,0.15f,2.48f)*(1-Ease(time,ShodaiCreature.BiteDamageEnd,ShodaiCreature.BiteDuration));float jaw=Ease(time,0.65f,2.28f)*(1-Ease(time,2.48f,2.79f));ApplyBiteCrouch(root,bones,rest,crouch*grip);for(int i=0;i<BiteChain.Length;i++){var bone=bones[BiteChain[i]];bone.localRotation=Quaternion.Slerp(rest[bone].rotation,rotations[i],grip);}RotateFromRest(bones["Jaw"],rest,bones["Head"].right,34*jaw);RotateFromRest(bones["UpperArm.L"],rest,root.forward,11*grip);RotateFromRest(bones["UpperArm.R"],rest,root.forward,-11*grip);}
/// <summary>
/// Samples 0 to 20 cover side -1.4, 0 or 1.4 at heights 0.2 to 5.3 in 0.85 steps; only centered
/// aims reach depth 1. Even indices pose at 2.45 s, odd ones at 1.75 s.
/// </summary>
private static void FitBiteSample(Transform root,Dictionary<string,Transform> bones,Dictionary<Transform,Pose> rest,int index){var head=bones["Head"];Vector3 mouth=head.InverseTransformPoint(root.TransformPoint(new Vector3(0,5.64f,0.97f)));var rotations=new Quaternion[BiteChain.Length];float side=(index%3-1)*1.4f,height=0.2f+index/3%7*0.85f,depth=side==0?1:0.2f;float time=index%2==0?2.45f:1.75f;
// Index 21 onward adds low side aims at ±0.72 and ±0.92, heights 0.15 to 0.75 and depth 0.38, with
// the first twelve posed at 2.95 s. The chain is put back to rest so ApplyBitePose starts from
// rest.
if(index>=21){int coverage=index-21;side=new[]{-0.92f,-0.72f,0.72f,0.92f}[coverage%4];height=0.15f+(coverage/4%3)*0.3f;depth=0.38f;time=coverage<12?2.95f:1.75f;}Vector3 aim=root.TransformPoint(new Vector3(side,height,depth));float crouch=BiteCrouchAmount(root,aim);SolveBite(root,bones,rest,mouth,aim,rotations,crouch);foreach(var bone in BiteChain)bones[bone].localRotation=rest[bones[bone]].rotation;ApplyBitePose(root,bones,rest,rotations,time,crouch);}
/// <summary>
/// The aim is re-solved every 0.08 s until 2.82 s, after which the bite is committed. The damage
/// box sits between the upper and lower jaw points, oriented by the head: 0.30 scale wide, and tall
/// and deep enough to cover the jaw gap plus 0.11 and 0.21 scale. The center is stored every step,
/// and only the first hit in the window counts.
/// </summary>
private void UpdateBite(){var root=Visual.transform;var head=bones["Head"];if(Alive(attackTarget)&&attackTime<2.82f&&attackTime>=nextBiteRetarget){Physics.SyncTransforms();Vector3 aim=LiveBiteAim(head.TransformPoint(biteMouthLocal));biteDesiredCrouch=BiteCrouchAmount(root,aim);SolveBite(root,bones,restPose,biteMouthLocal,aim,biteDesiredRotations,biteDesiredCrouch);RestorePose();nextBiteRetarget=attackTime+0.08f;}for(int i=0;i<biteRotations.Length;i++)biteRotations[i]=Quaternion.RotateTowards(biteRotations[i],biteDesiredRotations[i],55*Time.fixedDeltaTime);biteCrouch=Mathf.MoveTowards(biteCrouch,biteDesiredCrouch,Time.fixedDeltaTime*0.18f);ApplyBitePose(root,bones,restPose,biteRotations,attackTime,biteCrouch);MotionStatus="bite";Vector3 upper=head.TransformPoint(biteUpperLocal),lower=bones["Jaw"].TransformPoint(biteLowerLocal),center=(upper+lower)*0.5f;Vector3 forward=head.TransformDirection(biteForwardLocal).normalized,right=head.TransformDirection(biteRightLocal).normalized,up=Vector3.Cross(forward,right).normalized;Quaternion rotation=Quaternion.LookRotation(forward,up);float scale=root.lossyScale.x;Vector3 half=new Vector3(0.30f*scale,Mathf.Abs(Vector3.Dot(upper-lower,up))*0.5f+0.11f*scale,Mathf.Abs(Vector3.Dot(upper-lower,forward))*0.5f+0.21f*scale);bool active=attackTime>=ShodaiCreature.BiteDamageStart&&attackTime<=ShodaiCreature.BiteDamageEnd;Vector3 previous=previousBiteCenter;bool hadPrevious=haveBiteSweep;previousBiteCenter=center;haveBiteSweep=active;if(biteHit||!active||!Alive(attackTarget)||attackTarget.Team==Unit.Team||attackTarget.data.immunityForSeconds>0)return;Physics.SyncTransforms();bool hit=Physics.OverlapBox(center,half,rotation,~0,QueryTriggerInteraction.Collide).Any(IsBiteTargetCollider);
// With no overlap, the box is swept from last step's center when that step was in the window and
// the move is under 0.85 scale.
Vector3 motion=center-previous;if(!hit&&hadPrevious&&motion.sqrMagnitude>1e-6f&&motion.magnitude<scale*0.85f){var hits=Physics.BoxCastAll(previous,half,motion.normalized,rotation,motion.magnitude,~0,QueryTriggerInteraction.Collide);hit=hits.Any(h=>IsBiteTargetCollider(h.collider));}
// A ground bite hits for 100000 and an air bite for 30000, both cutting. Stamping contacts and
// damagedAt keeps FootContacts from striking the same unit again within 0.2 s. For an air bite the
// damage and the box center pass to OnAirBiteContact as the catch.
if(!hit)return;biteHit=true;float before=attackTarget.data.health;contacts[attackTarget]=damagedAt[attackTarget]=Time.time;attackTarget.data.healthHandler.TakeDamage(20000f*(aerialBite?1.5f:5f),forward,Unit,DamageType.Cutting);LastBiteDamage=Mathf.Max(0,before-attackTarget.data.health);ShodaiPlugin.Log.LogInfo("BITE_HIT damage="+LastBiteDamage+" target="+attackTarget.GetInstanceID());if(aerialBite)OnAirBiteContact(center);if(ScreenShake.Instance!=null)ScreenShake.Instance.AddForce(Vector3.up*0.055f,center);}
/// <summary>
/// Counts only colliders of the attack target, found through the collider's parents or its attached
/// rigidbody's parents.
/// </summary>
private bool IsBiteTargetCollider(Collider collider){if(!collider||!collider.enabled||collider.isTrigger)return false;var hit=collider.GetComponentInParent<Unit>();if(hit==null&&collider.attachedRigidbody!=null)hit=collider.attachedRigidbody.GetComponentInParent<Unit>();return hit==attackTarget;}
/// <summary>
/// Mass switches to the ragdoll bodies once the creature is dead.
/// </summary>
public int RoarCount{get;private set;} public bool Roaring=>roarRemaining>0; public float TotalMass=>RagdollActive?DeathBodies.Sum(r=>r.mass):Body.mass+nativeRigs.Sum(r=>r.mass); public float GroundLevel=>ground; public float SupportOffset=>support; public int TailSweepCount{get;private set;} public float LastTailDamage{get;private set;}
/// <summary>
/// LastFootfallTime is static, so it holds the latest footfall or stomp of any creature instance.
/// </summary>
public int StompCount{get;private set;} public float LastStompDamage{get;private set;} public static float LastFootfallTime=-1000;

/// <summary>
/// Every other behaviour on the unit is disabled except the listed kinds, placement objects and
/// anything under the visual; batched ones are also removed from the batch service. Native bodies
/// become kinematic, gravity-free and nearly massless, so they cannot push the motor.
/// </summary>
public void Initialize(Unit u,GameObject v,float scale){Unit=u;Visual=v;nativeRigs=GetComponentsInChildren<Rigidbody>(true);nativeColliders=GetComponentsInChildren<Collider>(true);foreach(var b in GetComponentsInChildren<MonoBehaviour>(true))if(b!=this&&!(b is ShodaiVisual)&&!(b is AssetLifetime)&&!(b is Unit)&&!(b is DataHandler)&&!(b is HealthHandler)&&!(b is TeamHolder)&&!ShodaiPlacement.IsNativePlacementObject(b)&&!b.transform.IsChildOf(v.transform)){b.enabled=false;if(b is Landfall.MonoBatch.BatchedMonobehaviour mb)ServiceLocator.GetService<Landfall.MonoBatch.MonoBatchService>().RemoveBatchedBehaviour(mb);}foreach(var r in nativeRigs){r.isKinematic=true;r.useGravity=false;r.mass=1e-7f;}
// Native colliders are off except placement ones. The motor body is kinematic with rotation frozen
// and is moved through MovePosition and MoveRotation; its center of mass sits 2.5 up in the
// visual's space. A damage relay is added when no Damagable sits above it.
foreach(var c in nativeColliders)if(!ShodaiPlacement.IsNativePlacementObject(c))c.enabled=false;Body=gameObject.AddComponent<Rigidbody>();Body.mass=ShodaiPlugin.IceMass*10;Body.useGravity=true;Body.isKinematic=true;Body.constraints=RigidbodyConstraints.FreezeRotation;Body.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative;Body.interpolation=RigidbodyInterpolation.Interpolate;Body.solverIterations=12;Body.maxDepenetrationVelocity=5;Body.centerOfMass=transform.InverseTransformPoint(v.transform.TransformPoint(new Vector3(0,2.5f,0)));if(GetComponentInParent<Damagable>()==null)gameObject.AddComponent<GodzillaDamageRelay>().Owner=u;
// Needs exactly two foot boxes, else it throws. support is how far the root sits above the lowest
// foot-box bottom, plus 0.04, and the body is snapped to terrain at that offset. The holder's
// private lists are replaced by reflection so the game sees one rig and the bone boxes. ready is
// set before InitializeTracking, which needs the bones built here.
walk=v.GetComponent<Animation>();walk.Stop();BuildBoxes();tailParts=Parts.Where(p=>p.Name.StartsWith("Tail.",System.StringComparison.Ordinal)).ToArray();previousTailCenters=new Vector3[tailParts.Length];var feet=Parts.Where(p=>p.Foot).ToArray();if(feet.Length!=2)throw new Exception("Need exactly two foot boxes");support=transform.position.y-feet.Min(p=>p.Box.bounds.min.y)+0.04f;if(TerrainY(transform.position,out float y)){ground=y;Body.position=new Vector3(Body.position.x,y+support,Body.position.z);}safe=Body.position;u.data.health=u.data.maxHealth=2.5e6f;u.data.takeFallDamage=false;u.data.immunityForSeconds=0;foreach(var cw in GetComponentsInChildren<CollisionWeapon>(true)){cw.damage=20000;cw.staticDamageValue=true;cw.enabled=false;}var holder=GetComponentInChildren<RigidbodyHolder>();var bf=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;var cols=Parts.Select(p=>p.Box).ToArray();typeof(RigidbodyHolder).GetField("allRigs",bf).SetValue(holder,new[]{Body});typeof(RigidbodyHolder).GetField("allDrags",bf).SetValue(holder,new[]{new Vector2(Body.drag,Body.angularDrag)});holder.defaultDrags=new[]{new Vector2(Body.drag,Body.angularDrag)};typeof(RigidbodyHolder).GetField("allColliders",bf).SetValue(holder,cols);typeof(RigidbodyHolder).GetField("allPhysicMats",bf).SetValue(holder,cols.Select(c=>c.sharedMaterial).ToArray());holder.massMultiplier=1;u.data.mainRig=Body;heading=Body.rotation.eulerAngles.y;ready=true;SyncNative();ShodaiPlacement.Refresh(u);InitializeTracking();}
/// <summary>
/// Builds per-bone bounds in each bone's local space. Each vertex goes to its strongest bone
/// weight, and bind-pose vertices build one box per bone; these are also stored as ragdoll bounds
/// before any sampling. The second owner table uses &gt;= comparisons, so on ties it can pick a
/// different bone than the first pass.
/// </summary>
public static Dictionary<string,Bounds> FitBoxes(GameObject visual,Animation walk){var points=new Dictionary<Transform,List<Vector3>>();foreach(var renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>()){var bonesForMesh=renderer.bones;var mesh=renderer.sharedMesh;var vertices=mesh.vertices;var weights=mesh.boneWeights;for(int vertex=0;vertex<vertices.Length;vertex++){var weight=weights[vertex];int bone=weight.boneIndex0;float value=weight.weight0;if(weight.weight1>value){value=weight.weight1;bone=weight.boneIndex1;}if(weight.weight2>value){value=weight.weight2;bone=weight.boneIndex2;}if(weight.weight3>value)bone=weight.boneIndex3;var target=bonesForMesh[bone];if(!points.TryGetValue(target,out var list)){list=new List<Vector3>();points.Add(target,list);}list.Add(target.InverseTransformPoint(renderer.transform.TransformPoint(vertices[vertex])));}}var local=new Dictionary<Transform,Bounds>();foreach(var pair in points){var bounds=new Bounds(pair.Value[0],Vector3.zero);foreach(var point in pair.Value)bounds.Encapsulate(point);local.Add(pair.Key,bounds);}points.Clear();ShodaiPlugin.RagdollBounds=local.ToDictionary(kv=>kv.Key.name,kv=>kv.Value);var restPose=visual.GetComponentsInChildren<Transform>().ToDictionary(t=>t,t=>new Pose(t.localPosition,t.localRotation));var renderers=visual.GetComponentsInChildren<SkinnedMeshRenderer>();var influences=new Dictionary<SkinnedMeshRenderer,int[]>();foreach(var renderer in renderers)influences[renderer]=renderer.sharedMesh.boneWeights.Select(w=>w.weight0>=w.weight1&&w.weight0>=w.weight2&&w.weight0>=w.weight3?w.boneIndex0:w.weight1>=w.weight2&&w.weight1>=w.weight3?w.boneIndex1:w.weight2>=w.weight3?w.boneIndex2:w.boneIndex3).ToArray();var clip=walk.GetClip("Walk_Heavy_5sPerStep_InPlace");var byName=restPose.Keys.ToDictionary(t=>t.name);
// 237 poses widen the boxes: 0-20 the walk clip every 0.5 s, 21-44 roar, 45-59 stomps, 60-83 tail
// sweeps (left, then right), 84-128 bites, 129-173 air attacks and 174-236 white heat. Each baked
// vertex is mapped into its owner bone's frame using only the renderer's position and rotation,
// and only bones found by the first pass are written back.
for(int i=0;i<=236;i++){if(i<=20)clip.SampleAnimation(visual,i*0.5f);else{foreach(var pair in restPose){pair.Key.localPosition=pair.Value.position;pair.Key.localRotation=pair.Value.rotation;}if(i>=174)FitWhiteHeatSample(visual.transform,byName,restPose,i-174);else if(i>=129)FitAirSample(visual.transform,byName,restPose,i-129);else if(i<=44)ApplyRoarPose(visual.transform,byName,restPose,(i-20)*0.5f);else if(i>=84)FitBiteSample(visual.transform,byName,restPose,i-84);else if(i>=60)ApplyTailPose(visual.transform,byName,restPose,(i-60)%12*TailDuration/11,i<72?1:-1);else if(i==59)ApplyStompPose(visual.transform,byName,restPose,".L",2.43f);else ApplyStompPose(visual.transform,byName,restPose,i<=51?".L":".R",(i-45)%7*2.2f/6);}foreach(var renderer in renderers){var temporary=new Mesh();renderer.BakeMesh(temporary);var vertices=temporary.vertices;var owners=influences[renderer];var bonesForMesh=renderer.bones;var bindWorld=new Matrix4x4[bonesForMesh.Length];var running=new Bounds[bonesForMesh.Length];var meshToWorld=Matrix4x4.TRS(renderer.transform.position,renderer.transform.rotation,Vector3.one);for(int bone=0;bone<bonesForMesh.Length;bone++){bindWorld[bone]=bonesForMesh[bone].worldToLocalMatrix*meshToWorld;local.TryGetValue(bonesForMesh[bone],out running[bone]);}for(int vertex=0;vertex<vertices.Length;vertex++){int owner=owners[vertex];running[owner].Encapsulate(bindWorld[owner].MultiplyPoint3x4(vertices[vertex]));}for(int bone=0;bone<bonesForMesh.Length;bone++)if(local.ContainsKey(bonesForMesh[bone]))local[bonesForMesh[bone]]=running[bone];UnityEngine.Object.Destroy(temporary);}}
foreach(var pair in restPose){pair.Key.localPosition=pair.Value.position;pair.Key.localRotation=pair.Value.rotation;}
// Expand grows the full size, so thighs gain 0.05 and arm boxes 0.08 per side.
return local.ToDictionary(kv=>kv.Key.name,kv=>{var b=kv.Value;if(kv.Key.name.StartsWith("Thigh.",System.StringComparison.Ordinal))b.Expand(0.1f);if(kv.Key.name.StartsWith("UpperArm.",System.StringComparison.Ordinal)||kv.Key.name.StartsWith("Forearm.",System.StringComparison.Ordinal)||kv.Key.name.StartsWith("Hand.",System.StringComparison.Ordinal))b.Expand(0.16f);return b;});}
/// <summary>
/// The motor material is nearly frictionless with Minimum combine, so the boxes slide past what
/// they touch. ToDictionary throws if two bones share a name. Boxes take the layer of a native
/// solid collider whose rigidbody sits under a HealthHandler, else the unit's layer.
/// </summary>
void BuildBoxes(){surface=new PhysicMaterial("GodzillaMotorSurface");surface.staticFriction=surface.dynamicFriction=0.01f;surface.frictionCombine=PhysicMaterialCombine.Minimum;var transforms=Visual.GetComponentsInChildren<Transform>().ToDictionary(t=>t.name);bones=transforms;restPose=bones.Values.ToDictionary(t=>t,t=>new Pose(t.localPosition,t.localRotation));var native=nativeColliders.FirstOrDefault(c=>!c.isTrigger&&c.attachedRigidbody!=null&&c.attachedRigidbody.GetComponentInParent<HealthHandler>()!=null);int nativeLayer=native!=null?native.gameObject.layer:Unit.gameObject.layer;
// One box per entry, grown by 0.05 and at least 0.04 on each side, with a damage relay and a
// TeamHolder pointing at the motor body, so hits on any box reach the unit.
foreach(var kv in ShodaiPlugin.CollisionBounds){var b=kv.Value;b.Expand(0.05f);var o=new GameObject("Collision_"+kv.Key);o.layer=nativeLayer;o.transform.SetParent(transforms[kv.Key],false);var box=o.AddComponent<BoxCollider>();box.center=b.center;box.size=Vector3.Max(b.size,Vector3.one*0.04f);box.contactOffset=0.02f;box.sharedMaterial=surface;var relay=o.AddComponent<GodzillaDamageRelay>();relay.Owner=Unit;var role=o.AddComponent<TeamHolder>();role.getRootTeamOnAwake=false;role.team=Unit.Team;role.target=Body;role.spawner=gameObject;role.setTeamcolors=false;Parts.Add(new BodyPart{Name=kv.Key,Box=box,Foot=kv.Key.StartsWith("Foot.",System.StringComparison.Ordinal)});}}

/// <summary>
/// Returns the highest hit under p from a ray starting two TargetHeight above and reaching five
/// TargetHeight down. Cursors, the two skipped layers, units, damagables, team holders, moving
/// bodies, surfaces steeper than 60 degrees (normal.y under 0.5) and hits more than one
/// TargetHeight above p are ignored, so the creature never stands on units or its own boxes.
/// </summary>
public bool TerrainY(Vector3 p,out float y){y=float.MinValue;foreach(var hit in Physics.RaycastAll(p+Vector3.up*ShodaiPlugin.TargetHeight*2,Vector3.down,ShodaiPlugin.TargetHeight*5,~0,QueryTriggerInteraction.Collide)){if(hit.collider.GetComponentInParent<PlacementCursor>()!=null||hit.collider.gameObject.layer==23||hit.collider.gameObject.layer==24||hit.collider.GetComponentInParent<Unit>()!=null||hit.collider.GetComponentInParent<Damagable>()!=null||hit.collider.GetComponentInParent<TeamHolder>()!=null)continue;if(hit.rigidbody!=null&&!hit.rigidbody.isKinematic)continue;if(hit.normal.y<0.5f||hit.point.y>p.y+ShodaiPlugin.TargetHeight)continue;y=Mathf.Max(y,hit.point.y);}return y>float.MinValue;}
/// <summary>
/// Native rigs and colliders are forced back every step, so anything re-enabling them is undone.
/// Death starts the ragdoll once, tracked by wasDead. Outside battle every action is cancelled and
/// the pose reset. In battle, enemies are rescanned every 0.4 s or as soon as the current one dies.
/// </summary>
void FixedUpdate(){if(!ready)return;foreach(var r in nativeRigs){r.isKinematic=true;r.useGravity=false;}foreach(var c in nativeColliders)if(c&&!ShodaiPlacement.IsNativePlacementObject(c))c.enabled=false;if(Unit.dead||Unit.data.Dead||Unit.data.health<=0){if(!wasDead){wasDead=true;BeginDeathRagdoll();}return;}SolveGround();bool active=Battle;Body.isKinematic=true;if(!active){CancelWhiteHeat();StopFootstepAudio();CancelAirCombat();motorVelocity=Vector3.zero;MotionStatus="placement";if(Walking||Roaring||attackTarget!=null)RestorePose();attackTarget=null;attackFoot=null;wasInBattle=false;if(Roaring){EndRoarEffects();StopRoarAudio();}roarRemaining=0;Walking=false;walk.Stop();SyncNative();return;}scan+=Time.fixedDeltaTime;if(scan>0.4f||enemy!=null&&!Alive(enemy))ScanForEnemies();
// The first battle step clears the chain counters and roars once; that roar then owns the next 12
// s.
if(!wasInBattle){wasInBattle=true;ResetWhiteHeatBattle();blockRoared=false;attackSequence=0;airSequence=0;RoarCount=0;BeginRoar();}
// A routine returning true has posed the creature for this step, so lower priorities are skipped.
if(UpdateRoar())return;
if(UpdateWhiteHeat())return;
// The air branch runs while an air action is active or the enemy flies; returning false falls
// through to DriveBody so the creature walks closer. Otherwise ground attacks run through
// UpdateAttack. The movement after this starts or stops the walk clip, counts a footfall every 5 s
// of walking on alternating feet, and polls foot contacts every 0.04 s.
if(!HoldMovement&&!RoarSilence.IsSilenced(Unit)&&(FightingAir||Alive(enemy)&&AirTargets.IsFlying(enemy))){if(!FightingAir)CancelGroundAttackForAir();if(UpdateAirCombat())return;}
else if(!HoldMovement&&!RoarSilence.IsSilenced(Unit)&&UpdateAttack())return;Vector3 velocity=DriveBody();bool moving=velocity.magnitude>0.04f;if(moving&&!Walking){walk.Play("Walk_Heavy_5sPerStep_InPlace");walk["Walk_Heavy_5sPerStep_InPlace"].time=WalkClock%10;}if(!moving&&Walking){walk.Stop();RestorePose();}Walking=moving;if(Walking){WalkClock+=Time.fixedDeltaTime;int step=(int)(WalkClock/5);if(step!=lastStep){lastStep=step;Footfalls++;var foot=Parts.First(p=>p.Name==(step%2==0?"Foot.L":"Foot.R"));Footfall(foot);}}poll+=Time.fixedDeltaTime;if(poll>=0.04f){poll=0;FootContacts(false);}SyncNative();}
/// <summary>
/// roarRemaining drives Roaring; movement is zeroed, and the current pose is kept in roarEntry for
/// the entry blend.
/// </summary>
void BeginRoar(){RoarCount++;roarAudioPlayed=false;BeginRoarEffects();roarRemaining=ShodaiCreature.RoarDuration;motorVelocity=Vector3.zero;turnSpeed=0;Walking=false;roarEntry=restPose.Keys.ToDictionary(t=>t,t=>new Pose(t.localPosition,t.localRotation));walk.Stop();
ShodaiPlugin.Log.LogInfo("ROAR_START index="+RoarCount);}
/// <summary>
/// elapsed counts from 0 to 12 s. The pose is rebuilt from rest each step and blended from the
/// entry pose over 1.25 s. When time runs out, effects and audio stop and rest is restored;
/// returning true still claims this step.
/// </summary>
bool UpdateRoar(){if(!Roaring)return false;float elapsed=RoarDuration-roarRemaining;PlayRoarAudio(elapsed);RestorePose();ApplyRoarPose(Visual.transform,bones,restPose,elapsed);if(elapsed<1.25f){float blend=Ease(elapsed,0,1.25f);foreach(var pair in roarEntry){var bone=pair.Key;bone.localPosition=Vector3.Lerp(pair.Value.position,bone.localPosition,blend);bone.localRotation=Quaternion.Slerp(pair.Value.rotation,bone.localRotation,blend);}}MotionStatus="roaring";FootContacts(false);SyncNative();roarRemaining-=Time.fixedDeltaTime;UpdateRoarEffects(elapsed);if(roarRemaining<=0.0001f){roarRemaining=0;EndRoarEffects();StopRoarAudio();RestorePose();}return true;}
/// <summary>
/// A smoothstepped 0-to-1 ramp between start and end, clamped outside them.
/// </summary>
private static float Ease(float time,float start,float end)=>Mathf.SmoothStep(0,1,Mathf.InverseLerp(start,end,time));
/// <summary>
/// attack leans forward until 2.2 s and returns by 3.6 s, hold pulls back from 2.1 to 4.4 s and
/// releases from 9.4 to 12 s, rise opens the jaw up to 32 degrees, and shake is a sine scaled by
/// rise. Arm roll is signed by which side of the root each shoulder sits on.
/// </summary>
private static void ApplyRoarPose(Transform root,Dictionary<string,Transform> bones,Dictionary<Transform,Pose> rest,float time){float attack=Ease(time,0,2.2f)*(1-Ease(time,2.2f,3.6f)),hold=Ease(time,2.1f,4.4f)*(1-Ease(time,9.4f,ShodaiCreature.RoarDuration)),rise=Ease(time,2.85f,4.35f)*(1-Ease(time,9.3f,11.5f)),shake=rise*Mathf.Sin((time-4)*2.1f);RotateFromRest(bones["Spine"],rest,root.right,4f*attack-3f*hold);RotateFromRest(bones["Chest"],rest,root.right,5f*attack-7f*hold+.85f*shake);RotateFromRest(bones["Neck"],rest,root.right,4f*attack-4f*hold);RotateFromRest(bones["Head"],rest,root.right,6f*attack-10f*hold+1.2f*shake);RotateFromRest(bones["Jaw"],rest,root.right,32f*rise+2f*shake);foreach(string side in new[]{".L",".R"}){var upper=bones["UpperArm"+side];float outward=Mathf.Sign(root.InverseTransformPoint(upper.position).x);RotateFromRest(upper,rest,root.forward,outward*(13f*hold-4f*attack));RotateFromRest(bones["Forearm"+side],rest,root.right,-5f*attack+3f*hold);RotateFromRest(bones["Hand"+side],rest,root.forward,outward*(4f*hold+shake));}}
/// <summary>
/// Converts the world axis into parent space, so the angle is applied about that world direction on
/// top of the rest rotation, replacing any earlier rotation of the bone.
/// </summary>
private static void RotateFromRest(Transform bone,Dictionary<Transform,Pose> rest,Vector3 axis,float angle){bone.localRotation=Quaternion.AngleAxis(angle,bone.parent.InverseTransformDirection(axis))*rest[bone].rotation;}
/// <summary>
/// Null counts as not alive; otherwise the unit must be active, not dead, have data and positive
/// health.
/// </summary>
private static bool Alive(Unit unit)=>unit!=null&&unit.gameObject.activeInHierarchy&&!unit.dead&&unit.data!=null&&!unit.data.Dead&&unit.data.health>0;
/// <summary>
/// The sequence 0-4 runs stomp, tail, stomp, tail, bite. A stored target that no longer blocks is
/// dropped, and the first block in a battle roars instead. attackSequence has already advanced when
/// the attack ends, so (attackSequence+4)%5 reports the finished one. The tail strikes on every
/// step overlapping 1.45-2.12 s, with firstTick on the step that enters it.
/// </summary>
bool UpdateAttack(){if(attackFoot==null){var target=FindBlocker(out var foot,Alive(attackTarget)?attackTarget:null);if(!Alive(attackTarget))attackTarget=target;if(attackTarget==null)return false;if(target!=attackTarget){attackTarget=null;return false;}if(!blockRoared){blockRoared=true;BeginRoar();UpdateRoar();return true;}attackFoot=foot;biteAttack=attackSequence==4;tailAttack=attackSequence==1||attackSequence==3;attackSequence=(attackSequence+1)%5;if(biteAttack)BeginBite();if(tailAttack){TailSweepCount++;tailVictims.Clear();}attackTime=0;motorVelocity=Vector3.zero;turnSpeed=0;Walking=false;walk.Stop();}RestorePose();float previousAttackTime=attackTime;attackTime+=Time.fixedDeltaTime;if(biteAttack)UpdateBite();else if(tailAttack){ApplyTailPose(Visual.transform,bones,restPose,attackTime,attackFoot.Name=="Foot.L"?1:-1);MotionStatus="tail sweep";if(attackTime>=ShodaiCreature.TailStrikeStart&&previousAttackTime<=ShodaiCreature.TailStrikeEnd)StrikeTail(previousAttackTime<ShodaiCreature.TailStrikeStart);}else{ApplyStompPose(Visual.transform,bones,restPose,attackFoot.Name.Substring(4),attackTime);MotionStatus="heavy stomp";if(previousAttackTime<ShodaiCreature.StompImpactTime&&attackTime>=ShodaiCreature.StompImpactTime)ImpactStomp();}FootContacts(false);SyncNative();if(attackTime>=(biteAttack?ShodaiCreature.BiteDuration:tailAttack?ShodaiCreature.TailDuration:ShodaiCreature.StompDuration)){GroundAttackCompleted((attackSequence+4)%5);attackFoot=null;RestorePose();if(!Alive(attackTarget))attackTarget=null;}return true;}
/// <summary>
/// Damage lands only if the target still blocks the stomping foot's zone at impact, for 40000
/// blunt. The effect point drops to the terrain under the foot.
/// </summary>
private void ImpactStomp(){Physics.SyncTransforms();var c=attackFoot.Box.bounds.center;if(TerrainY(c,out float y))c.y=y;if(Alive(attackTarget)){var blocker=FindBlocker(out var _,attackTarget);if(blocker==attackTarget){contacts[attackTarget]=damagedAt[attackTarget]=Time.time;float before=attackTarget.data.health;attackTarget.data.healthHandler.TakeDamage(40000,Vector3.down,Unit,DamageType.Blunt);LastStompDamage=before-attackTarget.data.health;}}StompCount++;LastFootfallTime=Time.time;if(ScreenShake.Instance!=null)ScreenShake.Instance.AddForce(Vector3.up*0.24f,c);var dustRing=new GameObject("HeavyStomp_DustRing");dustRing.transform.position=c+Vector3.up*0.12f;dustRing.AddComponent<StepRing>();var quake=new GameObject("HeavyStomp_SeismicWave");quake.transform.position=c+Vector3.up*0.08f;quake.AddComponent<SeismicWave>().Initialize(this);}
/// <summary>
/// lift, plant and settle curves: while planted the leg folds by up to 70, 108 and 38 degrees, then
/// settles after the 2.2 s impact.
/// </summary>
private static void ApplyStompPose(Transform root,Dictionary<string,Transform> bones,Dictionary<Transform,Pose> rest,string side,float time){float lift=Ease(time,0,0.42f)*(1-Ease(time,.42f,1.1f));float plant=Ease(time,.28f,1.58f)*(1-Ease(time,1.98f,2.2f));float settle=Ease(time,2.08f,2.37f)*(1-Ease(time,2.37f,3.35f));RotateFromRest(bones["Thigh"+side],rest,root.right,-70f*plant);RotateFromRest(bones["Shin"+side],rest,root.right,108f*plant);RotateFromRest(bones["Foot"+side],rest,root.right,-38f*plant);RotateFromRest(bones["Spine"],rest,root.right,4f*lift-6f*plant+5f*settle);RotateFromRest(bones["Chest"],rest,root.right,5f*lift-9f*plant+10f*settle);RotateFromRest(bones["Head"],rest,root.right,-3f*lift+6f*plant-5f*settle);RotateFromRest(bones["UpperArm.L"],rest,root.forward,8f*plant+4f*settle);RotateFromRest(bones["UpperArm.R"],rest,root.forward,-8f*plant-4f*settle);}
/// <summary>
/// The pelvis yaws while both hip bones keep their world pose, so the legs stay put. The base tail
/// bone sweeps 76 degrees; each further segment starts 0.012 s later and bends 33 degrees for side
/// +1 or 25 for side -1, where +1 is a left-foot attack.
/// </summary>
private static void ApplyTailPose(Transform root,Dictionary<string,Transform> bones,Dictionary<Transform,Pose> rest,float time,float side){float lift=Ease(time,0,1.25f)*(1-Ease(time,2.02f,ShodaiCreature.TailDuration));float turn=Ease(time,.25f,1.38f)*(1-Ease(time,ShodaiCreature.TailStrikeStart,1.73f));float sweep=Ease(time,ShodaiCreature.TailStrikeStart,1.96f)*(1-Ease(time,ShodaiCreature.TailStrikeEnd,ShodaiCreature.TailDuration));float curl=Ease(time,1.22f,1.78f)*(1-Ease(time,2.10f,3.45f));float settle=Ease(time,1.38f,1.95f)*(1-Ease(time,2.21f,ShodaiCreature.TailDuration));float pelvisYaw=side*(24*curl-12*turn);var hipL=bones["Thigh.L"];var hipR=bones["Thigh.R"];var leftHip=new Pose(hipL.position,hipL.rotation);var rightHip=new Pose(hipR.position,hipR.rotation);RotateFromRest(bones["Pelvis"],rest,root.up,pelvisYaw);hipL.SetPositionAndRotation(leftHip.position,leftHip.rotation);hipR.SetPositionAndRotation(rightHip.position,rightHip.rotation);var spine=bones["Spine"];RotateFromRest(spine,rest,root.right,21*lift);TwistInWorld(spine,root.up,side*(9*settle-10*turn));var chest=bones["Chest"];RotateFromRest(chest,rest,root.right,14*lift);TwistInWorld(chest,root.up,side*(6*settle-6*turn));var head=bones["Head"];RotateFromRest(head,rest,root.right,-13*lift);TwistInWorld(head,root.up,-side*15*settle);RotateFromRest(bones["UpperArm.L"],rest,root.forward,11*lift+side*5*settle);RotateFromRest(bones["UpperArm.R"],rest,root.forward,-11*lift+side*5*settle);for(int i=0;i<10;i++){var bone=bones["Tail."+i.ToString("00")];float bend=Ease(time,ShodaiCreature.TailStrikeStart+i*.012f,1.96f+i*.012f)*(1-Ease(time,ShodaiCreature.TailStrikeEnd,ShodaiCreature.TailDuration));float angle=i==0?side*(76*sweep-23*turn):side*((side>0?33f:25f)*bend-3*turn);RotateFromRest(bone,rest,root.up,angle);}}
/// <summary>
/// Applies on top of the bone's current rotation, so successive calls stack.
/// </summary>
private static void TwistInWorld(Transform bone,Vector3 axis,float degrees){bone.rotation=Quaternion.AngleAxis(degrees,axis)*bone.rotation;}
/// <summary>
/// Each tail box is tested where it is and swept from its previous center to catch units passed in
/// between; the first tick only overlaps and pushes along the body's forward.
/// </summary>
private void StrikeTail(bool firstTick){Physics.SyncTransforms();for(int i=0;i<tailParts.Length;i++){var box=tailParts[i].Box;var bone=box.transform;Vector3 center=bone.TransformPoint(box.center);Vector3 half=Vector3.Scale(box.size*0.5f,bone.lossyScale);Vector3 delta=firstTick?Vector3.zero:center-previousTailCenters[i];Vector3 direction=delta.sqrMagnitude>0.001f?delta.normalized:Visual.transform.forward;foreach(var hit in Physics.OverlapBox(center,half,bone.rotation,~0,QueryTriggerInteraction.Collide))HitWithTail(hit,direction,center);if(delta.sqrMagnitude>0.001f)foreach(var hit in Physics.BoxCastAll(previousTailCenters[i],half,direction,bone.rotation,delta.magnitude,~0,QueryTriggerInteraction.Collide))HitWithTail(hit.collider,direction,center);previousTailCenters[i]=center;}}
/// <summary>
/// 48000 blunt once per unit per sweep, recorded only when health dropped. Each non-kinematic rig
/// then gets a velocity change of 19 along the flattened swing plus 8 up.
/// </summary>
private void HitWithTail(Collider hit,Vector3 direction,Vector3 center){var unit=hit.GetComponentInParent<Unit>();if(!Alive(unit)||unit.Team==Unit.Team||tailVictims.Contains(unit)||unit.data.immunityForSeconds>0)return;float before=unit.data.health;unit.data.healthHandler.TakeDamage(48000,direction,Unit,DamageType.Blunt);LastTailDamage=before-unit.data.health;if(LastTailDamage<=0)return;tailVictims.Add(unit);Vector3 tangent=Vector3.ProjectOnPlane(direction,Vector3.up);Vector3 force=tangent.normalized*19f+Vector3.up*8f;var holder=unit.GetComponentInChildren<RigidbodyHolder>();if(holder!=null){foreach(var rig in holder.AllRigs)if(rig!=null&&!rig.isKinematic)rig.AddForce(force,ForceMode.VelocityChange);}else if(unit.data.mainRig!=null&&!unit.data.mainRig.isKinematic)unit.data.mainRig.AddForce(force,ForceMode.VelocityChange);if(ScreenShake.Instance!=null)ScreenShake.Instance.AddForce(Vector3.up*0.055f,center);ShodaiPlugin.Log.LogInfo("TAIL_HIT damage="+LastTailDamage+" target="+unit.GetInstanceID());}
/// <summary>
/// Each foot box is moved 0.22 along the heading and enlarged; the first living ground enemy found
/// whose collider center lies more than 0.2 ahead of the body is returned with that foot. preferred
/// restricts the search to one unit.
/// </summary>
Unit FindBlocker(out BodyPart blockedFoot,Unit preferred=null){blockedFoot=null;var forward=Quaternion.Euler(0,heading,0)*Vector3.forward;foreach(var p in Parts)if(p.Foot){var c=p.Box;var t=c.transform;Vector3 center=t.TransformPoint(c.center)+forward*0.22f;Vector3 half=Vector3.Scale(c.size*0.5f,t.lossyScale)+new Vector3(0.12f,0.12f,0.22f);foreach(var h in Physics.OverlapBox(center,half,t.rotation,~0,QueryTriggerInteraction.Collide)){var u=h.GetComponentInParent<Unit>();if(u==null||u==Unit||u.Team==Unit.Team||u.dead||u.data==null||u.data.Dead||u.data.health<=0||AirTargets.IsFlying(u)||preferred!=null&&u!=preferred)continue;if(Vector3.Dot(h.bounds.center-Body.position,forward)<=0.2f)continue;blockedFoot=p;return u;}}return null;}
/// <summary>
/// Speed is recomputed each step, so it follows the air multiplier as the enemy changes.
/// </summary>
private Vector3 DriveBody(){float dt=Time.fixedDeltaTime;speed=BaseChaseSpeed*ChaseSpeedMultiplier;
Vector3 desired=Vector3.zero;MotionStatus="no target";
if(HoldMovement){motorVelocity=Vector3.zero;turnSpeed=0;return desired;}
// Advancing needs more than 2 units of flat distance, and speed is scaled by how well the heading
// faces the target, so a target at right angles gives 0 until the turn catches up.
if(Alive(enemy)){Vector3 p=enemy.data.mainRig!=null?enemy.data.mainRig.position:enemy.transform.position;Vector3 to=Vector3.ProjectOnPlane(p-Body.position,Vector3.up);MotionStatus="range="+to.magnitude;if(to.sqrMagnitude>4f){float y=Quaternion.LookRotation(to).eulerAngles.y,d=Mathf.DeltaAngle(heading,y);turnSpeed=Mathf.MoveTowards(turnSpeed,Mathf.Clamp(d*2,-12,12),30*dt);heading=Mathf.MoveTowardsAngle(heading,y,Mathf.Abs(turnSpeed)*dt);Vector3 forward=Quaternion.Euler(0,heading,0)*Vector3.forward;float facing=Mathf.Clamp01(Vector3.Dot(forward,to.normalized));if(CanAdvance(forward))desired=forward*(speed*facing);}else turnSpeed=0;}else turnSpeed=0;
// The motor speeds up at 0.55 units/s² and slows at 1, and stops when a changed direction is
// blocked. A step is taken only onto terrain within 1.2 of the current ground, height easing at
// 0.85 per second. Lean follows slope at 0.3, acceleration and turning, capped at ±3 degrees and
// moving 5 degrees per second.
Vector3 previous=motorVelocity;motorVelocity=Vector3.MoveTowards(motorVelocity,desired,((desired.sqrMagnitude<previous.sqrMagnitude)?1:0.55f)*dt);motorVelocity=Vector3.ClampMagnitude(motorVelocity,speed);if(motorVelocity.sqrMagnitude>0&&(desired.sqrMagnitude==0||Vector3.Dot(desired.normalized,motorVelocity.normalized)<0.99f)&&!CanAdvance(motorVelocity.normalized))motorVelocity=Vector3.zero;Vector3 next=Body.position+motorVelocity*dt;if(TerrainY(next,out float ny)&&Mathf.Abs(ny-ground)<1.2f){next.y=Mathf.MoveTowards(Body.position.y,ny+support,0.85f*dt);Body.MovePosition(next);}Quaternion yaw=Quaternion.Euler(0,heading,0);Vector3 motionForward=yaw*Vector3.forward,motionRight=yaw*Vector3.right;float targetPitch=-Slope(motionForward)*0.3f,targetRoll=Slope(motionRight)*0.3f;float acceleration=Vector3.Dot(motorVelocity-previous,motionForward)/dt;leanPitch=Mathf.MoveTowards(leanPitch,Mathf.Clamp(targetPitch+acceleration*1.5f,-3,3),5*dt);leanRoll=Mathf.MoveTowards(leanRoll,Mathf.Clamp(targetRoll-turnSpeed*0.12f,-3,3),5*dt);Body.MoveRotation(yaw*Quaternion.Euler(leanPitch,0,leanRoll));return desired;}
/// <summary>
/// Example: ground 0.3 higher 1.5 ahead than 1.5 behind gives atan2(0.3, 3), about 5.7 degrees; a
/// difference of 1.2 or more reads as flat.
/// </summary>
float Slope(Vector3 axis){if(!TerrainY(Body.position+axis*1.5f,out float forward)||!TerrainY(Body.position-axis*1.5f,out float behind)||Mathf.Abs(forward-behind)>=1.2f)return 0;return Mathf.Atan2(forward-behind,3)*Mathf.Rad2Deg;}
/// <summary>
/// Blocked when no terrain is found 1.5 ahead, the height there differs by 1.2 or more, or a 0.2
/// sweep hits a non-unit surface steeper than 60 degrees facing against the move.
/// </summary>
bool CanAdvance(Vector3 direction){if(!TerrainY(Body.position+direction*1.5f,out float y)||Mathf.Abs(y-ground)>=1.2f)return false;foreach(var hit in Body.SweepTestAll(direction,0.2f,QueryTriggerInteraction.Collide)){if(hit.collider.GetComponentInParent<Unit>()==null&&hit.distance>0.01f&&hit.normal.y<0.5f&&Vector3.Dot(hit.normal,direction)<-.2f)return false;}return true;}
/// <summary>
/// Sinking more than 0.08 below ground plus support snaps the body up and counts a recovery; with
/// no ground and a drop of over 1 below the last safe spot, it returns there.
/// </summary>
public void SolveGround(){if(IsGrounded=TerrainY(Body.position,out float y)){ground=y;if(Body.position.y<y+support-.08f){Body.position=new Vector3(Body.position.x,y+support,Body.position.z);if(!Body.isKinematic)Body.velocity=new Vector3(Body.velocity.x,Mathf.Max(0,Body.velocity.y),Body.velocity.z);RecoveryCount++;}safe=new Vector3(Body.position.x,y+support,Body.position.z);}else if(Body.position.y<safe.y-1){Body.position=safe;if(!Body.isKinematic)Body.velocity=Vector3.zero;RecoveryCount++;}}
/// <summary>
/// LateUpdate runs after animation, so ground and the native bone mapping use this frame's pose;
/// once dead the ragdoll sync takes over.
/// </summary>
void LateUpdate(){if(RagdollActive){SyncDeathRagdoll();return;}if(ready&&!Unit.dead&&!Unit.data.Dead&&Unit.data.health>0){SolveGround();SyncNative();}}
/// <summary>
/// Native data bones follow the box bones, so code reading hip, head or hands sees the posed
/// creature; the unit always reports grounded.
/// </summary>
void SyncNative(){Map(Unit.data.hip!=null?Unit.data.hip.transform:null,"Pelvis");Map(Unit.data.head,"Head");Map(Unit.data.torso,"Chest");Map(Unit.data.footLeft,"Foot.L");Map(Unit.data.footRight,"Foot.R");Map(Unit.data.leftHand,"Hand.L");Map(Unit.data.rightHand,"Hand.R");Unit.data.isGrounded=true;Unit.data.groundPosition=new Vector3(Body.position.x,ground,Body.position.z);Unit.data.currentVelocity=motorVelocity;currentSpeed=motorVelocity.magnitude;}
void Map(Transform target,string name){if(target==null)return;var p=Parts.FirstOrDefault(part=>part.Name==name);if(p!=null){target.position=p.Box.transform.parent.position;target.rotation=p.Box.transform.parent.rotation;}}
/// <summary>
/// Units without a blueprint base are measured directly; other heights are measured once per
/// blueprint and scaled by the unit's world y scale over the prefab's.
/// </summary>
static readonly Dictionary<UnitBlueprint,float>heights=new();public static float StandingHeight(Unit target){if(target.unitBlueprint==null||target.unitBlueprint.UnitBase==null){var measured=Geometry.Measure(target.gameObject);return measured.size.y;}if(target.unitBlueprint==ShodaiPlugin.Blueprint)return ShodaiPlugin.TargetHeight;if(!heights.TryGetValue(target.unitBlueprint,out float prefabHeight)){prefabHeight=Geometry.Measure(target.unitBlueprint.UnitBase).size.y;heights[target.unitBlueprint]=prefabHeight;}return prefabHeight*target.transform.lossyScale.y/Mathf.Max(.0001f,target.unitBlueprint.UnitBase.transform.lossyScale.y);}
/// <summary>
/// Only units shorter than IceHeight by more than 0.001 can be stepped on.
/// </summary>
public static bool Eligible(Unit target)=>target!=null&&!target.dead&&target.data!=null&&!target.data.Dead&&target.data.health>0&&StandingHeight(target)<ShodaiPlugin.IceHeight-.001f;
/// <summary>
/// Each unit is handled once per call. A contact counts as new after 0.18 s without one, and
/// landing footfalls strike even lasting contacts. Damage then needs eligibility, 0.3 s of the
/// unit's life and 0.2 s since its last damage, and deals 20000 blunt.
/// </summary>
public void FootContacts(bool landing, BodyPart landedFoot=null){if(!ready||!Battle||Unit.dead||Unit.data.Dead||Unit.data.health<=0)return;var seen=new HashSet<Unit>();foreach(var part in Parts.Where(p=>p.Foot&&(!landing||landedFoot==null||p==landedFoot))){var c=part.Box;var t=c.transform;foreach(var h in Physics.OverlapBox(t.TransformPoint(c.center),Vector3.Scale(c.size*.5f,t.lossyScale)+Vector3.one*.08f,t.rotation,~0,QueryTriggerInteraction.Collide)){var u=h.GetComponentInParent<Unit>();if(u==null||u==Unit||u.data==null||u.data.lifeTime<.3f||u.data.immunityForSeconds>0||!seen.Add(u))continue;bool enters=!contacts.TryGetValue(u,out float last)||Time.time-last>.18f;contacts[u]=Time.time;if(!enters&&!landing)continue;if(!Eligible(u))continue;if(damagedAt.TryGetValue(u,out float at)&&Time.time-at<.2f)continue;damagedAt[u]=Time.time;float before=u.data.health;u.data.healthHandler.TakeDamage(20000,Vector3.down,Unit,DamageType.Blunt);DamageEvents++;ShodaiPlugin.Log.LogInfo("FOOT_DAMAGE target="+u.GetInstanceID()+" team="+u.Team+" height="+StandingHeight(u)+" before="+before+" after="+u.data.health+" damage=20000");}}}
/// <summary>
/// ResetGait zeroes the step clock so the next footfall is Foot.L.
/// </summary>
public void ResetGait(){WalkClock=0;lastStep=-1;Walking=false;walk.Stop();RestorePose();}void OnDestroy(){DestroyDeathRagdoll();CancelWhiteHeat();StopFootstepAudio();CancelAirCombat();EndRoarEffects();if(surface)Destroy(surface);}
/// <summary>
/// Skips bones that were destroyed.
/// </summary>
void RestorePose(){if(restPose!=null)foreach(var pair in restPose){if(!pair.Key)continue;pair.Key.localPosition=pair.Value.position;pair.Key.localRotation=pair.Value.rotation;}}
/// <summary>
/// FootContacts with landing checks only the landing foot.
/// </summary>
private void Footfall(BodyPart foot){PlayFootstepAudio(foot);LastFootfallTime=Time.time;FootContacts(true,foot);if(ScreenShake.Instance!=null)ScreenShake.Instance.AddForce(Vector3.up*0.035f,foot.Box.bounds.center);var ring=new GameObject("HeavyStep_DustRing");ring.transform.position=new Vector3(foot.Box.bounds.center.x,ground+0.06f,foot.Box.bounds.center.z);ring.AddComponent<StepRing>();}
public bool RagdollActive{get;private set;}
/// <summary>
/// Bones are sorted by depth so parents precede children. World poses and motor velocity are saved
/// before effects are cancelled, because cancelling may restore rest.
/// </summary>
void BeginDeathRagdoll(){deathBones=Parts.Select(p=>p.Box.transform.parent).Distinct().OrderBy(BoneDepth).ToArray();var start=deathBones.ToDictionary(b=>b,b=>new Pose(b.position,b.rotation));var velocity=motorVelocity;CancelWhiteHeat();StopFootstepAudio();CancelAirCombat();EndRoarEffects();StopRoarAudio();
walk.Stop();walk.enabled=false;
// Each box bone gets a body under a corpse root with inverse scale, sharing 10 times IceMass by
// DeathMassWeight. Its collider comes from the ragdoll bounds shrunk 4% with a 0.18 minimum; tail,
// thighs, shins, upper arms, forearms and neck get capsules along their longest axis.
foreach(var b in deathBones)b.SetPositionAndRotation(start[b].position,start[b].rotation);Walking=false;roarRemaining=0;attackTarget=null;attackFoot=null;motorVelocity=Vector3.zero;foreach(var p in Parts)p.Box.enabled=false;Body.isKinematic=true;Body.detectCollisions=false;Body.constraints=RigidbodyConstraints.FreezeAll;corpseRoot=new GameObject("Kaiju_Death_PhysX_Ragdoll");corpseRoot.transform.SetParent(transform,false);corpseRoot.transform.rotation=Quaternion.identity;var animatedScale=transform.lossyScale;corpseRoot.transform.localScale=new Vector3(1/animatedScale.x,1/animatedScale.y,1/animatedScale.z);corpseSurface=new PhysicMaterial("Kaiju_Corpse_Friction"){staticFriction=0.85f,dynamicFriction=0.65f,bounciness=0,frictionCombine=PhysicMaterialCombine.Average,bounceCombine=PhysicMaterialCombine.Minimum};var colliders=new List<Collider>();float totalMass=deathBones.Sum(b=>DeathMassWeight(b.name));for(int i=0;i<deathBones.Length;i++){var bone=deathBones[i];var go=new GameObject("Ragdoll_"+bone.name);go.layer=9;go.transform.SetParent(corpseRoot.transform,false);go.transform.SetPositionAndRotation(bone.position,bone.rotation);var body=go.AddComponent<Rigidbody>();body.mass=ShodaiPlugin.IceMass*10f*DeathMassWeight(bone.name)/totalMass;body.useGravity=true;body.isKinematic=false;body.interpolation=RigidbodyInterpolation.Interpolate;body.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative;body.solverIterations=20;body.solverVelocityIterations=8;body.drag=0.24f;body.angularDrag=1.7f;body.maxAngularVelocity=2.4f;body.maxDepenetrationVelocity=2.5f;var local=ShodaiPlugin.RagdollBounds[bone.name];var size=Vector3.Max(Vector3.Scale(local.size,bone.lossyScale)*0.96f,Vector3.one*0.18f);var center=Vector3.Scale(local.center,bone.lossyScale);Collider collider;if(bone.name.StartsWith("Tail.")||bone.name.StartsWith("Thigh.")||bone.name.StartsWith("Shin.")||bone.name.StartsWith("UpperArm.")||bone.name.StartsWith("Forearm.")||bone.name=="Neck"){var capsule=go.AddComponent<CapsuleCollider>();int dir=size.x>size.y&&size.x>size.z?0:size.y>size.z?1:2;float radius=dir==0?Mathf.Min(size.y,size.z):dir==1?Mathf.Min(size.x,size.z):Mathf.Min(size.x,size.y);capsule.direction=dir;capsule.radius=radius*0.5f;capsule.height=Mathf.Max(size[dir],radius);capsule.center=center;collider=capsule;}else{var box=go.AddComponent<BoxCollider>();box.center=center;box.size=size;collider=box;}collider.sharedMaterial=corpseSurface;collider.contactOffset=0.025f;body.centerOfMass=center;DeathBodies.Add(body);deathLinks.Add(bone,body);colliders.Add(collider);}
	// Ragdoll parts ignore each other; each bone joins its nearest ancestor with a body, position
	// locked and angles limited: tail 24, jaw 14, spine and chest 22, head and neck 32, else 55.
	// The holder is repointed to the ragdoll, the pelvis becomes mainRig, and every body starts
	// with the motor velocity plus a spin about the pelvis center of mass.
	for(int a=0;a<colliders.Count;a++)for(int b=a+1;b<colliders.Count;b++)Physics.IgnoreCollision(colliders[a],colliders[b],true);for(int i=0;i<deathBones.Length;i++){var bone=deathBones[i];var parent=bone.parent;while(parent!=null&&!deathLinks.ContainsKey(parent))parent=parent.parent;if(parent==null)continue;var joint=deathLinks[bone].gameObject.AddComponent<ConfigurableJoint>();joint.connectedBody=deathLinks[parent];joint.autoConfigureConnectedAnchor=false;joint.anchor=Vector3.zero;joint.connectedAnchor=joint.connectedBody.transform.InverseTransformPoint(bone.position);joint.xMotion=joint.yMotion=joint.zMotion=ConfigurableJointMotion.Locked;joint.angularXMotion=joint.angularYMotion=joint.angularZMotion=ConfigurableJointMotion.Limited;float angleLimit=bone.name.StartsWith("Tail.")?24:bone.name=="Jaw"?14:bone.name=="Spine"||bone.name=="Chest"?22:bone.name=="Head"||bone.name=="Neck"?32:55;joint.lowAngularXLimit=new SoftJointLimit{limit=-angleLimit};joint.highAngularXLimit=new SoftJointLimit{limit=angleLimit};joint.angularYLimit=new SoftJointLimit{limit=angleLimit};joint.angularZLimit=new SoftJointLimit{limit=angleLimit};joint.projectionMode=JointProjectionMode.PositionAndRotation;joint.projectionDistance=0.2f;joint.projectionAngle=8f;joint.enableCollision=false;joint.enablePreprocessing=false;DeathJoints.Add(joint);}var holder=GetComponentInChildren<RigidbodyHolder>();var flags=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;typeof(RigidbodyHolder).GetField("allRigs",flags).SetValue(holder,DeathBodies.ToArray());var drags=DeathBodies.Select(r=>new Vector2(r.drag,r.angularDrag)).ToArray();typeof(RigidbodyHolder).GetField("allDrags",flags).SetValue(holder,drags);holder.defaultDrags=drags;typeof(RigidbodyHolder).GetField("allColliders",flags).SetValue(holder,colliders.ToArray());typeof(RigidbodyHolder).GetField("allPhysicMats",flags).SetValue(holder,colliders.Select(c=>c.sharedMaterial).ToArray());Unit.data.mainRig=deathLinks[bones["Pelvis"]];corpseRenderers=Visual.GetComponentsInChildren<SkinnedMeshRenderer>();foreach(var r in corpseRenderers)r.updateWhenOffscreen=true;RagdollActive=true;MotionStatus="dead: PhysX ragdoll";Physics.SyncTransforms();var spin=Visual.transform.forward*0.28f+Visual.transform.right*0.08f;var pivot=Unit.data.mainRig.worldCenterOfMass;foreach(var body in DeathBodies){body.velocity=velocity+Vector3.Cross(spin,body.worldCenterOfMass-pivot);body.angularVelocity=spin;}ShodaiPlugin.Log.LogInfo("DEATH_RAGDOLL bodies="+DeathBodies.Count+" joints="+DeathJoints.Count+" mass="+TotalMass);}
private static int BoneDepth(Transform bone){int depth=0;while(bone.parent!=null){depth++;bone=bone.parent;}return depth;}
/// <summary>
/// Tail weights fall linearly from 3.6 at segment 00 toward 0.45 at 10; segment 05 gets about 2.03.
/// </summary>
private static float DeathMassWeight(string name){if(name=="Pelvis")return 22;if(name=="Spine")return 14;if(name=="Chest")return 16;if(name=="Neck")return 4;if(name=="Head")return 5;if(name=="Jaw")return 0.8f;if(name.StartsWith("Thigh."))return 5;if(name.StartsWith("Shin."))return 2.8f;if(name.StartsWith("Foot."))return 1.2f;if(name.StartsWith("UpperArm."))return 2.3f;if(name.StartsWith("Forearm."))return 1.3f;if(name.StartsWith("Hand."))return 0.8f;if(name.StartsWith("Tail.")&&int.TryParse(name.Substring(5),out int segment))return Mathf.Lerp(3.6f,0.45f,segment/10f);return 1f;}
/// <summary>
/// Bones copy their bodies, and renderer bounds are rebuilt around all bodies, grown by 12, so the
/// culling bounds cover the fallen body.
/// </summary>
void SyncDeathRagdoll(){foreach(var bone in deathBones){var body=deathLinks[bone];if(bone&&body)bone.SetPositionAndRotation(body.transform.position,body.transform.rotation);}var bounds=new Bounds(DeathBodies[0].position,Vector3.zero);foreach(var body in DeathBodies)if(body)bounds.Encapsulate(body.GetComponent<Collider>().bounds);bounds.Expand(12f);foreach(var renderer in corpseRenderers){if(!renderer)continue;var localBounds=new Bounds(renderer.transform.InverseTransformPoint(bounds.center),Vector3.zero);for(int corner=0;corner<8;corner++)localBounds.Encapsulate(renderer.transform.InverseTransformPoint(bounds.center+Vector3.Scale(bounds.extents,new Vector3((corner&1)==0?-1:1,(corner&2)==0?-1:1,(corner&4)==0?-1:1))));renderer.localBounds=localBounds;}SyncNative();}
void DestroyDeathRagdoll(){if(corpseRoot)Destroy(corpseRoot);if(corpseSurface)Destroy(corpseSurface);}
/// <summary>
/// The charge component is added once and reused for later charges.
/// </summary>
private void BeginDorsalCharge(){if(dorsalCharge==null){dorsalCharge=gameObject.AddComponent<ShodaiDorsalCharge>();dorsalCharge.Initialize(Visual);}dorsalCharge.StartCharge();}
private void UpdateDorsalCharge(){if(dorsalCharge!=null)dorsalCharge.Drive(WhiteHeatTime);}
private void EndDorsalCharge(){if(dorsalCharge!=null)dorsalCharge.EndCharge();}
private void AbortDorsalCharge(){if(dorsalCharge!=null)dorsalCharge.Abort();}
/// <summary>
/// Later roars use the blocked clip at 0.9 volume. Playback starts at elapsed minus 3.5 s, so a
/// late call stays in step with the pose; it plays at most once per roar.
/// </summary>
private void PlayRoarAudio(float elapsed){var clip=RoarCount>1?ShodaiRoarAudio.BlockedClip:ShodaiRoarAudio.Clip;if(roarAudioPlayed||elapsed<RoarSoundStart||clip==null||elapsed>=RoarSoundStart+clip.length)return;if(roarAudio==null){roarAudio=bones["Head"].gameObject.AddComponent<AudioSource>();roarAudio.playOnAwake=false;roarAudio.spatialBlend=1;roarAudio.rolloffMode=AudioRolloffMode.Linear;roarAudio.minDistance=16;roarAudio.maxDistance=180;roarAudio.dopplerLevel=0;}roarAudio.clip=clip;roarAudio.volume=RoarCount>1?0.90f:1f;roarAudio.time=elapsed-RoarSoundStart;roarAudio.Play();roarAudioPlayed=true;}
private void StopRoarAudio(){if(roarAudio!=null)roarAudio.Stop();}
private void BeginRoarEffects(){roarTicks=0;airPulseEmitted=false;nextRoarShake=RoarSoundStart;RoarSilence.Begin(this);}
/// <summary>
/// One silence pulse per whole second elapsed, up to 12. The air wave spawns once, at the breath
/// origin or the head. Shakes repeat every 0.16 s until 10.6 s, the first at 0.65, then fading from
/// 0.18 to 0.045.
/// </summary>
private void UpdateRoarEffects(float elapsed){int tick=Mathf.Clamp(Mathf.FloorToInt(RoarDuration-roarRemaining+0.0002f),0,12);while(roarTicks<tick){roarTicks++;RoarSilence.Pulse(this);}if(elapsed<RoarSoundStart)return;if(!airPulseEmitted){airPulseEmitted=true;var head=bones["Head"];var waveObject=new GameObject("Kaiju_RoarAirWave");waveObject.transform.position=head.position;var muzzle=Visual.transform.Find("Root/Pelvis/Spine/Chest/Neck/Head/AtomicBreathOrigin");if(muzzle!=null)waveObject.transform.position=muzzle.position;waveObject.transform.rotation=Quaternion.LookRotation(Visual.transform.forward);airWave=waveObject.AddComponent<RoarAirWave>();}if(elapsed<10.6f&&elapsed>=nextRoarShake){bool beginning=nextRoarShake==RoarSoundStart;nextRoarShake=elapsed+0.16f;var shake=ScreenShake.Instance;if(shake!=null){float strength=beginning?0.65f:Mathf.Lerp(0.18f,0.045f,Mathf.InverseLerp(4f,10.6f,elapsed));var camera=shake.transform;Vector3 direction=camera.up*Mathf.Cos(elapsed*23)+camera.right*Mathf.Sin(elapsed*23);shake.AddForce(direction*strength,camera.position+camera.forward*2);}}}
private void EndRoarEffects(){RoarSilence.End(this);if(airWave!=null)Destroy(airWave.gameObject);}
private readonly Dictionary<string,AudioSource> stepAudio=new();
public int FootSoundEvents{get;private set;}
public float LastFootSoundTime{get;private set;}
/// <summary>
/// One audio source per foot, created on first use and kept by foot name.
/// </summary>
private void PlayFootstepAudio(BodyPart foot){if(!Battle||!Alive(Unit)||ShodaiStepAudio.Clip==null)return;if(!stepAudio.TryGetValue(foot.Name,out var source)||source==null){source=foot.Box.transform.parent.gameObject.AddComponent<AudioSource>();source.playOnAwake=false;source.loop=false;source.spatialBlend=1;source.rolloffMode=AudioRolloffMode.Linear;source.minDistance=18;source.maxDistance=220;source.dopplerLevel=0;source.volume=0.85f;stepAudio[foot.Name]=source;}
// The left foot plays slightly lower (0.98) and the right slightly higher (1.02).
source.clip=ShodaiStepAudio.Clip;source.pitch=foot.Name.EndsWith(".L")?0.98f:1.02f;source.PlayOneShot(ShodaiStepAudio.Clip,1.4f);FootSoundEvents++;LastFootSoundTime=Time.time;}
private void StopFootstepAudio(){foreach(var source in stepAudio.Values)if(source!=null)source.Stop();}
public int GroundRounds{get;private set;}
public int AirRounds{get;private set;}
public int AirAttacks{get;private set;}
private int groundChainStep;
private int airChainStep;
public int WhiteHeatCount{get;private set;}
public bool WhiteHeating{get;private set;}
public float WhiteHeatTime{get;private set;}
public string WhiteHeatTrigger{get;private set;}
public Vector3 WhiteHeatMouth{get;private set;}
public Vector3 WhiteHeatDirection{get;private set;}
public Vector3 WhiteHeatHit{get;private set;}
public float WhiteHeatDistance{get;private set;}
public bool WhiteHeatHasHit{get;private set;}
public bool LowHealthWhiteHeatUsed{get;private set;}
public string WhiteHeatPhase
{
    get
    {
        // Thresholds: under 6 s PREHEAT, 6-14 CHARGE, 14-15 IGNITION, 15-45 SUSTAIN, 45-51
        // RECOVERY, after that RESIDUAL.
        if(WhiteHeatTime<WhiteHeatWarmup)
            return "PREHEAT";
        if(WhiteHeatTime<WhiteHeatStart)
            return "CHARGE";
        if(WhiteHeatTime<15f)
            return "IGNITION";
        if(WhiteHeatTime<WhiteHeatEnd)
            return "SUSTAIN";
        if(WhiteHeatTime<WhiteHeatDuration)
            return "RECOVERY";
        return "RESIDUAL";
    }
}
private float whiteYaw,whitePitch,whiteScan;
private Vector3 whiteMouthLocal;
private Unit whiteTarget;
private Dictionary<Transform,Pose> whiteEntry;
private WhiteHeatVfx whiteVfx;
private AudioSource whiteBreath,whiteJet;
private Vector3 whiteForwardLocal;
private float whiteDamageClock;
private void ResetWhiteHeatBattle()
{
    // Run on the first battle step, so counters and the low-health latch are per battle.
    GroundRounds=AirRounds=AirAttacks=0;
    groundChainStep=airChainStep=0;
    WhiteHeatCount=0;
    LowHealthWhiteHeatUsed=false;
}
private void GroundAttackCompleted(int phase)
{
    // Example: finishing phases 0, 1, 2, 3, 4 in order reaches 5 and counts a round. A wrong phase
    // resets to 0, except phase 0, which restarts the chain at 1.
    groundChainStep=phase==groundChainStep?groundChainStep+1:phase==0?1:0;
    if(groundChainStep==5)
    {
        GroundRounds++;
        groundChainStep=0;
    }
}
private void AirAttackCompleted(int phase)
{
    // Claws (0) followed by a bite (1) make one air round.
    airChainStep=phase==airChainStep?airChainStep+1:phase==0?1:0;
    if(airChainStep==2)
    {
        AirRounds++;
        airChainStep=0;
    }
}
/// <summary>
/// The low-health trigger fires at most once per battle, below 30% of max health.
/// </summary>
private bool WantsWhiteHeat()
=>GroundRounds>=3||AirAttacks>=5||(!LowHealthWhiteHeatUsed&&Unit.data.health<Unit.data.maxHealth*0.30f);
private bool UpdateWhiteHeat()
{
    if(!WhiteHeating)
    {
        // Never starts during a roar or while silenced.
        if(!WantsWhiteHeat()||Roaring||RoarSilence.IsSilenced(Unit))
            return false;
        // When only the five-air-attacks trigger applies and an air action is running, the start
        // waits for it to finish.
        if(AirAttacks>=5&&FightingAir&&GroundRounds<3&&(LowHealthWhiteHeatUsed||Unit.data.health>=Unit.data.maxHealth*0.30f))
            return false;
        // Falls back to a fresh selection when the current enemy is not alive.
        var target=Alive(enemy)?enemy:SelectCombatEnemy(FindObjectsOfType<Unit>());
        if(!Alive(target))
            return false;
        // No start while a caught target is held.
        if(airGrip!=null)
            return false;
        // Faces the target first, cancelling any attack, and claims the step.
        if(AirFacingError(target)>AirAttackFacingAngle)
        {
            CancelAirCombat();
            CancelGroundAttackForAir();
            TurnToAirTarget(target);
            return true;
        }
        whiteTarget=target;
        BeginWhiteHeat();
    }
    // The pose is rebuilt from rest every step.
    RestorePose();
    WhiteHeatTime+=Time.fixedDeltaTime;
    // Without a living target a new one is picked every 0.25 s, and the beam keeps its last aim
    // meanwhile.
    if(!Alive(whiteTarget))
    {
        whiteScan+=Time.fixedDeltaTime;
        if(whiteScan>0.25f)
        {
            whiteScan=0;
            whiteTarget=SelectCombatEnemy(FindObjectsOfType<Unit>());
        }
    }
    var root=Visual.transform;
    var head=bones["Head"];
    if(Alive(whiteTarget))
    {
        Vector3 aim=whiteTarget.data.torso!=null?whiteTarget.data.torso.position:AirTargets.Position(whiteTarget);
        // The first step measures from the head, since no mouth position has been computed yet.
        Vector3 local=root.InverseTransformDirection(aim-(WhiteHeatTime>Time.fixedDeltaTime?WhiteHeatMouth:head.position));
        float desiredYaw=Mathf.Atan2(local.x,local.z)*Mathf.Rad2Deg;
        // Pitch is positive when the target is below the mouth.
        float desiredPitch=-Mathf.Atan2(local.y,new Vector2(local.x,local.z).magnitude)*Mathf.Rad2Deg;
        // Yaw is held within ±35 degrees and moves 12 degrees per second; pitch within -24 to 62
        // at 9 degrees per second.
        whiteYaw=Mathf.MoveTowards(whiteYaw,Mathf.Clamp(desiredYaw,-35,35),12*Time.fixedDeltaTime);
        whitePitch=Mathf.MoveTowards(whitePitch,Mathf.Clamp(desiredPitch,-24,62),9*Time.fixedDeltaTime);
    }
    ApplyWhiteHeatPose(root,bones,restPose,WhiteHeatTime,whiteYaw,whitePitch);
    if(WhiteHeatTime<1.25f&&whiteEntry!=null)
    {
        float blend=Ease(WhiteHeatTime,0,1.25f);
        foreach(var pair in whiteEntry)
        {
            pair.Key.localPosition=Vector3.Lerp(pair.Value.position,pair.Key.localPosition,blend);
            pair.Key.localRotation=Quaternion.Slerp(pair.Value.rotation,pair.Key.localRotation,blend);
        }
    }
    // Mouth and direction are read after posing, so the beam leaves from this step's head.
    WhiteHeatMouth=head.TransformPoint(whiteMouthLocal);
    WhiteHeatDirection=head.TransformDirection(whiteForwardLocal).normalized;
    // Makes the raycasts see the just-posed transforms.
    Physics.SyncTransforms();
    ResolveWhiteHeatPath();
    whiteVfx.Drive(WhiteHeatTime,WhiteHeatMouth,WhiteHeatDirection,WhiteHeatDistance,WhiteHeatHasHit,WhiteHeatHit,Visual.transform.lossyScale.x);
    UpdateDorsalCharge();
    UpdateWhiteHeatAudio();
    MotionStatus="white heat "+WhiteHeatPhase;
    UpdateWhiteHeatDamage();
    SyncNative();
    // Clears the chain counters so another white heat needs fresh triggers; the low-health latch
    // stays.
    if(WhiteHeatTime>=WhiteHeatDuration)
    {
        WhiteHeating=false;
        GroundRounds=AirRounds=AirAttacks=0;
        groundChainStep=airChainStep=0;
        whiteVfx.Finish();
        whiteVfx=null;
        EndDorsalCharge();
        StopWhiteHeatAudio();
        RestorePose();
    }
    return true;
}
private void BeginWhiteHeat()
{
    // The low-health latch is set only if health is low when the beam starts.
    if(Unit.data.health<Unit.data.maxHealth*0.30f)
        LowHealthWhiteHeatUsed=true;
    // The label follows the same order as the triggers.
    WhiteHeatTrigger=GroundRounds>=3?"three ground chains":AirAttacks>=5?"five air attacks":"low health";
    whiteEntry=new Dictionary<Transform,Pose>();
    foreach(var pair in restPose)
        whiteEntry[pair.Key]=new Pose(pair.Key.localPosition,pair.Key.localRotation);
    CancelAirCombat();
    CancelGroundAttackForAir();
    attackTarget=null;
    attackFoot=null;
    tailAttack=biteAttack=false;
    RestorePose();
    var root=Visual.transform;
    var head=bones["Head"];
    // The beam mouth sits 0.11 further forward than the bite mouth.
    whiteMouthLocal=head.InverseTransformPoint(root.TransformPoint(new Vector3(0,5.64f,1.08f)));
    whiteForwardLocal=head.InverseTransformDirection(root.forward);
    whiteYaw=whitePitch=whiteScan=0;
    WhiteHeatTime=0;
    whiteDamageClock=0;
    WhiteHeating=true;
    WhiteHeatCount++;
    BeginDorsalCharge();
    Walking=false;
    walk.Stop();
    motorVelocity=Vector3.zero;
    turnSpeed=0;
    StopFootstepAudio();
    var effectObject=new GameObject("Kaiju_WhiteHeat_VolumetricSteam");
    whiteVfx=effectObject.AddComponent<WhiteHeatVfx>();
    whiteVfx.Initialize(bones["Head"]);
    // Both sources are created once per creature and reused by later beams.
    if(whiteBreath==null)
    {
        whiteBreath=head.gameObject.AddComponent<AudioSource>();
        ConfigureWhiteAudio(whiteBreath,WhiteHeatAudio.Breath);
        whiteJet=head.gameObject.AddComponent<AudioSource>();
        ConfigureWhiteAudio(whiteJet,WhiteHeatAudio.Jet);
    }
    if(whiteBreath.clip!=null)
        whiteBreath.Play();
    ShodaiPlugin.Log.LogInfo("WHITE_HEAT_START reason="+WhiteHeatTrigger);
}
private static void ConfigureWhiteAudio(AudioSource source,AudioClip clip)
{
    source.clip=clip;
    source.playOnAwake=false;
    source.loop=true;
    source.spatialBlend=1f;
    source.minDistance=25f;
    source.maxDistance=450f;
    source.dopplerLevel=0f;
    // Volume starts at 0; UpdateWhiteHeatAudio raises it.
    source.volume=0f;
}
private void UpdateWhiteHeatAudio()
{
    float t=WhiteHeatTime;
    if(whiteBreath!=null)
    {
        // Example: the breath pulse swings between 0.28 and 1, and its base rises from 0.1 toward
        // 0.5 by 14 s before fading out by 16 s.
        float pulse=0.64f+0.36f*Mathf.Sin(t*2.1f);
        whiteBreath.volume=(0.1f+0.4f*Ease(t,0,WhiteHeatStart))*pulse*(1-Ease(t,WhiteHeatStart,16f));
    }
    if(whiteJet!=null)
    {
        if(t>=WhiteHeatStart&&!whiteJet.isPlaying&&whiteJet.clip!=null)
            whiteJet.Play();
        // The jet starts at 14 s, reaches 0.8 by 14.5 s and fades from 45 s to 47.8 s.
        whiteJet.volume=0.8f*Ease(t,WhiteHeatStart,14.5f)*(1-Ease(t,WhiteHeatEnd,WhiteHeatDuration-3.2f));
    }
}
private void StopWhiteHeatAudio()
{
    if(whiteBreath!=null)
        whiteBreath.Stop();
    if(whiteJet!=null)
        whiteJet.Stop();
}
private void CancelWhiteHeat()
{
    // Counters are left alone, so a cancelled beam can trigger again.
    AbortDorsalCharge();
    WhiteHeating=false;
    StopWhiteHeatAudio();
    if(whiteVfx!=null)
    {
        Destroy(whiteVfx.gameObject);
        whiteVfx=null;
    }
}
private static void ApplyWhiteHeatPose(Transform root,Dictionary<string,Transform> bones,Dictionary<Transform,Pose> rest,float t,
    float yaw,float pitch)
{
    // The head's forward in its own space, recorded before posing, lets the final correction turn
    // the posed head onto the aim.
    Vector3 headForward=bones["Head"].InverseTransformDirection(root.forward);
    float enter=Ease(t,0,4f);
    // The aiming weight rises from 6 s to 14 s and falls from 46 s to 51 s, and it
    // scales both the yaw/pitch tracking and the final head correction.
    float aimWeight=Ease(t,WhiteHeatWarmup,WhiteHeatStart)*(1-Ease(t,46f,WhiteHeatDuration));
    // heatTrim fades every non-aim motion out over 46-51 s.
    float heatTrim=1-Ease(t,46f,WhiteHeatDuration);
    float charge=Mathf.Sin(t*2.1f)*(0.8f+0.4f*Ease(t,0,WhiteHeatStart))*heatTrim;
    RotateFromRest(bones["Spine"],rest,root.right,(3.5f*enter+0.55f*charge)*heatTrim+pitch*0.26f*aimWeight);
    RotateFromRest(bones["Chest"],rest,root.right,(2.2f*enter+0.7f*charge)*heatTrim+pitch*0.22f*aimWeight);
    RotateFromRest(bones["Neck"],rest,root.right,(-7*Ease(t,1f,7f)+0.5f*charge)*heatTrim+pitch*0.27f*aimWeight);
    RotateFromRest(bones["Head"],rest,root.right,-5*Ease(t,2f,8f)*heatTrim+pitch*0.25f*aimWeight);
    TwistInWorld(bones["Chest"],root.up,yaw*0.3f*aimWeight);
    TwistInWorld(bones["Neck"],root.up,yaw*0.35f*aimWeight);
    TwistInWorld(bones["Head"],root.up,yaw*0.35f*aimWeight);
    RotateFromRest(bones["Jaw"],rest,bones["Head"].right,(12f*Ease(t,0.8f,6f)+18f*Ease(t,6f,WhiteHeatStart))*heatTrim);
    foreach(string side in new[]{".L",".R"})
    {
        float outward=side==".L"?-1:1;
        RotateFromRest(bones["UpperArm"+side],rest,root.forward,outward*-7f*enter*heatTrim);
        RotateFromRest(bones["Forearm"+side],rest,root.right,-3f*enter*heatTrim);
    }
    // The head is finally turned from its posed forward toward the yaw and pitch aim by aimWeight,
    // so the beam direction follows the aim.
    var desired=Quaternion.AngleAxis(yaw,root.up)*Quaternion.AngleAxis(pitch,root.right)*root.forward;
    var corrected=Quaternion.FromToRotation(bones["Head"].TransformDirection(headForward),desired);
    bones["Head"].rotation=Quaternion.Slerp(Quaternion.identity,corrected,aimWeight)*bones["Head"].rotation;
}
private static void FitWhiteHeatSample(Transform root,Dictionary<string,Transform> bones,Dictionary<Transform,Pose> rest,int i)
{
    // Seven times by nine yaw and pitch aims give the 63 samples.
    float[] time={3,6,11,15,28,44,47};
    float yaw=(i%3-1)*35f,pitch=i/3%3==0?-24:i/3%3==1?22:62;
    ApplyWhiteHeatPose(root,bones,rest,time[i/9],yaw,pitch);
}
public bool WhiteHeatProtected=>WhiteHeating&&Battle&&Alive(Unit)&&WhiteHeatTime<WhiteHeatEmissionEnd;
public int WhiteHeatPulseCount{get;private set;}
public int WhiteHeatDamageEvents{get;private set;}
public int WhiteHeatCoreKills{get;private set;}
public float LastWhiteHeatDamage{get;private set;}
/// <summary>
/// Example: a contact 14 from the beam's axis gets 1 - 5·0.1 = 0.5.
/// </summary>
public static float WhiteHeatDamageFactor(float radius)=>Mathf.Clamp01(1-Mathf.Max(0,radius-WhiteHeatCoreRadius)*0.1f);
private static bool WhiteHeatWorldObstacle(Collider collider)=>collider!=null&&!collider.isTrigger&&collider.GetComponentInParent<Unit>()==null&&collider.GetComponentInParent<TeamHolder>()==null;
/// <summary>
/// The nearest world obstacle beyond 0.1 ends the beam; with none, it reaches the full range.
/// </summary>
private void ResolveWhiteHeatPath(){WhiteHeatDistance=WhiteHeatRange;WhiteHeatHasHit=false;foreach(var hit in Physics.RaycastAll(WhiteHeatMouth,WhiteHeatDirection,WhiteHeatRange,~0,QueryTriggerInteraction.Collide)){if(hit.distance<0.1f||!WhiteHeatWorldObstacle(hit.collider)||hit.distance>=WhiteHeatDistance)continue;WhiteHeatDistance=hit.distance;WhiteHeatHit=hit.point;WhiteHeatHasHit=true;}if(!WhiteHeatHasHit)WhiteHeatHit=WhiteHeatMouth+WhiteHeatDirection*WhiteHeatDistance;}
private void UpdateWhiteHeatDamage()
{
    if(WhiteHeatTime<WhiteHeatStart){whiteDamageClock=0;return;}
    if(WhiteHeatTime>=WhiteHeatEmissionEnd)return;
    // dt is clipped so the damage clock starts exactly at 14 s.
    float dt=Mathf.Min(Time.fixedDeltaTime,Mathf.Max(0,WhiteHeatTime-WhiteHeatStart));
    whiteDamageClock+=dt;
    while(whiteDamageClock>=WhiteHeatTickSeconds-1e-6f)
    {
        whiteDamageClock-=WhiteHeatTickSeconds;
        WhiteHeatPulseCount++;
        // The damaging length grows 350 units per second: at 14.5 s it reaches 175, or the
        // obstacle if nearer.
        float length=Mathf.Min(WhiteHeatDistance,Mathf.Max(0,WhiteHeatTime-WhiteHeatStart)*350f);
        PulseWhiteHeatDamage(WhiteHeatMouth,WhiteHeatDirection,length);
    }
}
private readonly Dictionary<Unit,WhiteContact>whiteContacts=new();
private sealed class WhiteContact{public Vector3 Point;public float Radius;}
private bool WhiteHeatVisible(Vector3 from,Vector3 point)
{
    var delta=point-from;float distance=delta.magnitude;
    if(distance<0.05f)return true;
    // Hits within 0.06 of the point do not block it.
    foreach(var hit in Physics.RaycastAll(from,delta/distance,distance,~0,QueryTriggerInteraction.Collide)){if(hit.distance<distance-0.06f&&WhiteHeatWorldObstacle(hit.collider))return false;}
    return true;
}
private void PulseWhiteHeatDamage(Vector3 origin,Vector3 direction,float length)
{
    if(length<=0.01f||!Battle||!Alive(Unit))return;
    direction.Normalize();
    Physics.SyncTransforms();whiteContacts.Clear();LastWhiteHeatDamage=0;
    // The capsule radius is the outer radius, where the damage factor reaches 0.
    foreach(var collider in Physics.OverlapCapsule(origin,origin+direction*length,WhiteHeatOuterRadius,~0,QueryTriggerInteraction.Collide))
    {
        var target=collider.GetComponentInParent<Unit>();
        if(target==Unit||!Alive(target)||target.Team==Unit.Team)continue;
        var bounds=collider.bounds;
        float center=Vector3.Dot(bounds.center-origin,direction);
        // The collider's bounds are projected onto the beam to skip colliders wholly before the
        // mouth or past the length.
        float extent=Vector3.Dot(new Vector3(Mathf.Abs(direction.x),Mathf.Abs(direction.y),Mathf.Abs(direction.z)),bounds.extents);
        if(center+extent<=0||center-extent>=length)continue;
        // Find the actual nearest segment/collider contact.
        float lo=Mathf.Max(0,center-extent),hi=Mathf.Min(length,center+extent);
        // Ternary search for the beam point nearest the collider; each pass keeps two thirds, so
        // 12 passes shrink the interval to about 0.8%.
        for(int refine=0;refine<12;refine++)
        {
            float leftDistance=lo+(hi-lo)/3f,rightDistance=hi-(hi-lo)/3f;
            Vector3 left=origin+direction*leftDistance,right=origin+direction*rightDistance;
            float leftError=(collider.ClosestPoint(left)-left).sqrMagnitude,rightError=(collider.ClosestPoint(right)-right).sqrMagnitude;
            if(leftError<rightError)hi=rightDistance;else lo=leftDistance;
        }
        Vector3 segment=origin+direction*((lo+hi)*0.5f);
        Vector3 point=collider.ClosestPoint(segment);
        float segmentDistance=Vector3.Dot(point-origin,direction);
        if(segmentDistance<0||segmentDistance>length)continue;
        float radius=Vector3.Distance(point,origin+direction*segmentDistance);
        if(WhiteHeatDamageFactor(radius)<=1e-6f)continue;
        // Each unit keeps only its contact closest to the axis.
        if(whiteContacts.TryGetValue(target,out var currentContact)&&currentContact.Radius<=radius)continue;
        if(!WhiteHeatVisible(origin,point))continue;
        whiteContacts[target]=new WhiteContact{Point=point,Radius=radius};
    }
    foreach(var entry in whiteContacts)
    {
        var target=entry.Key;if(!Alive(target))continue;
        var contact=entry.Value;
        // Damage is 7000 at full factor, piercing.
        float damage=7000*WhiteHeatDamageFactor(contact.Radius);
        float before=target.data.health;
        var centerPoint=target.data.torso!=null?target.data.torso.position:AirTargets.Position(target);
        float heatRadius=Mathf.Clamp(StandingHeight(target)*0.35f,0.8f,6);
        target.data.healthHandler.TakeDamage(damage,direction,Unit,DamageType.Piercing);
        // Dealt is the health drop; a unit is skipped when none was dealt.
        float dealt=target!=null&&target.data!=null?Mathf.Max(0,before-target.data.health):before;
        if(dealt<=0)continue;
        LastWhiteHeatDamage+=dealt;WhiteHeatDamageEvents++;
        if(whiteVfx!=null)whiteVfx.TargetHeatFeedback(target,contact.Point);
        bool killed=!Alive(target);
        // A kill within the core radius counts as a core kill and spawns the steam death effect.
        if(killed&&contact.Radius<=WhiteHeatCoreRadius+0.0001f)
        {
            WhiteHeatCoreKills++;
            WhiteHeatSteamDeath.Spawn(centerPoint,heatRadius);
        }
    }
}}
}
