/*
 * Runs the greenhouse gardening worker: each tick, Garden moves a crew's job through harvesting,
 * replanting, buying seeds and returning goods. Crop plans and gardening policy come from the
 * greenhouse's primary crew (For(home)), while each crew keeps its own inventory and Job.
 * PlanSupplies picks one seed and vendor and caches the vendor in supplyTrips; SupplyTrip then
 * re-checks that choice on arrival before it buys. The rest drives the worker's on-screen
 * character: poses, spacing from co-workers, and restoring saved movement settings on release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Nivalis;
using Nivalis.Economy;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using NivalisUnofficialPatch.Core;
using UnityEngine;

namespace NivalisUnofficialPatch.Hauling
{
    internal static partial class HaulerRuntime
    {
        internal const string DevelopmentWarning = "Under development - not recommended for use yet.";
        internal static string StorageError;
        internal static long Generation;
        private static PersonDataManager registeredManager;
        private static bool peopleInitialized;
        internal static bool UnknownSaveState;
        private static bool advancingWorkers;
        /// <summary>
        /// Each thread holds its own copy of this field, which starts as null on any thread that
        /// has not set it.
        /// </summary>
        [ThreadStatic]
        private static Dispatch dispatch;
        private static bool retireUnemployed;
        private static float nextPresentation;

        /// <summary>
        /// Iterates lazily, so the module list is read as the caller enumerates; empty references
        /// are skipped rather than yielded as null.
        /// </summary>
        private static IEnumerable<GreenhouseModuleGhost> Beds(
            GreenhouseAreaGhost home)
        {
            foreach (GhostReference<GreenhouseModuleGhost> reference in
                     home.Modules)
                if (reference.HasValue)
                    yield return reference.Value;
        }

        /// <summary>
        /// Counts beds whose current crop, or planned crop if the bed is empty, grows from the
        /// given seed GUID. PlanSupplies and SupplyTrip treat this as the seed stock to hold, one
        /// unit per bed. For example, two tomato beds plus one empty bed planned for tomatoes give
        /// 3. An unknown greenhouse gives 0.
        /// </summary>
        private static int PlantingReserve(string greenhouse, string seed)
        {
            GreenhouseAreaGhost home = Home(greenhouse);
            if (home == null) return 0;
            GreenhouseCrew crew = For(home);
            int count = 0;
            foreach (GreenhouseModuleGhost bed in Beds(home))
            {
                ItemType crop = bed.PlantType;
                if (crop == null &&
                    crew.CropPlans.TryGetValue(bed.Id, out string id))
                    crop = Item(id);
                if (crop != null && crop._seeds != null &&
                    crop._seeds.Guid == seed) count++;
            }

            return count;
        }

        /// <summary>
        /// Advances one crew by one tick. Order matters: finishing returns, payroll and retry
        /// gates, supply trips, the current bed job, then choosing new work. Each branch returns
        /// once it has acted, so at most one stage moves per call.
        /// </summary>
        private static void Garden(
            GreenhouseCrew crew,
            GreenhouseAreaGhost home,
            AgentGhost agent,
            float seconds)
        {
            GreenhouseCrew primary = For(home);
            HaulInventory inventory = Inventory(crew);
            // Arrival is handled before payroll, so goods already on the way still reach storage.
            // If storage cannot take them, the job stays as it is and the return is retried next
            // tick.
            if (crew.Job.Phase == HaulPhase.Return ||
                crew.Job.Phase == HaulPhase.DepositSupplies)
            {
                if (crew.Job.StageDue > Now)
                    return;
                if (!inventory.ReturnCargo())
                    crew.Status = "Storage full · planting supplies retained";
                else
                {
                    crew.Job = new();
                    crew.RetryAfter = 0;
                }

                return;
            }

            // Failed payroll or an active retry delay stops all new work, but not the return
            // handled above.
            if (!Payroll(crew, Now)) return;
            if (Now < crew.RetryAfter) return;
            if (crew.Job.Phase == HaulPhase.ToSupplies ||
                crew.Job.Phase == HaulPhase.DepositSupplies)
            {
                SupplyTrip(crew, home, agent);
                return;
            }

            // A bed job is checked again before it finishes, since another worker or the player
            // may have harvested, planted or emptied the bed. Unplanted beds also need an
            // available seed for their plan.
            if (crew.Job.Module != "")
            {
                GreenhouseModuleGhost worked = Beds(home)
                    .FirstOrDefault(bed => bed.Id == crew.Job.Module);
                string planSeed;
                if (worked == null || (!worked.ReadyForHarvest &&
                    (worked.Planted ||
                     !primary.CropPlans.TryGetValue(worked.Id, out planSeed) ||
                     Item(planSeed)._seeds == null ||
                     inventory.Available(Item(planSeed)._seeds) <= 0)))
                {
                    crew.Job = new();
                    crew.Status = "Plant bed no longer needs work";
                }
                else if (crew.Job.Phase == HaulPhase.Harvest ||
                         crew.Job.Phase == HaulPhase.Plant)
                {
                    // The work counts only once the handling time has passed. A harvest already
                    // committed is not repeated, and planting is skipped if the bed was planted in
                    // the meantime.
                    if (crew.Job.StageDue > Now)
                        return;
                    if (crew.Job.Phase == HaulPhase.Harvest &&
                        !crew.Job.HarvestCommitted)
                        WorkerFarming.Harvest(
                            home,
                            worked,
                            inventory.Surplus,
                            primary,
                            crew.Job);
                    else if (crew.Job.Phase == HaulPhase.Plant &&
                             !worked.Planted &&
                             primary.CropPlans.TryGetValue(
                                 worked.Id,
                                 out string seed))
                        WorkerFarming.Plant(
                            worked,
                            Item(seed),
                            inventory.Surplus);
                    // Every finished bed job leads to a 10-second pause before the next pick.
                    crew.Job = new();
                    crew.RetryAfter = Now + 10;
                    return;
                }
                else crew.Job = new();
            }

            // Any phase left here has no handler above, so the crew is sent home with what it
            // carries.
            if (crew.Job.Phase != HaulPhase.Idle)
            {
                BeginReturn(
                    crew,
                    "Old work cancelled · goods retained");
                return;
            }

            // Writes each planted bed's current crop into the plan, so the bed is replanted with
            // the same crop after harvest.
            foreach (GreenhouseModuleGhost planted in Beds(home))
                if (planted.Planted)
                    primary.CropPlans[planted.Id] =
                        planted.PlantType.Guid;
            GardenClimate.Update(home, primary);
            // Sorting a bool in descending order puts beds ready for harvest first. The ordinal Id
            // tiebreak keeps the choice stable between ticks.
            foreach (GreenhouseModuleGhost bed in Beds(home)
                         .OrderByDescending(bed => bed.ReadyForHarvest)
                         .ThenBy(bed => bed.Id, StringComparer.Ordinal))
            {
                if (HaulReservations.ModuleBusy(
                        Document.Greenhouses.Values, crew, bed.Id)) continue;
                string planSeed;
                bool eligible = bed.ReadyForHarvest ||
                    (!bed.Planted &&
                     primary.CropPlans.TryGetValue(bed.Id, out planSeed) &&
                     Item(planSeed)._seeds != null &&
                     inventory.Available(Item(planSeed)._seeds) > 0);
                // A harvest is skipped if it could overflow surplus storage. With surplus 40,
                // yield 9 and a limit of 50, 40 + 9 + 2 = 51 > 50, so the bed is passed over.
                if (!eligible || (bed.ReadyForHarvest &&
                    inventory.Surplus.ItemCount +
                    home.CalculateYield(bed) + 2 > HaulInventory.SurplusLimit)) continue;
                // Every bed uses the same duration, so if one doesn't fit the shift, none will.
                // The method stops rather than trying the next bed.
                int duration = HaulTiming.Handling(180, Efficiency(crew));
                if (Now + duration >= crew.Options.ShiftEnd(Now))
                {
                    crew.Status = "Not enough shift time for gardening";
                    return;
                }

                // For bed jobs, Crop holds the crop GUID. Supply jobs store the seed item GUID
                // there instead.
                crew.Job = new()
                {
                    Phase = bed.ReadyForHarvest ?
                        HaulPhase.Harvest : HaulPhase.Plant,
                    Module = bed.Id,
                    Crop = bed.PlantType?.Guid ??
                           primary.CropPlans.GetValueOrDefault(bed.Id, ""),
                    Started = Now,
                    StageDue = Now + duration
                };
                crew.Status = bed.ReadyForHarvest ?
                    "Harvesting" : "Replanting";
                return;
            }

            crew.Status = inventory.Surplus.ItemCount >= HaulInventory.SurplusLimit ?
                "Storage full" : "Waiting for crops or planting supplies";
            // Only when no bed can be worked does the crew try to buy seeds. If no trip is
            // planned, it waits 30 seconds before looking again.
            if (primary.Gardening.BuySupplies &&
                PlanSupplies(crew, home, primary)) return;
            crew.RetryAfter = Now + 30;
        }

        /// <summary>
        /// Sums the money promised by other crews of the same greenhouse on supply trips, so Budget
        /// can leave it out. The long cast keeps price times quantity from overflowing int.
        /// </summary>
        private static long SupplyCommitments(GreenhouseCrew crew)
        {
            return Document.Greenhouses.Values
                .Where(other => other.Greenhouse == crew.Greenhouse &&
                                other.Key != crew.Key &&
                                other.Job.Phase is HaulPhase.ToSupplies
                                    or HaulPhase.DepositSupplies)
                .Sum(other =>
                    (long)other.Job.QuotedPrice *
                    other.Job.Reserved);
        }

        /// <summary>
        /// Passes this crew's surplus count, the surplus limit and a way to read each other crew's
        /// cargo to HaulReservations, which gives the room left for more goods.
        /// </summary>
        private static int SupplyStorageRoom(GreenhouseCrew crew)
        {
            return HaulReservations.SupplyStorageRoom(
                Document.Greenhouses.Values,
                crew,
                Inventory(crew).Surplus.ItemCount,
                HaulInventory.SurplusLimit,
                other => Inventory(other).Cargo.ItemCount);
        }

        /// <summary>
        /// Picks one seed, vendor and quantity for a new trip and starts it. Returns false, leaving
        /// the job idle, when storage, budget, suppliers or shift time rule it out.
        /// </summary>
        private static bool PlanSupplies(
            GreenhouseCrew crew,
            GreenhouseAreaGhost home,
            GreenhouseCrew primary)
        {
            int storageRoom = SupplyStorageRoom(crew);
            if (storageRoom == 0)
            {
                crew.Status =
                    "Storage full or reserved for incoming goods";
                return false;
            }

            GardeningPolicy policy = primary.Gardening;
            int budget = policy.Budget(
                PlayerManager.Instance.LocalPlayer.Inventory.Money,
                SupplyCommitments(crew));
            if (budget == 0)
            {
                crew.Status =
                    "Planting supplies blocked by spending limit or cash reserve";
                return false;
            }

            // Finds the world location sharing the greenhouse's scene. Without one the hop map is
            // empty, and vendors fall back to 0 hops in the same scene, else 1.
            WorldLocation origin = TravelUnlockManager.Instance.worldLocations
                .ToArray().FirstOrDefault(location =>
                    location.SceneIndex == home.SceneIndex);
            Dictionary<nint, int> hops = origin == null
                ? new Dictionary<nint, int>()
                : SupplierSelection.DistrictHops(
                    origin.Pointer,
                    SupplierSelectionPatch.Connections);
            Vendor bestVendor = null;
            ItemType bestItem = null;
            int bestPrice = 0;
            int bestHops = 0;
            int bestCount = 0;
            // Needed stock = beds using the seed minus seed on hand, less seed other crews of this
            // greenhouse have reserved on trips or carry in cargo. With 4 beds, 1 on hand, 1
            // reserved and 1 in cargo, 1 is still needed.
            foreach (string seedId in primary.CropPlans.Values
                           .Select(Item)
                           .Select(crop => crop._seeds)
                           .Where(seed => seed != null)
                           .Select(seed => seed.Guid)
                           .Distinct())
            {
                int count =
                    PlantingReserve(crew.Greenhouse, seedId) -
                    Inventory(crew).Available(Item(seedId));
                foreach (GreenhouseCrew other in Document.Greenhouses.Values)
                    if (other.Greenhouse == crew.Greenhouse &&
                        other.Job.Crop == seedId)
                    {
                        if (other.Job.Phase is HaulPhase.ToSupplies
                            or HaulPhase.DepositSupplies)
                            count -= other.Job.Reserved;
                        count -= HaulInventoryQueries.CountUsable(
                            Inventory(other).Cargo,
                            seedId);
                    }

                if (count <= 0)
                    continue;
                ItemType item = Item(seedId);
                using var handle =
                    Singleton<EconomyManager>.Instance.GetVendorsByItem(
                        item,
                        out var reference);
                foreach (SupplierEntry entry in
                         ManagerPlanning.ReadSuppliers(reference.Pointer))
                {
                    Vendor vendor = new(entry.Vendor);
                    WorldLocation location =
                        vendor.Location?.Location;
                    // A vendor with no location also gets 1 hop, since a missing SceneIndex never
                    // equals the home scene.
                    int districtHops = location != null &&
                        hops.TryGetValue(location.Pointer, out int mapped)
                        ? mapped
                        : location?.SceneIndex == home.SceneIndex
                            ? 0
                            : 1;
                    // A negative MaximumDistricts means no district limit.
                    if (policy.MaximumDistricts >= 0 &&
                        districtHops > policy.MaximumDistricts)
                        continue;
                    int price = vendor.GetItemBuyCost(
                        item,
                        FoodFreshness.Full);
                    if (price < 0)
                        throw new InvalidOperationException(
                            "Invalid supplier price.");
                    // A free item lets the whole need be bought. Otherwise integer division gives
                    // the most units the budget covers: a budget of 100 at price 30 allows 3.
                    int afford = price == 0
                        ? count
                        : budget / price;
                    // The quantity is the smallest of need, vendor stock, affordable units, shared
                    // storage room and free cargo capacity.
                    int quantity = Math.Min(
                        count,
                        Math.Min(
                            vendor.Container.GetItemCount(item),
                            Math.Min(
                                afford,
                                Math.Min(
                                    storageRoom,
                                    Capacity(crew) -
                                    Inventory(crew).Cargo.ItemCount))));
                    if (quantity <= 0)
                        continue;
                    // Nearby ranks by hops first, with price only as a tiebreak (0 hops at price
                    // 500 = 500 beats 1 hop at price 20 = 100020). Cheapest does the reverse.
                    // Otherwise price is weighted by 10 + hops: price 15 at 2 hops gives 180 and
                    // beats price 20 at 0 hops, which gives 200.
                    long score = policy.Suppliers ==
                        SupplierPreference.Nearby
                            ? districtHops * 100000L + price
                            : policy.Suppliers ==
                              SupplierPreference.Cheapest
                                ? price * 100000L + districtHops
                                : (long)price * (10 + districtHops);
                    // The best candidate's score is recomputed with the same formula. The strict
                    // comparison keeps the earlier candidate on ties, including across seeds, so
                    // each trip buys a single seed.
                    long previous = bestVendor == null
                        ? long.MaxValue
                        : policy.Suppliers == SupplierPreference.Nearby
                            ? bestHops * 100000L + bestPrice
                            : policy.Suppliers ==
                              SupplierPreference.Cheapest
                                ? bestPrice * 100000L + bestHops
                                : (long)bestPrice * (10 + bestHops);
                    if (score < previous)
                    {
                        bestVendor = vendor;
                        bestItem = item;
                        bestPrice = price;
                        bestHops = districtHops;
                        bestCount = quantity;
                    }
                }
            }

            if (bestVendor == null)
                return false;
            int outbound = SupplyRouteEstimate(
                crew,
                home,
                bestHops);
            int handling = HaulTiming.Handling(180, Efficiency(crew));
            if (!HaulTiming.Fits(
                    Now,
                    crew.Options.ShiftEnd(Now),
                    outbound,
                    0,
                    handling))
            {
                crew.Status =
                    "Not enough shift time for a supply trip";
                return false;
            }

            // With outbound 60 and handling 90, the crew buys at Now + 150 and is back at Now +
            // 210. The return leg is assumed to equal the outbound leg.
            crew.Job = new()
            {
                Phase = HaulPhase.ToSupplies,
                Vendor = bestVendor.Id,
                Crop = bestItem.Guid,
                QuotedPrice = bestPrice,
                Reserved = bestCount,
                Started = Now,
                StageDue = Now + outbound + handling,
                TravelSeconds = outbound,
                ReturnDue = Now + outbound * 2 + handling,
                Deadline = crew.Options.ShiftEnd(Now)
            };
            // The vendor is cached against this exact Job object, so SupplyTrip can reuse it only
            // while the same job is running.
            supplyTrips[crew.Key] = (crew.Job, bestVendor);
            crew.Status =
                "Travelling for planting supplies · " +
                bestVendor.VendorName;
            return true;
        }

        /// <summary>
        /// Runs at the vendor once StageDue has passed. It checks the trip is still valid, buys,
        /// then switches to DepositSupplies with StageDue set to ReturnDue.
        /// </summary>
        private static void SupplyTrip(
            GreenhouseCrew crew,
            GreenhouseAreaGhost home,
            AgentGhost agent)
        {
            if (crew.Job.StageDue > Now) return;
            if (!crew.Job.PurchaseCommitted && crew.Job.Reserved == 0)
            {
                BeginReturn(
                    crew,
                    "Supply reservation expired · returning before replanning");
                return;
            }

            ItemType seed = Item(crew.Job.Crop);
            Vendor vendor = null;
            // ReferenceEquals makes the cache miss once the job is replaced. The vendor is then
            // found again by Id among the seed's suppliers.
            if (supplyTrips.TryGetValue(crew.Key, out var trip) &&
                ReferenceEquals(trip.Job, crew.Job))
                vendor = trip.Source;
            else
            {
                using var handle =
                    Singleton<EconomyManager>.Instance.GetVendorsByItem(
                        seed,
                        out var reference);
                foreach (SupplierEntry entry in
                         ManagerPlanning.ReadSuppliers(reference.Pointer))
                {
                    Vendor candidate = new(entry.Vendor);
                    if (candidate.Id == crew.Job.Vendor)
                    {
                        vendor = candidate;
                        break;
                    }
                }

                if (vendor != null)
                    supplyTrips[crew.Key] = (crew.Job, vendor);
            }

            if (vendor == null)
            {
                BeginReturn(
                    crew,
                    "Returning from supply trip");
                // Set after BeginReturn, so this more specific message is the final status.
                crew.Status = "Supplier unavailable · order cancelled";
                return;
            }

            // Policy and distance are checked again on arrival, since the limits may have changed
            // while the crew travelled.
            GardeningPolicy policy =
                For(home).Gardening;
            WorldLocation origin = TravelUnlockManager.Instance.worldLocations
                .ToArray().FirstOrDefault(location =>
                    location.SceneIndex == home.SceneIndex);
            WorldLocation vendorLocation =
                vendor.Location?.Location;
            int currentHops = origin != null &&
                vendorLocation != null &&
                SupplierSelection.DistrictHops(
                    origin.Pointer,
                    SupplierSelectionPatch.Connections)
                    .TryGetValue(
                        vendorLocation.Pointer,
                        out int mapped)
                ? mapped
                : vendorLocation?.SceneIndex == home.SceneIndex
                    ? 0
                    : 1;
            if (policy.MaximumDistricts >= 0 &&
                currentHops > policy.MaximumDistricts)
            {
                BeginReturn(
                    crew,
                    "Returning from supply trip");
                crew.Status =
                    "Supplier outside current travel limit · returning";
                return;
            }

            if (!policy.BuySupplies)
            {
                BeginReturn(
                    crew,
                    "Returning from supply trip");
                crew.Status =
                    "Supply purchasing disabled · returning";
                return;
            }

            // A purchase already made is never repeated; the crew just heads back.
            if (crew.Job.PurchaseCommitted)
            {
                crew.Job.Phase = HaulPhase.DepositSupplies;
                crew.Job.StageDue = crew.Job.ReturnDue;
                return;
            }

            int price = vendor.GetItemBuyCost(
                seed,
                FoodFreshness.Full);
            int budget = For(home).Gardening.Budget(
                PlayerManager.Instance.LocalPlayer.Inventory.Money,
                SupplyCommitments(crew));
            // Any change from the quoted price cancels the order rather than buying at a new cost.
            if (price != crew.Job.QuotedPrice || price < 0)
            {
                BeginReturn(
                    crew,
                    "Returning from supply trip");
                crew.Status =
                    "Supplier price changed · order cancelled";
                return;
            }

            int quantity = Math.Min(
                crew.Job.Reserved,
                Math.Min(
                    vendor.Container.GetItemCount(seed),
                    price == 0 ? crew.Job.Reserved : budget / price));
            // The remaining need is recomputed at purchase time. Other crews' reservations exclude
            // this crew, but cargo counts include it, so seed this crew already carries is not
            // bought twice.
            int alreadyCommitted =
                PlantingReserve(
                    crew.Greenhouse,
                    seed.Guid) -
                Inventory(crew).Available(seed);
            foreach (GreenhouseCrew other in Document.Greenhouses.Values)
                if (other.Greenhouse == crew.Greenhouse)
                {
                    if (other.Key != crew.Key &&
                        other.Job.Crop == seed.Guid &&
                        other.Job.Phase is HaulPhase.ToSupplies
                            or HaulPhase.DepositSupplies)
                        alreadyCommitted -= other.Job.Reserved;
                    if (inventories.TryGetValue(
                            other.Key, out HaulInventory otherInventory))
                        alreadyCommitted -=
                            HaulInventoryQueries.CountUsable(
                                otherInventory.Cargo,
                                seed.Guid);
                }

            int storageRoom = SupplyStorageRoom(crew);
            // Example: Reserved 5, stock 3 and budget 100 at price 30 give 3. With a remaining
            // need of 2 and room 10, the final quantity is 2.
            quantity = Math.Min(
                quantity,
                Math.Min(
                    storageRoom,
                    Math.Min(
                        Math.Max(0, alreadyCommitted),
                        Capacity(crew) -
                        Inventory(crew).Cargo.ItemCount)));
            if (storageRoom == 0)
            {
                BeginReturn(
                    crew,
                    "Returning from supply trip");
                crew.Status =
                    "Storage full or reserved · purchase cancelled";
                return;
            }
            if (quantity <= 0)
            {
                BeginReturn(
                    crew,
                    "Returning from supply trip");
                crew.Status =
                    "Supplies unavailable within budget";
                return;
            }
            // If the trade fails, Job.Return() is called and nothing is committed or charged.
            if (!IngredientTrade.Execute(
                    new GardenSupplyTrade(
                        vendor,
                        seed,
                        Inventory(crew).Cargo),
                    quantity,
                    price))
            {
                crew.Job.Return();
                return;
            }

            // Flags and metrics are set only after a successful trade. RouteIssued is cleared so a
            // return route is issued for the new phase.
            crew.Job.PurchaseCommitted = true;
            crew.Job.Phase = HaulPhase.DepositSupplies;
            crew.Job.StageDue = crew.Job.ReturnDue;
            crew.Job.RouteIssued = false;
            crew.Metrics.OperatingCosts +=
                (long)quantity * price;
            // Also records the purchase with the economy manager as a player trade at the quoted
            // price.
            ShopTradeRequest trade = new(
                PlayerManager.Instance.LocalPlayer
                    .Cast<IShopUser>(),
                null,
                vendor.Cast<IItemShop>(),
                seed,
                FoodFreshness.Full,
                quantity);
            Singleton<EconomyManager>.Instance.RegisterTransaction(
                ref trade,
                vendor,
                price);
            crew.Status = "Planting supplies purchased";
        }

        /// <summary>
        /// Copies the coordinates between Unity vectors and GardenPath points, component by
        /// component.
        /// </summary>
        private static GardenPath.Point PathPoint(
            UnityEngine.Vector3 point)
        {
            return new(point.x, point.y, point.z);
        }
        private static UnityEngine.Vector3 WorldPoint(
            GardenPath.Point point)
        {
            return new(point.X, point.Y, point.Z);
        }

        /// <summary>
        /// True only when this runtime drives the agent's on-screen character. The IL2CPP Pointer
        /// comparison checks that the loaded view and the tracked walker wrap the same native
        /// character.
        /// </summary>
        internal static bool OwnsWorkerView(AgentGhost agent)
        {
            return Enabled && Ready &&
                   TryCrew(agent, out GreenhouseCrew crew) &&
                   !HaulTiming.Hidden(crew, OnDuty(crew)) &&
                   gardenWalkers.TryGetValue(
                       agent.Id,
                       out GardenWalker walker) &&
                   walker.Character != null &&
                   agent.LoadedView?.TryCast<Agent>()
                       ?.Character?.Pointer ==
                   walker.Character.Pointer;
        }

        /// <summary>
        /// The Resting flag alone is not enough to skip. If the waiting animation has been
        /// replaced, it is set again. A walker that is carrying something is left unchanged.
        /// </summary>
        private static void GardenRest(GardenWalker walker)
        {
            if (walker.Character == null ||
                walker.Carry != null ||
                (walker.Resting &&
                 HaulPresentation.IsWaiting(walker.Character)))
                return;

            walker.Character.SetAction(
                HaulPresentation.WaitingAction,
                false);
            walker.Resting = true;
        }

        /// <summary>
        /// Gathers positions of other employed workers of the same greenhouse in the same scene.
        /// With destinations set, it also adds the goals of walkers that have a path, so planned
        /// stops are avoided too.
        /// </summary>
        private static List<UnityEngine.Vector3> WorkerBodies(
            GreenhouseCrew crew,
            AgentGhost agent,
            bool destinations)
        {
            var occupied = new List<UnityEngine.Vector3>();
            foreach (GreenhouseCrew other in
                     Document.Greenhouses.Values)
            {
                if (other.Key == crew.Key ||
                    other.Greenhouse != crew.Greenhouse ||
                    !other.IsEmployed)
                    continue;

                AgentGhost otherAgent =
                    Worker(other);
                if (otherAgent == null ||
                    otherAgent.Id == agent.Id ||
                    otherAgent.SceneIndex != agent.SceneIndex)
                    continue;

                // Uses the live character's transform when a view is loaded, otherwise the agent's
                // stored position.
                occupied.Add(
                    otherAgent.LoadedView?
                        .TryCast<Agent>()?.Character?
                        .ThisTransform.position ??
                    otherAgent.Position);
                if (destinations &&
                    gardenWalkers.TryGetValue(
                        otherAgent.Id, out GardenWalker walker) &&
                    walker.Path != null)
                    occupied.Add(walker.Goal);
            }

            return occupied;
        }

        /// <summary>
        /// A point is free unless a worker lies within 1.5 vertically and under 0.8 horizontally.
        /// Distances are compared squared: an offset of (0.5, 0.5) gives 0.5 &lt; 0.64, blocked,
        /// while (0.6, 0.6) gives 0.72, free.
        /// </summary>
        private static bool WorkerSpace(
            UnityEngine.Vector3 point,
            List<UnityEngine.Vector3> occupied)
        {
            return !occupied.Any(other =>
                Math.Abs(other.y - point.y) < 1.5f &&
                (other.x - point.x) * (other.x - point.x) +
                (other.z - point.z) * (other.z - point.z) <
                    0.8f * 0.8f);
        }

        /// <summary>
        /// Starts or stops the gardening pose. Animator speed and movement speed are zeroed in both
        /// cases so the character stays in place.
        /// </summary>
        private static void GardenWork(
            AgentGhost agent,
            bool working)
        {
            if (!gardenWalkers.TryGetValue(
                    agent.Id,
                    out GardenWalker walker)) return;

            // The flag is stored even with no character, so it is already set when one is attached
            // later. Rest is entered only when work actually stops.
            bool wasWorking = walker.Gardening;
            walker.Gardening = working;
            if (walker.Character == null) return;
            if (working)
            {
                if (!HaulPresentation.IsGardening(walker.Character))
                    walker.Character.SetAction(
                        HaulPresentation.GardeningAction,
                        false);
                walker.Resting = false;
            }
            else if (wasWorking) GardenRest(walker);
            walker.Character.Animator.SetFloat(
                CharacterMovement.speedId,
                0);
            walker.Character.Movement.speed = 0;
        }

        /// <summary>
        /// Ends any carry or local action and puts back the root motion, speed and navigation agent
        /// saved on the walker. The walker's fields are cleared even when no character is attached.
        /// </summary>
        private static void RestoreGardenCharacter(
            GardenWalker walker)
        {
            Character character = walker.Character;
            if (character != null)
            {
                if (walker.Carry != null)
                    HaulPresentation.EndCarry(
                        character, walker.Carry);
                else HaulPresentation.EndLocalAction(character);
                walker.Carry = null;
                character.Animator.SetBool("Gardening", false);
                character.Animator.SetFloat(
                    CharacterMovement.speedId,
                    0);
                character.Animator.applyRootMotion =
                    walker.RootMotion;
                character.Movement.speed = walker.Speed;
                character.Movement.EnableAgent(
                    walker.Navigation);
            }

            walker.Character = null;
            walker.Carry = null;
            walker.Resting = false;
        }
        /// <summary>
        /// Restores the character before removing its entry, so the saved movement settings are
        /// still available to apply.
        /// </summary>
        private static void ReleaseGarden(
            AgentGhost agent)
        {
            if (!gardenWalkers.TryGetValue(
                    agent.Id,
                    out GardenWalker walker)) return;
            RestoreGardenCharacter(walker);
            gardenWalkers.Remove(agent.Id);
        }

        /// <summary>
        /// Uses a snapshot of the walkers because each task removes its entry from the dictionary.
        /// Each lambda captures its own walker, and all are submitted together as one cleanup
        /// batch.
        /// </summary>
        private static void ClearGardenWalkers()
        {
            var cleanup = new CleanupWork();
            foreach (GardenWalker walker in
                     gardenWalkers.Values.ToArray())
                cleanup.Add("Gardener movement restoration", () =>
                {
                    RestoreGardenCharacter(walker);
                    gardenWalkers.Remove(
                        walker.Agent.Id);
                });
            CleanupRetries.Submit(cleanup);
        }
    }
}
