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
        var static_=view?.TryCast<StaticGhostViewBase>();
        if(static_!=null&&static_._spots==null)static_.RegisterSpotsInternal();
        var spots=static_?._spots;
        if(static_==null){var greenhouse=view?.TryCast<GreenhouseModuleView>();if(greenhouse!=null){if(greenhouse._spots==null)greenhouse.RegisterSpotsInternal();spots=greenhouse._spots;}else{var customer=view?.TryCast<Agent>();if(customer!=null){if(customer._spots==null)customer.RegisterSpotsInternal();spots=customer._spots;}}}
        int index=reference.SpotId;if(spots==null||index>=spots.Count)return false;var spot=spots[index];
        return spot!=null&&(spot.transform.position-(target.Position+target.Rotation*reference.PositionOffset)).sqrMagnitude<0.01f;
    }
    private static bool GardenDoor(GreenhouseCrew crew,GreenhouseAreaGhost home,AgentGhost agent,bool enter)
    {
        if(crew.Role!=WorkerRole.Gardener)return true;
        if(agent.SceneIndex!=home.SceneIndex)return !enter||Move(crew,agent,home,Pickup(crew,home));
        if(!agent.HasLoadedView)return true;
        try{return CrossGardenDoor(crew,home,agent,enter);}catch(Exception e) when (e is not WorkerWorldPendingException and not WorkerRouteBlockedException){throw new WorkerEndpointException("Could not cross the greenhouse doorway",e);}
    }
    private static bool CrossGardenDoor(GreenhouseCrew crew,GreenhouseAreaGhost home,AgentGhost agent,bool enter)
    {
        var area=home.LoadedView?.TryCast<GreenhouseArea>();if(area==null)throw new WorkerWorldPendingException("Waiting for greenhouse doorway");
        var customer=agent.LoadedView?.TryCast<Agent>();var body=customer?.Character;if(body==null)throw new WorkerWorldPendingException("Waiting for gardener presentation");
        var target=body.ThisTransform.position;
        // A retired door may survive its greenhouse after Unity destruction; never query either object.
        doorPassages.RemoveAll(p=>p.Area==null||p.Door==null);
        // One cached passage allows both directions for as long as the same sealed door remains this greenhouse's unique entrance.
        var passage=doorPassages.FirstOrDefault(p=>p.Area.Pointer==area.Pointer);
        if(passage==null){
            if(doorPassages.Count>=128||!CleanupRetries.CanCreate)throw new InvalidOperationException("Greenhouse doorway cleanup or capacity unresolved.");
            GreenhouseDoor door=null;foreach(var candidate in UnityEngine.Object.FindObjectsOfType<GreenhouseDoor>()){var a=candidate.greenhouseArea;if(a!=null&&a.Pointer==area.Pointer){if(door!=null)throw new WorkerRouteBlockedException("Greenhouse has multiple unverified entrances");door=candidate;}}
            if(door==null)throw new WorkerWorldPendingException("Waiting for greenhouse door");
            if(door.locked)throw new WorkerRouteBlockedException("Greenhouse door is locked");
            var center=door.transform.position;var inward=door.transform.forward;inward.y=0;inward.Normalize();var sum=Vector3.zero;var n=0;foreach(var bed in Beds(home)){sum+=bed.Position;n++;}if(n==0)return true;sum/=n;var side=Vector3.Dot(sum-center,inward);if(Math.Abs(side)<.5f)throw new WorkerRouteBlockedException("Cannot identify greenhouse door sides");if(side<0)inward=-inward;
            passage=new DoorPassage(area,door,center,inward,null,null);doorPassages.Add(passage);
        }
        // Every crossing remains contingent on the authored lockable door and occupier's ownership.
        if(passage.Door.locked||!Singleton<PlayerManager>.Instance.LocalPlayer.IsOwningProperty(home.Property))throw new WorkerRouteBlockedException("Greenhouse door is locked or property is no longer owned");
        if(!WorkerInteriorNavigation.Ensure(area,passage.Door,crew.Greenhouse)){crew.Status="Preparing greenhouse walking paths";return false;}
        var insideSide=DoorSide(target,passage.Center,passage.Inward,true)&&WorkerInteriorNavigation.Contains(area,target);
        if(insideSide==enter)return true;
        if(passage.Inside==null||passage.Outside==null){
            // Validate the center and both candidates before creating any endpoint.
            var center=passage.Center;var inward=passage.Inward;var navigation=body.Movement.Agent;if(navigation.agentTypeID!=0||navigation.areaMask==0)throw new WorkerRouteBlockedException("Unsupported gardener navigation type");
            if(!DoorLanding(center,inward,navigation,out var insideLanding)||!DoorLanding(center,-inward,navigation,out var outsideLanding))throw new WorkerRouteBlockedException("No clear walkable landing on both sides of greenhouse door");
            GameObject outsideObject=null,insideObject=null;
            try{outsideObject=new GameObject("Greenhouse doorway outside");insideObject=new GameObject("Greenhouse doorway inside");outsideObject.transform.SetParent(area.transform,true);insideObject.transform.SetParent(area.transform,true);
            outsideObject.transform.SetPositionAndRotation(outsideLanding,Quaternion.LookRotation(inward));insideObject.transform.SetPositionAndRotation(insideLanding,Quaternion.LookRotation(-inward));
            var outside=outsideObject.AddComponent<AISpot>();var inside=insideObject.AddComponent<AISpot>();outside.fake=inside.fake=true;outside.task=inside.task=HaulPresentation.Waiting;
            var updated=passage with {Outside=outside,Inside=inside};doorPassages[doorPassages.IndexOf(passage)]=updated;passage=updated;}
            catch{if(outsideObject!=null)UnityEngine.Object.Destroy(outsideObject);if(insideObject!=null)UnityEngine.Object.Destroy(insideObject);throw;}
        }
        var spot=enter?passage.Outside:passage.Inside;var localSpotId=area.GetSpotId(spot);if(localSpotId<0)localSpotId=area.RegisterSpot(spot);var relative=Quaternion.Inverse(home.Rotation)*(spot.transform.position-home.Position);
        crew.Status=enter?"Entering greenhouse":"Leaving greenhouse";
        if(!Move(crew,agent,home,new GhostAISpotReference(localSpotId,relative,AISpot.SpotType.Standard)))return false;
        if(Vector3.Distance(body.ThisTransform.position,spot.transform.position)>.75f)return false;
        // Validate the opposite landing before opening/crossing; a cluttered side must not teleport an actor into furniture.
        var movement=body.Movement;var navigation2=movement.Agent;
        var otherLanding=(enter?passage.Inside:passage.Outside).transform.position;
        if(!NavMesh.SamplePosition(otherLanding,out var other,.25f,navigation2.areaMask)||(other.position-otherLanding).sqrMagnitude>.0625f||!HaulArrival.Clear(other.position,navigation2))throw new WorkerRouteBlockedException("Greenhouse doorway landing is occupied or unavailable");
        passage.Door.Opened=true;body.CancelAction();HaulPresentation.Cancel(agent);var wasEnabled=navigation2.enabled;Exception failure=null;
        try{movement.EnableAgent(true);if(!navigation2.Warp(other.position))throw new WorkerRouteBlockedException("Gardener could not cross greenhouse threshold");body.ThisTransform.SetPositionAndRotation(other.position,Quaternion.LookRotation(enter?passage.Inward:-passage.Inward));body.Snap=true;customer.SnapToView();}
        catch(Exception e){failure=e;}
        try{if(!wasEnabled)movement.EnableAgent(false);}catch(Exception e){failure=failure==null?e:new AggregateException("Door crossing and navigation restoration failed",failure,e);}
        if(failure!=null)ExceptionDispatchInfo.Capture(failure).Throw();
        crew.Job.RouteIssued=false;crew.Job.DirectRoute=false;crew.Job.WatchingRoute=false;crew.Job.RouteTransit="";crew.Job.RouteAttempts=0;
        return false;
    }
    private static bool DoorSide(Vector3 position,Vector3 center,Vector3 inward,bool inside)=>Vector3.Dot(position-center,inward)>=0==inside;
    private static bool DoorLanding(Vector3 center,Vector3 direction,NavMeshAgent navigation,out Vector3 landing)
    {   // Sample outside the door leaf, where a single NavMesh query cannot resolve through the wall to another heading.
        for(var attempt=0;attempt<4;attempt++){
            var sample=center+direction*(.8f+attempt*.3f);if(!NavMesh.SamplePosition(sample,out var hit,.5f,navigation.areaMask)||!float.IsFinite(hit.position.x)||!float.IsFinite(hit.position.y)||!float.IsFinite(hit.position.z)||Math.Abs(hit.position.y-center.y)>.5f||new Vector2(hit.position.x-sample.x,hit.position.z-sample.z).sqrMagnitude>.09f||Vector3.Dot(hit.position-center,direction)<.5f||!HaulArrival.Clear(hit.position,navigation))continue;
            landing=hit.position;return true;
        }
        landing=default;return false;
    }
    private static void ReleaseDoorSpots()
    {
        var cleanup=new CleanupWork();foreach(var inherited in doorPassages)foreach(var spot in new[]{inherited.Outside,inherited.Inside})cleanup.Add("Greenhouse doorway removal",()=>{if(spot==null)return;if(inherited.Area!=null){var spots=inherited.Area._spots;if(spots!=null){var index=spots.IndexOf(spot);if(index>=0)spots[index]=null;}}UnityEngine.Object.Destroy(spot.gameObject);});
        doorPassages.Clear();CleanupRetries.Submit(cleanup);
    }
    private static GhostAISpotReference SupplierSpot(AgentGhost target)
    {   // The supplier presents its dialogue interaction point, not its body position.
        if(!target.HasLoadedView)return target.DialogueSpot;
        var view=target.LoadedView?.TryCast<Agent>();var spot=view?.DialogueSpot;if(view==null||spot==null)throw new WorkerWorldPendingException("Waiting for supplier interaction");
        var local=view.GetSpotId(spot);if(local<0)throw new WorkerWorldPendingException("Waiting for supplier interaction registration");
        var relative=Quaternion.Inverse(target.Rotation)*(spot.transform.position-target.Position);
        return new GhostAISpotReference(local,relative,AISpot.SpotType.Standard);
    }
    private static GhostAISpotReference WorkSpot(GreenhouseCrew crew,AgentGhost agent,Ghost target,bool garden)
    {   // Interior wrappers must not leak raw navigation internals into job failure logs.
        try{return ResolveWorkSpot(crew,agent,target,garden);}catch(Exception error) when (error is not WorkerWorldPendingException and not WorkerRouteBlockedException)
        {throw new WorkerEndpointException("Could not prepare the worker interaction point",error);}
    }
    private static GhostAISpotReference ResolveWorkSpot(GreenhouseCrew crew,AgentGhost agent,Ghost target,bool garden)
    {   // Every targeted worker needs a stable interaction spot for cleaning, cook handoff, supplier handoff, and gardening.
        var view=target.LoadedView;
        if(view==null||!target.HasLoadedView){if(!crew.Spots.TryGetValue(target.Id,out var coordinates)){if(agent.SceneIndex!=target.SceneIndex)return new GhostAISpotReference(-1,Vector3.zero,AISpot.SpotType.Standard);throw new WorkerWorldPendingException("Waiting for work area to load");}return new GhostAISpotReference(-1,new Vector3(coordinates.X,coordinates.Y,coordinates.Z),AISpot.SpotType.Standard);}
        // Cleanup a removed target's claim even if its worker remains gone; never block a new valid claim.
        workEndpoints.RemoveAll(e=>e.Spot==null||e.Target.RemovedFromRuntime||e.Target.VisibilityRadius==0||e.Target.SceneIndex<0);
        var spot=workEndpoints.FirstOrDefault(e=>e.Target.Id==target.Id)?.Spot;
        if(spot==null){
            if (workEndpoints.Count >= 1024 || !CleanupRetries.CanCreate) throw new InvalidOperationException("Worker interaction capacity or cleanup unresolved.");
            var workerBody = agent.LoadedView?.TryCast<Agent>()?.Character; var navigation=workerBody?.Movement.Agent??HaulArrival.Navigation(PersonFor(crew));
            if(navigation.agentTypeID!=0||navigation.areaMask==0)throw new WorkerRouteBlockedException("Unsupported worker navigation settings");
            if(!NavMesh.SamplePosition(workerBody?.ThisTransform.position??agent.Position,out var start,.5f,navigation.areaMask))throw new WorkerRouteBlockedException("Worker cannot reach the nearby navigation mesh");
            var path=new NavMeshPath();
            var desired=new Pose(target.Position+target.Rotation*new Vector3(0,0,1.2f),target.Rotation*Quaternion.Euler(0,180,0));
            var greenhouse=view.TryCast<GreenhouseModuleView>();
            var sampled=false;var clear=false;;
            var connected=false;;
            if(garden&&greenhouse?.snapPoints!=null){foreach(var snap in greenhouse.snapPoints){if(snap!=null&&EvaluateWorkPose(snap.Location,ref start,navigation,path,out sampled,out clear)){connected=true;break;}}}
            else connected=EvaluateWorkPose(desired,ref start,navigation,path,out sampled,out clear);
            if(!connected)throw new WorkerRouteBlockedException(!sampled?"Work position is outside the navigation mesh":!clear?"Work position has insufficient body clearance":"No connected path from worker to work position");
            var instance=new GameObject("Greenhouse worker interaction");try{instance.transform.SetParent(view.Transform,true);instance.transform.SetPositionAndRotation(desired.position,desired.rotation);spot=instance.AddComponent<AISpot>();workEndpoints.Add(new WorkEndpoint(target,view,spot));spot.fake=true;spot.task=garden?HaulPresentation.Gardening:HaulPresentation.Waiting;}
            catch{if(spot==null)UnityEngine.Object.Destroy(instance);throw;}}
        int id=view.TryCast<GreenhouseModuleView>()is{} greenhouseView?greenhouseView.GetSpotId(spot):view.TryCast<Agent>()is{} customerView?customerView.GetSpotId(spot):throw new WorkerRouteBlockedException("Unsupported worker interaction view");
        if(id<0)
        {   // New garden beds and customers may arrive without a registered spot entry.
            if(view.TryCast<GreenhouseModuleView>() is {} gardenView) id=gardenView.RegisterSpot(spot);
            else if(view.TryCast<Agent>() is {} serviceView)id=serviceView.RegisterSpot(spot);
        }
        var relative=Quaternion.Inverse(target.Rotation)*(spot.transform.position-target.Position);
        crew.Spots[target.Id]=new HaulSpot{Id=-1,X=relative.x,Y=relative.y,Z=relative.z};
        return new GhostAISpotReference(id,relative,AISpot.SpotType.Standard);
    }
    private static void ReleaseWorkSpots()
    {
        var cleanup=new CleanupWork();foreach(var entry in workEndpoints)cleanup.Add("Worker interaction removal",()=>{if(entry.Spot==null)return;if(entry.Owner.TryCast<UnityEngine.Object>()!=null){var spots=entry.Owner.TryCast<GreenhouseModuleView>()?._spots??entry.Owner.TryCast<Agent>()?._spots;if(spots!=null){var index=spots.IndexOf(entry.Spot);if(index>=0)spots[index]=null;}}UnityEngine.Object.Destroy(entry.Spot.gameObject);});
        workEndpoints.Clear();CleanupRetries.Submit(cleanup);
    }
    private static double Horizontal(Vector3 a,Vector3 b)=>Math.Sqrt((double)(a.x-b.x)*(a.x-b.x)+(double)(a.z-b.z)*(a.z-b.z));
    private static double LocalLeg(int scene,Vector3 point,out int missing)
    {
        var best=double.PositiveInfinity;
        if(GhostManager.HasInstance)foreach(var ghost in GhostManager.Instance.Ghosts)if(ghost.SceneIndex==scene&&NativeTypes.Is<WanderPointGhost>(ghost))best=Math.Min(best,Horizontal(point,ghost.Position));
        missing=double.IsFinite(best)?0:1;return missing==0?best:0;
    }
    private static int SectorHops(int from,int to)
    {
        if(from==to)return 0;
        if(Singleton<TravelUnlockManager>.InstanceExist()){var source=Singleton<TravelUnlockManager>.Instance.worldLocations.FirstOrDefault(l=>l.SceneIndex==from);var destination=Singleton<TravelUnlockManager>.Instance.worldLocations.FirstOrDefault(l=>l.SceneIndex==to);if(source!=null&&destination!=null&&SupplierSelection.DistrictHops(source.Pointer,SupplierSelectionPatch.Connections).TryGetValue(destination.Pointer,out var hops))return Math.Max(1,hops);}
        return 1;
    }
    private static int CalculateRoute(GreenhouseCrew crew,int scene,Vector3 origin,Ghost target)
    {
        if(scene==target.SceneIndex)return HaulTiming.Travel(Horizontal(origin,target.Position),0,Efficiency(crew));
        var hops=SectorHops(scene,target.SceneIndex);float real=-1;
        try{var waypoints=WanderPointManager.Instance;if(waypoints!=null)real=waypoints.AppendNodePathDistance(scene,origin,target.SceneIndex,target.Position);}
        catch(Exception error){Plugin.ModLog.LogWarning("Greenhouse travel distance unavailable; using sector estimate: "+error.Message);}
        return real>=0&&float.IsFinite(real)?HaulTiming.Travel((float)real,hops,Efficiency(crew)):HaulTiming.Travel(LocalLeg(scene,origin,out var fromMissing)+LocalLeg(target.SceneIndex,target.Position,out var toMissing),hops,Efficiency(crew),fromMissing+toMissing);
    }
}
