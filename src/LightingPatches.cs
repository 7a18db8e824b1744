/*
 * Lets a LightCycleManager skip its native lighting refresh when nothing it reads has changed
 * since its last full run. Prefix first requires the right call flags and a stable clock. It then
 * writes a byte key from fixed ranges of the manager and its settings objects and compares it with
 * the key that Postfix stored after the previous full run. On a match only the sun light and
 * secondary sky are updated and the original is skipped. Otherwise the original runs and Postfix
 * stores a fresh key. State is kept per native pointer, and a manager whose capture throws goes
 * into the failed set and runs natively until it is destroyed or Clear runs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Nivalis.DayNightCycle;
using NivalisUnofficialPatch.Core;
using NivalisUnofficialPatch.Save;

namespace NivalisUnofficialPatch
{
    internal static class LightingPatches
    {
        /// <summary>
        /// Per-manager state keyed by native pointer; Cache creates entries lazily, and Invalidate,
        /// Clear and the OnDestroy prefix drop them.
        /// </summary>
        private static readonly Dictionary<IntPtr, LightingState> caches = new();
        /// <summary>
        /// Managers whose capture or store threw; both Prefix and Postfix leave these to the native
        /// method.
        /// </summary>
        private static readonly HashSet<IntPtr> failed = new();
        /// <summary>
        /// Pointer of the manager whose key was stored last; a reuse needs this to match too, so a
        /// full refresh of another manager in between forces a native run.
        /// </summary>
        private static IntPtr lastOwner;
        /// <summary>
        /// Count of reused refreshes; reaching 1 triggers the single log line.
        /// </summary>
        internal static long Skipped;

        private sealed class LightingState
        {
            internal readonly LightingClockGate Clock = new();
            internal readonly ExactCache Snapshot = new();
        }

        /// <summary>
        /// Unlike Clear, this keeps the failed set, so managers that faulted stay on the native
        /// path.
        /// </summary>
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

        private static LightingState Cache(IntPtr owner)
        {
            if (!caches.TryGetValue(owner, out LightingState state)) caches.Add(owner, state = new LightingState());
            return state;
        }

        /// <summary>
        /// Prefix and Postfix both call this, so both keys always cover the same ranges in the same
        /// order; a missing object is passed as IntPtr.Zero instead of being left out, keeping
        /// later ranges in place.
        /// </summary>
        private static void Capture(LightCycleManager owner, ref SnapshotWriter key)
        {
            key.Fields(owner.Pointer, 24, 112);
            key.Fields(owner.Pointer, 136, 32);
            // A null list contributes -1, so a list appearing or disappearing changes the key.
            key.Value(owner.LightObjects?._version ?? -1);
            key.Fields(owner.sceneOverrides?.Pointer ?? IntPtr.Zero, 24, 129);
            LightCycleSettings settings = owner.currentLightCycleSettings;
            key.Fields(settings?.Pointer ?? IntPtr.Zero, 24, 168);
            key.Fields(settings?.volumetricSettings?.Pointer ?? IntPtr.Zero, 16, 36);
            key.Fields(settings?.fogSettings?.Pointer ?? IntPtr.Zero, 16, 40);
            key.Fields(settings?.rainSettings?.Pointer ?? IntPtr.Zero, 16, 40);
            key.Fields(owner.weatherManager?.Pointer ?? IntPtr.Zero, 48, 32);
        }
        private static void Failed(LightCycleManager owner, Exception error)
        {
            // Dropping the stored key and lastOwner means no later call can reuse a refresh
            // recorded before the fault.
            Cache(owner.Pointer).Snapshot.Invalidate();
            lastOwner = IntPtr.Zero;
            failed.Add(owner.Pointer);
            ModFaults.Report("Lighting cache disabled for this scene; native refreshes continue", error);
        }

        [HarmonyPatch(typeof(LightCycleManager), "UpdateLightingInternal")]
        private static class Refresh
        {
            private static bool Prefix(LightCycleManager __instance,
                                       bool updateProbesIntensity, bool reuseUnchanged, out bool __state)
            {
                __state = false;
                if (!Plugin.Lighting || failed.Contains(__instance.Pointer)) return true;
                bool exempt;
                try
                {
                    // While APPLY_FIXES is set, every cache is dropped on each call and the
                    // original always runs.
                    if (LightCycleManager.APPLY_FIXES) { Invalidate(); return true; }
                    LightingState state = Cache(__instance.Pointer);
                    // The three conditions that forbid reuse also reset the clock gate, so
                    // stability has to be re-established before the next reuse.
                    if (!reuseUnchanged || __instance.inTransition || !updateProbesIntensity)
                    {
                        state.Snapshot.Invalidate();
                        state.Clock.Reset();
                        lastOwner = IntPtr.Zero;
                        return true;
                    }
                    // A clock that is not stable only drops the stored key; the gate keeps its own
                    // state.
                    if (!state.Clock.Stable(__instance.currentTime, __instance.currentTimeRemapped))
                    {
                        state.Snapshot.Invalidate();
                        lastOwner = IntPtr.Zero;
                        return true;
                    }
                    // One 1024-byte stack buffer holds the whole key; Postfix sizes its buffer the
                    // same way so the two keys are comparable.
                    Span<byte> bytes = stackalloc byte[1024];
                    var key = new SnapshotWriter(bytes);
                    Capture(__instance, ref key);
                    // Both checks must pass: the previous full refresh was of this manager and the
                    // new key equals its stored key byte for byte.
                    exempt = lastOwner == __instance.Pointer && state.Snapshot.Matches(key.Written);
                }
                catch (Exception error) { Failed(__instance, error); return true; }
                if (exempt)
                {
                    // Even when the refresh is reused, the sun light is updated with false and the
                    // secondary sky is set to the absolute remapped time, so these keep moving.
                    __instance.sunLightComponent.UpdateLight(false);
                    TimeOfDayController sky = __instance.otherTimeOfDayController;
                    if (sky != null)
                    {
                        sky.m_SkyTime = Math.Abs(__instance.currentTimeRemapped);
                        sky.UpdateSkyForCurrentTime();
                    }
                    Skipped++;
                    if (Skipped == 1) Plugin.ModLog.LogInfo("First unchanged lighting refresh reused; sun transforms and secondary sky callbacks continue.");
                    return false;
                }
                // Marks a native run that Postfix should record; every early return above leaves
                // this false.
                __state = true;
                return true;
            }
            private static void Postfix(LightCycleManager __instance, bool __state, bool __runOriginal)
            {
                if (!__state || failed.Contains(__instance.Pointer)) return;
                // The original was skipped by another prefix, so the current state was not
                // produced by a full refresh and must not be stored as one.
                if (!__runOriginal)
                {
                    Cache(__instance.Pointer).Snapshot.Invalidate();
                    lastOwner = IntPtr.Zero;
                    return;
                }
                try
                {
                    Span<byte> bytes = stackalloc byte[1024];
                    var key = new SnapshotWriter(bytes);
                    Capture(__instance, ref key);
                    // The key is taken after the original has run, so it describes the state that
                    // the refresh produced.
                    Cache(__instance.Pointer).Snapshot.Store(key.Written);
                    lastOwner = __instance.Pointer;
                }
                catch (Exception error) { Failed(__instance, error); }
            }

            /// <summary>
            /// When the native method throws, the stored key and the clock gate are cleared; the
            /// exception itself is not handled here.
            /// </summary>
            private static void Finalizer(LightCycleManager __instance, Exception __exception)
            {
                if (__exception == null) return;
                if (caches.TryGetValue(__instance.Pointer, out LightingState state))
                {
                    state.Snapshot.Invalidate();
                    state.Clock.Reset();
                }
                lastOwner = IntPtr.Zero;
            }
        }
        [HarmonyPatch(typeof(LightCycleManager), "OnDestroy")]
        private static class Destroy
        {
            private static void Prefix(LightCycleManager __instance)
            {
                // Dropping the entries means a later object reusing the same native pointer starts
                // without cache or failure state.
                caches.Remove(__instance.Pointer);
                failed.Remove(__instance.Pointer);
                if (lastOwner == __instance.Pointer) lastOwner = IntPtr.Zero;
            }
        }
    }
}
