/*
 * Creates one custom worker action per session, drives owned workers' commands through it and
 * keeps it out of saves. The Action property builds it on first use: it registers the sub-action
 * type with Il2Cpp, copies the default schedule action type with interruption turned off, and
 * wraps that copy. Assign installs the action when needed and sets a pending command, while
 * MaintainIdle keeps an idle-at-spot command running and escalates repeated failures. Clear drops
 * the action and queues destruction of the copied type, and a Harmony patch detaches the action
 * during a save and restores it afterwards.
 */
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Il2CppInterop.Runtime.Injection;
using Nivalis;
using Nivalis.AISpot;
namespace NivalisUnofficialPatch.Hauling;
internal static partial class HaulCommands
{
    /// <summary>
    /// action and ownedType last until Clear; failed is set by any creation error, and later reads
    /// then throw without trying again.
    /// </summary>
    private static AgentAction action;
    private static AgentActionType ownedType;
    private static bool registered, failed, layoutVerified;
    internal static AgentAction Action
    {
        get
        {
            if (action != null) return action;
            if (failed) throw new InvalidOperationException(
                "Worker action creation stopped for this session.");
            // Any exception sets failed and is rethrown to the caller.
            try
            {
                // Clear does not reset registered, so the sub-action type is registered at most
                // once.
                if (!registered)
                {
                    ClassInjector.RegisterTypeInIl2Cpp<GreenhouseWorkerSubAction>();
                    registered = true;
                }
                AgentActionType schedule = PersonDataManager.Instance.DefaultScheduleAction;
                // A copy is changed so the shared default schedule type keeps its own interruption
                // flags; the copy is destroyed later through Clear.
                ownedType = UnityEngine.Object.Instantiate(schedule);
                ownedType.canBeInterrupted = false;
                ownedType.canBeInterruptedInCurfew = false;
                // Checks that the effective property agrees with the two fields just cleared.
                if (ownedType.CanBeInterrupted) throw new InvalidOperationException(
                    "Worker action interruption contract failed.");
                action = new AgentAction(ownedType,
                    new System.Func<AgentGhost, ActionState>(_ => new MoveToActionState()));
                action.AddSubAction(new GreenhouseWorkerSubAction { ActionType = ownedType });
                return action;
            }
            catch { failed = true; throw; }
        }
    }

    /// <summary>
    /// Compares native pointers because two managed wrappers can refer to the same native action.
    /// </summary>
    internal static bool IsAction(AgentGhost worker) => action != null
        && worker.CurrentAction != null && worker.CurrentAction.Pointer == action.Pointer;
    internal static void Initialize(AgentGhost worker) => Start(worker, Action, null, null);

    /// <summary>
    /// Returns false without starting anything if there is no action type, its requirements fail,
    /// construction returns null or no valid interactable is found.
    /// </summary>
    internal static bool StartSchedule(AgentGhost worker, PersonSchedule schedule)
    {
        AgentActionType type = schedule.action;
        if (type == null || !type.MeetsRequirements(worker, schedule)) return false;
        AgentAction constructed = type.ConstructAction(worker, schedule);
        if (constructed == null || !type.TryGetValidInteractable(
            worker, out IAgentInteractable interactable, schedule)) return false;
        Start(worker, constructed, interactable, schedule);
        return true;
    }

    internal static void Assign(AgentGhost worker, Ghost destination, CharacterCommand command)
    {
        // A worker already running the action keeps it and only has its presentation cancelled.
        if (!IsAction(worker)) Initialize(worker);
        else HaulPresentation.Cancel(worker);
        // command may be null, as MaintainIdle passes when it backs off after a failure.
        worker.CurrentActionState.CharacterCommand = command;
        worker.CurrentActionState.Result = ActionResult.Pending;
    }

    internal static bool RunningIdle(AgentGhost worker)
    {
        CharacterCommand command = worker.CharacterCommand;
        return NativeTypes.Is<IdleInSpotCommand>(command)
            && command.Result == ActionResult.Pending;
    }
    /// <summary>
    /// Returns true when the same idle command is already running; otherwise it assigns a fresh one
    /// and returns false. A failed idle increments FailedInteractions: counts 1 to 3 clear the
    /// command and throw WorkerRouteBlockedException, and the fourth throws
    /// WorkerEndpointException.
    /// </summary>
    internal static bool MaintainIdle(GreenhouseCrew crew, AgentGhost worker,
        Ghost target, GhostAISpotReference spot)
    {
        if (RunningIdle(worker) && Matches(worker.CharacterCommand
                .TryCast<SpotCommand>(), target, spot)) return true;
        CharacterCommand command = worker.CharacterCommand;
        if (NativeTypes.Is<IdleInSpotCommand>(command)
            && command.Result == ActionResult.Failed)
        {
            if (++crew.Job.FailedInteractions >= 4)
                throw new WorkerEndpointException("Worker interaction failed repeatedly; goods retained",
                    new InvalidOperationException(
                        $"Native idle failed: person={crew.Employee}, ghost={worker.Id}, " +
                            $"target={target.Id}, spot={spot.SpotId}, phase={crew.Job.Phase}."));
            Assign(worker, target, null);
            throw new WorkerRouteBlockedException("Interaction unavailable - waiting before retry");
        }
        // The float.MaxValue duration keeps the idle running until it is replaced.
        Assign(worker, target, new IdleInSpotCommand(target, spot,
            PersonDataManager.Instance.DefaultScheduleAction, SlotType.WORKING, float.MaxValue));
        return false;
    }

    /// <summary>
    /// Needs the same native ghost, the same spot id and offsets within .01 of each other (squared
    /// .0001).
    /// </summary>
    internal static bool Matches(SpotCommand command, Ghost target, GhostAISpotReference spot)
    {
        return command != null && command.TryGetGhost(out Ghost commanded)
            && commanded.Pointer == target.Pointer
            && command.spotReference.SpotId == spot.SpotId
            && (command.spotReference.PositionOffset - spot.PositionOffset).sqrMagnitude < .0001f;
    }

    /// <summary>
    /// A pending command counts as received when the worker has no loaded view, or when the view's
    /// active character holds the same native command.
    /// </summary>
    internal static bool Received(AgentGhost worker)
    {
        CharacterCommand command = worker.CharacterCommand;
        if (command == null || command.Result != ActionResult.Pending) return false;
        if (!worker.HasLoadedView) return true;
        var agent = worker.LoadedView?.TryCast<Agent>();
        return agent?.Character is { isActiveAndEnabled: true }
            && agent._currentCharacterCommand != null
            && agent._currentCharacterCommand.Pointer == command.Pointer;
    }

    /// <summary>
    /// registered and layoutVerified are kept. The old type is captured so the queued cleanup
    /// destroys that instance, not one created afterwards.
    /// </summary>
    internal static void Clear()
    {
        action = null; failed = false;
        AgentActionType retired = ownedType;
        ownedType = null;
        CleanupWork cleanup = new();
        cleanup.Add("Worker action type destruction", () =>
        {
            if (retired != null) UnityEngine.Object.Destroy(retired);
        });
        CleanupRetries.Submit(cleanup);
    }
    [HarmonyLib.HarmonyPatch(typeof(AgentGhost), nameof(AgentGhost.SaveInternal))]
    private static class SaveWorker
    {
        internal sealed record Saved(AgentAction Action, ActionState State);
        /// <summary>
        /// Only owned workers running this action are changed: the action and state are stored and
        /// set to null so the save does not contain them.
        /// </summary>
        private static void Prefix(AgentGhost __instance, out Saved __state)
        {
            __state = null;
            if (!HaulerRuntime.IsOwned(__instance) || !IsAction(__instance)) return;
            __state = new Saved(__instance.CurrentAction, __instance.CurrentActionState);
            __instance.CurrentAction = null;
            __instance.CurrentActionState = null;
        }

        /// <summary>
        /// Runs whether or not the save threw. Each field is restored separately so one failure
        /// does not skip the other. Restore errors are combined with any save error, fault the crew
        /// with inventoryUnchanged false, and replace the exception the save would have thrown.
        /// </summary>
        private static Exception Finalizer(AgentGhost __instance, Saved __state, Exception __exception)
        {
            if (__state == null) return __exception;
            var failures = new List<Exception>();
            try { __instance.CurrentAction = __state.Action; }
            catch (Exception error) { failures.Add(error); }
            try { __instance.CurrentActionState = __state.State; }
            catch (Exception error) { failures.Add(error); }
            if (failures.Count == 0) return __exception;
            if (__exception != null) failures.Insert(0, __exception);
            var aggregate = new AggregateException(
                "Worker save-state restoration failed.", failures);
            if (HaulerRuntime.TryCrew(__instance, out GreenhouseCrew crew))
                HaulerRuntime.Fault(crew, aggregate, inventoryUnchanged: false);
            return aggregate;
        }
    }
}
