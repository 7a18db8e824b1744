/*
 * Connects the game AI to the hauler runtime. The sub-action reports Running on entry, advances
 * the runtime each tick, and succeeds once the hauling command owns the agent. Exiting cancels the
 * agent's haul presentation.
 */
namespace NivalisUnofficialPatch.Hauling;

using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using Nivalis.GhostSystem.Ai;
using NivalisUnofficialPatch.Core;

public sealed class GreenhouseWorkerSubAction : AgentSubAction
{
    public GreenhouseWorkerSubAction(IntPtr pointer) : base(pointer) { }
    public GreenhouseWorkerSubAction() : base(ClassInjector.DerivedConstructorPointer<GreenhouseWorkerSubAction>()) => ClassInjector.DerivedConstructorBody(this);

    public override void Enter(AgentGhost agent, ActionState state)
    {
        state.Result = ActionResult.Running;
    }

    public override void Exit(AgentGhost agent, ActionState state) => HaulPresentation.Cancel(agent);

    public override void Tick(AgentGhost agent, ActionState state, float deltaTime)
    {
        HaulerRuntime.Tick(agent, deltaTime);
        // The native pointers must match, so only the agent's current state can finish. A null
        // current state never matches.
        if (HaulCommands.IsAction(agent) && agent.CurrentActionState?.Pointer == state.Pointer)
            state.Result = ActionResult.Success;
    }
}
