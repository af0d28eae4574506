// Stand-in for the game: game state, game modes, the placement brush and cursor, unit buttons, sounds and screen shake.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using TFBGames;
using UnityEngine;

namespace Landfall.TABS.GameState
{
    public enum GameState { Placements, BattleState }

    public abstract class GameStateListener : MonoBehaviour { }

    public class GameStateManager
    {
        public GameState GameState { get; private set; } = GameState.Placements;
        // Battle: the game mode is told, and the placement boxes (DestroyOnBattle) go away.
        public void EnterBattleState()
        {
            if (GameState == GameState.BattleState) return;
            GameState = GameState.BattleState;
            foreach (var marker in Object.FindObjectsOfType<DestroyOnBattle>()) Object.Destroy(marker.gameObject);
            ServiceLocator.GetService<GameModeService>().CurrentGameMode?.OnEnterBattleState();
        }
        public void EnterPlacementState() => GameState = GameState.Placements;
    }
}

namespace Landfall.TABS.GameMode
{
    public class GameModeService : MonoBehaviour
    {
        BaseGameMode m_current;
        bool m_decided;
        public BaseGameMode CurrentGameMode => m_current;
        public void SetGameMode<T>() where T : BaseGameMode, new() { var brush = m_current?.Brush; m_current = new T(); m_current.Brush = brush; }
        // Once in battle only one team has living units, the game mode is told the winner.
        void Update()
        {
            if (!GameBoot.InBattle) { m_decided = false; return; }
            if (m_decided || m_current == null) return;
            bool red = false, blue = false;
            foreach (var unit in TeamSystem.Current.GetAllUnits())
                if (unit != null && !unit.dead && unit.isActiveAndEnabled) { if (unit.Team == Team.Red) red = true; else blue = true; }
            if (red == blue) return;
            m_decided = true;
            var winner = red ? Team.Red : Team.Blue;
            m_current.OnWinnerDecided(winner, winner + " wins");
        }
    }

    public abstract class BaseGameMode
    {
        public UnitPlacementBrush Brush { get; internal set; }
        public virtual void OnEnterBattleState() { }
        public virtual void OnWinnerDecided(Team winningTeam, string text) => Debug.Log("WINNER " + text);
    }

    public class SandboxGameMode : BaseGameMode { }
}

namespace Landfall.TABS.UnitPlacement
{
    public class UnitPlacementBrush
    {
        public UnitBlueprint UnitToSpawn { get; private set; }
        public BrushBehaviourBase BrushBehaviour { get; internal set; }
        public PlacementCursor Cursor { get; internal set; }
        public void SetBrushUnit(DatabaseID id)
        {
            UnitToSpawn = DM.ContentDatabase.Instance().LandfallContentDatabase.GetUnitBlueprint(id);
            if (Cursor != null) Cursor.ChangedUnitBrush(UnitToSpawn);
        }
    }

    public abstract class BrushBehaviourBase
    {
        protected readonly UnitPlacementBrush m_brush;
        protected BrushBehaviourBase(UnitPlacementBrush brush) { m_brush = brush; }

        // A spot is free when it is on the ground inside the map (|x|, |z| <= 500) and not inside another unit's placement box.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanPlace(UnitBlueprint unit, Team team, ref Vector3 position, Quaternion rotation, bool ignoreUnits = false)
        {
            if (unit == null || Mathf.Abs(position.x) > 500f || Mathf.Abs(position.z) > 500f) return false;
            if (!GameBoot.GroundBelow(position + Vector3.up * 100f, out float ground)) return false;
            position.y = ground;
            if (ignoreUnits) return true;
            foreach (var c in Physics.OverlapBox(position + Vector3.up, new Vector3(.05f, 1f, .05f), rotation, 1 << 23, QueryTriggerInteraction.Ignore))
                if (c.GetComponentInParent<Unit>() != null) return false;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit Place(UnitBlueprint unit, Team team, Vector3 position, Quaternion rotation, bool isClone = false, bool isStatic = false,
            Transform parent = null, bool playSound = false, bool registerUnit = true, bool isRemote = false, int clientId = 0)
        {
            var offset = unit.UnitBase.GetComponent<Unit>().PlacementSquare.Offset; offset.y = 0f;
            unit.Spawn(position - rotation * offset, rotation, team, out var placed, 1f, isClone, registerUnit, clientId, null);
            PlaceUnitBox(placed);
            return placed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void PlaceUnitBox(Unit unit)
        {
            foreach (var box in unit.GetComponentsInChildren<BoxCollider>(true))
                if (box.GetComponent<DestroyOnBattle>() != null) box.enabled = true;
        }

        // For hosts: places the brush's unit for the team at the spot, if it can be placed there.
        public Unit TryPlace(Vector3 position, Team team)
        {
            var unit = m_brush.UnitToSpawn;
            var rotation = Quaternion.Euler(0f, team == Team.Red ? 90f : -90f, 0f);
            return CanPlace(unit, team, ref position, rotation) ? Place(unit, team, position, rotation) : null;
        }
    }

    public class UnitBrushBehaviour : BrushBehaviourBase { public UnitBrushBehaviour(UnitPlacementBrush brush) : base(brush) { } }

    public class PlacementCursor : GameState.GameStateListener
    {
        [SerializeField] Transform m_cursorObject;
        UnitBlueprint m_unit;
        internal void Bind(Transform cursorObject) => m_cursorObject = cursorObject;
        // The cursor square takes the unit's placement square, times its size.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangedUnitBrush(UnitBlueprint unit)
        {
            m_unit = unit;
            if (unit == null || m_cursorObject == null) return;
            var square = unit.UnitBase.GetComponent<Unit>().PlacementSquare;
            m_cursorObject.localScale = new Vector3(square.Size.x * unit.sizeMultiplier, .05f, square.Size.z * unit.sizeMultiplier);
            m_cursorObject.localPosition = Vector3.zero;
            m_cursorObject.localRotation = Quaternion.identity;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (m_cursorObject != null) m_cursorObject.gameObject.SetActive(m_unit != null && !GameBoot.InBattle);
        }
    }
}

namespace Landfall.TABS
{
    public class UnitButton : MonoBehaviour
    {
        DatabaseID m_unitID;
        bool m_unlocked;
        internal void Setup(DatabaseID id, bool unlocked) { m_unitID = id; m_unlocked = unlocked; }
        // Puts the unit on the brush; with makeSound its vocal plays.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectUnit(bool makeSound = false)
        {
            if (!m_unlocked) return;
            ServiceLocator.GetService<GameModeService>().CurrentGameMode.Brush.SetBrushUnit(m_unitID);
            if (makeSound)
                ServiceLocator.GetService<SoundPlayer>().PlaySoundEffectNonAlloc(new AudioPathData("Vocal/" + m_unitID), 1f, transform.position);
        }
    }

    public class DestroyOnBattle : MonoBehaviour
    {
        void Update() { if (GameBoot.InBattle) Destroy(gameObject); }
    }

    public class ScreenShake : MonoBehaviour
    {
        public static ScreenShake Instance { get; private set; }
        Vector3 m_force;
        void Awake() => Instance = this;
        public void AddForce(Vector3 force, Vector3 position) => m_force += force;
        void Update() => m_force *= Mathf.Max(0f, 1f - 8f * Time.deltaTime);
    }
}

public class AudioPlayer
{
    public AudioSource source;
}

// Plays sound effects on a pool of audio players; each sound path gets a one-second clip.
public class SoundPlayer : MonoBehaviour
{
    public List<AudioPlayer> audioPlayers = new List<AudioPlayer>();
    readonly Dictionary<string, AudioClip> m_clips = new Dictionary<string, AudioClip>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioPlayer PlaySoundEffectNonAlloc(AudioPathData soundRef, float volumeMultiplier, Vector3 position,
        SoundEffectVariations.MaterialType materialType = SoundEffectVariations.MaterialType.Default, Transform followTransform = null, float pitch = 1f)
    {
        var player = audioPlayers.Find(p => !p.source.isPlaying) ?? audioPlayers[0];
        if (!m_clips.TryGetValue(soundRef.path, out var clip))
            m_clips[soundRef.path] = clip = AudioClip.Create(soundRef.path, 44100, 1, 44100, false);
        player.source.transform.position = followTransform != null ? followTransform.position : position;
        player.source.clip = clip; player.source.volume = volumeMultiplier; player.source.pitch = pitch;
        player.source.Play();
        return player;
    }
}
