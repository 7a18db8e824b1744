// Stand-in for the game's ghost system (Nivalis.GhostSystem: Ghost, AreaGhost, GhostManager, GhostReference,
// GhostAISpotReference, IGhostView, StaticGhostViewBase, GhostSystemInitializer; Nivalis.GhostSystem.WanderPoint) used by
// the greenhouse workers (HaulerRuntime, HaulSpawn) and shared with the other parts. A ghost is the
// simulated object of the world; its view (a MonoBehaviour) exists while the ghost's scene is the loaded one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Nivalis.GhostSystem.Ai;
using UnityEngine;

namespace Nivalis.GhostSystem
{
    /// <summary>The loaded view of a ghost (an Agent, a StaticGhostViewBase, a module view ...).</summary>
    public partial interface IGhostView { }

    public static partial class GhostViewCasts
    {
        public static T TryCast<T>(this IGhostView view) where T : Il2CppObjectBase => view as T;
    }

    public partial struct GhostTransform
    {
        public Vector3 Position;
        public Quaternion Rotation;
    }

    public partial class Ghost : Il2CppSystem.Object
    {
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
        public int SceneIndex { get; set; } = -1;
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; } = Quaternion.identity;
        public IGhostView LoadedView { get; set; }
        public bool HasLoadedView => LoadedView is UnityEngine.Object view && view != null;
        public bool HasView => HasLoadedView;
        public GhostTransform Transform => new() { Position = Position, Rotation = Rotation };
    }

    /// <summary>A placed area (a greenhouse, a venue) whose view holds the area's AI spots.</summary>
    public partial class AreaGhost : Ghost
    {
        public IGhostView View => LoadedView;
    }

    public partial struct GhostReference<T> where T : Ghost
    {
        public T Value { get; set; }
        public bool HasValue => Value != null;
    }

    /// <summary>An AI spot of a ghost's view: its index in the view's spot list and its offset from the ghost.</summary>
    public partial struct GhostAISpotReference
    {
        public int SpotId;
        public Vector3 PositionOffset;
        public Vector3 GetPosition(Ghost ghost) => ghost.Position + ghost.Rotation * PositionOffset;
    }

    public partial class StaticGhostViewBase : MonoBehaviour, IGhostView
    {
        public Il2CppSystem.Collections.Generic.List<Ai.AISpot> _spots;
        /// <summary>Collects the view's AI spots (the AISpot components below it).</summary>
        public void RegisterSpotsInternal() => _spots = new(GetComponentsInChildren<Ai.AISpot>(true));
    }

    public partial class GhostManager : Singleton<GhostManager>
    {
        public static bool HasInstance => Instance != null;
        public bool IsSystemInitialized { get; set; } = true;
        /// <summary>The scene whose ghosts have views (the one the player is in).</summary>
        public int LoadedScene { get; set; }
        public Il2CppSystem.Collections.Generic.List<Ghost> Ghosts = new();
        public Il2CppSystem.Collections.Generic.Dictionary<string, Ghost> _ghostsDictionary = new();
        public Il2CppSystem.Collections.Generic.List<AgentGhost> _agentGhosts = new();
        public Il2CppSystem.Collections.Generic.List<Ghost> _registrationList = new();
        public Il2CppSystem.Collections.Generic.List<Ghost> _registrationListDoubleBuffer = new();

        public void RegisterGhostImmediate(Ghost ghost)
        {
            if (_ghostsDictionary.ContainsKey(ghost.Id)) return;
            Ghosts.Add(ghost); _ghostsDictionary[ghost.Id] = ghost;
            if (ghost is AgentGhost agent) _agentGhosts.Add(agent);
        }

        public void DeregisterGhostImmediate(AgentGhost ghost)
        {
            Ghosts.Remove(ghost); _ghostsDictionary.Remove(ghost.Id); _agentGhosts.Remove(ghost);
            if (ghost.LoadedView is MonoBehaviour view && view != null) UnityEngine.Object.DestroyImmediate(view.gameObject);
            ghost.LoadedView = null;
        }

        /// <summary>Registers the ghosts queued for registration.</summary>
        public void FlushGhostOperationQueues()
        {
            foreach (var ghost in _registrationList.ToArray().Concat(_registrationListDoubleBuffer.ToArray())) RegisterGhostImmediate(ghost);
            _registrationList.Clear(); _registrationListDoubleBuffer.Clear();
        }

        public static void TransferGhostToScene(AgentGhost ghost, int sceneIndex, GhostTransform transform)
        {
            ghost.SceneIndex = sceneIndex; ghost.Position = transform.Position; ghost.Rotation = transform.Rotation;
        }

        /// <summary>Gives the agent a view while it is in the loaded scene and takes it away otherwise.</summary>
        public void UpdateGhostViewPresence(AgentGhost ghost)
        {
            bool present = ghost.SceneIndex >= 0 && ghost.SceneIndex == LoadedScene && _ghostsDictionary.ContainsKey(ghost.Id);
            if (present == ghost.HasLoadedView) return;
            if (present)
            {
                var body = new GameObject("Agent " + ghost.Id);
                var view = body.AddComponent<Agent>();
                var prefab = ghost.Person?.CharacterPrefab;
                var character = prefab != null ? UnityEngine.Object.Instantiate(prefab, body.transform).GetComponentInChildren<Character>(true) : null;
                if (character == null) { var visual = new GameObject("Character"); visual.transform.SetParent(body.transform, false); character = visual.AddComponent<Character>(); }
                view.MyGhost = ghost; view.Character = character; character.Agent = view;
                body.transform.SetPositionAndRotation(ghost.Position, ghost.Rotation);
                ghost.LoadedView = view;
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(((MonoBehaviour)ghost.LoadedView).gameObject);
                ghost.LoadedView = null;
            }
            OnGhostViewChanged(ghost);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGhostViewChanged(Ghost ghost) { }
    }

    /// <summary>Spawns people into the world at wander points.</summary>
    public partial class GhostSystemInitializer : MonoBehaviour
    {
        public void SpawnPersonAgentGhost(Person person,
            Il2CppSystem.Collections.Generic.List<WanderPoint.WanderPointGhost> points,
            Il2CppSystem.Collections.Generic.Dictionary<int, Il2CppSystem.Collections.Generic.List<WanderPoint.WanderPointGhost>> pointsByScene)
        {
            if (points.Count == 0) return;
            var point = points[0];
            var ghost = new AgentGhost { Person = person, SceneIndex = point.SceneIndex, Position = point.Spot.GetPosition(point) };
            GhostManager.Instance.RegisterGhostImmediate(ghost);
            person.RuntimeData.MyGhost = new GhostReference<AgentGhost> { Value = ghost };
        }
    }
}

namespace Nivalis.GhostSystem.WanderPoint
{
    public enum WanderPointArea { None, Pedestrians, Vehicles }

    public partial class WanderPointGhost : Ghost
    {
        public WanderPointArea Area { get; set; } = WanderPointArea.Pedestrians;
        public int TrafficLimit { get; set; } = 20;
        public Il2CppSystem.Collections.Generic.List<WanderPointGhost> Neighbours { get; set; } = new();
        public bool Passable { get; set; } = true;
        public GhostAISpotReference Spot { get; set; }
    }

    public partial class WanderPointManager : Singleton<WanderPointManager>
    {
        /// <summary>Walking distance along the wander-point graph from the point nearest the origin to the point nearest
        /// the target (scenes are joined where their points are neighbours); -1 without a connection.</summary>
        public float AppendNodePathDistance(int scene, Vector3 origin, int targetScene, Vector3 target)
        {
            var points = GhostManager.Instance.Ghosts.ToArray().OfType<WanderPointGhost>().ToList();
            WanderPointGhost Nearest(int s, Vector3 p) => points.Where(w => w.SceneIndex == s).OrderBy(w => Vector3.Distance(w.Position, p)).FirstOrDefault();
            WanderPointGhost from = Nearest(scene, origin), to = Nearest(targetScene, target);
            if (from == null || to == null) return -1f;
            var distance = new Dictionary<WanderPointGhost, float> { [from] = 0f };
            var open = new List<WanderPointGhost> { from };
            while (open.Count > 0)
            {
                var current = open.OrderBy(w => distance[w]).First(); open.Remove(current);
                if (current == to) return distance[to] + Vector3.Distance(origin, from.Position) + Vector3.Distance(to.Position, target);
                foreach (var next in current.Neighbours)
                {
                    float d = distance[current] + Vector3.Distance(current.Position, next.Position);
                    if (distance.TryGetValue(next, out var known) && known <= d) continue;
                    distance[next] = d; open.Add(next);
                }
            }
            return -1f;
        }
    }
}
