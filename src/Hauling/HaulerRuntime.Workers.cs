using System;
using System.Collections.Generic;
using System.Linq;
using Nivalis;
using Nivalis.CraftingSystem;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using UnityEngine;

namespace NivalisUnofficialPatch.Hauling;

internal static partial class HaulerRuntime
{
    /// <summary>Native people for the employed candidates of every crew (save load, before the game initializes its people).</summary>
    private static void Register(PersonDataManager manager)
    {
        foreach (GreenhouseCrew crew in Document.Greenhouses.Values)
            if (crew.IsEmployed) Register(manager, crew.Employee);
    }

    /// <summary>The candidate's native person: a copy of its template person, under the candidate's id, in the game's people.</summary>
    private static void Register(PersonDataManager manager, string candidateId)
    {
        if (people.ContainsKey(candidateId)) return;
        GreenhouseCrew crew = Document.Greenhouses.Values.First(c => c.Candidates.Any(x => x.Id == candidateId));
        HaulCandidate candidate = crew.Candidates.First(c => c.Id == candidateId);
        Person template = NativePeople(manager).FirstOrDefault(p => p.Guid == candidate.Template)
            ?? throw new InvalidOperationException("The employee's native appearance is no longer available.");
        Person person = UnityEngine.Object.Instantiate(template);
        ActionPriorityList priorities = template.ActionPriorities != null ? UnityEngine.Object.Instantiate(template.ActionPriorities) : null;
        person.Guid = candidateId;
        person.ActionPriorities = priorities;
        person.RuntimeData = null;
        person.isEnabled = crew.Employee == candidateId;
        people[candidateId] = person;
        ownedPeople.Add((person, priorities));
        ownedPointers.Add(person.Pointer);
        registeredManager = manager;
        HaulPersonRegistry.Add(manager, person);
        identities.Register(person, crew, candidateId);
    }

    /// <summary>The stationary display of an agent: binds its loaded character, keeping what RestoreGardenCharacter puts back.</summary>
    private static GardenWalker GardenWalkerFor(AgentGhost agent)
    {
        if (!gardenWalkers.TryGetValue(agent.Id, out GardenWalker walker))
            gardenWalkers[agent.Id] = walker = new GardenWalker { Agent = agent };
        Character character = agent.LoadedView?.TryCast<Agent>()?.Character;
        if (character == null || walker.Character?.Pointer == character.Pointer) return walker;
        if (walker.Character != null) RestoreGardenCharacter(walker);
        walker.Character = character;
        walker.Navigation = character.Movement.Agent.enabled;
        walker.RootMotion = character.Animator.applyRootMotion;
        walker.Speed = character.Movement.speed;
        walker.Rebound = true;
        character.Movement.EnableAgent(false);
        character.Animator.applyRootMotion = false;
        return walker;
    }

    /// <summary>What each owned restaurant lacks of the crop: its menu's supply target less its stock and the deliveries
    /// already reserved for it, the room its storage has left, and the travel time from the greenhouse.</summary>
    private static IEnumerable<HaulDemand> Demands(GreenhouseCrew crew, ItemType crop, GreenhouseAreaGhost home)
    {
        foreach (Venue venue in dispatch?.Venues ?? Restaurants())
        {
            VenueAreaGhost data = venue.RuntimeData;
            if (data == null || !data.PlayerOwned) continue;
            long target = 0;
            foreach (IRecipe recipe in ManagerPlanning.Menu(data))
                if (recipe.Inputs.Any(input => input.DefaultItem != null && input.DefaultItem.Guid == crop.Guid && input.Amount > 0))
                    target = Math.Max(target, data.GetSupplyTarget(recipe.Output.type));
            int incoming = HaulReservations.Incoming(Document.Greenhouses.Values, venue.Guid, crop.Guid, Now, crew.Key);
            ItemContainer storage = crop.RequiresRefridgeration
                ? data.JointInventory.RefridgeratedInventory : data.JointInventory.NormalInventory;
            long missing = target - data.JointInventory.NormalInventory.GetItemCount(crop)
                - data.JointInventory.RefridgeratedInventory.GetItemCount(crop) - incoming;
            yield return new HaulDemand(venue.Guid, crop.Guid, (int)Math.Clamp(missing, 0, int.MaxValue), 0,
                RouteEstimate(crew, home.SceneIndex, home.Position, data), Math.Max(0, FreeCapacity(storage) - incoming));
        }
    }
}
