using Il2CppInterop.Runtime;
using Nivalis;
using Nivalis.GameTime;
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
}
