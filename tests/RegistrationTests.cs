/*
 * Registration tests check that audio loads, the unit and its patches register under a fixed id,
 * and a taken id stops registration without touching the existing entry.
 */
using Xunit;

/// <summary>Job 1: loading and registration.</summary>
public class RegistrationTests
{
    [Fact]
    public void ExampleLoadsAudioAndRegistersTheUnit()
    {
        // The input spawns the unit, asks for status and then quits.
        var run = Play.Example("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60\nstatus\nquit\n");
        Assert.True(run.Has("Kaiju project 0.2.0 BETA"), run.Text);
        // All six audio resources must report ready.
        foreach (var name in new[] { "Godzilla_1962-1975_SFX.ogg", "Godzilla_1950s_Blocked_Roar.ogg", "Kaiju_Showa_Footstep_Heavy.ogg",
            "WhiteHeat_Breath.ogg", "WhiteHeat_Steam.ogg", "Godzilla_Battle_M1.mp3" })
            Assert.True(run.Has("AUDIO_READY resource=" + name), run.Text);
        Assert.Contains("FIRST_TRAIT_REGISTERED hp=2500000 attack=20000", run.Text);
        // Before its body is built, the unit already spawns with the blueprint's health.
        Assert.Contains("health=2500000 dead=False", run.Line("UNIT ShodaiGoji"));
        Assert.DoesNotContain("Registration failed", run.Text);
    }

    [Fact]
    public void UnitStandsInBothDatabasesUnderItsFixedIdWithPatches()
    {
        var run = Play.Scenario("Registered");
        // The table entry must carry the display name, the 25.2 size and a guid.
        Assert.Contains("TABLE name=ShodaiGoji 1954 (25.2x Wobbler) size=25.2 guid=True", run.Text);
        Assert.Contains("LISTED 1", run.Text);
        // Each of the eight game methods must report a patch.
        foreach (var patched in new[] { "Unit.Attack", "HealthHandler.TakeDamage", "UnitButton.SelectUnit", "SoundPlayer.PlaySoundEffectNonAlloc",
            "BrushBehaviourBase.CanPlace", "BrushBehaviourBase.PlaceUnitBox", "PlacementCursor.ChangedUnitBrush", "MeleeWeapon.Attack" })
            Assert.True(run.Has("PATCHED " + patched), run.Text);
    }

    [Fact]
    public void TakenIdRefusesRegistrationAndKeepsTheEntry()
    {
        var run = Play.Scenario("Collision");
        Assert.Contains("Registration failed", run.Text);
        Assert.Contains("Unit ID collision", run.Text);
        // The entry already holding the id is kept, and the scenario reports 0 units for it.
        Assert.Contains("KEPT UNIT_WOBBLER units=0", run.Text);
        // Once registration fails, the first-trait line must not appear.
        Assert.DoesNotContain("FIRST_TRAIT_REGISTERED", run.Text);
    }
}
