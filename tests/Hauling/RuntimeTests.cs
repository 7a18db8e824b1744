using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.Economy;
using Nivalis.InventorySystem;
using Nivalis.Player;
using NivalisUnofficialPatch.Hauling;
using Xunit;

namespace NivalisUnofficialPatch.Tests;

public class RuntimeTests
{
    [Fact]
    public void GardenerHarvestsBuysSeedsAndReplantsWhileTheHaulerDeliversAndBothArePaid()
    {
        using var world = new RuntimeWorld(money: 100_000);
        var shop = new Vendor { VendorName = "Seed shop", Location = new VendorLocation { Location = new WorldLocation { SceneIndex = 7 } } };
        shop.Prices[world.Seeds] = 40;
        for (int i = 0; i < 3; i++) shop.Container.TryAdd(new ItemInstanceData(world.Seeds, 0));
        Singleton<EconomyManager>.Instance.Vendors.Add(shop);
        var hauler = world.Hire(0, WorkerRole.Hauler);
        var gardener = world.Hire(1, WorkerRole.Gardener);

        RuntimeWorld.Advance(2 * 3600);
        Singleton<EconomyManager>.Instance.Vendors.Remove(shop);

        // The gardener harvested the 6 ripe tomatoes, bought a seed in the greenhouse's district, replanted the bed with it
        // and bought one more for the next replanting; at the 10:00 departure the hauler took all 6 to the restaurant (it
        // lacks 10) and came back.
        Assert.True(world.Bed.Planted && !world.Bed.ReadyForHarvest);
        Assert.Equal((1, 1), (world.Storage.GetItemCount(world.Seeds), shop.Container.ItemCount));
        Assert.Equal(6, world.Delivered);
        Assert.Equal(0, world.Storage.GetItemCount(world.Tomato));
        Assert.Equal((6L, 1L), (hauler.Metrics.Delivered, hauler.Metrics.Trips));
        Assert.Equal(HaulPhase.Idle, hauler.Job.Phase);
        Assert.Equal(6f, hauler.Hired.Experience - gardener.Hired.Experience);
        // Two hours of an eight-hour shift's wage each, and the seeds, taken from the wallet.
        Assert.InRange(gardener.Metrics.Wages, gardener.PayrollRate / 4 - 1, gardener.PayrollRate / 4);
        Assert.True(hauler.Metrics.Wages > 0);
        Assert.Equal(100_000 - hauler.Metrics.Wages - gardener.Metrics.Wages - 2 * 40, RuntimeWorld.Player.Inventory.Money);
    }

    [Fact]
    public void HiringWaitsForTheGreenhouseWorkersSettingWhichIsFollowedLive()
    {
        using var world = new RuntimeWorld();
        RuntimeWorld.Workers.Value = false;
        Assert.False(HaulerRuntime.Enabled);
        var crew = world.Crew(0);
        var refused = Assert.Throws<InvalidOperationException>(() => HaulerRuntime.Hire(crew, crew.Candidates[0].Id));
        Assert.Contains("disabled", refused.Message);
        Assert.False(crew.IsEmployed);

        RuntimeWorld.Workers.Value = true;
        world.Hire(0, WorkerRole.Hauler);
        Assert.True(crew.IsEmployed);
        Assert.Throws<InvalidOperationException>(() => HaulerRuntime.Hire(crew, crew.Candidates[1].Id));
    }

    [Fact]
    public void DispatchStatusSaysWhyStoredProduceStays()
    {
        using var world = new RuntimeWorld();
        var crew = world.Hire(0, WorkerRole.Hauler);
        RuntimeWorld.Advance(300);
        Assert.Equal("Waiting for stored produce", crew.Status);
        world.Stock(world.Tomato, 4);

        // The options are applied to this greenhouse's haulers only.
        var other = new GreenhouseAreaGhost();
        RuntimeWorld.Player.OwnedProperties.Add(other.Property);
        var neighbour = HaulerRuntime.For(other);
        var options = crew.Options.Copy();
        options.AllRestaurants = false;
        HaulerRuntime.ApplyDeliveryOptions(crew, options);
        RuntimeWorld.Player.OwnedProperties.Remove(other.Property);
        Assert.True(neighbour.Options.AllRestaurants);
        RuntimeWorld.Advance(300);
        Assert.Equal("No selected restaurant is available", crew.Status);

        options.AllRestaurants = true;
        var storage = world.Restaurant.JointInventory.NormalInventory;
        storage.NormalCapacity = 0;
        HaulerRuntime.ApplyDeliveryOptions(crew, options);
        RuntimeWorld.Advance(300);
        Assert.Equal("Restaurant storage is full or reserved for other deliveries", crew.Status);

        storage.NormalCapacity = 1000;
        for (int i = 0; i < 10; i++) storage.TryAdd(new(world.Tomato, 0));
        HaulerRuntime.ApplyDeliveryOptions(crew, options);
        RuntimeWorld.Advance(300);
        Assert.Equal("Selected restaurants have enough of the stored ingredients", crew.Status);
        Assert.Equal(4, world.Storage.GetItemCount(world.Tomato));
    }

    [Fact]
    public void AHaulersReservationHoldsBackOnlyItsOwnCrop()
    {
        using var world = new RuntimeWorld();
        world.Stock(world.Tomato, 6);
        world.Stock(world.Lettuce, 4);
        var loading = world.Hire(0, WorkerRole.Hauler);
        loading.Job = new HaulJob { Phase = HaulPhase.Load, Crop = world.Tomato.Guid, Reserved = 6, Deadline = long.MaxValue, StageDue = long.MaxValue };
        var second = world.Hire(1, WorkerRole.Hauler);
        RuntimeWorld.Advance(2 * 3600);
        Assert.Equal((4, 0), (world.Restaurant.JointInventory.GetItemCount(world.Lettuce), world.Delivered));
        Assert.Equal(4L, second.Metrics.Delivered);
    }

    [Fact]
    public void WorkersStopWithoutWagesAndAtTheEndOfTheirShift()
    {
        using var world = new RuntimeWorld(money: 100);
        var crew = world.Hire(0, WorkerRole.Hauler);
        world.Stock(world.Tomato, 4);
        RuntimeWorld.Player.Inventory.Money = 0;
        RuntimeWorld.Advance(2 * 3600);
        Assert.Equal((0, 0L), (world.Delivered, crew.Metrics.Wages));

        RuntimeWorld.Player.Inventory.Money = 100_000;
        RuntimeWorld.Advance(5 * 3600);
        Assert.Equal(4, world.Delivered);
        Assert.Equal("Off shift · at home", crew.Status);
        long paid = crew.Metrics.Wages;
        Assert.True(paid > 0);
        RuntimeWorld.Advance(3600);
        Assert.Equal(paid, crew.Metrics.Wages);
        Assert.Equal(100_000 - paid, RuntimeWorld.Player.Inventory.Money);
    }

    [Fact]
    public void AHiredGardenerIsShownWorkingAtTheBedPassesTheDoorAndTheNativeAiLeavesItAlone()
    {
        using var world = new RuntimeWorld();
        world.EnterGreenhouse();
        var crew = world.Hire(1, WorkerRole.Gardener);
        var hauler = world.Hire(0, WorkerRole.Hauler); // an idle hauler spawned from the same prefab waits beside it
        RuntimeWorld.Advance(300);
        Assert.Equal("Harvesting", crew.Status);
        StandIn.Host.Frames(10, .1f);

        var agent = HaulerRuntime.Worker(crew);
        var body = agent.LoadedView.TryCast<Agent>().Character;
        Assert.Equal(new UnityEngine.Vector3(12, 0, 11.2f), body.ThisTransform.position);
        Assert.Same(HaulPresentation.GardeningAction, body.state.current);
        Assert.Same(HaulPresentation.WaitingAction, HaulerRuntime.Worker(hauler).LoadedView.TryCast<Agent>().Character.state.current);
        Assert.False(body.Movement.Agent.enabled);
        var action = agent.CurrentAction;
        new AgentGhostSimulator().SelectNewAction(agent);
        Assert.Same(action, agent.CurrentAction);

        // The greenhouse door stays open while the gardener stands in its doorway, and closes once it has passed.
        var area = world.Home.LoadedView.TryCast<GreenhouseArea>();
        var door = area.gameObject.AddComponent<GreenhouseDoor>();
        var collider = body.gameObject.AddComponent<UnityEngine.Collider>();
        (door.greenhouseArea, door.Opened) = (area, true);
        door.OnTriggerEnter(collider);
        door.Opened = false;
        Assert.True(door.Opened);
        door.OnTriggerExit(collider);
        door.Opened = false;
        Assert.False(door.Opened);

        HaulerRuntime.Dismiss(crew);
        Assert.True(body.Movement.Agent.enabled);
        Assert.False(agent.HasLoadedView);
    }

    [Fact]
    public void ANewGameTakesTheHiredWorkersOutOfTheWorld()
    {
        using var world = new RuntimeWorld();
        world.EnterGreenhouse();
        var crew = world.Hire(0, WorkerRole.Hauler);
        StandIn.Host.Frames(10, .1f);
        var agent = HaulerRuntime.Worker(crew);
        Assert.True(agent.HasLoadedView);

        GameSceneManager.Instance.StartGame();

        Assert.Empty(HaulerRuntime.Document.Greenhouses);
        Assert.DoesNotContain(agent, GhostManager.Instance._agentGhosts);
        Assert.DoesNotContain(agent.Person, Singleton<PersonDataManager>.Instance.database.People);
        Assert.False(agent.HasLoadedView);
    }

    [Fact]
    public void DismissalEndsEmploymentAndKeepsTheStoredGoods()
    {
        using var world = new RuntimeWorld();
        var crew = world.Hire(0, WorkerRole.Hauler);
        world.Stock(world.Tomato, 3);
        HaulerRuntime.Dismiss(crew);
        Assert.False(crew.IsEmployed);
        Assert.Equal("No employee · stored goods retained", crew.Status);
        Assert.Equal(3, world.Storage.GetItemCount(world.Tomato));
        world.Hire(0, WorkerRole.Gardener);
        Assert.Equal(WorkerRole.Gardener, crew.Role);
    }
}
