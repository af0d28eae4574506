using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BraneVio.ValdaLor;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

/// <summary>Scenarios that need a hand inside the process: each boots as the example host does,
/// sets up what its test needs, plays commands and prints what it read.</summary>
public static partial class Scenarios
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    static Dictionary<DatabaseID, UnitBlueprint> Table()
    {
        var content = DM.ContentDatabase.Instance().LandfallContentDatabase;
        return (Dictionary<DatabaseID, UnitBlueprint>)content.GetType().GetField("m_unitBlueprints", Any).GetValue(content);
    }

    static List<UnitBlueprint> Units()
    {
        var database = LandfallUnitDatabase.GetDatabase();
        return (List<UnitBlueprint>)database.GetType().GetField("Units", Any).GetValue(database);
    }

    static void Boot() { Host.BootGame(); Host.LoadPlugin(); }

    static void Print(string line) => Console.WriteLine(line);

    /// <summary>Runs commands as the example host reads them.</summary>
    static void Play(params string[] lines) { foreach (var line in lines) Host.Execute(line); }

    static ShodaiCreature Creature() => UnityEngine.Object.FindObjectsOfType<ShodaiCreature>().FirstOrDefault();

    static Unit Spawn(string name, Team team, float x, float z) => GameBoot.Spawn(name, team, new Vector3(x, 0f, z));

    // Job 1: where the registered unit stands in the game's databases, and the patches.
    public static int Registered(string[] args)
    {
        Boot();
        var entry = Table()[new DatabaseID(54195411)];
        Print($"TABLE name={entry.Name} size={entry.sizeMultiplier} guid={(entry.Entity.GUID == new DatabaseID(54195411))}");
        Print($"LISTED {Units().Count(u => u == entry)}");
        foreach (var method in Harmony.GetAllPatchedMethods()) Print("PATCHED " + method.DeclaringType.Name + "." + method.Name);
        return 0;
    }

    // Job 1: a roster that already holds the fixed id refuses the registration.
    public static int Collision(string[] args)
    {
        Host.BootGame();
        var taken = Units().First(u => u.Name == "UNIT_WOBBLER");
        Table()[new DatabaseID(54195411)] = taken;
        int before = Units().Count;
        Host.LoadPlugin();
        Print($"KEPT {Table()[new DatabaseID(54195411)].Name} units={Units().Count - before}");
        return 0;
    }

    /// <summary>Gives a unit the health to outlast what the scenario needs of it.</summary>
    static Unit Tough(Unit unit, float health) { unit.data.health = unit.data.maxHealth = health; return unit; }

    static void Frames(float seconds, Action each)
    {
        float end = Time.time + seconds;
        while (Time.time < end && !EngineLoop.QuitRequested) { EngineLoop.Frame(); each(); }
    }

    // Jobs 5 and 10 rules: who the roar silences, and when.
    public static int Silence(string[] args)
    {
        Boot();
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60", "run 1");
        var enemy = Tough(Spawn("UNIT_SECRET_TREEGIANT", Team.Blue, 80, 80), 1e6f);
        var ally = Tough(Spawn("UNIT_SECRET_TREEGIANT", Team.Red, -80, 80), 1e6f);
        var target = Tough(Spawn("UNIT_SECRET_TREEGIANT", Team.Red, 80, -80), 1e6f);
        var foe = Tough(Spawn("UNIT_SECRET_TREEGIANT", Team.Blue, -80, -80), 1e6f);
        void Hit(string when)
        {
            float a = target.data.health, b = foe.data.health;
            target.data.healthHandler.TakeDamage(100f, Vector3.forward, enemy);
            foe.data.healthHandler.TakeDamage(100f, Vector3.forward, ally);
            Print($"{when} enemyHit={a - target.data.health} allyHit={b - foe.data.health} roaring={Creature().Roaring}");
        }
        Hit("PLACEMENT");
        Play("battle", "run 3");
        Hit("ROAR");
        Play("run 12");
        Hit("AFTER");
        return 0;
    }

    // Job 6 rules: one foot hit per contact (leaving and coming back is a new contact), and only
    // units shorter than the Ice Giant; all while the creature stands roaring.
    public static int Feet(string[] args)
    {
        Boot();
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 0", "run 1");
        var creature = Creature();
        Unit Pinned(string name, float x, float scale)
        {
            var unit = Tough(Spawn(name, Team.Blue, x, 200), 1e6f);
            unit.transform.localScale *= scale;
            foreach (var rig in unit.GetComponentsInChildren<Rigidbody>()) rig.isKinematic = true;
            unit.FreezeBody();
            return unit;
        }
        var low = Pinned("UNIT_TRIBAL_CLUB", 200, 1f);
        var equal = Pinned("UNIT_SECRET_ICEGIANT", 220, 1f);
        var shorter = Pinned("UNIT_SECRET_ICEGIANT", 240, .97f);
        Play("battle", "run 1");
        void Put(Unit unit, string foot)
        {
            var box = creature.Parts.First(p => p.Name == foot).Box.bounds;
            unit.transform.position = new Vector3(box.center.x, 0f, box.center.z);
        }
        void Away(Unit unit) => unit.transform.position = new Vector3(unit.transform.position.x + 100f, 0f, 200f);
        Put(low, "Foot.L"); Put(equal, "Foot.R");
        Play("run 3");
        Away(low); Away(equal);
        Play("run 1");
        Put(low, "Foot.L"); Put(shorter, "Foot.R");
        Play("run 3");
        Print($"ROARING {creature.Roaring}");
        return 0;
    }

    /// <summary>Prints every change of health that a TakeDamage call makes:
    /// DAMAGE name team amount type.</summary>
    static void WatchDamage() =>
        new Harmony("tests.watch").Patch(AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.TakeDamage)),
            prefix: new HarmonyMethod(typeof(Scenarios), nameof(Before)) { priority = Priority.Last },
            postfix: new HarmonyMethod(typeof(Scenarios), nameof(After)));
    static void Before(HealthHandler __instance, out float __state) => __state = __instance.GetComponent<Unit>().data.health;
    static void After(HealthHandler __instance, float __state, DamageType __3)
    {
        var unit = __instance.GetComponent<Unit>();
        if (unit.data.health != __state) Print($"DAMAGE {unit.unitBlueprint.Name} {unit.Team} {__state - unit.data.health} {__3} t={Time.time:F2}");
    }

    // Job 7: the attack cycle against a blocker, and the seismic wave.
    public static int Attacks(string[] args)
    {
        Boot();
        WatchDamage();
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60");
        Tough(Spawn("UNIT_SECRET_TREEGIANT", Team.Blue, 0, -20), 1e7f);
        Play("run 1", "battle");
        var creature = Creature();
        int stomps = 0, tails = 0, bites = 0;
        var order = new List<string>();
        Frames(56f, () =>
        {
            if (creature.StompCount > stomps) { stomps = creature.StompCount; order.Add("stomp"); }
            if (creature.TailSweepCount > tails) { tails = creature.TailSweepCount; order.Add("tail"); }
            if (creature.BiteCount > bites) { bites = creature.BiteCount; order.Add("bite"); }
        });
        Print("ORDER " + string.Join(",", order));
        Print($"LAST stomp={creature.LastStompDamage} tail={creature.LastTailDamage} bite={creature.LastBiteDamage} roars={creature.RoarCount}");
        return 0;
    }
}
