/*
 * Keeps per-camera managed wrappers ("roots") around render textures that a volumetric camera
 * references through native pointer fields, keyed by the camera pointer. Patches on the
 * temp-texture create and release methods call Begin before the method and End afterwards. Begin
 * captures the current pointers and adds any new ones as roots. On destroy, the camera's state is
 * removed and each root is queued for destruction through CleanupRetries. A fault marks the state
 * Faulted, which stops further tracking for that camera. While that state still holds roots,
 * CanUnload is false and Clear throws.
 */
using HarmonyLib;
using Nivalis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace NivalisUnofficialPatch;

internal static partial class RenderTextureCleanup
{
    private static readonly int[] singleOffsets = [0x210, 0x218, 0x248, 0x278];
    private static readonly int[] arrayOffsets = [0x2B0, 0x2C8, 0x2E8];
    private static readonly Dictionary<nint, State> states = [];
    internal static long Destroyed;
    /// <summary>
    /// True when the dictionary is empty, or when every state that still holds roots is neither
    /// faulted nor incomplete.
    /// </summary>
    internal static bool CanUnload => !states.Values.Any(state => state.Roots.Count > 0 && (state.Faulted || state.Incomplete));

    internal static void Clear()
    {
        // Refuses to drop states whose roots could not be resolved, rather than losing track of
        // those textures.
        if (!CanUnload) throw new InvalidOperationException("Unresolved render texture ownership prevents unload.");
        states.Clear();
    }
    /// <summary>
    /// Busy blocks a nested Begin on the same camera. Faulted stops all further tracking for that
    /// camera.
    /// </summary>
    internal sealed class State { internal bool Busy, Faulted, Incomplete; internal readonly List<RenderTexture> Roots = new(32); }

    /// <summary>
    /// Linear scan, used to deduplicate pointers within the small capture buffer.
    /// </summary>
    private static bool Contains(ReadOnlySpan<nint> pointers, nint value)
    {
        foreach (var pointer in pointers) if (pointer == value) return true;
        return false;
    }

    /// <summary>
    /// Returns the number of distinct non-zero pointers written into targets, excluding the screen
    /// pointer read at 0x1E0. Capacity needed is 4 single fields plus 3 arrays of up to 16 entries,
    /// which is 52.
    /// </summary>
    internal static int Capture(nint camera, Span<nint> targets)
    {
        int count = 0;
        nint screen = Marshal.ReadIntPtr(camera, 0x1E0);
        foreach (int offset in singleOffsets)
        {
            nint value = Marshal.ReadIntPtr(camera, offset);
            if (value != 0 && value != screen && !Contains(targets[..count], value))
                targets[count++] = value;
        }
        foreach (int offset in arrayOffsets)
        {
            nint pointer = Marshal.ReadIntPtr(camera, offset);
            if (pointer == 0) continue;
            long length = Marshal.ReadInt64(pointer, 0x18);
            // Bounding the length at 16 keeps the writes within the 52-slot buffer. An
            // out-of-range length throws, and Begin turns that into a fault.
            if (length is < 0 or > 16) throw new InvalidOperationException("Unexpected Hx texture array length.");
            for (int index = 0; index < length; index++)
            {
                // Elements are 8-byte pointers starting at 0x20. For example, index 2 is read at
                // 0x30.
                nint value = Marshal.ReadIntPtr(pointer, 0x20 + index * 8);
                if (value != 0 && value != screen && !Contains(targets[..count], value))
                    targets[count++] = value;
            }
        }
        return count;
    }

    /// <summary>
    /// Any exception is reported and marks an existing state Faulted instead of reaching the
    /// patched game method. In that case state stays null.
    /// </summary>
    internal static void Begin(HxVolumetricCamera camera, out State? state)
    {
        state = null;
        try { BeginTracked(camera, out state); }
        catch (Exception exception)
        {
            if (states.TryGetValue(camera.Pointer, out var faulted)) faulted.Faulted = true;
            ModFaults.Report("Render texture tracking stopped", exception);
        }
    }

    private static void BeginTracked(HxVolumetricCamera camera, out State? state)
    {
        state = null;
        if (!states.TryGetValue(camera.Pointer, out var owner)) states.Add(camera.Pointer, owner = new State());
        // Returning with a null state tells the paired End that this call did no tracking.
        if (owner.Busy || owner.Faulted) return;
        Span<nint> current = stackalloc nint[52];
        int count = Capture(camera.Pointer, current);
        // Rooting happens before Busy is set, so a throw here leaves the state not busy and Begin
        // marks it Faulted.
        Root(owner, current[..count]);
        owner.Busy = true;
        state = owner;
    }

    private static void Root(State state, ReadOnlySpan<nint> targets)
    {
        foreach (var target in targets)
        {
            bool known = false;
            // Deduplicates by pointer against roots already held, so repeated captures never wrap
            // the same texture twice.
            foreach (var root in state.Roots) if (root.Pointer == target) { known = true; break; }
            if (!known) state.Roots.Add(new RenderTexture(target));
        }
    }

    [HarmonyPatch(typeof(HxVolumetricCamera), "CreateTempTextures")] private static class Create
    { private static void Prefix(HxVolumetricCamera __instance, out State? __state) => Begin(__instance, out __state); private static void Finalizer(HxVolumetricCamera __instance, State? __state, Exception? __exception) => End(__instance, __state, __exception); }
    [HarmonyPatch(typeof(HxVolumetricCamera), "ReleaseTempTextures")] private static class Release
    { private static void Prefix(HxVolumetricCamera __instance, out State? __state) => Begin(__instance, out __state); private static void Finalizer(HxVolumetricCamera __instance, State? __state, Exception? __exception) => End(__instance, __state, __exception); }

    [HarmonyPatch(typeof(HxVolumetricCamera), "OnDestroy")]
    private static class Destroy
    {
        private static void Finalizer(HxVolumetricCamera __instance, Exception? __exception)
        {
            if (!RenderTextureCleanup.states.TryGetValue(__instance.Pointer, out var state)) return;
            // On failure the state and its roots are kept and marked Faulted, which blocks Clear.
            if (__exception is not null)
            {
                state.Faulted = true;
                ModFaults.Report("Render texture owner destruction failed; roots retained", __exception);
                return;
            }
            // The state is removed before the destructions are queued, so later calls for this
            // pointer start from a fresh state.
            RenderTextureCleanup.states.Remove(__instance.Pointer);
            CleanupWork work = new();
            foreach (var owned in state.Roots)
            {
                var texture = owned;
                // Each texture gets its own work item. The null check skips textures that are
                // already gone by the time the work runs.
                work.Add("Retired render texture destruction", () =>
                { if (texture != null) { UnityEngine.Object.Destroy(texture); RenderTextureCleanup.Destroyed++; } });
            }
            state.Roots.Clear();
            CleanupRetries.Submit(work);
        }
    }

    [HarmonyPatch(typeof(HxVolumetricCamera), "OnDisable")]
    private static class Disable
    {
        private static void Finalizer(HxVolumetricCamera __instance)
        {
            // Only states with no roots are dropped. States that still hold roots wait for
            // OnDestroy.
            if (RenderTextureCleanup.states.TryGetValue(__instance.Pointer, out var state) && state.Roots.Count == 0)
                RenderTextureCleanup.states.Remove(__instance.Pointer);
        }
    }
}
