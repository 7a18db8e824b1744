/*
 * Connects the worker clock to HaulerRuntime: contract numbers, ownership and generation queries,
 * a reset, and a Harmony postfix that reports each completed TimeOfDayManager.AddTime call to
 * HaulerRuntime.
 */
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using HarmonyLib;
using Il2CppInterop.Runtime.Attributes;
using Nivalis;
namespace NivalisUnofficialPatch.Hauling;

internal static class HaulClock
{
    internal const int SimulationContract = 1;
    internal const int PresentationContract = 1;

    [HideFromIl2Cpp]
    internal static bool OwnsWorkerView(AgentGhost agent) =>
        HaulerRuntime.OwnsWorkerView(agent);

    [HideFromIl2Cpp]
    internal static long EnterWaitStep() => HaulerRuntime.Generation;

    [HideFromIl2Cpp]
    internal static void ExitWaitStep(long generation) { }

    internal static void Reset() => HaulerRuntime.ResetWorkerClock();

    /// <summary>
    /// A postfix runs only after AddTime returns normally.
    /// </summary>
    [HarmonyPatch(typeof(TimeOfDayManager), nameof(TimeOfDayManager.AddTime))]
    private static class Clock
    {
        private static void Postfix() => HaulerRuntime.ClockCommitted();
    }
}
