using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Injection;
using Nivalis;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;

// IL2CPP item access and persistence for haulers and venue workers.
namespace NivalisUnofficialPatch.Hauling
{

    internal sealed class HaulInventory : IDisposable
    {
        internal const int SurplusLimit = 128;
        internal readonly ItemContainer Cargo, Surplus;

        internal HaulInventory(GreenhouseCrew crew, ItemContainer sharedStorage = null)
        {
            Cargo = HaulInventoryRestore.Restore(crew.Cargo);
            Surplus = sharedStorage ?? HaulInventoryRestore.Restore(crew.Surplus);
        }

        internal static Dictionary<string, List<int[]>> Snapshot(ItemContainer container)
        {
            var copy = new Dictionary<string, List<int[]>>();
            foreach (var entry in container.CreateSaveData().PerTypeInstances)
                copy.Add(entry.Key, HaulInventoryPayload.Read(entry.Value));
            return copy;
        }

        internal void Save(GreenhouseCrew crew)
        {
            crew.Cargo = Snapshot(Cargo);
            if (crew.Slot == 0) crew.Surplus = Snapshot(Surplus);
        }

        internal void Decay(GreenhouseCrew crew, long now)
        {
            var day = TimeOfDayManager.GameplayGameDay;
            if (crew.LastDecayDay == day) return;
            crew.Metrics.Spoiled += Cargo.UpdateItemDecay(true, day) +
                (crew.Slot == 0 ? Surplus.UpdateItemDecay(true, day) : 0);
            crew.LastDecayDay = day;
        }

        internal static List<ItemInstanceData> Instances(ItemContainer container, string type = null)
        {
            var result = new List<ItemInstanceData>();
            for (var node = container._items.First; node != null; node = node.Next)
                for (var i = 0; i < node.Value._instanceData.Count; i++)
                {
                    var item = node.Value._instanceData[i];
                    if (type == null || item.Type.Guid == type) result.Add(item);
                }
            return result;
        }

        internal static bool Contains(ItemContainer container, ItemInstanceData item)
            => HaulInventoryQueries.Contains(container, item);

        internal static bool Transfer(ItemContainer from, ItemInstanceData item,
            Func<ItemInstanceData, ItemCollectionOperationResult> add,
            Func<ItemInstanceData, bool> contains)
            => HaulTransfer.Move(() => from.TryTake(item),
                () => add(item) == ItemCollectionOperationResult.Success,
                () => contains(item), () => Contains(from, item),
                () => from.TryAdd(item) == ItemCollectionOperationResult.Success);

        internal int Available(ItemType crop)
            => HaulInventoryQueries.CountUsable(Surplus, crop.Guid);

        public void Dispose()
        {
        }
    }
}
