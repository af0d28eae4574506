// Stand-in for the game: units, their data, health, rigidbodies, team, battle AI and flight.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.MonoBatch;
using Landfall.TABS;
using UnityEngine;

namespace Landfall.TABS
{
    public class Unit : BatchedMonobehaviour
    {
        public Team Team;
        public DataHandler data;
        public bool dead;
        public UnitBlueprint unitBlueprint;
        public UnitAPI api;
        public Destructible health;
        public UnitAgent agent;
        public Transform getHome;
        public int ContainerState { get; set; }
        [SerializeField] PlacementSquare m_placementSquare;
        public PlacementSquare PlacementSquare => m_placementSquare;
        TeamSystem m_teamSystem;
        object skeletonActionProbe;
        List<Action<Vector3, Rigidbody, Vector3>> m_attackActions;
        List<Renderer> m_showHide;
        internal bool frozen;
        internal void SetSquare(PlacementSquare square) => m_placementSquare = square;

        void OnEnable() { (m_teamSystem ??= TeamSystem.Current)?.Add(this); }
        void OnDisable() { m_teamSystem?.Remove(this); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attack(Vector3 direction, Rigidbody target, Vector3 point)
        {
            if (m_attackActions != null) foreach (var action in m_attackActions.ToArray()) action(direction, target, point);
            var handler = GetComponent<WeaponHandler>();
            if (handler != null) handler.Attack(direction, target, point);
        }
        public void AddAttackAction(Action<Vector3, Rigidbody, Vector3> action) => (m_attackActions ??= new List<Action<Vector3, Rigidbody, Vector3>>()).Add(action);
        public void RemoveAttackAction(Action<Vector3, Rigidbody, Vector3> action) => m_attackActions?.Remove(action);
        public void AddRenderersToShowHide(Renderer[] renderers, bool show) => (m_showHide ??= new List<Renderer>()).AddRange(renderers);
        public void FreezeBody()
        {
            frozen = true;
            foreach (var rig in GetComponentsInChildren<Rigidbody>()) { rig.isKinematic = true; rig.velocity = Vector3.zero; }
        }
    }

    // All living units of both teams, in one list that stays the same object.
    public class TeamSystem
    {
        internal static TeamSystem Current;
        readonly List<Unit> m_units = new List<Unit>();
        public List<Unit> GetAllUnits() => m_units;
        internal void Add(Unit unit) { if (!m_units.Contains(unit)) m_units.Add(unit); }
        internal void Remove(Unit unit) => m_units.Remove(unit);
    }

    // The unit's brain: in battle it walks to the nearest living enemy and attacks within its weapon's reach.
    public class UnitAPI : MonoBehaviour
    {
        Unit unit;
        float cooldown;
        public void SetActive(bool active) => enabled = active;
        void FixedUpdate()
        {
            unit ??= GetComponent<Unit>();
            if (unit.dead || unit.data.Dead || !GameBoot.InBattle) return;
            var handler = GetComponent<WeaponHandler>();
            var weapon = handler == null ? null : handler.rightWeapon != null ? handler.rightWeapon : handler.leftWeapon;
            if (weapon == null) return;
            cooldown -= Time.fixedDeltaTime;
            var from = unit.data.mainRig != null ? unit.data.mainRig.position : transform.position;
            Collider best = null; Vector3 point = default; float distance = float.MaxValue;
            foreach (var other in TeamSystem.Current.GetAllUnits())
            {
                if (other == null || other == unit || other.Team == unit.Team || other.dead || other.data.Dead || !other.isActiveAndEnabled) continue;
                foreach (var c in other.GetComponentsInChildren<Collider>())
                {
                    if (!c.enabled || c.isTrigger || c.gameObject.layer == 23 || c.gameObject.layer == 24) continue;
                    var p = c.ClosestPoint(from); float d = Vector3.Distance(p, from);
                    if (d < distance) { distance = d; best = c; point = p; }
                }
            }
            if (best == null) return;
            float reach = weapon.reach * transform.lossyScale.y;
            var flat = Vector3.ProjectOnPlane(point - from, Vector3.up);
            if (distance <= reach)
            {
                if (cooldown > 0) return;
                cooldown = weapon.cooldown;
                unit.Attack((point - from).normalized, best.attachedRigidbody, point);
            }
            else if (!unit.frozen && flat.sqrMagnitude > 1e-6f)
            {
                float step = Mathf.Min(unit.data.maxSpeed * (unit.unitBlueprint != null ? unit.unitBlueprint.movementSpeedMuiltiplier : 1f) * Time.fixedDeltaTime, distance - reach * .9f);
                // Turns about the body, so a body thrown away from its root is not swung round it.
                var turn = Quaternion.LookRotation(flat) * Quaternion.Inverse(transform.rotation);
                transform.SetPositionAndRotation(from + turn * (transform.position - from) + flat.normalized * step, turn * transform.rotation);
                unit.data.currentVelocity = flat.normalized * (step / Time.fixedDeltaTime);
            }
        }
    }

    public class UnitAgent : MonoBehaviour
    {
        public Vector3 position
        {
            get { var u = GetComponent<Unit>(); return u.data.mainRig != null ? u.data.mainRig.position : transform.position; }
            set => transform.position += value - position;
        }
    }

    [Serializable]
    public class PlacementSquare
    {
        public Vector3 Offset;
        public Vector3 Size;
    }
}

public class DataHandler : BatchedMonobehaviour
{
    public float health = 100f, maxHealth = 100f;
    bool m_dead;
    public bool Dead { get => m_dead; set => m_dead = value; }
    public Rigidbody mainRig, hip;
    public Transform torso, head, footLeft, footRight, leftHand, rightHand;
    public HealthHandler healthHandler;
    public float immunityForSeconds, lifeTime;
    public bool setMainRigKinematic;
    public Vector3 currentVelocity, groundPosition;
    public bool isGrounded = true, takeFallDamage = true, canFall = true, canSetSpeed = true, isPanicked;
    public float maxSpeed = 3f, panicTimer, terrorOfOtherUnits;
    public List<string> tags;
    public ChallengeComponent challengeComponent;
    void Awake() { tags = tags == null ? new List<string>() : new List<string>(tags); }
    void Update()
    {
        lifeTime += Time.deltaTime;
        immunityForSeconds = Mathf.Max(0f, immunityForSeconds - Time.deltaTime);
    }
}

public abstract class Damagable : MonoBehaviour
{
    public abstract void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = DamageType.Default);
}

public abstract class Destructible : Damagable
{
    [SerializeField] protected Unit m_unit;
    protected Unit lastAttacker;
    public float health { get => m_unit.data.health; set => m_unit.data.health = value; }
    public void ClearLastAttacker() => lastAttacker = null;
    public void ResetHealth() { m_unit.data.health = m_unit.data.maxHealth; m_unit.dead = m_unit.data.Dead = false; }
    public void MakeDestroyed() { Die(); Destroy(m_unit.gameObject); }
    internal void Bind(Unit unit) => m_unit = unit;
    // Death: the unit and its data are marked dead and the body's ragdoll parts go limp.
    protected void Die()
    {
        if (m_unit.dead && m_unit.data.Dead) return;
        m_unit.dead = m_unit.data.Dead = true;
        foreach (var part in m_unit.GetComponentsInChildren<RagdollPart>())
        {
            var rig = part.GetComponent<Rigidbody>();
            if (rig != null) { rig.isKinematic = false; rig.useGravity = true; }
        }
    }
}

public class HealthHandler : Destructible
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = DamageType.Default)
    {
        if (m_unit == null || m_unit.dead) return;
        m_unit.data.health -= damage;
        if (damager != null) lastAttacker = damager;
        if (m_unit.data.health <= 0f) Die();
    }
    void Update() { if (!m_unit.dead && m_unit.data.health <= 0f) Die(); }
}

public class TeamHolder : MonoBehaviour
{
    public Team team;
    public GameObject spawner;
    public Rigidbody target;
    public bool getRootTeamOnAwake = true, setTeamcolors = true;
}

public class RigidbodyHolder : BatchedMonobehaviour
{
    Rigidbody[] allRigs;
    Vector2[] allDrags;
    Collider[] allColliders;
    PhysicMaterial[] allPhysicMats;
    public float massMultiplier = 1f;
    public Vector2[] defaultDrags;
    public Rigidbody[] AllRigs => allRigs;
    internal void Init(Rigidbody[] rigs, Collider[] colliders)
    {
        allRigs = rigs; allColliders = colliders;
        allDrags = defaultDrags = Array.ConvertAll(rigs, r => new Vector2(r.drag, r.angularDrag));
        allPhysicMats = Array.ConvertAll(colliders, c => c.sharedMaterial);
    }
}

public class RagdollPart : MonoBehaviour { public bool followCollider = true; }
public class RagdollRider : MonoBehaviour { }

// Flight: while its unit lives, lifts the body so it stays at least 10 above the ground below.
public class Flying : MonoBehaviour
{
    public float groundOffset = 12f;
    float agentHeightScale = 1f;
    void FixedUpdate()
    {
        var unit = GetComponentInParent<Unit>();
        if (unit == null || unit.dead || unit.data.Dead || unit.data.mainRig == null) return;
        var body = unit.data.mainRig.position;
        if (!GameBoot.GroundBelow(body, out float ground)) return;
        float lift = ground + Mathf.Max(10f, groundOffset * agentHeightScale) - body.y;
        if (lift <= 0f) return;
        var holder = unit.GetComponent<RigidbodyHolder>();
        foreach (var rig in holder != null && holder.AllRigs != null ? holder.AllRigs : unit.GetComponentsInChildren<Rigidbody>())
            if (rig != null) rig.position += Vector3.up * lift;
    }
}
public class Wings : Flying { }
public class Fly : Flying { }
public class BalloonBackPack : Flying { }

public class StatusComponent : MonoBehaviour
{
    public int hitMemory;
    float amount;
    public void AddStatus(float value) => amount += value;
    public float GetStatusAmount(int memory) => amount;
}

public class ChallengeComponent : MonoBehaviour
{
    public ChallengeSetting currentSetting = ChallengeSetting.Opponent;
    public Unit challenger;
    public void ForceChallenge(Unit unit, Unit opponent, int setting) { challenger = opponent; currentSetting = ChallengeSetting.Opponent; }
}

public class LegacyBossBatteryBase : MonoBehaviour { public float BaseRange = 10f; }
public class Battery : LegacyBossBatteryBase { public float range = 10f; }

public class WaterSubmerge : MonoBehaviour
{
    public int depth, drag, strength;
    public void Setup(int depth, int drag, int strength) { this.depth = depth; this.drag = drag; this.strength = strength; }
}
