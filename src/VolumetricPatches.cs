using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using HarmonyLib;
using NivalisUnofficialPatch.Save;

namespace NivalisUnofficialPatch;

// Sibling of LightingPatches: the Hx finalize commands are rebuilt only when the camera's textures or finalize
// targets changed since this camera last built them. Setup, noise and light commands still run every frame.
internal static class VolumetricPatches
{
    private const int Textures = 0x1E0, TexturesLength = 0x110, Targets = 0x2F0;
    private static readonly Dictionary<IntPtr, ExactCache> caches = new();
    private static readonly HashSet<IntPtr> failed = new();
    private static IntPtr lastOwner;
    internal static long Reused;

    internal static void Invalidate()
    {
        caches.Clear();
        lastOwner = IntPtr.Zero;
    }

    internal static void Clear()
    {
        caches.Clear();
        failed.Clear();
        lastOwner = IntPtr.Zero;
    }

    private static ExactCache Cache(IntPtr owner)
    {
        if (!caches.TryGetValue(owner, out ExactCache cache)) caches.Add(owner, cache = new ExactCache());
        return cache;
    }

    private static void Capture(HxVolumetricCamera camera, ref SnapshotWriter key)
    {
        key.Fields(camera.Pointer, Textures, TexturesLength);
        key.TargetArray(Marshal.ReadIntPtr(camera.Pointer, Targets));
    }

    private static void Failed(HxVolumetricCamera camera, Exception error)
    {
        Cache(camera.Pointer).Invalidate();
        lastOwner = IntPtr.Zero;
        failed.Add(camera.Pointer);
        ModFaults.Report("Volumetric finalize cache disabled for this camera; native rebuilds continue", error);
    }

    [HarmonyPatch(typeof(HxVolumetricCamera), nameof(HxVolumetricCamera.BuildFinalizeBuffer))]
    private static class Finalize
    {
        private static bool Prefix(HxVolumetricCamera __instance, out bool __state)
        {
            __state = false;
            if (!Plugin.Volumetrics || failed.Contains(__instance.Pointer)) return true;
            bool reuse;
            try
            {
                if (HxVolumetricCamera.APPLY_FIXES) { Invalidate(); return true; }
                Span<byte> bytes = stackalloc byte[1024];
                var key = new SnapshotWriter(bytes);
                Capture(__instance, ref key);
                reuse = lastOwner == __instance.Pointer && Cache(__instance.Pointer).Matches(key.Written);
            }
            catch (Exception error) { Failed(__instance, error); return true; }
            if (reuse)
            {
                Reused++;
                if (Reused == 1) Plugin.ModLog.LogInfo("First unchanged volumetric finalize reused; setup, noise and light commands continue.");
                return false;
            }
            __state = true;
            return true;
        }

        private static void Postfix(HxVolumetricCamera __instance, bool __state, bool __runOriginal)
        {
            if (!__state || failed.Contains(__instance.Pointer)) return;
            if (!__runOriginal)
            {
                Cache(__instance.Pointer).Invalidate();
                lastOwner = IntPtr.Zero;
                return;
            }
            try
            {
                Span<byte> bytes = stackalloc byte[1024];
                var key = new SnapshotWriter(bytes);
                Capture(__instance, ref key);
                Cache(__instance.Pointer).Store(key.Written);
                lastOwner = __instance.Pointer;
            }
            catch (Exception error) { Failed(__instance, error); }
        }

        private static void Finalizer(HxVolumetricCamera __instance, Exception __exception)
        {
            if (__exception == null) return;
            if (caches.TryGetValue(__instance.Pointer, out ExactCache cache)) cache.Invalidate();
            lastOwner = IntPtr.Zero;
        }
    }

    [HarmonyPatch(typeof(HxVolumetricCamera), "OnDestroy")]
    private static class Destroy
    {
        private static void Prefix(HxVolumetricCamera __instance)
        {
            caches.Remove(__instance.Pointer);
            failed.Remove(__instance.Pointer);
            if (lastOwner == __instance.Pointer) lastOwner = IntPtr.Zero;
        }
    }
}
