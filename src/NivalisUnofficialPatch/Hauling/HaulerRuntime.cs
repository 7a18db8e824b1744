using System;
using System.Collections.Generic;
using System.Linq;
using Nivalis;
using Nivalis.Character;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.IdlePoint;
using Nivalis.GhostSystem.WanderPoint;
using Nivalis.InventorySystem;
using UnityEngine;
using UnityEngine.AI;

namespace NivalisUnofficialPatch.Hauling;

internal static partial class HaulerRuntime
{
    private static bool Move(GreenhouseCrew crew, AgentGhost agent, Ghost target, GhostAISpotReference spot)
    {
        if (Now < crew.RetryAfter) return false;
        var from = agent.LoadedView?.TryCast<Agent>()?.Character?.ThisTransform.position ?? agent.Position;
        if (crew.Job.RouteIssued && agent.CharacterCommand?.Result == ActionResult.Incomplete)
        {
            float dx = from.x - crew.Job.LastX;
            float dy = from.y - crew.Job.LastY;
            float dz = from.z - crew.Job.LastZ;
            if (!crew.Job.WatchingRoute || crew.Job.LastScene != agent.SceneIndex ||
                dx * dx + dy * dy + dz * dz >= 0.01f)
            {
                crew.Job.LastX = from.x; crew.Job.LastY = from.y; crew.Job.LastZ = from.z;
                crew.Job.LastScene = agent.SceneIndex;
                crew.Job.StationarySeconds = 0f;
                crew.Job.WatchingRoute = true;
            }
            else crew.Job.StationarySeconds += Math.Min(1f, crew.Job.InvocationSeconds);
            if (crew.Job.StationarySeconds >= 12f)
            {
                HaulPresentation.Cancel(agent);
                crew.Job.RouteIssued = false; crew.Job.WatchingRoute = false; crew.RetryAfter = Now + 60;
                crew.Status = "Route stopped progressing · cargo retained";
                return false;
            }
        }
        if (agent.SceneIndex != target.SceneIndex)
        {
            if (crew.Job.RouteIssued && !crew.Job.DirectRoute && agent.CurrentAction is null)
            {
                HaulPresentation.Cancel(agent);
                crew.Job.RouteIssued = false; crew.Job.WatchingRoute = false; crew.RetryAfter = Now + 60;
                crew.Status = "District route ended before arrival · goods retained";
                return false;
            }
            if (!crew.Job.RouteIssued || crew.Job.DirectRoute)
            {
                if (!BeginRouteAttempt(crew)) return false;
                IdlePointGhost point = null;
                foreach (var ghost in GhostManager.Instance.Ghosts)
                {
                    var idle = ghost.TryCast<IdlePointGhost>();
                    if (idle == null || idle.SceneIndex != target.SceneIndex || idle.ForPerson != null) continue;
                    if (point == null || Vector3.Distance(idle.Position, target.Position) <
                        Vector3.Distance(point.Position, target.Position)) point = idle;
                }
                if (point == null)
                {
                    crew.Status = "Route unavailable · cargo retained";
                    crew.RetryAfter = Now + 60;
                    return false;
                }
                var schedule = new PersonSchedule(crew.Employee + "/hauling", "", point.Id,
                    point.SceneIndex, true, false, false);
                schedule.end = new DayTime { hours = 24 };
                schedule.target = new GhostReference<Ghost> { Value = point };
                schedule.action = PersonDataManager.Instance.DefaultScheduleAction;
                if (!HaulCommands.StartSchedule(agent, schedule))
                {
                    crew.Job.RouteIssued = false;
                    crew.Status = "District route unavailable · goods retained"; crew.RetryAfter = Now + 60;
                    return false;
                }
                var person = PersonFor(crew);
                person.RuntimeData.Schedule.Clear();
                person.RuntimeData.Schedule.Add(schedule);
                crew.Job.DirectRoute = false;
                crew.Job.RouteIssued = true;
                crew.Job.RouteTransit = point.Id;
            }
            return false;
        }
        var current = agent.CharacterCommand?.TryCast<MoveToSpotCommand>() ?? null;
        if (current != null && !HaulCommands.Matches(current, target, spot)) crew.Job.RouteIssued = false;
        bool blocked = crew.Job.RouteIssued && crew.Job.DirectRoute && crew.Job.Point == target.Id &&
            current != null && ((CharacterCommand)current).Result == ActionResult.Cancelled;
        if (Near(agent, target, spot, blocked ? .75f : .5f))
        {
            if (blocked || !crew.Job.RouteIssued || !crew.Job.DirectRoute)
            {
                crew.Job.RouteIssued = false;
                crew.Job.RouteTransit = "";
                crew.Job.RouteAttempts = 0;
                crew.Job.WatchingRoute = false;
                return true;
            }
        }
        if (blocked)
        {
            HaulPresentation.Cancel(agent);
            crew.Job.RouteIssued = false; crew.Job.WatchingRoute = false; crew.RetryAfter = Now + 60;
            crew.Status = "Destination not reached · retrying route; goods retained";
            return false;
        }
        if (!crew.Job.RouteIssued || !crew.Job.DirectRoute || crew.Job.Point != target.Id)
        {
            // Interaction endpoints exist locally only while their greenhouse view stays
            // loaded. A remote movement command must not reserve or address an endpoint
            // that the destination view will discard before arrival.
            if (agent.HasLoadedView && !HasLoadedSpot(target, spot))
            {
                crew.Status = "Waiting for a loaded interaction point";
                crew.RetryAfter = Now + 30;
                return false;
            }

            if (!BeginRouteAttempt(crew)) return false;
            var action = PersonDataManager.Instance.DefaultScheduleAction;
            HaulCommands.Assign(agent, target, new MoveToSpotCommand(target, spot, from,
                action, Inventory(crew).Cargo.ItemCount > 0 ? WalkActionType.Run : WalkActionType.Walk,
                AISpot.SlotType.None, false));
            crew.Job.DirectRoute = true;
            crew.Job.RouteIssued = true; crew.Job.Point = target.Id;
        }
        if (agent.CharacterCommand?.Result == ActionResult.ProblemCouldNotReachDestination)
        {
            crew.Status = "Route blocked · cargo retained";
            crew.Job.RouteIssued = false;
            crew.RetryAfter = Now + 60;
        }
        return false;
    }

    private static bool BeginRouteAttempt(GreenhouseCrew crew)
    {
        const int maxAttempts = 8;
        if (crew.Job.RouteAttempts >= maxAttempts)
        {
            crew.Status = crew.Role == WorkerRole.Gardener
                ? "Route blocked · goods retained. Apply gardening settings to retry."
                : "Route blocked · goods retained. Apply delivery options to retry.";
            crew.RetryAfter = Now + 60;
            return false;
        }
        crew.Job.RouteAttempts++;
        crew.Job.WatchingRoute = false;
        return true;
    }

    private static Func<WanderPointGhost, bool> AdmissionPath(GreenhouseAreaGhost home, Person person, int slot)
    {
        var view = home.LoadedView?.TryCast<GreenhouseArea>() ?? throw new WorkerWorldPendingException("Waiting for greenhouse pickup panel");
        var panel = UnityEngine.Object.FindObjectsOfType<GreenhouseOfferInteraction>()
            .FirstOrDefault(candidate => (UnityEngine.Object)candidate.greenhouse != null &&
                candidate.greenhouse.Pointer == view.Pointer) ?? throw new WorkerWorldPendingException("Waiting for greenhouse pickup panel");
        var nav = HaulArrival.Navigation(person);
        var path = new NavMeshPath();
        return point => point.SceneIndex == home.SceneIndex &&
            HaulArrival.PanelPoint(panel.transform, home.Position.y, slot, point.Position, nav, path, out _);
    }

    private static GhostAISpotReference Pickup(GreenhouseCrew crew, GreenhouseAreaGhost home)
    {
        try { return ResolvePickup(crew, home); }
        catch (Exception exception) when (exception is not WorkerWorldPendingException && exception is not WorkerRouteBlockedException)
        {
            throw new WorkerEndpointException("Could not prepare the greenhouse pickup point", exception);
        }
    }

    private static GhostAISpotReference ResolvePickup(GreenhouseCrew crew, GreenhouseAreaGhost home)
    {
        var view = home.LoadedView?.TryCast<GreenhouseArea>();
        if (view == null)
        {
            if (!crew.Spots.TryGetValue(home.Id, out var stored)) throw new WorkerWorldPendingException("Waiting for greenhouse pickup panel");
            return new GhostAISpotReference(-1,
                new Vector3(stored.X, stored.Y, stored.Z), AISpot.SpotType.Walk);
        }
        pickupSpots.RemoveAll(p => p.View == null || p.Spot == null);
        AISpot spot = null;
        foreach (var entry in pickupSpots)
        {
            if (entry.View.Pointer != view.Pointer || entry.Slot != crew.Slot) continue;
            spot = entry.Spot;
            break;
        }
        if (spot == null)
        {
            if (!CleanupRetries.CanCreate || pickupSpots.Count >= 640)
                throw new InvalidOperationException("Pickup cleanup or capacity is unresolved.");
            GreenhouseOfferInteraction panel = null;
            foreach (var candidate in UnityEngine.Object.FindObjectsOfType<GreenhouseOfferInteraction>())
            {
                if (candidate.greenhouse == null || candidate.greenhouse.Pointer != view.Pointer) continue;
                panel = candidate;
                break;
            }
            if (panel == null) throw new WorkerWorldPendingException("Waiting for greenhouse pickup panel");
            var worker = Worker(crew);
            var nav = worker?.LoadedView?.TryCast<Agent>()?.Character?.Movement.Agent ?? HaulArrival.Navigation(PersonFor(crew));
            var fallbackHome = HaulSpawn.Arrival(home, null);
            var from = worker != null && worker.SceneIndex == home.SceneIndex
                ? worker.LoadedView?.TryCast<Agent>()?.Character?.ThisTransform.position ?? worker.Position
                : fallbackHome.Spot.GetPosition(fallbackHome);
            if (!HaulArrival.PanelPoint(panel.transform, home.Position.y, crew.Slot, from, nav,
                new NavMeshPath(), out var pose)) throw new WorkerRouteBlockedException("No connected route to the greenhouse panel");
            var owner = new GameObject("Greenhouse delivery pickup");
            try
            {
                owner.transform.SetParent(view.transform, true);
                owner.transform.SetPositionAndRotation(pose.position, pose.rotation);
                spot = owner.AddComponent<AISpot>();
                pickupSpots.Add(new OwnedPickup(view, home.Pointer, crew.Slot, spot));
                spot.fake = true;
                spot.task = HaulPresentation.Waiting;
            }
            catch
            {
                if (spot == null) UnityEngine.Object.Destroy(owner);
                throw;
            }
        }

        int id = view.GetSpotId(spot);
        if (id < 0) id = view.RegisterSpot(spot);
        var point = Quaternion.Inverse(home.Rotation) * (spot.transform.position - home.Position);
        crew.Spots[home.Id] = new HaulSpot { Id = -1, X = point.x, Y = point.y, Z = point.z };
        return new GhostAISpotReference(id, point, AISpot.SpotType.Walk);
    }

    private static bool MoveToPickup(GreenhouseCrew crew, GreenhouseAreaGhost home, AgentGhost agent)
    {
        if (crew.Role == WorkerRole.Gardener && !GardenDoor(crew, home, agent, false)) return false;
        return Move(crew, agent, home, Pickup(crew, home));
    }
    private static void IdleAtPickup(GreenhouseCrew crew, GreenhouseAreaGhost home, AgentGhost agent)
    {
        HaulCommands.MaintainIdle(crew, agent, home, Pickup(crew, home));
    }
    private static void WaitAtPickup(GreenhouseCrew crew, GreenhouseAreaGhost home, AgentGhost agent)
    {
        if (MoveToPickup(crew, home, agent)) IdleAtPickup(crew, home, agent);
    }

    private static void ReleaseSpots()
    {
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
                        if (index == spots.Count - 1 && index >= 0) spots.RemoveAt(index);
                        else if (index >= 0) spots[index] = null;
                    }
                }
                unregistered = true;
            });
            cleanup.Add("Pickup destruction", () =>
            {
                if (!unregistered) throw new InvalidOperationException("Pickup remains registered.");
                if (entry.Spot != null) UnityEngine.Object.Destroy(entry.Spot.gameObject);
            });
        }
        pickupSpots.Clear();
        CleanupRetries.Submit(cleanup);
    }

    internal static void ClearStaticPoses()
    {
        staticPoses.Clear();
        nextPresentation = 0f;
    }

    internal static string WorkerStatus(GreenhouseCrew crew)
    {
        string status = crew.Status;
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
        nextPresentation = Time.unscaledTime + .2f;
        if (retireUnemployed)
        {
            retireUnemployed = false;
            foreach (var unused in Document.Greenhouses.Values)
                foreach (var candidate in unused.Candidates)
                    if (candidate.Id != unused.Employee && people.TryGetValue(candidate.Id, out var unemployed))
                        try { HaulSpawn.Retire(unemployed); }
                        catch (Exception exception) { ModFaults.Report("Unused worker display retirement", exception); }
        }
        foreach (var crew in Document.Greenhouses.Values.ToArray())
        {
            if (!crew.IsEmployed) continue;
            try
            {
                var person = PersonFor(crew);
                if (!OnDuty(crew) && !crew.NativeOffDuty && crew.Job.Phase != HaulPhase.Faulted) EndTimedDuty(crew, Home(crew.Greenhouse));
                var home = Enabled && !HaulTiming.Hidden(crew, OnDuty(crew)) ? Home(crew.Greenhouse) : null;
                if (home == null)
                {
                    var offDutyWorker = Worker(crew);
                    if (offDutyWorker != null) ReleaseGarden(offDutyWorker);
                    HaulSpawn.Park(person);
                    presentationStatus.Remove(crew.Key);
                    continue;
                }

                if (home.LoadedView == null)
                {
                    var offlineWorker = Worker(crew);
                    if (offlineWorker != null) ReleaseGarden(offlineWorker);
                    HaulSpawn.Park(person);
                    continue;
                }
                if (Now < presentationRetry.GetValueOrDefault(crew.Key)) continue;
                var agent = HaulSpawn.Reconcile(person);
                if (agent == null || agent.SceneIndex != home.SceneIndex)
                {
                    HaulSpawn.Ensure(person, home, null);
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
                if (presentationStatus.GetValueOrDefault(crew.Key) != exception.Message)
                    ModFaults.Report("Stationary worker display; timed work remains active", exception);
                presentationStatus[crew.Key] = "Display unavailable · " + exception.Message;
            }
        }
    }

    private static Vector3 StaticPose(GreenhouseCrew crew, GreenhouseAreaGhost home)
    {
        if (staticPoses.TryGetValue(crew.Key, out var pose)) return pose;
        var beds = Beds(home).OrderBy(bed => bed.Id, StringComparer.Ordinal).ToArray();
        var point = home.Position + home.Rotation * new Vector3((crew.Slot - 2) * .8f, 0, 0);
        if (beds.Length > 0)
        {
            var bed = beds[crew.Slot % beds.Length];
            var view = bed.LoadedView?.TryCast<GreenhouseModuleView>();
            point = bed.Position + bed.Rotation * new Vector3((crew.Slot / beds.Length - 1) * .8f, 0, 1.2f);
            if (view?.snapPoints != null && view.snapPoints.Count > 0)
            {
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
        var target = Beds(home).FirstOrDefault(bed => bed.Id == crew.Job.Module) ?? Beds(home).FirstOrDefault();
        var facing = target != null ? target.Position - pose : home.Position - pose;
        facing.y = 0;
        if (facing.sqrMagnitude > .001f) walk.Character.ThisTransform.rotation = Quaternion.LookRotation(facing);
        bool planting = crew.Role == WorkerRole.Gardener &&
            (crew.Job.Phase == HaulPhase.Harvest || crew.Job.Phase == HaulPhase.Plant) && crew.Job.StageDue > Now;
        GardenWork(agent, planting);
        if (!planting) GardenRest(walk);
        walk.Character.Animator.SetFloat(CharacterMovement.speedId, 0);
        walk.Character.Movement.speed = 0;
        presentationStatus.Remove(crew.Key);
    }

    /// <summary>Retire authored people before loaded views disappear without retired AI commands.</summary>
    private static void RetireBeforeWorldTeardown()
    {
        try { ReleasePeople(); }
        catch (Exception exception) { ModFaults.Report("Worker world retirement", exception); }
    }

    /// <summary>One route estimate per worker pass is comparable and bounds navigation work.</summary>
    private static int RouteEstimate(GreenhouseCrew crew, int scene, Vector3 origin, Ghost target)
    {
        if (dispatch != null && dispatch.Routes.TryGetValue(target.Pointer, out var value)) return value;
        int estimate = CalculateRoute(crew, scene, origin, target);
        if (dispatch != null) dispatch.Routes[target.Pointer] = estimate;
        return estimate;
    }

    private static int FreeCapacity(ItemContainer container)
    {
        long capacity = container.IsRefridgerated ? container.RefridgeratedCapacity : container.NormalCapacity;
        long used = container.IsRefridgerated ? container.RefridgeratedCount : container.NormalCount;
        return (int)Math.Clamp(capacity - used, 0, int.MaxValue);
    }

    internal static bool HasWorkerBindings => identities.HasEntries;

    internal static bool IsEmployee(AgentGhost agent) => TryCrew(agent, out _);

    internal static bool IsEmployeePerson(nint person) => identities.TryCrewPerson(person, out _);

    internal static bool TryCrew(AgentGhost agent, out GreenhouseCrew crew) => identities.TryCrew(agent, out crew);

    internal static long Now => TimeOfDayManager.TotalGameSeconds;

    internal static bool Ready => peopleInitialized && Singleton<GameSceneManager>.InstanceExist() &&
        Singleton<GameSceneManager>.Instance.IsGameplayInitialized;

    internal static bool HasEmployees
    {
        get
        {
            foreach (var crew in Document.Greenhouses.Values)
                if (crew.IsEmployed) return true;
            return false;
        }
    }
}
