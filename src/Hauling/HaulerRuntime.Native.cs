/*
 * Hooks the game's native agent simulation through Harmony patches so that hauler workers follow
 * this mod's actions, and holds the static state that the rest of the partial class shares. While
 * people load, TryRegister runs before provider and internal initialization, and AfterPeopleLoad
 * runs afterwards. Before each agent update pass, every employed crew's worker is either
 * re-initialized onto a haul action or released and parked. Native action selection is skipped for
 * owned agents, and Tick moves workers that are on no haul action. Gameplay unload and application
 * quit both retire workers before the world is torn down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.Runtime;
using Nivalis;
using Nivalis.Economy;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.Interactables;
using NivalisUnofficialPatch.Core;
using UnityEngine;
using UnityEngine.AI;
using InventorySystem = Nivalis.InventorySystem;

namespace NivalisUnofficialPatch.Hauling;

internal static partial class HaulerRuntime
{
    /// <summary>
    /// Builds a travel estimate from the local leg out of the home's scene and position, the hop
    /// count, and the crew's efficiency. The hop count is clamped at zero, so a hops of -2 is
    /// passed as 0.
    /// </summary>
    private static int SupplyRouteEstimate(GreenhouseCrew crew, GreenhouseAreaGhost home, int hops)
    {
        int localScene;
        return HaulTiming.Travel(LocalLeg(home.SceneIndex, home.Position, out localScene),
            Math.Max(0, hops), Efficiency(crew), localScene + 1);
    }

    private static readonly Dictionary<string, (HaulJob Job, Vendor Source)> supplyTrips = [];
    private static readonly Dictionary<string, GardenWalker> gardenWalkers = [];
    private static readonly List<OwnedPickup> pickupSpots = [];
    /// <summary>
    /// Keyed by string like the other maps here. presentationStatus is written with crew.Key, and
    /// the catch in RestoreCommands stores a readable reason in it.
    /// </summary>
    private static readonly Dictionary<string, long> presentationRetry = [];
    private static readonly Dictionary<string, string> presentationStatus = [];
    private static readonly Dictionary<string, Vector3> staticPoses = [];

    /// <summary>
    /// Moves seed stock from a vendor into a crew's cargo in steps. Withdraw gathers items into a
    /// shared list, Purchase charges the local player for exactly those items, and
    /// ReturnUncommitted puts back any gathered item that ended up in neither container.
    /// </summary>
    private sealed class GardenSupplyTrade(Vendor vendor, InventorySystem.ItemType seed,
        InventorySystem.ItemContainer cargo) : IIngredientTrade
    {
        private readonly Il2CppSystem.Collections.Generic.List<InventorySystem.ItemInstanceData> items = new();
        public int Withdraw(int quantity)
        {
            vendor.Container.TakeByType(seed, quantity, items.Cast<Il2CppSystem.Collections.Generic.IList<InventorySystem.ItemInstanceData>>());
            // This is the size of the whole accumulated list, not of this call alone, because
            // items is never cleared between withdrawals.
            return items.Count;
        }
        public bool Purchase(int totalPrice) => PlayerManager.Instance.LocalPlayer.TryMakePurchase(
            cargo.Cast<InventorySystem.IItemContainer>(), seed, totalPrice, items);
        public void ReturnUncommitted()
        {
            foreach (InventorySystem.ItemInstanceData item in items)
            {
                // Items already in the cargo or in the vendor container are skipped, so calling
                // this again after a partial restore never adds an item twice. A failed re-add
                // throws rather than losing the item silently.
                if (!HaulInventory.Contains(cargo, item) && !HaulInventory.Contains(vendor.Container, item)
                    && vendor.Container.TryAdd(item) is not InventorySystem.ItemCollectionOperationResult.Success)
                    throw new InvalidOperationException("Uncommitted planting supply could not be restored.");
            }
        }
    }

    private sealed class GardenWalker
    {
        internal AgentGhost Agent;
        internal string Target = "";
        internal Character Character;
        internal bool Navigation;
        internal bool RootMotion;
        internal bool Gardening;
        internal bool Resting;
        internal bool Rebound;
        /// <summary>
        /// Starts at -1, below any real frame number.
        /// </summary>
        internal int CheckedFrame = -1;
        internal HaulPresentation.Carry Carry;
        internal float Speed;
        internal Vector3 Goal;
        internal List<GardenPath.Point> Path;
        internal int Next;
        internal GreenhouseArea Area;
        internal GreenhouseDoor Door;
    }

    [HarmonyPatch(typeof(AgentGhostSimulator), nameof(AgentGhostSimulator.UpdateAgentActions))]
    private static class RestoreCommands
    {
        private static void Prefix()
        {
            // Does nothing until people are initialized and the ghost manager exists and reports
            // itself initialized.
            if (!peopleInitialized || !GhostManager.HasInstance || !GhostManager.Instance.IsSystemInitialized) return;
            // The crews are copied with ToArray, so the loop does not enumerate the live
            // dictionary while releasing or parking workers.
            foreach (GreenhouseCrew crew in Document.Greenhouses.Values.ToArray())
            {
                if (!crew.IsEmployed) continue;
                AgentGhost agent = Worker(crew);
                if (agent == null) continue;
                try
                {
                    // A disabled runtime or a hidden crew gets the same treatment: its garden is
                    // released and its person parked, and it is never re-initialized.
                    if (!Enabled || HaulTiming.Hidden(crew, OnDuty(crew)))
                    {
                        ReleaseGarden(agent);
                        HaulSpawn.Park(PersonFor(crew));
                        continue;
                    }
                    if (agent.SceneIndex < 0) continue;
                    // An agent is put back onto a haul action when it loaded without
                    // initialization or is currently running some other action.
                    if (agent.WasLoadedButNotInitialized || !HaulCommands.IsAction(agent)) HaulCommands.Initialize(agent);
                }
                catch (Exception exception)
                {
                    presentationStatus[crew.Key] = "Display initialization unavailable · " + exception.Message;
                    ModFaults.Report("Stationary worker native action restoration", exception);
                    // Retirement is attempted again inside its own catch, so one crew's failure is
                    // reported without stopping the loop over the rest.
                    try { ReleaseGarden(agent); HaulSpawn.Park(PersonFor(crew)); }
                    catch (Exception retirement) { ModFaults.Report("Stationary worker display retirement", retirement); }
                }
            }
        }
    }

    [HarmonyPatch(typeof(AgentGhostSimulator), nameof(AgentGhostSimulator.UpdateCurrentAgentAction))]
    private static class NativeTravel
    {
        /// <summary>
        /// Remembers whether the agent was a crew worker already on a haul action before the native
        /// update ran.
        /// </summary>
        private static void Prefix(AgentGhost agent, out bool __state) =>
            __state = TryCrew(agent, out _) && HaulCommands.IsAction(agent);
        private static void Postfix(AgentGhost agent, float deltaTime, bool __state)
        {
            // Tick runs only when the agent was not on a haul action before the native update and
            // is not on one after it. It also needs an on-duty, non-faulted crew.
            if (__state || !TryCrew(agent, out var crew) || crew.NativeOffDuty
                || crew.Job.Phase is HaulPhase.Faulted || HaulCommands.IsAction(agent)) return;
            if (agent.CurrentActionState.Is<DoDialogueActionType.State>()) { crew.Status = "Speaking · work paused"; return; }
            // A zero or negative deltaTime, or a runtime that is not Ready, leaves the worker
            // unmoved for this frame.
            if (deltaTime > 0f && Ready) Tick(agent, deltaTime);
        }
    }

    private sealed record OwnedPickup(GreenhouseArea View, IntPtr Home, int Slot, AISpot Spot);

    [HarmonyPatch(typeof(GameSceneManager), "UnloadGameplay")]
    private static class GameplayLeaving
    {
        private static void Prefix() => RetireBeforeWorldTeardown();
    }

    [HarmonyPatch(typeof(ApplicationState), "ApplicationQuittingListener")]
    private static class ApplicationLeaving
    {
        private static void Prefix() => RetireBeforeWorldTeardown();
    }

    /// <summary>
    /// A scope that installs itself as the static dispatch while it lives. The parent field
    /// initializer runs before the constructor body, so it captures the previous dispatch, and
    /// Dispose restores it. Nested scopes must therefore be disposed in reverse order.
    /// </summary>
    private sealed class Dispatch : IDisposable
    {
        internal readonly List<Venue> Venues = Restaurants();
        internal readonly Dictionary<IntPtr, int> Routes = [];
        private readonly Dispatch parent = dispatch;
        internal Dispatch() => dispatch = this;
        public void Dispose() => dispatch = parent;
    }

    [HarmonyPatch(typeof(AgentGhostSimulator), nameof(AgentGhostSimulator.SelectNewAction))]
    private static class KeepJob
    {
        private static bool Prefix(AgentGhost agent)
        {
            // Returning false skips the native SelectNewAction for owned agents, so the game never
            // replaces their job. Agents that are not owned run the native method as usual.
            if (!IsOwned(agent)) return true;
            TryCrew(agent, out _);
            return false;
        }
        private static Exception? Finalizer(AgentGhost agent, Exception __exception)
        {
            // Each agent pointer is logged once, because HashSet.Add returns false for duplicates.
            // The count check keeps the set at no more than 128 pointers.
            if (__exception != null && agent != null && actionFailures.Count < 128 && actionFailures.Add(agent.Pointer))
            {
                try
                {
                    Person actor = agent.Person;
                    ModFaults.Report("Native action identity", new InvalidOperationException(
                        $"SelectNewAction first failure: person={actor?.Guid}, ghost={agent.Id}, scene={agent.SceneIndex}, owned={IsOwned(agent)}, enabled={actor?.isEnabled}, runtime={actor?.RuntimeData != null}, action={agent.CurrentAction?.Type?.GetIl2CppType()?.FullName}, state={agent.CurrentActionState?.GetIl2CppType()?.FullName}.",
                        __exception));
                }
                catch (Exception context) { ModFaults.Report("Native action context", new AggregateException(__exception, context)); }
            }
            // An owned agent whose crew can be found is also faulted, carrying its phase and
            // action in the message.
            if (__exception != null && agent != null && IsOwned(agent) && TryCrew(agent, out var crew))
                Fault(crew, new InvalidOperationException(
                    $"Native worker action failed: person={crew.Employee}, ghost={agent.Id}, scene={agent.SceneIndex}, phase={crew.Job.Phase}, action={agent.CurrentAction?.Type?.Guid}, state={agent.CurrentActionState?.GetIl2CppType()?.FullName}.", __exception), false);
            // Returning the exception lets Harmony rethrow it, so the native failure still
            // propagates after being logged.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PersonDataManager), nameof(PersonDataManager.InitializeProviderData))]
    private static class Provider
    {
        private static void Prefix(PersonDataManager __instance) => TryRegister(__instance);
    }

    [HarmonyPatch(typeof(PersonDataManager), nameof(PersonDataManager.InitializeInternal))]
    private static class NativeEmployees
    {
        private static void Prefix(PersonDataManager __instance) => TryRegister(__instance);
        private static void Postfix()
        {
            // Once StorageError is set, later loads skip restoration, and the message asks for a
            // reload first.
            if (StorageError != null) return;
            try { AfterPeopleLoad(); }
            catch (Exception exception)
            {
                StorageError = "Employee restoration stopped. Reload before managing staff.";
                ModFaults.Report("Hauler person restoration", exception);
            }
        }
    }

    [HarmonyPatch(typeof(Agent), nameof(Agent.SnapToGhost))]
    private static class BindResumedCommand
    {
        /// <summary>
        /// Runs before the agent snaps to its ghost, so a resumed command is validated before the
        /// view adopts it.
        /// </summary>
        private static void Prefix(Agent __instance) => ValidateLoadedCommand(__instance);
    }

    private sealed record DoorPassage(GreenhouseArea Area, GreenhouseDoor Door,
        Vector3 Center, Vector3 Inward, AISpot Outside, AISpot Inside);

    private sealed record WorkEndpoint(Ghost Ghost, IGhostView Owner, AISpot Spot);

    /// <summary>
    /// False when the crew has no inventory. Otherwise true if either the cargo or the surplus
    /// holds any item.
    /// </summary>
    internal static bool HasGoods(GreenhouseCrew crew)
    {
        return inventories.TryGetValue(crew.Key, out var inventory) && (inventory.Cargo.ItemCount != 0 || inventory.Surplus.ItemCount != 0);
    }

    private static readonly Dictionary<string, Person> people = [];
    private static readonly Dictionary<string, HaulInventory> inventories = [];
    private static readonly Dictionary<string, Exception> inventoryFailures = [];
    private static readonly HashSet<string> workerOnlyFailures = [];
    private static readonly HaulerIdentity identities = new();
    private static readonly List<(Person Person, ActionPriorityList Priorities)> ownedPeople = [];
    private static readonly Dictionary<string, GreenhouseAreaGhost> homes = [];
    private static readonly Dictionary<string, Venue> destinations = [];
    private static readonly HashSet<nint> ownedPointers = [];
    /// <summary>
    /// Filled only by KeepJob's finalizer, one entry per agent pointer.
    /// </summary>
    private static readonly HashSet<nint> actionFailures = [];
    internal static HaulingDocument Document = new();
    internal static bool Enabled;
    /// <summary>
    /// Both clocks start at -1.
    /// </summary>
    private static long processedClock = -1, clockGeneration = -1;

    private static readonly List<DoorPassage> doorPassages = [];
    private static readonly List<WorkEndpoint> workEndpoints = [];
}
