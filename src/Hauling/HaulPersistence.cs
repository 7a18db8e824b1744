/*
 * Decides whether hauling state needs saving, based on crew obligations, live goods and two fault
 * flags.
 */
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Nivalis;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using UnityEngine;

// Durable hauling state persistence and safety policy.
namespace NivalisUnofficialPatch.Hauling
{
    // Policy deciding whether persisted state must be written.
    internal static class HaulPersistence
    {
        internal static bool Required(HaulingDocument document)
            => document.Greenhouses.Values.Any(HaulCrewSafety.HasObligations);

        internal static HaulPersistenceState Decide(HaulingDocument document, bool liveGoods,
            bool unknownState, bool persistenceFault)
        {
            // Unknown state overrides everything. Otherwise, no obligations and no live goods
            // gives None, and only after that can a persistence fault turn Required into
            // Unresolved.
            if (unknownState) return HaulPersistenceState.Unresolved;
            if (!Required(document) && !liveGoods) return HaulPersistenceState.None;
            return persistenceFault ? HaulPersistenceState.Unresolved : HaulPersistenceState.Required;
        }
    }

}
