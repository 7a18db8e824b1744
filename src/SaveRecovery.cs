/*
 * Recovers a prepared save into a new slot and publishes it through the game's own save path. Each
 * prepared folder under the recovery root holds a request and a journal, and the journal's State
 * moves through Prepared, Loading, Publishing, Complete and Claiming, or ends at Failed. Begin
 * copies the captured save and companions into fresh files and starts a native load. During that
 * load, Harmony patches drop retired people and their ghosts and remap table prefabs. Tick waits
 * for gameplay to finish initializing, checks the result, then saves it and writes a per-slot
 * receipt that ValidateLoad checks on later loads. SaveGuard refuses every other native save while
 * a recovery is active.
 */
using System.Text.Json.Nodes;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using NivalisRecovery;
using UnityEngine;
using Application = UnityEngine.Application;
using Directory = System.IO.Directory;
using File = System.IO.File;
using FileMode = System.IO.FileMode;
using FileStream = System.IO.FileStream;
using IOException = System.IO.IOException;
using InvalidDataException = System.IO.InvalidDataException;
using Path = System.IO.Path;
using Stream = System.IO.Stream;
using JsonDocument = System.Text.Json.JsonDocument;

namespace NivalisUnofficialPatch;

internal static class SaveRecovery
{
    /// <summary>
    /// retiredGhosts holds the ghost ids of people removed during the load, and the Ghosts patch
    /// skips those records. tables holds remapped table records keyed by guid, which Tick checks
    /// once gameplay is up.
    /// </summary>
    private static readonly HashSet<string> retiredGhosts = new(); private static readonly Dictionary<string,SavedObject> tables = new();
    /// <summary>
    /// mappings comes from the table adapter's Begin and maps retired prefab ids to replacement
    /// ids.
    /// </summary>
    private static Dictionary<string,string> mappings = new(); private static readonly List<RecoveryLease> leases=new();
    /// <summary>
    /// endTables is kept until the tables are checked, so a non-null value means the adapter has
    /// not been told to end. publishing lets SaveGuard pass the recovery's own save, and
    /// readyToPublish gates Tick's one publication attempt after Load.
    /// </summary>
    private static RecoveryGeneration? active; private static string? folder; private static MethodInfo? endTables; private static bool publishing, readyToPublish;
    private static string? publicationSlot;
    private static RecoveryGeneration? stagedReceipt;
    /// <summary>
    /// The receipt file is named by the hex SHA-256 of the slot name's UTF-8 bytes, so any slot
    /// string maps to a fixed, file-safe name.
    /// </summary>
    private static string Root => Path.Combine(Paths.ConfigPath,"NivalisUnofficialPatch","Recovery"); private static string Receipt(string slot) => Path.Combine(Root,"slots",Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(slot)))+".json");
    /// <summary>
    /// Unloading is allowed only with no active generation, no pending table End call, and every
    /// lease complete.
    /// </summary>
    internal static bool CanUnload => active==null && endTables==null && leases.All(l=>l.Complete);
    /// <summary>
    /// Lists at most 64 recovery folders. A folder is offered only when its journal, or its request
    /// if no journal exists yet, is still Prepared.
    /// </summary>
    internal static IEnumerable<(string Title,Action Run)> Actions()
    {
        if (Directory.Exists(Root)) foreach(var dir in Directory.EnumerateDirectories(Root).Take(64))
        {
            var requestPath=Path.Combine(dir,"request.json"); if(!File.Exists(requestPath)) continue;
            var request=RecoveryFiles.Read(requestPath);
            var journalPath=Path.Combine(dir,"journal.json");
            var state=File.Exists(journalPath)?RecoveryFiles.Read(journalPath).State:request.State;
            if(state=="Prepared") yield return ("Recover prepared save: "+request.SourceSlot,()=>Begin(dir));
        }
        // The claim action appears only after publication has completed and at least one goods
        // entry still has a positive count.
        if (active?.State=="Complete" && active.Goods.Values.Any(v=>v.Count>0)) yield return ("Recovered goods — collect what fits and save",Claim);
    }
    /// <summary>
    /// Gate run before a native load, with slot null meaning Continue. It throws to block the load
    /// and leaves any validated receipt in stagedReceipt.
    /// </summary>
    internal static void ValidateLoad(string? slot)
    {
        // While a recovery is unfinished, the only load allowed is the Loading generation's own
        // target slot, which Begin's native Load needs.
        if (active!=null && active.State!="Complete" && (active.State!="Loading" || slot!=active.TargetSlot))
            throw new InvalidOperationException("Recovery is incomplete. Restart and preserve its journal before loading another timeline.");
        stagedReceipt=null;
        if (!Directory.Exists(Root)) return;
        // Continue picks no slot explicitly, so it is refused if any journal is mid-recovery or
        // failed.
        if(slot==null)
        {
            foreach(var candidateDir in Directory.EnumerateDirectories(Root).Take(64))
            {
                var journalPath=Path.Combine(candidateDir,"journal.json");
                if(File.Exists(journalPath) && RecoveryFiles.Read(journalPath).State is "Loading" or "Publishing" or "Claiming" or "Failed") throw new InvalidOperationException("Select an explicit verified save; Continue is unavailable while recovery is incomplete.");
            }
            return;
        }
        var receiptPath=Receipt(slot);
        if(File.Exists(receiptPath))
        {
            var receipt=RecoveryFiles.Read(receiptPath);
            // A receipt proves the slot only if it is Complete, names this slot, and its
            // OutputHash matches the save now on disk. A save edited since publication is
            // rejected.
            if(receipt.State!="Complete" || receipt.PublishedSlot!=slot || RecoveryFiles.Hash(Path.Combine(Application.persistentDataPath,slot+".sav"))!=receipt.OutputHash) throw new InvalidDataException("Recovery inventory receipt does not match this native save.");
            RecoveryFiles.ValidateCapture(Path.Combine(Root,receipt.Id),receipt,true);
            stagedReceipt=receipt;
        }
        // Journals are checked only when no receipt was accepted, because a validated receipt
        // already covers this slot.
        foreach(var candidateDir in Directory.EnumerateDirectories(Root).Take(64))
        {
            var journalPath=Path.Combine(candidateDir,"journal.json");
            if(!File.Exists(journalPath)) continue;
            var journal=RecoveryFiles.Read(journalPath);
            if(slot!=journal.TargetSlot || stagedReceipt!=null) continue;
            // Lets Begin's own Load of the active target through; any other journal aimed at this
            // slot must be Complete with a matching hash.
            if(active?.Id==journal.Id && journal.State=="Loading") return;
            if(journal.State is not "Complete") throw new InvalidDataException("This recovery destination is incomplete: "+journal.State);
            if(RecoveryFiles.Hash(Path.Combine(Application.persistentDataPath,slot+".sav"))!=journal.OutputHash) throw new InvalidDataException("Recovered save and receipt do not match.");
        }
    }
    /// <summary>
    /// Must run from the main menu. Preconditions, including the companion adapters and the table
    /// adapter, are checked before any shared state is set, so a refusal leaves nothing active.
    /// </summary>
    private static void Begin(string folder)
    {
        if (active!=null || GameSceneManager.InstanceExist() && GameSceneManager.Instance.IsGameplayInitialized) throw new InvalidOperationException("Start prepared recovery from main-menu Settings, before entering gameplay.");
        var request=RecoveryFiles.Read(Path.Combine(folder,"request.json"));
        var journal=Path.Combine(folder,"journal.json"); if(File.Exists(journal) && RecoveryFiles.Read(journal).State!="Prepared") throw new InvalidOperationException("Recovery was already started. Its journal must be recovered explicitly.");
        RecoveryFiles.ValidateCapture(folder,request,false);
        if(request.Companions.Values.Contains("city"))
        {
            // City Life support is reached by reflection, and recovery proceeds only if its
            // CanMigrate exists, returns bool, and returns true.
            var cityLifeIntegration=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a=>a.GetName().Name=="NivalisCityLife")?.GetType("NivalisCityLife.SaveIntegrationV1");
            var canMigrate=cityLifeIntegration?.GetMethod("CanMigrate",BindingFlags.Public|BindingFlags.Static);
            if(canMigrate?.ReturnType!=typeof(bool) || !(bool)canMigrate.Invoke(null,null)) throw new NotSupportedException("City Life's compatible save-companion adapter must be initialized before recovery.");
        }
        if(request.Companions.Values.Contains("manager") && !ManagerPolicies.LoadAllowed) throw new InvalidOperationException("Manager companion owner has unresolved state.");
        var type=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a=>a.GetName().Name=="NivalisFurnishings")?.GetType("NivalisFurnishings.RecoveryTablesV1");
        if (type==null) throw new NotSupportedException("Install a compatible Object Framework with the table-recovery adapter first.");
        var begin=type.GetMethod("Begin",BindingFlags.Public|BindingFlags.Static); endTables=type.GetMethod("End",BindingFlags.Public|BindingFlags.Static) ?? throw new MissingMethodException("Table recovery cleanup contract unavailable.");
        // From here on, any exception goes through Fail, so the journal records the failure.
        active=request; SaveRecovery.folder=folder; retiredGhosts.Clear(); tables.Clear();
        try
        {
            mappings=(Dictionary<string,string>)begin.Invoke(null,null)!;
            var destination=Path.Combine(Application.persistentDataPath,request.TargetSlot+".sav"); if(File.Exists(destination)) throw new IOException("Recovery destination already exists; it was not overwritten.");
            // The journal is written as Loading before the destination is created, so an
            // interrupted run is never mistaken for Prepared.
            request.State="Loading"; RecoveryFiles.Write(Path.Combine(folder,"journal.json"),request);
            // CreateNew throws if the file appeared after the check above, so an existing save is
            // never overwritten.
            using(var output=new FileStream(destination,FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None))
            {
                // Ownership is recorded only once CreateNew has succeeded and before copying. A
                // partial file is therefore always known to belong to this recovery, and a
                // pre-existing one never is.
                request.DestinationOwned=true; RecoveryFiles.Write(Path.Combine(folder,"journal.json"),request);
                using(var input=System.IO.File.OpenRead(Path.Combine(folder,"source.sav"))) { input.CopyTo(output); output.Flush(true); }
            }
            // Hauling companions are not copied. Each other companion gets the same create-new,
            // record-ownership-then-copy sequence as the native save.
            foreach(var pair in request.Companions.Where(p=>p.Value!="hauling"))
            {
                var target=RecoveryFiles.Under(Paths.ConfigPath,RecoveryFiles.TargetCompanion(request,pair.Key)); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if(File.Exists(target)) throw new IOException("Recovery companion destination already exists.");
                using(var output=new FileStream(target,FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None)) { request.OwnedCopies.Add("config/"+RecoveryFiles.TargetCompanion(request,pair.Key)); RecoveryFiles.Write(Path.Combine(folder,"journal.json"),request);
                    using(var input=File.OpenRead(RecoveryFiles.Under(folder,"source/"+pair.Key))) { input.CopyTo(output); output.Flush(true); } }
                // When the captured companion has a .required marker, a matching marker holding
                // the request's NativeHash text is written beside the target copy.
                if(File.Exists(RecoveryFiles.Under(folder,"source/"+pair.Key)+".required")) using(var output=new FileStream(target+".required",FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None)) { request.OwnedCopies.Add("config/"+RecoveryFiles.TargetCompanion(request,pair.Key)+".required"); RecoveryFiles.Write(Path.Combine(folder,"journal.json"),request); var marker=Encoding.UTF8.GetBytes(request.NativeHash); output.Write(marker,0,marker.Length); output.Flush(true); }
            }
            // The native load triggers the People, Ghosts and Objects patches below. Publication
            // waits for Tick.
            SerializationManager.Instance.Load(request.TargetSlot); readyToPublish=true;
        }
        catch(Exception error) { Fail(error); throw; }
    }
    /// <summary>
    /// Marks the generation Failed and keeps its first error text. Cleanup and journal-write errors
    /// are collected with the original and reported together, and nothing is rethrown here.
    /// </summary>
    private static void Fail(Exception error)
    {
        readyToPublish=false; var all=new List<Exception>{error};
        if(active!=null && folder!=null)
        {
            // FailureOccurrences counts every call, while FirstFailure keeps only the earliest
            // error text.
            active.FailureOccurrences++; if(active.FirstFailure.Length==0) active.FirstFailure=error.ToString();
            active.State="Failed";
            try { RecoveryWriteSet.Observe(Application.persistentDataPath,Paths.ConfigPath,folder,false); } catch(Exception cleanupError) { all.Add(cleanupError); active.CleanupFailures.Add(cleanupError.ToString()); }
            try { RecoveryFiles.Write(Path.Combine(folder,"journal.json"),active); } catch(Exception write) { all.Add(write); active.CleanupFailures.Add(write.ToString()); }
        }
        ModFaults.Report("Save recovery incomplete; destination quarantined, originals retained",all.Count==1?error:new AggregateException(all));
    }
    /// <summary>
    /// Leases are ticked on every call. The rest runs once: readyToPublish is cleared before any
    /// work, so a failure is not retried on later ticks.
    /// </summary>
    internal static void Tick(RuntimePerformancePump owner) { foreach(var lease in leases) lease.Tick(Time.realtimeSinceStartupAsDouble,e=>ModFaults.Report("Recovery override cleanup",e));
        if(!readyToPublish || active?.State!="Loading" || SerializationManager.Instance.IsInitializing || !GameSceneManager.Instance.IsGameplayInitialized) return; readyToPublish=false;
        try
        {
            // A retired ghost was never loaded, so any reservation still naming it is cleared and
            // read back to confirm it stuck.
            foreach(var ghost in GhostManager.Instance.Ghosts) if(ghost.TryCast<IAgentReservable>() is {} reservable && retiredGhosts.Contains(reservable.ReservedBy.ReferencedId))
            {
                reservable.ReservedBy=GhostReference<Ghost>.Null;
                if(!reservable.ReservedBy.IsNull) throw new InvalidDataException("Retired reservation did not clear: "+ghost.Id);
            }
            foreach(var pair in tables)
            {
                var table=GhostManager.Instance.GetGhostByViewId(pair.Key)?.TryCast<TableGhost>();
                // Each remapped table is checked against its load-time facts and the live ghost it
                // produced, including its parent id and the retired set.
                RecoveryRecordRules.Table(pair.Key,pair.Value.isRuntimeInstantiated,pair.Value.FindValue(0)?.TryCast<SavedTransform>()!=null,table!=null,table?.Parent.ReferencedId,retiredGhosts);
            }
            // End is called only after every table check has passed. endTables is cleared so
            // CanUnload can become true.
            endTables!.Invoke(null,null); endTables=null; Publish();
            foreach(var lease in leases) lease.Request(Time.realtimeSinceStartupAsDouble,e=>ModFaults.Report("Recovery override cleanup",e));
            Plugin.ModLog.LogInfo("Recovered native save and companions published: "+active!.TargetSlot+". Use Recovered goods to collect remaining items.");
        }
        catch(Exception error) { Fail(error); }
    }
    /// <summary>
    /// GetProperty throws if State is missing, and parsing throws on malformed JSON. Those errors
    /// reach the caller's Fail handling.
    /// </summary>
    private static bool HasPendingWrite(string folder)
    {
        var path=Path.Combine(folder,"pending","write-set.json");
        if(!File.Exists(path)) return false;
        using var document=JsonDocument.Parse(File.ReadAllText(path));
        return document.RootElement.GetProperty("State").GetString()=="Pending";
    }
    private static void Publish()
    {
        if(active==null || folder==null) throw new InvalidOperationException("No active recovery generation.");
        // The first publication uses TargetSlot. After FinishSave sets PublishedSlot, later calls
        // such as those from Claim reuse that slot.
        var requestedSlot=active.PublishedSlot.Length==0?active.TargetSlot:active.PublishedSlot;
        // An existing pending write set is reused rather than recaptured, so a retried publication
        // keeps its original capture.
        if(!File.Exists(Path.Combine(folder,"pending","write-set.json")) || !HasPendingWrite(folder))
            RecoveryWriteSet.Capture(Application.persistentDataPath,Paths.ConfigPath,folder,active,requestedSlot);
        active.State="Publishing"; RecoveryFiles.Write(Path.Combine(folder,"journal.json"),active);
        // These flags let SaveGuard pass exactly this one save and are cleared in finally, even
        // when Save throws.
        publishing=true; publicationSlot=requestedSlot;
        try
        {
            if(!SerializationManager.Instance.Save(requestedSlot,false)) throw new IOException("Native recovery save failed.");
        }
        finally { publishing=false; publicationSlot=null; }
        FinishSave(requestedSlot);
    }
    /// <summary>
    /// Completes publication to slot. The hash of the native file just written becomes OutputHash,
    /// and every non-hauling companion must carry it as its Revision.
    /// </summary>
    private static void FinishSave(string slot)
    {
        if(active==null || folder==null) throw new InvalidOperationException("No recovery receipt owner.");
        var nativeDestination=Path.Combine(Application.persistentDataPath,slot+".sav"); active.OutputHash=RecoveryFiles.Hash(nativeDestination); active.PublishedSlot=slot;
        foreach(var pair in active.Companions.Where(p=>p.Value!="hauling"))
        {
            // TargetCompanion derives its path from TargetSlot, so TargetSlot is swapped to the
            // published slot just for this call and then restored.
            var oldTarget=active.TargetSlot; active.TargetSlot=slot; var relative=RecoveryFiles.TargetCompanion(active,pair.Key); active.TargetSlot=oldTarget;
            var persisted=JsonNode.Parse(File.ReadAllText(RecoveryFiles.Under(Paths.ConfigPath,relative)))?.AsObject();
            if(persisted==null) throw new InvalidDataException("Recovery companion is invalid.");
            if((string?)persisted["Revision"]!=active.OutputHash) throw new InvalidDataException("Required companion did not publish the recovered revision: "+pair.Key);
        }
        // The receipt is written before the journal, so a Complete journal always has its receipt
        // on disk.
        active.State="Complete"; RecoveryFiles.Write(Receipt(slot),active); RecoveryFiles.Write(Path.Combine(folder,"journal.json"),active);
        RecoveryWriteSet.Observe(Application.persistentDataPath,Paths.ConfigPath,folder,true);
    }
    /// <summary>
    /// Captures a write set for the published slot and hands RecoveryInventory the Publish and Fail
    /// callbacks. If no publication ran, Claiming is set back to Complete here.
    /// </summary>
    private static void Claim()
    {
        if(active?.State!="Complete") throw new InvalidOperationException("Recovery inventory is unavailable.");
        RecoveryWriteSet.Capture(Application.persistentDataPath,Paths.ConfigPath,folder,active,active.PublishedSlot);
        active.State="Claiming"; RecoveryFiles.Write(Path.Combine(folder,"journal.json"),active);
        try { RecoveryInventory.Claim(active,Publish,error=>Fail(error)); }
        catch(Exception error) { if(active.State!="Failed") Fail(error); throw; }
        if(active.State == "Claiming")
        {
            active.State = "Complete";
            RecoveryFiles.Write(Path.Combine(folder, "journal.json"), active);
            RecoveryWriteSet.Observe(Application.persistentDataPath, Paths.ConfigPath, folder, true);
        }
    }

    [HarmonyPatch(typeof(PersonDataManagerSave),nameof(PersonDataManagerSave.Load))]
    private static class People
    {
        private static void Postfix(PersonDataManagerSave __instance)
        {
            if(active?.State!="Loading")return;
            // Iterates backwards so RemoveAt does not shift entries that are still to be visited.
            for(var i=__instance.Persons.Count-1;i>=0;i--)
            {
                var person=__instance.Persons[i];
                if(!RecoveryRecordRules.Retired(active.Workers,person.Item1,person.Item2.PersonGuid))continue;
                var id=person.Item2.Ghost.ReferencedId;
                // Only a non-empty ghost id is recorded, so a person without a ghost is removed
                // without skipping any ghost record.
                if(!string.IsNullOrEmpty(id))retiredGhosts.Add(id);
                __instance.Persons.RemoveAt(i);
            }
        }
        private static void Finalizer(Exception? __exception)
        {if(active?.State=="Loading"&&__exception!=null)Fail(__exception);}
    }

    [HarmonyPatch(typeof(Ghost), nameof(Ghost.Load))]
    private static class Ghosts
    {
        private static bool Prefix(SaveReader reader, string id, ref string prefabId, ref bool __result)
        {
            if (active?.State!="Loading") return true;
            // Moves the stream to the end of the current object record, taken from the top of the
            // reader's object stack, after a bounds check. Returning false with __result false
            // skips the original, so the retired ghost is never constructed.
            if (retiredGhosts.Contains(id)) { var recordEnd=reader._objectStack.Peek().Item2; RecoveryRecordRules.PayloadBoundary(reader.Reader.reader.BaseStream.Position,reader.Reader.reader.BaseStream.Length,recordEnd); reader.Reader.reader.BaseStream.Position=recordEnd; __result=false; return false; }
            if (mappings.TryGetValue(prefabId, out var replacement)) prefabId=replacement;
            return true;
        }
        private static void Finalizer(Exception? __exception)
        {if(active?.State=="Loading"&&__exception!=null)Fail(__exception);}
    }

    [HarmonyPatch(typeof(SavedObject), nameof(SavedObject.Load))]
    private static class Objects
    {
        private static void Postfix(SavedObject __instance)
        {
            if(active?.State!="Loading")return;
            if(!mappings.TryGetValue(__instance.prefabGuid,out var replacement)) return;
            // A remapped table must be a runtime-spawned object with a SavedTransform in slot 0.
            // Otherwise its placement cannot be checked later.
            if(!__instance.isRuntimeInstantiated || __instance.FindValue(0)?.TryCast<SavedTransform>()==null) throw new InvalidDataException("Retired table lacks a unique native placement record.");
            __instance.prefabGuid=replacement;
            // Add throws on a repeated guid, and the finalizer turns that into a recovery failure.
            tables.Add(__instance.guid,__instance);
        }
        private static void Finalizer(Exception? __exception)
        {if(active?.State=="Loading"&&__exception!=null)Fail(__exception);}
    }

    [HarmonyPatch(typeof(SerializationManager), nameof(SerializationManager.Save))]
    private static class SaveGuard
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(string saveName, bool __runOriginal, ref bool __result, out bool __state)
        {
            __state=false;
            if(!__runOriginal) return true; if(active==null) return true;
            if(publishing && saveName==publicationSlot) return true;
            // After completion, saving to any slot except the preserved source is treated as a new
            // publication. The journal goes to Publishing before the native save runs.
            if(active.State=="Complete" && saveName!=active.SourceSlot)
            {
                RecoveryWriteSet.Capture(Application.persistentDataPath,Paths.ConfigPath,folder,active,saveName);
                active.State="Publishing"; RecoveryFiles.Write(Path.Combine(folder,"journal.json"),active); __state=true;
                return true;
            }
            // Every other save while a recovery is active is refused without calling the original,
            // which leaves its files untouched.
            __result=false; Plugin.ModLog.LogError("Save refused while recovery is "+active.State+" or targets its preserved original. Originals and recovery journal retained.");
            return false;
        }
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(string saveName,bool __result,bool __state)
        {if(!__state)return; try{ if(!__result) throw new IOException("Native save refused during recovery publication."); FinishSave(saveName);} catch(Exception e){Fail(e);} }
        private static void Finalizer(bool __state,Exception? __exception)
        {if(__state&&__exception!=null)Fail(__exception);}
    }
}
