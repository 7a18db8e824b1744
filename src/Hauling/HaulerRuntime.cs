/*
 * Drives the on-screen side of greenhouse workers: it tears down pickup spots, runs a throttled
 * pass that parks, spawns or poses each employed crew's worker, and computes a cached standing
 * pose near the greenhouse beds. PumpWorkers runs only once gameplay is ready and not loading, and
 * at most every 0.2 unscaled seconds. For each employed crew it either parks the person when
 * hidden or unloaded, or ensures an agent in the home scene and freezes it through PresentWorker.
 * The staticPoses, presentationStatus and presentationRetry maps are shared by crew key, and
 * per-crew failures back off for 30 game seconds. Small helpers cache route estimates per dispatch
 * and measure container space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.WanderPoint;
using Nivalis.InventorySystem;
using UnityEngine;
using UnityEngine.AI;

namespace NivalisUnofficialPatch.Hauling;

internal static partial class HaulerRuntime
{
    private static void ReleaseSpots()
    {
        // Each spot gets two ordered steps. The destruction step throws unless the unregister step
        // for the same entry has completed, so a spot object is not destroyed while it may still
        // sit in the view's list.
        var cleanup = new CleanupWork();
        foreach (var entry in pickupSpots)
        {
            bool unregistered = false;
            cleanup.Add("Pickup unregister", () =>
            {
                if (entry.Spot != null && entry.View != null)
                {
                    var spots = entry.View._spots;
                    if (spots != null)
                    {
                        int index = spots.IndexOf(entry.Spot);
                        // Only a trailing spot is removed. Any other spot is nulled so the
                        // remaining indices stay put. For example, with three spots and this one
                        // at index 1, the list becomes [a, null, c].
                        if (index == spots.Count - 1 && index >= 0) spots.RemoveAt(index);
                        else if (index >= 0) spots[index] = null;
                    }
                }
                // This is also set when the spot or view is null, since nothing is left to
                // unregister.
                unregistered = true;
            });
            cleanup.Add("Pickup destruction", () =>
            {
                if (!unregistered) throw new InvalidOperationException("Pickup remains registered.");
                if (entry.Spot != null) UnityEngine.Object.Destroy(entry.Spot.gameObject);
            });
        }
        // The list is emptied at once; the queued steps still reach each entry through their
        // closures.
        pickupSpots.Clear();
        CleanupRetries.Submit(cleanup);
    }

    internal static void ClearStaticPoses()
    {
        staticPoses.Clear();
        // A zero deadline lets the next PumpWorkers pass run without waiting out the 0.2 second
        // throttle.
        nextPresentation = 0f;
    }

    internal static string WorkerStatus(GreenhouseCrew crew)
    {
        string status = crew.Status;
        // Remaining game seconds are rounded up to minutes. For example, 61 seconds left gives
        // ceil(61/60.0) = 2, shown as "estimated 2 game min".
        if (crew.Job.StageDue > Now)
            status += " · estimated " + ((int)Math.Ceiling((crew.Job.StageDue - Now) / 60.0)).ToString() + " game min";
        return presentationStatus.TryGetValue(crew.Key, out var presentation)
            ? status + " | " + presentation : status;
    }

    internal static void PumpWorkers()
    {
        ClockCommitted();
        if (!Ready || !GhostManager.HasInstance || !GhostManager.Instance.IsSystemInitialized ||
            GameSceneManager.IsUnloadingGameplay || Singleton<GameSceneManager>.Instance.IsLoading ||
            Singleton<GameSceneManager>.Instance.IsLoadingExternal || Time.unscaledTime < nextPresentation) return;
        // This sets the throttle: the next pass may run 0.2 unscaled seconds later.
        nextPresentation = Time.unscaledTime + .2f;
        if (retireUnemployed)
        {
            // The flag is cleared before the loop, so a failed retirement is reported but not
            // attempted again on later passes.
            retireUnemployed = false;
            foreach (var crew in Document.Greenhouses.Values)
                foreach (var candidate in crew.Candidates)
                    if (candidate.Id != crew.Employee && people.TryGetValue(candidate.Id, out var unemployed))
                        try { HaulSpawn.Retire(unemployed); }
                        catch (Exception exception) { ModFaults.Report("Unused worker display retirement", exception); }
        }
        // The loop walks a copied array rather than the live dictionary values.
        foreach (var crew in Document.Greenhouses.Values.ToArray())
        {
            if (!crew.IsEmployed) continue;
            try
            {
                var person = PersonFor(crew);
                // Timed duty is closed when the crew is off duty, unless the native schedule
                // already took it off duty or the job has faulted.
                if (!OnDuty(crew) && !crew.NativeOffDuty && crew.Job.Phase != HaulPhase.Faulted) EndTimedDuty(crew, Home(crew.Greenhouse));
                var home = Enabled && !HaulTiming.Hidden(crew, OnDuty(crew)) ? Home(crew.Greenhouse) : null;
                // When the feature is disabled or the worker is hidden, the garden is released,
                // the person is parked and any fault text is cleared.
                if (home == null)
                {
                    var offDutyWorker = Worker(crew);
                    if (offDutyWorker != null) ReleaseGarden(offDutyWorker);
                    HaulSpawn.Park(person);
                    presentationStatus.Remove(crew.Key);
                    continue;
                }

                // An unloaded home also parks the person, but the fault text is kept.
                if (home.LoadedView == null)
                {
                    var offlineWorker = Worker(crew);
                    if (offlineWorker != null) ReleaseGarden(offlineWorker);
                    HaulSpawn.Park(person);
                    continue;
                }
                // A crew that recently failed waits until its retry time in game seconds.
                if (Now < presentationRetry.GetValueOrDefault(crew.Key)) continue;
                var agent = HaulSpawn.Reconcile(person);
                // A missing agent, or one in another scene, is created, placed at its static pose
                // and transferred. Queues are flushed and view presence is updated in the same
                // pass.
                if (agent == null || agent.SceneIndex != home.SceneIndex)
                {
                    HaulSpawn.Ensure(person, home, null);
                    // If no worker exists after Ensure, this throws into the catch below, which
                    // starts the 30-second back-off.
                    agent = Worker(crew) ?? throw new InvalidOperationException("Worker display admission unavailable.");
                    HaulCommands.Initialize(agent);
                    var initialPose = agent.Transform;
                    initialPose.Position = StaticPose(crew, home);
                    GhostManager.TransferGhostToScene(agent, home.SceneIndex, initialPose);
                    GhostManager.Instance.FlushGhostOperationQueues();
                    GhostManager.Instance.UpdateGhostViewPresence(agent);
                }
                if (!HaulCommands.IsAction(agent)) HaulCommands.Initialize(agent);
                PresentWorker(crew, home, agent, 0f);
            }
            catch (Exception exception)
            {
                presentationRetry[crew.Key] = Now + 30;
                var shown = "Display unavailable · " + exception.Message;
                // A fault is reported only when its text changes, so a repeating failure is not
                // reported on every pass.
                if (presentationStatus.GetValueOrDefault(crew.Key) != shown)
                    ModFaults.Report("Stationary worker display; timed work remains active", exception);
                presentationStatus[crew.Key] = shown;
            }
        }
    }

    private static Vector3 StaticPose(GreenhouseCrew crew, GreenhouseAreaGhost home)
    {
        // A pose is computed once per crew key and reused until ClearStaticPoses.
        if (staticPoses.TryGetValue(crew.Key, out var pose)) return pose;
        // Sorting bed ids ordinally makes the slot-to-bed mapping stable across passes.
        var beds = Beds(home).OrderBy(bed => bed.Id, StringComparer.Ordinal).ToArray();
        // With no beds, workers line up along the greenhouse's local x axis, centred on slot 2.
        // Slot 0 sits at -1.6 and slot 4 at +1.6.
        var point = home.Position + home.Rotation * new Vector3((crew.Slot - 2) * .8f, 0, 0);
        if (beds.Length > 0)
        {
            var bed = beds[crew.Slot % beds.Length];
            var view = bed.LoadedView?.TryCast<GreenhouseModuleView>();
            // Slots spread round-robin over the beds, then step along x per full round. With 3
            // beds, slot 4 picks bed 1 with x = (4/3 - 1) * 0.8 = 0, placed 1.2 units forward.
            point = bed.Position + bed.Rotation * new Vector3((crew.Slot / beds.Length - 1) * .8f, 0, 1.2f);
            if (view?.snapPoints != null && view.snapPoints.Count > 0)
            {
                // When the view has snap points, one chosen the same round-robin way replaces the
                // computed point.
                var anchor = view.snapPoints[crew.Slot / beds.Length % view.snapPoints.Count];
                if (anchor != null && anchor.transform != null) point = anchor.Location.position;
            }
        }
        staticPoses[crew.Key] = point;
        return point;
    }

    private static void PresentWorker(GreenhouseCrew crew, GreenhouseAreaGhost home, AgentGhost agent, float seconds)
    {
        // Reject a teardown boundary before loaded-view, animator, or character resolution.
        if (!agent.HasLoadedView) return;
        var walk = GardenWalkerFor(agent);
        if (walk.Character == null) return;
        var pose = StaticPose(crew, home);
        walk.Character.ThisTransform.position = pose;
        agent.Position = pose;
        // The worker faces its job's bed, otherwise the first bed, otherwise the greenhouse
        // centre.
        var target = Beds(home).FirstOrDefault(bed => bed.Id == crew.Job.Module) ?? Beds(home).FirstOrDefault();
        var facing = target != null ? target.Position - pose : home.Position - pose;
        facing.y = 0;
        // Near-zero facing is skipped, since LookRotation needs a non-zero direction.
        if (facing.sqrMagnitude > .001f) walk.Character.ThisTransform.rotation = Quaternion.LookRotation(facing);
        // Only a gardener in a harvest or plant stage that is still pending shows work; everyone
        // else rests.
        bool planting = crew.Role == WorkerRole.Gardener &&
            (crew.Job.Phase == HaulPhase.Harvest || crew.Job.Phase == HaulPhase.Plant) && crew.Job.StageDue > Now;
        GardenWork(agent, planting);
        if (!planting) GardenRest(walk);
        // Speed is zeroed on both the animator and the movement component so the worker stays
        // still at the pose.
        walk.Character.Animator.SetFloat(CharacterMovement.speedId, 0);
        walk.Character.Movement.speed = 0;
        // A successful presentation clears any earlier fault text.
        presentationStatus.Remove(crew.Key);
    }

    /// <summary>Retire authored people before loaded views disappear without retired AI commands.</summary>
    private static void RetireBeforeWorldTeardown()
    {
        // A failure is reported rather than thrown, so the caller's teardown continues.
        try { ReleasePeople(); }
        catch (Exception exception) { ModFaults.Report("Worker world retirement", exception); }
    }

    /// <summary>One route estimate per worker pass is comparable and bounds navigation work.</summary>
    private static int RouteEstimate(GreenhouseCrew crew, int scene, Vector3 origin, Ghost target)
    {
        // Estimates are cached by target pointer only while a dispatch exists; without one, every
        // call recalculates the route.
        if (dispatch != null && dispatch.Routes.TryGetValue(target.Pointer, out var value)) return value;
        int estimate = CalculateRoute(crew, scene, origin, target);
        if (dispatch != null) dispatch.Routes[target.Pointer] = estimate;
        return estimate;
    }

    private static int FreeCapacity(ItemContainer container)
    {
        long capacity = container.IsRefridgerated ? container.RefridgeratedCapacity : container.NormalCapacity;
        long used = container.IsRefridgerated ? container.RefridgeratedCount : container.NormalCount;
        // The result is clamped, so an overfull container reports 0. For example, capacity 10 with
        // 12 used gives 0.
        return (int)Math.Clamp(capacity - used, 0, int.MaxValue);
    }

    internal static bool HasWorkerBindings => identities.HasEntries;

    internal static bool IsEmployee(AgentGhost agent) => TryCrew(agent, out _);

    internal static bool IsEmployeePerson(nint person) => identities.TryCrewPerson(person, out _);

    internal static bool TryCrew(AgentGhost agent, out GreenhouseCrew crew) => identities.TryCrew(agent, out crew);

    /// <summary>
    /// All due times and retry deadlines in this class use these game seconds.
    /// </summary>
    internal static long Now => TimeOfDayManager.TotalGameSeconds;

    internal static bool Ready => peopleInitialized && Singleton<GameSceneManager>.InstanceExist() &&
        Singleton<GameSceneManager>.Instance.IsGameplayInitialized;

    internal static bool HasEmployees
    {
        get
        {
            // This returns true at the first employed crew.
            foreach (var crew in Document.Greenhouses.Values)
                if (crew.IsEmployed) return true;
            return false;
        }
    }
}
