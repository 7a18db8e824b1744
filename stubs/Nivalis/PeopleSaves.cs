// Stand-in for the game's ghost and people save records (Nivalis.GhostSystem: Ghost.Load, GhostReference ids,
// GhostManager.GetGhostByViewId; Nivalis.GhostSystem.Ai: PersonDataManagerSave, IAgentReservable, the manager's
// and customers' action types; Nivalis.GhostSystem.CustomerLoop: TableGhost, complaints) used by prepared-save
// recovery (SaveRecovery), the shopping notices (ShoppingNoticeOwner) and ManagerComplaintPatch.
// A ghost's save record holds its scene and position; its prefab is its type. The people packet holds, per person,
// its Guid and the id of its ghost.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.GhostSystem.CustomerLoop.StaffTaskQueue;
using UnityEngine;
using IL = Il2CppSystem.Collections.Generic;

namespace Nivalis.GhostSystem
{
    public partial class Ghost
    {
        public void WritePayload(BinaryWriter w) { w.Write(SceneIndex); w.Write(Position.x); w.Write(Position.y); w.Write(Position.z); }

        /// <summary>Reads one ghost record and queues the ghost for registration; false when it can't be made.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Load(SaveReader reader, string id, ref string prefabId)
        {
            var type = typeof(Ghost).Assembly.GetType(prefabId);
            if (type == null || !typeof(Ghost).IsAssignableFrom(type)) throw new InvalidDataException("Unknown ghost prefab: " + prefabId);
            var r = reader.Reader.reader;
            var ghost = (Ghost)Activator.CreateInstance(type);
            ghost.Id = id; ghost.SceneIndex = r.ReadInt32(); ghost.Position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            GhostManager.Instance._registrationList.Add(ghost);
            return true;
        }
    }

    public partial struct GhostReference<T> where T : Ghost
    {
        private string referencedId;
        public static GhostReference<T> Null => default;
        public string ReferencedId { get => Value != null ? Value.Id : referencedId; set => referencedId = value; }
        public bool IsNull => string.IsNullOrEmpty(ReferencedId);
    }

    public partial class GhostManager
    {
        public Ghost GetGhostByViewId(string viewId) => viewId != null && _ghostsDictionary.TryGetValue(viewId, out var ghost) ? ghost : null;
    }
}

namespace Nivalis.GhostSystem.Ai
{
    public partial class PersonSaveData : Il2CppSystem.Object
    {
        public string PersonGuid = "";
        public GhostReference<AgentGhost> Ghost;
    }

    public partial class PersonDataManagerSave : ISavePacket
    {
        public IL.List<Il2CppSystem.ValueTuple<string, PersonSaveData>> Persons = new();

        public static PersonDataManagerSave Create(PersonDataManager manager)
        {
            var save = new PersonDataManagerSave();
            foreach (var person in manager?.database.People.ToArray() ?? [])
                save.Persons.Add(new(person.Guid, new PersonSaveData { PersonGuid = person.Guid, Ghost = person.RuntimeData?.MyGhost ?? default }));
            return save;
        }

        public void Write(BinaryWriter w)
        {
            w.Write(Persons.Count);
            foreach (var person in Persons) { w.Write(person.Item1); w.Write(person.Item2.PersonGuid); w.Write(person.Item2.Ghost.ReferencedId ?? ""); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(SaveReader reader)
        {
            var r = reader.Reader.reader;
            Persons.Clear();
            for (int i = r.ReadInt32(); i > 0; i--)
                Persons.Add(new(r.ReadString(), new PersonSaveData { PersonGuid = r.ReadString(), Ghost = new() { ReferencedId = r.ReadString() } }));
        }
    }

    public partial class PersonDataManager
    {
        /// <summary>A loaded people packet: the saved people it holds stay and get their ghost; an entry whose person it doesn't
        /// hold is skipped (its ghost keeps no person); the others leave.</summary>
        public void Apply(PersonDataManagerSave save)
        {
            var known = database.People.ToArray().ToDictionary(p => p.Guid);
            database.People.Clear();
            foreach (var entry in save.Persons)
            {
                if (!known.TryGetValue(entry.Item2.PersonGuid, out var person)) continue;
                if (person.RuntimeData == null) person.InitializeRuntimeData();
                var ghost = GhostManager.Instance.GetGhostByViewId(entry.Item2.Ghost.ReferencedId) as AgentGhost;
                person.RuntimeData.MyGhost = new GhostReference<AgentGhost> { Value = ghost };
                if (ghost != null) ghost.Person = person;
                database.People.Add(person);
            }
        }
    }

    /// <summary>Something agents reserve (a table, a seat); a wrapper over the reservable object.</summary>
    [Il2CppInterop.Runtime.InteropTypes.Il2CppInterface]
    public partial class IAgentReservable : Il2CppSystem.Object
    {
        public IAgentReservable(IntPtr pointer) : base(pointer) { }
        private TableGhost Target => FromPointer(Pointer) as TableGhost;
        public GhostReference<Ghost> ReservedBy
        {
            get => Target?.ReservedBy ?? GhostReference<Ghost>.Null;
            set { if (Target != null) Target.ReservedBy = value; }
        }
    }

    public partial class AgentGhost
    {
        public VisitVenueAgentActionType.State VisitVenueState { get; set; }
    }

    /// <summary>The manager's work at its venue.</summary>
    public partial class ManageAgentActionType : AgentActionType
    {
        public partial class ManageSubaction : AgentSubAction
        {
            public float Budget = 1000f;

            /// <summary>The manager restocks the venue it works at and announces what was spent ("Manager_Buy").</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void Tick(AgentGhost agent, ActionState state, float deltaTime)
            {
                var venue = agent.Person?.RuntimeData?.WorksAt?.Ghost?.TryCast<VenueAreaGhost>();
                if (venue == null) return;
                var wallet = Singleton<PlayerManager>.Instance.LocalPlayer.Inventory;
                int before = wallet.Money;
                venue.BuyIngredients(Budget);
                if (wallet.Money < before && NotificationManager.InstanceExist())
                    NotificationManager.Instance.ShowMessage("Manager_Buy", null, new[] { "Ingredients for " + ((before - wallet.Money) / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " LIM" });
            }
        }
    }

    public partial class ManageComplaintAgentActionType : AgentActionType
    {
        public partial class State : ActionState
        {
            public ManageComplaintTask Task;
        }

        public partial class ResolveComplaintSubAction : AgentSubAction
        {
            /// <summary>The manager starts resolving the complaint: the customer is being talked to.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Enter(State state)
            {
                var visit = state?.Task?.Customer?.TryCast<AgentGhost>()?.VisitVenueState;
                if (visit != null) visit.Interaction = CustomerInteraction.Talking;
            }
        }
    }

    public partial class VisitVenueAgentActionType : AgentActionType
    {
        public partial class State : ActionState
        {
            public ComplaintReason ComplaintReason;
            public CustomerInteraction Interaction;
        }
    }
}

namespace Nivalis.GhostSystem.CustomerLoop
{
    public enum ComplaintReason { None, WaitTime, Food, Price }

    public enum CustomerInteraction { None, Talking }

    public partial class TableGhost : Ghost
    {
        public GhostReference<Ghost> Parent;
        public GhostReference<Ghost> ReservedBy;
    }
}

namespace Nivalis.GhostSystem.CustomerLoop.StaffTaskQueue
{
    public partial class ManageComplaintTask : Il2CppSystem.Object
    {
        public bool IsCompleted;
        public Ghost Customer;
    }
}
