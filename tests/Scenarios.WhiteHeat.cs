/*
 * Checks the white-heat ability: what starts it, the charge along the back, beam damage in
 * distance bands, the damage shield, the ending and cancellation. Until steps frames until a
 * condition holds or time runs out. Pin freezes a unit at a chosen point so beam geometry is
 * exact. Hit200 measures how much a fixed hit really removes, which shows whether the shield is
 * up. Reflection reads private audio fields, sets counters the creature normally keeps for itself
 * and calls the pulse method directly so one beam pulse can be tested alone.
 */
using System;
using System.Linq;
using BraneVio.ValdaLor;
using Landfall.TABS;
using UnityEngine;

public static partial class Scenarios
{
    /// <summary>
    /// Checks done only after each frame, so a condition that is already true still costs one
    /// frame. The loop stops on timeout or quit, and false means the timeout was reached.
    /// </summary>
    static bool Until(float seconds, Func<bool> done)
    {
        float end = Time.time + seconds;
        while (Time.time < end && !EngineLoop.QuitRequested) { EngineLoop.Frame(); if (done()) return true; }
        return false;
    }

    /// <summary>Holds a unit still with its main rig at the given point.</summary>
    static Unit Pin(Unit unit, Vector3 home)
    {
        // Kinematic rigs keep physics from moving the unit away from its home.
        foreach (var rig in unit.GetComponentsInChildren<Rigidbody>()) rig.isKinematic = true;
        // Shifts the root by the main rig's offset, so the main rig lands on home rather than the
        // root, and the child rigs follow.
        unit.transform.position += home - unit.data.mainRig.position;
        // Without this sync, physics queries made before the next step would still see the
        // colliders where they were.
        Physics.SyncTransforms();
        return unit;
    }

    /// <summary>Health a hit of 200 takes from the creature now.</summary>
    static float Hit200(ShodaiCreature creature, Unit from)
    {
        // Clearing immunity lets hits close together each land; an unshielded hit returns 200 and
        // a shielded one returns 0.
        var data = creature.Unit.data; float before = data.health; data.immunityForSeconds = 0;
        data.healthHandler.TakeDamage(200f, Vector3.forward, from, DamageType.Blunt);
        return before - data.health;
    }

    static AudioSource WhiteAudio(ShodaiCreature creature, string field) => (AudioSource)typeof(ShodaiCreature).GetField(field, Any).GetValue(creature);

    // Job 9: three ground rounds against a blocker start white heat; charge, beam, steam death, shield, end.
    public static int WhiteHeatBattle(string[] args)
    {
        Boot();
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60");
        var giant = Tough(Spawn("UNIT_SECRET_TREEGIANT", Team.Blue, 0, -20), 1e7f);
        Play("run 1", "battle");
        var c = Creature();
        // Allows up to 150 s for the three ground rounds against the tough giant.
        bool began = Until(150, () => c.WhiteHeating);
        Print($"BEGAN {began} rounds={c.GroundRounds}");
        var dorsal = c.GetComponent<ShodaiDorsalCharge>();
        // -1 marks a part not yet lit. step keeps the largest one-frame change in any glow level,
        // which shows whether the glow ramps smoothly.
        float tail = -1, back = -1, neck = -1, step = 0; var levels = new float[4];
        void Watch()
        {
            float t = c.WhiteHeatTime;
            // A part counts as lit once its level passes 0.05, and the time is stored in
            // white-heat seconds.
            if (tail < 0 && dorsal.TailLevel > .05f) tail = t;
            if (back < 0 && dorsal.BackLevel > .05f) back = t;
            if (neck < 0 && dorsal.NeckLevel > .05f) neck = t;
            float[] now = { dorsal.TailLevel, dorsal.BackLevel, dorsal.NeckLevel, dorsal.PeakLevel };
            // levels starts at zero, so the first call compares against a dark back.
            for (int i = 0; i < 4; i++) { step = Mathf.Max(step, Mathf.Abs(now[i] - levels[i])); levels[i] = now[i]; }
        }
        Until(20, () => { Watch(); return c.WhiteHeatTime >= 10f; });
        Print($"CHARGE breath={WhiteAudio(c, "whiteBreath").isPlaying} jet={WhiteAudio(c, "whiteJet").isPlaying}");
        // Stops just past 14 s so the FULL levels are read after the charge completes.
        Until(20, () => { Watch(); return c.WhiteHeatTime >= 14.02f; });
        Print($"LIT tail={tail:F1} back={back:F1} neck={neck:F1}");
        Print($"FULL tail={dorsal.TailLevel:F2} back={dorsal.BackLevel:F2} neck={dorsal.NeckLevel:F2}");
        Until(20, () => { Watch(); return c.WhiteHeatTime >= 16f; });
        var vfx = UnityEngine.Object.FindObjectsOfType<WhiteHeatVfx>();
        // Reads the first effect found, so at least one WhiteHeatVfx must exist by 16 s.
        Print($"OUTPUT jet={WhiteAudio(c, "whiteJet").isPlaying} vfx={vfx.Length} filaments={vfx[0].GetComponentsInChildren<MeshRenderer>().Count(r => r.name.Contains("Filament") && r.enabled)} " +
            $"steam={vfx[0].GetComponentsInChildren<ParticleSystem>().Sum(p => p.particleCount) > 0} light={UnityEngine.Object.FindObjectsOfType<Light>().Any(l => l.name == "Mouth_white_core_light" && l.intensity > 0)}");
        // A weak enemy on the beam line.
        var victim = Pin(Spawn("UNIT_WOBBLER", Team.Blue, 200, 200), c.WhiteHeatMouth + c.WhiteHeatDirection * 20f);
        victim.data.health = victim.data.maxHealth = 5000f;
        // Baselines make the print count only bursts from the next pulse.
        int bursts = WhiteHeatSteamDeath.TotalBursts, pulses = c.WhiteHeatPulseCount;
        Until(1, () => { Watch(); return c.WhiteHeatPulseCount > pulses; });
        Print($"PULSE victim={victim.data.health:F0} dead={victim.dead} bursts={WhiteHeatSteamDeath.TotalBursts - bursts} steam={GameObject.Find("Kaiju_CoreKill_SteamExplosion") != null}");
        Until(10, () => { Watch(); return c.WhiteHeatTime >= 20f; });
        // At 20 s the shield is expected to make the hit take 0.
        Print($"SHIELD took={Hit200(c, giant):F0}");
        Until(40, () => { Watch(); return !c.WhiteHeating; });
        // After the end the same hit is expected to land in full.
        Print($"ENDED count={c.WhiteHeatCount} rounds={c.GroundRounds} took={Hit200(c, giant):F0}");
        Until(10, () => { Watch(); return !dorsal.Active; });
        Print($"DARK active={dorsal.Active} peak={dorsal.PeakLevel} step={step:F3}");
        return 0;
    }

    // Job 9 rules: one pulse along a fixed line; band by distance of the nearest collider, own team and behind the mouth spared.
    public static int WhiteHeatBands(string[] args)
    {
        Boot();
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60", "run 1", "battle", "run 1");
        var c = Creature();
        // A fixed mouth and direction away from the creature make each band's distance exact.
        Vector3 mouth = new Vector3(300, 40, 0), forward = Vector3.forward, right = Vector3.right;
        float[] radii = { 9.25f, 10.25f, 14.25f, 18.25f, 19.25f };
        // Homes: the banded fixtures beside the line, then one on it, an ally on it, one behind the mouth.
        var homes = radii.Select((r, i) => mouth + forward * (20 + 20 * i) + right * r).Concat(new[] { mouth + forward * 120, mouth + forward * 140, mouth - forward * 8 }).ToArray();
        // Index 6 is the red ally. Spawns are spread 5 apart so they do not overlap before
        // pinning.
        var units = homes.Select((h, i) => Tough(Spawn("UNIT_WOBBLER", i == 6 ? Team.Red : Team.Blue, 200 + 5 * i, 200), 1e5f)).ToArray();
        Play("run 0.4");
        // Scale is reset to one so each unit's collider size does not shift the nearest-collider
        // distance.
        for (int i = 0; i < units.Length; i++) { units[i].transform.localScale = Vector3.one; Pin(units[i], homes[i]); }
        Unit core = units[5], ally = units[6], behind = units[7];
        // Calls the private pulse once with this mouth and direction and a third argument of 200,
        // with no charge-up needed.
        typeof(ShodaiCreature).GetMethod("PulseWhiteHeatDamage", Any).Invoke(c, new object[] { mouth, forward, 200f });
        // Tough set health equal to max health, so the loss is the damage taken.
        float Loss(Unit u) => u.data.maxHealth - u.data.health;
        for (int i = 0; i < radii.Length; i++) Print($"BAND r={radii[i]} damage={Loss(units[i]):F1}");
        Print($"CORE hitboxes={core.GetComponentsInChildren<Collider>().Length} damage={Loss(core):F1}");
        Print($"ALLY damage={Loss(ally):F1}");
        Print($"BEHIND damage={Loss(behind):F1}");
        return 0;
    }

    // Job 9 rules: what starts white heat (args[2]: low, air, none); after the low-health start, the shield's window.
    public static int WhiteHeatTrigger(string[] args)
    {
        Boot();
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60");
        var enemy = Tough(Spawn("UNIT_SECRET_TREEGIANT", Team.Blue, 0, 140), 1e7f);
        Play("run 1", "battle", "run 1");
        var c = Creature();
        var data = c.Unit.data;
        var type = typeof(ShodaiCreature);
        // The three cases sit either side of each other: 29% against 31% health, and 5 against 4
        // air attacks, with none also setting ground rounds to 2.
        if (args[2] == "low") data.health = data.maxHealth * .29f;
        if (args[2] == "air") type.GetProperty("AirAttacks").SetValue(c, 5);
        if (args[2] == "none") { data.health = data.maxHealth * .31f; type.GetProperty("AirAttacks").SetValue(c, 4); type.GetProperty("GroundRounds").SetValue(c, 2); }
        Print($"STARTED {Until(30, () => c.WhiteHeating)} t={Time.time:F1}");
        // If white heat did not start, the hit checks that no shield is up.
        if (!c.WhiteHeating) { Print($"QUIET took={Hit200(c, enemy):F0}"); return 0; }
        if (args[2] != "low") return 0;
        Print($"EARLY took={Hit200(c, enemy):F0}");
        // Times just before and just after the shield's late edge.
        Until(60, () => c.WhiteHeatTime >= 47.3f);
        Print($"LATE took={Hit200(c, enemy):F0}");
        Until(60, () => c.WhiteHeatTime >= 47.6f);
        Print($"FADING took={Hit200(c, enemy):F0}");
        Until(60, () => !c.WhiteHeating);
        // Waits 10 s to check that white heat does not start again, so the count is expected to
        // stay the same.
        Until(10, () => c.WhiteHeating);
        Print($"AFTER count={c.WhiteHeatCount} heating={c.WhiteHeating}");
        return 0;
    }

    // Job 9 rules: white heat stops when the battle ends (args[2] = end) or the creature dies (death).
    public static int WhiteHeatCancel(string[] args)
    {
        Boot();
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60");
        var enemy = Tough(Spawn("UNIT_SECRET_TREEGIANT", Team.Blue, 0, 140), 1e7f);
        Play("run 1", "battle");
        var c = Creature();
        // Health of 29% starts white heat, and the wait to 16 s reaches the beam phase before
        // cancelling.
        c.Unit.data.health = c.Unit.data.maxHealth * .29f;
        Until(30, () => c.WhiteHeating);
        Until(30, () => c.WhiteHeatTime >= 16f);
        var dorsal = c.GetComponent<ShodaiDorsalCharge>();
        if (args[2] == "end") ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>().EnterPlacementState();
        else c.Unit.data.health = 0;
        // last starts at the current glow, so step measures only changes after the cancel.
        float step = 0, last = dorsal.PeakLevel;
        void Watch() { step = Mathf.Max(step, Mathf.Abs(dorsal.PeakLevel - last)); last = dorsal.PeakLevel; }
        // A condition that is always false makes this run the full half second while watching.
        Until(.5f, () => { Watch(); return false; });
        Print($"STOPPED heating={c.WhiteHeating} shielded={c.WhiteHeatProtected} vfx={UnityEngine.Object.FindObjectsOfType<WhiteHeatVfx>().Length} " +
            $"breath={WhiteAudio(c, "whiteBreath").isPlaying} jet={WhiteAudio(c, "whiteJet").isPlaying} glow={dorsal.PeakLevel:F2}");
        // Three more seconds show whether the glow fades out without jumps.
        Until(3, () => { Watch(); return false; });
        Print($"FADED active={dorsal.Active} glow={dorsal.PeakLevel:F2} step={step:F3}");
        return 0;
    }
}
