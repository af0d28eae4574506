using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

namespace BraneVio.ValdaLor
{
    public sealed partial class ShodaiTest : MonoBehaviour
    {
        /// <summary>Sets a field, or an auto-property's backing field, of any access anywhere in the type's hierarchy.</summary>
        public static void SetProbeField(object target, string field, object value)
        {
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, any) ?? type.GetField("<" + field + ">k__BackingField", any);
                if (info != null) { info.SetValue(target, value); return; }
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }
        /// <summary>Calls a ShodaiCreature method of any access on the creature under test; omitted optional arguments take their defaults.</summary>
        private object CallCreature(string method, params object[] args)
        {
            MethodInfo info = typeof(ShodaiCreature).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == method && m.GetParameters().Length >= args.Length && m.GetParameters().Skip(args.Length).All(p => p.IsOptional));
            return info.Invoke(creature, args.Concat(info.GetParameters().Skip(args.Length).Select(p => p.DefaultValue)).ToArray());
        }
        /// <summary>Makes the render camera once (disabled, so it draws only on Render) and frames the creature from its right side.</summary>
        private void CameraSetup()
        {
            if (camera == null) { camera = new GameObject("ShodaiTest_Camera").AddComponent<Camera>(); camera.enabled = false; }
            camera.fieldOfView = 43f; camera.farClipPlane = 1000f;
            if (creature == null) return;
            Vector3 focus = creature.Body.position + Vector3.up * ShodaiPlugin.TargetHeight * .5f;
            camera.transform.position = focus + subject.transform.right * ShodaiPlugin.TargetHeight * 2f;
            camera.transform.LookAt(focus);
        }
        /// <summary>Writes a 1280×720 PNG under Root. With wire, the 28 collision boxes are drawn as line boxes for this frame only.</summary>
        private void Capture(string name, bool wire = false)
        {
            CameraSetup();
            GameObject[] wires = wire && creature != null ? creature.Parts.Select(p => { var line = new GameObject("Wire_" + p.Name).AddComponent<LineRenderer>(); line.useWorldSpace = true; line.widthMultiplier = .03f; line.positionCount = 16;
                line.SetPositions(new[] { 0, 1, 3, 2, 0, 4, 5, 7, 6, 4, 5, 1, 3, 7, 6, 2 }.Select(i => p.Box.transform.TransformPoint(p.Box.center + Vector3.Scale(p.Box.size * .5f, new Vector3((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2) * 2 - 1)))).ToArray()); return line.gameObject; }).ToArray() : new GameObject[0];
            RenderTexture rt = new RenderTexture(1280, 720, 24); Texture2D tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            Directory.CreateDirectory(Path.GetDirectoryName(Root + name));
            CaptureBrightnessImage(rt, tex, name);
            foreach (GameObject w in wires) DestroyImmediate(w);
            rt.Release(); Destroy(rt); Destroy(tex);
        }
        private void Shot(string name) => Capture(name);
        private void CheckCoverage() => CheckAirPoseCoverage("neutral pose");
        private void CheckLeashedAirPoseCoverage(string label) => CheckAirPoseCoverage("leashed " + label);
        private void CheckRoarAudio(string label)
        {
            AudioSource audio = (AudioSource)typeof(ShodaiCreature).GetField("roarAudio", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(creature);
            Check(audio != null && audio.isPlaying && audio.clip == (label == "blocked" ? ShodaiRoarAudio.BlockedClip : ShodaiRoarAudio.Clip), label + " roar plays its own clip");
        }
        /// <summary>The six submesh materials of the charcoal Showa look are all in place.</summary>
        private void CheckShowaAppearance()
        {
            Material[] materials = creature.Visual.GetComponentsInChildren<SkinnedMeshRenderer>().Select(r => r.sharedMaterial).ToArray();
            Check(new[] { "Skin", "Dorsal", "Ivory", "Mouth", "Eye", "Pupil" }.All(n => materials.Any(m => m != null && m.name == n)), "Showa look keeps skin, dorsal, ivory, mouth, eye and pupil materials");
        }
        private IEnumerator CheckOblivious(Unit unit)
        {
            yield return new WaitForSeconds(0.5f);
            Check(unit == null || (!unit.data.isPanicked && unit.data.panicTimer <= 0f), "ground target stays oblivious and unpanicked");
        }
        /// <summary>Checks the current physics step, then lets one step pass.</summary>
        private IEnumerator CheckPursuit(Unit target, float speed, string label, MethodInfo wasFacingSuppressed)
        {
            Check(creature.CombatTarget == target && Mathf.Abs(creature.CurrentSpeed - speed) < 0.01f && (bool)wasFacingSuppressed.Invoke(creature, new object[0]),
                label + " pursues without facing turn speed=" + creature.CurrentSpeed + " expected=" + speed);
            yield return new WaitForFixedUpdate();
        }
        private void CheckSilentDestroyedTarget(Unit unit)
        {
            Check(unit.GetComponentsInChildren<AudioSource>().All(s => !s.isPlaying), "destroyed target stays silent");
        }
        private int status(Unit unit) => unit.ContainerState;
        private int CurrentStatus() => status(subject);
        /// <summary>Uses the creature's own reach probe: near means claws or mouth can land.</summary>
        private bool InAirReach(Unit unit)
        {
            if (!unit) return false;
            CallCreature("ProbeAirReach", unit);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            return (bool)typeof(ShodaiCreature).GetField("airCanClaw", flags).GetValue(creature) || (bool)typeof(ShodaiCreature).GetField("airCanBite", flags).GetValue(creature);
        }
        /// <summary>Pins the target in the air at once (so the pin is returned), starts the battle and waits out the 12 s opening roar.</summary>
        private IEnumerator SettleAirTarget(Unit unit, out AirTargetPin pin)
        {
            pin = unit.gameObject.AddComponent<AirTargetPin>();
            ServiceLocator.GetService<GameStateManager>().EnterBattleState();
            return Settle();
            static IEnumerator Settle() { yield return new WaitForSeconds(12.4f); }
        }
        /// <summary>Gives the fixture a pool that survives a 7000 tick and locks its main rig at home.</summary>
        private void PositionWhiteFixture(Unit unit, Vector3 home)
        {
            unit.data.health = unit.data.maxHealth = 100000f;
            unit.gameObject.AddComponent<TraitTargetLock>().Shift(home - AirTargets.Position(unit));
        }
        private void ResetWhiteFixture(Unit unit)
        {
            unit.data.health = unit.data.maxHealth;
            unit.data.immunityForSeconds = 0f;
        }
    }
}
