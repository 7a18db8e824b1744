/*
 * Defines the labels for a worker's harvest policy, role, persistence state and job phase, plus
 * two greenhouse steps. Harvest empties a ripe bed into storage and records the yield on the job,
 * while Plant spends one seed from storage to sow an empty bed.
 */
using Il2CppInterop.Runtime;
using Nivalis;
using Nivalis.InventorySystem;
using UnityEngine;
using UnityEngine.AI;
namespace NivalisUnofficialPatch.Hauling;

internal enum HarvestMode
{
    RestaurantDemand,
    AllRipeCrops,
}
internal enum WorkerRole
{
    Hauler,
    Gardener,
}
internal enum HaulPersistenceState
{
    None,
    Required,
    Unresolved,
}

internal enum HaulPhase
{
    Idle,
    ToCrop,
    Harvest,
    Load,
    ToRestaurant,
    Unload,
    Return,
    Settling,
    Faulted,
    ToInspect,
    Inspect,
    ToSupplies,
    BuySupplies,
    DepositSupplies,
    Plant,
}

internal static class WorkerFarming
{
    static bool layoutChecked;

    /// <summary>Harvests the ripe bed into greenhouse storage and commits the harvest to the job.</summary>
    internal static void Harvest(GreenhouseAreaGhost home, GreenhouseModuleGhost bed, ItemContainer storage, GreenhouseCrew primary, HaulJob job)
    {
        // A bed with no plant type throws here, so the job is never given a harvest without a crop
        // to identify it.
        ItemType crop = bed.PlantType ?? throw new System.InvalidOperationException("The bed has nothing to harvest.");
        job.CommitHarvest(crop.Guid, bed.Id, home.Harvest(bed, storage));
    }

    /// <summary>Plants the crop in the empty bed with one of its seeds from greenhouse storage.</summary>
    internal static void Plant(GreenhouseModuleGhost bed, ItemType crop, ItemContainer storage)
    {
        // Only seeds marked as usable for resale qualify.
        ItemInstanceData seed = HaulInventory.Instances(storage, crop._seeds?.Guid ?? "").Find(item => item.Data.UsableForResale);
        // The seed is taken before the bed is planted, so a failed take leaves the bed empty.
        if (seed == null || !storage.TryTake(seed)) throw new System.InvalidOperationException("No planting supplies are left in storage.");
        bed.Plant(crop);
    }
}
