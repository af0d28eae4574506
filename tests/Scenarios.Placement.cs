using System;
using System.Linq;
using BraneVio.ValdaLor;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

public static partial class Scenarios
{
    const string PlaceGoji = "ShodaiGoji 1954 (25.2x Wobbler)";

    static string PV(Vector3 v) => FormattableString.Invariant($"({R(v.x)}, {R(v.y)}, {R(v.z)})");
    static string R(float f) => FormattableString.Invariant($"{Mathf.Round(f * 10f) / 10f + 0f:F1}");

    // Job 3: the placed creature's boxes, a second placement beside it, and the cursor.
    public static int PlaceFootprint(string[] args)
    {
        Boot();
        Print("FOOTPRINT " + PV(((Bounds)AccessTools.Property(typeof(ShodaiCreature).Assembly.GetType("BraneVio.ValdaLor.ShodaiPlacement"), "Footprint").GetValue(null)).size));
        // Behind it, before it has become the creature (its boxes are resized on placement); then beside it,
        // where only the footprints overlap.
        Play($"place {PlaceGoji} 0 0", $"place {PlaceGoji} -30 0", $"place {PlaceGoji} 0 12", "run 1");
        var unit = UnityEngine.Object.FindObjectsOfType<Unit>().First();
        var body = new Bounds(unit.transform.position, Vector3.zero);
        foreach (var part in Creature().Parts) body.Encapsulate(part.Box.bounds);
        foreach (var box in unit.GetComponentsInChildren<BoxCollider>(true).Where(b => b.gameObject.layer >= 23))
            Print($"BOX {box.name} layer={box.gameObject.layer} enabled={box.enabled} size={PV(box.bounds.size)} offset={PV(new Vector3(box.bounds.center.x - body.center.x, box.bounds.min.y, box.bounds.center.z - body.center.z))}");
        Play($"place {PlaceGoji} 0 20");
        var brush = ServiceLocator.GetService<GameModeService>().CurrentGameMode.Brush;
        var cursor = (Transform)AccessTools.Field(typeof(PlacementCursor), "m_cursorObject").GetValue(brush.Cursor);
        Play("run 0.5");
        Print($"CURSOR {R(cursor.localScale.x)} x {R(cursor.localScale.z)}");
        Play("place UNIT_WOBBLER 300 300", "run 0.5");
        Print($"CURSOR {R(cursor.localScale.x)} x {R(cursor.localScale.z)}");
        return 0;
    }

    // Job 3 rule: the footprint check only ever refuses, and only for the creature.
    public static int PlaceRefusal(string[] args)
    {
        Boot();
        Play($"place {PlaceGoji} 520 0", "place UNIT_WOBBLER 200 200", "place UNIT_WOBBLER 201 200");
        return 0;
    }

    // Job 3 rule: registration that stops before the blueprint is made (no tree giant to build it
    // from) leaves the cursor patches in place; clearing the brush must not break placement.
    public static int PlaceUnregistered(string[] args)
    {
        Host.BootGame();
        Units().RemoveAll(u => u.Name == "UNIT_SECRET_TREEGIANT");
        Host.LoadPlugin();
        Play("place UNIT_WOBBLER 200 200");
        ServiceLocator.GetService<GameModeService>().CurrentGameMode.Brush.SetBrushUnit(new DatabaseID(0));
        Play("run 0.5", "place UNIT_WOBBLER 210 200");
        return 0;
    }

    static void PrintVoice(string when)
    {
        var source = ShodaiSelectionAudio.Source;
        var native = UnityEngine.Object.FindObjectsOfType<SoundPlayer>().SelectMany(p => p.audioPlayers).Where(p => p.source.isPlaying).Select(p => p.source.clip.name);
        Print(FormattableString.Invariant($"VOICE {when} plays={ShodaiSelectionAudio.PlayCount} suppressed={ShodaiSelectionAudio.SuppressedNativeVocals} playing={source.isPlaying} mixer={source.outputAudioMixerGroup?.name} clip={(source.clip == null ? 0f : source.clip.length):F2} native={string.Join(",", native)}"));
    }

    // Job 4: the creature's button plays its voice, another button stops it.
    public static int VoiceSelect(string[] args)
    {
        Boot();
        Play($"select {PlaceGoji}", "run 1");
        PrintVoice("creature");
        Play("select UNIT_WOBBLER");
        PrintVoice("other");
        return 0;
    }

    // Job 4 rules: deselecting and selecting outside placement play nothing.
    public static int VoiceUnselected(string[] args)
    {
        Boot();
        GameBoot.Button(PlaceGoji).SelectUnit(false);
        PrintVoice("deselect");
        Play("battle", "run 1", $"select {PlaceGoji}");
        PrintVoice("battle");
        return 0;
    }

    // Job 4 rules: the voice stops when the brush changes or placement ends.
    public static int VoiceStops(string[] args)
    {
        Boot();
        Play($"select {PlaceGoji}", "run 0.5", "place UNIT_WOBBLER 200 200", "run 0.5");
        PrintVoice("brush");
        Play($"select {PlaceGoji}", "run 0.5", "battle", "run 0.5");
        PrintVoice("battle");
        return 0;
    }
}
