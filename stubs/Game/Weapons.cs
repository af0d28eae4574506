// Stand-in for the game: weapons, projectiles and collision damage.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

public class WeaponHandler : MonoBehaviour
{
    public Weapon rightWeapon, leftWeapon;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack(Vector3 direction, Rigidbody target, Vector3 point)
    {
        if (rightWeapon != null) rightWeapon.Attack(direction, target, point);
        if (leftWeapon != null) leftWeapon.Attack(direction, target, point);
    }
}

public abstract class Weapon : MonoBehaviour
{
    public float damage = 30f, reach = 1.5f, cooldown = 1f;
    public DamageType damageType = DamageType.Blunt;
    public abstract void Attack(Vector3 direction, Rigidbody target, Vector3 point);
    protected Unit Owner => GetComponentInParent<Unit>();
    // The Damagable of the nearest other unit's collider at the point, else the target body's own.
    protected Damagable Struck(Vector3 point, Rigidbody target)
    {
        var owner = Owner; Damagable best = null; float nearest = float.MaxValue;
        foreach (var c in Physics.OverlapSphere(point, .25f, ~0, QueryTriggerInteraction.Ignore))
        {
            var d = c.GetComponentInParent<Damagable>();
            if (d == null || c.GetComponentInParent<Unit>() == owner) continue;
            float distance = Vector3.Distance(c.ClosestPoint(point), point);
            if (distance < nearest) { nearest = distance; best = d; }
        }
        return best != null ? best : target != null ? target.GetComponentInParent<Damagable>() : null;
    }
}

public class MeleeWeapon : Weapon
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Attack(Vector3 direction, Rigidbody target, Vector3 point)
    {
        var struck = Struck(point, target);
        if (struck != null) struck.TakeDamage(damage, direction, Owner, damageType);
    }
}

// A hitscan: the first unit collider on the line to the point takes the damage.
public class RangeWeapon : Weapon
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Attack(Vector3 direction, Rigidbody target, Vector3 point)
    {
        var owner = Owner; var from = transform.position; var line = point - from;
        Damagable struck = null; float nearest = float.MaxValue;
        foreach (var hit in Physics.RaycastAll(from, line, line.magnitude + .1f, ~0, QueryTriggerInteraction.Ignore))
        {
            var d = hit.collider.GetComponentInParent<Damagable>();
            if (d != null && hit.collider.GetComponentInParent<Unit>() != owner && hit.distance < nearest) { nearest = hit.distance; struck = d; }
        }
        if (struck == null) struck = Struck(point, target);
        if (struck != null) struck.TakeDamage(damage, line.normalized, owner, DamageType.Piercing);
    }
}

public class RangeWeaponWindUp : MonoBehaviour
{
    public float windUp = .5f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fire() { var weapon = GetComponent<RangeWeapon>(); if (weapon != null) weapon.Attack(transform.forward, null, transform.position + transform.forward * weapon.reach); }
}

public class PlayerWeaponHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSwing() { var handler = GetComponent<WeaponHandler>(); if (handler != null) handler.Attack(transform.forward, null, transform.position + transform.forward); }
}

public class FpsRangeWeaponHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot() { var weapon = GetComponentInChildren<RangeWeapon>(); if (weapon != null) weapon.Attack(transform.forward, null, transform.position + transform.forward * weapon.reach); }
}

// Deals damage when its colliders come into contact with another body (once per contact).
public class CollisionWeapon : MonoBehaviour
{
    public float damage = 50f;
    public bool staticDamageValue;
    List<Action<Collision, float>> m_actions;
    HashSet<UnityEngine.Object> m_touching;
    public void AddCollisionAction(Action<Collision, float> action) => (m_actions ??= new List<Action<Collision, float>>()).Add(action);
    void FixedUpdate()
    {
        var owner = GetComponentInParent<Unit>(); var body = GetComponentInParent<Rigidbody>();
        var mine = new List<Collider>(GetComponentsInChildren<Collider>());
        var now = new HashSet<UnityEngine.Object>();
        foreach (var c in mine)
        {
            if (!c.enabled || c.isTrigger) continue;
            var b = c.bounds;
            foreach (var other in Physics.OverlapBox(b.center, b.extents + Vector3.one * .02f, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
            {
                if (mine.Contains(other) || (owner != null && other.GetComponentInParent<Unit>() == owner)) continue;
                var q = other.ClosestPoint(b.center);
                if (Vector3.Distance(c.ClosestPoint(q), q) > .02f) continue;
                UnityEngine.Object key = other.attachedRigidbody != null ? other.attachedRigidbody : other;
                if (!now.Add(key) || (m_touching != null && m_touching.Contains(key))) continue;
                var relative = (body != null ? body.velocity : Vector3.zero) - (other.attachedRigidbody != null ? other.attachedRigidbody.velocity : Vector3.zero);
                float impulse = relative.magnitude * (body != null ? body.mass : 1f);
                var collision = new Collision { collider = other, impulse = relative * (body != null ? body.mass : 1f), relativeVelocity = relative };
                if (m_actions != null) foreach (var action in m_actions.ToArray()) action(collision, impulse);
                var struck = other.GetComponentInParent<Damagable>();
                if (struck != null) struck.TakeDamage(staticDamageValue ? damage : damage * relative.magnitude * .1f, relative.normalized, owner, DamageType.Blunt);
            }
        }
        m_touching = now;
    }
}

public class ProjectileHit : MonoBehaviour
{
    public float damage = 50f;
    public int allowedHits = 1;
    public Collider[] ignoredColliders;
    public GameObject[] objectsToSpawnOnHit;
    public void Hit(RaycastHit hit, float multiplier = 1f)
    {
        if (allowedHits <= 0 || hit.collider == null) return;
        allowedHits--;
        var holder = GetComponent<TeamHolder>();
        var owner = holder != null && holder.spawner != null ? holder.spawner.GetComponentInParent<Unit>() : null;
        var struck = hit.collider.GetComponentInParent<Damagable>();
        if (struck != null) struck.TakeDamage(damage * multiplier, transform.forward, owner, DamageType.Piercing);
    }
}
