// Stand-in for the game's people and AI (Nivalis.GhostSystem.Ai: Person, PersonDataManager, RuntimePersonData, AgentGhost,
// Agent, AgentGhostSimulator, actions, commands, AISpot; Nivalis.AISpot; Nivalis.Interactables.DoDialogueActionType;
// Nivalis.SkillSystem) and the character and world pieces people use (Nivalis: Character, CharacterMovement, GreenhouseDoor,
// CurfewManager, DemographicsManager, CommonReferences), used by the greenhouse workers (HaulerRuntime,
// HaulSpawn, HaulCommands, HaulPeople, HaulResident, WorkerDoorAccess) and shared with the other parts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.SkillSystem;
using UnityEngine;
using UnityEngine.AI;
using IL = Il2CppSystem.Collections.Generic;

namespace Nivalis.GhostSystem.Ai
{
    public partial class Person
    {
        public string Guid = System.Guid.NewGuid().ToString("N");
        public GameObject CharacterPrefab;
        public Sprite Portrait;
        public bool hasStory, StaffBot, QuestHireable, isEnabled = true;
        public ScriptableObject VendorDefinition;
        public int _homeSceneIndex = -1;
        public IL.List<SkillLevelDefinition> _skills = new();
        public ActionPriorityList ActionPriorities;
        public RuntimePersonData RuntimeData;
        public void InitializeRuntimeData() => RuntimeData = new RuntimePersonData(this);
    }

    /// <summary>The actions a person's AI chooses from, by priority.</summary>
    public partial class ActionPriorityList : ScriptableObject { }

    public partial class PersonDatabase : Il2CppSystem.Object
    {
        public IL.List<Person> People = new();
    }

    public partial class PersonDataManager : Singleton<PersonDataManager>
    {
        public PersonDatabase database = new();
        public AgentActionType DefaultScheduleAction;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeProviderData() { }
        /// <summary>Gives every person in the database its runtime data.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeInternal() { foreach (var person in database.People) if (person.RuntimeData == null) person.InitializeRuntimeData(); }
        public void UnregisterPerson(Person person) => database.People.Remove(person);
    }

    /// <summary>A person's live state: job, wage, working hours, skills and ghost. Wages are LIM per 8-hour day.</summary>
    public partial class RuntimePersonData : Il2CppSystem.Object
    {
        public bool HasWork, Hireable;
        public object Tasks;
        public Venue WorksAt;
        public Vector2 WorkingHours;
        public int BaseWorkingHours = 8;
        public int Wage;
        public IL.Dictionary<SkillDefinition, float> Skills = new();
        public DemographicGroup DemographicGroup;
        public int WanderSceneIndex = -1;
        public GhostReference<AgentGhost> MyGhost;
        public RuntimePersonData(Person person) { }

        /// <summary>Minimum (x) and base (y) day wage: 100 LIM plus 50 per level of the person's best skill.</summary>
        public Vector2Int CalculateBaseWage()
        {
            int level = 0;
            foreach (var skill in Skills) if (skill.Key != null) level = Math.Max(level, skill.Key.GetLevelForExperience(skill.Value));
            int wage = 100 + 50 * level;
            return new Vector2Int(wage / 2, wage);
        }

        /// <summary>0..1: the offered wage against the base wage.</summary>
        public float? CalculateHappiness(float comfort, float workload, int wage) => Math.Clamp(wage / (float)Math.Max(1, CalculateBaseWage().y), 0f, 1f);
    }

    public partial class AgentGhost : Ghost
    {
        public Person Person { get; set; }
        public AgentAction CurrentAction { get; set; }
        public ActionState CurrentActionState { get; set; }
        public bool WasLoadedButNotInitialized { get; set; }
        public CharacterCommand CharacterCommand => CurrentActionState?.CharacterCommand;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveInternal() { }
    }

    /// <summary>The loaded view of an agent: its character and AI spots.</summary>
    public partial class Agent : MonoBehaviour, IGhostView
    {
        public AgentGhost MyGhost;
        public Character Character;
        public IL.List<AISpot> _spots;
        public CharacterCommand _currentCharacterCommand;
        public void RegisterSpotsInternal() => _spots = new(GetComponentsInChildren<AISpot>(true));
        /// <summary>Moves the view to its ghost's pose.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SnapToGhost() { if (MyGhost != null) transform.SetPositionAndRotation(MyGhost.Position, MyGhost.Rotation); }
    }

    /// <summary>Runs the agents' actions each simulation step.</summary>
    public partial class AgentGhostSimulator : Il2CppSystem.Object
    {
        public float DeltaTime = 1f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAgentActions()
        {
            foreach (var agent in GhostManager.Instance._agentGhosts.ToArray())
                if (agent.CurrentAction == null) SelectNewAction(agent); else UpdateCurrentAgentAction(agent, DeltaTime);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCurrentAgentAction(AgentGhost agent, float deltaTime)
        {
            foreach (var sub in agent.CurrentAction?.SubActions.ToArray() ?? []) sub.Tick(agent, agent.CurrentActionState, deltaTime);
        }
        /// <summary>Starts the default schedule action.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectNewAction(AgentGhost agent)
        {
            var type = PersonDataManager.Instance?.DefaultScheduleAction;
            if (type == null) return;
            agent.CurrentAction = type.ConstructAction(agent, null);
            agent.CurrentActionState = agent.CurrentAction.CreateState(agent);
        }
    }

    public partial class AgentActionType : ScriptableObject
    {
        public string Guid = System.Guid.NewGuid().ToString("N");
        public bool canBeInterrupted = true, canBeInterruptedInCurfew = true;
        public bool CanBeInterrupted => canBeInterrupted;
        public bool MeetsRequirements(AgentGhost agent, PersonSchedule schedule) => true;
        public AgentAction ConstructAction(AgentGhost agent, PersonSchedule schedule) => new(this, _ => new ActionState());
        public bool TryGetValidInteractable(AgentGhost agent, out IAgentInteractable interactable, PersonSchedule schedule)
        { interactable = schedule?.target.Value as IAgentInteractable; return true; }
    }

    public partial class AgentAction : Il2CppSystem.Object
    {
        public AgentActionType Type;
        public readonly List<AgentSubAction> SubActions = new();
        private readonly Func<AgentGhost, ActionState> createState;
        public AgentAction(AgentActionType type, Func<AgentGhost, ActionState> createState) { Type = type; this.createState = createState; }
        public void AddSubAction(AgentSubAction subAction) => SubActions.Add(subAction);
        public ActionState CreateState(AgentGhost agent) => createState(agent);
    }

    public partial class AgentSubAction : Il2CppSystem.Object
    {
        public AgentActionType ActionType { get; set; }
        public AgentSubAction() { }
        public AgentSubAction(IntPtr pointer) : base(pointer) { }
        public virtual void Enter(AgentGhost agent, ActionState state) { }
        public virtual void Exit(AgentGhost agent, ActionState state) { }
        public virtual void Tick(AgentGhost agent, ActionState state, float deltaTime) { }
    }

    public partial class ActionState : Il2CppSystem.Object
    {
        public ActionResult Result;
        public CharacterCommand CharacterCommand;
    }

    public partial class MoveToActionState : ActionState { }

    /// <summary>Something an agent's action is done at (a spot's owner).</summary>
    public partial interface IAgentInteractable { }

    public partial class PersonSchedule : Il2CppSystem.Object
    {
        public AgentActionType action;
        public GhostReference<Ghost> target;
    }

    /// <summary>An order to the agent's character; Complete ends it with a result.</summary>
    public partial class CharacterCommand : Il2CppSystem.Object
    {
        public ActionResult Result = ActionResult.Pending;
        public void Complete(ActionResult result) => Result = result;
    }

    public partial class SpotCommand : CharacterCommand
    {
        public Ghost target;
        public GhostAISpotReference spotReference;
        public bool TryGetGhost(out Ghost ghost) => (ghost = target) != null;
    }

    public partial class IdleInSpotCommand : SpotCommand
    {
        public float duration;
        public IdleInSpotCommand(Ghost target, GhostAISpotReference spot, AgentActionType action, global::Nivalis.AISpot.SlotType slot, float duration)
        { this.target = target; spotReference = spot; this.duration = duration; }
    }

    /// <summary>A place on a view where an agent stands to do something.</summary>
    public partial class AISpot : MonoBehaviour { }
}

namespace Nivalis.AISpot
{
    public enum SlotType { None, WORKING }
}

namespace Nivalis.Interactables
{
    public partial class DoDialogueActionType : AgentActionType
    {
        public partial class State : ActionState { }
    }
}

namespace Nivalis.SkillSystem
{
    public partial class SkillLevelDefinition : Il2CppSystem.Object
    {
        public float Experience, Speed = 1f;
    }

    /// <summary>A skill: its levels (experience needed and work speed).</summary>
    public partial class SkillDefinition : ScriptableObject
    {
        public string Guid = System.Guid.NewGuid().ToString("N");
        public List<SkillLevelDefinition> Levels = new();
        public int LevelCount => Levels.Count;
        public SkillLevelDefinition this[int level] => Levels[level];
        public float GetExperienceForLevel(int level) => Levels[Math.Clamp(level, 0, Levels.Count - 1)].Experience;
        public int GetLevelForExperience(float experience) => Levels.FindLastIndex(l => l.Experience <= experience);
    }
}

namespace Nivalis
{
    public partial class CommonReferences : Singleton<CommonReferences>
    {
        public SkillDefinition ServingSkill;
    }

    public partial class Character : MonoBehaviour
    {
        public Agent Agent;
        public Transform ThisTransform => transform;
        private Animator animator;
        /// <summary>The character's animator (the one below it).</summary>
        public Animator Animator { get => animator != null ? animator : animator = GetComponentInChildren<Animator>(true) ?? gameObject.AddComponent<Animator>(); set => animator = value; }
        public CharacterState state = new();
        public CharacterMovement Movement => GetComponent<CharacterMovement>() ?? gameObject.AddComponent<CharacterMovement>();
        public CharacterAction DefaultAction;
        public void SetAction(CharacterAction action, bool immediate) => state.current = action;
        public void CancelAction() => state.current = null;
    }

    /// <summary>What the character is doing now; each instance has its own.</summary>
    public partial class CharacterState : Il2CppSystem.Object, UnityEngine.IInstantiateCopy
    {
        public CharacterAction current;
        object UnityEngine.IInstantiateCopy.CopyForInstantiate(Func<object, object> remap) => new CharacterState { current = (CharacterAction)remap(current) };
    }

    public partial class CharacterMovement : MonoBehaviour
    {
        public static readonly int speedId = Animator.StringToHash("Speed");
        public float speed;
        public NavMeshAgent Agent => GetComponent<NavMeshAgent>() ?? gameObject.AddComponent<NavMeshAgent>();
        public void EnableAgent(bool enable) => Agent.enabled = enable;
    }

    public partial class GreenhouseDoor : MonoBehaviour
    {
        public GreenhouseArea greenhouseArea;
        public bool locked;
        private bool opened;
        public bool Opened { get => opened; [MethodImpl(MethodImplOptions.NoInlining)] set => opened = value; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerExit(Collider other) { }
    }

    /// <summary>Curfew: while in effect, or during the curfew hours, people stay home.</summary>
    public partial class CurfewManager : Singleton<CurfewManager>
    {
        public static bool IsCurfewInEffect { get; set; }
        public static int StartHour = -1, EndHour = -1;
        public static bool IsInCurfew(int hour) => StartHour >= 0 && (StartHour <= EndHour ? hour >= StartHour && hour < EndHour : hour >= StartHour || hour < EndHour);
    }

    public partial class DemographicGroup : ScriptableObject { }

    public partial class DemographicGroups : Il2CppSystem.Object
    {
        public List<DemographicGroup> Groups = new();
        public DemographicGroup SelectRandomGroup() => Groups.Count == 0 ? null : Groups[UnityEngine.Random.Range(0, Groups.Count)];
    }

    public partial class DemographicsManager : Singleton<DemographicsManager>
    {
        public Dictionary<int, DemographicGroups> Scenes = new();
        public DemographicGroups GetGroupsForScene(int scene) => Scenes.TryGetValue(scene, out var groups) ? groups : null;
    }
}
