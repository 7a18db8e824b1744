/*
 * Decides what a crew's state means for saving and upkeep. A faulted crew with obligations or live
 * inventory blocks saving, unless the fault is worker-only. A crew that is not faulted, in that
 * same situation, must keep being maintained.
 */
namespace NivalisUnofficialPatch.Hauling;

using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using Nivalis.GhostSystem.Ai;
using NivalisUnofficialPatch.Core;

static class HaulCrewSafety
{
    internal static bool BlocksSave(GreenhouseCrew crew, bool liveInventory, bool workerOnlyFault = false) =>
        crew.Job.Phase == HaulPhase.Faulted && !workerOnlyFault && (HasObligations(crew) || liveInventory);

    internal static bool Maintain(GreenhouseCrew crew, bool liveInventory) =>
        crew.Job.Phase != HaulPhase.Faulted && (HasObligations(crew) || liveInventory);

    internal static bool HasObligations(GreenhouseCrew crew) =>
        crew.IsEmployed || crew.Dismissing || crew.Cargo.Values.Any(v => v.Count != 0) || crew.Surplus.Values.Any(v => v.Count != 0) ||
        crew.PendingReplant.Count != 0;
}
