/*
 * Harmony prefix and finalizer wrapped around the rain camera effect's image render. With reduced
 * rain enabled, the prefix either copies the frame straight through and skips the original method
 * when the policy reports no rain, or turns off the second pass for this call only. The finalizer
 * then restores the saved flag, even if rendering throws.
 */
using HarmonyLib;
using Nivalis;
using NivalisUnofficialPatch.Core;
using UnityEngine;

namespace NivalisUnofficialPatch;

[HarmonyPatch(typeof(CameraRainEffect), "OnRenderImage")]
internal static class RainQualityPatch
{
    internal static long DryBypasses;
    internal static long ReducedPasses;

    /// <summary>
    /// The original flag is saved before any early return, so the finalizer always has a value to
    /// restore.
    /// </summary>
    private static bool Prefix(CameraRainEffect __instance, RenderTexture src, RenderTexture dest, out bool __state)
    {
        __state = __instance.useSecondPass;
        if (!RenderingOptions.ReducedRain.Value) return true;
        if (RenderPolicy.NoRain(__instance.globalScreenAmount, __instance.rainSettings?.curOnScreenAmount ?? float.NaN,
                __instance.showerSettings?.curOnScreenAmount ?? float.NaN, __instance.curSplashTime, __instance.InShower))
        {
            // The original render is skipped here, so this copy is what still writes the source
            // frame into the destination.
            Graphics.Blit(src, dest);
            DryBypasses++;
            return false;
        }

        // Keep the full-resolution first pass and skip the soft second blur pass.
        __instance.useSecondPass = false;
        ReducedPasses++;
        return true;
    }

    private static void Finalizer(CameraRainEffect __instance, bool __state)
    {
        // Runs after the original method, so the pass disabled below lasts for one render call
        // only.
        if (__instance != null) __instance.useSecondPass = __state;
    }
}
