using Nivalis;

namespace NivalisUnofficialPatch.Hauling;

internal static partial class HaulerMenu
{
    private sealed partial class View
    {
        // Moves one item of the chosen type between the player's backpack and greenhouse storage.
        private void TransferStoredItem(string itemGuid, bool takeOut)
        {
            var storage = HaulerRuntime.Inventory(crew).Surplus;
            var backpack = Singleton<PlayerManager>.Instance.LocalPlayer.Inventory.Items;
            var from = takeOut ? storage : backpack;
            var to = takeOut ? backpack : storage;
            if (!takeOut && storage.ItemCount >= HaulInventory.SurplusLimit) throw new InvalidOperationException("Greenhouse storage is full.");
            var item = HaulInventory.Instances(from, itemGuid).FirstOrDefault() ?? throw new InvalidOperationException("That item is no longer there.");
            if (!HaulInventory.Transfer(from, item, i => to.TryAdd(i), i => HaulInventory.Contains(to, i)))
                throw new InvalidOperationException(takeOut ? "Your backpack has no room for this item." : "Greenhouse storage cannot take this item.");
            BuildStorage();
        }
    }
}
