/*
 * Plans how many production batches of each dish to make and which supplier offers to buy,
 * committing one batch per greedy pass under a purchasing budget. Plan first normalizes inputs,
 * and if current stock already covers demand it returns a plan with no purchases. Otherwise each
 * pass quotes a cart for every unfinished dish, picks one with IsBetter, and applies that cart's
 * purchases and ingredient use to shared local stock, supplier stock and budget. Quote and
 * QuoteCart cache carts against per-item revision counters that each commit increments, and
 * QuoteInput fills one ingredient's shortfall from offers ranked by supplier preference. When
 * native targets are supplied, the loop stops once every target item's remaining shortfall reaches
 * zero, rather than when dish batch counts reach their targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NivalisUnofficialPatch.Core;

/// <summary>
/// Optimizes dish planning and multi-restaurant purchasing from one cost function. Priority is
/// the first ordering rule; a production batch is the atomic commitment because recipes contain
/// integer unit inputs.
/// </summary>
internal static class MenuPurchasePlanner
{
    /// <summary>
    /// Upper bound on greedy passes; when the final allowed pass still commits a batch the plan is
    /// flagged bounded, and unfinished dishes get the planning-limit reason.
    /// </summary>
    internal const int MaxBatches = 4096;

    internal static MenuPlan Plan(
        ManagerPolicy policy,
        IReadOnlyList<MenuDish> dishes,
        IReadOnlyDictionary<string, long> available,
        IReadOnlyList<MenuOffer> offers,
        int budget,
        double urgency = 0.0,
        int maxPaidBatches = int.MaxValue,
        double distanceWeight = 0.1,
        bool inputsAreNormalized = false,
        IReadOnlyDictionary<string, long> nativeTargets = null)
    {
        policy.Validate();
        if (!double.IsFinite(distanceWeight) || distanceWeight < 0.0 ||
            distanceWeight > 1.0 || maxPaidBatches < 0)
        {
            throw new ArgumentException("Invalid supplier distance weight or batch limit.");
        }
        // Rejects more than 64 dishes, more than 65,536 offers, dishes with no inputs or more than
        // 64, non-positive units, negative targets, priority outside 0..2, and negative prices or
        // stock.
        if (dishes.Count > 64 ||
            offers.Count > 65_536 ||
            dishes.Any(d => d.Inputs.Length == 0 || d.Inputs.Length > 64 ||
                            d.Inputs.Any(i => i.Units <= 0) ||
                            d.Target < 0 || d.Priority < 0 || d.Priority > 2) ||
            offers.Any(o => o.Price < 0 || o.Stock < 0))
        {
            throw new ArgumentException("Invalid menu planning snapshot.");
        }
        // Negative available quantities count as zero; this working copy is raised by purchases
        // and lowered by committed batches.
        var stock = available.ToDictionary(x => x.Key, x => Math.Max(0L, x.Value));
        // Remaining supply per offer, reduced only when a batch is committed; quoting reads it
        // without changing it.
        var supplierStock = offers.Select(x => x.Stock).ToArray();
        var batches = new int[dishes.Count];
        var reasons = new string[dishes.Count];
        // Purchases merge by item, vendor and price, so repeated buys from one offer collapse into
        // one entry; the checked addition throws on int overflow.
        var bought = new Dictionary<(string Item, int Vendor, int Price), int>();
        // Maps each item to its offer indexes in original order, which QuoteInput uses as the last
        // tie-breaker.
        var byItem = offers.Select((o, i) => (o, i)).GroupBy(x => x.o.Item)
            .ToDictionary(g => g.Key, g => g.Select(x => x.i).ToArray());
        // Unless the caller declares inputs normalized, repeated items in a dish are merged by
        // summing units (flour 2 and flour 3 become flour 5), so each item is quoted once per
        // cart.
        var inputs = dishes.Select(d =>
            inputsAreNormalized
                ? d.Inputs
                : d.Inputs
                    .GroupBy(x => x.Item)
                    .Select(g => new MenuInput(g.Key, g.Sum(x => x.Units)))
                    .ToArray()).ToArray();
        // In native mode each target becomes its shortfall against current stock, e.g. target 10
        // with 4 on hand leaves 6.
        var remainingTargets = nativeTargets?.ToDictionary(
            x => x.Key,
            x => Math.Max(0L, x.Value - stock.GetValueOrDefault(x.Key)));
        // Demand per item is units times target summed over dishes; if a sum would exceed
        // long.MaxValue the scan stops and the no-purchase shortcut below is skipped.
        var requirement = new Dictionary<string, long>();
        var noOverflow = true;
        for (var d = 0; d < dishes.Count && noOverflow; d++)
        {
            foreach (var input in inputs[d])
            {
                var current = requirement.GetValueOrDefault(input.Item);
                var add = (long)input.Units * dishes[d].Target;
                if (add > long.MaxValue - current) { noOverflow = false; break; }
                requirement[input.Item] = current + add;
            }
        }
        // Native targets replace the dish-derived demand for the coverage check.
        if (nativeTargets != null)
            requirement = nativeTargets.ToDictionary(
                x => x.Key,
                x => Math.Max(0L, x.Value));
        // Stock already meets every requirement, so nothing is bought; in native mode each dish
        // reports the batches stock supports, e.g. 9 on hand at 4 units per batch gives 2, capped
        // at the target.
        if (noOverflow && requirement.All(x => stock.GetValueOrDefault(x.Key) >= x.Value))
            return new MenuPlan(
                Array.Empty<PlannedPurchase>(),
                dishes.Select((d, i) => new DishPlan(
                    d.Id,
                    d.Name,
                    nativeTargets == null
                        ? d.Target
                        : (int)Math.Min(d.Target, inputs[i].Min(input =>
                            stock.GetValueOrDefault(input.Item) / input.Units)),
                    d.Target,
                    nativeTargets == null
                        ? "Target covered"
                        : "Native supply target covered")).ToArray(),
                0,
                false,
                false);
        // Keep one decreasing stock entry for each offer and advance an integer
        // revision whenever an item's stock is consumed. Equal scores fall back to
        // price and then offer order so ties retain deterministic output.
        var quotes = dishes.Select(_ => new List<(int offer, int units)>()).ToArray();
        var revisions = inputs
            .SelectMany(x => x)
            .Select(x => x.Item)
            .Distinct()
            .ToDictionary(x => x, _ => 0);
        // Item revision seen at each input's last quote; -1 never matches, so the first quote
        // always builds a cart.
        var quotedRevisions = inputs.Select(x => x.Select(_ => -1).ToArray()).ToArray();
        // Per-ingredient cart cache keyed by item, unit count and preference, valid only while its
        // stored revision equals the item's current one.
        var ingredientQuotes = new Dictionary<
            (string Item, int Units, SupplierPreference Preference),
            (int Revision, long Cost, List<(int Offer, int Units)> Buys)>();
        var quotedCosts = new long[dishes.Count];
        var quotedPreferences = new SupplierPreference[dishes.Count];
        // A negative budget acts as zero, leaving only zero-cost batches affordable.
        var remainingBudget = Math.Max(0L, budget);
        long plannedPaid = 0;
        var emergency = false;
        var bounded = false;
        var boughtBatches = 0;
        // Each pass re-quotes every unfinished dish against the stock left by earlier passes and
        // commits at most one batch.
        for (var guard = 0; guard < MaxBatches; guard++)
        {
            if (remainingTargets != null &&
                remainingTargets.Values.All(value => value == 0))
                break;
            var pick = -1;
            long pickCost = 0;
            var pickEmergency = false;
            for (var d = 0; d < dishes.Count; d++)
            {
                // In native mode a dish is done once none of its inputs has remaining target,
                // whatever its batch count.
                var completed = remainingTargets == null
                    ? batches[d] >= dishes[d].Target
                    : inputs[d].All(input => remainingTargets.GetValueOrDefault(input.Item) == 0);
                if (completed) continue;
                var cost = Quote(d, policy.Suppliers);
                // Zero-cost batches stay eligible after the paid-batch limit is reached.
                if (cost > 0 && boughtBatches >= maxPaidBatches) continue;
                var candidateEmergency = false;
                // A dish with no batches yet whose preferred cart is over budget is re-quoted with
                // Cheapest suppliers; if that fits, choosing it marks the plan as emergency.
                if (cost > remainingBudget && policy.EmergencyPurchases && batches[d] == 0 &&
                    policy.Suppliers != SupplierPreference.Cheapest)
                {
                    cost = Quote(d, SupplierPreference.Cheapest);
                    candidateEmergency = true;
                }
                // A long.MaxValue quote means some input cannot be sourced at all; the recorded
                // reason only appears if the dish ends up not covered.
                if (cost > remainingBudget)
                {
                    reasons[d] = cost == long.MaxValue
                        ? "Supplier stock cannot complete a batch"
                        : "Purchasing budget cannot complete a batch";
                    continue;
                }
                if (pick < 0 || IsBetter(d, cost, pick, pickCost))
                {
                    pick = d;
                    pickCost = cost;
                    pickEmergency = candidateEmergency;
                }
            }
            // No affordable unfinished dish remains, so later passes could not change the result.
            if (pick < 0) break;
            var chosen = quotes[pick];
            foreach (var buy in chosen)
            {
                var offer = offers[buy.offer];
                // The cart in quotes[pick] is the one whose cost was compared in this pass, so its
                // buys match pickCost.
                supplierStock[buy.offer] -= buy.units;
                stock[offer.Item] = stock.GetValueOrDefault(offer.Item) + buy.units;
                if (remainingTargets != null)
                    remainingTargets[offer.Item] -= buy.units;
                var key = (offer.Item, offer.Vendor, offer.Price);
                bought[key] = checked(bought.GetValueOrDefault(key) + buy.units);
            }
            // Consumption is capped at stock in native mode because the purchase was capped by the
            // remaining target and may not cover a full batch; bumping each revision invalidates
            // cached quotes for that item.
            foreach (var input in inputs[pick])
            {
                stock[input.Item] = stock.GetValueOrDefault(input.Item) -
                                    (remainingTargets == null
                                        ? input.Units
                                        : Math.Min(input.Units, stock.GetValueOrDefault(input.Item)));
                revisions[input.Item]++;
            }
            batches[pick]++;
            remainingBudget -= pickCost;
            plannedPaid += pickCost;
            emergency |= pickEmergency;
            if (pickCost > 0) boughtBatches++;
            // Set whenever the last allowed pass commits a batch, whether or not demand remains.
            if (guard == MaxBatches - 1) bounded = true;
        }
        // In native mode the planned count is limited by original availability plus all purchases
        // of each input, e.g. 5 available plus 7 bought at 4 units gives 3; reasons prefer
        // covered, then planning limit, then the last failure.
        return new MenuPlan(
            bought.Select(x => new PlannedPurchase(x.Key.Item, x.Key.Vendor, x.Value, x.Key.Price)).ToArray(),
            dishes.Select((d, i) => new DishPlan(
                    d.Id,
                    d.Name,
                    remainingTargets == null ? batches[i] : (int)Math.Min(batches[i], inputs[i].Min(input =>
                        (available.GetValueOrDefault(input.Item) +
                         bought.Where(p => p.Key.Item == input.Item).Sum(p => (long)p.Value)) / input.Units)),
                    d.Target,
                    remainingTargets != null && inputs[i].All(input =>
                        remainingTargets.GetValueOrDefault(input.Item) == 0)
                        ? "Native supply target covered"
                        : remainingTargets == null && batches[i] >= d.Target
                        ? "Target covered"
                        : bounded
                            ? "Planning limit reached; remaining demand waits for a later restock"
                            : reasons[i] ?? "Target not covered"))
                .ToArray(),
            plannedPaid,
            emergency,
            bounded);
        // True when the candidate should replace the current pick; a higher Priority value wins
        // before any other rule.
        bool IsBetter(int candidate, long cost, int current, long currentCost)
        {
            var byPriority = dishes[candidate].Priority.CompareTo(dishes[current].Priority);
            if (byPriority != 0) return byPriority > 0;
            int order;
            // SaveMoney prefers the cheaper batch, then the dish with fewer batches so far.
            if (policy.Priority == OperatingPriority.SaveMoney)
            {
                order = cost.CompareTo(currentCost);
                if (order == 0) order = batches[candidate].CompareTo(batches[current]);
            }
            else
            {
                // MenuAvailability prefers fewer batches; other priorities compare progress toward
                // target, e.g. 2 of 8 (0.25) beats 1 of 2 (0.5), with a zero target divided by 1;
                // cost breaks ties.
                order = policy.Priority == OperatingPriority.MenuAvailability
                    ? batches[candidate].CompareTo(batches[current])
                    : ((double)batches[candidate] / Math.Max(1, dishes[candidate].Target))
                        .CompareTo((double)batches[current] / Math.Max(1, dishes[current].Target));
                if (order == 0) order = cost.CompareTo(currentCost);
            }
            // Remaining ties go to the lower dish index so output stays deterministic.
            return order < 0 || (order == 0 && candidate < current);
        }
        // Returns the cached cost only when the preference matches and every input's recorded
        // revision is current; otherwise it records the current revisions and rebuilds the cart.
        long Quote(int dish, SupplierPreference preference)
        {
            // Do not rebuild identical carts on every planning pass. Consumed
            // ingredients bump these per-ingredient revisions, and the supplier
            // preference forms an independent cache dimension.
            if (quotedPreferences[dish] == preference &&
                quotedRevisions[dish].Select((revision, input) =>
                    revision == revisions[inputs[dish][input].Item] ? 0 : 1).Sum() == 0)
                return quotedCosts[dish];
            for (var i = 0; i < inputs[dish].Length; i++)
                quotedRevisions[dish][i] = revisions[inputs[dish][i].Item];
            quotedPreferences[dish] = preference;
            return quotedCosts[dish] = QuoteCart(dish, preference);
        }
        // Sums per-ingredient costs and collects their buys into quotes[dish]; one unsourceable
        // ingredient makes the whole cart cost long.MaxValue.
        long QuoteCart(int dish, SupplierPreference preference)
        {
            long subtotal = 0;
            var accepted = quotes[dish];
            accepted.Clear();
            foreach (var input in inputs[dish])
            {
                var key = (input.Item, input.Units, preference);
                if (!ingredientQuotes.TryGetValue(key, out var cached) || cached.Revision != revisions[input.Item])
                {
                    // A stale entry's buy list is reused and cleared; AddRange below copies
                    // entries, so carts already built are unaffected.
                    var buys = cached.Buys ?? new List<(int, int)>();
                    buys.Clear();
                    cached = (revisions[input.Item], QuoteInput(input, preference, buys), buys);
                    ingredientQuotes[key] = cached;
                }
                if (cached.Cost == long.MaxValue) return long.MaxValue;
                subtotal += cached.Cost;
                accepted.AddRange(cached.Buys);
            }
            return subtotal;
        }
        // Fills one ingredient's shortfall by greedily taking the best-scored offer, using each
        // offer at most once, without changing supplierStock.
        long QuoteInput(
            MenuInput input,
            SupplierPreference preference,
            List<(int Offer, int Units)> buys)
        {
            // Only the part not already on hand is bought, e.g. 5 units with 3 in stock needs 2.
            var needed = Math.Max(0L, input.Units - stock.GetValueOrDefault(input.Item));
            long cost = 0;
            if (needed == 0) return 0;
            if (remainingTargets != null)
            {
                var remaining = remainingTargets.GetValueOrDefault(input.Item);
                if (remaining == 0) return 0;
                needed = Math.Min(needed, remaining);
            }
            // An item with no offers cannot be bought.
            if (!byItem.TryGetValue(input.Item, out var rows)) return long.MaxValue;
            var quoteRowsAreLocal = true;
            // Distance terms apply only if every offer with stock has non-negative Hops; starting
            // at 1 keeps the scarcity ratio from dividing by zero.
            var maxSupplierStock = 1;
            foreach (var row in rows)
            {
                if (supplierStock[row] <= 0) continue;
                quoteRowsAreLocal &= offers[row].Hops >= 0;
                maxSupplierStock = Math.Max(maxSupplierStock, supplierStock[row]);
            }
            while (needed > 0)
            {
                int best = -1;
                double bestScore = 0;
                foreach (var row in rows)
                {
                    if (supplierStock[row] <= 0) continue;
                    var already = false;
                    // Skipping offers already in this list ends the loop, since each step takes an
                    // offer's whole stock or the rest of the need.
                    for (var b = 0; b < buys.Count; b++)
                        if (buys[b].Offer == row) { already = true; break; }
                    if (already) continue;
                    // Balanced example: price 10, hops 2, weight 0.1, urgency 0.5 gives 10 × (1 +
                    // 0.1 × 2.5 × 2) = 15, and stock 50 of a 100 maximum multiplies by 1.125 for
                    // 16.875.
                    var score = preference switch
                    {
                        SupplierPreference.Cheapest => offers[row].Price,
                        SupplierPreference.Nearby => quoteRowsAreLocal
                            ? offers[row].Hops
                            : offers[row].Price,
                        _ => offers[row].Price *
                             (1.0 + (quoteRowsAreLocal
                                 ? distanceWeight * (1.0 +
                                       3.0 * Math.Clamp(urgency, 0.0, 1.0)) * offers[row].Hops
                                 : 0.0)) *
                             (1.0 + 0.25 * (1.0 - (double)supplierStock[row] / maxSupplierStock))
                    };
                    // Lower score wins; ties go to the lower price, then the lower offer index.
                    if (best < 0 || score < bestScore ||
                        (score == bestScore &&
                         (offers[row].Price < offers[best].Price ||
                          (offers[row].Price == offers[best].Price && row < best))))
                    { best = row; bestScore = score; }
                }
                // Offers ran out before the need was met, so the input is unsourceable.
                if (best < 0) return long.MaxValue;
                var units = (int)Math.Min(needed, supplierStock[best]);
                cost += (long)units * offers[best].Price;
                buys.Add((best, units));
                needed -= units;
            }
            return cost;
        }
    }
}
