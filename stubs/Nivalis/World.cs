// Stand-in for the members of shared game types (Nivalis: ApplicationState, GameSceneManager, Venue; Nivalis.Player:
// PlayerInventory, StaffReceipt; Nivalis.Economy: shop trades) that the greenhouse workers (HaulerRuntime) use:
// leaving the game, paying wages with a staff receipt, a venue's runtime ghost and recording a gardener's seed purchase.
using System.Runtime.CompilerServices;
using Nivalis.GhostSystem.Ai;

namespace Nivalis
{
    public partial class ApplicationState
    {
        /// <summary>The game's Application.quitting listener.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplicationQuittingListener() { }
    }

    public partial class GameSceneManager
    {
        public bool IsLoadingExternal { get; set; }
    }

    public partial class Venue
    {
        public GhostSystem.CustomerLoop.VenueAreaGhost RuntimeData => Ghost as GhostSystem.CustomerLoop.VenueAreaGhost;
    }
}

namespace Nivalis.Player
{
    public partial class PlayerInventory
    {
        /// <summary>Adds the receipt's amount (negative: a payment) to the wallet.</summary>
        public void ChangeMoneyWithReceipt<T>(ref T receipt, bool notify) where T : Receipt => Money += receipt.Amount;
    }

    /// <summary>A wage payment to a staff member.</summary>
    public partial class StaffReceipt : Receipt
    {
        public Person Person;
        public void Init(Person person) => Person = person;
    }
}

namespace Nivalis.Economy
{
    [Il2CppInterop.Runtime.InteropTypes.Il2CppInterface]
    public partial class IShopUser : Il2CppSystem.Object
    {
        public IShopUser(System.IntPtr pointer) : base(pointer) { }
    }

    [Il2CppInterop.Runtime.InteropTypes.Il2CppInterface]
    public partial class IItemShop : Il2CppSystem.Object
    {
        public IItemShop(System.IntPtr pointer) : base(pointer) { }
    }

    /// <summary>One purchase of an item from a shop.</summary>
    public partial struct ShopTradeRequest
    {
        public IShopUser Buyer, Seller;
        public IItemShop Shop;
        public InventorySystem.ItemType Item;
        public InventorySystem.FoodFreshness Freshness;
        public int Quantity;
        public ShopTradeRequest(IShopUser buyer, IShopUser seller, IItemShop shop, InventorySystem.ItemType item, InventorySystem.FoodFreshness freshness, int quantity)
        { Buyer = buyer; Seller = seller; Shop = shop; Item = item; Freshness = freshness; Quantity = quantity; }
    }

    public partial class EconomyManager
    {
        public System.Collections.Generic.List<(ShopTradeRequest Trade, Vendor Vendor, int Price)> Transactions = new();
        /// <summary>Records a completed trade in the economy's history.</summary>
        public void RegisterTransaction(ref ShopTradeRequest trade, Vendor vendor, int price) => Transactions.Add((trade, vendor, price));
    }
}
