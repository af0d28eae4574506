/*
 * Ground battle tests run scenarios in their own process and check the creature's build, roar,
 * walk, attacks, death and music. Most assertions match fixed summary lines, and Num pulls single
 * numbers out of them.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Jobs 2, 5, 6, 7, 10, 11: the creature in battle on the ground.</summary>
public class GroundTests
{
    /// <summary>
    /// Num takes the first line containing the given text and reads the number after key=. A
    /// missing line or key leaves an empty string, so float.Parse throws. InvariantCulture keeps
    /// '.' as the decimal point.
    /// </summary>
    static float Num(Output run, string line, string key) =>
        float.Parse(Regex.Match(run.Line(line) ?? "", key + @"=(-?[\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

    [Fact]
    public void SpawnedUnitBecomesTheCreatureStandingOnTheGround()
    {
        var run = Play.Scenario("Ready");
        Assert.Contains("CREATURE_READY height=50.4 ratio=25.2 colliders=28", run.Text);
        Assert.Contains("hp=2500000", run.Line("CREATURE_READY"));
        Assert.Contains("NATIVE shown=0 loose=0 colliders=0 visual=6", run.Text);
        // The ground must sit at exactly 0, and the lowest point of the body must be no more than
        // 0.1 above it.
        Assert.Equal(0f, Num(run, "GROUND lowest", "ground"));
        Assert.InRange(Num(run, "GROUND lowest", "lowest"), 0f, .1f);
    }

    [Fact]
    public void OpeningRoarPulsesEnemiesForTwelveSecondsWithSoundWaveAndShake()
    {
        var run = Play.Scenario("Roar");
        Assert.Contains("ROAR_START index=1", run.Text);
        Assert.Contains("ROAR lasted=12.0 ground=480 flyer=960 ally=0 roaring=False", run.Text);
        Assert.Contains("EFFECTS sound=5.856s from=3.5 wave=True shakes=True", run.Text);
    }

    [Fact]
    public void RoarSilencesOnlyTheOtherTeamAndOnlyWhileItLasts()
    {
        var run = Play.Scenario("Silence");
        // An enemy hit falls from 100 to 0 only during the roar, and an ally hit stays at 100
        // throughout.
        Assert.Contains("PLACEMENT enemyHit=100 allyHit=100 roaring=False", run.Text);
        Assert.Contains("ROAR enemyHit=0 allyHit=100 roaring=True", run.Text);
        Assert.Contains("AFTER enemyHit=100 allyHit=100 roaring=False", run.Text);
    }

    [Fact]
    public void AfterTheRoarItTurnsToTheEnemyAndWalksWithAFootfallEveryFiveSeconds()
    {
        var run = Play.Scenario("Walk");
        // The creature starts more than 45 degrees off its enemy and ends up within 3 degrees once
        // walking.
        Assert.True(Num(run, "START facing", "facing") > 45, run.Line("START facing"));
        Assert.True(Num(run, "WALK facing", "facing") < 3, run.Line("WALK facing"));
        // Equal values mean it walks at its base speed.
        Assert.Equal(Num(run, "WALK facing", "base"), Num(run, "WALK facing", "speed"));
        Assert.Contains("walking=True", run.Line("WALK facing"));
        // The groups are the step count, a comma list of the gaps between steps, then the counts
        // of rings and sounds.
        var steps = Regex.Match(run.Line("STEPS n"), @"n=(\d+) gaps=([\d.,]+) rings=(\d+) sounds=(\d+)").Groups;
        Assert.True(int.Parse(steps[1].Value) >= 5, run.Line("STEPS n"));
        Assert.All(steps[2].Value.Split(','), gap => Assert.Equal("5.0", gap));
        // Every footfall needs one ring and one sound.
        Assert.Equal(steps[1].Value, steps[3].Value);
        Assert.Equal(steps[1].Value, steps[4].Value);
    }

    [Fact]
    public void FootHitsOncePerContactAndOnlyUnitsShorterThanTheIceGiant()
    {
        var run = Play.Scenario("Feet");
        // The height is matched as text, so 2.04 and 7.08 take damage and 7.11 takes none. The
        // cutoff therefore lies between 7.08 and 7.11.
        int Hits(string height) => run.Lines.Count(l => l.Contains("FOOT_DAMAGE") && l.Contains("height=" + height));
        Assert.Equal(2, Hits("2.04"));
        Assert.Equal(1, Hits("7.08"));
        Assert.Equal(0, Hits("7.11"));
        Assert.Contains("ROARING True", run.Text);
    }

    [Fact]
    public void ExampleBattleAgainstTwoWobblersRoarsWalksStompsSweepsAndKillsThem()
    {
        var run = Play.Scenario("Wobblers");
        Assert.Contains("ROAR_START index=2", run.Text);
        Assert.Contains("FOOT_DAMAGE", run.Text);
        Assert.Contains("TAIL_HIT damage=48000", run.Text);
        Assert.Contains("stomps=1 tails=1 roars=2", run.Text);
        Assert.True(Num(run, "CYCLE footfalls", "footfalls") > 0, run.Line("CYCLE footfalls"));
        // Both blue club units must be dead, counted by exact line start and end.
        Assert.Equal(2, run.Lines.Count(l => l.StartsWith("UNIT UNIT_TRIBAL_CLUB team=Blue") && l.EndsWith("dead=True")));
        Assert.EndsWith("dead=False", run.Line("UNIT ShodaiGoji"));
    }

    [Fact]
    public void AttackCycleRunsStompTailStompTailBiteAndStompsSendASeismicWave()
    {
        var run = Play.Scenario("Attacks");
        // StartsWith allows the cycle to carry on past the first six attacks.
        Assert.StartsWith("ORDER stomp,tail,stomp,tail,bite,stomp", run.Line("ORDER"));
        Assert.Contains("LAST stomp=40000 tail=48000 bite=100000 roars=2", run.Text);
        Assert.Contains("DAMAGE UNIT_SECRET_TREEGIANT Blue 2000 Fall", run.Text);
        Assert.Contains("TAIL_HIT damage=48000", run.Text);
        Assert.Contains("BITE_HIT damage=100000", run.Text);
    }

    [Fact]
    public void HitsOnEveryBoxReachHealthAndDeathLeavesARagdollThatNoLongerActs()
    {
        var run = Play.Scenario("Death");
        // 2500000 minus 28 gives 2499972, so each of the 28 boxes passed on one point of damage.
        Assert.Contains("RELAY boxes=28 reached=28 health=2499972", run.Text);
        // 28 bodies are linked by 27 joints, one fewer than the bodies.
        Assert.Contains("DEATH_RAGDOLL bodies=28 joints=27", run.Text);
        Assert.Contains("DEAD dead=True ragdoll=True bodies=28", run.Text);
        Assert.Contains("AFTER acted=0 walking=False roaring=False boxes=0", run.Text);
    }

    [Fact]
    public void BattleMusicLoopsWhileALiveCreatureFightsAndStopsAtItsDeath()
    {
        var run = Play.Scenario("Music");
        Assert.Contains("MUSIC placement playing=False", run.Text);
        // Only the clip length's leading "10." is fixed.
        Assert.Contains("MUSIC battle playing=True loop=True clip=10.", run.Text);
        Assert.Contains("MUSIC later playing=True", run.Text);
        Assert.Contains("MUSIC dead playing=False", run.Text);
    }
}
