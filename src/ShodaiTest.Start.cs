/*
 * Runs automated in-game checks of the creature mod and reports them line by line. On startup it
 * logs readiness; with --trait-suite it loads a fixed simulation map, waits for the scene to
 * settle, then runs the one suite picked by the first matching command-line flag. Record appends
 * each result to trait_report.txt under Root and to the plugin log, while Check logs PASS or FAIL
 * and throws on failure, which ends the running coroutine. Update polls trait_command.txt so an
 * outside tool can trigger map loads, suites, captures or the demo by rewriting that file. Suites
 * share the subject, creature and placementBrush fields, so these must be set before the helpers
 * that read them run.
 */
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using TFBGames;

namespace BraneVio.ValdaLor
{
    public sealed partial class ShodaiTest : MonoBehaviour
    {
        /// <summary>
        /// Each call opens and appends to the report file, so lines from successive runs pile up in
        /// the same file.
        /// </summary>
        public static void Record(string s)
        {
            File.AppendAllText(Root+"trait_report.txt", s+"\n");
            ShodaiPlugin.Log.LogInfo(s);
        }
        /// <summary>
        /// The last command text acted on; Update only acts when the trimmed file contents differ
        /// from it, so writing the same command twice in a row runs it once.
        /// </summary>
        private string lastCommand;
        /// <summary>
        /// Unity runs Start as a coroutine because it returns IEnumerator, which lets the suite
        /// wait across frames and seconds here.
        /// </summary>
        private IEnumerator Start()
        {
            // Seeding lastCommand from the command file already on disk keeps a command left over from an
            // earlier run from firing again on startup.
            if(File.Exists(Root+"trait_command.txt")) lastCommand=File.ReadAllText(Root+"trait_command.txt").Trim();
            // Keeps frames and coroutines advancing when the window loses focus, which an
            // unattended run relies on.
            Application.runInBackground=true;
            Record("READY scene="+SceneManager.GetActiveScene().name);
            // Without this flag nothing more happens here and the component only answers file
            // commands through Update.
            if(Environment.GetCommandLineArgs().Contains("--trait-suite"))
            {
                // Realtime waits ignore Time.timeScale, which later suites change.
                yield return new WaitForSecondsRealtime(5f);
                LoadMap();
                // Waits at most 1200 frames, about 20 s at 60 fps, for a loaded scene that is
                // neither a menu nor BootScene; if the limit runs out the suite starts anyway.
                for(int i=0;i<1200;i++) if(!TABSSceneManager.IsLoading&&SceneManager.GetActiveScene().name.ToLower().Contains("menu")==false&&SceneManager.GetActiveScene().name!="BootScene") break; else yield return null;
                yield return new WaitForSecondsRealtime(2f);
                // Flags are tested in this order and the first match wins, so two flags at once
                // run only the earlier one; --white-heat-demo and --white-heat-damage-only run the
                // same suite, and no suite flag falls through to Suite.
                if(Environment.GetCommandLineArgs().Contains("--seismic-only")) yield return SeismicSuite();
                else if(Environment.GetCommandLineArgs().Contains("--arm-eye-only")) yield return ArmVisualSuite();
                else if(Environment.GetCommandLineArgs().Contains("--ragdoll-only")) yield return RagdollSuite();
                else if(Environment.GetCommandLineArgs().Contains("--music-only")) yield return MusicSuite();
                else if(Environment.GetCommandLineArgs().Contains("--air-inspect")) yield return AirInspectSuite();
                else if(Environment.GetCommandLineArgs().Contains("--height-scale-only")) yield return HeightScaleSuite();
                else if(Environment.GetCommandLineArgs().Contains("--air-speed-only")) yield return AirSpeedSuite();
                else if(Environment.GetCommandLineArgs().Contains("--air-facing-only")) yield return AirFacingSuite();
                else if(Environment.GetCommandLineArgs().Contains("--foot-audio-only")) yield return FootAudioSuite();
                else if(Environment.GetCommandLineArgs().Contains("--white-heat-demo")) yield return WhiteHeatDamageSuite();
                else if(Environment.GetCommandLineArgs().Contains("--white-heat-damage-only")) yield return WhiteHeatDamageSuite();
                else if(Environment.GetCommandLineArgs().Contains("--dorsal-glow-only")) yield return DorsalChargeSuite();
                else if(Environment.GetCommandLineArgs().Contains("--roar-bright-step-only")) yield return RoarBrightStepSuite();
                else if(Environment.GetCommandLineArgs().Contains("--placement-only")) yield return PlacementSuite();
                else if(Environment.GetCommandLineArgs().Contains("--air-pursuit-only")) yield return AirPursuitSuite();
                else if(Environment.GetCommandLineArgs().Contains("--air-approach-only")) yield return AirApproachSuite();
                else if(Environment.GetCommandLineArgs().Contains("--air-ultimate-only")) yield return AirUltimateSuite();
                else if(Environment.GetCommandLineArgs().Contains("--air-only")) yield return AirCombatSuite();
                else if(Environment.GetCommandLineArgs().Contains("--bite-only")) yield return BiteReliabilitySuite();
                else yield return Suite();
            }
        }
        private IEnumerator BiteReliabilitySuite()
        {
            // This flag skips the fixture below entirely and quits right after the gameplay
            // regression.
            if(Environment.GetCommandLineArgs().Contains("--bite-gameplay-only"))
            {
                yield return BiteGameplayRegression();
                Application.Quit(0);
                yield break;
            }
            // The baseline flag is handed to every case and here only changes the closing marker.
            bool baseline=Environment.GetCommandLineArgs().Contains("--bite-baseline");
            Record("BITE_RELIABILITY_START baseline="+baseline);
            subject=Spawn(ShodaiPlugin.Blueprint,new Vector3(-12f,Ground(new Vector3(-12f,0,0)),0),Team.Red);
            // Waits up to 1000 frames for the creature component to appear; if it never does,
            // creature is null and the Check below throws.
            for(int i=0;i<1000&&subject.GetComponent<ShodaiCreature>()==null;i++) yield return null;
            creature=subject.GetComponent<ShodaiCreature>();
            Check(creature!=null,"bite fixture uses current 14-Wobbler Godzilla");
            creature.HoldMovement=true;
            // Battle is entered only after HoldMovement is set on the fixture.
            ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>().EnterBattleState();
            // WaitForSeconds uses scaled time, so at timeScale 2 the 12.4 s wait below passes in
            // about 6.2 s of real time.
            Time.timeScale=2f;
            yield return new WaitForSeconds(12.4f);
            // Cases run one after another with at most one variation flag true each; a failed
            // Check throws, so later cases and the Quit below are skipped.
            yield return BiteCase("stationary_left",false,false,false,false,baseline);
            yield return BiteCase("outer_right",true,false,false,false,baseline);
            yield return BiteCase("moving_target",false,true,false,false,baseline);
            yield return BiteCase("ice_giant",false,false,true,false,baseline);
            yield return BiteCase("target_escapes",false,false,false,true,baseline);
            Record(baseline?"BITE_BASELINE_DONE":"BITE_RELIABILITY_PASS");
            Application.Quit(0);
        }
        /// <summary>
        /// Calls the brush's CanPlace through reflection, so any Harmony patches on it take part in
        /// the answer. The placement square offset is flattened to y=0 and rotated into the
        /// placement rotation, so a yaw of 90° turns an offset of (1,0,0) into (0,0,-1). Needs
        /// placementBrush, which PlacementSuite sets.
        /// </summary>
        private bool NativeCanPlace(UnitBlueprint bp,Vector3 root,Quaternion rotation)
        {
            PlacementSquare square=bp.UnitBase.GetComponent<Unit>().PlacementSquare;
            Vector3 offset=square.Offset;
            offset.y=0f;
            object[] args=new object[] { bp, Team.Red, root+rotation*offset, rotation, false };
            return (bool)AccessTools.Method(typeof(BrushBehaviourBase),"CanPlace").Invoke(placementBrush,args);
        }
        /// <summary>
        /// Unlike NativeCanPlace, the point is passed as given with no footprint offset. The
        /// eleven-entry argument array must match Place's parameter list or Invoke throws.
        /// </summary>
        private Unit NativePlace(UnitBlueprint bp,Vector3 p,Quaternion rotation)
        {
            MethodInfo place=AccessTools.Method(typeof(BrushBehaviourBase),"Place");
            object[] args=new object[] { bp, Team.Red, p, rotation, false, false, null, false, true, false, 0 };
            return (Unit)place.Invoke(placementBrush,args);
        }
        /// <summary>
        /// Places units through the game's own brush and checks that occupancy, overlap rejection,
        /// the preview cursor and battle-start cleanup agree with the mod's footprint. Checks run
        /// in sequence, and any failure throws and ends the suite before Quit.
        /// </summary>
        private IEnumerator PlacementSuite()
        {
            Record("PLACEMENT_SUITE_START");
            UnitPlacementBrush brush=ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>().CurrentGameMode.Brush;
            // Must be set before the first NativeCanPlace or NativePlace call, which invoke
            // methods on it.
            placementBrush=brush.BrushBehaviour;
            // A yaw of 90° is also the facing Spawn gives the red team.
            Quaternion rot=Quaternion.Euler(0f,90f,0f);
            Vector3 start=new Vector3(-32f,0f,0f);
            start.y=Ground(start);
            PlacementSquare sourceSquare=ShodaiPlugin.Blueprint.UnitBase.GetComponent<Unit>().PlacementSquare;
            PlacementSquare normalSquare=ShodaiPlugin.Wobbler.UnitBase.GetComponent<Unit>().PlacementSquare;
            brush.SetBrushUnit(ShodaiPlugin.Blueprint.Entity.GUID);
            Check(NativeCanPlace(ShodaiPlugin.Blueprint,start,rot),"empty ground accepts Godzilla through original brush");
            subject=NativePlace(ShodaiPlugin.Blueprint,start,rot);
            // Runs in the same frame as the placement, before any yield, so occupancy has to exist
            // before the creature component initializes.
            Check(!NativeCanPlace(ShodaiPlugin.Blueprint,start,rot),"second Godzilla blocked immediately before visual initialization");
            for(int i=0;i<1000&&subject.GetComponent<ShodaiCreature>()==null;i++) yield return null;
            creature=subject.GetComponent<ShodaiCreature>();
            creature.HoldMovement=true;
            yield return new WaitForSeconds(0.3f);
            // First throws if no child collider has this name.
            BoxCollider box=subject.GetComponentsInChildren<BoxCollider>().First(c=>c.gameObject.name=="UnitBox");
            BoxCollider ray=subject.GetComponentsInChildren<BoxCollider>().First(c=>c.gameObject.name=="RaycastCube");
            Record("PLACEMENT_DEBUG box="+box.enabled+" ray="+ray.enabled+" listener="+box.GetComponent<DestroyOnBattle>().enabled+" rootDetect="+creature.Body.detectCollisions+" boxDetect="+box.attachedRigidbody.detectCollisions+" center="+box.bounds.center+" size="+box.bounds.size+" trigger="+box.isTrigger);
            Vector3 queryCenter=start+rot*ShodaiPlacement.Footprint.center;
            // Pushes transform changes into physics so OverlapBox sees current positions; the mask
            // 1<<23 queries layer 23 only.
            Physics.SyncTransforms();
            Record("PLACEMENT_QUERY expected="+queryCenter+" root="+subject.transform.position+" rotation="+subject.transform.eulerAngles+" footprint="+ShodaiPlacement.Footprint+" hits="+string.Join(",",Physics.OverlapBox(queryCenter,ShodaiPlacement.Footprint.extents,rot,1<<23,QueryTriggerInteraction.Ignore).Select(c=>c.name+":"+(c.GetComponentInParent<Unit>()!=null)).ToArray()));
            // Records which Harmony owners have patched CanPlace.
            Record("PLACEMENT_PATCH owners="+string.Join(",",Harmony.GetPatchInfo(AccessTools.Method(typeof(BrushBehaviourBase),"CanPlace")).Owners.ToArray()));
            Check(box.enabled&&ray.enabled&&box.GetComponent<DestroyOnBattle>().enabled,"native occupancy and remove-hover boxes survive creature initialization");
            Check(!NativeCanPlace(ShodaiPlugin.Blueprint,start,rot),"same-position Godzilla remains blocked after full initialization");
            // A 90° yaw swaps the footprint's x and z in world-space bounds; for a footprint sized
            // (10,8,20) the box bounds should be (20,8,10).
            Check(Vector3.Distance(box.bounds.size,new Vector3(ShodaiPlacement.Footprint.size.z,ShodaiPlacement.Footprint.size.y,ShodaiPlacement.Footprint.size.x))<0.02f,"rotated native occupancy matches actual Godzilla footprint");
            // With this rotation, local right (1,0,0) becomes world (0,0,-1).
            Vector3 side=rot*Vector3.right;
            // Shifting by three quarters of the footprint width leaves a quarter-width overlap
            // with the first footprint.
            Vector3 overlap=start+side*(ShodaiPlacement.Footprint.size.x*0.75f);
            overlap.y=Ground(overlap);
            Check(!NativeCanPlace(ShodaiPlugin.Blueprint,overlap,rot),"partial footprint overlap rejects neighboring Godzilla");
            // A full width plus 5 units leaves a 5-unit gap between the two footprints.
            Vector3 clear=start+side*(ShodaiPlacement.Footprint.size.x+5f);
            clear.y=Ground(clear);
            Check(NativeCanPlace(ShodaiPlugin.Blueprint,clear,rot),"separated footprint still allows another Godzilla");
            Unit second=NativePlace(ShodaiPlugin.Blueprint,clear,rot);
            yield return new WaitForSeconds(0.3f);
            Check(second.GetComponent<ShodaiCreature>()!=null,"separated second Godzilla initializes normally");
            // Uses the subject's real position rather than start, so any shift at spawn is
            // included.
            Vector3 inside=subject.transform.position+rot*ShodaiPlacement.Footprint.center;
            inside.y=Ground(inside);
            Check(!NativeCanPlace(ShodaiPlugin.Wobbler,inside,rot),"ordinary unit cannot be placed inside Godzilla footprint");
            Vector3 normalPoint=new Vector3(-45f,0f,70f);
            normalPoint.y=Ground(normalPoint);
            Check(NativeCanPlace(ShodaiPlugin.Wobbler,normalPoint,rot),"ordinary unit still places on empty ground");
            NativePlace(ShodaiPlugin.Wobbler,normalPoint,rot);
            yield return new WaitForSeconds(0.1f);
            Check(!NativeCanPlace(ShodaiPlugin.Wobbler,normalPoint,rot),"ordinary versus ordinary overlap keeps native rejection");
            Check(!NativeCanPlace(ShodaiPlugin.Blueprint,normalPoint,rot),"Godzilla cannot be placed on an existing ordinary unit");
            brush.SetBrushUnit(ShodaiPlugin.Blueprint.Entity.GUID);
            // The cursor object is a non-public field, read through reflection.
            Transform display=(Transform)AccessTools.Field(typeof(PlacementCursor),"m_cursorObject").GetValue(brush.Cursor);
            Check(Mathf.Abs(display.localScale.x-ShodaiPlacement.Footprint.size.x)<0.01f&&Mathf.Abs(display.localScale.z-ShodaiPlacement.Footprint.size.z)<0.01f,"Godzilla placement preview uses matching footprint dimensions");
            brush.SetBrushUnit(ShodaiPlugin.Wobbler.Entity.GUID);
            // An ordinary unit's preview is its square size times the blueprint's sizeMultiplier.
            Check(Mathf.Abs(display.localScale.x-normalSquare.Size.x*ShodaiPlugin.Wobbler.sizeMultiplier)<0.01f,"switching to ordinary unit restores original preview scale");
            // Confirms the footprint change did not write into the blueprint's shared prefab
            // placement square.
            Check(ShodaiPlugin.Blueprint.UnitBase.GetComponent<Unit>().PlacementSquare.Size==sourceSquare.Size,"shared native tree-giant prefab is unchanged");
            Check(creature.Parts.Count==28&&subject.data.maxHealth==ShodaiPlugin.Health&&ShodaiPlugin.Blueprint.forceCost==1000000u,"body colliders health and million price remain unchanged");
            ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>().EnterBattleState();
            Time.timeScale=1f;
            yield return new WaitForSeconds(0.3f);
            // Destroyed Unity objects compare equal to null, so this passes once both boxes have
            // been destroyed.
            Check(box==null&&ray==null,"native placement boxes remove themselves on battle start");
            Check(creature.Roaring&&creature.RoarCount==1&&creature.Body.isKinematic,"opening roar and knockback immunity still initialize");
            Record("PLACEMENT_SUITE_PASS");
            Application.Quit(0);
        }
        /// <summary>
        /// Renders the camera once into rt, copies a 1280x720 region into tex, writes it as a PNG
        /// under Root and returns the pixels. rt and tex must be at least 1280x720. The active
        /// render texture and the camera target are restored afterwards so normal display resumes.
        /// </summary>
        private Color32[] CaptureBrightnessImage(RenderTexture rt,Texture2D tex,string name)
        {
            camera.targetTexture=rt;
            RenderTexture previous=RenderTexture.active;
            camera.Render();
            RenderTexture.active=rt;
            tex.ReadPixels(new Rect(0f,0f,1280f,720f),0,0);
            tex.Apply();
            Color32[] pixels=tex.GetPixels32();
            File.WriteAllBytes(Root+name,tex.EncodeToPNG());
            RenderTexture.active=previous;
            camera.targetTexture=null;
            return pixels;
        }
        /// <summary>
        /// First throws if no map has this name. The game mode is set before the load request.
        /// </summary>
        private void LoadMap()
        {
            MapAsset map=DM.ContentDatabase.Instance().LandfallContentDatabase.GetMapAssetsOrdered().First(m=>m.MapName=="00_Simulation_Day_VC");
            ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>().SetGameMode<TraitValidationMode>();
            TABSSceneManager.LoadMap(map,false);
            Record("MAP_REQUEST "+map.MapName);
        }
        private void Update()
        {
            // Unscaled time keeps the 0.3 s polling rate steady whatever timeScale a suite sets.
            poll+=Time.unscaledDeltaTime;
            if(poll<0.3f) return;
            poll=0f;
            string path=Root+"trait_command.txt";
            if(!File.Exists(path)) return;
            string command=File.ReadAllText(path).Trim();
            if(command==lastCommand) return;
            // Stored before running the command, so a command that throws is not retried on every
            // poll.
            lastCommand=command;
            try
            {
                if(command=="map") LoadMap();
                // Only suite and demo check running; map, preview and wire run whenever their text
                // appears.
                if(command=="suite"&&!running) StartCoroutine(Suite());
                if(command=="preview") Capture("trait_preview.png",false);
                if(command=="wire") Capture("trait_colliders.png",true);
                if(command=="demo"&&!running) StartCoroutine(Demo());
            }
            catch(Exception e)
            {
                // Catches only exceptions thrown while the command is being dispatched here.
                Record("FAIL "+e);
            }
        }
        /// <summary>
        /// The throw on failure ends the calling coroutine, so later checks in it never run.
        /// </summary>
        private void Check(bool ok,string s)
        {
            Record((ok?"PASS ":"FAIL ")+s);
            if(!ok) throw new Exception(s);
        }
        /// <summary>
        /// Wobbler blueprints are copied before forceNoRandomSize is set, so the shared blueprint
        /// is left as it was; each such call makes a new copy. Red units face yaw 90 and any other
        /// team faces -90.
        /// </summary>
        private Unit Spawn(UnitBlueprint bp,Vector3 p,Team team,float size=1f)
        {
            if(bp==ShodaiPlugin.Wobbler)
            {
                bp=Instantiate(bp);
                bp.forceNoRandomSize=true;
            }
            Unit unit;
            bp.Spawn(p,Quaternion.Euler(0f,team==Team.Red?90:-90,0f),team,out unit,size,false,true,0,null);
            return unit;
        }
        private float Ground(Vector3 p)
        {
            // The ray starts 100 units above p and reaches 200 below it; RaycastAll gives no
            // order, so hits are sorted nearest first.
            foreach(RaycastHit hit in Physics.RaycastAll(p+Vector3.up*100f,Vector3.down,300f,-1,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance))
            {
                // Skips the placement cursor, layers 23 and 24, any unit, and surfaces whose
                // normal.y is 0.5 or less, steeper than about 60°.
                if(hit.collider.GetComponentInParent<PlacementCursor>()==null&&hit.collider.gameObject.layer!=23&&hit.collider.gameObject.layer!=24&&hit.collider.GetComponentInParent<Unit>()==null&&hit.normal.y>0.5f) return hit.point.y;
            }
            throw new Exception("No ground at "+p);
        }
        /// <summary>
        /// Compares the scaled creature with a copy shrunk back by 1.8, checking rendered size and
        /// every damage collider for an 80 percent increase. Needs creature to be set.
        /// </summary>
        private void CheckScaleEighty()
        {
            GameObject copy=ShodaiPlugin.CloneVisual();
            copy.transform.SetPositionAndRotation(creature.Visual.transform.position,creature.Visual.transform.rotation);
            // Dividing the world scale by 1.8 undoes the 80 percent increase so the copy serves as
            // the unscaled reference.
            copy.transform.localScale=creature.Visual.transform.lossyScale/1.8f;
            Bounds scaled=Geometry.Measure(creature.Visual);
            Bounds baseline=Geometry.Measure(copy);
            Check(Mathf.Abs(scaled.size.y/ShodaiPlugin.WobblerHeight-ShodaiPlugin.HeightInWobblers)<0.002f,"actual neutral height is 25.2 Wobblers height="+scaled.size.y.ToString("R"));
            Check(Vector3.Distance(scaled.size,baseline.size*1.8f)<0.003f,"rendered width height and length all increased by 80 percent");
            // ToDictionary throws if two bones share a name.
            Dictionary<string,Transform> bones=copy.GetComponentsInChildren<Transform>().ToDictionary(t=>t.name);
            var boxes=new Dictionary<string,BoxCollider>();
            foreach(KeyValuePair<string,Bounds> pair in ShodaiPlugin.CollisionBounds)
            {
                Bounds bounds=pair.Value;
                // Bounds.Expand adds 0.05 to the full size, 0.025 on each side, and the size below
                // is floored at 0.04 per axis.
                bounds.Expand(0.05f);
                GameObject holder=new GameObject("OldScale_Collision_"+pair.Key);
                // Throws if a collision entry names a bone the copy lacks.
                holder.transform.SetParent(bones[pair.Key],false);
                BoxCollider box=holder.AddComponent<BoxCollider>();
                box.center=bounds.center;
                box.size=Vector3.Max(bounds.size,Vector3.one*0.04f);
                boxes.Add(pair.Key,box);
            }
            Physics.SyncTransforms();
            // The largest size difference over all parts is the error tested below.
            float error=creature.Parts.Max(p=>Vector3.Distance(p.Box.bounds.size,boxes[p.Name].bounds.size*1.8f));
            Check(creature.Parts.Count==28&&error<0.003f,"all 28 solid damage colliders increased by 80 percent max dimension error="+error);
            // The reference boxes are disabled before the copy is destroyed.
            foreach(BoxCollider box in boxes.Values) box.enabled=false;
            DestroyImmediate(copy);
            Record("SCALE_EIGHTY_HEIGHT="+scaled.size.y+" BASELINE_HEIGHT="+baseline.size.y);
        }
    }
}
