/*
 * Spreads some per-frame game work over time and restores native behavior when anything fails.
 * Harmony prefixes on FakePoint defer repeated ambient populations into a bounded queue, and Tick
 * drains that queue a little at a time. The idle-polling path reads native agent state through
 * NativeIdleAccess and NativeIdleHook and briefly skips repeated checks of unchanged, unseen idle
 * agents. The UpdateAgentActions prefix and finalizer sample the time once per batch. Tick also
 * turns the skybox camera off on odd frames and turns it back on at the start of the next tick.
 * Each feature has a fault flag and a health entry, so one failing feature switches off without
 * stopping the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NivalisUnofficialPatch;

static class RuntimePerformance
{
    /// <summary>
    /// The Harmony id scopes rollback in Install and the UnpatchSelf call in Stop, so they remove
    /// only this class's patches.
    /// </summary>
    readonly static Harmony hooks = new("cyvevia.nivalis.unofficialpatch.performance");
    static ConfigEntry<bool> stagger;
    static ConfigEntry<bool> logging;
    static readonly Core.WorkBudget<FakePoint> pending = new();
    /// <summary>
    /// Instance ids of enabled FakePoints that may be deferred. This set is capped at 4096, and
    /// points beyond the cap always populate natively.
    /// </summary>
    static readonly HashSet<int> initialized = new();
    /// <summary>
    /// Points whose next Populate is their first since being enabled. That first Populate runs
    /// immediately instead of being queued.
    /// </summary>
    static readonly HashSet<int> firstPopulation = new();
    /// <summary>
    /// Keyed by native agent pointer. Each entry holds the idle action pointer, the unscaled time
    /// until which a repeat check may be skipped, and the game-second clock seen when the entry was
    /// written.
    /// </summary>
    static readonly Dictionary<nint, (nint Action, float Due, long Clock)> idleChecks = new();
    static bool ready, spawnFault, scheduleFault, cameraFault, spawnInstalled, scheduleInstalled, executing;
    static int scene;
    static float nextLog, nextCameraSearch;
    static Camera skyCamera, borrowedCamera;
    static long deferredSpawns, completedSpawns, cancelledSpawns, skippedSchedules, staggeredAnimations,
        skippedCameras;
    static bool reportedCapacity;
    static int cameraRestoreFailures;
    static long cameraRestoreDue;

    [ThreadStatic]
    static BatchState batch;
    enum IdleRejection
    {
        Loaded,
        Action,
        Visible,
        Reused
    }
    internal static bool Active => ready && !Nivalis.ApplicationState.IsQuitting;
    /// <summary>
    /// Every condition must hold: gameplay initialized, not unloading or loading, timeScale above
    /// zero, and the time-of-day manager present and unpaused.
    /// </summary>
    internal static bool Playing { get {
        return !Nivalis.GameSceneManager.IsUnloadingGameplay && Nivalis.Singleton<Nivalis.GameSceneManager>.InstanceExist()
          && Nivalis.Singleton<Nivalis.GameSceneManager>.Instance.IsGameplayInitialized
          && !Nivalis.Singleton<Nivalis.GameSceneManager>.Instance.IsLoading && UnityEngine.Time.timeScale > 0f
          && Nivalis.Singleton<Nivalis.TimeOfDayManager>.InstanceExist()
          && !Nivalis.Singleton<Nivalis.TimeOfDayManager>.Instance.IsPaused; } }

    internal static void Start(BepInEx.Configuration.ConfigFile config)
    {
        stagger = config.Bind("Performance","StaggerDistantAnimation",true,"Spread distant walking animation updates. Close characters, working staff and interaction states retain their existing cadence.");
        logging = config.Bind("Performance","LogRuntimeOptimizationCounters",true,"Log cumulative activity counts once per minute. Counts are not timings or measured FPS gains; errors always remain enabled.");
        ready = true;
        cameraFault = scheduleFault = spawnFault = false; scene = SceneManager.GetActiveScene().handle;
        // Each feature installs only when PerformanceCompatibility says this class owns it, so
        // anything not owned keeps its native code path.
        if (PerformanceCompatibility.Owns(Core.PerformanceFeature.AmbientSpawns)) spawnInstalled = Install("ambient spawn budget",delegate{
            Patch(typeof(FakePoint),"OnEnable",null,"PointEnabled",null); Patch(typeof(FakePoint),"OnDisable","PointDisabled",null,null);
            Patch(typeof(FakePoint),"Populate","Populate",null,null); Patch(typeof(FakePoint),"Remove","Remove",null,null); });
        if (PerformanceCompatibility.Owns(Core.PerformanceFeature.IdleSchedules)) scheduleInstalled = Install("offscreen idle polling",delegate{
            NativeIdleAccess.Initialize(); Patch(typeof(AgentGhostSimulator),"UpdateAgentActions","BeginAgents",null,"EndAgents");
            NativeIdleHook.Install(); });
        PerformanceCompatibility.Health(Core.PerformanceFeature.AmbientSpawns,spawnInstalled ? null : "Not installed");
        PerformanceCompatibility.Health(Core.PerformanceFeature.IdleSchedules,scheduleInstalled ? null : "Not installed");
        PerformanceCompatibility.Health(Core.PerformanceFeature.SkyCamera,null);
        Plugin.ModLog.LogInfo($"Runtime optimizations: pathReuse=retired (native walking implementation changed), "
            + $"ambientSpawns={spawnInstalled}, animationStagger={PerformanceCompatibility.Owns(Core.PerformanceFeature.Animation)&&stagger.Value}, idlePolling={scheduleInstalled}, skyCadence={PerformanceCompatibility.Owns(Core.PerformanceFeature.SkyCamera)}. "
            + "Native GC and worker settings retained; no FPS gain assumed.");
    }

    static bool Install(string feature, Action action)
    {
        // Takes a snapshot of the methods already patched, so a failed install removes only the
        // patches it added itself.
        var before = hooks.GetPatchedMethods().ToHashSet();
        try { action(); return true; }
        catch (Exception error)
        {
            foreach (var method in hooks.GetPatchedMethods().Where(m => !before.Contains(m)).ToArray())
                hooks.Unpatch(method, HarmonyPatchType.All, hooks.Id);
            Plugin.ModLog.LogError($"Could not install {feature}; native behavior retained. {error}");
            return false;
        }
    }

    static void Patch(Type type, string method, string prefix = null, string postfix = null, string finalizer = null)
    {
        // A missing target throws here instead of patching nothing, which lets Install roll back
        // the whole feature.
        var original = AccessTools.Method(type, method) ?? throw new MissingMethodException(type.FullName, method);
        hooks.Patch(original,HookMethod(prefix),HookMethod(postfix),null,HookMethod(finalizer),null);
    }
    /// <summary>
    /// Hooks are looked up by name among this class's own static methods. A null name leaves that
    /// patch slot empty.
    /// </summary>
    internal static HarmonyMethod HookMethod(string name) => name == null ? null : new(typeof(RuntimePerformance),name);

    static void Fault(string feature, Exception error, ref bool failed)
    {
        // Only the first fault of a feature is reported, but the health message is updated on
        // every fault. The feature name picks the health entry, so "sky camera restoration" falls
        // through to SkyCamera.
        bool first = !failed;
        failed = true;
        if (first) ModFaults.Report($"Runtime optimization {feature} disabled for this session; native behavior continues", error);
        if (feature.Contains("spawn",StringComparison.Ordinal)) PerformanceCompatibility.Health(Core.PerformanceFeature.AmbientSpawns,error.Message);
        else if (feature.Contains("idle",StringComparison.Ordinal)) PerformanceCompatibility.Health(Core.PerformanceFeature.IdleSchedules,error.Message);
        else PerformanceCompatibility.Health(Core.PerformanceFeature.SkyCamera,error.Message);
    }

    static void PointEnabled(FakePoint __instance) {
        // When the set is full the point is not tracked. Its Populate then finds no entry in
        // initialized and runs natively.
        if (initialized.Count >= 4096) return;
        int id=__instance.GetInstanceID(); initialized.Add(id); firstPopulation.Add(id); }
    static void PointDisabled(FakePoint __instance) { int id=__instance.GetInstanceID(); initialized.Remove(id); firstPopulation.Remove(id); Cancel(id); }
    /// <summary>
    /// The counter grows only by what was actually removed, so cancelling an id that is not queued
    /// adds nothing.
    /// </summary>
    static void Cancel(int id) { int before=pending.Count; pending.Cancel(id); cancelledSpawns+=before-pending.Count; }
    static void Remove(FakePoint __instance) => Cancel(__instance.GetInstanceID());
    /// <summary>
    /// Prefix on FakePoint.Populate: returning false skips the native call because the point has
    /// been queued, and returning true lets it run.
    /// </summary>
    static bool Populate(FakePoint __instance)
    {
        // When Tick itself is running a queued populate, this flag lets that call through instead
        // of queuing it again.
        if (executing) return true; int id=__instance.GetInstanceID();
        if (firstPopulation.Remove(id)) return true;
        // If any gate fails, a queued entry for this point is dropped so it cannot run later with
        // stale conditions.
        if (!Active || !spawnInstalled || spawnFault || !PerformanceCompatibility.Owns(Core.PerformanceFeature.AmbientSpawns) || !Playing || !initialized.Contains(id)) { Cancel(id); return true; }
        try {
            // A full budget falls back to native immediate population. The warning is logged only
            // once per session.
            if (!pending.Add(id,__instance)) { if(!reportedCapacity){reportedCapacity=true;Plugin.ModLog.LogWarning("Ambient spawn budget full; excess points use native immediate population.");} return true; }
            deferredSpawns++; return false;
        } catch (Exception e) { Fault("ambient spawn budget",e,ref spawnFault); Cancel(id); return true; }
    }

    internal static bool CheckIdle(AgentGhost agent) {
        try { return CheckIdlePointer(agent.Pointer); }
        finally { GC.KeepAlive(agent); }
    }
    internal static bool CheckIdlePointer(nint id) {
        // Returning true means the caller runs its normal check, and false means the check is
        // skipped this time. Every doubtful case returns true.
        if (id==0 || !ready || !scheduleInstalled || scheduleFault || !PerformanceCompatibility.Owns(Core.PerformanceFeature.IdleSchedules)) return true;
        try {
            // Inside an agent batch, the playing state sampled once by BeginAgents is used instead
            // of evaluating Playing again.
            if (!(batch.Sampled ? batch.Playing : Active && Playing)) return true;
            if (NativeIdleAccess.WasLoaded(id)) { idleChecks.Remove(id); return true; }
            var state = NativeIdleAccess.Read(id);
            if (state.Action==0 || !NativeTypes.Is<IdleAgentAction>(state.Type)) { idleChecks.Remove(id); return true; }
            if (IdleVisible(id)) { idleChecks.Remove(id); return true; }
            float now=batch.Sampled?batch.Now:Time.unscaledTime; long clock=batch.Sampled?batch.Clock:Nivalis.TimeOfDayManager.TotalGameSeconds;
            // A skip needs the same action pointer, the same game second, and a time inside the
            // 0.05 s window. Example: an entry written at now=10.00 has Due 10.05, so 10.03 is
            // skipped, while 10.06 runs and writes Due 10.11. A skip does not refresh the entry,
            // so a check runs at least every 0.05 s.
            if (idleChecks.TryGetValue(id,out var value) && value.Action==state.Action && clock==value.Clock && now<value.Due && now>=value.Due-0.05f) { skippedSchedules++; return false; }
            // Once 1024 agents are tracked the whole table is cleared, which at worst causes one
            // extra check per agent.
            if (idleChecks.Count>=1024) idleChecks.Clear(); idleChecks[id]=(state.Action,now+0.05f,clock); return true;
        } catch (Exception error) { Fault("idle polling",error,ref scheduleFault); return true; }
    }
    static bool IdleVisible(nint id)
    {
        return NativeIdleHook.ReadVisible(id);
    }
    [System.Diagnostics.Conditional("LOCAL_DEVELOPER_DIAGNOSTICS")]
    static void Rejected(IdleRejection reason) { }
    internal static void IdleFault(Exception error) => Fault("idle polling",error,ref scheduleFault);
    internal static int Stagger(Nivalis.Character character, int step) {
        // Step is returned unchanged for steps below 3, near characters (SqrVisibleDistance under
        // 400), characters not in MoveAction, and staff who are working.
        if (!Active || !PerformanceCompatibility.Owns(Core.PerformanceFeature.Animation) || !stagger.Value || step<3 || character.SqrVisibleDistance<400f || !NativeTypes.Is<Nivalis.MoveAction>(character.state?.current) || StaffWalking.Working(character)) return step;
        int value=Core.AnimationPhase.Next(Time.frameCount,character.GetInstanceID(),step); if(value!=step) staggeredAnimations++; return value;
    }

    internal static void Tick() {
        // Even after a disable or stop, a camera borrowed earlier still needs to be turned back
        // on.
        if (!ready) { RestoreCamera(); return; }
        // Skips all per-frame work when no feature is installed or owned and there is no queued,
        // cached or borrowed state left to clean up.
        if (!spawnInstalled && !scheduleInstalled && !PerformanceCompatibility.Owns(Core.PerformanceFeature.Animation) && !PerformanceCompatibility.Owns(Core.PerformanceFeature.SkyCamera) && pending.Count==0 && idleChecks.Count==0 && borrowedCamera is null) return;
        // The camera disabled on the previous odd frame is turned back on first, so it stays off
        // for at most one frame.
        RestoreCamera(); int active=SceneManager.GetActiveScene().handle;
        // A scene change, unload or quit drops queued points, idle entries and the cached sky
        // camera, because they belong to the old scene.
        if (active!=scene || Nivalis.GameSceneManager.IsUnloadingGameplay || Nivalis.ApplicationState.IsQuitting) { cancelledSpawns+=pending.Count; pending.Clear(); idleChecks.Clear(); skyCamera=null; scene=active; }
        if (Playing) {
            long start=Stopwatch.GetTimestamp();
            // Runs at most two queued populations per tick.
            for(int i=0;i<2 && pending.Take(out var point); i++) {
                // Points that were destroyed, disabled, or left in an unloaded scene are counted
                // as cancelled instead of run.
                if (point!=null && point.isActiveAndEnabled && point.gameObject.scene.isLoaded) {
                    executing=true;
                    try { point.Populate(); completedSpawns++; }
                    catch(Exception e){ Fault("ambient spawn budget",e,ref spawnFault); }
                    finally { executing=false; }
                }
                else cancelledSpawns++;
                // Converts stopwatch ticks to milliseconds. Example: at 10,000,000 ticks per
                // second, 7,500 ticks is 0.75 ms, which ends this tick's work before the second
                // point runs.
                if ((Stopwatch.GetTimestamp()-start)*1000.0/Stopwatch.Frequency>=0.75) break;
            }
            UpdateCamera();
        }
        if (logging.Value && Time.unscaledTime>=nextLog) { nextLog=Time.unscaledTime+60f; Report(); }
    }

    static void UpdateCamera()
    {
        if (!Active || !PerformanceCompatibility.Owns(Core.PerformanceFeature.SkyCamera) || cameraFault) return;
        try {
            // When no camera is found, the search through Camera.allCameras runs at most once
            // every 5 s.
            if (skyCamera==null && Time.unscaledTime>=nextCameraSearch) { nextCameraSearch=Time.unscaledTime+5f;
                foreach(var camera in Camera.allCameras) if (camera!=null && camera.name=="SkyboxCamera" && camera.targetTexture!=null) { skyCamera=camera; break; } }
            // Turns the camera off on odd frames only and records it in borrowedCamera, so the
            // next Tick re-enables it.
            if (skyCamera!=null && skyCamera.enabled && (Time.frameCount&1)!=0) { borrowedCamera=skyCamera; skyCamera.enabled=false; skippedCameras++; }
        } catch(Exception e) { Fault("sky cadence",e,ref cameraFault); RestoreCamera(); }
    }

    internal static void RestoreCamera()
    {
        if (borrowedCamera is null) return;
        // After a failure, retries wait one second (Stopwatch.Frequency ticks). After four
        // failures the camera is left disabled.
        if (cameraRestoreFailures>=4 || Stopwatch.GetTimestamp()<cameraRestoreDue) return;
        if (borrowedCamera == null) { borrowedCamera=null; cameraRestoreFailures=0; return; }
        try {
            borrowedCamera.enabled = true;
            borrowedCamera=null;
            cameraRestoreFailures=0;
            cameraRestoreDue=0;
        } catch (Exception error) {
            cameraRestoreFailures++;
            cameraRestoreDue=Stopwatch.GetTimestamp()+Stopwatch.Frequency;
            Fault("sky camera restoration",error,ref cameraFault);
            // Four failures mean the first attempt plus three retries.
            if (cameraRestoreFailures==4)
                Plugin.ModLog.LogError("Sky camera restoration exhausted three retries; lease retained until restart.");
        }
    }

    static void Report() => Plugin.ModLog.LogInfo($"Runtime optimization counters: spawnQueued={deferredSpawns}, spawnRun={completedSpawns}, "
        + $"spawnCancelled={cancelledSpawns}, pending={pending.Count}, idleSkipped={skippedSchedules}, "
        + $"animationStagger={staggeredAnimations}, skySkipped={skippedCameras}. Activity only, not measured time saved.");

    internal static void Disable(Exception error)
    {
        // Setting every fault flag keeps the patches installed but makes each hook fall back to
        // native behavior.
        ready=false; cameraFault=scheduleFault=spawnFault=true; cancelledSpawns+=pending.Count; pending.Clear(); idleChecks.Clear();
        PerformanceCompatibility.Health(Core.PerformanceFeature.AmbientSpawns,error.Message);
        PerformanceCompatibility.Health(Core.PerformanceFeature.IdleSchedules,error.Message);
        PerformanceCompatibility.Health(Core.PerformanceFeature.SkyCamera,error.Message);
        ModFaults.Report("Runtime scheduler disabled for session",error);
        RestoreCamera();
    }
    /// <summary>
    /// Unloading is allowed only when no queued spawns, pending navigation recovery, borrowed
    /// camera, or busy native idle hook remain.
    /// </summary>
    internal static bool CanUnload => pending.Count==0 && NavigationRecovery.PendingCount==0 && borrowedCamera==null && NativeIdleHook.CanUnload;
    internal static void Stop() {
        // The camera is restored before ready is cleared, while the patches can still be removed
        // safely.
        RestoreCamera(); ready=false;
        PerformanceCompatibility.Health(Core.PerformanceFeature.AmbientSpawns,"Stopped; restart the game to reactivate");
        PerformanceCompatibility.Health(Core.PerformanceFeature.IdleSchedules,"Stopped; restart the game to reactivate");
        PerformanceCompatibility.Health(Core.PerformanceFeature.SkyCamera,"Stopped; restart the game to reactivate");
        // After all patches are removed and the state is cleared, one final counter report is
        // logged.
        NativeIdleHook.Uninstall(); hooks.UnpatchSelf(); NavigationRecovery.Clear(); pending.Clear(); initialized.Clear(); firstPopulation.Clear(); idleChecks.Clear(); spawnInstalled=scheduleInstalled=false; batch=default; Report();
    }
    struct BatchState
    {
        internal bool Sampled, Playing;
        internal float Now;
        internal long Clock;
    }
    /// <summary>
    /// Prefix on UpdateAgentActions: it saves the previous snapshot in __state and samples the
    /// playing state and clock once for every CheckIdlePointer call in this batch.
    /// </summary>
    static void BeginAgents(out BatchState __state)
    {
        __state=batch;
        if (!ready || !scheduleInstalled || scheduleFault || !PerformanceCompatibility.Owns(Core.PerformanceFeature.IdleSchedules)) return; try
        {
            batch=new BatchState{ Sampled=true, Playing=Active&&Playing };
            if (batch.Playing){ batch.Now=Time.unscaledTime; batch.Clock=Nivalis.TimeOfDayManager.TotalGameSeconds; }
        } catch(Exception e) { batch=__state; Fault("idle batch sampling",e,ref scheduleFault); }
    }
    /// <summary>
    /// Runs as a finalizer, so the earlier snapshot comes back even when UpdateAgentActions throws,
    /// and nested batches unwind correctly.
    /// </summary>
    static void EndAgents(BatchState __state) => batch=__state;
}
