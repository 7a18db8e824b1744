using System;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.Runtime;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;

namespace NivalisUnofficialPatch;

// Reads an agent ghost's current action for the offscreen idle-schedule check.
internal static class NativeIdleAccess
{
    internal readonly record struct IdleState(nint Action, AgentActionType Type);
    internal static MethodInfo Update;

    internal static void Initialize() =>
        Update = AccessTools.Method(typeof(AgentGhostSimulator), nameof(AgentGhostSimulator.UpdateCurrentAgentAction))
            ?? throw new MissingMethodException(typeof(AgentGhostSimulator).FullName, nameof(AgentGhostSimulator.UpdateCurrentAgentAction));

    internal static AgentGhost Ghost(nint agent) =>
        Il2CppObjectPool.Get<AgentGhost>(agent) ?? throw new InvalidOperationException("Agent ghost is no longer available.");

    internal static bool WasLoaded(nint agent) => Ghost(agent).WasLoadedButNotInitialized;

    internal static IdleState Read(nint agent)
    {
        AgentAction action = Ghost(agent).CurrentAction;
        return action == null ? default : new IdleState(action.Pointer, action.Type);
    }
}

// The idle-action hook: each agent's action update asks RuntimePerformance whether a repeated offscreen idle poll may be skipped.
internal static class NativeIdleHook
{
    private static readonly Harmony harmony = new("cyvevia.nivalis.unofficialpatch.performance.idle");
    private static bool installed;
    private static int running;
    internal static bool CanUnload => running == 0;

    internal static void Install()
    {
        if (installed) return;
        harmony.Patch(NativeIdleAccess.Update ?? throw new InvalidOperationException("Idle access is not initialized."),
            prefix: new HarmonyMethod(typeof(NativeIdleHook), nameof(Prefix)), finalizer: new HarmonyMethod(typeof(NativeIdleHook), nameof(Finalizer)));
        installed = true;
    }

    internal static void Uninstall()
    {
        if (!installed) return;
        harmony.UnpatchSelf();
        installed = false;
    }

    internal static bool ReadVisible(nint agent)
    {
        AgentGhost ghost = NativeIdleAccess.Ghost(agent);
        return ghost.HasLoadedView && ghost.LoadedView?.TryCast<Agent>() is { } view && view.Visible;
    }

    private static bool Prefix(AgentGhost agent)
    {
        running++;
        try { return agent == null || RuntimePerformance.CheckIdlePointer(agent.Pointer); }
        catch (Exception error) { RuntimePerformance.IdleFault(error); return true; }
    }

    private static void Finalizer() => running--;
}
