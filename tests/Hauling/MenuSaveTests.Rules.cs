using System.Runtime.InteropServices;
using Nivalis;
using Nivalis.InventorySystem;
using NivalisUnofficialPatch.Core;
using NivalisUnofficialPatch.Hauling;
using UnityEngine;
using Xunit;

namespace NivalisUnofficialPatch.Tests;

public partial class MenuSaveTests
{
    [Fact]
    public void InventoryRulesRoundTripNativePayloadsSpoilDailyAndKeepStorageLimits()
    {
        using var world = new RuntimeWorld();
        world.Tomato.ShelfLifeDays = 2;
        int day = TimeOfDayManager.GameplayGameDay;
        var goods = new Dictionary<string, List<int[]>> { [world.Tomato.Guid] = [[0, day, day, 0], [0, day - 1, day, 0]] };
        var restored = HaulInventoryRestore.Restore(goods);
        Assert.Equal(2, restored.ItemCount);
        Assert.Equal(goods[world.Tomato.Guid], HaulInventory.Snapshot(restored)[world.Tomato.Guid]);

        // The payload rows are four int32s at a 16-byte stride, bounded by the array's capacity.
        var block = Marshal.AllocHGlobal(32);
        try
        {
            InventoryPayload.Write(block, [[1, 2, 3, 4], [5, 6, 7, 8]], 2);
            Assert.Equal(6, Marshal.ReadInt32(block, 20));
            Assert.Equal([5, 6, 7, 8], InventoryPayload.Read(block, 2, 2)[1]);
            Assert.Throws<InvalidDataException>(() => InventoryPayload.Read(block, 3, 2));
            Assert.Throws<InvalidDataException>(() => InventoryPayload.Write(block, [[1, 2, 3]], 2));
        }
        finally { Marshal.FreeHGlobal(block); }

        // Goods spoil once a day: the older tomato is spoiled tomorrow and no longer counts as usable.
        var crew = world.Crew(0);
        var inventory = HaulerRuntime.Inventory(crew);
        foreach (var item in HaulInventory.Instances(restored)) inventory.Surplus.TryAdd(item);
        RuntimeWorld.Advance(86400);
        inventory.Decay(crew, HaulerRuntime.Now);
        inventory.Decay(crew, HaulerRuntime.Now);
        Assert.Equal((1L, 1), (crew.Metrics.Spoiled, HaulInventoryQueries.CountUsable(inventory.Surplus, world.Tomato.Guid)));

        // Loading takes usable goods only, up to the shipment; cargo goes back unless storage is full.
        Assert.Equal(1, inventory.Load(world.Tomato, 5, 3));
        world.Stock(world.Tomato, HaulInventory.SurplusLimit - inventory.Surplus.ItemCount);
        Assert.False(inventory.ReturnCargo());
        inventory.Surplus.TryTake(HaulInventory.Instances(inventory.Surplus)[0]);
        Assert.True(inventory.ReturnCargo());
        Assert.Equal(0, inventory.Cargo.ItemCount);
    }

    static GreenhouseCrew Worker(string greenhouse, int slot, HaulPhase phase, int reserved, long deadline = 0) => new()
    {
        Greenhouse = greenhouse, Slot = slot, Employee = "a", Candidates = [new HaulCandidate { Id = "a" }],
        Job = new HaulJob { Phase = phase, Reserved = reserved, Deadline = deadline, Destination = "bistro", Crop = "tomato" },
    };

    [Fact]
    public void ReservationsCountOnlyLiveClaimsAndChooseByThePlayersOrder()
    {
        // Loaded goods have left storage; only a reservation still waiting to load claims it, until its deadline.
        Assert.True(HaulReservations.Active(Worker("g", 0, HaulPhase.Load, 4, deadline: 100), 50));
        Assert.True(HaulReservations.Active(Worker("g", 0, HaulPhase.ToCrop, 4, deadline: 100), 50));
        Assert.True(HaulReservations.Active(Worker("g", 0, HaulPhase.Harvest, 4, deadline: 100), 50));
        Assert.False(HaulReservations.Active(Worker("g", 0, HaulPhase.Load, 4, deadline: 100), 100));
        Assert.False(HaulReservations.Active(Worker("g", 0, HaulPhase.ToRestaurant, 4, deadline: 100), 50));

        // Seeds still being bought by another gardener take greenhouse room; bought ones are already counted.
        var buyer = Worker("g", 0, HaulPhase.Idle, 0);
        var crews = new[] { buyer, Worker("g", 1, HaulPhase.ToSupplies, 10), Worker("other", 0, HaulPhase.ToSupplies, 50) };
        Assert.Equal(128 - 20 - 10, HaulReservations.SupplyStorageRoom(crews, buyer, 20, 128, _ => 0));
        crews[1].Job.PurchaseCommitted = true;
        Assert.Equal(128 - 20, HaulReservations.SupplyStorageRoom(crews, buyer, 20, 128, _ => 0));

        // Deliveries on their way count as incoming until delivered or past their deadline.
        var pipeline = new[] { Worker("g", 0, HaulPhase.ToRestaurant, 3, 100), Worker("g", 1, HaulPhase.Return, 5, 100), Worker("g", 2, HaulPhase.Load, 2, 10) };
        Assert.Equal(3, HaulReservations.Incoming(pipeline, "bistro", "tomato", 50));

        var options = new HaulOptions { RestaurantOrder = ["b", "a"] };
        HaulDemand a = new("a", "tomato", 5, 9, 60, 10), b = new("b", "tomato", 5, 0, 600, 10), full = new("c", "tomato", 5, 9, 1, 0);
        Assert.Equal("b", HaulReservations.Choose([a, b, full], options)?.Venue);
        Assert.Equal("a", HaulReservations.Choose([a, b, full], new HaulOptions { AllRestaurants = false, Restaurants = ["a"] })?.Venue);
        Assert.Equal(3, HaulReservations.Reserve(a, 3, 12));
    }

    [Fact]
    public void AutomaticClimateSetsTheGrowthWeightedMedianOfThePlantedCrops()
    {
        // Between the two middle values the current setting stays; outside it, it moves to the nearer one.
        Assert.Equal(.3f, GardenClimateChoice.Choose(.3f, [(.2f, 1), (.5f, 1)]));
        Assert.Equal(.5f, GardenClimateChoice.Choose(.9f, [(.2f, 1), (.5f, 1)]));
        Assert.Equal(.8f, GardenClimateChoice.Choose(.1f, [(.2f, 1), (.8f, 3)]));
        Assert.Equal(.4f, GardenClimateChoice.Choose(.4f, [(float.NaN, 1), (.2f, 0)]));

        using var world = new RuntimeWorld();
        var crew = world.Crew(0);
        (world.Tomato._growthDuration, world.Tomato._optimalTemperature, world.Tomato._optimalHumidity) = (4, 60, 30);
        world.Home.Temperature = world.Home.Humidity = .1f;
        GardenClimate.Clear();
        GardenClimate.Update(world.Home, crew);
        Assert.Equal(.1f, world.Home.Temperature);
        crew.Gardening.AutomaticClimate = true;
        GardenClimate.Update(world.Home, crew);
        Assert.Equal(.1f, world.Home.Temperature);
        Singleton<GreenhouseManager>.Instance.conditionsSetupUnlocked = true;
        try
        {
            GardenClimate.Update(world.Home, crew);
            Assert.Equal((60 * .01f, 30 * .01f), (world.Home.Temperature, world.Home.Humidity));
        }
        finally { Singleton<GreenhouseManager>.Instance.conditionsSetupUnlocked = false; }
    }
}
