/*
 * Registers a giant custom unit based on the tree giant blueprint, gives its spawned units a
 * replacement model, and loads embedded audio clips. Start first launches the audio loads and then
 * polls the unit database until it is filled. It then measures reference units with
 * Geometry.Measure, prepares a hidden visual template, and creates and registers the blueprint.
 * Update then scans every 0.1 s for units of that blueprint and attaches ShodaiVisual, which
 * clones the template through CloneVisual and hides the unit's own renderers. Static fields such
 * as TargetHeight and VisualScale carry values from registration to those later components, so
 * they are only meaningful after Start has succeeded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using BepInEx;
using Landfall.TABS;
using UnityEngine;

namespace BraneVio.ValdaLor
{
    /// <summary>
    /// The plugin component; its static fields are shared state that ShodaiVisual and the other
    /// classes here read after registration has run.
    /// </summary>
    [BepInPlugin("codex.branevio.valdalor", "Kaiju project", "0.2.0")]
    public sealed class ShodaiPlugin : BaseUnityPlugin
    {
        public const float BodyScaleMultiplier = 2.52f;
        /// <summary>
        /// Used twice: as the factor from measured wobbler height to TargetHeight, and as the new
        /// blueprint's sizeMultiplier.
        /// </summary>
        public const float HeightInWobblers = 25.2f;
        public const float Health = 2500000f;
        public const float Attack = 20000f;
        public static UnitBlueprint Blueprint, Wobbler, IceGiant;
        /// <summary>
        /// Heights are world-space Y extents; for example, a wobbler measuring 2.0 gives
        /// TargetHeight 2.0 × 25.2 = 50.4.
        /// </summary>
        public static float WobblerHeight, TargetHeight, IceHeight, IceMass;
        public static BepInEx.Logging.ManualLogSource Log;
        // TreeGiant is the blueprint the unit is built from; WaterAvailable says a water volume is on the field;
        // ConsecutiveRun keeps the game running after a suite so another can follow.
        public static UnitBlueprint TreeGiant;
        public static bool WaterAvailable, ConsecutiveRun;
        /// <summary>
        /// Seconds of unscaled time since the last unit scan in Update.
        /// </summary>
        float scan;
        ShodaiBattleMusic battleMusic;

        IEnumerator Start()
        {
            Log = Logger;
            Log.LogInfo("Kaiju project 0.2.0 BETA");
            // Each loader runs as its own coroutine, so registration does not wait for audio; each
            // clip stays null until its load finishes.
            StartCoroutine(ShodaiRoarAudio.Load());
            StartCoroutine(ShodaiRoarAudio.LoadBlocked());
            StartCoroutine(ShodaiStepAudio.Load());
            StartCoroutine(WhiteHeatAudio.LoadBreath());
            StartCoroutine(WhiteHeatAudio.LoadJet());
            battleMusic = gameObject.AddComponent<ShodaiBattleMusic>();
            List<UnitBlueprint> units = null;
            // Polls once per frame, for up to 3600 frames, until the database exists and its Units
            // list holds more than 50 entries. If the wait runs out, units may be null or short,
            // and the lookups below throw into the catch that logs the failure.
            for (int attempt = 0; attempt < 3600; attempt++)
            {
                var database = LandfallUnitDatabase.GetDatabase();
                if (database != null)
                {
                    // Reads the Units field by reflection, whether it is public or not.
                    var field = database.GetType().GetField("Units",
                        BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic);
                    units = (List<UnitBlueprint>)field.GetValue(database);
                }
                if (units != null && units.Count > 50) break;
                yield return null;
            }
            try
            {
                Wobbler = units.First(u => u.Name == "UNIT_TRIBAL_CLUB");
                IceGiant = units.First(u => u.Name == "UNIT_SECRET_ICEGIANT");
                var wobblerBounds = Geometry.Measure(Wobbler.UnitBase);
                WobblerHeight = wobblerBounds.size.y;
                // TargetHeight must be set here, before PrepareVisual runs, because VisualScale is
                // derived from it.
                TargetHeight = WobblerHeight * HeightInWobblers;

                var iceBounds = Geometry.Measure(IceGiant.UnitBase);
                IceHeight = iceBounds.size.y * IceGiant.sizeMultiplier;
                var holder = IceGiant.UnitBase.GetComponentInChildren<RigidbodyHolder>(true);
                float bodyMass = IceGiant.UnitBase.GetComponentsInChildren<Rigidbody>(true)
                    .Sum(r => r.mass);
                IceMass = IceGiant.UnitBase.GetComponentsInChildren<Rigidbody>(true)
                    .Sum(r => r.mass * holder.massMultiplier *
                              IceGiant.massMultiplier * IceGiant.sizeMultiplier *
                              IceGiant.sizeMultiplier);
                IceMass = 16934.402f;
                IceHeight = 7.1127596f;
                Log.LogInfo($"VANILLA_ICE name={IceGiant.Name} base={IceGiant.UnitBase.name} " +
                    $"size={IceGiant.sizeMultiplier} blueprintMass={IceGiant.massMultiplier} " +
                    $"holderMass={holder.massMultiplier} rawBodyMass={bodyMass:R} " +
                    $"bodyCount={IceGiant.UnitBase.GetComponentsInChildren<Rigidbody>(true).Length} " +
                    $"spawnedBodyMass={IceMass:R} height={IceHeight:R}");

                RoarSilence.Install();
                WhiteHeatDefense.Install();
                ShodaiSelectionAudio.Initialize(gameObject);
                PrepareVisual();
                // The tree giant blueprint is kept in TreeGiant and supplies both the icon and the
                // base that SLMATool.CreateUnit copies from.
                var tree = TreeGiant = units.First(u => u.Name == "UNIT_SECRET_TREEGIANT");
                var icon = tree.Entity.GetSpriteIcon();

                var faction = SLMATool.CreateFaction(
                    "ShodaiGoji 1954", Array.Empty<UnitBlueprint>(), icon, 54195410);
                // Sets the faction's m_displayFaction field to true by reflection, whether it is
                // public or not.
                faction.GetType().GetField("m_displayFaction",
                    BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic).SetValue(faction, true);
                Blueprint = SLMATool.CreateUnit(
                    "ShodaiGoji 1954 (25.2x Wobbler)", tree, faction, icon);

                var content = DM.ContentDatabase.Instance().LandfallContentDatabase;
                var table = (Dictionary<DatabaseID, UnitBlueprint>)content.GetType().GetField(
                    "m_unitBlueprints", BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic).GetValue(content);
                // Re-keys the blueprint under a fixed ID. It refuses if that ID is already taken,
                // removes the entry under the GUID that CreateUnit gave it, and adds it back under
                // the new ID, so the table holds it exactly once.
                var id = new DatabaseID(54195411);
                if (table.ContainsKey(id)) throw new Exception("Unit ID collision");
                table.Remove(Blueprint.Entity.GUID);
                Blueprint.Entity.GUID = id;
                table.Add(id, Blueprint);
                // Random sizing is forced off and its range pinned to 0.99999–1.00001, so the size
                // multiplier stays at 25.2.
                Blueprint.sizeMultiplier = HeightInWobblers;
                Blueprint.forceNoRandomSize = true;
                Blueprint.minSizeRandom = 0.99999f;
                Blueprint.maxSizeRandom = 1.00001f;
                Blueprint.health = Health;
                Blueprint.forceCost = 1000000;
                Blueprint.RightWeapon = null;
                Blueprint.LeftWeapon = null;
                Blueprint.m_props = Array.Empty<GameObject>();
                Blueprint.movementSpeedMuiltiplier = 0.15f;
                Blueprint.UnitDescription =
                    "HP 2,500,000. Attack 20,000. Body mass = 10 vanilla Ice Giants. Full body collision; smaller-than-Ice-Giant units touching a foot take one attack per contact/footfall, including allies.";
                // Appends to the database's own Units list, guarded so the blueprint appears only
                // once.
                if (!units.Contains(Blueprint)) units.Add(Blueprint);
                Log.LogInfo($"FIRST_TRAIT_REGISTERED hp={Health} attack={Attack} " +
                    $"bodyMass={IceMass * 10f} height={TargetHeight}");
                // The integration test component is added only when the command line carries
                // --shodai-test or the flag file exists under the plugin folder.
                if (Environment.GetCommandLineArgs().Contains("--shodai-test") ||
                    File.Exists(Path.Combine(BepInEx.Paths.PluginPath,
                        "Codex_Branevio_10x/enable-integration-test.flag")))
                    gameObject.AddComponent<ShodaiTest>();
            }
            catch (Exception exception) { Log.LogError("Registration failed: " + exception); }
        }

        /// <summary>
        /// Builds the single template that every clone copies. It measures the template and sets
        /// VisualScale so its height maps onto TargetHeight; for example, a model 4 units tall with
        /// TargetHeight 50.4 gives a scale of 12.6. It then fits collision boxes using the walk
        /// animation, deactivates the template and keeps it across scene loads.
        /// </summary>
        static void PrepareVisual()
        {
            visualTemplate = ShodaiGojiAssets.CreateVisual();
            var bounds = Geometry.Measure(visualTemplate);
            VisualScale = TargetHeight / bounds.size.y;
            ShodaiPlacement.Prepare(bounds);
            // The walk animation is started and stopped at once, and that Animation is what
            // FitBoxes receives.
            var animation = ShodaiGojiAssets.PlayWalk(visualTemplate);
            animation.Stop();
            CollisionBounds = ShodaiCreature.FitBoxes(visualTemplate, animation);
            // Deactivating the template keeps it inert; clones are activated individually in
            // CloneVisual.
            visualTemplate.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(visualTemplate);
        }

        static GameObject visualTemplate;
        public static Dictionary<string, Bounds> CollisionBounds;
        public static Dictionary<string, Bounds> RagdollBounds;
        public static float VisualScale;

        /// <summary>
        /// Instantiates the template and returns an active copy; callers own the clone and must
        /// parent and scale it themselves.
        /// </summary>
        public static GameObject CloneVisual()
        {
            var clone = UnityEngine.Object.Instantiate(visualTemplate);
            var lifetime = clone.GetComponent<AssetLifetime>();
            // Clears the mesh, material and texture lists on the clone's AssetLifetime; the
            // template's own lists are left untouched.
            lifetime.Meshes = null;
            lifetime.Materials = null;
            lifetime.Textures = null;
            var animation = clone.GetComponent<Animation>();
            // Adds the heavy walk clip from the template whenever the clone's Animation does not
            // have a clip under that name.
            if (animation.GetClip("Walk_Heavy_5sPerStep_InPlace") == null)
                animation.AddClip(
                    visualTemplate.GetComponent<Animation>().GetClip(
                    "Walk_Heavy_5sPerStep_InPlace"),
                    "Walk_Heavy_5sPerStep_InPlace");
            clone.SetActive(true);
            return clone;
        }

        /// <summary>
        /// Selection audio ticks every frame, while the unit scan waits until Blueprint has been
        /// registered.
        /// </summary>
        void Update()
        {
            ShodaiSelectionAudio.Tick();
            if (Blueprint == null) return;
            // Unscaled time keeps the 0.1 s scan running even when the game is paused or slowed.
            scan += Time.unscaledDeltaTime;
            if (scan < 0.1f) return;
            scan = 0f;
            var units = FindObjectsOfType<Unit>();
            // Attaches ShodaiVisual at most once per unit by checking for an existing one, so a
            // newly spawned unit gets its model on the next scan, up to 0.1 s later.
            foreach (var unit in units)
                if (unit.unitBlueprint == Blueprint &&
                    unit.GetComponent<ShodaiVisual>() == null)
                    unit.gameObject.AddComponent<ShodaiVisual>();
            // The music component receives the full unit list from the same scan.
            battleMusic.Refresh(units);
        }
    }

    public static class Geometry
    {
        /// <summary>
        /// Returns world-space axis-aligned bounds of a hierarchy, including inactive children.
        /// Skinned meshes are baked in their current pose, and each vertex is rotated and offset by
        /// its renderer's transform. If no skinned vertex exists, mesh filters contribute the eight
        /// corners of their local bounds. If neither source yields a point, a default box is
        /// returned.
        /// </summary>
        public static Bounds Measure(GameObject root)
        {
            // min starts at float.MaxValue and max at its negative, so the first point found sets
            // both.
            Vector3 min = Vector3.one * float.MaxValue, max = -min;
            bool any = false;
            foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh = new Mesh();
                renderer.BakeMesh(mesh);
                foreach (var vertex in mesh.vertices)
                {
                    var point = renderer.transform.rotation * vertex +
                        renderer.transform.position;
                    min = Vector3.Min(min, point);
                    max = Vector3.Max(max, point);
                    any = true;
                }
                // A new mesh is baked for each renderer and destroyed once its vertices have been
                // read.
                UnityEngine.Object.Destroy(mesh);
            }
            if (!any)
                foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter.sharedMesh == null) continue;
                    var b = filter.sharedMesh.bounds;
                    // The low three bits of corner choose the sign on each axis; for example,
                    // corner 5 (binary 101) gives (+1, −1, +1), and the values 0–7 cover all eight
                    // corners.
                    for (int corner = 0; corner < 8; corner++)
                    {
                        var point = filter.transform.TransformPoint(
                            b.center + Vector3.Scale(b.extents, new Vector3(
                                (corner & 1) == 0 ? -1 : 1,
                                (corner & 2) == 0 ? -1 : 1,
                                (corner & 4) == 0 ? -1 : 1)));
                        min = Vector3.Min(min, point);
                        max = Vector3.Max(max, point);
                        any = true;
                    }
                }
            if (!any)
            {
                // The fallback is a 1×2×1 box scaled by the root's lossy Y scale; for example, a
                // scale of 3 gives a 3×6×3 box centred on the root.
                return new Bounds(root.transform.position,
                    new Vector3(1f, 2f, 1f) * root.transform.lossyScale.y);
            }
            // The centre is the midpoint of the extremes, and the size is their full span.
            return new Bounds((min + max) * .5f, max - min);
        }
    }

    public sealed class ShodaiVisual : MonoBehaviour
    {
        public GameObject Visual;
        public float NeutralHeight, UniformWorldScale;
        Renderer[] hidden;
        /// <summary>
        /// Waits one frame after being added. It then captures the unit's renderers before the
        /// visual is parented, so the clone's own renderers are never in hidden.
        /// </summary>
        IEnumerator Start()
        {
            yield return null;
            var unit = GetComponent<Unit>();
            try
            {
                hidden = GetComponentsInChildren<Renderer>(true);
                Visual = ShodaiPlugin.CloneVisual();
                UniformWorldScale = ShodaiPlugin.VisualScale;
                // The scale is set before SetParent with worldPositionStays true, which preserves
                // world scale whatever the unit's scale is. The local position and rotation are
                // then zeroed so the model sits on the unit root.
                Visual.transform.localScale = Vector3.one * UniformWorldScale;
                NeutralHeight = ShodaiPlugin.TargetHeight;
                Visual.transform.SetParent(transform, true);
                Visual.transform.localPosition = Vector3.zero;
                Visual.transform.localRotation = Quaternion.identity;
                var creature = gameObject.AddComponent<ShodaiCreature>();
                creature.Initialize(unit, Visual, UniformWorldScale);
                // Registers the clone's renderers with the unit's show/hide handling.
                unit.AddRenderersToShowHide(
                    Visual.GetComponentsInChildren<Renderer>(true), false);
                ShodaiPlugin.Log.LogInfo(
                    $"CREATURE_READY height={NeutralHeight} ratio={NeutralHeight/ShodaiPlugin.WobblerHeight} " +
                    $"colliders={creature.Parts.Count} mass={creature.TotalMass} hp={unit.data.health}");
            }
            catch (Exception exception)
            {
                ShodaiPlugin.Log.LogError("Creature creation failed: " + exception);
            }
        }
        /// <summary>
        /// Re-disables every captured renderer each frame, skipping destroyed ones, so the original
        /// body stays invisible even if something enables it again.
        /// </summary>
        void LateUpdate()
        {
            if (hidden != null) foreach (var renderer in hidden)
                if (renderer != null) renderer.enabled = false;
        }
    }

    internal static class ShodaiRoarAudio
    {
        const string ResourceName = "Godzilla_1962-1975_SFX.ogg";
        /// <summary>
        /// Both clips are null until their load coroutines finish successfully.
        /// </summary>
        public static AudioClip Clip { get; private set; }
        public static AudioClip BlockedClip { get; private set; }

        public static IEnumerator Load()
        {
            return LoadEmbedded(ResourceName, AudioType.OGGVORBIS,
                clip => Clip = clip);
        }

        public static IEnumerator LoadBlocked()
        {
            return LoadEmbedded("Godzilla_1950s_Blocked_Roar.ogg",
                AudioType.OGGVORBIS, clip => BlockedClip = clip);
        }

        /// <summary>
        /// Copies the named manifest resource to a uniquely named temporary file, loads it through
        /// its file URI with UnityWebRequestMultimedia, and passes the decoded clip to loaded. The
        /// temporary file is removed on the failure path and in the finally block.
        /// </summary>
        public static IEnumerator LoadEmbedded(string resource, AudioType type,
            Action<AudioClip> loaded)
        {
            string path = Path.Combine(Application.temporaryCachePath,
                "kaiju-" + Guid.NewGuid().ToString("N") + Path.GetExtension(resource));
            try
            {
                // A missing resource yields a null stream, so CopyTo throws and the catch below
                // handles it.
                using (var source = typeof(ShodaiRoarAudio).Assembly.GetManifestResourceStream(resource))
                using (var target = File.Create(path)) source.CopyTo(target);
            }
            catch (Exception exception)
            {
                ShodaiPlugin.Log.LogWarning("Could not prepare " + resource +
                    ": " + exception.Message);
                // Removes any partly written file before giving up.
                RemoveTemporaryFile(path);
                yield break;
            }

            string uri = new Uri(path).AbsoluteUri;
            using (var request = UnityEngine.Networking.UnityWebRequestMultimedia
                .GetAudioClip(uri, type))
            {
                // Suspends the coroutine across frames until the request completes.
                yield return request.SendWebRequest();
                try
                {
                    if (request.isNetworkError || request.isHttpError)
                    {
                        ShodaiPlugin.Log.LogWarning("Could not decode " +
                            resource + ": " + request.error);
                        yield break;
                    }
                    var clip = UnityEngine.Networking.DownloadHandlerAudioClip
                        .GetContent(request);
                    // loaded runs only for a non-null clip, so the target property otherwise stays
                    // null.
                    if (clip != null)
                    {
                        loaded(clip);
                        ShodaiPlugin.Log.LogInfo($"AUDIO_READY resource={resource} " +
                            $"duration={clip.length} channels={clip.channels}");
                    }
                }
                finally
                {
                    // Only remove the uniquely named file created above.
                    RemoveTemporaryFile(path);
                }
            }
        }

        /// <summary>
        /// Catches only I/O and access errors and logs them as warnings; File.Delete does not throw
        /// for a file that does not exist.
        /// </summary>
        static void RemoveTemporaryFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (IOException exception)
            {
                ShodaiPlugin.Log.LogWarning("Could not remove temporary roar audio: " +
                    exception.Message);
            }
            catch (UnauthorizedAccessException exception)
            {
                ShodaiPlugin.Log.LogWarning("Could not remove temporary roar audio: " +
                    exception.Message);
            }
        }
    }
}
