// Stand-in for the game: the boot that builds the sandbox world, its services, the unit roster and prefabs.
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace Landfall.TABS
{
    public static class GameBoot
    {
        public const string MapName = "00_Simulation_Day_VC";
        // name, size multiplier, health, flight (0 none, 1 Wings, 2 Fly, 3 balloon), ranged
        static readonly (string name, float size, float health, int flight, bool ranged)[] named =
        {
            ("UNIT_TRIBAL_CLUB", 1f, 4000f, 0, false), ("UNIT_WOBBLER", 1f, 80f, 0, false), ("UNIT_SWORDSMAN", 1f, 150f, 0, false),
            ("UNIT_VIKING_RIDER_TEST", 1.2f, 300f, 0, false), ("UNIT_VIKING_VALKYRIE", 1f, 200f, 1, false), ("UNIT_WUMBOLIAN_S2", 1.1f, 150f, 0, false),
            ("UNIT_SECRET_ICEGIANT", 3.5563798f, 3000f, 0, false), ("UNIT_SECRET_TREEGIANT", 3f, 3000f, 0, false),
            ("UNIT_SECRET_BANSHEE", 1f, 150f, 2, false), ("UNIT_SECRET_WITCH", 1f, 120f, 2, true), ("SUBUNITS_CROW", .5f, 20f, 1, false),
            ("SUBUNITS_VAMPBAT", .5f, 30f, 1, false), ("UNIT_SECRET_SUPERPEASANT", 1f, 400f, 2, false), ("UNIT_BALLOON_ARCHER", 1f, 100f, 3, true),
        };

        public static bool InBattle => ServiceLocator.GetService<GameState.GameStateManager>().GameState == GameState.GameState.BattleState;

        public static void Boot()
        {
            ServiceLocator.Clear();
            TeamSystem.Current = new TeamSystem();
            UnityEngine.SceneManagement.SceneManager.SetActiveSceneName(MapName);
            var ground = new GameObject("Ground").AddComponent<BoxCollider>();
            ground.size = new Vector3(2000f, 10f, 2000f); ground.transform.position = new Vector3(0f, -5f, 0f);

            var game = new GameObject("GameManager");
            var cursor = new GameObject("PlacementCursor").AddComponent<PlacementCursor>();
            var square = new GameObject("CursorObject").transform; square.SetParent(cursor.transform, false);
            cursor.Bind(square);
            var brush = new UnitPlacementBrush { Cursor = cursor };
            brush.BrushBehaviour = new UnitBrushBehaviour(brush);
            ServiceLocator.RegisterService(new GameState.GameStateManager());
            ServiceLocator.RegisterService(new Landfall.MonoBatch.MonoBatchService());
            ServiceLocator.RegisterService(TeamSystem.Current);
            var modes = game.AddComponent<GameModeService>();
            modes.SetGameMode<SandboxGameMode>();
            modes.CurrentGameMode.Brush = brush;
            ServiceLocator.RegisterService(modes);
            var sounds = new GameObject("SoundPlayer").AddComponent<SoundPlayer>();
            var mixer = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
            for (int i = 0; i < 8; i++)
            {
                var source = new GameObject("AudioPlayer" + i).AddComponent<AudioSource>();
                source.transform.SetParent(sounds.transform, false);
                source.playOnAwake = false; source.outputAudioMixerGroup = mixer;
                sounds.audioPlayers.Add(new AudioPlayer { source = source });
            }
            ServiceLocator.RegisterService(sounds);
            var camera = new GameObject("Main Camera");
            camera.AddComponent<Camera>(); camera.AddComponent<ScreenShake>();
            camera.transform.position = new Vector3(0f, 20f, -40f); camera.transform.LookAt(Vector3.zero);

            var units = LandfallUnitDatabase.Create();
            var content = DM.ContentDatabase.Create().LandfallContentDatabase;
            var icon = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(.5f, .5f));
            var roster = named.ToList();
            for (int i = 1; i <= 40; i++) roster.Add(($"UNIT_PLAIN_{i:00}", 1f, 100f + 10f * (i % 5), 0, i % 4 == 0));
            int id = 100;
            foreach (var entry in roster)
            {
                var bp = ScriptableObject.CreateInstance<UnitBlueprint>();
                bp.name = bp.Name = entry.name;
                bp.Entity = new DatabaseEntity { GUID = new DatabaseID(id++), m_spriteIcon = icon };
                bp.sizeMultiplier = entry.size; bp.health = entry.health;
                bp.forceCost = (uint)(entry.health * entry.size);
                bp.NavmeshType = entry.flight > 0 ? "Air" : "Ground";
                // The ice giant's spawned rigs weigh 16934.402 in all, the vanilla figure.
                float mass = entry.name == "UNIT_SECRET_ICEGIANT" ? 16934.402f / (entry.size * entry.size) : 35f;
                bp.UnitBase = BuildPrefab(entry.name, entry.flight, entry.ranged, entry.name.Contains("RIDER"), mass, entry.size >= 3f ? 200f : 30f);
                bp.RightWeapon = bp.UnitBase.GetComponent<WeaponHandler>().rightWeapon.gameObject;
                units.Add(bp); content.Blueprints[bp.Entity.GUID] = bp;
            }
            string[] factions = { "Tribal", "Viking", "Secret", "Plain" };
            for (int f = 0; f < factions.Length; f++)
            {
                var faction = ScriptableObject.CreateInstance<Faction>();
                faction.name = faction.Name = factions[f]; faction.index = f;
                faction.Entity = new DatabaseEntity { GUID = new DatabaseID(f + 1), m_spriteIcon = icon };
                faction.Units.AddRange(units.Where(u => f == 0 ? u.Name.Contains("TRIBAL") || u.Name == "UNIT_WOBBLER" || u.Name == "UNIT_SWORDSMAN"
                    : f == 1 ? u.Name.Contains("VIKING") || u.Name.Contains("WUMBOLIAN") : f == 2 ? u.Name.Contains("SECRET") || u.Name.Contains("SUBUNITS") || u.Name.Contains("BALLOON")
                    : u.Name.Contains("PLAIN")));
                content.Factions[faction.Entity.GUID] = faction;
            }
            foreach (var map in new[] { MapName, "01_Sandbox_Flat", "02_Sandbox_Hills" })
            {
                var asset = ScriptableObject.CreateInstance<MapAsset>();
                asset.name = asset.MapName = map; content.Maps.Add(asset);
            }
            foreach (var bp in units) Button(bp.Name);
        }

        public static UnitBlueprint Find(string name) =>
            DM.ContentDatabase.Instance().LandfallContentDatabase.Blueprints.Values.FirstOrDefault(b => b.Name == name)
            ?? LandfallUnitDatabase.GetDatabase().List.FirstOrDefault(b => b.Name == name);

        public static Unit Spawn(string blueprintName, Team team, Vector3 position)
        {
            var blueprint = Find(blueprintName);
            if (blueprint == null) return null;
            blueprint.Spawn(position, Quaternion.Euler(0f, team == Team.Red ? 90f : -90f, 0f), team, out var unit);
            return unit;
        }

        // The unit's button in the unit bar, made when first asked for.
        public static UnitButton Button(string blueprintName)
        {
            var bp = Find(blueprintName);
            var existing = GameObject.Find("UnitButton_" + bp.Name);
            if (existing != null) return existing.GetComponent<UnitButton>();
            var button = new GameObject("UnitButton_" + bp.Name).AddComponent<UnitButton>();
            button.Setup(bp.Entity.GUID, true);
            return button;
        }

        // Height of the ground (not units, placement boxes or loose bodies) straight below a point.
        internal static bool GroundBelow(Vector3 point, out float height)
        {
            height = float.NegativeInfinity;
            foreach (var hit in Physics.RaycastAll(point + Vector3.up * .05f, Vector3.down, float.PositiveInfinity, ~0, QueryTriggerInteraction.Ignore))
            {
                var c = hit.collider;
                if (hit.normal.y < .5f || c.gameObject.layer == 23 || c.gameObject.layer == 24 || c.GetComponentInParent<Unit>() != null ||
                    c.GetComponentInParent<Damagable>() != null || c.GetComponentInParent<TeamHolder>() != null || c.GetComponentInParent<PlacementCursor>() != null ||
                    (hit.rigidbody != null && !hit.rigidbody.isKinematic)) continue;
                height = Mathf.Max(height, hit.point.y);
            }
            return !float.IsNegativeInfinity(height);
        }

        // A 2.0-tall body within .25 of the main rig's vertical axis: hip (main rig) and torso capsules, head, feet and hands as kinematic rigidbodies, a weapon in the
        // right hand, and the placement boxes. The prefab is kept inactive.
        static GameObject BuildPrefab(string name, int flight, bool ranged, bool rider, float mass, float damage)
        {
            var root = new GameObject(name); root.SetActive(false);
            var unit = root.AddComponent<Unit>(); var data = root.AddComponent<DataHandler>(); var health = root.AddComponent<HealthHandler>();
            var holder = root.AddComponent<RigidbodyHolder>(); root.AddComponent<TeamHolder>();
            var handler = root.AddComponent<WeaponHandler>();
            unit.data = data; unit.health = health; health.Bind(unit); data.healthHandler = health;
            unit.api = root.AddComponent<UnitAPI>(); unit.agent = root.AddComponent<UnitAgent>();
            data.challengeComponent = root.AddComponent<ChallengeComponent>();
            var rigs = new List<Rigidbody>(); var colliders = new List<Collider>();
            Rigidbody Part(string part, Vector3 at, Vector3 size, float share, int shape)
            {
                var go = new GameObject(part) { layer = 8 };
                go.transform.SetParent(root.transform, false); go.transform.localPosition = at;
                var rig = go.AddComponent<Rigidbody>(); rig.mass = mass * share; rig.isKinematic = true;
                go.AddComponent<RagdollPart>();
                Collider c;
                if (shape == 1) { var s = go.AddComponent<SphereCollider>(); s.radius = size.x * .5f; c = s; }
                else if (shape == 2) { var k = go.AddComponent<CapsuleCollider>(); k.radius = size.x * .5f; k.height = size.y; c = k; }
                else { var b = go.AddComponent<BoxCollider>(); b.size = size; c = b; }
                rigs.Add(rig); colliders.Add(c);
                return rig;
            }
            data.mainRig = data.hip = Part("Hip", new Vector3(0f, 1f, 0f), new Vector3(.5f, .6f, .5f), 10f / 35f, 2);
            data.torso = Part("Torso", new Vector3(0f, 1.4f, 0f), new Vector3(.44f, .5f, .44f), 10f / 35f, 2).transform;
            data.head = Part("Head", new Vector3(0f, 1.8f, 0f), new Vector3(.4f, .4f, .4f), 5f / 35f, 1).transform;
            data.footLeft = Part("FootLeft", new Vector3(-.12f, .1f, .05f), new Vector3(.12f, .2f, .25f), 3f / 35f, 0).transform;
            data.footRight = Part("FootRight", new Vector3(.12f, .1f, .05f), new Vector3(.12f, .2f, .25f), 3f / 35f, 0).transform;
            data.leftHand = Part("HandLeft", new Vector3(-.12f, 1.15f, .12f), new Vector3(.16f, .16f, .16f), 2f / 35f, 1).transform;
            data.rightHand = Part("HandRight", new Vector3(.12f, 1.15f, .12f), new Vector3(.16f, .16f, .16f), 2f / 35f, 1).transform;
            if (rider) data.hip.gameObject.AddComponent<RagdollRider>();
            holder.Init(rigs.ToArray(), colliders.ToArray());

            var weapon = new GameObject(ranged ? "Bow" : "Club") { layer = 8 };
            weapon.transform.SetParent(data.rightHand, false); weapon.transform.localPosition = new Vector3(0f, .3f, 0f);
            weapon.AddComponent<BoxCollider>().size = new Vector3(.06f, .6f, .06f);
            Weapon w = ranged ? weapon.AddComponent<RangeWeapon>() : weapon.AddComponent<MeleeWeapon>();
            w.damage = damage; w.reach = ranged ? 30f : 1.5f; w.cooldown = ranged ? 1.5f : 1f;
            handler.rightWeapon = w;

            foreach (var (box, layer) in new[] { ("UnitBox", 23), ("RaycastCube", 24) })
            {
                var go = new GameObject(box) { layer = layer };
                go.transform.SetParent(root.transform, false);
                var c = go.AddComponent<BoxCollider>(); c.center = new Vector3(0f, 1f, 0f); c.size = new Vector3(.8f, 2f, .8f); c.isTrigger = layer == 24;
                go.AddComponent<DestroyOnBattle>();
            }
            unit.SetSquare(new PlacementSquare { Offset = new Vector3(0f, 1f, 0f), Size = new Vector3(.8f, 2f, .8f) });
            if (flight == 1) root.AddComponent<Wings>(); else if (flight == 2) root.AddComponent<Fly>(); else if (flight == 3) root.AddComponent<BalloonBackPack>();
            return root;
        }
    }
}
