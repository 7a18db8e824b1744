/*
 * A Harmony prefix that runs first on GhostManager.OnGhostViewChanged and undoes state the hauler
 * runtime attached to a ghost. For a ghost that has a view and an entry in gardenWalkers, it
 * restores the garden character and then drops that entry. For an AreaGhost, it finds the pickup
 * and greenhouse work spots whose owner matches the area's pointer. It clears those spots from the
 * game's spot lists, destroys their objects and removes them from pickupSpots and workEndpoints.
 * The prefix returns true, so the original method still runs afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Nivalis;
using Nivalis.AISpot;
using Nivalis.CraftingSystem;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.GhostSystem.WanderPoint;
using Nivalis.InventorySystem;
using NivalisUnofficialPatch.Core;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.AI;

namespace NivalisUnofficialPatch.Hauling;

internal static partial class HaulerRuntime
{
    [HarmonyPatch(typeof(GhostManager), nameof(GhostManager.OnGhostViewChanged))]
    private static class WorkerViewDetach
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Ghost ghost)
        {
            if (ghost?.HasView == true &&
                gardenWalkers.TryGetValue(ghost.Id, out GardenWalker walker))
            {
                // The id is captured now so the cleanup closure can use it for the lookup and the
                // removal.
                string id = ghost.Id;
                ModFaults.Cleanup("restore garden character", () =>
                {
                    RestoreGardenCharacter(walker);
                    // The entry is removed only if it still holds this same walker, so a different
                    // walker stored under the id in the meantime is kept.
                    if (gardenWalkers.TryGetValue(id, out GardenWalker current) &&
                        ReferenceEquals(current, walker))
                        gardenWalkers.Remove(id);
                });
            }
            if (ghost is AreaGhost area)
            {
                RemoveOwnedSpots(area);
                RemoveGreenhouseSpots(area);
            }
            return true;
        }

        private static void RemoveOwnedSpots(AreaGhost area)
        {
            // With no area view, every pickup entry is left registered.
            if (area.View == null) return;
            // Walking backwards lets RemoveAt(i) run without shifting entries that have not been
            // visited yet.
            for (int i = pickupSpots.Count - 1; i >= 0; i--)
            {
                OwnedPickup entry = pickupSpots[i];
                if (entry.Home != area.Pointer) continue;
                bool removed = false;
                ModFaults.Cleanup("detach pickup spot", () =>
                {
                    if (entry.View != null && entry.Spot != null)
                    {
                        Il2CppSystem.Collections.Generic.List<AISpot>
                            spots = entry.View._spots;
                        if (spots != null)
                        {
                            int index = spots.IndexOf(entry.Spot);
                            if (index >= 0)
                            {
                                // The slot is set to null instead of being removed, so the list
                                // length and the positions of the other spots do not change.
                                spots[index] = null;
                            }
                        }
                    }
                    // removed becomes true only if the detach block finishes. If it does not, the
                    // destroy step throws and the entry stays in pickupSpots.
                    removed = true;
                });
                ModFaults.Cleanup("destroy pickup spot", () =>
                {
                    if (!removed)
                        throw new InvalidOperationException("Pickup registration remains unresolved.");
                    if (entry.Spot != null)
                        UnityEngine.Object.Destroy(entry.Spot.gameObject);
                });
                if (removed) pickupSpots.RemoveAt(i);
            }
        }

        private static void RemoveGreenhouseSpots(AreaGhost area)
        {
            for (int i = workEndpoints.Count - 1; i >= 0; i--)
            {
                WorkEndpoint entry = workEndpoints[i];
                // Entries with a null ghost never match, so they are kept.
                if (entry.Ghost == null || entry.Ghost.Pointer != area.Pointer) continue;
                bool removed = false;
                ModFaults.Cleanup("detach work spot", () =>
                {
                    // The spot list is only touched when the owner casts to a Unity object and to
                    // GreenhouseModuleView. Otherwise the detach still counts as done.
                    if (entry.Spot != null && entry.Owner.TryCast<UnityEngine.Object>() != null)
                    {
                        Il2CppSystem.Collections.Generic.List<AISpot> spots =
                            entry.Owner.TryCast<GreenhouseModuleView>()?._spots;
                        if (spots != null)
                        {
                            int index = spots.IndexOf(entry.Spot);
                            if (index >= 0) spots[index] = null;
                        }
                    }
                    removed = true;
                });
                ModFaults.Cleanup("destroy work spot", () =>
                {
                    if (!removed)
                        throw new InvalidOperationException("Work registration remains unresolved.");
                    if (entry.Spot != null)
                        UnityEngine.Object.Destroy(entry.Spot.gameObject);
                });
                // An entry whose detach block did not finish stays in workEndpoints.
                if (removed) workEndpoints.RemoveAt(i);
            }
        }
    }
}
