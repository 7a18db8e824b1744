using HarmonyLib;
using Nivalis;
using Nivalis.CraftingSystem;
using Nivalis.Economy;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using NivalisUnofficialPatch.Core;

namespace NivalisUnofficialPatch;

/// <summary>
/// Manager restocks follow the venue's ManagerPolicy: the whole menu is planned within the native allowance,
/// the policy's limit and reserves and the shared daily budget, and bought here. The native restock runs with
/// an empty recipe lease, so it buys nothing beside the plan.
/// </summary>
[HarmonyPatch(typeof(VenueAreaGhost), nameof(VenueAreaGhost.BuyIngredients))]
internal static class PurchasingPatches
{
    internal static bool InTransaction => ManagerPolicies.Account.Active != 0;
    internal static long Completed { get; private set; }
    static bool rankingLogged;

    internal sealed class Scope
    {
        internal VenueAreaGhost Venue;
        internal Round Round;
        internal ManagerRecipeLease Lease;
    }

    internal sealed class Round
    {
        internal ManagerSupplySnapshot Snapshot;
        internal MenuPlan Plan;
    }

    static bool Prefix(VenueAreaGhost __instance, float budget, out Scope __state)
    {
        __state = null;
        if (PurchasingOperation.Current?.Purchasing != true || !__instance.PlayerOwned) return true;
        var venue = __instance.Venue;
        var report = new RestockReport { Time = TimeOfDayManager.TotalGameSeconds };
        try
        {
            __state = new Scope { Venue = __instance, Lease = new ManagerRecipeLease(__instance, new()) };
            __state.Lease.Apply();
            Restock(__state, venue, budget, report);
            Completed++;
        }
        catch (Exception error)
        {
            report.Failed = true;
            report.Lines.Add("Restock stopped: " + error.Message);
            ModFaults.Report("Manager restock", error);
        }
        ManagerPolicies.Reports[venue.Guid] = report;
        ManagerPolicies.Changed();
        return __state?.Lease != null;
    }

    static void Finalizer(Scope __state) => __state?.Lease?.Close();

    static void Restock(Scope scope, Venue venue, float budget, RestockReport report)
    {
        string guid = venue.Guid;
        ManagerPolicies.AdvanceDay();
        ManagerSharedBudget.Attempt(guid);
        var policy = ManagerPolicies.Get(venue);
        var shared = ManagerPolicies.Shared;
        var round = scope.Round = new Round { Snapshot = new ManagerSupplySnapshot(scope.Venue, policy) };
        var demand = round.Snapshot.Demand;
        var vendors = new List<Vendor>();
        var offers = Offers(scope.Venue, round.Snapshot, vendors);
        var player = PlayerManager.Instance.LocalPlayer;
        report.Reserve = Math.Max(policy.CashReserve, shared.Enabled ? shared.CashReserve : 0);
        var session = new PurchaseSession(budget);
        if (policy.SpendingLimit > 0) session.Limit(policy.SpendingLimit);
        session.Limit((long)player.Inventory.Money - report.Reserve);
        if (!ManagerPolicies.PaidSafe)
        {
            session.Limit(0);
            report.Lines.Add("Paid purchasing suspended: " + (ManagerPolicies.StorageError ?? "manager accounting is unresolved."));
        }
        long share = session.RemainingBudget, borrow = share;
        if (shared.Enabled && shared.DailyLimit > 0)
        {
            borrow = Math.Min(share, Math.Max(0, shared.DailyLimit - ManagerPolicies.Account.Ledger.Total));
            share = Math.Min(borrow, Share(guid, policy, (int)borrow));
        }
        var signal = Plugin.Balanced ? SupplierSelectionPatch.ReadDemand(scope) : default;
        double weight = Plugin.Balanced ? Plugin.SupplierDistanceWeight : 0;
        LogRanking(round.Snapshot, offers, vendors, policy, weight * (1 + 3 * Math.Clamp(signal.Urgency, 0, 1)));
        var plan = Plan(share, int.MaxValue);
        // One complete batch may borrow another restaurant's share within the hard limits.
        if (plan.Purchases.Length == 0 && borrow > share) { plan = Plan(borrow, 1); share = borrow; }
        round.Plan = plan;
        report.Budget = (int)share;
        if (plan.Purchases.Length == 0 && plan.Dishes.Any(d => d.Reason == "Supplier stock cannot complete a batch"))
            ManagerSharedBudget.Unavailable(guid);
        if (plan.Emergency) report.Lines.Add("Emergency purchase: cheaper suppliers completed a batch the preferred order could not afford.");
        if (signal.Urgency > 0) report.Lines.Add($"Demand {(signal.Rush ? "rush" : "spike")}: nearer suppliers favoured ({signal.Urgency:0.00}).");

        var account = ManagerPolicies.Account;
        account.Begin();
        try
        {
            foreach (var purchase in plan.Purchases)
            {
                var vendor = vendors[purchase.Vendor];
                var item = round.Snapshot.Items[purchase.Item];
                int units = session.Quote(purchase.Units, vendor.Container.GetItemCount(item), purchase.Price, player.Inventory.Money - report.Reserve);
                if (units <= 0 || !IngredientTrade.Execute(new VenueTrade(vendor, item, scope.Venue.JointInventory.NormalInventory), units, purchase.Price))
                {
                    report.Failed = true;
                    report.Lines.Add($"Not bought: {purchase.Units} × {item.Name} from {vendor.VendorName}");
                    continue;
                }
                long cost = (long)units * purchase.Price;
                session.Record(units, purchase.Price);
                account.Record(guid, cost);
                report.Spent += (int)cost; report.Units += units;
                report.Lines.Add($"Bought {units} × {item.Name} from {vendor.VendorName} · {ManagerMoney.Format((int)cost)} LIM");
            }
        }
        catch (AggregateException) { account.Ledger.Faulted = true; throw; }
        finally { account.End(); }
        foreach (var dish in plan.Dishes) report.Lines.Add($"{dish.Name}: {dish.Planned} / {dish.Target} · {dish.Reason}");

        MenuPlan Plan(long money, int batches) => MenuPurchasePlanner.Plan(policy, demand.Dishes, demand.Available, offers,
            (int)Math.Clamp(money, 0, int.MaxValue), signal.Urgency, batches, weight, false, demand.Targets);
    }

    static List<MenuOffer> Offers(VenueAreaGhost venue, ManagerSupplySnapshot snapshot, List<Vendor> vendors)
    {
        var offers = new List<MenuOffer>();
        var origin = TravelUnlockManager.Instance.worldLocations.ToArray().FirstOrDefault(location => location.SceneIndex == venue.SceneIndex);
        var hops = origin == null ? new Dictionary<nint, int>() : SupplierSelection.DistrictHops(origin.Pointer, SupplierSelectionPatch.Connections);
        foreach (var (id, item) in snapshot.Items)
        {
            using var handle = Singleton<EconomyManager>.Instance.GetVendorsByItem(item, out var reference);
            foreach (SupplierEntry entry in ManagerPlanning.ReadSuppliers(reference.Pointer))
            {
                Vendor vendor = new(entry.Vendor);
                int price = vendor.GetItemBuyCost(item, FoodFreshness.Full), stock = vendor.Container.GetItemCount(item);
                if (price < 0 || stock <= 0) continue;
                var location = vendor.Location?.Location;
                int districts = location != null && hops.TryGetValue(location.Pointer, out int mapped) ? mapped
                    : location?.SceneIndex == venue.SceneIndex ? 0 : 1;
                int index = vendors.FindIndex(known => known.Pointer == vendor.Pointer);
                if (index < 0) { index = vendors.Count; vendors.Add(vendor); }
                offers.Add(new MenuOffer(id, index, price, stock, districts));
            }
        }
        return offers;
    }

    // Weighted share of the shared daily limit among the owned venues not blocked for lack of supply.
    static long Share(string guid, ManagerPolicy policy, int funds)
    {
        var ledger = ManagerPolicies.Account.Ledger;
        var roster = new List<FundingCandidate> { new(guid, WeightedBudgetAllocator.Weight(policy.Funding), ledger.Spent.GetValueOrDefault(guid)) };
        var venues = new Il2CppSystem.Collections.Generic.List<Venue>();
        PlayerManager.Instance.LocalPlayer.GetOwnedVenues(venues);
        for (int i = 0; i < venues.Count && roster.Count < 512; i++)
        {
            var other = venues[i];
            if (other == null || ManagerSharedBudget.Blocked(other.Guid) || roster.Any(c => c.Venue == other.Guid)) continue;
            roster.Add(new(other.Guid, WeightedBudgetAllocator.Weight(ManagerPolicies.Get(other).Funding), ledger.Spent.GetValueOrDefault(other.Guid)));
        }
        return WeightedBudgetAllocator.Allocate(roster, funds)[guid];
    }

    static void LogRanking(ManagerSupplySnapshot snapshot, List<MenuOffer> offers, List<Vendor> vendors, ManagerPolicy policy, double weight)
    {
        foreach (var group in offers.GroupBy(offer => offer.Item))
        {
            if (rankingLogged && !Plugin.LogSupplierDecisions) return;
            rankingLogged = true;
            double most = Math.Max(1, group.Max(offer => offer.Stock));
            var ranked = group.OrderBy(offer => policy.Suppliers switch
            {
                SupplierPreference.Cheapest => offer.Price,
                SupplierPreference.Nearby => offer.Hops,
                _ => offer.Price * (1 + weight * offer.Hops) * (1 + 0.25 * (1 - offer.Stock / most))
            }).ThenBy(offer => offer.Price);
            Plugin.ModLog.LogInfo($"Manager suppliers for {snapshot.Items[group.Key].Name} ({policy.Suppliers}): "
                + string.Join("; ", ranked.Select(offer => $"{vendors[offer.Vendor].VendorName} {ManagerMoney.Format(offer.Price)} LIM, {offer.Hops} districts, {offer.Stock} in stock")));
        }
    }

    sealed class VenueTrade(Vendor vendor, ItemType item, ItemContainer storage) : IIngredientTrade
    {
        readonly Il2CppSystem.Collections.Generic.List<ItemInstanceData> items = new();
        public int Withdraw(int quantity)
        {
            vendor.Container.TakeByType(item, quantity, items.Cast<Il2CppSystem.Collections.Generic.IList<ItemInstanceData>>());
            return items.Count;
        }
        public bool Purchase(int totalPrice) => PlayerManager.Instance.LocalPlayer.TryMakePurchase(
            storage.Cast<IItemContainer>(), item, totalPrice, items);
        public void ReturnUncommitted()
        {
            foreach (ItemInstanceData instance in items)
                if (!Hauling.HaulInventory.Contains(storage, instance) && !Hauling.HaulInventory.Contains(vendor.Container, instance)
                    && vendor.Container.TryAdd(instance) is not ItemCollectionOperationResult.Success)
                    throw new InvalidOperationException("Uncommitted ingredients could not be returned to their supplier.");
        }
    }
}
