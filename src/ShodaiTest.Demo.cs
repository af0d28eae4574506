/*
 * Scripted coroutine tests and a recorded demo that put the plugin's creature through its
 * behaviour and log results through Check, Record and Capture. Demo hides every other unit, spawns
 * two targets, enters battle, captures 120 frames of walking and then runs TestBlockRoar with tail
 * contact required. TestBlockRoar freezes blockers and dummies around a foot, then checks the
 * attack sequence roar, stomp, tail sweep, stomp, bite against fixed waits and exact damage
 * values. TestExpandedHeadHit fires a native ProjectileHit down through the enlarged head collider
 * and expects exactly its set damage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Landfall.TABS;
namespace BraneVio.ValdaLor
{
    public sealed partial class ShodaiTest : MonoBehaviour
    {
        private IEnumerator TestExpandedHeadHit()
        {
            var head = creature.Parts.First(p=>p.Name=="Head").Box; Physics.SyncTransforms();
            // The aim point is the head height plus 2 above the centre, and a ray of twice the
            // height plus 4 reaches past the collider's bottom.
            var aim = head.bounds.center+Vector3.up*(head.bounds.size.y+2f);
            // The hit must sit above the ground level plus TargetHeight divided by 1.4.
            Check(head.Raycast(new Ray(aim,Vector3.down),out var rayHit,head.bounds.size.y*2f+4f)&&rayHit.point.y>creature.GroundLevel+ShodaiPlugin.TargetHeight/1.4f,"projectile hits expanded head above the old model height");
            // The probe is rotated to face straight down, along the test ray.
            var probeObject=new GameObject("ExpandedHeadProjectileProbe");probeObject.transform.rotation=Quaternion.LookRotation(Vector3.down,Vector3.forward);var projectile=probeObject.AddComponent<ProjectileHit>();
            // Any array field still null on the new component is set to an empty array of its
            // element type, so Hit reads arrays instead of null.
            foreach(var field in typeof(ProjectileHit).GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance))
                if(field.FieldType.IsArray&&field.GetValue(projectile)==null)field.SetValue(projectile,Array.CreateInstance(field.FieldType.GetElementType(),0));
            SetProbeField(projectile,"damage",432f);SetProbeField(projectile,"allowedHits",1);
            // One frame passes after setup before the health baseline is read.
            yield return null;var before=subject.data.health;
            projectile.Hit(rayHit,1f);
            // The drop must equal the 432 set on the probe exactly.
            Check(before-subject.data.health==432f,"native projectile damages newly enlarged head volume actual="+(before-subject.data.health));
            if(probeObject)Destroy(probeObject);
        }
        private IEnumerator TestBlockRoar(bool requireTailContact)
        {
            creature.HoldMovement=true;creature.ResetGait();yield return new WaitForFixedUpdate();
            // The left foot's box centre, moved to ground height, anchors every spawn below.
            var solidGroundFoot=creature.Parts.First(p=>p.Name=="Foot.L").Box.bounds; var groundCenter=solidGroundFoot.center; groundCenter.y=Ground(groundCenter);
            // Two frozen blockers, 0.3 apart forward, with 500000 health each.
            for(int blocker=0;blocker<2;blocker++){var wall=Spawn(ShodaiPlugin.Wobbler,groundCenter+Vector3.forward*blocker*0.3f,Team.Blue,1f);wall.data.health=wall.data.maxHealth=500000f;wall.FreezeBody();wall.gameObject.AddComponent<TraitTargetLock>();}
            // The target is 25.2 units back. The airborne dummy is 8 up and the Red ally is 1.5
            // further back.
            var target=groundCenter+Vector3.back*25.2f;target.y=Ground(target);var initialTarget=Spawn(ShodaiPlugin.Wobbler,target,Team.Blue,1f);
            var airborne=Spawn(ShodaiPlugin.Wobbler,target+Vector3.up*8+Vector3.back*0.7f,Team.Blue,1f);
            var ally=Spawn(ShodaiPlugin.Wobbler,target+Vector3.back*1.5f,Team.Red,1f); foreach(var dummy in new[]{initialTarget,airborne,ally}){dummy.data.health=dummy.data.maxHealth=50000f;dummy.FreezeBody();dummy.gameObject.AddComponent<TraitTargetLock>();}
            creature.HoldMovement=false;yield return new WaitForSeconds(0.5f);Check(creature.Roaring&&creature.RoarCount==2&&!creature.Walking&&creature.StompCount==0,"two blockers trigger one roar before attack");
            yield return new WaitForSeconds(4f);CheckRoarAudio("blocked");yield return new WaitForSeconds(8.1f);
            Check(!creature.Roaring&&creature.RoarCount==2,"persistent blockers do not repeat the roar");
            // Counting from release, 0.5 + 4 + 8.1 + 1.12 = 13.72 s, which should fall during the
            // stomp wind-up before the foot lands.
            yield return new WaitForSeconds(1.12f);var raisedFoot=creature.Parts.Where(part=>part.Foot).Max(part=>part.Box.bounds.center.y)-groundCenter.y;
            Check(raisedFoot>3.5f&&creature.StompCount==0,"raised stomp foot center above ground="+raisedFoot);Capture("heavy_stomp_preview.png");yield return new WaitForSeconds(0.88f);
            Check(creature.StompCount==1&&creature.LastStompDamage==40000f&&!creature.Walking,"stomp actual direct damage="+creature.LastStompDamage);yield return new WaitForSeconds(3.024f);
            // From 50000 health, the grounded target must lose 2480, the airborne one 480 and the
            // ally nothing.
            Check(initialTarget.data.health==47520f&&airborne.data.health==49520f&&ally.data.health==50000f,"wave ground="+initialTarget.data.health+" airborne="+airborne.data.health+" ally="+ally.data.health);
            yield return new WaitForSeconds(2.05f);
            Check(creature.TailSweepCount==1&&creature.StompCount==1&&creature.RoarCount==2,"attack alternates from stomp to tail sweep");
            // Demo passes true. Callers with low targets pass false and only log the tail damage.
            if(requireTailContact)Check(Mathf.Abs(creature.LastTailDamage-48000f)<1f,"tail sweep applies 48000 to an obstructing enemy actual="+creature.LastTailDamage);
            else Record("INFO low-target tail contact damage="+creature.LastTailDamage+"; bite regression checks attack order without requiring tail contact");
            // Polling stops at a deadline, so a missed stomp fails the check instead of hanging
            // the coroutine.
            Capture("tail_sweep_preview.png");float waitDeadline=Time.time+6f;while(creature.StompCount<2&&Time.time<waitDeadline)yield return null;
            Check(creature.StompCount==2&&creature.TailSweepCount==1,"attack alternates from tail sweep back to stomp");float biteDeadline=Time.time+9f;
            while(creature.BiteCount==0&&Time.time<biteDeadline)yield return null;
            // Bite damage is read 2.95 s after the bite count first changes.
            Check(creature.BiteCount==1&&creature.StompCount==2&&creature.TailSweepCount==2,"bite follows exactly two stomp and tail sweep rounds");yield return new WaitForSeconds(2.45f);Capture("bite_preview.png");yield return new WaitForSeconds(.5f);Check(creature.LastBiteDamage==100000f,"bite actual mouth contact damage="+creature.LastBiteDamage);
        }

        private IEnumerator Demo()
        {
            running = true; Record("DEMO_START");
            foreach (var u in UnityEngine.Object.FindObjectsOfType<Unit>()) if(u!=subject) u.gameObject.SetActive(false);
            // Each dummy gets TraitTargetLock only after a 0.4 s wait following its spawn.
            var bully = Spawn(ShodaiPlugin.Wobbler, subject.transform.position + Vector3.right*35f, Team.Blue, 1f); yield return new WaitForSeconds(.4f); bully.gameObject.AddComponent<TraitTargetLock>();
            var weak = Spawn(ShodaiPlugin.Wobbler, subject.transform.position + Vector3.right*20f, Team.Blue, 1f); weak.data.health=weak.data.maxHealth=20000f; yield return new WaitForSeconds(.4f);
            weak.gameObject.AddComponent<TraitTargetLock>();
            ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>().EnterBattleState(); yield return new WaitForSeconds(.2f);
            // With captureFramerate at 10, game time advances 0.1 s per rendered frame, so 120
            // frames cover 12 s of walking however slow the capture is.
            Directory.CreateDirectory("C:/Users/devuser/Documents/Codex/2026-11-01/x/work/trait_frames");var start=creature.Body.position;creature.ResetGait();creature.Footfalls=0;Time.captureFramerate=10;
            for(int frame=0;frame<120;frame++){
                // If battle state has dropped, it is entered again and an extra frame passes
                // before that frame's capture.
                if(!ShodaiCreature.Battle){ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>().EnterBattleState();yield return null;}
                // Logged on frames 0, 20, …, 100, six lines in total.
                if(frame%20==0)Record("DEMO_MOTION battle="+ShodaiCreature.Battle+" kinematic="+creature.Body.isKinematic+" status="+creature.MotionStatus+" velocity="+creature.Body.velocity+" position="+creature.Body.position);
                // D4 zero-pads the index, so frame 7 is saved as 0007.png.
                Capture("trait_frames/"+frame.ToString("D4")+".png"); yield return null;
            }
            // Resetting captureFramerate to 0 returns to real-time stepping before the timed roar
            // test.
            Time.captureFramerate=0;Check(Vector3.Distance(start,creature.Body.position)>2f && creature.Footfalls>=2,"walking displacement and repeated footfalls");
            yield return TestBlockRoar(true);
            Record("DEMO_DONE footfalls="+creature.Footfalls+" damageEvents="+creature.DamageEvents+" hp="+subject.data.health+" mass="+creature.TotalMass);
            running=false;
        }
     }
}
