/*
 * Air combat tests each start the example host or a named scenario in a separate process through
 * Play, then assert on the text it printed. Order checks take the first index of each marker in
 * Lines, where -1 means the marker never appeared. The AirClaws, AirRelease and AirPriority
 * scenarios pin or spawn a Valkyrie near the creature and print the summary lines matched here.
 */
using System.Linq;
using Xunit;

/// <summary>Job 8: air combat against flyers.</summary>
public class AirTests
{
    [Fact]
    public void ExampleCreatureChasesCatchesAndThrowsAValkyrie()
    {
        // Spawned after the opening roar, whose pulses would kill it first.
        var run = Play.Example("spawn FOO red 0 0\nspawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60\nbattle\nrun 13\nspawn UNIT_VIKING_VALKYRIE blue 90 -60\nrun 25\nstatus\nquit\n");
        var log = run.Lines.ToList();
        // An unknown unit name is expected to be reported while the rest of the input still runs.
        Assert.Contains("UNKNOWN FOO", run.Text);
        int start = log.FindIndex(l => l.Contains("AIR_ATTACK_START mode=Bite")), catchAt = log.FindIndex(l => l.Contains("AIR_BITE_CATCH damage=30000")),
            thrown = log.FindIndex(l => l.Contains("AIR_THROW speed=39"));
        // Because start >= 0 and each index must exceed the one before, all three markers must be
        // present and in this order. A missing marker gives -1 and fails the check.
        Assert.True(start >= 0 && start < catchAt && catchAt < thrown, run.Text);
        Assert.Contains("BITE_HIT damage=30000", run.Text);
        Assert.Contains("dead=True", run.Line("UNIT UNIT_VIKING_VALKYRIE"));
        // The creature spawned at x = 0, so a final position that does not start with 0.0 shows it
        // moved along x.
        Assert.DoesNotContain("pos=(0.0,", run.Line("UNIT ShodaiGoji"));
    }

    [Fact]
    public void TwoClawStrokesHitOnceEachAndTheFifthAirAttackStartsWhiteHeat()
    {
        var run = Play.Scenario("AirClaws");
        var log = run.Lines.Where(l => l.Contains("AIR_") || l.Contains("WHITE_HEAT_START")).ToList();
        // The first four air lines must be the Claws start, strokes 0 and 1 at 6000 each, and then
        // a Bite start.
        Assert.True(log.Count > 3 && log[0].Contains("mode=Claws") && log[1].Contains("AIR_CLAW_HIT stroke=0 damage=6000")
            && log[2].Contains("AIR_CLAW_HIT stroke=1 damage=6000") && log[3].Contains("mode=Bite"), run.Text);
        // Two strokes at 6000 each make 12000.
        Assert.Contains("CLAWED loss=12000 claws=1", run.Text);
        int white = log.FindIndex(l => l.Contains("WHITE_HEAT_START reason=five air attacks"));
        // Exactly five attack starts may come before the white heat line.
        Assert.True(white > 0 && log.Take(white).Count(l => l.Contains("AIR_ATTACK_START")) == 5, run.Text);
    }

    [Fact]
    public void ChasedFlyerIsHeldWithoutFlightAndLetGo22SecondsAfterTheThrow()
    {
        var run = Play.Scenario("AirRelease");
        // The ratio is the highest CurrentSpeed divided by BaseChaseSpeed seen on any frame before
        // the grip appears.
        Assert.Contains("CHASE ratio=1.75", run.Text);
        Assert.Contains("HELD True grip=True wings=False kinematic=True", run.Text);
        var released = run.Line("RELEASED");
        // The null check comes first so that Contains is never called on a missing line.
        Assert.True(released != null && released.Contains("after=2.2 grip=False wings=True kinematic=True"), run.Text);
        Assert.True(float.Parse(released.Split("h=")[1]) > 20f, released);
        // This is the farthest the flyer got from its release point within 3 s.
        Assert.True(float.Parse(run.Line("MOVED").Split(' ')[1]) < 12f, run.Text);
    }

    [Fact]
    public void GripLetsGoAtOnceWhenTheCaptorDies()
    {
        // With captor, the scenario kills the creature during the hold and returns before any
        // throw.
        var run = Play.Scenario("AirRelease", "", "captor");
        Assert.Contains("HELD True grip=True wings=False", run.Text);
        Assert.Contains("CAPTOR dead=True grip=False wings=True kinematic=True", run.Text);
        Assert.DoesNotContain("AIR_THROW", run.Text);
    }

    [Fact]
    public void FlyerWithin100TakesPriorityOverGroundAndOneBelow10CountsAsGround()
    {
        // Each case moves the pin to a straight-line distance and height from the body. Because a
        // frozen Wobbler stands 60 ahead, the far case at 100.5 is expected to pick that Wobbler.
        var run = Play.Scenario("AirPriority");
        Assert.Contains("TARGET near UNIT_VIKING_VALKYRIE air=True", run.Text);
        Assert.Contains("TARGET far UNIT_WOBBLER air=False", run.Text);
        Assert.Contains("TARGET low UNIT_VIKING_VALKYRIE air=False", run.Text);
        Assert.Contains("TARGET high UNIT_VIKING_VALKYRIE air=True", run.Text);
    }
}
