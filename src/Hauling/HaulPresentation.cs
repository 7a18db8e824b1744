/*
 * Builds and caches the game objects that drive hauler animations and props, and settles a ghost
 * agent's pending command. Three lazily built tasks (waiting, gardening, delivery) each wrap one
 * IdleAction that loops a single animation. BeginCarry attaches a delivery prop to a character and
 * switches it to the delivery idle, and EndCarry undoes both. EndLocalAction recognises the three
 * cached actions by reference and hands the character back to its default action. Clear detaches
 * every cached instance and queues their destruction, so later property reads build fresh ones.
 */
using System;
using System.Linq;
using Nivalis;
using Nivalis.GhostSystem.Ai;
using Nivalis.TransitionAction.InteractEvent;
using UnityEngine;

namespace NivalisUnofficialPatch.Hauling
{
    internal static class HaulPresentation
    {
        /// <summary>
        /// These statics persist across calls until Clear, and the action fields are also the
        /// identities that IsWaiting, IsGardening and EndLocalAction compare against.
        /// </summary>
        private static CharacterTask waiting;
        private static IdleAction idle;
        private static bool failed;
        private static CharacterTask gardening;
        private static IdleAction gardeningIdle;
        private static CharacterTask delivering;
        private static IdleAction deliveryIdle;
        private static CharacterItemData deliveryItem;
        private static float nextItemSearch;

        internal static Carry BeginCarry(Character character)
        {
            // The prop lookup scans all loaded CharacterItemData, so while nothing is found it
            // reruns at most every 5 real-time seconds: a failed search at t=10 blocks another
            // until t=15. Once an item is found, it stays cached until Clear.
            if (deliveryItem == null && Time.realtimeSinceStartup >= nextItemSearch)
            {
                nextItemSearch = Time.realtimeSinceStartup + 5f;
                deliveryItem = Resources.FindObjectsOfTypeAll<CharacterItemData>().FirstOrDefault(static item => item != null && item.animation == Character.AnimatorStateType.Delivery && item.prefab != null);
            }
            var item = deliveryItem;
            // A bone that already holds a target is left alone, so a second prop is never stacked
            // on it.
            if (item == null || item.prefab == null || character.Interaction == null || character.Interaction.GetTarget(item.bone) != null) return null;
            // Reading Delivering builds deliveryIdle if needed, which SetAction below depends on.
            _ = Delivering;
            character.Interaction.StartInteract(item.prefab, item.bone, true, item.target);
            var target = character.Interaction.GetTarget(item.bone);
            // Returns null if StartInteract did not leave a target on the bone, and then no Carry
            // exists for EndCarry.
            if (target == null) return null;
            var carry = new Carry(target, item.bone, item.target);
            try { character.SetAction(deliveryIdle, false); return carry; }
            catch (Exception primary)
            {
                // If switching the action fails, the prop just attached is removed. If that
                // cleanup also fails, both errors are raised together. Otherwise the original
                // exception is rethrown with its stack intact.
                try { EndCarry(character, carry); }
                catch (Exception secondary) { throw new AggregateException("Delivery presentation and prop cleanup failed.", primary, secondary); }
                throw;
            }
        }

        internal static void EndCarry(Character character, Carry carry)
        {
            // Stops the interaction only while the bone still holds this carry's own target, so a
            // prop attached after this carry began is not removed.
            if (carry.Target is not null && character.Interaction is not null && character.Interaction.GetTarget(carry.Bone) == carry.Target)
                character.Interaction.StopInteract(InteractTargetType.Animator, carry.Bone, InteractPositionType.None, carry.TargetType);
            EndLocalAction(character);
        }

        internal static CharacterTask Delivering
        {
            get
            {
                // Returns the same task every time until Clear nulls it. The first read also sets
                // deliveryIdle, and its single action loops the Delivery animation with a 0.2
                // blend.
                if (delivering != null) return delivering;
                deliveryIdle = ScriptableObject.CreateInstance<IdleAction>();
                deliveryIdle.animation = Character.AnimatorStateType.Delivery;
                deliveryIdle.blendDuration = .2f;
                delivering = ScriptableObject.CreateInstance<CharacterTask>();
                delivering.type = CharacterTask.TaskType.Follow;
                delivering.actions = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Nivalis.CharacterAction>(new CharacterAction[] { deliveryIdle });
                return delivering;
            }
        }

        internal static CharacterTask Gardening
        {
            get
            {
                if (gardening != null) return gardening;
                gardeningIdle = ScriptableObject.CreateInstance<IdleAction>();
                gardeningIdle.animation = Character.AnimatorStateType.Plant;
                gardeningIdle.blendDuration = .2f;
                gardening = ScriptableObject.CreateInstance<CharacterTask>();
                gardening.type = CharacterTask.TaskType.Follow;
                gardening.actions = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Nivalis.CharacterAction>(new CharacterAction[] { gardeningIdle });
                return gardening;
            }
        }
        /// <summary>
        /// Reading Gardening first ensures gardeningIdle has been created before it is returned.
        /// </summary>
        internal static IdleAction GardeningAction { get { _ = Gardening; return gardeningIdle; } }
        /// <summary>
        /// The null check matters because ReferenceEquals(null, null) is true, so without it a
        /// character with no current state would count as waiting before idle was built.
        /// </summary>
        internal static bool IsWaiting(Character character) => ReferenceEquals(character.state?.current, idle) && idle != null;
        internal static bool IsGardening(Character character) => ReferenceEquals(character.state?.current, gardeningIdle) && gardeningIdle != null;

        internal static void EndLocalAction(Character character)
        {
            var current = character.state?.current;
            // Only the three actions owned here are cancelled; any other current action is left
            // running.
            if (ReferenceEquals(current, idle) || ReferenceEquals(current, gardeningIdle) || ReferenceEquals(current, deliveryIdle))
            {
                character.CancelAction();
                character.SetAction(character.DefaultAction, false);
            }
        }

        internal static IdleAction WaitingAction { get { _ = Waiting; return idle; } }

        internal static CharacterTask Waiting
        {
            get
            {
                if (waiting != null) return waiting;
                // After one failed build, every later read throws at once until Clear resets
                // failed. A read also throws while CleanupRetries reports that creation is not
                // allowed.
                if (failed || !CleanupRetries.CanCreate) throw new InvalidOperationException("Hauler idle animation is unavailable.");
                try
                {
                    idle = ScriptableObject.CreateInstance<IdleAction>();
                    idle.animation = Character.AnimatorStateType.Idle;
                    idle.blendDuration = .2f;
                    waiting = ScriptableObject.CreateInstance<CharacterTask>();
                    waiting.name = "Hauler waiting";
                    waiting.type = CharacterTask.TaskType.Follow;
                    waiting.actions = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Nivalis.CharacterAction>(new CharacterAction[] { idle });
                    return waiting;
                }
                catch { failed = true; throw; }
            }
        }

        internal static void Cancel(AgentGhost agent)
        {
            var command = agent.CharacterCommand;
            // Only a command still Waiting is completed; a command that already has a result keeps
            // it.
            if (command is not null && command.Result == ActionResult.Waiting)
                command.Complete(ActionResult.Cancel);
        }
        internal static void EndHandling(AgentGhost agent)
        {
            var command = agent.CharacterCommand;
            if (command is not null && command.Result == ActionResult.Waiting)
                command.Complete(ActionResult.Succes);
        }

        internal static void Clear()
        {
            // References are copied to locals before the fields are nulled, so the next property
            // read builds new objects while the queued work destroys the old ones.
            var ownedTask = waiting;
            var ownedIdle = idle;
            var ownedDelivery = delivering;
            var ownedDeliveryIdle = deliveryIdle;
            var ownedGarden = gardening;
            var ownedGardenIdle = gardeningIdle;
            gardening = null;
            gardeningIdle = null;
            waiting = null; idle = null;
            delivering = null; deliveryIdle = null; deliveryItem = null; nextItemSearch = 0; failed = false;
            var work = new CleanupWork();
            // Each destruction is its own named step and checks its own captured instance, so a
            // null in one slot does not affect the others.
            work.Add("Hauler idle task destruction", () => { if (ownedTask != null) UnityEngine.Object.Destroy(ownedTask); });
            work.Add("Hauler idle action destruction", () => { if (ownedIdle != null) UnityEngine.Object.Destroy(ownedIdle); });
            work.Add("Gardening task destruction", () => { if (ownedGarden != null) UnityEngine.Object.Destroy(ownedGarden); });
            work.Add("Gardening animation destruction", () => { if (ownedGardenIdle != null) UnityEngine.Object.Destroy(ownedGardenIdle); });
            work.Add("Hauler delivery task destruction", () => { if (ownedDelivery != null) UnityEngine.Object.Destroy(ownedDelivery); });
            work.Add("Hauler delivery animation destruction", () => { if (ownedDeliveryIdle != null) UnityEngine.Object.Destroy(ownedDeliveryIdle); });
            CleanupRetries.Submit(work);
        }
        /// <summary>
        /// Records the bone and target type used at attach time, so EndCarry can match the target
        /// and stop that same interaction.
        /// </summary>
        internal sealed record Carry(CharacterTarget Target, HumanBodyBones Bone, CharacterTarget.TargetType TargetType);
    }
}
