using System;
using System.Collections.Generic;
using Nivalis;
using UnityEngine;
using UnityEngine.AI;

namespace NivalisUnofficialPatch;

// An agent enabled off the NavMesh is never placed. Before the native enable, a character standing just off the
// mesh is moved onto its clear projection; otherwise the enable waits and is retried once a second, three times,
// before the native behavior takes over.
internal static class NavigationRecovery
{
    private const float OnMesh = .05f, Reach = 1f;
    private sealed class Pending { internal IntPtr Key; internal CharacterMovement Movement; internal int Attempts; internal float Due; }
    private static readonly Dictionary<IntPtr, Pending> pending = [];
    private static readonly List<Pending> due = [];
    internal static int PendingCount => pending.Count;

    internal static bool Enable(CharacterMovement movement, bool enable)
    {
        if (movement == null) return true;
        if (!enable || ApplicationState.IsQuitting) { pending.Remove(movement.Pointer); return true; }
        NavMeshAgent agent = movement.Agent;
        if (agent == null) return true;
        Vector3 position = movement.transform.position;
        if (NavMesh.SamplePositionFilter(position, out NavMeshHit hit, Reach, agent.agentTypeID, agent.areaMask))
        {
            if ((hit.position - position).sqrMagnitude <= OnMesh * OnMesh) { pending.Remove(movement.Pointer); return true; }
            if (SceneLifecyclePatches.ProjectionObstruction(movement, position, hit.position) == null)
            {
                movement.transform.position = hit.position;
                pending.Remove(movement.Pointer);
                if (++SceneLifecyclePatches.NavigationCorrections <= 8)
                    Plugin.ModLog.LogInfo($"Navigation enable recovered: character={movement.name}; offset={Vector3.Distance(position, hit.position):F3}m.");
                return true;
            }
        }
        if (!pending.TryGetValue(movement.Pointer, out Pending entry)) pending.Add(movement.Pointer, entry = new Pending { Key = movement.Pointer, Movement = movement });
        if (++entry.Attempts > 3)
        {
            pending.Remove(movement.Pointer);
            if (++SceneLifecyclePatches.NavigationUnresolved <= 16)
                Plugin.ModLog.LogWarning($"Navigation enable unresolved: character={movement.name}; position={position}. Native enable retained.");
            return true;
        }
        entry.Due = Time.unscaledTime + 1f;
        return false;
    }

    internal static void Tick()
    {
        if (pending.Count == 0) return;
        float now = Time.unscaledTime;
        due.Clear();
        foreach (Pending entry in pending.Values) if (entry.Movement == null || now >= entry.Due) due.Add(entry);
        foreach (Pending entry in due)
        {
            if (entry.Movement == null) { pending.Remove(entry.Key); continue; }
            entry.Movement.EnableAgent(true);
        }
        due.Clear();
    }

    internal static void Clear() { pending.Clear(); due.Clear(); }
}
