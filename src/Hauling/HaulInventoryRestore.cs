/*
 * Rebuilds an ItemContainer from saved per-type rows by filling a fresh container's save data with
 * native tuple lists and then loading that save data back into it.
 */
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.Injection;
using Nivalis;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;

// IL2CPP item access and persistence for haulers and venue workers.
namespace NivalisUnofficialPatch.Hauling
{
    /// <summary>Native restoration for persisted hauler inventories.</summary>
    internal static class HaulInventoryRestore
    {
        internal static ItemContainer Restore(Dictionary<string, List<int[]>> values)
        {
            var restored = new ItemContainer(true, false, ItemContainerRestriction.AllowAll());
            // Empty input skips the save-data round trip and returns the new, empty container.
            if (values.Count == 0) return restored;
            var save = restored.CreateSaveData();
            foreach (var entry in values)
            {
                // A blank key throws before LoadFromSaveData runs, so a partly filled save is
                // never loaded.
                if (string.IsNullOrWhiteSpace(entry.Key)) throw new InvalidDataException("Stored item has no identity.");
                save.PerTypeInstances.Add(entry.Key, HaulInventoryPayload.Create(entry.Value));
            }
            restored.LoadFromSaveData(save);
            return restored;
        }
    }
}
