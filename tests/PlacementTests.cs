/*
 * Placement and voice tests run scenarios and compare the exact sequence of PLACED, REFUSED,
 * CURSOR and VOICE lines. The footprint size is read from the log so the box and cursor checks
 * follow it.
 */
using System.Linq;
using Xunit;

/// <summary>Jobs 3 and 4: placement boxes, overlap refusal and cursor; the selection voice.</summary>
public class PlacementTests
{
    /// <summary>
    /// The unit's full display name, matched at the end of log lines.
    /// </summary>
    const string Goji = "ShodaiGoji 1954 (25.2x Wobbler)";

    [Fact]
    public void PlacedCreatureHoldsItsFootprintAndRefusesAnOverlap()
    {
        var run = Play.Scenario("PlaceFootprint");
        // Slicing from 11 drops the leading "FOOTPRINT (" and the last character drops ")". That
        // leaves three comma-separated sizes.
        var size = run.Line("FOOTPRINT ")[11..^1].Split(", ");
        // Faced along +x (red), the footprint's x and z swap in the world; boxes sit on the body, 2 below the ground.
        foreach (var box in new[] { "UnitBox layer=23", "RaycastCube layer=24" })
            Assert.True(run.Has($"BOX {box} enabled=True size=({size[2]}, {size[1]}, {size[0]}) offset=(0.0, -2.0, 0.0)"), run.Text);
        // Lines starting with ">" are left out. The remaining lines must read placed, refused
        // twice, then placed, in that order and with no others.
        Assert.Equal(new[] { "PLACED ", "REFUSED ", "REFUSED ", "PLACED " }.Select(w => w + Goji), run.Lines.Where(l => l.EndsWith(Goji) && !l.StartsWith(">")));
        // The first cursor line shows the footprint's x by z, and the second is 0.8 by 0.8.
        Assert.Equal(new[] { $"CURSOR {size[0]} x {size[2]}", "CURSOR 0.8 x 0.8" }, run.Lines.Where(l => l.StartsWith("CURSOR")));
    }

    [Fact]
    public void FootprintOnlyRefusesWhatTheGameAllowsAndOnlyForTheCreature()
    {
        var run = Play.Scenario("PlaceRefusal");
        Assert.Contains("REFUSED " + Goji, run.Text);
        // Wobblers still place twice while the creature is refused.
        Assert.Equal(2, run.Count("PLACED UNIT_WOBBLER"));
    }

    [Fact]
    public void ClearedBrushKeepsPlacementWorkingWhenRegistrationFailed()
    {
        var run = Play.Scenario("PlaceUnregistered");
        Assert.Contains("Registration failed", run.Text);
        // Even after the failure, two Wobblers place and the process exits with 0.
        Assert.Equal(2, run.Count("PLACED UNIT_WOBBLER"));
        Assert.Equal(0, run.Code);
    }

    [Fact]
    public void SelectingTheCreaturePlaysItsVoiceInsteadOfTheGamesVocal()
    {
        var run = Play.Scenario("VoiceSelect");
        // For the creature the native clip is empty, with the newline right after native=. Another
        // unit keeps its Vocal/ clip and plays no voice.
        Assert.Contains("VOICE creature plays=1 suppressed=1 playing=True mixer=SFX clip=5.15 native=\n", run.Text);
        Assert.Contains("VOICE other plays=1 suppressed=1 playing=False mixer=SFX clip=5.15 native=Vocal/", run.Text);
    }

    [Fact]
    public void DeselectingOrSelectingInBattlePlaysNoVoice()
    {
        var run = Play.Scenario("VoiceUnselected");
        Assert.Contains("VOICE deselect plays=0 suppressed=0 playing=False", run.Text);
        Assert.Contains("VOICE battle plays=0 suppressed=0 playing=False mixer= clip=0.00 native=Vocal/54195411", run.Text);
    }

    [Fact]
    public void VoiceStopsWhenTheBrushChangesOrTheBattleStarts()
    {
        var run = Play.Scenario("VoiceStops");
        Assert.Contains("VOICE brush plays=1 suppressed=1 playing=False", run.Text);
        // The counts add up across the scenario, so by the battle there have been two plays and
        // both have stopped.
        Assert.Contains("VOICE battle plays=2 suppressed=2 playing=False", run.Text);
    }
}
