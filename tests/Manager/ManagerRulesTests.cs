using NivalisUnofficialPatch.Core;
using Xunit;

namespace NivalisUnofficialPatch.Tests;

// The rules manager purchasing rests on: the whole-menu plan, shared funding, demand, money entry and the companion store.
public class ManagerRulesTests
{
    static readonly Dictionary<string, long> none = [];

    [Fact]
    public void PlannerFundsHigherPriorityDishesFirstWithinTheBudget()
    {
        MenuOffer[] offers = [new("rice", 0, 300, 10, 0), new("fish", 0, 500, 10, 0)];
        MenuDish[] dishes = [new("bowl", "Rice bowl", [new("rice", 1)], 2, 1), new("sushi", "Sushi", [new("rice", 1), new("fish", 1)], 2, 2)];

        var plan = MenuPurchasePlanner.Plan(new ManagerPolicy(), dishes, none, offers, budget: 900);

        Assert.Equal(800, plan.Cost);
        Assert.Equal([0, 1], plan.Dishes.Select(dish => dish.Planned));
        Assert.Equal("Purchasing budget cannot complete a batch", plan.Dishes[0].Reason);
        // Save money prefers the cheaper complete batch when priorities are equal.
        var cheap = MenuPurchasePlanner.Plan(new ManagerPolicy { Priority = OperatingPriority.SaveMoney }, [dishes[0], dishes[1] with { Priority = 1 }], none, offers, budget: 900);
        Assert.Equal([2, 0], cheap.Dishes.Select(dish => dish.Planned));
    }

    [Fact]
    public void EmergencyPurchasesFallBackToTheCheapestSupplierOnlyWhenAllowed()
    {
        MenuOffer[] offers = [new("rice", 0, 500, 10, 0), new("rice", 1, 200, 10, 3)];
        MenuDish[] dishes = [new("bowl", "Rice bowl", [new("rice", 1)], 1, 1)];
        var nearby = new ManagerPolicy { Suppliers = SupplierPreference.Nearby };

        Assert.Empty(MenuPurchasePlanner.Plan(nearby, dishes, none, offers, budget: 300).Purchases);
        nearby.EmergencyPurchases = true;
        var plan = MenuPurchasePlanner.Plan(nearby, dishes, none, offers, budget: 300);
        Assert.True(plan.Emergency);
        Assert.Equal([new PlannedPurchase("rice", 1, 1, 200)], plan.Purchases);
    }

    [Fact]
    public void SharedFundsLevelWeightedSpendingAcrossVenues()
    {
        Assert.Equal((1, 2, 4), (WeightedBudgetAllocator.Weight(FundingPriority.Low), WeightedBudgetAllocator.Weight(FundingPriority.Normal), WeightedBudgetAllocator.Weight(FundingPriority.High)));
        // b has already spent more than its share today: the rest is shared 4 : 2.
        var shares = WeightedBudgetAllocator.Allocate([new("a", 4, 0), new("b", 1, 300), new("c", 2, 0)], 600);
        Assert.Equal((400, 0, 200), (shares["a"], shares["b"], shares["c"]));
        Assert.Throws<ArgumentException>(() => WeightedBudgetAllocator.Allocate([new("a", 4, 0), new("a", 1, 0)], 10));
    }

    [Fact]
    public void DemandRisesAtMealRushesWhileServingAndOnSalesSpikes()
    {
        ServiceHours[] hours = [new(11, 22)];
        Assert.Equal(1.0, ManagerDemand.Evaluate(12.5, false, hours, 0, 0, true).Urgency);
        Assert.Equal(0.0, ManagerDemand.Evaluate(12.5, false, [new(17, 23)], 0, 0, true).Urgency);
        Assert.Equal(0.0, ManagerDemand.Evaluate(16, true, hours, 4, 4, true).Urgency);
        Assert.True(ManagerDemand.Evaluate(16, true, hours, 12, 4, true).Spike);
        Assert.False(ManagerDemand.Evaluate(16, true, hours, 12, 4, false).Spike);
        long recent = 0, earlier = 0;
        ManagerDemand.CountSale(20_000, 19_000, 3, ref recent, ref earlier);
        ManagerDemand.CountSale(20_000, 10_000, 2, ref recent, ref earlier);
        ManagerDemand.CountSale(20_000, 100, 5, ref recent, ref earlier);
        Assert.Equal((3, 2), (recent, earlier));
    }

    [Theory]
    [InlineData("12.5", true, 1250)]
    [InlineData(" 0 ", true, 0)]
    [InlineData("21474836.47", true, int.MaxValue)]
    [InlineData("1.234", false, 0)]
    [InlineData("-1", false, 0)]
    [InlineData("21474836.48", false, 0)]
    [InlineData("1,5", false, 0)]
    [InlineData("", false, 0)]
    public void MoneyEntriesAcceptLimWithAtMostTwoDecimals(string text, bool accepted, int cents)
    {
        Assert.Equal((accepted, cents), (ManagerMoney.TryParse(text, out var parsed), parsed));
    }

    [Fact]
    public void CompanionLoadsOnlyForItsNativeSaveRevision()
    {
        var folder = Directory.CreateTempSubdirectory("manager-store-").FullName;
        try
        {
            string native = Path.Combine(folder, "slot.sav"), companion = Path.Combine(folder, "slot.json");
            File.WriteAllText(native, "first");
            var document = new ManagerPolicyDocument();
            document.Venues["venue"] = new ManagerPolicy { CashReserve = 1234 };
            ManagerPolicyStore.Save(native, companion, document);
            Assert.Equal(1234, ManagerPolicyStore.Load(native, companion).Venues["venue"].CashReserve);

            File.WriteAllText(native, "second");
            Assert.Throws<InvalidDataException>(() => ManagerPolicyStore.Load(native, companion));
            File.Delete(companion);
            Assert.Throws<InvalidDataException>(() => ManagerPolicyStore.Load(native, companion));
            File.Delete(companion + ".required");
            Assert.Null(ManagerPolicyStore.Load(native, companion));
            File.WriteAllText(companion, "{\"Version\":2,\"Venues\":{\"venue\":{\"CashReserve\":-5}}}");
            Assert.Throws<InvalidDataException>(() => ManagerPolicyStore.Load(native, companion));
        }
        finally { Directory.Delete(folder, true); }
    }
}
