/*
 * Intercepts CharacterMovement.Side when a character leaves a seat, to choose which way to step
 * off when the game's own exit would not work. If any authored exit slot already lies on the
 * NavMesh and passes the same short environment sweep, the original method runs unchanged.
 * Otherwise each slot is checked for the agent's NavMesh, matching height, a clear sweep, the same
 * chair side and no rig obstruction. The first slot that passes sets the result and skips the
 * original. Any exception is reported and leaves the original in charge.
 */
using System;
using HarmonyLib;
using Nivalis;
using UnityEngine;
using UnityEngine.AI;

namespace NivalisUnofficialPatch;

[HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.Side))]
internal static class ChairExitPatch
{
    /// <summary>
    /// Counts recoveries; only the first 8 are logged.
    /// </summary>
    internal static long Recovered;
    /// <summary>
    /// Caps unresolved warnings at 16.
    /// </summary>
    private static int unresolvedReports;

    /// <summary>
    /// Returning true lets the original Side run; false keeps the __result set here.
    /// </summary>
    private static bool Prefix(CharacterMovement __instance, TransitionAction.TransitionType transition, ref float __result)
    {
        try { return ChooseExit(__instance, transition, ref __result); }
        catch (Exception error) { ModFaults.Report("Chair exit selection", error); return true; }
    }

    private static bool ChooseExit(CharacterMovement __instance, TransitionAction.TransitionType transition, ref float __result)
    {
        if (transition != TransitionAction.TransitionType.Exiting) return true;
        var character = __instance.character;
        if (character == null) return true;
        var spot = character.previousSpot;
        var points = spot?.points;
        var agent = __instance.Agent;
        if (spot == null || points == null || agent == null || !CharacterManager.InstanceExist()) return true;

        var origin = __instance.transform.position;
        var layer = (int)CharacterManager.Instance.EnvironmentLayer;
        var blocker = "unknown";
        bool NativeClear(Vector3 point)
        {
            // A sphere of radius 0.15 is swept 0.6 units from 0.75 above the character toward the
            // point, against the environment layer; the hit collider's name is kept for the
            // warning.
            var clear = !Physics.SphereCast(origin + Vector3.up * .75f, .15f, (point - origin).normalized,
                out var hit, .6f, layer, QueryTriggerInteraction.UseGlobal);
            if (!clear) blocker = hit.collider == null ? "unknown" : $"{hit.collider.name}, layer={hit.collider.gameObject.layer}";
            return clear;
        }

        // Accept a native path at the authored point only when its own full
        // blocking sweep succeeds.
        foreach (var slot in points)
        {
            if (slot == null) continue;
            // Slot positions are local to the spot and are placed in world space without the
            // spot's scale.
            var point = CharacterUtils.TransformPointUnscaled(spot.transform, slot.position);
            // First pass: any NavMesh area within 0.2 plus a clear sweep means the original exit
            // is expected to work.
            if (NavMesh.SamplePosition(point, out var hit, .2f, NavMesh.AllAreas) && NativeClear(point)) return true;
        }

        var reason = "no authored exit slots";
        foreach (var slot in points)
        {
            if (slot == null) continue;
            var point = CharacterUtils.TransformPointUnscaled(spot.transform, slot.position);
            // Second pass matches the agent's own type and area mask, with a wider 0.45 search
            // radius.
            if (!NavMesh.SamplePositionFilter(point, out var hit, .45f, agent.agentTypeID, agent.areaMask))
            { reason = "no matching NavMesh near authored exit"; continue; }
            // E.g. a slot at height 1.0 projecting to 0.7 differs by 0.3, which is more than 0.2,
            // so it is rejected.
            if (Mathf.Abs(hit.position.y - point.y) > .2f) { reason = "authored exit projects to a different height"; continue; }
            if (!NativeClear(point)) { reason = "native exit sweep blocked by environment"; continue; }
            // The projected point must lie on the same side of the spot's local x axis as the
            // slot; a sign change means it crossed the chair.
            if (spot.transform.InverseTransformPoint(hit.position).x <= 0f != slot.position.x <= 0f)
            { reason = "NavMesh projects across the chair center"; continue; }
            // Avoid the case where the only repair direction enters the
            // chair/rig. Try the other slot/projection before giving up.
            var rigObstacle = SceneLifecyclePatches.ProjectionObstruction(__instance, origin, point) ??
                SceneLifecyclePatches.ProjectionObstruction(__instance, origin, hit.position);
            // The message from the obstruction check becomes the reason if no later slot succeeds.
            if (rigObstacle != null) { reason = rigObstacle; continue; }

            // A slot at zero or negative local x yields 1; a positive one yields -1.
            __result = slot.position.x <= 0f ? 1f : -1f;
            Recovered++;
            if (Recovered <= 8) Plugin.ModLog.LogInfo($"Chair exit recovered: character={character.name}; spot={spot.name}; navmeshOffset={Vector3.Distance(point, hit.position):F3}m.");
            return false;
        }

        // The reason reported is the failure of the last slot checked.
        if (unresolvedReports++ < 16)
            Plugin.ModLog.LogWarning($"Chair exit unresolved: character={character.name}; spot={spot.name}; slots={points.Length}; position={origin}; reason={reason}; sweepBlocker={blocker}. Native transition retained.");
        return true;
    }
}
