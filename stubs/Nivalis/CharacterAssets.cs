// Stand-in for the game's character presentation assets (Nivalis: CharacterTask, CharacterAction, IdleAction,
// CharacterItemData, Character.AnimatorStateType; Nivalis.TransitionAction.InteractEvent) and the AI's ActionResult
// (Nivalis.GhostSystem.Ai), used by the greenhouse workers' animations and commands (HaulPresentation, HaulCommands,
// GreenhouseWorkerSubAction) and by StaffWalking. ActionResult declares every name the plug-in uses (two game versions).
using UnityEngine;

namespace Nivalis
{
    public partial class Character
    {
        public enum AnimatorStateType
        {
            Idle, Plant, Delivery, SitDrink, SitEat, SitFidget, SittingClean, StandingClean, StandingClipboardInspect,
            StandingEmptyBinOnAssembler, StandingEmptyQualityControl, StandingFillingPrinterWithPaper, StandingFloorCheck,
            StandingFullBinToAssembler, StandingInspectBreakerBox, StandingPickupTrash, StandingReceptionistStanding, StandingRestockShelf,
        }
    }

    /// <summary>One thing a character does (an animation state).</summary>
    public partial class CharacterAction : ScriptableObject { }

    public partial class IdleAction : CharacterAction
    {
        public Character.AnimatorStateType animation;
        public float blendDuration;
    }

    /// <summary>A sequence of character actions an AI spot hands to the character standing at it.</summary>
    public partial class CharacterTask : ScriptableObject
    {
        public enum TaskType { Follow }
        public TaskType type;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<CharacterAction> actions;
    }

    /// <summary>A prop a character holds in one bone while an animation plays.</summary>
    public partial class CharacterItemData : ScriptableObject
    {
        public Character.AnimatorStateType animation;
        public GameObject prefab;
        public HumanBodyBones bone;
        public CharacterTarget.TargetType target;
    }
}

namespace Nivalis.TransitionAction.InteractEvent
{
    public enum InteractTargetType { Animator }
    public enum InteractPositionType { None }
}

namespace Nivalis.GhostSystem.Ai
{
    public enum ActionResult { Pending, Waiting, Running, Success, Succes, Failed, Cancel }
}

namespace Nivalis
{
    public partial class CharacterTarget
    {
        public enum TargetType { None }
    }
}

namespace Nivalis.GhostSystem.Ai
{
    public partial class ActionState
    {
        public IAgentInteractable Interactable;
        public PersonSchedule Schedule;
    }

    public partial class PersonDataManager
    {
        /// <summary>Makes a person known to the manager (its database of people).</summary>
        public void RegisterPerson(Person person) { if (!database.People.Contains(person)) database.People.Add(person); }
    }
}

namespace Nivalis
{
    public partial class Character
    {
        public CharacterInteraction Interaction => GetComponent<CharacterInteraction>() ?? gameObject.AddComponent<CharacterInteraction>();
    }

    /// <summary>Props a character holds, one per bone.</summary>
    public partial class CharacterInteraction : MonoBehaviour
    {
        private readonly System.Collections.Generic.Dictionary<HumanBodyBones, CharacterTarget> held = new();
        public CharacterTarget GetTarget(HumanBodyBones bone) => held.TryGetValue(bone, out var target) && target != null ? target : null;
        /// <summary>Puts a copy of the prop in the bone.</summary>
        public void StartInteract(GameObject prefab, HumanBodyBones bone, bool instantiate, CharacterTarget.TargetType targetType)
        {
            var prop = instantiate ? Instantiate(prefab, transform) : prefab;
            held[bone] = prop.GetComponent<CharacterTarget>() ?? prop.AddComponent<CharacterTarget>();
        }
        /// <summary>Takes the prop out of the bone and destroys it.</summary>
        public void StopInteract(TransitionAction.InteractEvent.InteractTargetType type, HumanBodyBones bone, TransitionAction.InteractEvent.InteractPositionType position, CharacterTarget.TargetType targetType)
        {
            if (held.Remove(bone, out var target) && target != null) Destroy(target.gameObject);
        }
    }
}
