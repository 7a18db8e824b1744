namespace NivalisUnofficialPatch.Hauling;

using System.Collections.Generic;
using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;

internal static partial class HaulSpawn {
    /// <summary>The person's one live simulation object, or null; other copies of it leave the simulation.</summary>
    internal static AgentGhost Reconcile(Person person) {
        GhostManager manager = GhostManager.Instance;
        List<AgentGhost> owned = OwnedGhosts(person, manager);
        AgentGhost live = person.RuntimeData?.MyGhost.Value;
        if (live == null || !owned.Exists(worker => worker.Pointer == live.Pointer)) live = owned.Count == 0 ? null : owned[0];
        foreach (AgentGhost duplicate in owned) {
            if (duplicate.Pointer == live.Pointer) continue;
            RetireView(duplicate, manager);
            manager._registrationList.Remove(duplicate);
            manager._registrationListDoubleBuffer.Remove(duplicate);
            manager.DeregisterGhostImmediate(duplicate);
        }
        return live;
    }

    /// <summary>Releases the worker's view and takes the person out of the native simulation.</summary>
    internal static void Retire(Person person) {
        person.isEnabled = false;
        if (!GhostManager.HasInstance) return;
        GhostManager manager = GhostManager.Instance;
        List<AgentGhost> owned = OwnedGhosts(person, manager);
        foreach (AgentGhost worker in owned) if (worker.HasLoadedView) RetireView(worker, manager);
        Forget(person, manager, owned);
    }
}
