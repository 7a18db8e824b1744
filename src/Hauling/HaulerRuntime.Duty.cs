/*
 * Handles hauler crews going on and off shift and counting deliveries. Restaurant supply and agent
 * ticks both run ClockCommitted, and supply reports the change in the summed Delivered metric
 * across all greenhouse crews. Ending a shift releases the crew's shipment and keeps or resets its
 * job depending on cargo. Incoming counts double as a check: a crew whose reservation can no
 * longer be met has its shipment released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using DG.Tweening;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.Economy;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using Nivalis.Locale;
using TMPro;
using UnityEngine;

namespace NivalisUnofficialPatch.Hauling;

internal static partial class HaulerRuntime
{
    internal static int SupplyRestaurant(VenueAreaGhost venue)
    {
        if (!Enabled || !Ready || StorageError != null || !venue.PlayerOwned) return 0;
        // The delivered count comes from the difference in summed Delivered before and after
        // ClockCommitted, clamped to int; the venue only gates ownership.
        var before = Document.Greenhouses.Values.Sum(c => c.Metrics.Delivered);
        ClockCommitted();
        return (int)Math.Min(int.MaxValue, Document.Greenhouses.Values.Sum(c => c.Metrics.Delivered) - before);
    }

    /// <summary>
    /// Hour of day is Now % 86400 / 3600, so Now = 90000 gives hour 1.
    /// </summary>
    private static bool OnDuty(GreenhouseCrew crew) => crew.Options.Working(Now) && !CurfewManager.IsCurfewInEffect && !CurfewManager.IsInCurfew((int)(Now % 86400 / 3600));

    private static void EndDuty(GreenhouseCrew crew, GreenhouseAreaGhost home, AgentGhost worker)
    {
        EndTimedDuty(crew, home);
    }

    private static void EndTimedDuty(GreenhouseCrew crew, GreenhouseAreaGhost home)
    {
        crew.NativeOffDuty = crew.LeavingDuty = true; crew.RetryAfter = 0;
        crew.ReleaseShipment();
        supplyTrips.Remove(crew.Key);
        var inventory = Inventory(crew);
        // Without a home greenhouse the cargo stays in inventory, so the job below keeps the
        // Return phase.
        if (home != null) inventory.ReturnCargo();
        crew.Job = inventory.Cargo.ItemCount == 0 ? new() : new() { Phase = HaulPhase.Return };
        crew.Status = inventory.Cargo.ItemCount == 0 ? "Off shift · at home" : "Off shift · cargo retained";
    }

    internal static void ApplyDeliveryOptions(GreenhouseCrew owner, HaulOptions options)
    {
        if (StorageError != null) throw new InvalidOperationException(StorageError);
        options.Validate();
        // ToArray builds every proposed option set before any crew is changed; each crew sharing
        // the owner's greenhouse receives the new delivery policy.
        foreach (var (crew, proposed) in Document.Greenhouses.Values.Where(c => c.Greenhouse == owner.Greenhouse).Select(c => (c, c.Options.WithDeliveryPolicy(options))).ToArray())
        {
            crew.Options = proposed;
            // A hauler stuck after 8 or more route attempts gets a fresh start, unless it is
            // Faulted.
            if (crew.Role == WorkerRole.Hauler && crew.Job.RouteAttempts >= 8 && crew.Job.Phase != HaulPhase.Faulted)
            {
                crew.Job.RouteAttempts = 0; crew.RetryAfter = 0;
            }
            if (crew.Role == WorkerRole.Hauler && crew.Job.Phase == HaulPhase.Idle)
            {
                crew.LastDepartureSlot = -1; crew.RetryAfter = 0;
            }
        }
    }

    internal static int Incoming(GreenhouseCrew crew, string venue, string crop)
    {
        var raw = Enabled && StorageError == null
            ? HaulReservations.Incoming(new[] { crew }, venue, crop, Now) : 0;
        if (raw <= 0) return 0;
        var greenhouse = Home(crew.Greenhouse);
        bool active = greenhouse != null && PlayerManager.Instance.LocalPlayer.IsOwningProperty(greenhouse.Property);
        // In crop phases the reservation holds only while the harvest is uncommitted and the
        // module still reports ReadyForHarvest.
        if (crew.Job.Phase is HaulPhase.ToCrop or HaulPhase.Harvest) active &= !crew.Job.HarvestCommitted &&
            GhostManager.Instance._ghostsDictionary.TryGetValue(crew.Job.Module, out var module) &&
            module.TryCast<GreenhouseModuleGhost>()?.ReadyForHarvest is true;
        if (crew.Job.Phase is HaulPhase.ToRestaurant or HaulPhase.Unload)
            active &= HaulInventory.Instances(Inventory(crew).Cargo, crop)
                    .Count(i => i.Freshness != FoodFreshness.Spoiled) >= raw;
        // A failed check releases the shipment as a side effect.
        if (!active) { crew.ReleaseShipment(); return 0; }
        return raw;
    }

    internal static int Incoming(string venue, string crop) =>
        (int)Math.Min(int.MaxValue, Document.Greenhouses.Values.Sum(crew => (long)Incoming(crew, venue, crop)));

    internal static void Tick(AgentGhost agent, float deltaTime)
    {
        ClockCommitted();
    }
}
