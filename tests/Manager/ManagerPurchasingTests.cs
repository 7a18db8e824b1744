using Nivalis;
using Nivalis.Player;
using NivalisUnofficialPatch.Core;
using Xunit;

namespace NivalisUnofficialPatch.Tests;

public class ManagerPurchasingTests
{
    [Fact]
    public void RestockBuysWhatThePlanAffordsAndLeavesTheCashReserve()
    {
        using var world = new ManagerWorld(money: 1500);
        world.Supplier("Market", price: 100, scene: 1);
        ManagerPolicies.Apply(world.Venue, new ManagerPolicy { CashReserve = 1000 }, new SharedBudgetPolicy());

        world.Ghost.BuyIngredients(100_000f);

        // Two 2-tomato batches fit in the 5.00 LIM above the reserve; the native restock (leased an empty recipe list) buys nothing more.
        Assert.Equal(4, world.Stored);
        Assert.Equal(1100, ManagerWorld.Player.Inventory.Money);
        var report = ManagerPolicies.Reports[world.Venue.Guid];
        Assert.Equal((400, 1000, false), (report.Spent, report.Reserve, report.Failed));
        Assert.Equal(400, ManagerPolicies.Account.Ledger.Spent[world.Venue.Guid]);
        Assert.Equal((0, 0), (ManagerPolicies.Account.Active, ManagerRecipeLease.Outstanding));
        Assert.Contains(world.Recipe, world.Ghost._lowStockRecipes);
        Assert.True(PurchasingPatches.Completed > 0);
    }

    [Fact]
    public void WithNearbyTheNearerSupplierWinsAtASmallPriceDifference()
    {
        using var world = new ManagerWorld(money: 5000);
        var near = world.Supplier("Corner shop", price: 110, scene: 1);
        var far = world.Supplier("Wholesale", price: 100, scene: 2);
        ManagerPolicies.Apply(world.Venue, new ManagerPolicy { Suppliers = SupplierPreference.Nearby }, new SharedBudgetPolicy());

        world.Ghost.BuyIngredients(100_000f);

        Assert.Equal(10, world.Stored);
        Assert.Equal((40, 50), (near.Container.GetItemCount(world.Tomato), far.Container.GetItemCount(world.Tomato)));
        Assert.Equal(5000 - 1100, ManagerWorld.Player.Inventory.Money);
    }

    [Fact]
    public void BalancedSuppliersFavourTheNearerOneOnASalesSpike()
    {
        using var world = new ManagerWorld(money: 5000);
        var near = world.Supplier("Corner shop", price: 120, scene: 1);
        var far = world.Supplier("Wholesale", price: 100, scene: 2);

        // At the base distance weight 0.10 the supplier one district away ranks first (110 against 120) ...
        world.Ghost.BuyIngredients(100_000f);
        Assert.Equal((50, 40), (near.Container.GetItemCount(world.Tomato), far.Container.GetItemCount(world.Tomato)));
        // ... until eight meals sold just now raise it fourfold: the nearer supplier wins.
        world.Ghost.Receipts.ReceiptsLookup.Receipts.Add(new RestaurantReceipt { Count = 8, Meal = world.Pasta, Time = new GameTime { TotalGameSeconds = TimeOfDayManager.TotalGameSeconds } });
        world.Ghost.SupplyTargets[world.Pasta] = 20;
        world.Ghost.BuyIngredients(100_000f);
        Assert.Equal((40, 40), (near.Container.GetItemCount(world.Tomato), far.Container.GetItemCount(world.Tomato)));
    }

    [Fact]
    public void SharedBudgetGivesTheVenueItsWeightedShareOfTheDailyLimit()
    {
        using var world = new ManagerWorld(money: 5000);
        world.Supplier("Market", price: 100, scene: 1);
        var other = new Venue { Name = "Other", PlayerOwned = true };
        ManagerWorld.Player.OwnedVenues.Add(other);
        try
        {
            // High (4) against Low (1): four fifths of the 10.00 LIM daily limit, four batches.
            ManagerPolicies.Apply(other, new ManagerPolicy { Funding = FundingPriority.Low }, new SharedBudgetPolicy());
            ManagerPolicies.Apply(world.Venue, new ManagerPolicy { Funding = FundingPriority.High }, new SharedBudgetPolicy { Enabled = true, DailyLimit = 1000 });
            world.Ghost.BuyIngredients(100_000f);
            Assert.Equal(800, ManagerPolicies.Reports[world.Venue.Guid].Spent);
        }
        finally { ManagerWorld.Player.OwnedVenues.Remove(other); }
    }
}
