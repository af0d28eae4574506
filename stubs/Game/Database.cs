// Stand-in for the game: unit blueprints, factions, the unit and content databases, maps and map loading.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Landfall.TABS
{
    public class UnitBlueprint : ScriptableObject
    {
        public string Name;
        public DatabaseEntity Entity;
        public GameObject UnitBase;
        public float sizeMultiplier = 1f, massMultiplier = 1f, health = 100f;
        public uint forceCost = 100;
        public float minSizeRandom = .95f, maxSizeRandom = 1.05f, movementSpeedMuiltiplier = 1f;
        public GameObject RightWeapon, LeftWeapon;
        public object[] MovementComponents = new object[0];
        public string NavmeshType = "Ground";
        public bool forceNoRandomSize { get; set; }
        public GameObject[] m_props { get; set; } = new GameObject[0];
        public string UnitDescription { get; set; } = "";

        // A copy of the base prefab, scaled by sizeMultiplier (and a random size unless forced), on the team, at full health.
        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, out Unit unit, float size = 1f, bool isClone = false,
            bool registerUnit = true, int clientId = 0, UnitPoolInfo? poolInfo = null)
        {
            var go = Object.Instantiate(UnitBase);
            go.name = Name;
            float scale = sizeMultiplier * size * (forceNoRandomSize ? 1f : Random.Range(minSizeRandom, maxSizeRandom));
            go.transform.SetPositionAndRotation(position, rotation);
            go.transform.localScale = UnitBase.transform.localScale * scale;
            unit = go.GetComponent<Unit>();
            unit.unitBlueprint = this; unit.Team = team;
            foreach (var holder in go.GetComponentsInChildren<TeamHolder>(true)) holder.team = team;
            unit.data.health = unit.data.maxHealth = health;
            var rigs = go.GetComponent<RigidbodyHolder>();
            foreach (var rig in rigs.AllRigs) rig.mass *= rigs.massMultiplier * massMultiplier * scale * scale;
            var weapons = go.GetComponent<WeaponHandler>();
            if (RightWeapon == null && weapons.rightWeapon != null) { Object.DestroyImmediate(weapons.rightWeapon.gameObject); weapons.rightWeapon = null; }
            go.SetActive(true);
            return new[] { go };
        }
    }

    public class Faction : ScriptableObject
    {
        public string Name;
        public DatabaseEntity Entity;
        public List<UnitBlueprint> Units = new List<UnitBlueprint>();
        public int index;
        bool m_displayFaction;
    }

    public class MapAsset : ScriptableObject { public string MapName; }

    public class LandfallUnitDatabase : ScriptableObject
    {
        static LandfallUnitDatabase database;
        List<UnitBlueprint> Units = new List<UnitBlueprint>();
        public static LandfallUnitDatabase GetDatabase() => database;
        internal static List<UnitBlueprint> Create() { database = CreateInstance<LandfallUnitDatabase>(); return database.Units; }
        internal List<UnitBlueprint> List => Units;
    }

    public class LandfallContentDatabase
    {
        Dictionary<DatabaseID, UnitBlueprint> m_unitBlueprints = new Dictionary<DatabaseID, UnitBlueprint>();
        Dictionary<DatabaseID, Faction> m_factions = new Dictionary<DatabaseID, Faction>();
        List<MapAsset> m_maps = new List<MapAsset>();
        public IEnumerable<MapAsset> GetMapAssetsOrdered() => m_maps.ToArray();
        internal Dictionary<DatabaseID, UnitBlueprint> Blueprints => m_unitBlueprints;
        internal Dictionary<DatabaseID, Faction> Factions => m_factions;
        internal List<MapAsset> Maps => m_maps;
        internal DatabaseID FreeID() { int id = 1000; while (m_unitBlueprints.ContainsKey(new DatabaseID(id)) || m_factions.ContainsKey(new DatabaseID(id))) id++; return new DatabaseID(id); }
        internal UnitBlueprint GetUnitBlueprint(DatabaseID id) => m_unitBlueprints.TryGetValue(id, out var bp) ? bp : null;
    }

    // Loading a map names the active scene after it and returns to placement a couple of frames later.
    public static class TABSSceneManager
    {
        public static bool IsLoading { get; private set; }
        /// <summary>
        /// The additive flag is ignored and no scene content is loaded in this stub, unlike the
        /// game, whose map loading brings in the map's scene.
        /// </summary>
        public static void LoadMap(MapAsset map, bool additive)
        {
            IsLoading = true;
            ServiceLocator.GetService<GameMode.GameModeService>().StartCoroutine(Load(map));
        }
        static IEnumerator Load(MapAsset map)
        {
            yield return null; yield return null;
            SceneManager.SetActiveSceneName(map.MapName);
            ServiceLocator.GetService<GameState.GameStateManager>().EnterPlacementState();
            IsLoading = false;
        }
    }
}

namespace DM
{
    public class ContentDatabase
    {
        static ContentDatabase instance;
        public static ContentDatabase Instance() => instance;
        public LandfallContentDatabase LandfallContentDatabase { get; } = new LandfallContentDatabase();
        internal static ContentDatabase Create() => instance = new ContentDatabase();
    }
}
