/*
 * Places a person's native agent ghost in a greenhouse scene, and later hides or removes it.
 * Arrival and Ensure both filter wander-point ghosts in the home's scene through AdmissionPoint
 * and an optional connected predicate. Ensure first calls Reconcile: an existing ghost is moved to
 * the nearest such point, otherwise the world initializer spawns a new ghost over all of them.
 * OwnedGhosts gathers every agent ghost tied to the person, which Park and Forget act on. Park
 * sends loaded ghosts to scene -1, while Forget disables the person and deregisters its ghosts,
 * throwing if any trace remains.
 */
namespace NivalisUnofficialPatch.Hauling;

using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.WanderPoint;

internal static partial class HaulSpawn {
    /// <summary>
    /// A point qualifies only in the pedestrian area, with a traffic limit of at least 15, at least
    /// one neighbour and Passable set; a passable pedestrian point with limit 14 is rejected.
    /// </summary>
    internal static bool AdmissionPoint(WanderPointGhost point) => point.Area == WanderPointArea.Pedestrians && point.TrafficLimit >= 15 && point.Neighbours != null && point.Neighbours.Count > 0 && point.Passable;

    /// <summary>
    /// Ranks by squared distance, which orders points the same as true distance without a square
    /// root. On a tie the first point found is kept, and non-finite distances are skipped, so it
    /// throws if none is usable.
    /// </summary>
    internal static WanderPointGhost Arrival(GreenhouseAreaGhost home, Func<WanderPointGhost, bool> connected = null) {
        WanderPointGhost best = null;
        float distance = float.PositiveInfinity;
        foreach (Ghost ghost in GhostManager.Instance.Ghosts) {
            if (ghost.SceneIndex != home.SceneIndex || !NativeTypes.Is<WanderPointGhost>(ghost)) continue;
            var point = ghost.Cast<WanderPointGhost>();
            // The && binds first, so a null connected adds no filter and a non-null one must also
            // return true.
            if (!AdmissionPoint(point) || connected != null && !connected(point)) continue;
            float value = (point.Spot.GetPosition(point) - home.Position).sqrMagnitude;
            if (float.IsFinite(value) && value < distance) {
                best = point;
                distance = value;
            }
        }
        return best ?? throw new InvalidOperationException("This greenhouse scene has no available native NPC arrival point.");
    }

    /// <summary>
    /// Only ghosts that are in a scene (index 0 or more) or still hold a loaded view are touched.
    /// The action is cleared before the move to scene -1, and refreshing view presence must unload
    /// the view, else it throws.
    /// </summary>
    internal static void Park(Person person) {
        GhostManager manager = GhostManager.Instance;
        foreach (AgentGhost worker in OwnedGhosts(person, manager)) {
            if (worker.SceneIndex >= 0 || worker.HasLoadedView) {
                HaulPresentation.Cancel(worker);
                worker.CurrentAction = null;
                worker.CurrentActionState = null;
                worker.WasLoadedButNotInitialized = false;
                GhostManager.TransferGhostToScene(worker, -1, worker.Transform);
                manager.UpdateGhostViewPresence(worker);
                if (worker.HasLoadedView) throw new InvalidOperationException("Hidden worker view was not released.");
            }
        }
    }

    /// <summary>
    /// Same release steps as Park for one ghost, but without the scene or view check first.
    /// </summary>
    private static void RetireView(AgentGhost worker, GhostManager manager) {
        HaulPresentation.Cancel(worker);
        worker.CurrentAction = null;
        worker.CurrentActionState = null;
        worker.WasLoadedButNotInitialized = false;
        GhostManager.TransferGhostToScene(worker, -1, worker.Transform);
        manager.UpdateGhostViewPresence(worker);
        if (worker.HasLoadedView) throw new InvalidOperationException("Dismissed worker view was not released.");
    }

    /// <summary>
    /// Collects from the agent list, both registration buffers and the person's own reference,
    /// because a ghost may be in any of them.
    /// </summary>
    internal static List<AgentGhost> OwnedGhosts(Person person, GhostManager manager) {
        var result = new List<AgentGhost>();
        void add(AgentGhost candidate) {
            // Matching and de-duplication compare native Pointer values, since separate managed
            // wrappers can refer to the same native object.
            if (candidate == null || candidate.Person == null || candidate.Person.Pointer != person.Pointer) return;
            foreach (AgentGhost current in result)
                if (current.Pointer == candidate.Pointer) return;
            result.Add(candidate);
        }

        foreach (AgentGhost worker in manager._agentGhosts) add(worker);
        foreach (Ghost ghost in manager._registrationList) add(ghost.TryCast<AgentGhost>());
        foreach (Ghost ghost in manager._registrationListDoubleBuffer) add(ghost.TryCast<AgentGhost>());
        // The null-conditional skips the person's own reference when RuntimeData is null.
        add(person.RuntimeData?.MyGhost.Value);
        return result;
    }

    /// <summary>
    /// The person is disabled first. The optional pending list defaults to OwnedGhosts.
    /// </summary>
    internal static void Forget(Person person, GhostManager manager, List<AgentGhost> pending = null) {
        person.isEnabled = false;
        pending ??= OwnedGhosts(person, manager);
        // Iterates a copy because pending shrinks inside the loop. If a step throws, pending still
        // holds the unhandled ghosts, so a caller that passed its own list keeps the remainder.
        foreach (AgentGhost worker in pending.ToArray()) {
            HaulPresentation.Cancel(worker);
            worker.CurrentAction = null;
            worker.CurrentActionState = null;
            worker.WasLoadedButNotInitialized = false;
            // The ghost is pulled from both registration buffers as well as deregistered, and the
            // check then requires that it has no view and is absent from the id dictionary.
            manager._registrationList.Remove(worker);
            manager._registrationListDoubleBuffer.Remove(worker);
            manager.DeregisterGhostImmediate(worker);
            if (worker.HasLoadedView || manager._ghostsDictionary.ContainsKey(worker.Id)) throw new InvalidOperationException("Worker native deregistration is incomplete.");
            pending.Remove(worker);
        }
        // Final sweep: any agent ghost still tied to this person means deregistration failed.
        foreach (AgentGhost worker in manager._agentGhosts) {
            if (worker.Person != null && worker.Person.Pointer == person.Pointer) throw new InvalidOperationException("Worker remains in native simulation.");
        }
        // Replaces the reference with an empty one so the person no longer points at a removed
        // ghost.
        if (person.RuntimeData != null) person.RuntimeData.MyGhost = new GhostReference<AgentGhost>();
    }

    internal static void Ensure(Person person, GreenhouseAreaGhost home, Func<WanderPointGhost, bool> connected = null) {
        AgentGhost existing = Reconcile(person);
        if (existing != null) {
            WanderPointGhost destination = Arrival(home, connected);
            // The transform's position is set to the arrival spot before it is passed with the
            // destination's scene index.
            var transfer = existing.Transform; transfer.Position = destination.Spot.GetPosition(destination);
            GhostManager.TransferGhostToScene(existing, destination.SceneIndex, transfer);
            return;
        }
        if (person.RuntimeData == null) throw new InvalidOperationException("Employee data is not initialized.");
        GhostSystemInitializer initializer = UnityEngine.Object.FindObjectOfType<GhostSystemInitializer>() ?? throw new InvalidOperationException("The world initializer is not available. No employee was hired.");
        var points = new Il2CppSystem.Collections.Generic.List<WanderPointGhost>();
        foreach (Ghost ghost in GhostManager.Instance.Ghosts) {
            if (ghost.SceneIndex != home.SceneIndex || !NativeTypes.Is<WanderPointGhost>(ghost)) continue;
            var point = ghost.Cast<WanderPointGhost>();
            if (AdmissionPoint(point) && (connected == null || connected(point))) points.Add(point);
        }
        // Same filter as Arrival, but every qualifying point is kept for the initializer to choose
        // from.
        if (points.Count == 0) throw new InvalidOperationException("This greenhouse scene has no pedestrian arrival points.");
        // The per-scene map holds only the home scene's list.
        var byScene = new Il2CppSystem.Collections.Generic.Dictionary<int, Il2CppSystem.Collections.Generic.List<WanderPointGhost>>();
        byScene[home.SceneIndex] = points;
        initializer.SpawnPersonAgentGhost(person, points, byScene);
        // Success is judged only by the person's ghost reference now holding a value.
        if (!person.RuntimeData.MyGhost.HasValue) throw new InvalidOperationException("Native employee creation did not produce a simulation object.");
    }
}
