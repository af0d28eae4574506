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
public static class Scenarios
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
}
