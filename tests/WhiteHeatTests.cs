/*
 * Runs named battle scenarios through Play.Scenario and checks the resulting log text for expected
 * lines and numeric fields. Value reads a number out of a logged line so that tests can compare
 * floats and ordering, not just exact text.
 */
using System.Globalization;
using Xunit;

/// <summary>Job 9: white heat (dorsal charge, beam pulses, steam deaths, shield).</summary>
public class WhiteHeatTests
{
    static float Value(Output run, string line, string key)
    {
        // Fails with the whole log as the message when no matching line was logged.
        var text = run.Line(line); Assert.True(text != null, run.Text);
        // Takes the text after "key=" up to the next space, so "LIT tail=7.5 back=9.1" with key
        // "back" yields "9.1".
        var part = text.Substring(text.IndexOf(key + "=") + key.Length + 1).Split(' ')[0];
        // Invariant culture keeps the decimal point readable on any machine locale.
        return float.Parse(part, CultureInfo.InvariantCulture);
    }

    [Fact]
    public void ThreeGroundRoundsStartWhiteHeatThatChargesBurnsAndShields()
    {
        var run = Play.Scenario("WhiteHeatBattle");
        Assert.Contains("WHITE_HEAT_START reason=three ground chains", run.Text);
        Assert.Contains("BEGAN True rounds=3", run.Text);
        Assert.Contains("CHARGE breath=True jet=False", run.Text);
        float tail = Value(run, "LIT", "tail"), back = Value(run, "LIT", "back"), neck = Value(run, "LIT", "neck");
        // Lit levels must rise strictly from tail to back to neck and stay inside the open range 6
        // to 14.
        Assert.True(6f < tail && tail < back && back < neck && neck < 14f, run.Line("LIT"));
        foreach (var key in new[] { "tail", "back", "neck" }) Assert.True(Value(run, "FULL", key) > .84f, run.Line("FULL"));
        Assert.Contains("OUTPUT jet=True vfx=1 filaments=3 steam=True light=True", run.Text);
        Assert.Contains("victim=-2000 dead=True bursts=1 steam=True", run.Text);
        Assert.Contains("SHIELD took=10", run.Text);
        Assert.Contains("ENDED count=1 rounds=0 took=200", run.Text);
        Assert.Contains("DARK active=False peak=0", run.Text);
        Assert.True(Value(run, "DARK", "step") < .02f, run.Line("DARK"));
    }

    [Fact]
    public void PulseFallsOffByBandOncePerUnitAndSparesAlliesAndTheSpaceBehind()
    {
        var run = Play.Scenario("WhiteHeatBands");
        // Damage falls with radius: 7000 at 9.25, 6300 at 10.25, down to 0 at 19.25.
        foreach (var band in new[] { "r=9.25 damage=7000.0", "r=10.25 damage=6300.0", "r=14.25 damage=3500.0", "r=18.25 damage=700.0", "r=19.25 damage=0.0" })
            Assert.Contains("BAND " + band, run.Text);
        Assert.True(Value(run, "CORE", "hitboxes") >= 2, run.Line("CORE"));
        // A target with two or more hitboxes still takes exactly the 7000 core value once.
        Assert.True(Value(run, "CORE", "damage") == 7000, run.Line("CORE"));
        Assert.Contains("ALLY damage=0.0", run.Text);
        Assert.Contains("BEHIND damage=0.0", run.Text);
    }

    [Fact]
    public void LowHealthStartsOnceAndShieldsUntilEmissionEnds()
    {
        // The third argument picks the trigger setup; the second is passed empty.
        var run = Play.Scenario("WhiteHeatTrigger", "", "low");
        Assert.Contains("WHITE_HEAT_START reason=low health", run.Text);
        Assert.Contains("EARLY took=10", run.Text);
        Assert.Contains("LATE took=10", run.Text);
        Assert.Contains("FADING took=200", run.Text);
        Assert.Contains("AFTER count=1 heating=False", run.Text);
    }

    [Theory]
    [InlineData("air", "WHITE_HEAT_START reason=five air attacks")]
    [InlineData("none", "QUIET took=200")]
    public void FiveAirAttacksStartItAndLessDoesNot(string setup, string expected)
    {
        var run = Play.Scenario("WhiteHeatTrigger", "", setup);
        Assert.Contains(expected, run.Text);
        // Exactly one start for the air setup and none for the quiet one.
        Assert.Equal(setup == "air" ? 1 : 0, run.Count("WHITE_HEAT_START"));
    }

    [Theory]
    [InlineData("end")]
    [InlineData("death")]
    public void BattleEndOrDeathStopsItAndTheGlowFades(string how)
    {
        var run = Play.Scenario("WhiteHeatCancel", "", how);
        Assert.Contains("STOPPED heating=False shielded=False vfx=0 breath=False jet=False", run.Text);
        // Glow is still above .3 right after stopping, so it fades gradually rather than
        // vanishing.
        Assert.True(Value(run, "STOPPED", "glow") > .3f, run.Line("STOPPED"));
        Assert.Contains("FADED active=False glow=0.00", run.Text);
        Assert.True(Value(run, "FADED", "step") < .02f, run.Line("FADED"));
    }
}
