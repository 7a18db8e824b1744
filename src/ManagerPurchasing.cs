using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Nivalis;
using Nivalis.CraftingSystem;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using Nivalis.Player;
using NivalisUnofficialPatch.Core;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;


namespace NivalisUnofficialPatch;

internal static class ManagerPolicies
{
    internal static string StorageError;

    private static ManagerPolicyDocument document = new();
    private static ManagerPolicyDocument staged;
    private static string loadingSlot;
    private static string loadingRevision;
    private static System.Exception loadingError;
    private static bool loadTeardown;

    internal static SharedBudgetPolicy Shared { get { return document.Shared.Copy(); } }
    internal static ManagerBudgetAccount Account { get; private set; } = new(document.Ledger);
    internal static readonly Dictionary<string, RestockReport> Reports = new();
    internal static long Revision { get; private set; }
    internal static bool LoadAllowed
    { get { return loadingSlot is null && Account.Active == 0 && ManagerRecipeLease.Outstanding == 0; } }

    internal static void Validate(string saveName)
    { ManagerPolicyStore.Load(Native(saveName), PathFor(saveName)); }

    internal static bool PaidSafe
    { get { return StorageError is null && loadingSlot is null && !Account.Ledger.Faulted; } }

    internal static ManagerPolicy Get(Venue venue)
    {
        return document.Venues.TryGetValue(venue.Guid, out ManagerPolicy policy)
            ? policy.Copy()
            : new ManagerPolicy();
    }

    internal static void Apply(Venue venue, ManagerPolicy policy, SharedBudgetPolicy shared)
    {
        if (!venue.PlayerOwned)
        { throw new System.InvalidOperationException("Manager policies require a player-owned venue."); }
        if (!document.Venues.ContainsKey(venue.Guid) && document.Venues.Count >= 512)
        { throw new System.InvalidOperationException("Manager policy venue limit reached."); }

        policy.Validate();
        shared.Validate();
        document.Venues[venue.Guid] = policy.Copy();
        document.Shared = shared.Copy();
        ++Revision;
    }

    internal static void Changed()
    { ++Revision; }

    internal static void AdvanceDay()
    {
        var previous = Account.Ledger.Day;
        Account.BeginDay(TimeOfDayManager.GameplayGameDay);
        if (previous != Account.Ledger.Day)
        { ++Revision; }
    }

    internal static void Reset()
    {
        document = new ManagerPolicyDocument();
        Account = new ManagerBudgetAccount(document.Ledger);
        Reports.Clear();
        StorageError = loadingRevision = loadingSlot = null; loadingError = null;
        staged = null; loadTeardown = false;
        ManagerSharedBudget.Reset();
        ManagerMenu.Clear();
        ++Revision;
    }

    private static string PathFor(string saveName)
    {
        if (string.IsNullOrWhiteSpace(saveName) || Path.GetFileName(saveName) != saveName)
        { throw new InvalidDataException("Manager policies need a native save slot name."); }
        var digest = System.Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(saveName)));
        return Path.Combine(Paths.ConfigPath, "NivalisUnofficialPatch",
            "ManagerPolicies", digest + ".json");
    }
    private static string Native(string saveName)
    {
        return Path.Combine(Application.persistentDataPath,
            Path.GetFileNameWithoutExtension(saveName) + ".sav");
    }

    private static void Fault(string message, System.Exception error)
    {
        StorageError = message;
        ++Revision;
        Plugin.ModLog.LogError(
            $"{message} {error}");
    }

    [HarmonyPatch(typeof(SerializationManager), nameof(SerializationManager.Save))]
    private static class Save
    {
        private static bool Prefix(string saveName, ref bool __result,
            out SaveCapture __state)
        {
            __state = null;
            if (Account.Active != 0 || ManagerRecipeLease.Outstanding != 0
                || loadingSlot is not null || PurchasingOperation.Active)
            {
                __result = false;
                Plugin.ModLog.LogError(
                    "Game save refused while manager purchasing or restoration is unfinished.");
                return false;
            }
            try
            {
                AdvanceDay();
                if (StorageError is not null)
                { throw new InvalidDataException(
                    "Manager accounting is unresolved; its previous companion must be recovered."); }
                var snapshot = ManagerPolicyDocument.Parse(document.Serialize());
                var path = PathFor(saveName);
                var native = Native(saveName);
                var before = File.Exists(path + ".required")
                    ? File.ReadAllText(path + ".required") : null;
                var nativeBefore = File.Exists(native) ? ManagerPolicyStore.Hash(native) : null;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                __state = new SaveCapture {
                    Snapshot = snapshot, Path = path, Native = native,
                    Revision = Revision, RequirementBefore = before,
                    NativeBefore = nativeBefore };
                File.WriteAllText(path + ".required", "pending");
            }
            catch (System.Exception error)
            {
                __result = false;
                Fault("Game save refused: manager accounting could not be prepared safely. Restore the matching companion or fix its storage before saving.", error);
                return false;
            }
            return true;
        }

        private static void Postfix(string saveName, bool __result, SaveCapture __state)
        {
            if (!__result)
            {
                try { __state?.RollbackRequirement(); }
                catch (System.Exception error)
                { Fault("Could not restore the manager companion requirement after failed save.", error); }
                return;
            }
            try
            {
                if (__state is null)
                { throw new InvalidDataException(
                    "Manager accounting is unresolved; its previous companion was preserved."); }
                __state.Finished = true;
                if (Revision != __state.Revision)
                { throw new InvalidDataException(
                    "Manager accounting changed during native saving."); }
                ManagerPolicyStore.Save(__state.Native, __state.Path, __state.Snapshot);
                document.Version = 2; document.Revision = __state.Snapshot.Revision;
                ++Revision;
            }
            catch (System.Exception error)
            {
                Fault("Game saved, but manager accounting could not be saved. Restore the matching save/companion pair before continuing paid manager purchases.", error);
            }
        }

        private static void Finalizer(SaveCapture __state, System.Exception __exception)
        {
            if (__exception is null) { return; }
            try { __state?.RollbackRequirement(); }
            catch (System.Exception error)
            { Fault("Manager requirement cleanup after native save error failed.", error); }
        }
    }

    private sealed class SaveCapture
    {
        internal ManagerPolicyDocument Snapshot;
        internal string Path = "";
        internal string Native = "";
        internal string RequirementBefore;
        internal string NativeBefore;
        internal long Revision;
        internal bool Finished;

        internal void RollbackRequirement()
        {
            if (Finished) { return; }
            Finished = true;
            if ((File.Exists(Native) ? ManagerPolicyStore.Hash(Native) : null) != NativeBefore)
            { return; }
            if (RequirementBefore is null)
            { File.Delete(Path + ".required"); }
            else
            { File.WriteAllText(Path + ".required", RequirementBefore); }
        }
    }

    [HarmonyPatch(typeof(SerializationManager), nameof(SerializationManager.Load))]
    private static class Load
    {
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(string saveName, bool __runOriginal, out bool __state)
        {
            __state = false;
            if (!__runOriginal) { return true; }
            if (loadingSlot is not null || Account.Active != 0)
            {
                LoadAdmission.Reject();
                Plugin.ModLog.LogError(
                    "Load refused while manager accounting is in use; current session retained.");
                return false;
            }
            __state = true;
            loadingSlot = saveName; loadingError = null; loadTeardown = false;
            try
            {
                staged = ManagerPolicyStore.Load(Native(saveName), PathFor(saveName));
                loadingRevision = ManagerPolicyStore.Hash(Native(saveName));
            }
            catch (System.Exception error) { loadingError = error; }
            return true;
        }

        private static void Finalizer(bool __state, bool __runOriginal,
            System.Exception __exception)
        {
            if (!__state) { return; }
            if (!__runOriginal || __exception is not null)
            {
                staged = null; loadingRevision = null; loadingSlot = null;
                loadingError = null;
                if (__exception is not null)
                {
                    if (loadTeardown)
                    { Fault("Native load failed after world teardown; manager purchases suspended. Matching companion retained.", __exception); }
                    else
                    { ModFaults.Report("Native load failed; previous manager accounting retained", __exception); }
                }
                loadTeardown = false;
            }
            else { Commit(); }
        }

        // The native load finished: the staged companion becomes this session's accounting.
        private static void Commit()
        {
            var error = loadingError;
            try
            {
                if (error is null && ManagerPolicyStore.Hash(Native(loadingSlot)) != loadingRevision)
                { error = new InvalidDataException("Native save changed while manager policies were loading."); }
            }
            catch (System.Exception hashError) { error = hashError; }
            document = error is null ? staged ?? new() : new();
            Account = new(document.Ledger);
            Reports.Clear(); ManagerSharedBudget.Reset();
            StorageError = null; staged = null; loadingRevision = null; loadingSlot = null;
            loadingError = null; loadTeardown = false;
            ++Revision;
            if (error is not null)
            { Fault("Manager policies could not be loaded; paid manager purchases suspended. Restore the matching save/companion pair.", error); }
        }
    }

    [HarmonyPatch(typeof(GameSceneManager), nameof(GameSceneManager.UnloadGameplay))]
    private static class LoadingWorldTeardown
    {
        private static void Prefix()
        {
            if (loadingSlot is not null) { loadTeardown = true; }
        }
    }

    [HarmonyPatch(typeof(GameSceneManager), nameof(GameSceneManager.StartGame))]
    private static class NewSession
    {
        private static void Prefix()
        { if (loadingSlot is null) { Reset(); } }
    }
}

internal sealed class RestockReport
{
    internal long Time;
    internal int Budget;
    internal int Reserve;
    internal int Spent;
    internal int Units;
    internal bool Failed;
    internal readonly List<string> Lines = new();
    internal string Summary
    {
        get
        {
            return $"{(Failed ? "Recorded spend" : "Spent")} {Spent / 100m:0.00} / {Budget / 100m:0.00} LIM · {Units} recorded ingredient units";
        }
    }
}

internal static class ManagerPurchasingCompatibility
{
    internal const string FarmId = "zenribex.nivalis.farmsupply";
    private static readonly ConfigDefinition supplyEnabled = new("Supply", "Enabled");
    private static bool warned;

    internal static string Reason
    {
        get
        {
            if (!IL2CPPChainloader.Instance.Plugins.TryGetValue(FarmId, out var info))
            { return null; }
            var enabled = true;
            if (info.Instance is BepInEx.Unity.IL2CPP.BasePlugin farm
                && farm.Config.ContainsKey(supplyEnabled)
                && farm.Config[supplyEnabled].BoxedValue is bool value)
            { enabled = value; }
            return enabled
                ? "Manager purchasing paused: Farm First Manager Supply is enabled. Turn off its Supply option to use Unofficial Patch purchasing and shared budgets."
                : null;
        }
    }

    internal static bool Enabled
    { get { return PurchasingOperation.Current?.Purchasing ?? Evaluate(); } }

    internal static bool Evaluate()
    {
        if (!Plugin.Purchasing) { return false; }
        var reason = Reason;
        if (reason is not null && !warned)
        { warned = true; Plugin.ModLog.LogWarning(reason); }
        if (reason is null) { warned = false; }
        return reason is null;
    }
}

internal sealed class ManagerRecipeLease
{
    private static readonly Dictionary<nint, ManagerRecipeLease> owned = new();
    private readonly VenueAreaGhost venue;
    private readonly Il2CppSystem.Collections.Generic.List<IRecipe> original;
    private readonly Il2CppSystem.Collections.Generic.List<IRecipe> written;
    private readonly System.Action reconcile;
    private bool finished, queued, fieldRestored;

    internal static int Outstanding { get { return owned.Count; } }

    internal ManagerRecipeLease(VenueAreaGhost venue,
        Il2CppSystem.Collections.Generic.List<IRecipe> replacement, System.Action reconcile = null)
    {
        if (owned.ContainsKey(venue.Pointer))
        { throw new System.InvalidOperationException(
            "Previous manager recipe restoration is unresolved for this venue."); }
        if (owned.Count >= 256 || !CleanupRetries.CanCreate)
        { throw new System.InvalidOperationException(
            "Manager recipe cleanup capacity reached; no new purchase scope was started."); }
        this.venue = venue; original = venue._lowStockRecipes;
        written = replacement; this.reconcile = reconcile; owned.Add(venue.Pointer, this);
    }

    internal void Apply()
    { venue._lowStockRecipes = written; }

    internal bool Close()
    {
        if (finished) { return true; }
        if (queued) { return false; }
        try { Restore(); return true; }
        catch (System.Exception error)
        {
            var work = new CleanupWork();
            work.Add("Manager recipe-list restoration", Restore);
            queued = true; CleanupRetries.Retry(work);
            ModFaults.Report("Manager recipe-list restoration", error);
            return false;
        }
    }

    private void Restore()
    {
        if (!fieldRestored)
        {
            if (venue._lowStockRecipes?.Pointer == written.Pointer)
            { venue._lowStockRecipes = original; }
            fieldRestored = true;
        }
        reconcile?.Invoke(); owned.Remove(venue.Pointer); finished = true;
    }
}

internal static class ManagerRestocking
{
    internal static Dictionary<nint, long> Incoming(VenueAreaGhost venue,
        SupplyOwnership ownership = null, Dictionary<nint, nint> identities = null)
    {
        var result = new Dictionary<nint, long>();
        ownership ??= new();
        var handle = venue.TaskQueue.GetAllTasks<StaffTaskQueue.DeliverIngredientsTask>(out var tasks);
        try
        {
            foreach (var task in tasks)
            {
                if (task.Items is null) { continue; }
                foreach (var pair in task.Items)
                {
                    if (pair.Value is null) { continue; }
                    for (var index = 0; index < pair.Value.Count; ++index)
                    {
                        if (!ownership.Incoming(pair.Value[index].Pointer)) { continue; }
                        result.TryGetValue(pair.Key.Pointer, out var count);
                        result[pair.Key.Pointer] = count + 1;
                        identities?.Add(pair.Value[index].Pointer, pair.Key.Pointer);
                    }
                }
            }
        }
        finally { handle.Dispose(); }
        return result;
    }

    internal static Dictionary<nint, int> ReadSales(VenueAreaGhost venue)
    { return ReadHistory(venue).Sales; }

    internal static SalesHistory ReadHistory(VenueAreaGhost venue)
    {
        var result = new Dictionary<nint, int>();
        var receipts = venue.Receipts.ReceiptsLookup.GetReceiptsOfType<RestaurantReceipt>();
        var count = receipts.Cast<Il2CppSystem.Collections.Generic.IReadOnlyCollection<RestaurantReceipt>>().Count;
        if (count > 4096) { return new SalesHistory(result, 0, 0, false); }
        long recent = 0, earlier = 0;
        var now = TimeOfDayManager.TotalGameSeconds;
        for (var index = 0; index < count; ++index)
        {
            var receipt = receipts[index];
            if (receipt is null) { continue; }
            long time = receipt.Time.TotalGameSeconds;
            if (receipt.Amount >= 0)
            {
                ManagerDemand.CountSale(now, time, receipt.Count, ref recent, ref earlier);
            }
            if (RecentSales.IsCurrent(now, time, receipt.Count, receipt.Amount) && receipt.Meal != null)
            {
                var meal = receipt.Meal;
                result[meal.Pointer] = RecentSales.Add(
                    System.Collections.Generic.CollectionExtensions.GetValueOrDefault(
                        result, meal.Pointer), receipt.Count);
            }
        }
        return new SalesHistory(result, recent, earlier, true);
    }

    internal sealed record SalesHistory(Dictionary<nint, int> Sales, long Recent, long Earlier,
        bool Available);
}

internal static class ManagerSharedBudget
{
    private static readonly Dictionary<string, long> blocked = new();
    internal static void Reset() { blocked.Clear(); }
    internal static void Attempt(string venue) { blocked.Remove(venue); }
    internal static bool Blocked(string venue)
    { return blocked.TryGetValue(venue, out var until) && TimeOfDayManager.TotalGameSeconds < until; }
    internal static void Unavailable(string venue)
    {
        if (!blocked.ContainsKey(venue) && blocked.Count >= 512)
        { throw new System.InvalidOperationException("Blocked manager venue limit reached."); }
        blocked[venue] = checked(TimeOfDayManager.TotalGameSeconds + 3600);
    }
}
