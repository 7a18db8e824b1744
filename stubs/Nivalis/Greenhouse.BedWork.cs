// Stand-in for the game's greenhouse bed work used by the gardeners (WorkerFarming): harvesting a ripe bed into
// a container and planting a bed. Beds and their crops are in stubs/Nivalis/Greenhouse.cs.
using Nivalis.InventorySystem;

namespace Nivalis
{
    public partial class GreenhouseAreaGhost
    {
        /// <summary>Harvests a ripe bed: its yield of the crop goes fresh into the container and the bed is left empty.</summary>
        public int Harvest(GreenhouseModuleGhost module, ItemContainer target)
        {
            if (!module.ReadyForHarvest || module.PlantType == null) return 0;
            int harvested = 0;
            for (int i = 0; i < CalculateYield(module); i++)
                if (target.TryAdd(new ItemInstanceData(module.PlantType, TimeOfDayManager.GameplayGameDay)) == ItemCollectionOperationResult.Success) harvested++;
            module.PlantType = null;
            module.ReadyForHarvest = false;
            return harvested;
        }
    }

    public partial class GreenhouseModuleGhost
    {
        /// <summary>Plants the crop in the bed; it grows until ready for harvest.</summary>
        public void Plant(ItemType plant)
        {
            PlantType = plant;
            ReadyForHarvest = false;
        }
    }
}
