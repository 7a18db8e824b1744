using Nivalis;
using Nivalis.CraftingSystem;
using Nivalis.Economy;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using Nivalis.Player;
using UnityEngine;

namespace NivalisUnofficialPatch.Tests;

// A player-owned venue serving pasta (2 tomatoes a batch, supply target 10), its suppliers and the player's wallet.
sealed class ManagerWorld : IDisposable
{
    readonly GameObject root = new("ManagerWorld");
    readonly List<Vendor> vendors = [];
    internal readonly ItemType Tomato = Item("Tomato"), Pasta = Item("Pasta");
    internal readonly IRecipe Recipe;
    internal readonly Venue Venue = new() { Name = "Test Bistro", PlayerOwned = true };
    internal readonly VenueAreaGhost Ghost;

    internal ManagerWorld(int money)
    {
        PluginHost.Start();
        ManagerPolicies.Reset();
        if (Singleton<PlayerManager>.Instance == null) root.AddComponent<PlayerManager>();
        if (Singleton<EconomyManager>.Instance == null) root.AddComponent<EconomyManager>();
        if (Singleton<TravelUnlockManager>.Instance == null) root.AddComponent<TravelUnlockManager>();
        Recipe = new IRecipe { Inputs = new[] { new RecipeInput { DefaultItem = Tomato, Amount = 2 } }, Output = new ItemTypeAmount { type = Pasta, amount = 1 } };
        Ghost = new VenueAreaGhost { Venue = Venue, SceneIndex = 1 };
        Venue.Ghost = Ghost;
        Ghost._cookableRecipes.Add(Recipe);
        Ghost._lowStockRecipes.Add(Recipe);
        Ghost.SupplyTargets[Pasta] = 10;
        Player.Inventory.Money = money;
        Player.OwnedVenues.Add(Venue);
    }

    internal static PlayerData Player => Singleton<PlayerManager>.Instance.LocalPlayer;
    internal int Stored => Ghost.JointInventory.GetItemCount(Tomato);
    internal string Dish => ManagerPlanning.RecipeId(Recipe);

    static ItemType Item(string name)
    {
        var item = ScriptableObject.CreateInstance<ItemType>();
        item.Name = item.name = name;
        return item;
    }

    internal Vendor Supplier(string name, int price, int scene, int stock = 50)
    {
        var vendor = new Vendor { VendorName = name, Location = new VendorLocation { Location = new WorldLocation { SceneIndex = scene } } };
        vendor.Prices[Tomato] = price;
        for (int i = 0; i < stock; i++) vendor.Container.TryAdd(new ItemInstanceData(Tomato, 0));
        Singleton<EconomyManager>.Instance.Vendors.Add(vendor);
        vendors.Add(vendor);
        return vendor;
    }

    public void Dispose()
    {
        foreach (var vendor in vendors) Singleton<EconomyManager>.Instance.Vendors.Remove(vendor);
        Player.OwnedVenues.Remove(Venue);
        ManagerPolicies.Reset();
        UnityEngine.Object.DestroyImmediate(root);
    }
}
