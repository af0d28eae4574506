/*
 * Boots the game with the plugin, spawns the creature with text commands, then reads its state
 * directly and prints tagged lines for each ground-battle check. Each scenario follows the same
 * order: boot, spawn and run a second, fetch the creature, add any frozen high-health targets,
 * start the battle, then step frames while a callback samples counters. Field reads private fields
 * by name, and Facing gives the creature's horizontal angle to an enemy. The static shakes counter
 * is filled by a Harmony prefix that the roar scenario installs on screen shake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraneVio.ValdaLor;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

/// <summary>The creature in battle on the ground (jobs 2, 5, 6, 7, 10, 11).</summary>
public static partial class Scenarios
{
    /// <summary>
    /// Looks the field up on the runtime type of target, so fields declared on the concrete class
    /// are found, including non-public ones.
    /// </summary>
    static T Field<T>(object target, string name) => (T)AccessTools.Field(target.GetType(), name).GetValue(target);

    /// <summary>
    /// Both vectors are flattened onto the ground plane, so the creature's height above the enemy
    /// does not count. Vector3.Angle is unsigned, 0 to 180: 0 means facing the enemy and 90 means
    /// it is square to one side, whichever side that is.
    /// </summary>
    static float Facing(ShodaiCreature c, Unit enemy) =>
        Vector3.Angle(Vector3.ProjectOnPlane(c.Visual.transform.forward, Vector3.up), Vector3.ProjectOnPlane(enemy.transform.position - c.Body.position, Vector3.up));

    // Job 2: the spawned unit's own body is hidden and switched off; the creature stands on the ground.
    public static int Ready(string[] args)
    {
        Boot();
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60", "run 1");
        var c = Creature();
        // Counts only the spawned unit's own parts: anything under the visual model, any
        // "Collision_" object and anything on layer 23 or above is excluded.
        bool Native(Component x) => !x.transform.IsChildOf(c.Visual.transform) && !x.name.StartsWith("Collision_") && x.gameObject.layer < 23;
        // The first three counts are expected to be zero for a hidden, switched-off body, and
        // visual is expected to be above zero.
        Print($"NATIVE shown={c.GetComponentsInChildren<Renderer>().Count(r => Native(r) && r.enabled)} loose={c.GetComponentsInChildren<Rigidbody>().Count(r => r != c.Body && !r.isKinematic)} " +
            $"colliders={c.GetComponentsInChildren<Collider>().Count(x => Native(x) && x.enabled)} visual={c.Visual.GetComponentsInChildren<Renderer>().Count(r => r.enabled)}");
        // Standing on the ground means the lowest box bottom matches GroundLevel.
        Print($"GROUND lowest={c.Parts.Min(p => p.Box.bounds.min.y):F2} ground={c.GroundLevel:F2} top={c.Parts.Max(p => p.Box.bounds.max.y):F1}");
        return 0;
    }

    /// <summary>
    /// Never reset, so it counts every screen shake since the patch went in.
    /// </summary>
    static int shakes;
    static void Shake() => shakes++;

    // Job 5: the opening roar's length, pulses (ground, flyer, ally), sound, air wave and shake.
    public static int Roar(string[] args)
    {
        Boot();
        // The prefix returns void, so the real AddForce still runs after each count. The patch
        // goes in before the spawn, so shakes from the whole run are counted.
        new Harmony("tests.shake").Patch(AccessTools.Method(typeof(ScreenShake), nameof(ScreenShake.AddForce)), prefix: new HarmonyMethod(typeof(Scenarios), nameof(Shake)));
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60", "run 1");
        var c = Creature();
        // Health of 1e6 lets damage be read as 1e6 minus health, and freezing keeps each target
        // where it was put, 120 units from the creature's start.
        Unit Far(string name, Team team, float x) { var u = Tough(Spawn(name, team, x, 60), 1e6f); u.FreezeBody(); return u; }
        var ground = Far("UNIT_SECRET_TREEGIANT", Team.Blue, 60); var flyer = Far("UNIT_VIKING_VALKYRIE", Team.Blue, -60); var ally = Far("UNIT_SECRET_TREEGIANT", Team.Red, 0);
        Play("battle");
        float start = Time.time, roared = 0; bool wave = false; string sound = "";
        Frames(14f, () =>
        {
            float t = Time.time - start;
            // Holds the last time Roaring was seen true, so it measures roughly how long the roar
            // lasted after the battle began.
            if (c.Roaring) roared = t;
            // The OR keeps the flag set even if the wave object exists for only a few frames.
            wave |= GameObject.Find("Kaiju_RoarAirWave") != null;
            var audio = Field<AudioSource>(c, "roarAudio");
            // Recorded only on the first playing frame, giving the clip length and the time it
            // started.
            if (audio != null && audio.isPlaying && sound == "") sound = $"{audio.clip.length:F3}s from={t:F1}";
        });
        Print($"ROAR lasted={roared:F1} ground={1e6f - ground.data.health} flyer={1e6f - flyer.data.health} ally={1e6f - ally.data.health} roaring={c.Roaring}");
        // Only whether there were more than ten shakes is printed, not the exact count.
        Print($"EFFECTS sound={sound} wave={wave} shakes={shakes > 10}");
        return 0;
    }

    // Job 6: after the roar it turns to the enemy and walks at 0.288 x scale, a footfall every 5 s.
    public static int Walk(string[] args)
    {
        Boot();
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60", "run 1");
        var c = Creature();
        var enemy = Tough(Spawn("UNIT_SECRET_TREEGIANT", Team.Blue, -60, 60), 1e6f); enemy.FreezeBody();
        // The 12.5 s run lets the roar finish before walking is measured.
        Play("battle", "run 12.5");
        Print($"START facing={Facing(c, enemy):F0}");
        // The baseline of foot-sound events makes the printed count cover only this 30 s window.
        var steps = new List<float>(); var rings = new HashSet<StepRing>(); float speed = 0; int sounds = c.FootSoundEvents;
        Frames(30f, () =>
        {
            // At most one footfall is logged per frame, so two footfalls in one frame are caught
            // up on the next frame with a later time.
            if (c.Footfalls > steps.Count) steps.Add(Time.time);
            // The set counts each ring object once, even though a ring lingers over many frames.
            foreach (var r in UnityEngine.Object.FindObjectsOfType<StepRing>()) rings.Add(r);
            speed = Mathf.Max(speed, c.CurrentSpeed);
        });
        // The expected pace scales with the model: a VisualScale of 10 would print base=2.88.
        Print($"WALK facing={Facing(c, enemy):F0} speed={speed:F2} base={0.288f * ShodaiPlugin.VisualScale:F2} walking={c.Walking}");
        // Pairing each time with the next one gives the gaps, so times 3, 8 and 13 print
        // "5.0,5.0".
        Print($"STEPS n={steps.Count} gaps={string.Join(",", steps.Zip(steps.Skip(1), (a, b) => (b - a).ToString("F1")))} rings={rings.Count} sounds={c.FootSoundEvents - sounds}");
        return 0;
    }

    // Job 7 (the example's battle): two Wobblers ahead of the creature, what the cycle did, then status.
    public static int Wobblers(string[] args)
    {
        Boot();
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -100", "spawn UNIT_TRIBAL_CLUB blue 0 0", "spawn UNIT_TRIBAL_CLUB blue 2 30", "battle", "run 90");
        var c = Creature();
        Print($"CYCLE footfalls={c.Footfalls} stomps={c.StompCount} tails={c.TailSweepCount} roars={c.RoarCount}");
        Play("status");
        return 0;
    }

    // Job 10: hits on every box reach the unit; an enemy that out-damages it leaves a ragdoll that no longer acts.
    public static int Death(string[] args)
    {
        Boot();
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60", "run 1");
        var c = Creature();
        var foe = Spawn("UNIT_SECRET_TREEGIANT", Team.Blue, 0, -20);
        // Each box takes one hit of 1 before the battle, and it counts as reached only if the
        // unit's health fell.
        int reached = c.Parts.Count(p => { float before = c.Unit.data.health; p.Box.GetComponent<Damagable>().TakeDamage(1f, Vector3.forward, foe, DamageType.Blunt); return c.Unit.data.health < before; });
        Print($"RELAY boxes={c.Parts.Count} reached={reached} health={c.Unit.data.health}");
        // Gives the foe's weapons enough damage to kill the creature.
        foreach (var w in foe.GetComponentsInChildren<Weapon>()) w.damage = 3e6f;
        Play("battle");
        Frames(60f, () => { });
        // The action counters are captured after death, so the prints below show only what happens
        // during the following 10 s.
        int steps = c.Footfalls, stomps = c.StompCount; var pelvis = c.DeathBodies.FirstOrDefault();
        Play("run 10");
        Print($"DEAD dead={c.Unit.dead} ragdoll={c.RagdollActive} bodies={c.DeathBodies.Count(b => !b.isKinematic)} status={c.MotionStatus}");
        // The sum of new footfalls and stomps is expected to be 0 for a ragdoll.
        Print($"AFTER acted={c.Footfalls - steps + c.StompCount - stomps} walking={c.Walking} roaring={c.Roaring} boxes={c.Parts.Count(p => p.Box.enabled)}");
        return 0;
    }

    // Job 11: the battle track loops in battle while a live creature exists.
    public static int Music(string[] args)
    {
        Boot();
        // The music object must already exist after Boot, because its source is fetched before any
        // creature is spawned.
        var source = Field<AudioSource>(UnityEngine.Object.FindObjectOfType<ShodaiBattleMusic>(), "source");
        void Show(string when) => Print($"MUSIC {when} playing={source.isPlaying} loop={source.loop} clip={source.clip.length:F1}s");
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60", "run 1");
        Show("placement");
        Play("battle", "run 1");
        Show("battle");
        Play("run 15");
        Show("later");
        var c = Creature();
        // A null attacker and 3e6 damage kill the creature outright, so the last print checks the
        // music once no live creature is left.
        c.Unit.data.healthHandler.TakeDamage(3e6f, Vector3.forward, null, DamageType.Blunt);
        Play("run 1");
        Show("dead");
        return 0;
    }
}
