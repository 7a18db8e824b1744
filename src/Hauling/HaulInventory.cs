/*
 * Manages a hauler crew's two item containers: it restores them from the crew's saved rows, moves
 * item instances between them and into venue inventories, and writes them back. Cargo is always
 * restored from the crew's own rows, while Surplus may instead be a container supplied by the
 * caller. Every move goes through Transfer one item at a time, and each move loop walks a copied
 * list from Instances rather than the live container. Save and Decay touch Surplus only for the
 * crew in slot 0.
 */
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
            // A supplied container is used as given and is not restored here.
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
            // Only the crew in slot 0 writes Surplus; other slots leave crew.Surplus as it was.
            if (crew.Slot == 0) crew.Surplus = Snapshot(Surplus);
        }

        internal void Decay(GreenhouseCrew crew, long now)
        {
            var day = TimeOfDayManager.GameplayGameDay;
            // Decay runs at most once per gameplay day; a second call on the same day returns
            // before touching any item.
            if (crew.LastDecayDay == day) return;
            crew.Metrics.Spoiled += Cargo.UpdateItemDecay(true, day) +
                (crew.Slot == 0 ? Surplus.UpdateItemDecay(true, day) : 0);
            crew.LastDecayDay = day;
        }

        internal static List<ItemInstanceData> Instances(ItemContainer container, string type = null)
        {
            var result = new List<ItemInstanceData>();
            // Results go into a new list, so callers can move items out of the container while
            // iterating it.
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

        /// <summary>
        /// Each delegate is one step for HaulTransfer.Move: take from the source, add to the target
        /// (true only on Success), check the target, check the source, and add back into the
        /// source.
        /// </summary>
        internal static bool Transfer(ItemContainer from, ItemInstanceData item,
            Func<ItemInstanceData, ItemCollectionOperationResult> add,
            Func<ItemInstanceData, bool> contains)
            => HaulTransfer.Move(() => from.TryTake(item),
                () => add(item) == ItemCollectionOperationResult.Success,
                () => contains(item), () => Contains(from, item),
                () => from.TryAdd(item) == ItemCollectionOperationResult.Success);

        internal int Available(ItemType crop)
            => HaulInventoryQueries.CountUsable(Surplus, crop.Guid);

        // Carried goods go back to greenhouse storage; false while storage has no room for the rest.
        internal bool ReturnCargo()
        {
            foreach (var item in Instances(Cargo))
                if (Surplus.ItemCount >= SurplusLimit || !Transfer(Cargo, item, i => Surplus.TryAdd(i), i => Contains(Surplus, i))) return false;
            return true;
        }

        internal int Load(ItemType crop, int reserved, int capacity)
        {
            var moved = 0;
            // At most min(reserved, capacity) resale-usable items move, so reserved 5 and capacity
            // 3 moves up to 3; a failed transfer is skipped rather than ending the loop.
            foreach (var item in Instances(Surplus, crop.Guid))
                if (moved < Math.Min(reserved, capacity) && item.Data.UsableForResale
                    && Transfer(Surplus, item, i => Cargo.TryAdd(i), i => Contains(Cargo, i))) moved++;
            return moved;
        }

        // A settlement delivery empties the cargo; a normal one hands over only goods fit for resale.
        internal int Deliver(VenueAreaGhost venue, string crop, int units, bool settlement)
        {
            var moved = 0;
            foreach (var item in Instances(Cargo, crop))
            {
                if (moved >= units) break;
                if (!settlement && !item.Data.UsableForResale) continue;
                // Each item goes to the refrigerated or normal venue inventory according to its
                // type, and the first failed transfer ends the delivery with the count so far.
                var target = item.Type.RequiresRefridgeration ? venue.JointInventory.RefridgeratedInventory : venue.JointInventory.NormalInventory;
                if (!Transfer(Cargo, item, i => target.TryAdd(i), i => Contains(target, i))) break;
                moved++;
            }
            return moved;
        }

        public void Dispose()
        {
        }
    }
}
