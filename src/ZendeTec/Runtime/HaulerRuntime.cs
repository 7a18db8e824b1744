using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using DG.Tweening;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.Audio;
using Nivalis.ColonySystem;
using Nivalis.Effects;
using Nivalis.Economy;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.Houses.Data;
using Nivalis.InventorySystem;
using Nivalis.Locale;
using Nivalis.VFX;
using TMPro;
using UnityEngine;
using NivalisUnofficialPatch.CustomerEngine;

namespace NivalisUnofficialPatch.Hauling;

internal static partial class HaulerRuntime
{
    private static bool GardenMove(GreenhouseCrew crew, GreenhouseAreaGhost home, AgentGhost agent, GreenhouseModuleGhost bed, float seconds)
    {
        if (agent.SceneIndex != home.SceneIndex)
        {
            ReleaseGarden(agent);
            return Move(crew, agent, home, Pickup(crew, home));
        }
        if (!EnterGreenhouse(crew, home, agent, seconds)) return false;
        var walker = GardenWalkerFor(agent);
        var level = bed.LoadedView?.TryCast<GreenhouseModuleView>();
        if (agent.HasLoadedView && level == null) throw new WorkerWorldPendingException("Waiting for planter geometry");
        var candidates = new List<Vector3>();
        if (level?.snapPoints != null) foreach (var point in level.snapPoints)
            if (point != null && point.transform != null) candidates.Add(point.Location.position);
        if (candidates.Count == 0 && crew.Spots.TryGetValue(bed.Id, out var spot))
            candidates.Add(bed.Position + bed.Rotation * new Vector3(spot.X, spot.Y, spot.Z));
        if (candidates.Count == 0) candidates.Add(bed.Position + bed.Rotation * new Vector3(0, 0, 1.2f));
        if (!GardenWalk(crew, home, walker, bed.Id, candidates, seconds, restOnArrival: false))
            return false;
        var local = Quaternion.Inverse(bed.Rotation) * (walker.Goal - bed.Position);
        crew.Spots[bed.Id] = new HaulSpot { Id = -1, X = local.x, Y = local.y, Z = local.z };
        var facing = bed.Position - walker.Goal; facing.y = 0;
        if (walker.Character != null && facing.sqrMagnitude > .001f) walker.Character.ThisTransform.rotation = Quaternion.LookRotation(facing);
        return true;
    }

    private static bool GardenWalk(GreenhouseCrew crew, GreenhouseAreaGhost home, GardenWalker walker, string target, List<Vector3> candidates, float seconds, bool teleport = false, bool exterior = false, bool restOnArrival = true, Action beforeTeleport = null, bool nearestFirst = true)
    {
        var agent = walker.Agent;
        var position = walker.Character != null ? walker.Character.ThisTransform.position : agent.Position;
        var loadedInside = agent.HasLoadedView || teleport && home.HasLoadedView;
        var bodies = WorkerBodies(crew, agent);
        var destinations = WorkerBodies(crew, agent, true);
        GreenhouseDoor door = null;
        if (loadedInside) door = GardenDoorFor(walker, home);
        float radius = Math.Max(.2f, walker.Character?.Movement.Agent.radius ?? .28f);
        float height = Math.Max(1.6f, walker.Character?.Movement.Agent.height ?? 1.8f);
        int floorMask = (int)CharacterManager.Instance.FloorLayer;
        int bodyMask = (int)CharacterManager.Instance.EnvironmentLayer;
        Func<float, float, float?> support = (x, z) =>
        {
            if (door == null) return null;
            var origin = new Vector3(x, walker.Area.transform.position.y + radius + .08f, z);
            return GreenhouseNavigation.SurfaceY(door, floorMask, bodyMask, origin, radius, height,
                position.y + .22f, .44f);
        };
        Func<GardenPath.Point, GardenPath.Point, bool> clear = (from, to) => GreenhouseNavigation.MoveClear(door, floorMask, bodyMask,
            WorldPoint(from), WorldPoint(to), radius, height);
        if (teleport)
        {
            foreach (var raw in candidates)
            {
                var point = raw;
                if (!WorkerSpace(point, destinations)) continue;
                if (loadedInside)
                {
                    var y = support(point.x, point.z);
                    if (y == null) continue;
                    point.y = y.Value;
                }
                beforeTeleport?.Invoke();
                GardenWork(agent, false);
                if (walker.Character != null) walker.Character.ThisTransform.position = point;
                agent.Position = point;
                walker.Goal = point; walker.Path = null; walker.Next = 0; walker.CheckedFrame = -1;
                GardenRest(walker);
                return true;
            }
            throw new WorkerRouteBlockedException("Waiting for a clear greenhouse landing");
        }
        if (walker.Target != target || walker.Path == null || !WorkerSpace(walker.Goal, destinations) || !candidates.Any(point => UnityEngine.Vector3.Distance(point, walker.Goal) <= .05f))
        {
            GardenWork(agent, false);
            walker.Target = target; walker.Path = null; walker.Next = 0; walker.CheckedFrame = -1;
            var usable = candidates.Where(point => WorkerSpace(point, destinations));
            if (nearestFirst) usable = usable.OrderBy(point => UnityEngine.Vector3.Distance(position, point));
            foreach (var candidate in usable.Take(16))
            {
                var point = candidate;
                if (!WorkerSpace(point, destinations)) continue;
                if (loadedInside)
                {
                    var y = support(point.x, point.z);
                    if (y == null) continue;
                    point.y = y.Value;
                    walker.Path = GardenPath.Find(PathPoint(position), PathPoint(point), support,
                        clear, .35f);
                }
                else walker.Path = new List<GardenPath.Point> { PathPoint(point) };
                if (walker.Path != null) { walker.Goal = point; break; }
            }
            if (walker.Path == null)
                throw new WorkerRouteBlockedException("Waiting for a clear route inside the greenhouse");
        }
        if (UnityEngine.Vector3.Distance(position, walker.Goal) <= .12f)
        {
            if (walker.CheckedFrame == Time.frameCount)
            {
                if (restOnArrival) { GardenWork(agent, false); GardenRest(walker); }
                return true;
            }
            var ground = loadedInside
                ? support(position.x, position.z)
                : position.y;
            if (ground == null || Math.Abs(ground.Value - position.y) > .30f)
            {
                walker.Path = null; GardenWork(agent, false);
                throw new WorkerRouteBlockedException("Waiting for the planter work area to clear");
            }
            walker.CheckedFrame = Time.frameCount;
            if (restOnArrival) { GardenWork(agent, false); GardenRest(walker); }
            return true;
        }
        if (seconds <= 0) { GardenWork(agent, false); return false; }
        if (walker.Carry != null)
        {
            if (walker.Character != null) HaulPresentation.EndCarry(walker.Character, walker.Carry);
            walker.Carry = null;
        }
        GardenWork(agent, false);
        GardenRest(walker);
        const float speed = 1.4f;
        var remaining = Math.Min(30f, seconds) * speed * 1.5f;
        for (int i = 0; remaining > 0 && walker.Next < walker.Path.Count && i < 128; i++)
        {
            var waypoint = WorldPoint(walker.Path[walker.Next]);
            var left = UnityEngine.Vector3.Distance(position, waypoint);
            if (left < .005f) { walker.Next++; continue; }
            var step = Math.Min(.15f, Math.Min(left, remaining));
            var next = UnityEngine.Vector3.MoveTowards(position, waypoint, step);
            if (loadedInside && !clear(PathPoint(position), PathPoint(next)))
            {
                walker.Path = null;
                throw new WorkerRouteBlockedException("Planter route changed; recalculating around furniture");
            }
            var facing = next - position; facing.y = 0;
            position = next; remaining -= step;
            if (walker.Character != null)
            {
                walker.Character.ThisTransform.position = position;
                if (facing.sqrMagnitude > 1E-04f)
                    walker.Character.ThisTransform.rotation = Quaternion.LookRotation(facing);
                walker.Character.Movement.speed = speed;
                walker.Character.Animator.SetFloat(CharacterMovement.speedId, speed * 1.4f);
            }
            agent.Position = position;
            if (walker.Character != null) agent.Rotation = walker.Character.ThisTransform.rotation;
        }
        var reached = UnityEngine.Vector3.Distance(position, walker.Goal) <= .12f;
        if (reached)
        {
            GardenWork(agent, false);
            if (restOnArrival) GardenRest(walker);
        }
        return reached;
    }

    private static bool GardenExit(GreenhouseCrew crew, GreenhouseAreaGhost home, AgentGhost agent)
    {
        if (agent.HasLoadedView)
        {
            var area = home.LoadedView?.TryCast<GreenhouseArea>();
            if (area == null) throw new WorkerWorldPendingException("Waiting for greenhouse geometry");
            if (!InsideGarden(area, agent.Position))
            {
                ReleaseGarden(agent);
                return true;
            }
            var walker = GardenWalkerFor(agent);
            RestoreGardenPose(crew, home, walker);
            var position = walker.Character?.ThisTransform.position ?? agent.Position;
            if (InsideGarden(walker.Area, position) && !GardenThreshold(crew, home, walker, false, crew.Job.InvocationSeconds)) return false;
        }
        ReleaseGarden(agent);
        return true;
    }

    private static bool GardenThreshold(GreenhouseCrew crew, GreenhouseAreaGhost home, GardenWalker walker, bool enter, float seconds)
    {
        var (door, inward) = InteriorDoor(home);
        if (!GardenWalk(crew, home, walker, home.Id + (enter ? "/outside" : "/inside"), GardenOutside(door, inward, !enter), seconds,
            exterior: enter, nearestFirst: false)) return false;
        GardenWalk(crew, home, walker, home.Id + "/threshold", GardenOutside(door, inward, enter),
            0, true, !enter, true, () => walker.Agent.Position = door.transform.position);
        return true;
    }

    private static void RestoreGardenPose(GreenhouseCrew crew, GreenhouseAreaGhost home, GardenWalker walker)
    {
        GardenDoorFor(walker, home);
        if (!walker.Rebound) return;
        var visual = walker.Character?.ThisTransform.position ?? walker.Agent.Position;
        if ((visual - walker.Agent.Position).sqrMagnitude > .0001f)
            GardenWalk(crew, home, walker, home.Id + "/restore", new() { walker.Agent.Position }, 0,
                teleport: true, exterior: !InsideGarden(walker.Area, walker.Agent.Position));
        walker.Rebound = false;
    }

    private static (GreenhouseDoor, Vector3) InteriorDoor(GreenhouseAreaGhost home)
    {
        var local = home.LoadedView?.TryCast<GreenhouseArea>();
        if (local == null) throw new WorkerWorldPendingException("Waiting for greenhouse geometry");
        var door = UnityEngine.Object.FindObjectsOfType<GreenhouseDoor>()
            .FirstOrDefault(candidate => candidate.area?.Id == local.Id)
            ?? throw new WorkerWorldPendingException("Waiting for greenhouse door");
        if (door.locked) throw new WorkerRouteBlockedException("Greenhouse door is locked");
        var beds = Beds(home).ToArray();
        var centroid = beds.Length == 0 ? home.Position :
            beds.Aggregate(Vector3.zero, (sum, bed) => sum + bed.Position) / beds.Length;
        var inward = door.transform.forward; inward.y = 0; inward.Normalize();
        var side = Vector3.Dot(centroid - door.transform.position, inward);
        if (Math.Abs(side) < .1f)
        {
            inward = centroid - door.transform.position; inward.y = 0; inward.Normalize();
        }
        else if (side < 0) inward = -inward;
        if (inward.sqrMagnitude < .5f) throw new WorkerRouteBlockedException("Cannot identify greenhouse interior");
        return (door, inward);
    }

    private static List<Vector3> InteriorPositions(GreenhouseCrew crew, GreenhouseAreaGhost home)
    {
        var beds = Beds(home).OrderBy(bed => bed.Id, StringComparer.Ordinal).ToArray();
        var points = new List<Vector3>(); var workAreas = new List<Vector3>();
        for (int o = 0; o < beds.Length; o++)
        {
            var bed = beds[(o + crew.Slot) % beds.Length]; var visual = bed.LoadedView?.TryCast<GreenhouseModuleView>();
            if (HaulReservations.ModuleBusy(Document.Greenhouses.Values, crew, bed.Id))
            {
                if (visual?.snapPoints != null) foreach (var p in visual.snapPoints) if (p != null && p.transform != null) workAreas.Add(p.Location.position);
                workAreas.Add(bed.Position + bed.Rotation * new Vector3(0, 0, 1.2f));
                continue;
            }
            if (visual?.snapPoints != null) foreach (var p in visual.snapPoints) if (p != null && p.transform != null) points.Add(p.Location.position);
            points.Add(bed.Position + bed.Rotation * new Vector3((crew.Slot % 3 - 1) * .6f, 0, 1.2f));
        }
        if (points.Count == 0) points.Add(home.Position + home.Rotation * new Vector3((crew.Slot - 2) * .7f, 0, 0));
        foreach (var center in points.ToArray()) foreach (var offset in new[]
        {
            new Vector3(.9f,0,0), new Vector3(-.9f,0,0), new Vector3(0,0,.9f), new Vector3(0,0,-.9f),
            new Vector3(.9f,0,.9f), new Vector3(-.9f,0,-.9f), new Vector3(.9f,0,-.9f), new Vector3(-.9f,0,.9f)
        }) points.Add(center + offset);
        points.RemoveAll(point => !WorkerSpace(point, workAreas));
        if (points.Count == 0) throw new WorkerRouteBlockedException("Waiting for a free staff position");
        return points;
    }

    private static bool EnterGreenhouse(GreenhouseCrew crew, GreenhouseAreaGhost home, AgentGhost agent, float seconds = 0f)
    {
        if (!agent.HasLoadedView) return true;
        var walker = GardenWalkerFor(agent);
        RestoreGardenPose(crew, home, walker);
        var bodies = WorkerBodies(crew, agent);
        var position = walker.Character != null ? walker.Character.ThisTransform.position : agent.Position;
        if (InsideGarden(walker.Area, position))
        {
            if (!WorkerSpace(position, bodies))
                GardenWalk(crew, home, walker, home.Id + "/separate", InteriorPositions(crew, home), 0,
                    teleport: true);
            else agent.Position = position;
            return true;
        }
        return GardenThreshold(crew, home, walker, true, seconds);
    }

    internal static int SupplyRestaurant(VenueAreaGhost venue)
    {
        if (!Enabled || !Ready || StorageError != null || !venue.PlayerOwned) return 0;
        var before = Document.Greenhouses.Values.Sum(c => c.Metrics.Delivered);
        ClockCommitted();
        return (int)Math.Min(int.MaxValue, Document.Greenhouses.Values.Sum(c => c.Metrics.Delivered) - before);
    }

    private static bool OnDuty(GreenhouseCrew crew) => crew.Options.Working(Now) && !CurfewManager.IsCurfewInEffect && !CurfewManager.IsInCurfew((int)(Now % 86400 / 3600));

    private static void EndDuty(GreenhouseCrew crew, GreenhouseAreaGhost home, AgentGhost worker)
    {
        EndTimedDuty(crew, home);
    }

    private static void EndTimedDuty(GreenhouseCrew crew, GreenhouseAreaGhost home)
    {
        crew.NativeOffDuty = crew.LeavingDuty = true; crew.RetryAfter = 0;
        crew.ReleaseShipment();
        supplyTrips.Remove(crew.Key);
        var inventory = Inventory(crew);
        if (home != null) inventory.ReturnCargo();
        crew.Job = inventory.Cargo.ItemCount == 0 ? new() : new() { Phase = HaulPhase.Return };
        crew.Status = inventory.Cargo.ItemCount == 0 ? "Off shift · at home" : "Off shift · cargo retained";
    }

    internal static void ApplyDeliveryOptions(GreenhouseCrew owner, HaulOptions options)
    {
        if (StorageError != null) throw new InvalidOperationException(StorageError);
        options.Validate();
        foreach (var (crew, proposed) in Document.Greenhouses.Values.Where(c => c.Options.EnableDelivery && c.Options.CanDeliver != options.CanDeliver).Select(c => (c, new HaulOptions { AutoPlant = c.Options.AutoPlant, AutoHarvest = c.Options.AutoHarvest, EnableDelivery = c.Options.EnableDelivery, AnyCrop = c.Options.AnyCrop, CanDeliver = options.CanDeliver, TimedShift = c.Options.TimedShift, ShiftStart = c.Options.ShiftStart, ShiftEnd = c.Options.ShiftEnd })).ToArray())
        {
            crew.Options = proposed;
            if (crew.Role == HaulRole.Staff && crew.Job.RouteAttempts >= 8 && crew.Job.Phase != HaulPhase.Faulted)
            {
                crew.Job.RouteAttempts = 0; crew.RetryAfter = 0;
            }
            if (crew.Role == HaulRole.Staff && crew.Job.Phase == HaulPhase.Idle)
            {
                crew.LastDepartureSlot = -1; crew.RetryAfter = 0;
            }
        }
    }

    internal static int Incoming(GreenhouseCrew crew, string venue, string crop)
    {
        var raw = Enabled && StorageError == null
            ? HaulReservations.Incoming(new[] { crew }, venue, crop, Now) : 0;
        if (raw <= 0) return 0;
        var greenhouse = Home(crew.Greenhouse);
        bool active = greenhouse != null && PlayerManager.Instance.LocalPlayer.IsOwningProperty(greenhouse.Property);
        if (crew.Job.Phase is HaulPhase.Outbound or HaulPhase.MoveDepart) active &= !crew.Job.HarvestCommitted &&
            GhostManager.Instance._ghostsDictionary.TryGetValue(crew.Job.Module, out var module) &&
            module.TryCast<GreenhouseModuleGhost>()?.ReadyForHarvest is true;
        if (crew.Job.Phase is HaulPhase.Carrying or HaulPhase.DeliveryDepart)
            active &= HaulInventory.Instances(Inventory(crew).Cargo, crop)
                    .Count(i => i.Freshness != FoodFreshness.Spoiled) >= raw;
        if (!active) { crew.ReleaseShipment(); return 0; }
        return raw;
    }

    internal static int Incoming(string venue, string crop) =>
        (int)Math.Min(int.MaxValue, Document.Greenhouses.Values.Sum(crew => (long)Incoming(crew, venue, crop)));

    internal static void Tick(AgentGhost agent, float deltaTime)
    {
        ClockCommitted();
    }
}
