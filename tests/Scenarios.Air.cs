using System.Linq;
using BraneVio.ValdaLor;
using Landfall.TABS;
using UnityEngine;

public static partial class Scenarios
{
    const string Valkyrie = "UNIT_VIKING_VALKYRIE";

    /// <summary>A tough Valkyrie held by the plugin's own pin at a point in the creature's frame.</summary>
    static Unit PinnedFlyer(Team team, Vector3 at)
    {
        var flyer = Tough(Spawn(Valkyrie, team, 300, 300), 1e6f);
        flyer.gameObject.AddComponent<AirTargetPin>().Shift(at - AirTargets.Position(flyer));
        return flyer;
    }

    static string Flight(Unit u) =>
        $"grip={u.GetComponent<KaijuAirGrip>() != null} wings={u.GetComponent<Wings>().enabled} kinematic={u.data.mainRig.isKinematic} h={AirTargets.Position(u).y:F1}";

    // Job 8: a flyer pinned in front of the chest after the roar takes two claw strokes; the air
    // attacks go on until the fifth starts white heat.
    public static int AirClaws(string[] args)
    {
        Boot();
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60", "run 1");
        var flyer = PinnedFlyer(Team.Blue, Creature().Visual.transform.TransformPoint(new Vector3(0, 5, 1.2f)));
        Play("battle", "run 12.5");
        float before = flyer.data.health;
        Play("run 6.5");
        Print($"CLAWED loss={before - flyer.data.health} claws={Creature().AirClawCount}");
        Play("run 30");
        return 0;
    }

    // Job 8: a flyer 99 ahead is chased, caught and thrown; the grip lets go 2.2 s after the
    // throw, or at once when the captor dies ("captor").
    public static int AirRelease(string[] args)
    {
        Boot();
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60", "run 1");
        var flyer = Tough(Spawn(Valkyrie, Team.Blue, 99, -60), 1e6f);
        Play("battle");
        var c = Creature();
        float ratio = 0, end = Time.time + 40f;
        KaijuAirGrip grip = null;
        while ((grip = flyer.GetComponent<KaijuAirGrip>()) == null && Time.time < end) { EngineLoop.Frame(); ratio = Mathf.Max(ratio, c.CurrentSpeed / c.BaseChaseSpeed); }
        Print($"CHASE ratio={ratio:F2}");
        Play("run 0.5");
        Print($"HELD {grip != null && grip.IsHeld} " + Flight(flyer));
        if (args.Contains("captor"))
        {
            c.Unit.data.healthHandler.TakeDamage(1e9f, Vector3.zero);
            Frames(0.1f, () => { });
            Print($"CAPTOR dead={c.Unit.data.Dead} " + Flight(flyer));
            return 0;
        }
        float thrown = -1, released = -1, moved = 0;
        Vector3 at = default;
        Frames(12f, () =>
        {
            if (thrown < 0 && grip != null && grip.IsThrown) thrown = Time.time;
            if (thrown >= 0 && released < 0 && flyer.GetComponent<KaijuAirGrip>() == null) { released = Time.time; at = AirTargets.Position(flyer); Print($"RELEASED after={released - thrown:F1} " + Flight(flyer)); }
            if (released >= 0 && Time.time < released + 3) moved = Mathf.Max(moved, Vector3.Distance(at, AirTargets.Position(flyer)));
        });
        // Flying on from where it was let go, at its own speed.
        Print($"MOVED {moved:F1} in 3 s");
        return 0;
    }

    // Job 8 rules: which enemy the creature takes; a flyer within 100 wins over a nearer ground
    // enemy, and one held below 10 counts as ground.
    public static int AirPriority(string[] args)
    {
        Boot();
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60", "run 1");
        var c = Creature();
        Vector3 body = c.Body.position, ahead = c.Visual.transform.forward;
        var ground = Tough(Spawn("UNIT_WOBBLER", Team.Blue, body.x + ahead.x * 60, body.z + ahead.z * 60), 1e6f);
        ground.FreezeBody();
        var flyer = PinnedFlyer(Team.Blue, body + ahead * 150 + Vector3.up * 20);
        var pin = flyer.GetComponent<AirTargetPin>();
        Play("battle", "run 1");
        var field = typeof(ShodaiCreature).GetField("enemy", Any);
        void Case(string name, float distance, float height)
        {
            float rise = height - body.y;
            pin.Shift(body + ahead * Mathf.Sqrt(distance * distance - rise * rise) + Vector3.up * rise - AirTargets.Position(flyer));
            Play("run 0.5");
            Print($"TARGET {name} {((Unit)field.GetValue(c)).unitBlueprint.Name} air={c.AirPursuitTarget != null}");
        }
        Case("near", 99.5f, 15f);
        Case("far", 100.5f, 15f);
        Case("low", 40f, 9.5f);
        Case("high", 40f, 10.5f);
        return 0;
    }
}
