/*
 * Before a manager's resolve-complaint sub-action enters, copies its task, customer and visit
 * state into a Scope. This happens only when the task is still open, the customer casts to
 * AgentGhost, and the visit has a complaint reason but no interaction. In every other case the
 * Scope stays default. Exceptions are reported and never escape into the game's Enter.
 */
using System;
using HarmonyLib;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.GhostSystem.CustomerLoop.StaffTaskQueue;

namespace NivalisUnofficialPatch
{
    [HarmonyPatch(typeof(ManageComplaintAgentActionType.ResolveComplaintSubAction), nameof(ManageComplaintAgentActionType.ResolveComplaintSubAction.Enter))]
    internal static class ManagerComplaintPatch
    {
        internal static void Prefix(ManageComplaintAgentActionType.State state, out Scope __state)
        {
            // Assigned first, so an early return or a caught exception still leaves a defined
            // default Scope.
            __state = default;
            try
            {
                ManageComplaintTask task = state.Task;
                if (task == null || task.IsCompleted) return;
                AgentGhost customer = task.Customer?.TryCast<AgentGhost>();
                VisitVenueAgentActionType.State visit = customer?.VisitVenueState;
                if (visit == null || visit.ComplaintReason == ComplaintReason.None ||
                    visit.Interaction != CustomerInteraction.None) return;
                __state = new Scope(task, customer, visit);
            }
            catch (Exception error) { ModFaults.Report("Manager complaint capture", error); }
        }

        internal readonly record struct Scope(ManageComplaintTask Task, AgentGhost Customer,
                                              VisitVenueAgentActionType.State Visit);

    }
}
