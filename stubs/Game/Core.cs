// Stand-in for the game: services, ids, enums and the namespaces the plugin only imports.
using System;
using System.Collections.Generic;
using UnityEngine;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SLMATool")]

public static class ServiceLocator
{
    static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
    public static T GetService<T>() where T : class =>
        services.TryGetValue(typeof(T), out var s) ? (T)s : throw new KeyNotFoundException("Service not registered: " + typeof(T).Name);
    public static void RegisterService<T>(T service) where T : class => services[typeof(T)] = service;
    internal static void Clear() => services.Clear();
}

public enum DamageType { Default, Energy, Fall, Piercing, Cutting, Blunt, Melee, Bullet, Heat, None, Ordinary }

public class SoundEffectVariations
{
    public enum MaterialType { Default, Flesh, Metal, Wood, Stone }
}

public enum ChallengeSetting { None, Opponent, Ally }

namespace TFBGames
{
    public class AudioPathData
    {
        public string path;
        public AudioPathData(string path) { this.path = path; }
    }
}

namespace Landfall.MonoBatch
{
    public abstract class BatchedMonobehaviour : MonoBehaviour { }

    public class MonoBatchService
    {
        readonly HashSet<BatchedMonobehaviour> removed = new HashSet<BatchedMonobehaviour>();
        public void RemoveBatchedBehaviour(BatchedMonobehaviour behaviour) { removed.Add(behaviour); }
    }
}

namespace Landfall.TABS
{
    public enum Team { Red, Blue }

    public struct UnitPoolInfo { public int index; }

    public struct DatabaseID : IEquatable<DatabaseID>
    {
        public int m_id;
        public DatabaseID(int id) { m_id = id; }
        public bool Equals(DatabaseID other) => m_id == other.m_id;
        public override bool Equals(object obj) => obj is DatabaseID d && Equals(d);
        public override int GetHashCode() => m_id;
        public override string ToString() => m_id.ToString();
        public static bool operator ==(DatabaseID a, DatabaseID b) => a.m_id == b.m_id;
        public static bool operator !=(DatabaseID a, DatabaseID b) => a.m_id != b.m_id;
    }

    public class DatabaseEntity
    {
        public DatabaseID GUID;
        public Sprite m_spriteIcon;
        public Sprite GetSpriteIcon() => m_spriteIcon;
    }
}

namespace Landfall.TABS.AI { internal class Placeholder { } }
namespace Landfall.TABS.AI.Components { internal class Placeholder { } }
namespace Landfall.TABS.AI.DecisionSystem { internal class Placeholder { } }
namespace Landfall.TABS.AI.Client { internal class Placeholder { } }
namespace Landfall.TABS.DevTools { internal class Placeholder { } }
namespace Landfall.TABS.Environment.Obstacles { internal class Placeholder { } }
namespace MovementSystem { internal class Placeholder { } }
