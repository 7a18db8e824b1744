/*
 * Adds a person to the manager's people database and then calls Publish with the same manager and
 * person, so the person is already listed when Publish runs.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using Nivalis;
using Nivalis.GhostSystem.Ai;
using Nivalis.InventorySystem;
using Nivalis.SkillSystem;
using NivalisUnofficialPatch.Core;
using UnityEngine;

// IL2CPP person access and persistence for haulers and venue workers.
namespace NivalisUnofficialPatch.Hauling
{
    internal static partial class HaulPersonRegistry
    {
        internal static void Add(PersonDataManager manager, Person person)
        {
            manager.database.People.Add(person);
            Publish(manager, person);
        }
    }
}
