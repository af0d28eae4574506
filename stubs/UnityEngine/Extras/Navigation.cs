// Stand-in for the Unity engine: navigation mesh queries (projected to the ground) and scenes.
namespace UnityEngine.AI
{
    /// <summary>
    /// Agents store a destination but never move toward it, unlike Unity's agents.
    /// </summary>
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // The point projected onto the static ground below it, else the point itself.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            var p = sourcePosition; var n = Vector3.up;
            if (Physics.Nearest(sourcePosition + Vector3.up * 0.01f, Vector3.down, float.PositiveInfinity, -1, QueryTriggerInteraction.Ignore, null, true, out var h)) { p = h.point; n = h.normal; }
            hit = new NavMeshHit { position = p, normal = n, distance = Vector3.Distance(p, sourcePosition), mask = areaMask, hit = true };
            return true;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public float stoppingDistance { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public Vector3 destination { get; set; }
        public Vector3 velocity { get; set; }
        public bool SetDestination(Vector3 target) { destination = target; return true; }
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; return true; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded => true;
        public bool IsValid() => true;
    }

    public static class SceneManager
    {
        static string active = "Main";
        public static Scene GetActiveScene() => new Scene { name = active };
        // For the game stand-in: names the active scene.
        public static void SetActiveSceneName(string name) => active = name;
    }
}
