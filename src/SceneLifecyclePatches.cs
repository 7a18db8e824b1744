/*
 * Harmony patches that skip several offline Unity callbacks while ApplicationState reports
 * quitting, replace cursor-mode updates when the local player's controller is missing, and route
 * agent enabling through NavigationRecovery. The quit patches are bool prefixes, and returning
 * false skips the game's method; the IsController getter is also forced to return false.
 * Obstruction checks whether a navigation agent's capsule, moved from origin to target, overlaps
 * or sweeps through a blocking collider. It returns a reason string, or null when the path is
 * clear.
 */
using HarmonyLib;
using Cyvevia.NivalisMods;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.CraftingSystem;
using Nivalis.GhostSystem.CustomerLoop;
using UnityEngine;
using UnityEngine.AI;

namespace NivalisUnofficialPatch;

// These skip offline Unity callbacks once ApplicationState has entered quit. Nothing here
// saves, chooses a scene, creates netcode-owned objects, or replaces game data.
// When the local player's controller is gone, cursor updates release the camera and movement
// locks and fall back to the simple cursor mode. No player manager or input manager is created,
// awaited, or invoked here.
internal static class SceneLifecyclePatches
{
    /// <summary>
    /// Fixed 64-slot buffer that Obstruction reuses for its overlap query. A full buffer counts as
    /// an inconclusive result and is not read.
    /// </summary>
    private static readonly Il2CppReferenceArray<Collider> Hits = new(64L);

    internal static long NavigationCorrections;
    internal static long NavigationUnresolved;
    internal static long CursorFallbacks;

    internal static string? ProjectionObstruction(
        CharacterMovement movement, Vector3 origin, Vector3 target) =>
        EnableNavigation.Obstruction(movement, origin, target);

[HarmonyPatch(typeof(FoodProcessor), nameof(FoodProcessor.LateUpdate))]
private static class FoodProcessorDuringQuit
{
    private static bool Prefix() => !ApplicationState.IsQuitting;
}

[HarmonyPatch(typeof(IngredientProcessorView), nameof(IngredientProcessorView.LateUpdate))]
private static class IngredientProcessorDuringQuit
{
    private static bool Prefix() => !ApplicationState.IsQuitting;
}

[HarmonyPatch(
    typeof(UIInteractionSounds), $"get_{nameof(UIInteractionSounds.IsController)}")]
private static class InteractionSoundsDuringQuit
{
    private static bool Prefix(ref bool __result)
    {
        if (!ApplicationState.IsQuitting) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(PlayerCameraController), "OnDisable")]
private static class CameraDuringQuit
{
    private static bool Prefix() => !ApplicationState.IsQuitting;
}

[HarmonyPatch(typeof(CursorModeManager), nameof(CursorModeManager.UpdateMode))]
private static class CursorDuringPlayerTeardown
{
    private static bool Prefix(CursorModeManager __instance)
    {
        if (Singleton<PlayerManager>.InstanceExist() &&
            Singleton<PlayerManager>.Instance.LocalPlayer?.Character?.Controller != null)
            return true;

        // The locks are released before UpdateModeSimple runs, so the simple mode is chosen with
        // no camera or movement lock held. Nulling the fields stops a later call from releasing
        // the same lock again.
        CursorModeManager.ResetInputState();
        __instance._playerCameraLock?.Release();
        __instance._playerCameraLock = null;
        __instance._playerMoveLock?.Release();
        __instance._playerMoveLock = null;
        __instance.UpdateModeSimple();
        CursorFallbacks++;
        return false;
    }
}

[HarmonyPatch(
    typeof(CharacterMovement), nameof(CharacterMovement.EnableAgent))]
private static class EnableNavigation
{
    private static readonly Il2CppStructArray<RaycastHit> Crossings = new(64L);

    private static bool Prefix(CharacterMovement __instance, bool enable)
    {
        // The result of NavigationRecovery.Enable decides whether the native EnableAgent runs. If
        // it throws, the fault is reported and returning true lets the native method run.
        try { return NavigationRecovery.Enable(__instance, enable); }
        catch (Exception e)
        {
            ModFaults.Report("Navigation enable", e);
            return true;
        }
    }

    internal static string? Obstruction(CharacterMovement movement, Vector3 origin, Vector3 target)
    {
        NavMeshAgent agent = movement.Agent;
        // Example: with radius 0.5, height 2 and baseOffset 0, the sphere centres sit 0.53 and
        // 1.53 above origin and the queries use radius 0.475.
        float radius = Mathf.Max(0.1f, agent.radius);
        float height = Mathf.Max(radius * 2, agent.height);
        Vector3 lower = origin + Vector3.up * (
            agent.baseOffset + radius + 0.03f);
        Vector3 upper = origin + Vector3.up * (
            agent.baseOffset + height - radius + 0.03f);
        // Shifting both endpoints by the whole move places the capsule where it would stand at
        // target for the overlap test.
        Vector3 displacement = target - origin;
        lower += displacement;
        upper += displacement;

        int overlaps = Physics.OverlapCapsuleNonAlloc(
            lower, upper, Mathf.Max(0.05f, radius - 0.025f),
            Hits, -1, QueryTriggerInteraction.Ignore);
        // A full buffer may hold only some of the colliders found, so a reason is returned instead
        // of trusting a partial list.
        if (overlaps == Hits.Length) return "collision query filled its buffer";
        for (int i = 0; i < overlaps; i++)
        {
            Collider? hit = Hits[i];
            // Colliders that CharacterClearance.Blocks does not count against this character are
            // ignored. The first one it does count ends the search.
            if (hit == null || !CharacterClearance.Blocks(movement.character, hit)) continue;
            return $"projection capsule overlaps another collider: {hit!.name}, " +
                $"layer={hit.gameObject.layer}";
        }

        float distance = displacement.magnitude;
        // A near-zero move leaves nothing to sweep, and the overlap test has already passed at the
        // target.
        if (distance <= 0.001f) return null;
        // Subtracting the displacement moves the capsule back to origin, and it is swept along the
        // move for exactly its length. It tests all layers and ignores triggers.
        int hits = Physics.CapsuleCastNonAlloc(
            lower - displacement, upper - displacement,
            Mathf.Max(0.05f, radius - 0.025f), displacement.normalized,
            Crossings, distance, -1, QueryTriggerInteraction.Ignore);
        if (hits == Crossings.Length) return "obstacle query filled its buffer";

        for (int i = 0; i < hits; i++)
        {
            Collider? hit = Crossings[i].collider;
            if (hit == null || !CharacterClearance.Blocks(movement.character, hit)) continue;
            return $"projection crosses an obstacle: {hit!.name}, layer={hit.gameObject.layer}";
        }
        return null;
    }
}
}
