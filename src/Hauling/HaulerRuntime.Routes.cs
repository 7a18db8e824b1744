/*
 * Checks whether a ghost's loaded view still holds the spot a stored reference points to, removes
 * the doorway and worker spots this class tracks, and estimates a crew's travel time to a target
 * ghost. A route uses the waypoint graph's path distance when it yields one, otherwise
 * straight-line legs to the nearest wander point in each scene. District hops and the crew's
 * efficiency go to HaulTiming.Travel either way. The tracking lists are cleared at once, while the
 * queued removals run through CleanupRetries.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.WanderPoint;
using UnityEngine;
using UnityEngine.AI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using NivalisUnofficialPatch.Core;

namespace NivalisUnofficialPatch.Hauling;

internal static partial class HaulerRuntime
{
    internal static bool HasLoadedSpot(Ghost target, GhostAISpotReference reference)
    {
        if (!target.HasLoadedView || reference.SpotId < 0) return false;
        var view=target.LoadedView;
        var staticView=view?.TryCast<StaticGhostViewBase>();
        if(staticView!=null&&staticView._spots==null)staticView.RegisterSpotsInternal();
        var spots=staticView?._spots;
        // A static view is tried first, then a greenhouse module view, then an agent; each builds
        // its spot list on first use.
        if(staticView==null){var greenhouse=view?.TryCast<GreenhouseModuleView>();if(greenhouse!=null){if(greenhouse._spots==null)greenhouse.RegisterSpotsInternal();spots=greenhouse._spots;}else{var customer=view?.TryCast<Agent>();if(customer!=null){if(customer._spots==null)customer.RegisterSpotsInternal();spots=customer._spots;}}}
        int index=reference.SpotId;if(spots==null||index>=spots.Count)return false;var spot=spots[index];
        // Matches only within 0.1 units of the offset rotated by the target's rotation (squared
        // distance below 0.01).
        return spot!=null&&(spot.transform.position-(target.Position+target.Rotation*reference.PositionOffset)).sqrMagnitude<0.01f;
    }
    private static void ReleaseDoorSpots()
    {
        // The slot is set to null rather than removed, so the positions of later spots, which
        // SpotId indexes, stay the same.
        var cleanup=new CleanupWork();foreach(var passage in doorPassages)foreach(var spot in new[]{passage.Outside,passage.Inside})cleanup.Add("Greenhouse doorway removal",()=>{if(spot==null)return;if(passage.Area!=null){var spots=passage.Area._spots;if(spots!=null){var index=spots.IndexOf(spot);if(index>=0)spots[index]=null;}}UnityEngine.Object.Destroy(spot.gameObject);});
        doorPassages.Clear();CleanupRetries.Submit(cleanup);
    }
    private static void ReleaseWorkSpots()
    {
        // The owner is touched only while it is still a live Unity object.
        var cleanup=new CleanupWork();foreach(var entry in workEndpoints)cleanup.Add("Worker interaction removal",()=>{if(entry.Spot==null)return;if(entry.Owner.TryCast<UnityEngine.Object>()!=null){var spots=entry.Owner.TryCast<GreenhouseModuleView>()?._spots??entry.Owner.TryCast<Agent>()?._spots;if(spots!=null){var index=spots.IndexOf(entry.Spot);if(index>=0)spots[index]=null;}}UnityEngine.Object.Destroy(entry.Spot.gameObject);});
        workEndpoints.Clear();CleanupRetries.Submit(cleanup);
    }
    /// <summary>
    /// Ignores height: points (0,5,0) and (3,0,4) are 5 apart.
    /// </summary>
    private static double Horizontal(Vector3 a,Vector3 b)=>Math.Sqrt((double)(a.x-b.x)*(a.x-b.x)+(double)(a.z-b.z)*(a.z-b.z));
    private static double LocalLeg(int scene,Vector3 point,out int missing)
    {
        var best=double.PositiveInfinity;
        if(GhostManager.HasInstance)foreach(var ghost in GhostManager.Instance.Ghosts)if(ghost.SceneIndex==scene&&NativeTypes.Is<WanderPointGhost>(ghost))best=Math.Min(best,Horizontal(point,ghost.Position));
        // A scene with no wander point gives a leg of 0 and reports one missing leg.
        missing=double.IsFinite(best)?0:1;return missing==0?best:0;
    }
    private static int SectorHops(int from,int to)
    {
        if(from==to)return 0;
        // Known hop counts are raised to at least 1, and unknown ones count as 1.
        if(Singleton<TravelUnlockManager>.InstanceExist()){var source=Singleton<TravelUnlockManager>.Instance.worldLocations.FirstOrDefault(l=>l.SceneIndex==from);var destination=Singleton<TravelUnlockManager>.Instance.worldLocations.FirstOrDefault(l=>l.SceneIndex==to);if(source!=null&&destination!=null&&SupplierSelection.DistrictHops(source.Pointer,SupplierSelectionPatch.Connections).TryGetValue(destination.Pointer,out var hops))return Math.Max(1,hops);}
        return 1;
    }
    private static int CalculateRoute(GreenhouseCrew crew,int scene,Vector3 origin,Ghost target)
    {
        if(scene==target.SceneIndex)return HaulTiming.Travel(Horizontal(origin,target.Position),0,Efficiency(crew));
        var hops=SectorHops(scene,target.SceneIndex);float real=-1;
        try{var waypoints=WanderPointManager.Instance;if(waypoints!=null)real=waypoints.AppendNodePathDistance(scene,origin,target.SceneIndex,target.Position);}
        catch(Exception error){Plugin.ModLog.LogWarning("Greenhouse travel distance unavailable; using sector estimate: "+error.Message);}
        // A negative or non-finite path distance, or a thrown error, falls back to the two
        // nearest-wander-point legs plus their missing count.
        return real>=0&&float.IsFinite(real)?HaulTiming.Travel(real,hops,Efficiency(crew)):HaulTiming.Travel(LocalLeg(scene,origin,out var fromMissing)+LocalLeg(target.SceneIndex,target.Position,out var toMissing),hops,Efficiency(crew),fromMissing+toMissing);
    }
}
