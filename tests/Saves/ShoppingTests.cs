using Nivalis;
using Nivalis.Economy;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using Nivalis.UI;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NivalisUnofficialPatch.Tests;

public class SavesShoppingTests
{
    // A manager working at the venue; its ManageSubaction restocks there and announces each purchase.
    static AgentGhost Manager(Venue venue)
    {
        var person = new Person();
        person.InitializeRuntimeData();
        person.RuntimeData.WorksAt = venue;
        return new AgentGhost { Person = person };
    }

    // The manager buys `units` more tomatoes (at 1.00 LIM) at the venue.
    static void Buy(AgentGhost manager, VenueAreaGhost venue, ItemType dish, int units)
    {
        venue.SupplyTargets[dish] = venue.JointInventory.GetItemCount(venue._lowStockRecipes[0].Inputs[0].DefaultItem) + units;
        new ManageAgentActionType.ManageSubaction().Tick(manager, null, 1f);
    }

    [Fact]
    public void ThreeBuyNoticesInOneGameHourGiveOneSummaryAfterThreeGameHoursAndNoneWhilePaused()
    {
        using var saves = new SavesWorld();
        using var world = new ManagerWorld(money: 100_000);
        world.Supplier("Market", price: 100, scene: 1);
        bool purchasing = Plugin.Purchasing;
        Plugin.Purchasing = false;
        try
        {
            var manager = Manager(world.Venue);
            for (int i = 0; i < 3; i++) { Buy(manager, world.Ghost, world.Pasta, 2); saves.Clock.AddTime(1200); }
            Assert.Empty(saves.Shown("Manager_Buy"));

            saves.Clock.IsPaused = true;
            saves.Clock.AddTime(3 * 3600);
            Host.Frames(2, 1f);
            Assert.Empty(saves.Shown("Manager shopping"));

            saves.Clock.IsPaused = false;
            Host.Frames(2, 1f);
            Assert.Equal(["Ingredients for 2.00 LIM ×3"], saves.Shown("Manager shopping"));
            Assert.Equal(0, ShoppingNotifications.Pending.Total);
        }
        finally { Plugin.Purchasing = purchasing; ShoppingNotifications.Clear(); }
    }

    [Fact]
    public void UnownedVenuesAreDroppedOtherNoticesShowAtOnceAndTheSettingTurnsBatchingOff()
    {
        using var saves = new SavesWorld();
        using var world = new ManagerWorld(money: 100_000);
        world.Supplier("Market", price: 100, scene: 1);
        var sold = new Venue { Name = "Sold Cafe", PlayerOwned = true };
        var soldGhost = new VenueAreaGhost { Venue = sold };
        sold.Ghost = soldGhost;
        soldGhost._lowStockRecipes.Add(world.Recipe);
        ManagerWorld.Player.OwnedVenues.Add(sold);
        bool purchasing = Plugin.Purchasing;
        Plugin.Purchasing = false;
        var setting = PluginHost.Config.Bind("Managers", "BatchShoppingNotifications", true);
        try
        {
            Buy(Manager(world.Venue), world.Ghost, world.Pasta, 2);
            Buy(Manager(sold), soldGhost, world.Pasta, 4);
            saves.Notices.ShowMessage("Manager_NoMoney", null, new[] { "Test Bistro" });
            Assert.Equal(["Test Bistro"], saves.Shown("Manager_NoMoney"));
            Assert.Empty(saves.Shown("Manager_Buy"));

            ManagerWorld.Player.OwnedVenues.Remove(sold);
            Host.Frame(601f);
            Assert.Equal(["Ingredients for 2.00 LIM"], saves.Shown("Manager shopping"));

            setting.Value = false;
            Buy(Manager(world.Venue), world.Ghost, world.Pasta, 1);
            Assert.Equal(["Ingredients for 1.00 LIM"], saves.Shown("Manager_Buy"));
        }
        finally
        {
            setting.Value = true;
            Plugin.Purchasing = purchasing;
            ManagerWorld.Player.OwnedVenues.Remove(sold);
            ShoppingNotifications.Clear();
        }
    }

    static ItemType Item(string name, bool furniture, ShoppingCategory category = ShoppingCategory.None)
    {
        var item = ScriptableObject.CreateInstance<ItemType>();
        item.Name = item.name = name;
        item.IsFurniture = furniture;
        item.FurnitureCategory = category;
        return item;
    }

    static T Child<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    [Fact]
    public void TheDecorationsTabListsOnlyDecorationsAndThePriceSortOrdersTheRows()
    {
        PluginHost.Start();
        var vendor = new Vendor { VendorName = "Furnisher" };
        foreach (var (item, price) in new[] {
            (Item("Chair", true, ShoppingCategory.Seating), 300), (Item("Painting", true, ShoppingCategory.Decoration), 500),
            (Item("Vase", true, ShoppingCategory.Decoration), 100),
            (Item("Lamp", true, ShoppingCategory.Decoration | ShoppingCategory.Lighting), 200), (Item("Tomato", false), 50) })
        {
            vendor.Prices[item] = price;
            vendor.Container.TryAdd(new ItemInstanceData(item, 0));
        }
        var window = new GameObject("Shop", typeof(RectTransform));
        try
        {
            var shop = window.AddComponent<ShopUINew>();
            var filtering = shop.filtering = window.AddComponent<ShopUIFiltering>();
            var categories = new GameObject("Categories", typeof(RectTransform)).transform;
            categories.SetParent(window.transform, false);
            var group = categories.gameObject.AddComponent<ToggleGroup>();
            Toggle Tab(string name)
            {
                var toggle = Child<Toggle>(categories, name);
                toggle.group = group;
                Child<TextMeshProUGUI>(toggle.transform, "Label").text = name.ToUpperInvariant();
                return toggle;
            }
            (filtering.othersToggle, filtering.ingredientsToggle, filtering.furnitureToggle, filtering.seedsToggle) =
                (Tab("Others"), Tab("Ingredients"), Tab("Furniture"), Tab("Seeds"));
            var sorting = shop.sorting = Child<InventoryItemFilteringUi>(window.transform, "Sorting");
            sorting.sortingDropdown = sorting.gameObject.AddComponent<TMP_Dropdown>();
            sorting.sortingValues = new InventoryItemFilteringUi.SortingPair[] {
                new(InventoryItemFilteringUi.SortingType.Name, false), new(InventoryItemFilteringUi.SortingType.Name, true) };
            sorting.CreateOptions();
            ShopUiVendorPanel Panel(string name, Vendor stock)
            {
                var panel = Child<ShopUiVendorPanel>(window.transform, name);
                (panel.itemFiltering, panel.shopUIFiltering, panel.vendor) = (sorting, filtering, stock);
                panel.itemsList = panel.gameObject.AddComponent<ItemListUI>();
                panel.itemsList.content = panel.transform;
                panel.itemsList.template = Child<ShopItemDisplayUI>(window.transform, name + " row");
                panel.itemsList.template.gameObject.SetActive(false);
                return panel;
            }
            shop.vendorItems = Panel("Vendor", vendor);
            shop.playerItems = Panel("Player", null);

            shop.Show();
            var decorations = categories.Find("Cyvevia.Decorations").GetComponent<Toggle>();
            Assert.Equal(4, decorations.transform.GetSiblingIndex());
            Assert.Equal("DECORATIONS", decorations.GetComponentInChildren<TextMeshProUGUI>().text);
            decorations.isOn = true;
            string[] Rows() => Enumerable.Range(0, shop.vendorItems.itemsList.DisplayedCount)
                .Select(i => shop.vendorItems.itemsList.GetItem(i).TryCast<ShopItemDisplayUI>())
                .Select(row => $"{row.DisplayedStack.Type.Name}@{row.transform.GetSiblingIndex()}").ToArray();
            Assert.Equal(["Lamp@0", "Painting@1", "Vase@2"], Rows());

            Assert.Equal(4, sorting.sortingValues.Length);
            sorting.sortingDropdown.value = 2;
            shop.vendorItems.Refresh();
            Assert.Equal(["Vase@0", "Lamp@1", "Painting@2"], Rows());
            sorting.sortingDropdown.value = 3;
            shop.vendorItems.Refresh();
            Assert.Equal(["Painting@0", "Lamp@1", "Vase@2"], Rows());

            // Another category tab turns DECORATIONS off.
            filtering.furnitureToggle.isOn = true;
            Assert.False(decorations.isOn);
        }
        finally { UnityEngine.Object.DestroyImmediate(window); }
    }
}
