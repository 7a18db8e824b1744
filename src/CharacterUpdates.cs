using System;
using HarmonyLib;
using Nivalis;
using NivalisUnofficialPatch.Core;
using UnityEngine;

namespace NivalisUnofficialPatch;

// PausedAnimation: while game time stands still, Character.UpdateAll runs as one batch in which
// StaffWalking's playback hook lets each animator step at most every second frame.
[HarmonyPatch(typeof(Character), nameof(Character.UpdateAll))]
internal static class PausedCharacterUpdates
{
    private static bool failed;
    internal static bool InBatch { get; private set; }

    static bool Prepare() => PerformanceCompatibility.Owns(PerformanceFeature.PausedAnimation);

    static void Prefix(out bool __state)
    {
        __state = InBatch;
        try { InBatch = !failed && PerformanceCompatibility.Owns(PerformanceFeature.PausedAnimation) && Paused(); }
        catch (Exception exception) { Stop(exception); ModFaults.Report("Paused animation batch", exception); }
    }

    static void Finalizer(bool __state) => InBatch = __state && !failed;

    static bool Paused() => !ApplicationState.IsQuitting && (Time.timeScale == 0f ||
        Singleton<TimeOfDayManager>.InstanceExist() && Singleton<TimeOfDayManager>.Instance.IsPaused);

    internal static void Stop(Exception error)
    {
        failed = true;
        InBatch = false;
        PerformanceCompatibility.Health(PerformanceFeature.PausedAnimation, error.Message);
    }
}

// Animation: native visible-character animation LOD thresholds move closer by Graphics/AnimationLodDistanceReduction
// (the character is measured that much farther away), then distant walkers' stepped updates are spread across frames.
[HarmonyPatch(typeof(Character), nameof(Character.DoLateUpdate))]
internal static class CharacterAnimationLod
{
    private static bool failed;

    static bool Prepare() => PerformanceCompatibility.Owns(PerformanceFeature.Animation);

    static void Prefix(Character __instance, out float __state)
    {
        __state = float.NaN;
        if (failed || !RuntimePerformance.Active || !PerformanceCompatibility.Owns(PerformanceFeature.Animation)) return;
        try
        {
            float reduction = Math.Clamp(RenderingOptions.AnimationLodReduction.Value, 0f, .5f);
            if (reduction <= 0f || !__instance.CameraVisible) return;
            __state = __instance.SqrVisibleDistance;
            __instance.SqrVisibleDistance = __state / ((1f - reduction) * (1f - reduction));
        }
        catch (Exception exception) { Fail(exception); }
    }

    static void Finalizer(Character __instance, float __state, Exception __exception)
    {
        try
        {
            if (!float.IsNaN(__state)) __instance.SqrVisibleDistance = __state;
            if (__exception == null && !failed && RuntimePerformance.Active)
                __instance.AnimatorUpdateStep = RuntimePerformance.Stagger(__instance, __instance.AnimatorUpdateStep);
        }
        catch (Exception exception) { Fail(exception); }
    }

    static void Fail(Exception exception)
    {
        failed = true;
        PerformanceCompatibility.Health(PerformanceFeature.Animation, exception.Message);
        ModFaults.Report("Distant animation stopped for this session", exception);
    }
}
