/*
 * Chooses where a worker should stand in front of a pickup panel, using Unity navmesh queries and
 * a physics capsule test. PanelPoint tries three distances along the panel's horizontal facing,
 * shifted sideways by slot. It accepts the first spot that lies on the navmesh near the requested
 * point, has nothing in the way, and can be reached from the origin by a complete path. The
 * returned pose faces back toward the panel.
 */
#region
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using UnityEngine;
using UnityEngine.AI;
#endregion
namespace NivalisUnofficialPatch.Hauling;

internal static class HaulArrival
{
    /// <summary>
    /// Also searches inactive children and throws when no agent exists.
    /// </summary>
    internal static NavMeshAgent Navigation(Person appearance)
    {
        return appearance.CharacterPrefab.GetComponentInChildren<NavMeshAgent>(true)
            ?? throw new InvalidOperationException(
                "This worker has no navigation agent.");
    }

    internal static bool PanelPoint(
        Transform panel, float floorHeight, int slot,
        Vector3 origin, NavMeshAgent nav, NavMeshPath path, out Pose pose)
    {
        // Only agent type 0 with a non-empty area mask is accepted; anything else throws.
        if (nav.agentTypeID != 0 || nav.areaMask == 0)
            throw new InvalidOperationException(
                "Unsupported employee navigation settings.");
        // The origin must lie within .5 of the navmesh, or no pose is returned.
        if (!NavMesh.SamplePosition(origin, out NavMeshHit from, .5f, nav.areaMask))
        {
            pose = default;
            return false;
        }
        Vector3 forward = panel.forward;
        forward.y = 0;
        forward.Normalize();
        // A panel facing straight up or down has no horizontal part, and Unity's Normalize turns
        // such a tiny vector into zero, which this check catches.
        if (forward.sqrMagnitude < .5f) throw new InvalidOperationException(
            "Pickup panel has no horizontal facing.");
        Vector3 side = Vector3.Cross(Vector3.up, forward);
        for (int step = 0; step < 3; step++)
        {
            // The candidate distances are .9, 1.25 and 1.6.
            float distance = .9f + step * .35f;
            // Slot 2 is centred; slot 0 shifts .9 to one side and slot 4 shifts .9 to the other.
            Vector3 requested = panel.position + forward * distance
                + side * ((slot - 2) * .45f);
            requested.y = floorHeight;
            // A sample is rejected if it is not found, not finite, more than 1.5 from the floor
            // height, more than .6 sideways from the request (squared .36), or blocked.
            if (!NavMesh.SamplePosition(requested, out NavMeshHit hit, 1.5f, nav.areaMask)
                || !float.IsFinite(hit.position.x) || !float.IsFinite(hit.position.y)
                || !float.IsFinite(hit.position.z)
                || Math.Abs(hit.position.y - floorHeight) > 1.5f
                || new Vector2(hit.position.x - requested.x,
                    hit.position.z - requested.z).sqrMagnitude > .36f
                || !Clear(hit.position, nav)) continue;
            // The caller's path object is reused, so it is cleared before each calculation.
            path.ClearCorners();
            if (!NavMesh.CalculatePath(
                    from.position, hit.position, nav.areaMask, path)
                || path.status != NavMeshPathStatus.PathComplete) continue;
            pose = new Pose(hit.position, Quaternion.LookRotation(-forward));
            return true;
        }
        pose = default;
        return false;
    }

    internal static bool Clear(Vector3 point, NavMeshAgent nav)
    {
        // The radius is at least .1 and the height at least the diameter, so the capsule ends stay
        // in order.
        float radius = Math.Max(.1f, nav.radius), height = Math.Max(radius * 2, nav.height);
        // The capsule starts .1 above the point and uses 90 percent of the radius, so touching
        // floor or walls does not count as blocked; triggers are ignored.
        return !Physics.CheckCapsule(point + Vector3.up * (radius + .1f),
            point + Vector3.up * (height - radius), radius * .9f,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
    }
}
