/*
 * Patches the game's unit placement with Harmony so a single blueprint, ShodaiPlugin.Blueprint,
 * uses a larger box-shaped footprint. Prepare computes the footprint from the model bounds and
 * installs postfixes on brush placement, the placement check and the placement cursor. Placed
 * units have their native placement colliders resized to the footprint, placement is refused when
 * the box overlaps another unit, and the cursor is rescaled and moved to match. Every postfix does
 * nothing unless the blueprint involved is ShodaiPlugin.Blueprint.
 */
using System.Reflection;
using HarmonyLib;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace BraneVio.ValdaLor
{
    internal static class ShodaiPlacement
    {
        private static readonly FieldInfo cursorObject=AccessTools.Field(
            typeof(PlacementCursor),"m_cursorObject");
        public static Bounds Footprint {get;private set;}

        /// <summary>
        /// The footprint spans the scaled model in X and Z plus 0.2, is TargetHeight + 4 tall, and
        /// is centred at half of TargetHeight in Y. It is set before any patch is installed, so no
        /// patch can read it unset.
        /// </summary>
        public static void Prepare(Bounds modelBounds)
        {
            var size=modelBounds.size*ShodaiPlugin.VisualScale;
            var center=modelBounds.center*ShodaiPlugin.VisualScale;
            Footprint=new Bounds(
                new Vector3(center.x,ShodaiPlugin.TargetHeight*.5f,center.z),
                new Vector3(size.x+.2f,ShodaiPlugin.TargetHeight+4f,size.z+.2f));
            var harmony=new Harmony("codex.branevio.placement");
            harmony.Patch(AccessTools.Method(typeof(BrushBehaviourBase),
                "PlaceUnitBox"),postfix:new HarmonyMethod(typeof(ShodaiPlacement),
                nameof(Placed)));
            harmony.Patch(AccessTools.Method(typeof(BrushBehaviourBase),"CanPlace"),
                postfix:new HarmonyMethod(typeof(ShodaiPlacement),nameof(CheckFootprint)));
            harmony.Patch(AccessTools.Method(typeof(PlacementCursor),
                "ChangedUnitBrush"),postfix:new HarmonyMethod(typeof(ShodaiPlacement),
                nameof(CursorChanged)));
            harmony.Patch(AccessTools.Method(typeof(PlacementCursor),"Update"),
                postfix:new HarmonyMethod(typeof(ShodaiPlacement),nameof(CursorUpdated)));
        }

        public static bool IsNativePlacementObject(Component c)
        {
            if(c==null) return false;
            var o=c.gameObject;
            // Matches only the game's own placement objects by layer, name and DestroyOnBattle
            // marker, so other box colliders on the unit are left alone.
            return ((o.layer==23 && o.name=="UnitBox") ||
                    (o.layer==24 && o.name=="RaycastCube")) &&
                o.GetComponent<Landfall.TABS.DestroyOnBattle>()!=null;
        }

        private static void Placed(Landfall.TABS.Unit __0)
        {
            if(ShodaiPlugin.Blueprint!=null && __0!=null &&
               __0.unitBlueprint==ShodaiPlugin.Blueprint)
                Refresh(__0);
        }

        /// <summary>
        /// For each native placement collider on the unit, resets its transform and resizes it to
        /// the footprint.
        /// </summary>
        public static void Refresh(Landfall.TABS.Unit unit)
        {
            foreach(var collider in unit.GetComponentsInChildren<BoxCollider>(true))
            {
                if(!IsNativePlacementObject(collider)) continue;
                var t=collider.transform;
                t.localPosition=Vector3.zero;t.localRotation=Quaternion.identity;
                t.localScale=Vector3.one;
                var scale=unit.transform.lossyScale;
                var footprint=Footprint;
                var c=footprint.center;
                var creature=unit.GetComponent<ShodaiCreature>();
                // Shifts the box by the creature's ground level relative to the unit root, so the
                // footprint stays on the ground.
                if(creature!=null) c.y+=creature.GroundLevel-unit.transform.position.y;
                // Dividing by lossyScale cancels the unit's scale, so the box has the footprint's
                // world size. With a scale of 2, a 10 m footprint becomes a local size of 5.
                collider.center=new Vector3(c.x/scale.x,c.y/scale.y,
                    c.z/scale.z);
                collider.size=new Vector3(Footprint.size.x/scale.x,
                    Footprint.size.y/scale.y,Footprint.size.z/scale.z);
                collider.enabled=true;
            }
            // Pushes the changed collider shapes to the physics scene so later overlap queries see
            // them right away.
            Physics.SyncTransforms();
        }

        // For a root-centred native model the vanilla UnitBox centre is the
        // cursor's foot square. Rotate that offset around the user's cursor.
        public static Vector3 RootFromCursor(Landfall.TABS.UnitBlueprint blueprint,
            Vector3 position,Quaternion rotation)
        {
            var offset=blueprint.UnitBase.GetComponent<Landfall.TABS.Unit>()
                .PlacementSquare.Offset;
            offset.y=0f;
            return position-rotation*offset;
        }

        /// <summary>
        /// Postfix on CanPlace. __2 is the cursor position, __3 the rotation, and it can only
        /// change an allowed placement to refused.
        /// </summary>
        private static void CheckFootprint(Landfall.TABS.UnitBlueprint __0,ref Vector3 __2,
            Quaternion __3,ref bool __result)
        {
            if(!__result || ShodaiPlugin.Blueprint==null ||
               __0!=ShodaiPlugin.Blueprint) return;
            var center=RootFromCursor(__0,__2,__3)+__3*Footprint.center;
            Physics.SyncTransforms();
            // Tests only layer 23, where the UnitBox colliders sit, and ignores triggers; any hit
            // that belongs to a Unit refuses placement.
            foreach(var h in Physics.OverlapBox(center,Footprint.extents,__3,
                1<<23,QueryTriggerInteraction.Ignore))
                if(h.GetComponentInParent<Landfall.TABS.Unit>()!=null)
                {__result=false;break;}
        }

        private static void CursorChanged(PlacementCursor __instance,
            Landfall.TABS.UnitBlueprint __0)
        {
            if(ShodaiPlugin.Blueprint!=null && __0==ShodaiPlugin.Blueprint) ApplyCursor(__instance);
        }

        /// <summary>
        /// Runs after every cursor Update, so the cursor keeps the footprint shape each frame while
        /// the active brush spawns this blueprint.
        /// </summary>
        private static void CursorUpdated(PlacementCursor __instance)
        {
            if(ShodaiPlugin.Blueprint==null) return;
            var gameMode=ServiceLocator.GetService<GameModeService>();
            if(gameMode!=null && (object)gameMode.CurrentGameMode!=null &&
               (object)gameMode.CurrentGameMode.Brush!=null &&
               gameMode.CurrentGameMode.Brush.UnitToSpawn==ShodaiPlugin.Blueprint)
                ApplyCursor(__instance);
        }

        private static void ApplyCursor(PlacementCursor cursor)
        {
            // The cursor object is read from a private field through reflection; without it
            // nothing changes.
            var o=cursorObject.GetValue(cursor) as Transform;
            if(o==null) return;
            // Only X and Z scale are changed; the cursor's own height scale is kept.
            var scale=o.localScale;scale.x=Footprint.size.x;scale.z=Footprint.size.z;
            o.localScale=scale;
            var localCenter=Footprint.center;localCenter.y=0f;
            var localFoot=ShodaiPlugin.Blueprint.UnitBase.GetComponent<Landfall.TABS.Unit>()
                .PlacementSquare.Offset;
            localFoot.y=0f;
            // Moves the cursor by the footprint centre minus the native foot offset, rotated with
            // the cursor, and keeps its height unchanged.
            var position=cursor.transform.position+o.rotation*(localCenter-localFoot);
            position.y=o.position.y;o.position=position;
        }
    }
}
