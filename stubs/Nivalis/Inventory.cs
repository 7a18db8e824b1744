// Stand-in for the game's Nivalis.InventorySystem types (item types, item instances, item containers and their
// save data) used by the greenhouse workers: HaulInventory, HaulInventoryPayload, HaulInventoryRestore.
// A container keeps one stack per item type in _items; its save data holds, per item type, the instances as
// native (int,int,int,int) rows: freshness, day created, day last aged, and 0.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Nivalis.InventorySystem
{
    public enum FoodFreshness { Full, Spoiled }

    public enum ItemCollectionOperationResult { Success, NotEnoughSpace }

    public partial class ItemType : ScriptableObject
    {
        public string Guid = System.Guid.NewGuid().ToString("N");
        public string Name = "";
        public bool IsIngredient, IsSeed, RequiresRefridgeration;
        public float _growthDuration, _optimalTemperature, _optimalHumidity;
        public ItemType _seeds;
        /// <summary>Days an instance stays usable (0: it never spoils).</summary>
        public int ShelfLifeDays;
    }

    public partial struct ItemData
    {
        public bool UsableForResale;
    }

    public partial class ItemInstanceData : Il2CppSystem.Object
    {
        public ItemType Type;
        public FoodFreshness Freshness;
        public int CreatedDay, AgedDay;
        public ItemInstanceData(ItemType type, int day) { Type = type; CreatedDay = AgedDay = day; }
        public ItemInstanceData(IntPtr pointer) : base(pointer) { }
        public ItemData Data => new() { UsableForResale = Freshness != FoodFreshness.Spoiled };
    }

    public partial class ItemStack : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<ItemInstanceData> _instanceData = new();
    }

    public partial class ItemContainerRestriction : Il2CppSystem.Object
    {
        public static ItemContainerRestriction AllowAll() => new();
    }

    public partial class ItemContainerSaveData : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.List<Il2CppSystem.ValueTuple<int, int, int, int>>> PerTypeInstances = new();
    }

    [Il2CppInterface]
    public partial class IItemContainer : Il2CppSystem.Object
    {
        public IItemContainer(IntPtr pointer) : base(pointer) { }
    }

    public partial class ItemContainer : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.LinkedList<ItemStack> _items = new();
        public readonly bool Unlimited;
        public bool IsRefridgerated;
        public int NormalCapacity, RefridgeratedCapacity;

        public ItemContainer(bool unlimited, bool isRefridgerated, ItemContainerRestriction restriction) { Unlimited = unlimited; IsRefridgerated = isRefridgerated; }
        public ItemContainer(IntPtr pointer) : base(pointer) { }

        private IEnumerable<ItemInstanceData> All()
        {
            for (var node = _items.First; node != null; node = node.Next)
                for (var i = 0; i < node.Value._instanceData.Count; i++) yield return node.Value._instanceData[i];
        }

        public int ItemCount => All().Count();
        public int NormalCount => All().Count(i => !i.Type.RequiresRefridgeration);
        public int RefridgeratedCount => All().Count(i => i.Type.RequiresRefridgeration);

        public ItemCollectionOperationResult TryAdd(ItemInstanceData item)
        {
            if (!Unlimited && ItemCount >= (IsRefridgerated ? RefridgeratedCapacity : NormalCapacity)) return ItemCollectionOperationResult.NotEnoughSpace;
            var node = _items.First;
            while (node != null && node.Value._instanceData[0].Type != item.Type) node = node.Next;
            if (node == null) node = _items.AddLast(new ItemStack());
            node.Value._instanceData.Add(item);
            return ItemCollectionOperationResult.Success;
        }

        public bool TryTake(ItemInstanceData item)
        {
            for (var node = _items.First; node != null; node = node.Next)
                if (node.Value._instanceData.Remove(item))
                {
                    if (node.Value._instanceData.Count == 0) _items.Remove(node);
                    return true;
                }
            return false;
        }

        public int TakeByType(ItemType type, int quantity, Il2CppSystem.Collections.Generic.IList<ItemInstanceData> taken)
        {
            var moved = 0;
            foreach (var item in All().Where(i => i.Type == type).Take(Math.Max(0, quantity)).ToArray())
                if (TryTake(item)) { taken.Add(item); moved++; }
            return moved;
        }

        /// <summary>Ages every instance to the given game day; returns how many spoiled now (removed when removeSpoiled).</summary>
        public int UpdateItemDecay(bool removeSpoiled, int gameDay)
        {
            var spoiled = 0;
            foreach (var item in All().ToArray())
            {
                if (gameDay <= item.AgedDay) continue;
                item.AgedDay = gameDay;
                if (item.Freshness == FoodFreshness.Spoiled || item.Type.ShelfLifeDays <= 0 || gameDay - item.CreatedDay < item.Type.ShelfLifeDays) continue;
                item.Freshness = FoodFreshness.Spoiled; spoiled++;
                if (removeSpoiled) TryTake(item);
            }
            return spoiled;
        }

        /// <summary>Instances per item type (by Guid) as native rows; the types resolve through ItemDatabase on load.</summary>
        public ItemContainerSaveData CreateSaveData()
        {
            var save = new ItemContainerSaveData();
            foreach (var group in All().GroupBy(i => i.Type.Guid))
            {
                var rows = new Il2CppSystem.Collections.Generic.List<Il2CppSystem.ValueTuple<int, int, int, int>>();
                foreach (var item in group) rows.Add(new Il2CppSystem.ValueTuple<int, int, int, int>((int)item.Freshness, item.CreatedDay, item.AgedDay, 0));
                rows.WriteNative();
                save.PerTypeInstances.Add(group.Key, rows);
            }
            return save;
        }

        public void LoadFromSaveData(ItemContainerSaveData save)
        {
            _items.Clear();
            foreach (var entry in save.PerTypeInstances)
            {
                var type = Singleton<ItemDatabase>.Instance.Provide<ItemType>(entry.Key);
                entry.Value.ReadNative();
                for (var i = 0; i < entry.Value.Count; i++)
                {
                    var row = entry.Value[i];
                    TryAdd(new ItemInstanceData(type, row.Item2) { Freshness = (FoodFreshness)row.Item1, AgedDay = row.Item3 });
                }
            }
        }
    }

    /// <summary>Every item type of the game, by Guid.</summary>
    public partial class ItemDatabase : Singleton<ItemDatabase>
    {
        public List<ItemType> Items = new();
        public T Provide<T>(string guid) where T : ItemType =>
            Items.OfType<T>().FirstOrDefault(i => i.Guid == guid) ?? throw new KeyNotFoundException("Unknown item " + guid);
    }
}
