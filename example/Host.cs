// The example host: boots the game stand-in, loads the plugin as the loader does and plays a
// player's part from commands, one a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UnityEngine;

public static class Host
{
    public const string PluginFile = "BraneVio.ValdaLor.dll";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Boots the game: ground, services, roster.</summary>
    public static void BootGame() { GameBoot.Boot(); }

    /// <summary>Finds the [BepInPlugin] classes of the plugin assembly and adds them to a host
    /// object, as the loader does, then runs the first frames.</summary>
    public static void LoadPlugin()
    {
        string dir = AppContext.BaseDirectory;
        Paths.PluginPath = dir;
        var assembly = Assembly.LoadFrom(Path.Combine(dir, PluginFile));
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        foreach (var type in assembly.GetTypes())
            if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract &&
                type.GetCustomAttribute<BepInPlugin>() != null)
                manager.AddComponent(type);
        EngineLoop.Run(1f);
    }

    public static void Execute(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        switch (words[0])
        {
            case "spawn":
                {
                    string name = string.Join(" ", words.Skip(1).Take(words.Length - 4));
                    var team = words[^3] == "red" ? Team.Red : Team.Blue;
                    var unit = GameBoot.Spawn(name, team, new Vector3(F(words[^2]), 0f, F(words[^1])));
                    Console.WriteLine(unit != null ? $"SPAWNED {name} {team}" : $"UNKNOWN {name}");
                    break;
                }
            case "place":
                {
                    string name = string.Join(" ", words.Skip(1).Take(words.Length - 3));
                    var blueprint = GameBoot.Find(name);
                    var brush = ServiceLocator.GetService<GameModeService>().CurrentGameMode.Brush;
                    brush.SetBrushUnit(blueprint.Entity.GUID);
                    bool placed = brush.BrushBehaviour.TryPlace(new Vector3(F(words[^2]), 0f, F(words[^1])), Team.Red);
                    Console.WriteLine((placed ? "PLACED " : "REFUSED ") + name);
                    break;
                }
            case "select":
                {
                    string name = string.Join(" ", words.Skip(1));
                    var button = GameBoot.Button(name);
                    button.SelectUnit(true);
                    Console.WriteLine("SELECTED " + name);
                    break;
                }
            case "battle":
                ServiceLocator.GetService<GameStateManager>().EnterBattleState();
                Console.WriteLine("BATTLE");
                break;
            case "run": EngineLoop.Run(F(words[1])); break;
            case "status":
                foreach (var unit in UnityEngine.Object.FindObjectsOfType<Unit>())
                {
                    var p = unit.transform.position;
                    var data = unit.data;
                    Console.WriteLine(string.Format(Inv, "UNIT {0} team={1} pos=({2:F1}, {3:F1}, {4:F1}) health={5:F0} dead={6}",
                        unit.unitBlueprint.Name, unit.Team, p.x, p.y, p.z, data.health, unit.dead));
                }
                break;
            case "quit": Application.Quit(0); break;
            default: Console.WriteLine("UNKNOWN COMMAND " + words[0]); break;
        }
    }

    static float F(string s) => float.Parse(s, Inv);

    /// <summary>Boots, loads the plugin, reads commands until the end of input or quit; with the
    /// harness switched on, then runs until the harness quits.</summary>
    public static int Main(string[] args)
    {
        BootGame();
        LoadPlugin();
        return Play(args);
    }

    public static int Play(string[] args)
    {
        string line;
        while (!EngineLoop.QuitRequested && (line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            Execute(line.Trim());
        }
        if (args.Contains("--shodai-test"))
        {
            while (!EngineLoop.QuitRequested && Time.unscaledTime < 7200f) EngineLoop.Run(1f);
            // A suite stopped by a failed check never quits.
            if (!EngineLoop.QuitRequested) return 1;
        }
        Console.Out.Flush();
        return EngineLoop.ExitCode;
    }
}
