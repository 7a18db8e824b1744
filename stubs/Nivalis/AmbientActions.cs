// Stand-in for the game's ambient spawn points (Nivalis.GhostSystem.FakePoint), the idle and venue-worker action types
// (Nivalis.GhostSystem.Ai.IdleAgentAction; Nivalis.GhostSystem.CustomerLoop.VenueWorkerAgentActionType,
// IdleAtWorkplaceActionType) and the agent view's visibility, used by the runtime scheduler and StaffWalking.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Nivalis.GhostSystem
{
    // An ambient crowd point: Populate places one ambient occupant under it, Remove takes them away.
    public partial class FakePoint : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDisable() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Populate() => new GameObject("Ambient occupant").transform.SetParent(transform, false);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Remove() { foreach (Transform child in transform) UnityEngine.Object.Destroy(child.gameObject); }
    }
}

namespace Nivalis.GhostSystem.Ai
{
    public partial class IdleAgentAction : AgentActionType { }

    public partial class Agent
    {
        public bool Visible;
        public bool IsInitialized => MyGhost != null;
        public Person Person => MyGhost?.Person;
    }
}

namespace Nivalis.GhostSystem.CustomerLoop
{
    public partial class VenueWorkerAgentActionType : Nivalis.GhostSystem.Ai.AgentActionType { }
    public partial class IdleAtWorkplaceActionType : VenueWorkerAgentActionType { }
}
