// Stand-in for the UnityEngine.AI pieces the greenhouse workers use beyond AI.cs (NavMesh.CalculatePath,
// NavMeshPath, NavMeshObstacle; HaulArrival) and the capsule check (Physics.CheckCapsule) of their standing spots.
// A path is complete when both ends lie on the same walkable rectangle of StandIn.Host.NavMeshAreas.
using System;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public partial class NavMeshPath : Il2CppSystem.Object
    {
        public NavMeshPathStatus status { get; set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() => status = NavMeshPathStatus.PathInvalid;
    }

    public static partial class NavMesh
    {
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            bool connected = StandIn.Host.NavMeshAreas.Any(a => (areaMask & (1 << a.AreaType)) != 0 && On(a.Area, sourcePosition) && On(a.Area, targetPosition));
            if (!connected) return false;
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        private static bool On(Bounds area, Vector3 p) => p.x >= area.min.x - 1e-3f && p.x <= area.max.x + 1e-3f && p.z >= area.min.z - 1e-3f && p.z <= area.max.z + 1e-3f;
    }

    public enum NavMeshObstacleShape { Capsule = 0, Box = 1 }

    public partial class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacle() { }
        public NavMeshObstacle(IntPtr pointer) : base(pointer) { }
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        public bool carving { get; set; }
    }
}

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 axis = end - start;
            return Candidates(layerMask, queryTriggerInteraction).Any(c => Enter(c.bounds, radius, start, axis.normalized, axis.magnitude, out _));
        }
    }
}
