using Nivalis;
using Nivalis.InventorySystem;
using NivalisUnofficialPatch.Hauling;

namespace NivalisRecovery;

// "Recovered goods": moves what fits from the goods set aside by a recovery into the player's backpack,
// keeps the rest in the generation and publishes the result with a native save.
internal static class RecoveryInventory
{
    internal static void Claim(RecoveryGeneration generation, Action publish, Action<Exception> fail)
    {
        ItemContainer goods = HaulInventoryRestore.Restore(generation.Goods);
        ItemContainer backpack = Singleton<PlayerManager>.Instance.LocalPlayer.Inventory.Items;
        int moved = 0;
        foreach (ItemInstanceData item in HaulInventory.Instances(goods))
            if (HaulInventory.Transfer(goods, item, backpack.TryAdd, i => HaulInventory.Contains(backpack, i))) moved++;
        if (moved == 0) return;
        generation.Goods = HaulInventory.Snapshot(goods);
        try { publish(); }
        catch (Exception error) { fail(error); throw; }
    }
}
