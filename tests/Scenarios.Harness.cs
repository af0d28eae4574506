using System.IO;
using System.Linq;
using BraneVio.ValdaLor;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

public static partial class Scenarios
{
    const string HarnessRoot = "C:/Users/talnodex/Documents/Codex/2026-11-01/x/work/";

    // Job 12: commands written to the harness's command file while the game runs (started with --shodai-test only).
    public static int HarnessCommands(string[] args)
    {
        string file = HarnessRoot + "trait_command.txt";
        File.WriteAllText(file, "map"); // left over from an earlier run
        Boot();
        foreach (var command in new[] { "preview", "map", "wire", "suite" })
        {
            Print("COMMAND " + command);
            File.WriteAllText(file, command);
            EngineLoop.Run(1f);
        }
        Print("IMAGES " + string.Join(",", Directory.GetFiles(HarnessRoot, "*.png").Select(Path.GetFileName).OrderBy(n => n)));
        return 0;
    }

    // Job 12: a failing check (the music suite's silence before battle, broken by a battle begun as soon as the
    // creature stands) is written to the report and ends the suite.
    public static int HarnessFail(string[] args)
    {
        Boot();
        Frames(60f, () => { if (Creature() != null && !ShodaiCreature.Battle) ServiceLocator.GetService<GameStateManager>().EnterBattleState(); });
        Print("REPORT " + File.ReadLines(HarnessRoot + "trait_report.txt").Last());
        Print("QUIT " + EngineLoop.QuitRequested);
        return 0;
    }
}
