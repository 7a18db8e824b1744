/*
 * Manages greenhouse staff. It resolves and caches greenhouse ghosts, owned restaurants and
 * per-crew inventories, and builds six hire candidates per crew slot from native non-story people.
 * It handles hiring, option changes, wage changes and dismissal, and charges payroll to the local
 * player's money. ClockCommitted drives the per-tick loop: gardeners go before other roles, and
 * decay, Payroll and AdvanceCrew run for each crew that HaulCrewSafety.Maintain allows, with any
 * exception faulting only that crew. Shared static failure state (StorageError, inventoryFailures,
 * workerOnlyFailures, UnknownSaveState) makes later calls refuse work, and PersistenceState turns
 * it into a save decision. Reset and ReleasePeople clear the caches and queue native object
 * destruction through CleanupRetries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nivalis;
using Nivalis.CraftingSystem;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using Nivalis.Player;
using Nivalis.SkillSystem;
using UnityEngine;
using Ai = Nivalis.GhostSystem.Ai;

namespace NivalisUnofficialPatch.Hauling;

internal static partial class HaulerRuntime
{
    /// <summary>
    /// Looks the item type up in the game's item database singleton on every call; nothing is
    /// cached here.
    /// </summary>
    internal static ItemType Item(string id) =>
        Singleton<ItemDatabase>.Instance.Provide<ItemType>(id);
    /// <summary>
    /// Returns the crew's live inventory, building it only on the first request. Once construction
    /// has failed for a key, every later call throws a new exception wrapping the stored failure
    /// until Reset clears inventoryFailures.
    /// </summary>
    internal static HaulInventory Inventory(GreenhouseCrew crew)
    {
        if (inventories.TryGetValue(crew.Key, out HaulInventory existing))
            return existing;
        if (inventoryFailures.TryGetValue(crew.Key, out Exception failure))
            throw new InvalidOperationException(
                "Greenhouse storage is unavailable. Reload before trying again.",
                failure);
        try
        {
            // Slot 0 gets no parent surplus. Any other slot first builds, recursively, the
            // inventory of the crew stored under the bare greenhouse id and passes in its Surplus.
            // The indexer throws if no crew is stored under that id, which lands in the catch
            // below.
            existing = new(crew, crew.Slot == 0 ? null :
                Inventory(Document.Greenhouses[crew.Greenhouse]).Surplus);
            inventories.Add(crew.Key, existing);
            return existing;
        }
        catch (Exception exception)
        {
            // Recording the failure before rethrowing makes later calls fail fast instead of
            // retrying construction, and PersistenceState counts this crew as an inventory
            // failure.
            inventoryFailures.Add(crew.Key, exception);
            Fault(crew, exception);
            throw;
        }
    }
    /// <summary>
    /// An inventory failure counts when StorageError is set, or when a crew with obligations or a
    /// live worker either has a failed inventory or is judged save-blocking by HaulCrewSafety.
    /// Decide then combines this with whether any worker is live and with the UnknownSaveState
    /// flag.
    /// </summary>
    internal static HaulPersistenceState PersistenceState
    {
        get
        {
            try
            {
                bool inventoryFailure = StorageError != null ||
                    Document.Greenhouses.Values.Any(c =>
                        (HaulCrewSafety.HasObligations(c) ||
                            Worker(c) != null) &&
                        (inventoryFailures.ContainsKey(c.Key) ||
                        HaulCrewSafety.BlocksSave(c, Worker(c) != null,
                            workerOnlyFailures.Contains(c.Key))));
                return HaulPersistence.Decide(Document,
                    Document.Greenhouses.Values.Any(c => Worker(c) != null),
                    UnknownSaveState, inventoryFailure);
            }
            catch (Exception exception)
            {
                // The report happens only on the first failure. UnknownSaveState then stays set,
                // is passed to Decide on every later read, and is cleared only by Reset.
                if (!UnknownSaveState)
                    ModFaults.Report(
                        "Cannot establish live greenhouse inventory for saving",
                        exception);
                UnknownSaveState = true;
                return HaulPersistenceState.Unresolved;
            }
        }
    }
    /// <summary>
    /// Only the Unresolved state blocks saving; every other state returned by Decide allows it.
    /// </summary>
    internal static bool SaveBlocked =>
        PersistenceState == HaulPersistenceState.Unresolved;
    /// <summary>
    /// Uses live counts when the inventory has been built. Otherwise it sums the persisted Cargo
    /// and Surplus entries of the crew record, so counts can be shown without forcing inventory
    /// construction.
    /// </summary>
    internal static (int Cargo, int Surplus) InventoryCounts(GreenhouseCrew crew) =>
        inventories.TryGetValue(crew.Key, out HaulInventory inventory)
            ? (inventory.Cargo.ItemCount, inventory.Surplus.ItemCount)
            : (crew.Cargo.Values.Sum(v => v.Count), crew.Surplus.Values.Sum(v => v.Count));
    /// <summary>
    /// Returns null while the ghost manager or either of its collections is missing. A cached ghost
    /// is reused only while the manager's dictionary still maps its Id to an object with the same
    /// native pointer, so a ghost replaced under the same Id is found again by scanning.
    /// </summary>
    internal static GreenhouseAreaGhost Home(string id)
    {
        GhostManager manager = GhostManager.Instance;
        if (manager == null || manager._ghostsDictionary == null ||
            manager.Ghosts == null)
            return null;
        if (homes.TryGetValue(id, out GreenhouseAreaGhost cached) &&
            manager._ghostsDictionary.TryGetValue(cached.Id, out Ghost current) &&
            current.Pointer == cached.Pointer) return cached;
        // The stale entry is dropped before scanning, so a greenhouse that is no longer present
        // does not keep returning an old ghost.
        homes.Remove(id);
        foreach (Ghost ghost in manager.Ghosts)
            if (NativeTypes.Is<GreenhouseAreaGhost>(ghost) &&
                ghost.Cast<GreenhouseAreaGhost>().Property.Guid == id)
            {
                // The cache holds at most 128 greenhouses. Lookups beyond that still succeed, but
                // each one rescans every ghost.
                if (homes.Count < 128) homes[id] = ghost.Cast<GreenhouseAreaGhost>();
                return ghost.Cast<GreenhouseAreaGhost>();
            }
        return null;
    }
    /// <summary>
    /// Fetches the local player's owned venues into a fresh native list and sorts them by Guid with
    /// ordinal comparison, so the order is stable. It then rebuilds the destinations cache from the
    /// first 128 entries.
    /// </summary>
    internal static List<Venue> Restaurants()
    {
        Il2CppSystem.Collections.Generic.List<Venue> owned = new();
        Singleton<PlayerManager>.Instance.LocalPlayer.GetOwnedVenues(owned);
        List<Venue> restaurants = owned.ToArray()
            .OrderBy(v => v.Guid, StringComparer.Ordinal).ToList();
        destinations.Clear();
        foreach (Venue venue in restaurants)
            if (destinations.Count < 128)
                destinations[venue.Guid] = venue;
        return restaurants;
    }
    /// <summary>
    /// Null or empty ids return null without scanning. A cached venue is reused only while it is
    /// non-null and still flagged player-owned. Otherwise the entry is dropped and Restaurants is
    /// called, which also refreshes the whole cache.
    /// </summary>
    internal static Venue Restaurant(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        if (destinations.TryGetValue(id, out Venue cached) && cached != null &&
            cached.RuntimeData?.PlayerOwned == true)
            return cached;
        destinations.Remove(id);
        foreach (Venue venue in Restaurants())
            if (venue.Guid == id)
                return venue;
        return null;
    }
    /// <summary>
    /// Ownership and StorageError are checked on every call, even for existing crews. Slots 0
    /// through 4 are valid, and the document holds at most 640 crew records.
    /// </summary>
    internal static GreenhouseCrew For(GreenhouseAreaGhost home, int slot = 0)
    {
        if (StorageError != null) throw new InvalidOperationException(StorageError);
        if (!Singleton<PlayerManager>.Instance.LocalPlayer.IsOwningProperty(
            home.Property))
            throw new InvalidOperationException(
                "Player-owned greenhouse required.");
        if (slot is < 0 or >= 5)
            throw new ArgumentOutOfRangeException(nameof(slot));
        string key = GreenhouseCrew.SlotKey(home.Property.Guid, slot);
        if (Document.Greenhouses.TryGetValue(key, out GreenhouseCrew crew))
        {
            // Existing crews are topped up too, so a record stored with fewer than six candidates
            // gains the rest when it is next accessed.
            PopulateCandidates(crew);
            return crew;
        }
        if (Document.Greenhouses.Count >= 640)
            throw new InvalidOperationException(
                "Greenhouse employee save limit reached.");
        crew = new()
        {
            Greenhouse = home.Property.Guid,
            Slot = slot,
            PayrollTime = Now
        };
        // A new non-zero slot copies slot 0's delivery policy, fetched by a recursive call.
        // Example: the first call For(home, 2) creates and stores slot 0, then slot 2.
        if (slot != 0)
            crew.Options = crew.Options.WithDeliveryPolicy(
                For(home, 0).Options);
        // Candidates are generated before Add, so if generation throws, no crew record is stored.
        PopulateCandidates(crew);
        Document.Greenhouses.Add(crew.Key, crew);
        return crew;
    }
    /// <summary>
    /// Fills the candidate list up to six entries and returns at once when it is already full. The
    /// native person list is filtered and sorted by Guid with ordinal comparison, so every run sees
    /// the same array in the same order.
    /// </summary>
    private static void PopulateCandidates(GreenhouseCrew crew)
    {
        if (crew.Candidates.Count >= 6) return;
        Ai.Person[] candidates =
            NativePeople(Singleton<Ai.PersonDataManager>.Instance)
            .Where(p => !p.hasStory && !p.StaffBot && !p.QuestHireable &&
                p.VendorDefinition == null && p.CharacterPrefab != null &&
                !p.Guid.StartsWith("a11e2026", StringComparison.Ordinal))
            .OrderBy(p => p.Guid, StringComparer.Ordinal).ToArray();
        if (candidates.Length == 0)
            throw new InvalidOperationException(
                "No native non-story employee appearance is available.");
        SkillDefinition skill = CommonReferences.Instance.ServingSkill;
        if (skill == null || skill.LevelCount < 1)
            throw new InvalidOperationException(
                "Native employee skill data is unavailable.");
        // Templates already used by any crew of the same greenhouse, plus this crew's own, are
        // excluded. While enough people exist, candidates within one greenhouse therefore do not
        // share an appearance.
        HashSet<string> used = Document.Greenhouses.Values
            .Where(c => c.Greenhouse == crew.Greenhouse)
            .SelectMany(c => c.Candidates).Select(c => c.Template).ToHashSet();
        foreach (HaulCandidate existing in crew.Candidates)
            used.Add(existing.Template);
        List<HaulCandidate> generated = new();
        for (int candidateIndex = crew.Candidates.Count;
            candidateIndex < 6; candidateIndex++)
        {
            // Each id comes from the greenhouse and a combined slot and candidate index, so
            // regenerating a missing candidate gives the same id.
            string id = HaulingDocument.Identity(crew.Greenhouse,
                HaulingDocument.CandidateIndex(crew.Slot, candidateIndex));
            // The starting offset is characters 8 to 15 of the id read as hex, modulo the
            // candidate count. Example: "0000000A" with 4 candidates gives 10 % 4 = 2. Convert
            // throws when those characters are not valid hex.
            int offset = (int)(Convert.ToUInt32(id.Substring(8, 8), 16) %
                (uint)candidates.Length);
            Ai.Person person = candidates[offset];
            // Probes forward, wrapping around, for the first unused Guid. When every Guid is
            // already used, the person at the offset is kept and reused.
            for (int scan = 0; scan < candidates.Length; scan++)
                if (!used.Contains(candidates[(offset + scan) % candidates.Length].Guid))
                {
                    person = candidates[(offset + scan) % candidates.Length];
                    break;
                }
            used.Add(person.Guid);
            // The multiplier cycles 1, 2, 3 with the candidate index, giving a quarter, a half and
            // three quarters of the top level index, rounded down. Example: LevelCount 5 gives a
            // top index of 4, so indices 0, 1, 2 get bands 1, 2, 3 and index 3 gets band 1 again.
            int band = Math.Clamp((skill.LevelCount - 1) *
                (candidateIndex % 3 + 1) / 4, 0, skill.LevelCount - 1);
            generated.Add(new()
            {
                Id = id,
                Template = person.Guid,
                Name = person.DisplayedName,
                Skill = skill.Guid,
                Band = band,
                Experience = skill.GetExperienceForLevel(band),
                BaseHours = 8,
                BaseDayWage = HaulPeople.Quote(person, skill,
                    skill.GetExperienceForLevel(band))
            });
        }
        // Candidates are added in one step after the loop, so an exception from a quote leaves the
        // list unchanged.
        crew.Candidates.AddRange(generated);
    }
    /// <summary>
    /// Clears the native work assignment and hireability, then sets hours, wage and skill from the
    /// crew. The wage is the payroll rate when the crew is employed and the candidate's quote
    /// otherwise. Nothing happens when runtime data is absent.
    /// </summary>
    private static void Configure(Ai.Person person, HaulCandidate candidate,
        GreenhouseCrew crew)
    {
        Ai.RuntimePersonData data = person.RuntimeData;
        if (data == null) return;
        data.HasWork = false;
        data.Tasks = default;
        data.WorksAt = null;
        data.Hireable = false;
        // Option times are in seconds and are converted to hours. Example: a Start of 28800
        // becomes 8.
        data.WorkingHours = new Vector2(crew.Options.Start / 3600f,
            crew.Options.End / 3600f);
        data.BaseWorkingHours = candidate.BaseHours;
        data.Wage = crew.IsEmployed ? crew.PayrollRate : candidate.Quote(crew.Options);
        HaulPeople.SetSkill(data, CommonReferences.Instance.ServingSkill,
            candidate.Experience);
    }
    /// <summary>
    /// Yields the native list lazily by index. Count is re-read on each step, so the caller sees
    /// the list as it is during enumeration.
    /// </summary>
    private static IEnumerable<Ai.Person> NativePeople(
        Ai.PersonDataManager manager)
    {
        Il2CppSystem.Collections.Generic.List<Ai.Person> people =
            manager.database.People;
        for (int index = 0; index < people.Count; index++)
            yield return people[index];
    }
    /// <summary>
    /// Drops gardener replant queues and sends haulers that are mid-trip back through Job.Return.
    /// It resets every crew's transient route and interaction flags and the route attempt counter,
    /// then reapplies configuration to each candidate already registered in people.
    /// peopleInitialized is set last; Payroll charges nothing until it is set.
    /// </summary>
    internal static void AfterPeopleLoad()
    {
        retireUnemployed = true;
        foreach (GreenhouseCrew crew in Document.Greenhouses.Values)
        {
            if (crew.Role == WorkerRole.Gardener)
                crew.PendingReplant.Clear();
            if (crew.Role == WorkerRole.Hauler &&
                crew.Job.Phase is HaulPhase.Load or HaulPhase.ToSupplies or
                    HaulPhase.ToRestaurant or HaulPhase.Return)
                crew.Job.Return();
            crew.Job.RouteIssued = false;
            crew.Job.RouteTransit = "";
            crew.Job.DirectRoute = false;
            crew.Job.InteractionActive = false;
            crew.Job.LoadingPresentation = false;
            crew.Job.RouteAttempts = 0;
            foreach (HaulCandidate candidate in crew.Candidates)
                if (people.TryGetValue(candidate.Id, out Ai.Person person))
                    Configure(person, candidate, crew);
        }
        peopleInitialized = true;
    }
    /// <summary>
    /// Prefers the registered person for the candidate id and falls back to the native template
    /// person with a matching Guid. Returns null when neither exists.
    /// </summary>
    internal static Sprite CandidatePortrait(HaulCandidate candidate)
    {
        Ai.Person person = people.TryGetValue(candidate.Id, out Ai.Person cached)
            ? cached : NativePeople(Singleton<Ai.PersonDataManager>.Instance)
                .FirstOrDefault(p => p.Guid == candidate.Template);
        return person?.Portrait;
    }
    /// <summary>
    /// The indexer throws KeyNotFoundException when the employee id is not registered in people.
    /// </summary>
    internal static Ai.Person PersonFor(GreenhouseCrew crew) =>
        people[crew.Employee];
    /// <summary>
    /// Returns the live agent ghost only when the person is registered and its runtime data holds a
    /// ghost; any missing piece yields null.
    /// </summary>
    internal static Ai.AgentGhost Worker(GreenhouseCrew crew) =>
        people.TryGetValue(crew.Employee, out Ai.Person person) &&
        person.RuntimeData?.MyGhost.HasValue == true
            ? person.RuntimeData.MyGhost.Value : null;
    /// <summary>
    /// Checks run in order: no failed inventory, feature enabled, no storage error, not already
    /// employed, greenhouse present and still owned, layout valid, and candidate found. The player
    /// must also be able to afford one quoted shift. Native objects are created only after all of
    /// these pass.
    /// </summary>
    internal static void Hire(GreenhouseCrew crew, string candidateId,
        WorkerRole role = WorkerRole.Hauler)
    {
        if (inventoryFailures.ContainsKey(crew.Key))
            throw new InvalidOperationException("Greenhouse storage failed. Reload before hiring.");
        // The message prefers StorageError, then the already-employed text when the feature is
        // enabled, and otherwise the disabled text.
        if (!Enabled || StorageError != null || crew.IsEmployed)
            throw new InvalidOperationException(
                StorageError ?? (Enabled ? "This greenhouse already has a hauler." : "Greenhouse workers are disabled in Settings > Mods."));
        GreenhouseAreaGhost home = Home(crew.Greenhouse) ??
            throw new InvalidOperationException("Greenhouse is unavailable.");
        if (!Singleton<PlayerManager>.Instance.LocalPlayer.IsOwningProperty(home.Property))
            throw new InvalidOperationException("Greenhouse ownership changed.");
        HaulCommands.ValidateLayout();
        // Single throws when the id matches no candidate or more than one.
        HaulCandidate candidate = crew.Candidates.Single(c => c.Id == candidateId);
        int pay = candidate.Quote(crew.Options);
        // This only checks funds; Payroll charges them later.
        if (Singleton<PlayerManager>.Instance.LocalPlayer.Inventory.Money < pay)
            throw new InvalidOperationException("Insufficient funds for the quoted shift.");
        HaulSpawn.Arrival(home, null);
        Ai.Person person;
        // Registration and binding of the native person can fail part way. Any failure sets
        // StorageError, which then blocks hiring, option and wage changes, dismissal and clock
        // ticks until Reset.
        try
        {
            Register(Singleton<Ai.PersonDataManager>.Instance, candidate.Id);
            person = people[candidate.Id];
            person._homeSceneIndex = home.SceneIndex;
            if (person.RuntimeData == null) person.InitializeRuntimeData();
            Configure(person, candidate, crew);
            HaulResident.Bind(person, home.SceneIndex, false, true);
        }
        catch
        {
            StorageError = "Employee setup failed. Reload the saved game before hiring again.";
            throw;
        }
        // Crew state is written only after native setup succeeded, so a failed hire leaves the
        // crew unemployed. Payroll restarts from now at the quoted pay with no bonus, and the job
        // is fresh.
        crew.Role = role;
        crew.Employee = candidateId;
        crew.PayrollTime = Now;
        crew.PayrollRemainder = 0;
        crew.PayrollRate = pay;
        crew.WageBonus = 0;
        crew.Dismissing = false;
        crew.Job = new();
        crew.LastDepartureSlot = -1;
        crew.NextInspection = 0;
        crew.NativeOffDuty = crew.LeavingDuty = false;
        crew.Status = "Hired · awaiting shift";
        identities.Register(person, crew, candidate.Id);
        person.isEnabled = true;
        // Resetting the worker clock makes the next ClockCommitted tick start its interval at the
        // current time.
        ResetWorkerClock();
    }
    /// <summary>
    /// Settles payroll at the old rate before storing a copy of the new options. The rate becomes
    /// the new quote plus the kept wage bonus, never below zero, and an overflow in the sum throws.
    /// The person is then reconfigured, and an active job is sent back.
    /// </summary>
    internal static void Apply(GreenhouseCrew crew, HaulOptions options)
    {
        // Option changes are refused after a crew fault or a storage error.
        if (crew.Job.Phase == HaulPhase.Faulted || StorageError != null)
            throw new InvalidOperationException(
                "Hauling stopped after an error. Reload the saved game before changing employment.");
        options.Validate();
        Payroll(crew, Now);
        crew.Options = options.Copy();
        HaulCandidate candidate = crew.Hired;
        if (candidate != null)
        {
            crew.PayrollRate = Math.Max(0,
                checked(candidate.Quote(options) + crew.WageBonus));
            Configure(PersonFor(crew), candidate, crew);
        }
        crew.PayrollRemainder = 0;
        crew.ReleaseShipment();
        crew.LastDepartureSlot = -1;
        if (crew.IsEmployed && crew.Job.Phase != HaulPhase.Idle)
            BeginReturn(crew, "Options changed · returning cargo");
    }
    /// <summary>
    /// Settles pay at the old rate first. The rate then moves by 50 in the sign of direction, so
    /// any positive value raises it by exactly 50, any negative value lowers it, and zero leaves
    /// it. It is clamped between the native base wage (at least 0) and 100000. The bonus is
    /// recomputed against the quote so Apply keeps it. Example: rate 1000, quote 900, direction 3
    /// gives 1050 and a bonus of 150.
    /// </summary>
    internal static void ChangeWage(GreenhouseCrew crew, int direction)
    {
        if (!crew.IsEmployed || crew.Dismissing ||
            crew.Job.Phase == HaulPhase.Faulted || StorageError != null)
            throw new InvalidOperationException(
                "This employee's pay cannot be changed right now.");
        Payroll(crew, Now);
        int minimum = Math.Max(0,
            PersonFor(crew).RuntimeData.CalculateBaseWage().x);
        crew.PayrollRate = Math.Clamp(crew.PayrollRate + Math.Sign(direction) * 50,
            minimum, 100_000);
        crew.WageBonus = crew.PayrollRate - crew.Hired.Quote(crew.Options);
        PersonFor(crew).RuntimeData.Wage = crew.PayrollRate;
    }
    /// <summary>
    /// Runs the native happiness calculation with the crew's payroll rate as the wage.
    /// </summary>
    internal static float Happiness(GreenhouseCrew crew) =>
        PersonFor(crew).RuntimeData.CalculateHappiness(0, 0,
            crew.PayrollRate).Value;
    /// <summary>
    /// Takes one of two paths. A faulted crew can be dismissed only if its fault left the inventory
    /// unchanged and it holds no cargo; its payroll is committed with the false flag and the
    /// dismissal finishes at once. Otherwise payroll is settled, the crew is marked Dismissing and
    /// sent back. The dismissal finishes now only when no cargo is held, and otherwise stays
    /// pending.
    /// </summary>
    internal static void Dismiss(GreenhouseCrew crew)
    {
        if (StorageError != null ||
            inventoryFailures.ContainsKey(crew.Key))
            throw new InvalidOperationException(
                "Storage is unresolved. Reload the saved game before dismissing this employee.");
        // Repeated calls on a crew that is already dismissing, or not employed, do nothing.
        if (!crew.IsEmployed || crew.Dismissing) return;
        if (crew.Job.Phase == HaulPhase.Faulted)
        {
            if (!workerOnlyFailures.Contains(crew.Key))
                throw new InvalidOperationException(
                    "This job has an unresolved transaction. Reload the matching save before dismissal.");
            if (Inventory(crew).Cargo.ItemCount != 0)
                throw new InvalidOperationException(
                    "This worker has retained cargo. Save and reload to resume its return before dismissal.");
            crew.CommitPayroll(Now, false);
            crew.Dismissing = true;
            crew.ReleaseShipment();
            FinishDismissal(crew);
            return;
        }
        Payroll(crew, Now);
        crew.Dismissing = true;
        crew.ReleaseShipment();
        BeginReturn(crew, "Dismissal pending · returning cargo");
        if (Inventory(crew).Cargo.ItemCount == 0) FinishDismissal(crew);
    }
    /// <summary>
    /// Returns all static state to a fresh session. Generation is incremented so ClockCommitted
    /// discards its processed time on the next tick. Inventory disposal is queued, the dictionaries
    /// are cleared, people and spots are released, and an empty document replaces the old one.
    /// StorageError and UnknownSaveState are cleared last.
    /// </summary>
    internal static void Reset()
    {
        peopleInitialized = false;
        Generation++;
        ResetWorkerClock();
        ClearStaticPoses();
        GardenClimate.Clear();
        homes.Clear();
        destinations.Clear();
        retireUnemployed = false;
        HaulerMenu.Clear();
        CleanupWork cleanup = new();
        // Disposal delegates are only added here; CleanupRetries.Submit receives them after the
        // inventory dictionaries are cleared.
        foreach (HaulInventory inventory in inventories.Values)
            cleanup.Add("Hauler inventory destruction", inventory.Dispose);
        inventories.Clear();
        inventoryFailures.Clear();
        workerOnlyFailures.Clear();
        CleanupRetries.Submit(cleanup);
        ReleasePeople();
        ReleaseSpots();
        ReleaseWorkSpots();
        ReleaseDoorSpots();
        HaulPresentation.Clear();
        WorkerInteriorNavigation.Clear();
        registeredManager = null;
        Document = new();
        StorageError = null;
        UnknownSaveState = false;
    }
    /// <summary>
    /// Clears the person-related caches at once and queues native teardown for each owned person.
    /// Teardown forgets the person's ghosts, unregisters it from the manager captured at call time,
    /// destroys it and drops its pointer, and destroys its priority list. Everything is captured in
    /// locals first, because people and ownedPeople are cleared before the work is submitted.
    /// </summary>
    private static void ReleasePeople()
    {
        peopleInitialized = false;
        ClearGardenWalkers();
        presentationRetry.Clear();
        presentationStatus.Clear();
        identities.Clear();
        Ai.PersonDataManager manager = registeredManager;
        GhostManager ghostManager = GhostManager.HasInstance
            ? GhostManager.Instance : null;
        CleanupWork cleanup = new();
        foreach (var entry in ownedPeople)
        {
            Ai.Person person = entry.Person;
            IntPtr pointer = person.Pointer;
            Ai.ActionPriorityList actions = entry.Priorities;
            bool unregistered = false;
            // Owned ghosts are collected now, while this ghost manager reference is in hand.
            List<Ai.AgentGhost> workers = ghostManager != null ?
                HaulSpawn.OwnedGhosts(person, ghostManager) : new();
            cleanup.Add("Hauler worker removal", () =>
            {
                if (ghostManager != null) HaulSpawn.Forget(person, ghostManager, workers);
            });
            cleanup.Add("Hauler person unregister", () =>
            {
                if (!unregistered && manager != null)
                    manager.UnregisterPerson(person);
            });
            cleanup.Add("Hauler owned person destruction",
                () => { UnityEngine.Object.Destroy(person); ownedPointers.Remove(pointer); });
            cleanup.Add("Hauler owned priority destruction",
                () => UnityEngine.Object.Destroy(actions));
        }
        people.Clear();
        ownedPeople.Clear();
        supplyTrips.Clear();
        actionFailures.Clear();
        WorkerDoorAccess.Clear();
        CleanupRetries.Submit(cleanup);
        // HaulCommands is cleared only when no owned pointers remain. If destruction is still
        // pending, the pointers stay and the clear is skipped.
        if (ownedPointers.Count == 0) HaulCommands.Clear();
    }
    /// <summary>
    /// Writes each built inventory back into its crew record; crews without a built inventory keep
    /// their stored contents.
    /// </summary>
    internal static void Snapshot()
    {
        foreach (GreenhouseCrew crew in Document.Greenhouses.Values)
            if (inventories.TryGetValue(crew.Key, out HaulInventory inventory))
                inventory.Save(crew);
    }
    /// <summary>
    /// Returns false, committing nothing, before people are initialized. A crew that is dismissing
    /// has its payroll committed with the false flag and is not charged. If the quoted amount
    /// exceeds the player's money or the int range, the crew gets the same uncharged commit, its
    /// shipment is released, and it is sent back unless already returning or faulted.
    /// </summary>
    private static bool Payroll(GreenhouseCrew crew, long now)
    {
        if (!peopleInitialized) return false;
        if (!crew.IsEmployed) return true;
        if (crew.Dismissing)
        {
            crew.CommitPayroll(now, false);
            return true;
        }
        long amount = crew.QuotePayroll(now);
        PlayerInventory inventory = Singleton<PlayerManager>.Instance
            .LocalPlayer.Inventory;
        // The int.MaxValue check keeps the (int) cast below in range. Example: a quote of
        // 3,000,000,000 fails here whatever the balance.
        if (amount > inventory.Money || amount > int.MaxValue)
        {
            crew.CommitPayroll(now, false);
            crew.ReleaseShipment();
            crew.Status = "Insufficient funds";
            if (crew.Job.Phase is not HaulPhase.Return and not HaulPhase.Faulted)
                BeginReturn(crew, "Insufficient funds · returning cargo");
            return false;
        }
        // A zero amount skips the receipt but still commits payroll as paid.
        if (amount > 0)
        {
            StaffReceipt receipt = new();
            receipt.Init(PersonFor(crew));
            receipt.Amount = -(int)amount;
            inventory.ChangeMoneyWithReceipt(ref receipt, true);
        }
        crew.CommitPayroll(now, true);
        return true;
    }
    /// <summary>
    /// Does nothing for a crew that is already faulted. inventoryUnchanged decides membership in
    /// workerOnlyFailures, which Dismiss and PersistenceState read. The phase is set before cleanup
    /// is attempted, so a cleanup exception is merged into the reported error rather than thrown.
    /// Retiring the person is queued through CleanupRetries.
    /// </summary>
    internal static void Fault(GreenhouseCrew crew, Exception error,
        bool inventoryUnchanged = false)
    {
        if (crew.Job.Phase == HaulPhase.Faulted) return;
        if (inventoryUnchanged)
            workerOnlyFailures.Add(crew.Key);
        else
            workerOnlyFailures.Remove(crew.Key);
        crew.Job.Phase = HaulPhase.Faulted;
        crew.ReleaseShipment();
        crew.Job.RouteIssued = false;
        crew.Status = "Work stopped · " + error.Message;
        try
        {
            Ai.AgentGhost faultedWorker = Worker(crew);
            if (faultedWorker != null)
            {
                ReleaseGarden(faultedWorker);
                HaulPresentation.Cancel(faultedWorker);
            }
        }
        catch (Exception cleanup)
        {
            error = new AggregateException(
                "Hauler work and command cleanup failed.", error, cleanup);
        }
        Ai.Person failedPerson = people.GetValueOrDefault(crew.Employee);
        if (failedPerson != null)
        {
            CleanupWork cleanup = new();
            cleanup.Add("Faulted worker retirement",
                () => HaulSpawn.Retire(failedPerson));
            CleanupRetries.Submit(cleanup);
        }
        ModFaults.Report("Greenhouse worker", error);
    }
    /// <summary>
    /// Matches the agent's person pointer against people this runtime created; the Count check
    /// skips the lookup when there are none.
    /// </summary>
    internal static bool IsOwned(Ai.AgentGhost agent) =>
        ownedPointers.Count != 0 &&
        ownedPointers.Contains(HaulerIdentity.PersonPointer(agent));
    /// <summary>
    /// Returns at once while StorageError is set. A registration failure sets StorageError,
    /// releases all people and reports the fault.
    /// </summary>
    private static void TryRegister(Ai.PersonDataManager manager)
    {
        if (StorageError != null) return;
        try { Register(manager); }
        catch (Exception exception)
        {
            StorageError = "Hauler registration stopped: " + exception.Message;
            ReleasePeople();
            ModFaults.Report("Hauler registration", exception);
        }
    }
    /// <summary>
    /// Both fields at -1 mean no tick has been processed, so the next ClockCommitted starts its
    /// interval at the current time.
    /// </summary>
    internal static void ResetWorkerClock()
    {
        processedClock = -1;
        clockGeneration = -1;
    }
    /// <summary>
    /// Processes each distinct clock value once. The interval starts at the last processed time, or
    /// at now after a reset or a generation change. If the clock moves backwards, processedClock is
    /// updated but no crew work runs. Example: with 100 processed and now 160, crews advance from
    /// 100, and a second call at 160 returns early.
    /// </summary>
    internal static void ClockCommitted()
    {
        if (!Ready || advancingWorkers || StorageError != null ||
            Document.Greenhouses.Count == 0) return;
        long now = Now;
        if (clockGeneration != Generation)
        {
            clockGeneration = Generation;
            processedClock = -1;
        }
        if (processedClock == now) return;
        long start = processedClock < 0 ? now : processedClock;
        processedClock = now;
        if (now < start) return;
        // advancingWorkers blocks re-entrant ticks during the advance, and finally clears it even
        // when an exception escapes.
        advancingWorkers = true;
        try
        {
            // Gardeners come first, then the other roles, each group ordered by key. ToArray
            // snapshots the crews so changes to Greenhouses during the loop do not break
            // enumeration.
            foreach (GreenhouseCrew crew in Document.Greenhouses.Values
                .OrderBy(c => c.Role == WorkerRole.Gardener ? 0 : 1)
                .ThenBy(c => c.Key, StringComparer.Ordinal).ToArray())
                if (HaulCrewSafety.Maintain(crew,
                    inventories.ContainsKey(crew.Key)))
                try
                {
                    // Each crew runs day metrics, inventory decay and payroll, and advances only
                    // while employed. An exception faults only this crew, and the loop continues
                    // with the next.
                    crew.Metrics.BeginDay(now);
                    Inventory(crew).Decay(crew, now);
                    Payroll(crew, now);
                    if (crew.IsEmployed) AdvanceCrew(crew, start);
                }
                catch (Exception exception)
                {
                    Fault(crew, exception);
                }
        }
        finally { advancingWorkers = false; }
    }
    /// <summary>
    /// Returns true, leaving the command untouched, when the agent is not a bound worker running a
    /// haul action or has no spot command. A spot command whose target spot is loaded is kept.
    /// Otherwise the command is cleared, route and interaction flags and RetryAfter are reset, and
    /// true is still returned. False is returned only for a faulted crew, or when this check
    /// throws.
    /// </summary>
    internal static bool ValidateLoadedCommand(Ai.Agent view)
    {
        if (!HasWorkerBindings) return true;
        Ai.AgentGhost worker = view.MyGhost;
        if (worker == null || !TryCrew(worker, out GreenhouseCrew crew) ||
            !HaulCommands.IsAction(worker))
            return true;
        if (crew.Job.Phase == HaulPhase.Faulted) return false;
        Ai.SpotCommand spotCommand =
            worker.CharacterCommand?.TryCast<Ai.SpotCommand>();
        if (spotCommand == null) return true;
        try
        {
            bool loaded = spotCommand.TryGetGhost(out Ghost ghost) &&
                HasLoadedSpot(ghost, spotCommand.spotReference);
            if (loaded) return true;
            HaulCommands.Assign(worker, worker, null);
            crew.Job.RouteIssued = false;
            crew.Job.DirectRoute = false;
            crew.Job.WatchingRoute = false;
            crew.Job.InteractionActive = false;
            crew.Job.LoadingPresentation = false;
            crew.RetryAfter = 0;
            return true;
        }
        catch (Exception exception)
        {
            // Passing true marks the inventory as unchanged, so the crew stays dismissable through
            // the faulted path of Dismiss.
            Fault(crew, new WorkerEndpointException(
                "Worker interaction binding failed", exception), true);
            return false;
        }
    }
}
