/*
 * Runs each greenhouse crew's delivery job as a phase machine that is advanced on every tick.
 * AdvanceCrew first checks shift, ownership, the enabled switch and payroll, then steps the job's
 * phase while its StageDue has passed. From Idle, SelectJob picks a crop and restaurant demand and
 * StartShipment reserves units and plans the timings; LoadForDelivery takes cargo, Unload delivers
 * it and records pay and experience, and Return puts leftovers back into greenhouse storage.
 * BeginReturn can divert any phase into the return trip. When the property is lost,
 * SettlementDelivery moves cargo to any restaurant with room, and FinishDismissal queues the
 * worker's retirement cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using Nivalis.Locale;
using UnityEngine;

namespace NivalisUnofficialPatch.Hauling;

internal static partial class HaulerRuntime
{
    private static void AdvanceCrew(GreenhouseCrew crew, long previous)
    {
        // Faulted crews are skipped; FinishDismissal also sets Faulted, so a crew being retired
        // stops advancing while its cleanup is pending.
        if (crew.Job.Phase == HaulPhase.Faulted) return;
        // A pending world or a blocked route only sets the status and retries after 30 time units,
        // while any other exception faults the crew.
        try
        {
            var inventory = Inventory(crew);
            var home = Home(crew.Greenhouse);
            if (crew.Job.NeedsTimingMigration) MigrateTimedJob(crew, home);
            var owned = home is not null && Singleton<PlayerManager>.Instance.LocalPlayer.IsOwningProperty(home.Property);
            // endsDuty means the previous tick fell inside working hours and the shift that was
            // running then has now ended, e.g. previous inside a shift ending at 1000 and Now at
            // 1005.
            var endsDuty = previous < Now && crew.Options.Working(previous) && Now >= crew.Options.ShiftEnd(previous);
            if (endsDuty || !OnDuty(crew))
            {
                // A delivery whose unloading finished before that shift end and is already due is
                // completed first, so a tick that straddles the shift end does not leave finished
                // cargo undelivered.
                if (endsDuty && crew.Job.Phase is HaulPhase.ToRestaurant or HaulPhase.Unload &&
                    crew.Job.StageDue > 0 && DeliveryDue(crew.Job) < crew.Options.ShiftEnd(previous) &&
                    DeliveryDue(crew.Job) <= Now)
                    Unload(crew);
                EndTimedDuty(crew, home);
                return;
            }
            crew.LeavingDuty = crew.NativeOffDuty = false;
            // With workers disabled the reservation is released, cargo goes back to storage and
            // the job is reset on every tick.
            if (!Enabled) { crew.ReleaseShipment(); inventory.ReturnCargo(); crew.Job = new(); crew.Status = "Workers disabled · goods retained"; return; }
            // Dismissing is set only once, so the return trip is not restarted on later ticks.
            if (!owned && !crew.Dismissing) { crew.Dismissing = true; BeginReturn(crew, "Property sold · cargo retained"); }
            if (crew.Dismissing && inventory.Cargo.ItemCount == 0) { FinishDismissal(crew); return; }
            // Without an owned home the cargo cannot go back, so a dismissing crew tries to settle
            // it at a restaurant instead.
            if (home is null || !owned)
            {
                if (crew.Dismissing) SettlementDelivery(crew, null);
                else crew.Status = "Greenhouse unavailable · cargo retained";
                return;
            }
            if (Now < crew.RetryAfter || !Payroll(crew, Now)) return;
            if (crew.Role == WorkerRole.Gardener && !crew.Dismissing) { Garden(crew, home, null, 0); return; }
            // Up to four transitions per call let a crew catch up after a long gap; the loop ends
            // early when the phase does not change or the next stage is not yet due.
            for (var step = 0; step < 4; step++)
            {
                var old = crew.Job.Phase;
                if (crew.Job.Deadline > 0 && crew.Job.Deadline <= Now) BeginReturn(crew, "Shipment cancelled · returning cargo");
                // Checked on every step: if the reserved units are no longer all usable in cargo,
                // for example after spoilage, the delivery is abandoned.
                if (crew.Job.Phase is HaulPhase.ToRestaurant or HaulPhase.Unload &&
                    (crew.Job.Reserved <= 0 || HaulInventoryQueries.CountUsable(inventory.Cargo, crew.Job.Crop) < crew.Job.Reserved))
                    BeginReturn(crew, "Shipment changed or spoiled · returning cargo");
                if (crew.Job.StageDue > Now) return;
                switch (crew.Job.Phase)
                {
                case HaulPhase.Idle:
                    // The funds check needs one hour's share of the payroll rate, with shift
                    // bounds in minutes, e.g. rate 480 and a shift from 360 to 840 gives 480 / 8 =
                    // 60 money.
                    if (crew.Dismissing) BeginReturn(crew, "Settling employment");
                    else if (Singleton<PlayerManager>.Instance.LocalPlayer.Inventory.Money < Math.Max(1, crew.PayrollRate / Math.Max(1, (crew.Options.End - crew.Options.Start) / 60))) { crew.Status = "Insufficient funds"; return; }
                    else
                    {
                        // Each departure slot dispatches at most once, so a crew that returns
                        // early waits for the next slot.
                        var slot = crew.Options.DepartureSlot(Now);
                        if (slot <= crew.LastDepartureSlot) return;
                        crew.LastDepartureSlot = slot;
                        SelectJob(crew, home, null);
                        return;
                    }
                    break;
                case HaulPhase.Load: LoadForDelivery(crew, home); break;
                case HaulPhase.ToRestaurant:
                    // Arrival starts unloading, and the unload time is added to the current
                    // StageDue rather than to Now, so a late tick does not stretch the schedule.
                    crew.Job.Phase = HaulPhase.Unload;
                    crew.Job.StageDue += crew.Job.UnloadSeconds;
                    crew.Status = "Unloading delivery";
                    break;
                case HaulPhase.Unload: Unload(crew); break;
                case HaulPhase.Return:
                case HaulPhase.Settling: Return(crew, home, null); return;
                default: BeginReturn(crew, "Old work cancelled · goods retained"); break;
                }
                if (crew.Job.Phase == old) return;
            }
        }
        catch (WorkerWorldPendingException failure) { crew.Status = failure.Message; crew.RetryAfter = Now + 30; }
        catch (WorkerRouteBlockedException failure) { crew.Status = failure.Message; crew.RetryAfter = Now + 30; }
        catch (Exception failure) { Fault(crew, failure, false); }
    }

    /// <summary>
    /// While the crew is still travelling, the delivery completes after the unload time as well,
    /// e.g. StageDue 500 and UnloadSeconds 40 give 540.
    /// </summary>
    private static long DeliveryDue(HaulJob job) => job.Phase == HaulPhase.ToRestaurant ? job.StageDue + job.UnloadSeconds : job.StageDue;

    /// <summary>
    /// Re-plans a job flagged for timing migration: a committed purchase returns at once, loaded
    /// cargo on its way restarts the trip from Now with fresh estimates, and anything else drops
    /// the shipment and either idles or returns the cargo.
    /// </summary>
    private static void MigrateTimedJob(GreenhouseCrew crew, GreenhouseAreaGhost home)
    {
        crew.Job.NeedsTimingMigration = false;
        var inventory = Inventory(crew);
        if (crew.Job.PurchaseCommitted) { crew.Job.Return(); crew.Job.ReturnDue = crew.Job.StageDue = Now; return; }
        if (inventory.Cargo.ItemCount > 0 && crew.Job.Phase is HaulPhase.ToRestaurant or HaulPhase.Unload)
        {
            var restaurant = Restaurant(crew.Job.Destination);
            if (restaurant is not null && home is not null)
            {
                crew.Job.TravelSeconds = RouteEstimate(crew, home.SceneIndex, home.Position, restaurant.RuntimeData);
                crew.Job.UnloadSeconds = HaulTiming.Handling(180, Efficiency(crew));
                crew.Job.StageDue = Now + crew.Job.TravelSeconds;
                crew.Job.Phase = HaulPhase.ToRestaurant;
                crew.Job.ReturnDue = crew.Job.StageDue + crew.Job.UnloadSeconds + crew.Job.TravelSeconds;
                crew.Job.Deadline = crew.Options.ShiftEnd(Now);
                return;
            }
        }
        crew.ReleaseShipment();
        crew.PendingReplant.Clear();
        // A crew holding cargo is sent straight to Return so the goods get back into storage.
        crew.Job = inventory.Cargo.ItemCount == 0 ? new HaulJob() : new HaulJob { Phase = HaulPhase.Return, StageDue = Now };
        crew.RetryAfter = 0;
    }

    internal static Ghost Ghost(string id)
    {
        // A missing id throws, which AdvanceCrew treats as a fault of the crew.
        if (!GhostManager.Instance._ghostsDictionary.TryGetValue(id, out var ghost)) throw new InvalidOperationException("Assigned interaction point disappeared.");
        return ghost;
    }

    /// <summary>
    /// Capacity is 12 units plus 4 per serving level, with negative levels counted as 0, e.g. level
    /// 3 gives 24.
    /// </summary>
    private static int Capacity(GreenhouseCrew crew) => 12 +
        Math.Max(0, CommonReferences.Instance.ServingSkill.GetLevelForExperience(crew.Hired.Experience)) * 4;
    /// <summary>
    /// The level is clamped into the skill table, and speeds below 0.1 are raised to 0.1 before
    /// being passed to HaulTiming.
    /// </summary>
    private static float Efficiency(GreenhouseCrew crew)
    {
        var level = Math.Clamp(CommonReferences.Instance.ServingSkill.GetLevelForExperience(crew.Hired.Experience), 0,
            CommonReferences.Instance.ServingSkill.LevelCount - 1);
        return Math.Max(0.1f, CommonReferences.Instance.ServingSkill[level].Speed);
    }

    /// <summary>
    /// The planned ReturnDue is read before Job.Return() and reused, so an aborted trip still takes
    /// its planned time; with no plan the return is due at once.
    /// </summary>
    private static void BeginReturn(GreenhouseCrew crew, string reason)
    {
        var due = crew.Job.ReturnDue;
        crew.Job.Return();
        crew.Job.StageDue = due > 0 ? due : Now;
        crew.Status = reason;
    }

    private static void SelectJob(GreenhouseCrew crew, GreenhouseAreaGhost home, AgentGhost agent)
    {
        using var dispatch = new Dispatch();
        var inventory = Inventory(crew);
        HaulDemand? selected = null;
        var available = 0;
        var usable = false;
        var destination = false;
        var needed = false;
        var room = false;
        // Usable surplus is grouped by crop guid and visited in ordinal order, so the choice
        // between equal demands does not depend on storage order.
        foreach (var group in HaulInventory.Instances(inventory.Surplus, null).Where(item => item.Data.UsableForResale)
                     .GroupBy(item => item.Type.Guid).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var crop = group.First().Type;
            // Units already reserved by active jobs of this greenhouse and the planting reserve
            // are held back, e.g. 30 available, 10 claimed and 5 reserved leave 15.
            var claimed = Document.Greenhouses.Values.Where(state => state.Greenhouse == crew.Greenhouse && state.Job.Crop == crop.Guid
                && HaulReservations.Active(state, Now)).Sum(state => state.Job.Reserved);
            var quantity = Math.Max(0, inventory.Available(crop) - claimed - PlantingReserve(crew.Greenhouse, crop.Guid));
            if (quantity == 0) continue;
            usable = true;
            var demands = Demands(crew, crop, home).Where(d => d.Route >= 0 && crew.Options.Allows(d.Venue)).ToList();
            // These flags only serve the status chain at the end, which explains why nothing was
            // dispatched.
            destination |= demands.Count > 0; needed |= demands.Any(d => d.Missing > 0); room |= demands.Any(d => d.Missing > 0 && d.Capacity > 0);
            if (HaulReservations.Choose(demands, crew.Options) is not { } demand) continue;
            // A later crop replaces the best demand only if Compare ranks it strictly first, so
            // ties keep the earlier crop.
            if (selected is { } best && HaulReservations.Compare(demand, best, crew.Options) >= 0) continue;
            selected = demand;
            available = quantity;
        }
        if (selected is { } chosen)
        {
            crew.Job = new HaulJob { Phase = HaulPhase.Load, Crop = chosen.Item, Started = Now };
            // This default stays if StartShipment fails without writing its own reason.
            crew.Status = "No shipment could be reserved";
            if (StartShipment(crew, chosen, available, Now))
            {
                crew.Status = "Preparing delivery";
                return;
            }
            // A failed start leaves partly filled fields, so the job is reset to Idle.
            crew.Job = new HaulJob();
        }
        // Reasons are tried from the most basic cause onward; if all checks passed, the status set
        // during the attempt is kept.
        crew.Status = inventory.Surplus.ItemCount == 0 ? "Waiting for stored produce" :
            !usable ? "Stored items are spoiled or reserved for planting or another delivery" :
            !destination ? "No selected restaurant is available" :
            !needed ? "Selected restaurants have enough of the stored ingredients" :
            !room ? "Restaurant storage is full or reserved for other deliveries" :
            crew.Status;
        Plugin.ModLog.LogInfo($"Greenhouse dispatch: greenhouse={crew.Greenhouse}; slot={crew.Slot}; " +
            $"stored={inventory.Surplus.ItemCount}; status={crew.Status}.");
    }

    private static int HandlingMargin(GreenhouseCrew crew) => HaulTiming.Handling(300, Efficiency(crew));

    /// <summary>
    /// Plans a shipment only if HaulTiming says the round trip of loading, travel and unloading
    /// fits before the shift end. StageDue then marks the end of loading and ReturnDue the planned
    /// arrival back home. The result is false when Reserve grants no units.
    /// </summary>
    private static bool StartShipment(GreenhouseCrew crew, HaulDemand demand, int available, long now)
    {
        var restaurant = Restaurant(demand.Venue);
        var home = Home(crew.Greenhouse);
        if (restaurant == null || home is null) return false;
        var travel = RouteEstimate(crew, home.SceneIndex, home.Position, restaurant.RuntimeData);
        var loading = HaulTiming.Handling(120, Efficiency(crew));
        var unloading = HaulTiming.Handling(180, Efficiency(crew));
        var end = crew.Options.ShiftEnd(now);
        if (!HaulTiming.Fits(now, end, travel, loading, unloading))
        {
            crew.Status = "Not enough shift time for a round trip";
            return false;
        }
        crew.Job.Crop = demand.Item;
        crew.Job.Destination = demand.Venue;
        crew.Job.Reserved = HaulReservations.Reserve(demand, available, Capacity(crew));
        crew.Job.Deadline = end;
        crew.Job.StageDue = now + loading;
        crew.Job.TravelSeconds = travel;
        crew.Job.UnloadSeconds = unloading;
        crew.Job.ReturnDue = now + HaulTiming.RoundTrip(travel, loading, unloading);
        crew.Job.Started = now;
        return crew.Job.Reserved > 0;
    }

    private static void LoadForDelivery(GreenhouseCrew crew, GreenhouseAreaGhost home)
    {
        // A Load job without a destination looks for demand now; on failure the crew returns with
        // whatever reason StartShipment or the default left in Status.
        if (crew.Job.Destination == "")
        {
            crew.Status = "Produce stored · no restaurant demand";
            if (HaulReservations.Choose(
                    Demands(crew, Item(crew.Job.Crop), home),
                    crew.Options) is not { } demand ||
                !StartShipment(
                    crew,
                    demand,
                    Inventory(crew).Available(Item(crew.Job.Crop)),
                    Now))
            {
                BeginReturn(crew, crew.Status);
                return;
            }
        }
        // At most the reserved units and at most the crew's capacity are loaded; once loaded,
        // StageDue moves on by the travel time to mark arrival.
        var loaded = Inventory(crew).Load(Item(crew.Job.Crop), crew.Job.Reserved, Capacity(crew));
        if (loaded == 0) { BeginReturn(crew, "No usable cargo"); return; }
        crew.Job.Loaded(loaded);
        crew.Job.StageDue += crew.Job.TravelSeconds;
        crew.Status = "Delivering produce";
    }

    private static void Unload(GreenhouseCrew crew)
    {
        var restaurant = Restaurant(crew.Job.Destination);
        if (restaurant == null) { BeginReturn(crew, "Destination changed · returning cargo"); return; }
        // Fewer units than reserved may move when storage fills; every outcome, including zero,
        // starts the return.
        var moved = Inventory(crew).Deliver(restaurant.RuntimeData, crew.Job.Crop, crew.Job.Reserved,
            crew.Job.SettlementDelivery);
        crew.Metrics.PurchasesAvoided += crew.Job.DeliveredAvoidance(moved);
        RecordDelivery(crew, moved);
        BeginReturn(crew, moved == 0 ? "Restaurant storage full · returning cargo" : "Delivery complete · returning");
    }

    /// <summary>
    /// Trips count only deliveries that moved units. Each unit adds one serving experience,
    /// mirrored onto the person's skills; payroll is then run with the old PayrollRate before the
    /// wage is recomputed from the new base wage. The checked sum throws on overflow, which
    /// AdvanceCrew turns into a fault.
    /// </summary>
    private static void RecordDelivery(GreenhouseCrew crew, int moved)
    {
        crew.Metrics.Delivered += moved;
        crew.Metrics.Trips += moved > 0 ? 1 : 0;
        if (moved <= 0) return;
        Plugin.ModLog.LogInfo($"Greenhouse delivery committed: greenhouse={crew.Greenhouse}; slot={crew.Slot}; units={moved}; totalToday={crew.Metrics.Delivered}.");
        var hired = crew.Hired;
        hired.Experience += moved;
        var person = PersonFor(crew);
        person.RuntimeData.Skills[CommonReferences.Instance.ServingSkill] = hired.Experience;
        Payroll(crew, Now);
        hired.BaseDayWage = Math.Max(0, person.RuntimeData.CalculateBaseWage().y);
        crew.PayrollRate = Math.Max(0, checked(hired.Quote(crew.Options) + crew.WageBonus));
        person.RuntimeData.Wage = crew.PayrollRate;
    }

    /// <summary>
    /// An active settlement delivery is only unloaded once due. Otherwise the first crop in ordinal
    /// order is paired with the first restaurant whose matching cold or normal storage has room and
    /// whose trip fits the shift; no loading time is counted, and travel is taken as 600 when the
    /// home is gone.
    /// </summary>
    private static void SettlementDelivery(GreenhouseCrew crew, AgentGhost agent)
    {
        if (!OnDuty(crew) || Now < crew.RetryAfter) return;
        if (crew.Job.SettlementDelivery && crew.Job.Phase is HaulPhase.ToRestaurant or HaulPhase.Unload)
        {
            if (DeliveryDue(crew.Job) <= Now) Unload(crew);
            return;
        }
        foreach (var group in HaulInventory.Instances(Inventory(crew).Cargo, null).GroupBy(item => item.Type.Guid)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        foreach (var restaurant in Restaurants())
        {
            var crop = group.First().Type;
            var data = restaurant.RuntimeData;
            var target = crop.RequiresRefridgeration
                ? data.JointInventory.RefridgeratedInventory
                : data.JointInventory.NormalInventory;
            var free = FreeCapacity(target);
            if (free == 0) continue;
            var home = Home(crew.Greenhouse);
            var travel = home is null ? 600 : RouteEstimate(crew, home.SceneIndex, home.Position, data);
            var unloading = HaulTiming.Handling(180, Efficiency(crew));
            if (!HaulTiming.Fits(Now, crew.Options.ShiftEnd(Now), travel, 0, unloading)) continue;
            crew.Job = new HaulJob
            {
                Phase = HaulPhase.ToRestaurant, Crop = crop.Guid, Destination = restaurant.Guid,
                Reserved = Math.Min(group.Count(), free), SettlementDelivery = true, Started = Now,
                StageDue = Now + travel, TravelSeconds = travel, UnloadSeconds = unloading,
                ReturnDue = Now + travel * 2L + unloading, Deadline = crew.Options.ShiftEnd(Now)
            };
            crew.Status = "Property lost · settling cargo at restaurant";
            return;
        }
        // When no restaurant fits, the crew waits in Settling, with its reservation released, and
        // tries again after 60.
        crew.Job.Phase = HaulPhase.Settling;
        crew.ReleaseShipment();
        crew.RetryAfter = Now + 60;
        crew.Status = "Settlement blocked · cargo retained";
    }

    /// <summary>
    /// The crew is marked Faulted so AdvanceCrew leaves it alone, and retirement is split into
    /// three cleanup steps. The release and navigation steps throw until retirement has succeeded,
    /// and the navigation step also until employment is cleared.
    /// </summary>
    private static void FinishDismissal(GreenhouseCrew crew)
    {
        var agent = Worker(crew);
        if (agent is not null) ReleaseGarden(agent);
        var person = PersonFor(crew);
        crew.Job.Phase = HaulPhase.Faulted;
        crew.Status = "Finishing dismissal · cleanup pending";
        var retired = false;
        var cleanup = new CleanupWork();
        cleanup.Add("Dismissed worker retirement",
            () => { HaulSpawn.Retire(person); retired = true; });
        cleanup.Add("Dismissed worker employment release", () =>
        {
            if (!retired) throw new InvalidOperationException("Worker view/simulation retirement is unresolved.");
            identities.Remove(person); crew.Employee = ""; crew.Dismissing = false; crew.Job = new();
            crew.Status = "No employee · stored goods retained";
        });
        cleanup.Add("Dismissed gardener navigation release", () =>
        {
            if (!retired || crew.IsEmployed) throw new InvalidOperationException("Worker retirement is unresolved.");
            WorkerInteriorNavigation.ReleaseGreenhouse(crew.Greenhouse);
        });
        CleanupRetries.Submit(cleanup);
    }

    /// <summary>
    /// If the cargo does not fit back into greenhouse storage, the job stays in Settling and Return
    /// is tried again on the next step; success resets the job and pauses the crew for 30.
    /// </summary>
    private static void Return(GreenhouseCrew crew, GreenhouseAreaGhost home, AgentGhost agent)
    {
        if (Now < crew.RetryAfter) return;
        if (crew.Dismissing && Inventory(crew).Cargo.ItemCount == 0) { FinishDismissal(crew); return; }
        if (!Inventory(crew).ReturnCargo()) { crew.Status = "Greenhouse storage full · cargo retained"; crew.Job.Phase = HaulPhase.Settling; return; }
        crew.Job = new HaulJob();
        crew.RetryAfter = Now + 30;
        crew.Status = crew.Options.Working(Now) ? "Idle" : "Off shift";
        if (crew.Dismissing) FinishDismissal(crew);
    }

}
