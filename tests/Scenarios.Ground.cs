using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BraneVio.ValdaLor;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

public static partial class Scenarios
{
    public static int Probe(string[] args)
    {
        Boot();
        Play("spawn ShodaiGoji 1954 (25.2x Wobbler) red 0 -60");
        var tree = Tough(Spawn("UNIT_SECRET_TREEGIANT", Team.Blue, 0, -20), 1e7f);
        Play("run 1", "battle");
        var c = Creature();
        var t = typeof(ShodaiCreature);
        T F<T>(string n) => (T)t.GetField(n, Any).GetValue(c);
        float last = -1;
        foreach (var col in tree.GetComponentsInChildren<Collider>()) Print($"TREECOL {col.name} en={col.enabled} trig={col.isTrigger} {col.bounds.min} {col.bounds.max}");
        Frames(80f, () =>
        {
            var at = F<float>("attackTime");
            bool tail = F<bool>("tailAttack"), bite = F<bool>("biteAttack");
            if (F<BodyPart>("attackFoot") == null || Mathf.Floor(at * 5) == Mathf.Floor(last * 5)) { last = at; return; }
            last = at;
            var b = new Bounds(tree.transform.position, Vector3.zero);
            foreach (var col in tree.GetComponentsInChildren<Collider>()) if (col.enabled && !col.isTrigger) b.Encapsulate(col.bounds);
            string s = $"t={at:F2} {(bite ? "BITE" : tail ? "TAIL" : "STOMP")} tree={b.min}..{b.max} body={c.Body.position} ";
            if (tail) s += string.Join(" ", c.Parts.Where(p => p.Name.StartsWith("Tail")).Select(p => p.Name.Substring(5) + ":" + p.Box.bounds.center.ToString("F1")));
            if (bite) s += " head=" + c.Head.position + " jaw=" + c.Parts.First(p => p.Name == "Jaw").Box.bounds.ToString();
            Print(s);
        });
        return 0;
    }
}
