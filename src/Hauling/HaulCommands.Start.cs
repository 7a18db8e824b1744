using Nivalis.GhostSystem.Ai;
namespace NivalisUnofficialPatch.Hauling;
internal static partial class HaulCommands
{
    /// <summary>Makes the action the worker's current one, with a fresh state for that interactable and schedule.</summary>
    internal static void Start(AgentGhost worker, AgentAction started,
        IAgentInteractable interactable, PersonSchedule schedule)
    {
        ActionState state = started.CreateState(worker);
        state.Interactable = interactable;
        state.Schedule = schedule;
        worker.CurrentAction = started;
        worker.CurrentActionState = state;
        foreach (AgentSubAction sub in started.SubActions) sub.Enter(worker, state);
    }

    /// <summary>Once per session, before a hire: the worker action can be built on this game (else it throws).</summary>
    internal static void ValidateLayout()
    {
        if (layoutVerified) return;
        _ = Action;
        layoutVerified = true;
    }
}
