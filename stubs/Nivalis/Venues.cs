// Stand-in for the game's Nivalis types used by manager purchasing (ManagerPurchasing, PurchasingPatches, ManagerPlanning,
// ManagerSupplySnapshot) and shared with hauling: the player (wallet, owned venues, purchases), venues and their restock
// (VenueAreaGhost.BuyIngredients), staff tasks, receipts, recipes, suppliers (Vendor, EconomyManager) and travel locations.
// Money is in LIM cents. Wrappers made over another object's Pointer (new Vendor(pointer)) read that object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis.CraftingSystem;
using Nivalis.Economy;
using Nivalis.GhostSystem;
using Nivalis.InventorySystem;
using Nivalis.Player;
using UnityEngine;
using UnityEngine.Pool;
using IL = Il2CppSystem.Collections.Generic;

namespace Nivalis
{
    public partial class PlayerManager : Singleton<PlayerManager>
    {
        public PlayerData LocalPlayer = new();
    }

    public partial class Venue : Il2CppSystem.Object
    {
        public string Guid = System.Guid.NewGuid().ToString("N");
        public string Name = "";
        public bool PlayerOwned;
        public GhostSystem.Ghost Ghost;
        public string GetName() => Name;
    }

    public partial struct GameTime
    {
        public long TotalGameSeconds;
    }

    /// <summary>A venue's open staff tasks.</summary>
    public partial class StaffTaskQueue : Il2CppSystem.Object
    {
        public IL.List<StaffTask> Tasks = new();
        /// <summary>The open tasks of one kind, in a pooled list that the handle returns to the pool.</summary>
        public PooledObject<IL.List<T>> GetAllTasks<T>(out IL.List<T> tasks) where T : StaffTask
        {
            tasks = new IL.List<T>(Tasks.OfType<T>());
            return new(tasks, list => list.Clear());
        }

        public partial class StaffTask : Il2CppSystem.Object { }

        /// <summary>Bought ingredients on their way into the venue's storage, per item type.</summary>
        public partial class DeliverIngredientsTask : StaffTask
        {
            public IL.Dictionary<ItemType, IL.List<ItemInstanceData>> Items = new();
        }
    }

    public partial class WorldLocation : Il2CppSystem.Object
    {
        private int sceneIndex;
        private IL.List<WorldLocationTransition> transitionList = new();
        public WorldLocation() { }
        public WorldLocation(IntPtr pointer) : base(pointer) { }
        private WorldLocation Self => FromPointer(Pointer) as WorldLocation ?? this;
        public int SceneIndex { get => Self.sceneIndex; set => Self.sceneIndex = value; }
        public IL.List<WorldLocationTransition> transitions { get => Self.transitionList; set => Self.transitionList = value; }
    }

    public partial class WorldLocationTransition : Il2CppSystem.Object
    {
        public WorldLocation ToLocation;
    }

    public partial class GameSceneManager
    {
        /// <summary>Leaves the loaded gameplay (before a load or back to the menu).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnloadGameplay() { IsGame = false; IsGameplayInitialized = false; }
    }

    public partial class TravelUnlockManager : Singleton<TravelUnlockManager>
    {
        public IL.List<WorldLocation> worldLocations = new();
    }
}

namespace Nivalis.Player
{
    public partial class PlayerData : Il2CppSystem.Object
    {
        public PlayerInventory Inventory = new();
        public List<Venue> OwnedVenues = new();

        public void GetOwnedVenues(IL.List<Venue> results) { foreach (var venue in OwnedVenues) results.Add(venue); }

        /// <summary>Pays totalPrice from the wallet and moves the bought items into the destination; false (nothing changed) when either fails.</summary>
        public bool TryMakePurchase(IItemContainer destination, ItemType item, int totalPrice, IL.List<ItemInstanceData> items)
        {
            var container = FromPointer(destination.Pointer) as ItemContainer;
            if (container == null || totalPrice < 0 || Inventory.Money < totalPrice) return false;
            var added = new List<ItemInstanceData>();
            foreach (var instance in items)
            {
                if (container.TryAdd(instance) == ItemCollectionOperationResult.Success) { added.Add(instance); continue; }
                foreach (var back in added) container.TryTake(back);
                return false;
            }
            Inventory.Money -= totalPrice;
            return true;
        }
    }

    public partial class PlayerInventory : Il2CppSystem.Object
    {
        public int Money;
    }

    public partial class Receipt : Il2CppSystem.Object
    {
        public GameTime Time;
        public int Amount;
    }

    /// <summary>A sale of Count meals at the venue.</summary>
    public partial class RestaurantReceipt : Receipt
    {
        public int Count;
        public ItemType Meal;
    }

    public partial class VenueReceipts : Il2CppSystem.Object
    {
        public ReceiptsLookup ReceiptsLookup = new();
    }

    public partial class ReceiptsLookup : Il2CppSystem.Object
    {
        public IL.List<Receipt> Receipts = new();
        public IL.List<T> GetReceiptsOfType<T>() where T : Receipt => new(Receipts.OfType<T>());
    }
}

namespace Nivalis.CraftingSystem
{
    public partial class IRecipe : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<RecipeInput> Inputs = new(0);
        public ItemTypeAmount Output;
    }

    public partial class RecipeInput : Il2CppSystem.Object
    {
        public ItemType DefaultItem;
        public int Amount;
    }

    public partial struct ItemTypeAmount
    {
        public ItemType type;
        public int amount;
    }
}

namespace Nivalis.InventorySystem
{
    public partial class ItemContainer
    {
        public int GetItemCount(ItemType type) => All().Count(item => item.Type == type);
    }

    /// <summary>A venue's storage: normal and refrigerated.</summary>
    public partial class JointInventory : Il2CppSystem.Object
    {
        public ItemContainer NormalInventory = new(false, false, ItemContainerRestriction.AllowAll()) { NormalCapacity = 1000 };
        public ItemContainer RefridgeratedInventory = new(false, true, ItemContainerRestriction.AllowAll()) { RefridgeratedCapacity = 1000 };
        public int GetItemCount(ItemType type) => NormalInventory.GetItemCount(type) + RefridgeratedInventory.GetItemCount(type);
    }
}

namespace Nivalis.Economy
{
    /// <summary>A supplier: its stock, its unit prices (LIM cents) and where it is.</summary>
    public partial class Vendor : Il2CppSystem.Object
    {
        private string id = System.Guid.NewGuid().ToString("N"), vendorName = "";
        private ItemContainer container = new(true, false, ItemContainerRestriction.AllowAll());
        private VendorLocation location;
        private Dictionary<ItemType, int> prices = new();
        public Vendor() { }
        public Vendor(IntPtr pointer) : base(pointer) { }
        private Vendor Self => FromPointer(Pointer) as Vendor ?? this;
        public string Id { get => Self.id; set => Self.id = value; }
        public string VendorName { get => Self.vendorName; set => Self.vendorName = value; }
        public ItemContainer Container { get => Self.container; set => Self.container = value; }
        public VendorLocation Location { get => Self.location; set => Self.location = value; }
        public Dictionary<ItemType, int> Prices => Self.prices;
        /// <summary>The unit price, or -1 when this vendor doesn't sell the item.</summary>
        public int GetItemBuyCost(ItemType item, FoodFreshness freshness) => Prices.TryGetValue(item, out var price) ? price : -1;
    }

    public partial class VendorLocation : Il2CppSystem.Object
    {
        public WorldLocation Location;
    }

    public partial class EconomyManager : Singleton<EconomyManager>
    {
        public List<Vendor> Vendors = new();
        /// <summary>The vendors selling the item, in a pooled list that the handle returns to the pool.</summary>
        public PooledObject<IL.List<Vendor>> GetVendorsByItem(ItemType item, out IL.List<Vendor> vendors)
        {
            vendors = new IL.List<Vendor>(Vendors.Where(vendor => vendor.GetItemBuyCost(item, FoodFreshness.Full) >= 0));
            return new(vendors, list => list.Clear());
        }
    }
}

namespace Nivalis.GhostSystem.CustomerLoop
{
    /// <summary>A venue's runtime state: its menu, storage, supply targets (per dish) and the managers' restock.</summary>
    public partial class VenueAreaGhost : AreaGhost
    {
        public Venue Venue;
        public bool PlayerOwned => Venue != null && Venue.PlayerOwned;
        public IL.List<IRecipe> _cookableRecipes = new();
        public IL.List<IRecipe> _lowStockRecipes = new();
        public global::Nivalis.StaffTaskQueue TaskQueue = new();
        public VenueReceipts Receipts = new();
        public JointInventory JointInventory = new();
        public Dictionary<ItemType, int> SupplyTargets = new();
        /// <summary>Staffed service hours as boundary pairs (opening, closing hour of day).</summary>
        public Utility.SegmentedRange WorkingHours = new();
        public Utility.ObservableValue<bool> IsOpen = new();

        public int GetSupplyTarget(ItemType dish) => SupplyTargets.TryGetValue(dish, out var target) ? target : 0;

        /// <summary>A manager's restock: for each low-stock recipe, buys each ingredient up to the dish's supply target from
        /// the cheapest vendor, within the budget, into normal storage.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuyIngredients(float budget)
        {
            var player = Singleton<PlayerManager>.Instance.LocalPlayer;
            foreach (var recipe in _lowStockRecipes)
                foreach (var input in recipe.Inputs)
                {
                    var item = input.DefaultItem;
                    int missing = GetSupplyTarget(recipe.Output.type) - JointInventory.GetItemCount(item);
                    var vendor = Singleton<EconomyManager>.Instance.Vendors.Where(v => v.GetItemBuyCost(item, FoodFreshness.Full) >= 0)
                        .OrderBy(v => v.GetItemBuyCost(item, FoodFreshness.Full)).FirstOrDefault();
                    if (missing <= 0 || vendor == null) continue;
                    int price = vendor.GetItemBuyCost(item, FoodFreshness.Full);
                    int units = Math.Min(Math.Min(missing, vendor.Container.GetItemCount(item)), price == 0 ? missing : (int)(budget / price));
                    if (units <= 0) continue;
                    var items = new IL.List<ItemInstanceData>();
                    vendor.Container.TakeByType(item, units, items.Cast<IL.IList<ItemInstanceData>>());
                    if (player.TryMakePurchase(JointInventory.NormalInventory.Cast<IItemContainer>(), item, items.Count * price, items)) budget -= items.Count * price;
                    else foreach (var instance in items) vendor.Container.TryAdd(instance);
                }
        }
    }
}

namespace Nivalis.Utility
{
    /// <summary>A set of ranges kept as sorted boundaries: start, end, start, end ...</summary>
    public partial class SegmentedRange : Il2CppSystem.Object
    {
        public IL.List<float> _backingList = new();
    }

    public partial class ObservableValue<T> : Il2CppSystem.Object
    {
        public T Value;
    }
}

namespace UnityEngine.Pool
{
    /// <summary>A pooled value; Dispose returns it to its pool.</summary>
    public partial struct PooledObject<T> : IDisposable where T : class
    {
        private readonly T value;
        private readonly Action<T> release;
        public PooledObject(T value, Action<T> release) { this.value = value; this.release = release; }
        public void Dispose() => release?.Invoke(value);
    }
}
