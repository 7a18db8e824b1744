/*
 * Holds pure selection and counting rules over crews and demands, with no state of their own.
 * Storage room, module use and incoming supply are each derived by scanning every crew. Choose,
 * Compare and Reserve pick one demand and bound how many units a hauler claims for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// Exact reservation and worker-state selection for the greenhouse hauling planner.
namespace NivalisUnofficialPatch.Hauling
{
    // Pure policy used by the greenhouse hauling planner.
    internal static class HaulReservations
    {
        internal static int SupplyStorageRoom(IEnumerable<GreenhouseCrew> crews, GreenhouseCrew buyer,
            int stored, int capacity, Func<GreenhouseCrew, int> cargoCount)
        {
            // The sum is kept in a long so that large cargo counts and reservations cannot
            // overflow. For example, stored 10, capacity 50, buyer cargo 4, and another crew with
            // cargo 2 and 6 reserved in ToSupplies gives 50 − 22 = 28.
            var used = (long)Math.Max(0, stored);
            foreach (var crew in crews)
                if (crew.Greenhouse == buyer.Greenhouse)
                {
                    used += Math.Max(0, cargoCount(crew));
                    // Every crew's cargo at the greenhouse counts, including the buyer's, but the
                    // buyer's own reservation and committed purchases are not counted.
                    if (crew.Key != buyer.Key && !crew.Job.PurchaseCommitted &&
                        crew.Job.Phase is HaulPhase.ToSupplies or HaulPhase.DepositSupplies)
                        used += Math.Max(0, crew.Job.Reserved);
                }
            return (int)Math.Max(0, capacity - used);
        }

        internal static bool ModuleBusy(IEnumerable<GreenhouseCrew> crews, GreenhouseCrew worker, string module)
        {
            // A pending replant on the module marks it busy even when that crew is not employed.
            foreach (var crew in crews)
                if (crew.Key != worker.Key &&
                    (crew.PendingReplant.ContainsKey(module) ||
                     crew.IsEmployed &&
                     crew.Job.Module == module &&
                     crew.Job.Phase is HaulPhase.Inspect or HaulPhase.Return or HaulPhase.ToCrop or
                         HaulPhase.Harvest or HaulPhase.Load or HaulPhase.Plant))
                    return true;
            return false;
        }
        /// <summary>
        /// The crew whose key equals except is left out, and a reservation counts only while its
        /// deadline is still after now.
        /// </summary>
        internal static int Incoming(IEnumerable<GreenhouseCrew> crews, string venue, string item,
            long now, string except = null)
            => (int)Math.Min(int.MaxValue, crews.Where(c =>
                c.Key != except && c.IsEmployed && !c.Dismissing && c.Job.Destination == venue &&
                c.Job.Crop == item && c.Job.Phase is HaulPhase.ToCrop or HaulPhase.Harvest or
                HaulPhase.Load or HaulPhase.ToRestaurant or HaulPhase.Unload && c.Job.Deadline > now)
                .Sum(c => c.Job.Reserved));

        // A hauler's reservation still claims greenhouse stock until the goods are loaded.
        internal static bool Active(GreenhouseCrew crew, long now)
            => crew.IsEmployed && crew.Job.Phase is HaulPhase.ToCrop or HaulPhase.Harvest or HaulPhase.Load &&
               crew.Job.Reserved > 0 && crew.Job.Deadline > now;

        internal static HaulDemand? Choose(IEnumerable<HaulDemand> demands, HaulOptions options)
        {
            HaulDemand? best = null;
            // Demands with nothing missing, no capacity, a negative route or a disallowed venue
            // are never chosen. On an equal comparison the earlier demand is kept, and if no
            // demand qualifies the result is null.
            foreach (var demand in demands)
                if (demand.Missing > 0 && demand.Capacity > 0 &&
                    demand.Route >= 0 && options.Allows(demand.Venue) &&
                    (best == null || Compare(demand, best.Value, options) < 0)) best = demand;
            return best;
        }

        internal static int Compare(HaulDemand left, HaulDemand right, HaulOptions options)
        {
            // Lower venue rank comes first, then higher priority, then shorter route, with ordinal
            // venue name and then item name as final tie-breaks.
            var result = options.Rank(left.Venue).CompareTo(options.Rank(right.Venue));
            if (result == 0) result = right.Priority.CompareTo(left.Priority);
            if (result == 0) result = left.Route.CompareTo(right.Route);
            if (result == 0) result = StringComparer.Ordinal.Compare(left.Venue, right.Venue);
            return result == 0 ? StringComparer.Ordinal.Compare(left.Item, right.Item) : result;
        }

        /// <summary>
        /// Takes the smallest of missing, demand capacity, available and hauler capacity, floored
        /// at 0: missing 8, demand capacity 5, available 3 and hauler capacity 10 reserves 3.
        /// </summary>
        internal static int Reserve(HaulDemand demand, int available, int capacity)
            => Math.Max(0, Math.Min(Math.Min(demand.Missing, demand.Capacity),
                Math.Min(available, capacity)));
    }
}
