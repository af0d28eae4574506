/*
 * Harness tests start the host with suite flags or a command file and check the marks it prints,
 * its report and its exit code.
 */
using System;
using System.Linq;
using Xunit;

/// <summary>Job 12: the validation harness.</summary>
public class HarnessTests
{
    [Fact]
    public void SuiteFlagRunsItsSuiteToPassAndQuits()
    {
        // The chain's order decides between two flags, not the order given: music comes before bite.
        var run = Play.Example("", "--shodai-test", "--trait-suite", "--bite-only", "--music-only");
        Assert.Equal(0, run.Code);
        // Each line is cut after its first "] " and kept only if it starts with one of the four
        // prefixes. Assert.Equal then fixes both the order and the number of marks, so no
        // bite-suite mark may appear.
        var marks = run.Lines.Where(l => l.Contains("] ")).Select(l => l[(l.IndexOf("] ") + 2)..]).Where(l => new[] { "MAP_", "MUSIC_", "PASS ", "FAIL " }.Any(l.StartsWith)).ToArray();
        Assert.Equal(new[] { "MAP_REQUEST 00_Simulation_Day_VC", "MUSIC_START", "PASS battle music decoded as a looping 2D track and silent during placement",
            "PASS battle music plays while a living Godzilla fights", "PASS battle music stops when no living Godzilla remains", "MUSIC_PASS" }, marks);
    }

    [Fact]
    public void FailingCheckIsReportedAndStopsTheSuite()
    {
        // This scenario makes the first music check fail.
        var run = Play.Scenario("HarnessFail", "", "--shodai-test", "--trait-suite", "--music-only");
        const string fail = "FAIL battle music decoded as a looping 2D track and silent during placement";
        Assert.True(run.Has("] " + fail), run.Text);
        Assert.Contains("REPORT " + fail, run.Text);
        Assert.DoesNotContain("PASS battle music", run.Text);
        Assert.DoesNotContain("MUSIC_PASS", run.Text);
        // The host is expected not to quit after a failure.
        Assert.Contains("QUIT False", run.Text);
    }

    [Fact]
    public void CommandFileRunsEachNewCommandOnce()
    {
        var run = Play.Scenario("HarnessCommands", "", "--shodai-test");
        var lines = run.Lines.ToList();
        int At(string part) => lines.FindIndex(l => l.Contains(part));
        // The map is requested once, not once for every time the command file is read.
        Assert.Equal(1, run.Count("MAP_REQUEST 00_Simulation_Day_VC"));
        // Both actions must come after the command that asked for them, and an index of -1 fails
        // the check.
        Assert.True(At("MAP_REQUEST") > At("COMMAND map") && At("AIR_SPEED_SUITE_START") > At("COMMAND suite"), run.Text);
        Assert.Contains("IMAGES trait_colliders.png,trait_preview.png", run.Text);
    }
}
