/*
 * Runs three coroutine tests of the creature's rig and bite attack, reporting results through
 * Check and Record. ArmFixDemo builds a standalone visual, checks chest vertex weights, then
 * drives a privately reflected pose method frame by frame. Each frame it measures foot drift,
 * chest rotation and hand travel and writes the rendered image to disk, and at the end it quits
 * the application. BiteCase stages a target on a foot collider, forces the creature's private
 * attack fields by reflection, starts the bite, samples mouth distance, and compares the recorded
 * damage. BiteGameplayRegression spawns the creature into the subject and creature fields that
 * BiteCase also reads, then checks foot drift and per-vertex collider coverage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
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
        /// <summary>
        /// Runs for 121 captured frames and ends with Application.Quit(0), so nothing after it in
        /// the same session runs.
        /// </summary>
        private IEnumerator ArmFixDemo()
        {
            GameObject visual = ShodaiGojiAssets.CreateVisual(null);
            visual.transform.position = Vector3.zero;
            Animation anim = visual.GetComponent<Animation>();
            // Stopping and disabling the Animation keeps clips from overwriting the bone
            // transforms the loop sets by hand.
            if (anim != null)
            {
                anim.Stop();
                anim.enabled = false;
            }
            // First throws if no skinned renderer has a mesh whose name contains "Skin".
            SkinnedMeshRenderer body = visual.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.sharedMesh.name.Contains("Skin"));
            Mesh baseMesh = body.sharedMesh;
            Vector3[] vertices = baseMesh.vertices;
            BoneWeight[] weights = baseMesh.boneWeights;
            int chest = 0;
            bool free = true;
            for (int i = 0; i < vertices.Length; i++)
            {
                // The region is read from sharedMesh bind-pose data: |x| under 0.60, z in (0.42,
                // 0.95), y in (3.00, 4.60).
                if (Mathf.Abs(vertices[i].x) < 0.60f && vertices[i].z > 0.42f && vertices[i].z < 0.95f && vertices[i].y > 3.00f && vertices[i].y < 4.60f)
                {
                    BoneWeight w = weights[i];
                    int[] joints = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                    float[] amounts = { w.weight0, w.weight1, w.weight2, w.weight3 };
                    // Any influence above 0.00001 counts, and because of &= a single arm, forearm
                    // or hand bone on one vertex makes free false for good.
                    for (int j = 0; j < 4; j++)
                        if (amounts[j] > 0.00001f)
                            free &= !body.bones[joints[j]].name.StartsWith("UpperArm")
                                && !body.bones[joints[j]].name.StartsWith("Forearm")
                                && !body.bones[joints[j]].name.StartsWith("Hand");
                    chest++;
                }
            }
            // Also requires more than 100 vertices in the region, so an empty or misplaced region
            // fails even while free is still true.
            Check(free && chest > 100, "runtime pectoral core is free from arm weights; vertices=" + chest);
            // ToDictionary throws on duplicate bone names, so the count check below also implies
            // unique names.
            Dictionary<string, Transform> bones = body.bones.ToDictionary(b => b.name);
            // Every frame restores these local poses first, so ApplyAirClawPose always starts from
            // rest instead of stacking onto the previous frame.
            Dictionary<Transform, Pose> rest = bones.Values.ToDictionary(b => b, b => new Pose(b.localPosition, b.localRotation));
            Check(bones.Count == 29, "existing 29-bone hierarchy preserved");
            MethodInfo applyAirClawPose = typeof(ShodaiCreature).GetMethod("ApplyAirClawPose", BindingFlags.Static | BindingFlags.NonPublic);
            Camera camera = new GameObject("Arm fix demonstration camera").AddComponent<Camera>();
            // Disabled, the camera draws only through the explicit Render call after each frame.
            camera.enabled = false;
            camera.orthographic = true;
            camera.orthographicSize = 3.75f;
            camera.farClipPlane = 200f;
            camera.nearClipPlane = 0.1f;
            camera.transform.position = new Vector3(6f, 4.5f, 11f);
            camera.transform.LookAt(new Vector3(0f, 3.4f, 0f));
            // Renders every layer except 5, 23 and 24.
            camera.cullingMask = ~((1 << 5) | (1 << 23) | (1 << 24));
            foreach (Vector3 dir in new[] { new Vector3(-3f, 8f, 6f), new Vector3(5f, 5f, 3f) })
            {
                Light fill = new GameObject("Arm demo soft fill").AddComponent<Light>();
                fill.type = LightType.Directional;
                fill.intensity = 0.8f;
                // LookRotation(-dir) aims each light along the negative of its listed vector.
                fill.transform.rotation = Quaternion.LookRotation(-dir);
            }
            RenderSettings.ambientLight = new Color(0.55f, 0.55f, 0.55f);
            RenderTexture target = new RenderTexture(1280, 720, 24);
            Texture2D readable = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            const string output = "C:/Users/talnodex/Documents/Codex/2026-11-01/x/work/godzilla_arm_fix_frames";
            Directory.CreateDirectory(output);
            Time.timeScale = 1f;
            // With captureFramerate at 24, game time advances exactly 1/24 s per frame, however
            // long the JPEG writing takes.
            Time.captureFramerate = 24;
            const int frames = 121; // 5.04 seconds at 24 fps.
            // Foot positions are taken before any pose runs, so drift is measured against the rest
            // stance.
            Vector3[] feet = { bones["Foot.L"].position, bones["Foot.R"].position };
            float drift = 0f, torsoAngle = 0f, handTravel = 0f;
            Vector3 priorHand = bones["Hand.L"].position;
            // priorChest is never updated in the loop, so torsoAngle is the largest chest rotation
            // away from rest, not the change between frames.
            Quaternion priorChest = bones["Chest"].rotation;
            for (int frame = 0; frame < frames; frame++)
            {
                foreach (KeyValuePair<Transform, Pose> item in rest)
                {
                    item.Key.localPosition = item.Value.position;
                    item.Key.localRotation = item.Value.rotation;
                }
                // The time argument is frame/24 capped at 4.8. Frame 48 passes 2.0, and frames 116
                // to 120 all pass 4.8 and hold the final pose.
                applyAirClawPose.Invoke(null, new object[] { visual.transform, bones, rest, new Vector3(0, 4.65f, 1.65f), Mathf.Min(4.8f, frame / 24.0f) });
                drift = Mathf.Max(drift, Vector3.Distance(feet[0], bones["Foot.L"].position), Vector3.Distance(feet[1], bones["Foot.R"].position));
                torsoAngle = Mathf.Max(torsoAngle, Quaternion.Angle(priorChest, bones["Chest"].rotation));
                // Frame 0 is skipped so the jump from rest to the first posed frame is not counted
                // as hand travel.
                if (frame > 0) handTravel += Vector3.Distance(priorHand, bones["Hand.L"].position);
                priorHand = bones["Hand.L"].position;
                yield return new WaitForEndOfFrame();
                camera.targetTexture = target;
                // The previous active render texture is restored after the read, so later
                // rendering does not stay pointed at target.
                RenderTexture previous = RenderTexture.active;
                camera.Render();
                RenderTexture.active = target;
                readable.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
                readable.Apply();
                // Names are zero-padded to five digits, so frame 7 becomes 00007.jpg; JPEG quality
                // is 90.
                File.WriteAllBytes(Path.Combine(output, frame.ToString("D5") + ".jpg"), readable.EncodeToJPG(90));
                RenderTexture.active = previous;
            }
            Check(drift < 0.005f && torsoAngle > 12f && handTravel > 1.5f, "heavy slap plants feet and transfers torso force; drift=" + drift + " torsoAngle=" + torsoAngle + " handTravel=" + handTravel);
            // Resetting captureFramerate to 0 returns game time to real frame durations.
            Time.captureFramerate = 0;
            target.Release();
            UnityEngine.Object.Destroy(target);
            UnityEngine.Object.Destroy(readable);
            UnityEngine.Object.Destroy(visual);
            Record("ARM_EYE_NATIVE_PREVIEW_PASS frames=" + frames + " fps=24");
            Application.Quit(0);
        }

        /// <summary>
        /// edge uses Foot.R and shifts the target toward its side; moving drifts it, giant picks
        /// the other unit, escapes jumps it away, baseline skips the damage check.
        /// </summary>
        private IEnumerator BiteCase(string name, bool edge, bool moving, bool giant, bool escapes, bool baseline)
        {
            // The creature is held and its attack fields cleared while the target is placed and
            // locked.
            creature.HoldMovement = true;
            creature.ResetGait();
            SetProbeField(creature, "attackFoot", null);
            SetProbeField(creature, "attackTarget", null);
            SetProbeField(creature, "attackSequence", 4);
            SetProbeField(creature, "blockRoared", true);
            BodyPart foot = creature.Parts.First(p => p.Name == (edge ? "Foot.R" : "Foot.L"));
            BoxCollider footBox = foot.Box;
            Vector3 pos = footBox.bounds.center;
            pos.y = Ground(pos);
            if (edge)
            {
                Vector3 side = subject.transform.right;
                // extent holds the absolute components of the right axis, so its dot product with
                // the bounds extents is the box's half-width along that axis. For example, right
                // (1,0,0) with extents (0.4,0.2,0.6) gives an offset of 0.26.
                Vector3 extent = new Vector3(Mathf.Abs(side.x), Mathf.Abs(side.y), Mathf.Abs(side.z));
                pos += side * (Vector3.Dot(extent, footBox.bounds.extents) * 0.65f);
            }
            Unit target = Spawn(giant ? ShodaiPlugin.IceGiant : ShodaiPlugin.Wobbler, pos, Team.Blue, 1f);
            target.data.health = target.data.maxHealth = 500000f;
            yield return new WaitForSeconds(0.4f);
            target.FreezeBody();
            TraitTargetLock targetLock = target.gameObject.AddComponent<TraitTargetLock>();
            yield return null;
            // Health is set again one frame after freezing, so the bite is measured against the
            // full 500000 and an expected 100000 hit leaves the target alive.
            target.data.health = target.data.maxHealth = 500000f;
            Physics.SyncTransforms();
            // Uses the foot box's world centre and rotation, with half-extents scaled by
            // lossyScale plus a 0.08 margin, on all layers and ignoring triggers.
            Check(Physics.OverlapBox(footBox.transform.TransformPoint(footBox.center), Vector3.Scale(footBox.size * 0.5f, footBox.transform.lossyScale) + Vector3.one * 0.08f, footBox.transform.rotation, ~0, QueryTriggerInteraction.Ignore).Any(c => c.GetComponentInParent<Unit>() == target), name + " target overlaps actual foot collider");
            int before = creature.BiteCount;
            SetProbeField(creature, "attackTarget", target);
            SetProbeField(creature, "attackFoot", foot);
            SetProbeField(creature, "biteAttack", true);
            SetProbeField(creature, "tailAttack", false);
            SetProbeField(creature, "attackTime", 0f);
            // BeginBite is called directly on the forced state, and only afterwards is
            // attackSequence zeroed and movement released.
            typeof(ShodaiCreature).GetMethod("BeginBite", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(creature, null);
            SetProbeField(creature, "attackSequence", 0);
            creature.HoldMovement = false;
            // BiteCount must rise by exactly one from this single call.
            Check(creature.BiteCount == before + 1, name + " enters native bite controller");
            float start = Time.time, last = Time.time;
            bool escaped = false, capture = false;
            float mouthGap = float.MaxValue;
            Transform head = creature.Visual.GetComponentsInChildren<Transform>().First(t => t.name == "Head");
            Vector3 mouthLocal = (Vector3)typeof(ShodaiCreature).GetField("biteMouthLocal", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(creature);
            Collider[] targetBodies = target.GetComponentsInChildren<Collider>();
            while (Time.time - start < 5.15f)
            {
                float age = Time.time - start, dt = Time.time - last;
                last = Time.time;
                // Between 0.9 s and 2.4 s the target drifts at 1.25 units/s right plus 0.45
                // forward, scaled by the time since the last tick.
                if (moving && age > 0.9f && age < 2.4f) targetLock.Shift((subject.transform.right * 1.25f + subject.transform.forward * 0.45f) * dt);
                // A single 24-unit jump to the right after 1 s; escaped stops it from repeating.
                if (escapes && !escaped && age > 1.0f) { targetLock.Shift(subject.transform.right * 24f); escaped = true; }
                // Mouth gap is sampled only from 2.4 s to 3.03 s as the minimum distance to any
                // enabled non-trigger collider; with no sample it stays float.MaxValue.
                if (age >= 2.4f && age <= 3.03f)
                {
                    Vector3 mouth = head.TransformPoint(mouthLocal);
                    foreach (Collider body in targetBodies)
                        if (body.enabled && !body.isTrigger) mouthGap = Mathf.Min(mouthGap, Vector3.Distance(mouth, body.ClosestPoint(mouth)));
                }
                if (!baseline && !capture && name == "moving_target" && age >= 2.55f) { Capture("bite_reliable_preview.png", false); capture = true; }
                yield return new WaitForFixedUpdate();
            }
            creature.HoldMovement = true;
            float damage = creature.LastBiteDamage;
            Record("BITE_CASE name=" + name + " damage=" + damage + " remainingHP=" + target.data.health + " expected=" + (escapes ? 0 : 100000) + " mouthGap=" + mouthGap);
            // Damage must be within 1 of the expected value: 0 when the target escapes, 100000
            // otherwise.
            if (!baseline) Check(Mathf.Abs(damage - (escapes ? 0f : 100000f)) < 1f, name + (escapes ? " cannot bite an escaped target" : " receives one 100000-damage bite"));
            // The target is deactivated, not destroyed, before the attack fields are cleared
            // again.
            target.gameObject.SetActive(false);
            SetProbeField(creature, "attackFoot", null);
            SetProbeField(creature, "attackTarget", null);
            creature.ResetGait();
            yield return new WaitForSeconds(0.15f);
        }

        private IEnumerator BiteGameplayRegression()
        {
            Record("BITE_GAMEPLAY_REGRESSION_START");
            subject = Spawn(ShodaiPlugin.Blueprint, new Vector3(-12f, Ground(new Vector3(-12f, 0, 0)), 0), Team.Red, 1f);
            // Polls up to 1000 frames for the component; if it never appears, creature is null and
            // the next line throws.
            for (int i = 0; i < 1000 && subject.GetComponent<ShodaiCreature>() == null; i++) yield return null;
            creature = subject.GetComponent<ShodaiCreature>();
            creature.HoldMovement = true; ServiceLocator.GetService<GameStateManager>().EnterBattleState();
            Time.timeScale = 1; yield return new WaitForSeconds(12.4f);

            // Drift is tracked on the parent transform of each foot part's box.
            Transform[] feet = creature.Parts.Where(p => p.Foot).Select(p => p.Box.transform.parent).ToArray();
            Vector3[] feetBefore = feet.Select(f => f.position).ToArray();
            yield return TestBlockRoar(false);
            float maxDrift = 0f;
            for (int i = 0; i < feet.Length; i++) maxDrift = Mathf.Max(maxDrift, Vector3.Distance(feet[i].position, feetBefore[i]));
            Check(maxDrift < 0.02f, "crouching bite keeps both feet planted drift=" + maxDrift);

            int uncovered = 0, checkedVertices = 0;
            Dictionary<string, int> missingBones = new Dictionary<string, int>();
            foreach (SkinnedMeshRenderer source in creature.Visual.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // BakeMesh gives the current posed vertices, and sharedMesh weights share their
                // index order.
                Mesh baked = new Mesh(); source.BakeMesh(baked);
                Vector3[] vertices = baked.vertices; BoneWeight[] weights = source.sharedMesh.boneWeights;
                for (int i = 0; i < vertices.Length; i++)
                {
                    BoneWeight w = weights[i];
                    // Picks the dominant bone; on equal weights the lower slot wins.
                    int bone = w.weight0 >= w.weight1 && w.weight0 >= w.weight2 && w.weight0 >= w.weight3 ? w.boneIndex0
                        : w.weight1 >= w.weight2 && w.weight1 >= w.weight3 ? w.boneIndex1
                        : w.weight2 >= w.weight3 ? w.boneIndex2 : w.boneIndex3;
                    // First throws if a bone has no body part with the same name.
                    BoxCollider owner = creature.Parts.First(p => p.Name == source.bones[bone].name).Box;
                    // The vertex is placed in world space using only the renderer's rotation and
                    // position, then moved into the owner box's local space.
                    Vector3 local = owner.transform.InverseTransformPoint(source.transform.rotation * vertices[i] + source.transform.position);
                    // Vertices outside the box's local bounds are counted in total and per
                    // dominant bone.
                    if (!new Bounds(owner.center, owner.size).Contains(local)) { uncovered++; int previous; missingBones.TryGetValue(source.bones[bone].name, out previous); missingBones[source.bones[bone].name] = previous + 1; }
                    checkedVertices++;
                }
                UnityEngine.Object.Destroy(baked);
            }
            // Lists name=count pairs only when some vertex falls outside its box.
            if (uncovered > 0) Record("BITE_COLLIDER_MISSING " + string.Join(",", missingBones.Select(kv => kv.Key + "=" + kv.Value).ToArray()));
            Check(uncovered == 0, "crouching bite full-body collider coverage vertices=" + checkedVertices + " missing=" + uncovered);
            creature.HoldMovement = true; creature.ResetGait();
            CheckCoverage();
            Record("BITE_GAMEPLAY_REGRESSION_PASS");
        }
    }
}
