// Stand-in for UnityEngine.AI (NavMesh, NavMeshHit, NavMeshAgent) used by the chair-exit repair and the navigation
// enable recovery. The baked NavMesh is a list of flat walkable rectangles the host side declares
// (StandIn.Host.NavMeshAreas); sampling returns the nearest point on them.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace UnityEngine.AI
{
    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public bool hit { get; set; }
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) =>
            Sample(sourcePosition, out hit, maxDistance, null, areaMask);

        public static bool SamplePositionFilter(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int agentTypeID, int areaMask) =>
            Sample(sourcePosition, out hit, maxDistance, agentTypeID, areaMask);

        internal static bool Sample(Vector3 source, out NavMeshHit hit, float maxDistance, int? agentTypeID, int areaMask)
        {
            hit = default;
            float best = float.PositiveInfinity;
            foreach (var (area, areaType, agentType) in StandIn.Host.NavMeshAreas)
            {
                if ((areaMask & (1 << areaType)) == 0 || agentTypeID is { } id && id != agentType) continue;
                Vector3 lo = area.min, hi = area.max;
                var point = new Vector3(Math.Clamp(source.x, lo.x, hi.x), area.center.y, Math.Clamp(source.z, lo.z, hi.z));
                float distance = Vector3.Distance(source, point);
                if (distance > maxDistance || distance >= best) continue;
                best = distance;
                hit = new NavMeshHit { position = point, hit = true };
            }
            return hit.hit;
        }
    }

    public partial class NavMeshAgent : Behaviour
    {
        public NavMeshAgent() { }
        public NavMeshAgent(IntPtr pointer) : base(pointer) { }
        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
    }
}

namespace StandIn
{
    public static partial class Host
    {
        /// <summary>The baked NavMesh: flat walkable rectangles (bounds centre height is the surface), their area type and agent type.</summary>
        public static readonly List<(Bounds Area, int AreaType, int AgentTypeID)> NavMeshAreas = [];
    }
}
