using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Nivalis;
using UnityEngine;
using UnityEngine.AI;
namespace NivalisUnofficialPatch.Hauling; internal static class WorkerInteriorNavigation { static readonly Dictionary<nint,Lease> leases=new(); sealed class Lease { internal Nivalis.GreenhouseArea Area; internal string Greenhouse=""; internal Transform Space; internal int Frame; internal bool Retiring; internal readonly CleanupWork Restore=new(); }
 static NavMeshObstacle Verified(Transform group,string name,Vector3 size,Vector3 center){ var child=group.Find(name); var obstacle=child?.GetComponent<NavMeshObstacle>(); if(child==null||obstacle==null||obstacle.shape!=NavMeshObstacleShape.Box||(obstacle.size-size).sqrMagnitude>1e-4f||(obstacle.center-center).sqrMagnitude>1e-4f||child.localPosition.sqrMagnitude>1e-4f||(child.localScale-Vector3.one).sqrMagnitude>1e-4f||Quaternion.Angle(child.localRotation,Quaternion.identity)>.01f||group.localPosition.sqrMagnitude>1e-4f||(group.lossyScale-Vector3.one).sqrMagnitude>1e-4f||Quaternion.Angle(group.localRotation,Quaternion.identity)>.01f) throw new WorkerRouteBlockedException("Greenhouse navigation blockers do not match the supported layout"); return obstacle; }
 internal static bool Contains(GreenhouseArea area,Vector3 position){ if(!leases.TryGetValue(area.Pointer,out var lease)||lease.Retiring||lease.Space==null) throw new WorkerRouteBlockedException("Greenhouse interior boundary is unavailable"); var p=lease.Space.InverseTransformPoint(position); return Inside(p,new(1.2f,1.5f,-2f),new(5f,1.75f,5.5f))||Inside(p,new(1.2f,1.5f,5f),new(2f,1.75f,2.5f));}
 static bool Inside(Vector3 p,Vector3 center,Vector3 half)=>Mathf.Abs(p.x-center.x)<=half.x&&Mathf.Abs(p.y-center.y)<=half.y&&Mathf.Abs(p.z-center.z)<=half.z;
 static void Borrow(NavMeshObstacle obstacle,Lease lease){bool prior=obstacle.carving; if(prior){lease.Restore.Add("Greenhouse interior navigation restoration",()=>{if(obstacle!=null&&!obstacle.carving)obstacle.carving=prior;});obstacle.carving=false;}}
 internal static void Release(GreenhouseArea area){if(leases.TryGetValue(area.Pointer,out var lease)) Retire(area.Pointer,lease);}
 internal static void ReleaseGreenhouse(string greenhouse){foreach(var crew in HaulerRuntime.Document.Greenhouses.Values) if(crew.Greenhouse==greenhouse&&crew.IsEmployed&&crew.Role==WorkerRole.Gardener) return; foreach(var item in System.Linq.Enumerable.ToArray(leases)) if(item.Value.Greenhouse==greenhouse) Retire(item.Key,item.Value);}
 internal static void Clear(){foreach(var item in System.Linq.Enumerable.ToArray(leases)) Retire(item.Key,item.Value);}
 static void Retire(nint key,Lease lease){if(lease.Retiring)return;lease.Retiring=true;var release=new CleanupWork();release.Add("Greenhouse navigation lease release",()=>{if(!lease.Restore.Run())throw new System.InvalidOperationException("Greenhouse navigation restoration is incomplete.");leases.Remove(key);});CleanupRetries.Submit(release);}
}
