using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using HarmonyLib;
using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using NivalisRecovery;
using StandIn;
using UnityEngine;
using Xunit;

namespace NivalisUnofficialPatch.Tests;

public class SavesLoadRecoveryTests
{
    static int otherModLoads;
    static void OtherModLoad(string saveName) => otherModLoads++;

    [Fact]
    public void ACorruptCompanionOrAnUnfinishedRecoveryRefusesTheLoadWithANoticeAndHoldsOtherModsCallbacks()
    {
        using var world = new SavesWorld();
        string slot = "admission-" + Guid.NewGuid().ToString("N")[..8];
        var other = new Harmony("saves.tests.othermod");
        string unfinished = Path.Combine(Paths.ConfigPath, "NivalisUnofficialPatch", "Recovery", Guid.NewGuid().ToString("N"));
        try
        {
            long saved = TimeOfDayManager.TotalGameSeconds;
            Assert.True(world.Saves.Save(slot, false));
            other.Patch(AccessTools.Method(typeof(SerializationManager), "Load"), prefix: new HarmonyMethod(typeof(SavesLoadRecoveryTests), nameof(OtherModLoad)));
            world.Clock.AddTime(300);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "NivalisUnofficialPatch", "ManagerPolicies", RecoveryFiles.SlotHash(slot) + ".json"), "{ damaged");

            var screen = new GameObject("Load").AddComponent<LoadUI>();
            screen._currentSelectedSave = slot;
            screen.LoadRequest();
            UnityEngine.Object.DestroyImmediate(screen.gameObject);
            world.Saves.Load(slot);

            Assert.Equal(2, world.Shown("Load unavailable").Count);
            Assert.Equal(saved + 300, TimeOfDayManager.TotalGameSeconds);
            Assert.Equal(0, otherModLoads);

            Assert.True(world.Saves.Save(slot, false));
            world.Clock.AddTime(100);
            RecoveryFiles.Write(Path.Combine(unfinished, "journal.json"), new RecoveryGeneration { Id = Path.GetFileName(unfinished), SourceSlot = slot,
                TargetSlot = "Recovered " + slot, NativeHash = RecoveryFiles.Hash(SavesWorld.SlotFile(slot)), State = "Failed" });
            var menu = new GameObject("Main menu").AddComponent<MainMenuUI>();
            menu.ContinueGameRequest();
            UnityEngine.Object.DestroyImmediate(menu.gameObject);
            Assert.Equal(3, world.Shown("Load unavailable").Count);
            Directory.Delete(unfinished, true);
            world.Saves.Load(slot);
            Assert.Equal(saved + 300, TimeOfDayManager.TotalGameSeconds);
            Assert.Equal(1, otherModLoads);
        }
        finally
        {
            other.UnpatchAll(other.Id);
            SavesWorld.DeleteSlot(slot);
            if (Directory.Exists(unfinished)) Directory.Delete(unfinished, true);
        }
    }

    // The table-recovery adapter of the Object Framework mod (assembly NivalisFurnishings): no tables to remap.
    static void TableRecoveryAdapter()
    {
        if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "NivalisFurnishings")) return;
        var type = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("NivalisFurnishings"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("NivalisFurnishings").DefineType("NivalisFurnishings.RecoveryTablesV1", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
        var begin = type.DefineMethod("Begin", MethodAttributes.Public | MethodAttributes.Static, typeof(Dictionary<string, string>), Type.EmptyTypes).GetILGenerator();
        begin.Emit(OpCodes.Newobj, typeof(Dictionary<string, string>).GetConstructor(Type.EmptyTypes)!);
        begin.Emit(OpCodes.Ret);
        type.DefineMethod("End", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes).GetILGenerator().Emit(OpCodes.Ret);
        type.CreateType();
    }

    static Person Resident(string guid)
    {
        var person = new Person { Guid = guid };
        person.InitializeRuntimeData();
        var ghost = new AgentGhost { Person = person, SceneIndex = 2 };
        GhostManager.Instance.RegisterGhostImmediate(ghost);
        person.RuntimeData.MyGhost = new GhostReference<AgentGhost> { Value = ghost };
        Singleton<PersonDataManager>.Instance.database.People.Add(person);
        return person;
    }

    static bool Holds(string slot, string text) => Encoding.UTF8.GetString(File.ReadAllBytes(SavesWorld.SlotFile(slot))).Contains(text);

    [Fact]
    public void APreparedRecoveryPublishesARecoveredSlotWithoutTheRetiredWorkerAndSavingWorksAfterwards()
    {
        using var world = new SavesWorld();
        TableRecoveryAdapter();
        string id = Guid.NewGuid().ToString("N"), source = "Rescue " + id[..8], target = "Recovered " + source, after = "After " + source;
        string folder = Path.Combine(Paths.ConfigPath, "NivalisUnofficialPatch", "Recovery", id);
        var native = Resident(Guid.NewGuid().ToString("N"));
        var retired = Resident("a11e2026" + id[..24]);
        try
        {
            Assert.True(world.Saves.Save(source, false));
            Directory.CreateDirectory(folder);
            File.Copy(SavesWorld.SlotFile(source), Path.Combine(folder, "source.sav"));
            var request = new RecoveryGeneration
            {
                Id = id, SourceSlot = source, TargetSlot = target, NativeHash = RecoveryFiles.Hash(SavesWorld.SlotFile(source)),
                Workers = { [retired.Guid] = Guid.NewGuid().ToString() },
            };
            RecoveryFiles.Write(Path.Combine(folder, "request.json"), request);
            world.Scene.IsGameplayInitialized = false;

            SaveRecovery.Actions().Single(a => a.Title == "Recover prepared save: " + source).Run();
            Host.Frame();

            var journal = RecoveryFiles.Read(Path.Combine(folder, "journal.json"));
            Assert.Equal(("Complete", target), (journal.State, journal.PublishedSlot));
            Assert.Equal(journal.OutputHash, RecoveryFiles.Hash(SavesWorld.SlotFile(target)));
            Assert.True(Holds(target, native.Guid) && !Holds(target, retired.Guid) && Holds(source, retired.Guid));
            Assert.DoesNotContain(retired, world.People.database.People.ToArray());
            Assert.True(world.Saves.Save(after, false));
        }
        finally
        {
            foreach (var slot in new[] { source, target, after }) SavesWorld.DeleteSlot(slot);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            foreach (var name in new[] { "active", "folder" })
                typeof(SaveRecovery).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
            foreach (var person in world.People.database.People.ToArray())
                if (person.Guid == native.Guid || person.Guid == retired.Guid) world.People.database.People.Remove(person);
            foreach (var agent in GhostManager.Instance._agentGhosts.ToArray())
                if (agent.Person?.Guid == native.Guid || agent.Person?.Guid == retired.Guid) GhostManager.Instance.DeregisterGhostImmediate(agent);
        }
    }

    [Fact]
    public void FailedCleanupIsRetriedEachSecondAndGivenUpAfterThreeRetries()
    {
        PluginHost.Start();
        int flaky = 0, stuck = 0;
        bool release = false;
        var recovers = new CleanupWork();
        recovers.Add("Saves test flaky cleanup", () => { if (++flaky < 2) throw new IOException("busy"); });
        var fails = new CleanupWork();
        fails.Add("Saves test stuck cleanup", () => { stuck++; if (!release) throw new IOException("locked"); });
        CleanupRetries.Submit(recovers);
        CleanupRetries.Submit(fails);
        Host.Frame();
        Assert.Equal((1, 1), (flaky, stuck));
        Assert.True(CleanupRetries.HasPending);
        for (int second = 0; second < 4; second++) { Thread.Sleep(1050); Host.Frame(); }
        Assert.Equal((2, 4), (flaky, stuck));
        Assert.Contains(PluginHost.Log, line => line.Contains("Cleanup retry exhaustion"));
        release = true;
        Assert.True(fails.Run());
        CleanupRetries.RetireCompleted(fails);
    }
}
