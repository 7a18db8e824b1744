using Nivalis.GhostSystem.Ai;

namespace NivalisUnofficialPatch.Hauling
{
    internal static partial class HaulPersonRegistry
    {
        // The manager's lookups learn of a person added to its database after it loaded.
        private static void Publish(PersonDataManager manager, Person person) => manager.RegisterPerson(person);
    }
}
