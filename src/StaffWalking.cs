/*
 * Speeds up movement and work animations of staff at player-owned venues. Harmony postfixes
 * multiply MoveAction speed results by Multiplier. A Character.DoUpdate prefix raises animator
 * speed for walking, turning and work interactions, and its finalizer restores that speed. A
 * thread-static WorkContext caches the work-state lookup for the character being updated, and
 * PlaybackScope saves the parent context so nested updates unwind correctly. Inside a
 * PausedCharacterUpdates batch, the prefix instead borrows AnimatorUpdateStep, which the finalizer
 * returns only if nothing else has changed it. Exceptions disable parts of the feature for the
 * session and queue restoration retries through CleanupRetries.
 */
using HarmonyLib;
using Nivalis;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.Utility;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NivalisUnofficialPatch
{
internal static class StaffWalking
{
    /// <summary>
    /// Scale for walking, applied both to MoveAction speed results and to animator speed during
    /// moves.
    /// </summary>
    internal const float Multiplier = 1.14f;

    /// <summary>
    /// Animator scale for transitions and the listed work animations.
    /// </summary>
    internal const float InteractionMultiplier = 1.1f;

    internal const float TurnMultiplier = 1.2f;

    /// <summary>
    /// Context of the character whose DoUpdate is running on this thread; the default value has no
    /// Owner, so lookups for any other character are never cached.
    /// </summary>
    [ThreadStatic]
    private static WorkContext current;

    /// <summary>
    /// Once set, Working always returns false, and playback outside paused batches stops; it is set
    /// by a failed lookup or a failed speed restore.
    /// </summary>
    private static bool workFailed;
    private static bool playbackFailed;

    internal static bool Working(Character? character)
    {
        if (workFailed)
        {
            return false;
        }

        try
        {
            return IsWorking(character, out _);
        }
        catch (Exception exception)
        {
            workFailed = true;
            ModFaults.Report("Staff work-state lookup stopped for this session",
                exception);
            return false;
        }
    }

    /// <summary>
    /// A character counts as working only if its agent is initialized, its person has work at a
    /// player-owned venue, and its current action type is a VenueWorkerAgentActionType. Evaluated
    /// is set before these checks, so a negative result is cached too. Example: a non-worker's
    /// first lookup in its own DoUpdate returns false with Work null, and later speed queries in
    /// that update return false without native reads.
    /// </summary>
    private static bool IsWorking(Character? character,
        out AgentActionType? work)
    {
        work = null;

        if (character == null)
        {
            return false;
        }

        bool sameCharacter = current.Owner != null &&
            current.Owner.Pointer == character.Pointer;

        if (sameCharacter && current.Evaluated)
        {
            work = current.Work;
            return work != null;
        }

        if (sameCharacter)
        {
            current.Evaluated = true;
        }

        Agent? agent = character.Agent;

        if (agent == null || !agent.IsInitialized)
        {
            return false;
        }

        RuntimePersonData? data = agent.Person?.RuntimeData;

        if (data is not { HasWork: true })
        {
            return false;
        }

        Venue? worksAt = data.WorksAt;

        if (worksAt == null || !worksAt.PlayerOwned)
        {
            return false;
        }

        AgentActionType? observed = agent.MyGhost?.CurrentAction?.Type;

        if (!NativeTypes.Is<VenueWorkerAgentActionType>(observed))
        {
            return false;
        }

        work = observed;

        if (sameCharacter)
        {
            current.Work = work;
        }

        return true;
    }

    /// <summary>
    /// Animation states treated as work interactions; they are consulted only for an IdleAction
    /// when the work is not IdleAtWorkplaceActionType.
    /// </summary>
    private static bool IsWorkAnimation(Character.AnimatorStateType state)
    {
        switch (state)
        {
            case Character.AnimatorStateType.SitDrink:
            case Character.AnimatorStateType.SitEat:
            case Character.AnimatorStateType.SitFidget:
            case Character.AnimatorStateType.StandingClean:
            case Character.AnimatorStateType.SittingClean:
            case Character.AnimatorStateType.StandingPickupTrash:
            case Character.AnimatorStateType.StandingFullBinToAssembler:
            case Character.AnimatorStateType.StandingEmptyBinOnAssembler:
            case Character.AnimatorStateType.StandingReceptionistStanding:
            case Character.AnimatorStateType.StandingInspectBreakerBox:
            case Character.AnimatorStateType.StandingClipboardInspect:
            case Character.AnimatorStateType.StandingEmptyQualityControl:
            case Character.AnimatorStateType.StandingFloorCheck:
            case Character.AnimatorStateType.StandingRestockShelf:
            case Character.AnimatorStateType.StandingFillingPrinterWithPaper:
                return true;

            default:
                return false;
        }
    }

    [HarmonyPatch(typeof(MoveAction), nameof(MoveAction.VisibleAgentSpeed))]
    private static class VisibleSpeed
    {
        private static void Postfix(Character character, ref float __result)
        {
            if (Working(character))
            {
                __result *= WalkingMultiplier(character);
            }
        }
    }

    [HarmonyPatch(typeof(MoveAction), nameof(MoveAction.InvisibleAgentSpeed))]
    private static class InvisibleSpeed
    {
        private static void Postfix(Character character, ref float __result)
        {
            if (Working(character))
            {
                __result *= WalkingMultiplier(character);
            }
        }
    }

    /// <summary>
    /// Single point that supplies the walking scale to both speed postfixes and animator playback.
    /// </summary>
    private static float WalkingMultiplier(Character character) => Multiplier;

    [HarmonyPatch(typeof(Character), nameof(Character.DoUpdate))]
    private static class WalkingPlayback
    {
        /// <summary>
        /// Last priority makes this prefix run after other DoUpdate prefixes. The scope and new
        /// context are set before the try block, so the finalizer always restores the parent
        /// context, even if BeginPlayback throws.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Character __instance, out PlaybackScope __state)
        {
            __state = new PlaybackScope { Parent = current, Scoped = true };
            current = new WorkContext { Owner = __instance };

            try
            {
                BeginPlayback(__instance, ref __state);
            }
            catch (Exception exception)
            {
                // A failure inside a batch stops only the batch; outside one, it disables animator
                // playback for the session.
                if (PausedCharacterUpdates.InBatch)
                {
                    PausedCharacterUpdates.Stop(exception);
                }
                else
                {
                    playbackFailed = true;
                }

                ModFaults.Report("Staff animation setup stopped for this session", exception);
            }
        }

        private static void BeginPlayback(Character __instance, ref PlaybackScope __state)
        {
            // Paused batches still borrow the step after failures, because the step must be
            // returned even when speed changes are disabled.
            if (!PausedCharacterUpdates.InBatch && (workFailed || playbackFailed))
            {
                return;
            }

            int original = __instance.AnimatorUpdateStep;

            if (PausedCharacterUpdates.InBatch)
            {
                var animator = __instance.Animator;
                // Example: an original step of 0 or 1 is borrowed as 2, and 5 stays 5. The action
                // pointer and enabled flag are recorded so RestorePaused can check that nothing
                // changed.
                int borrowed = Math.Max(2, original);

                __state.PausedCharacter = __instance;
                __state.PausedAnimator = animator;
                __state.AnimatorEnabled = animator != null && animator.enabled;
                __state.OriginalStep = original;
                __state.BorrowedStep = borrowed;
                __state.Action = __instance.state?.current?.Pointer ?? IntPtr.Zero;
                __instance.AnimatorUpdateStep = borrowed;
                return;
            }

            // Speed is changed only for characters stepping at most 1 whose animator exists but is
            // disabled.
            if (original > 1)
            {
                return;
            }

            var borrowedAnimator = __instance.Animator;

            if (borrowedAnimator == null || borrowedAnimator.enabled)
            {
                return;
            }

            var action = __instance.state?.current;

            // Off-camera characters whose action step is 100 or more are left alone.
            if (!__instance.CameraVisible && action is { UpdateStep: >= 100 })
            {
                return;
            }

            if (!IsWorking(__instance, out var work))
            {
                return;
            }

            // Example: MoveAction gives 1.14, TurnAction gives 1.2, and a TransitionAction or
            // listed idle animation gives 1.1 unless the work is idling at the workplace. Anything
            // else stays 1, and nothing is written.
            float multiplier = 1f;

            if (NativeTypes.Is<MoveAction>(action))
            {
                multiplier = WalkingMultiplier(__instance);
            }
            else if (NativeTypes.Is<TurnAction>(action))
            {
                // Every turn belongs to an unpaused Character.DoUpdate pass; route,
                // movement and venue simulation keep their unmodified speeds.
                multiplier = TurnMultiplier;
            }
            else if (!NativeTypes.Is<IdleAtWorkplaceActionType>(work))
            {
                if (NativeTypes.Is<TransitionAction>(action))
                {
                    multiplier = InteractionMultiplier;
                }
                else if (action?.TryCast<IdleAction>() is { } idle &&
                    IsWorkAnimation(idle.animation))
                {
                    multiplier = InteractionMultiplier;
                }
            }

            if (multiplier == 1f)
            {
                return;
            }

            float speed = borrowedAnimator.speed;

            // A non-finite or non-positive speed is left unchanged, so the finalizer never has a
            // multiplied invalid value to undo.
            if (!float.IsFinite(speed) || speed <= 0f)
            {
                return;
            }

            // Example: speed 1.0 while walking becomes Written 1.14; the finalizer writes Original
            // 1.0 back.
            __state.Animator = borrowedAnimator;
            __state.Original = speed;
            __state.Written = speed * multiplier;
            borrowedAnimator.speed = __state.Written;
        }

        /// <summary>
        /// The speed restore and the step restore sit in separate try blocks, so one failing does
        /// not skip the other.
        /// </summary>
        private static void Finalizer(PlaybackScope __state)
        {
            if (__state.Scoped)
            {
                current = __state.Parent;
            }

            if (__state.Animator == null && __state.PausedCharacter == null)
            {
                return;
            }

            try
            {
                if (__state.Animator != null)
                {
                    __state.Animator.speed = __state.Original;
                }
            }
            catch (Exception exception)
            {
                QueuePlaybackRestore(__state, exception);
            }

            try
            {
                RestorePaused(__state);
            }
            catch (Exception exception)
            {
                QueuePausedRestore(__state, exception);
            }
        }

        private static void QueuePlaybackRestore(PlaybackScope state, Exception error)
        {
            // Prevent new multiplication if this single change cannot be restored.
            playbackFailed = true;
            workFailed = true;
            var cleanup = new CleanupWork();
            // The retry writes Original only while speed still equals Written, so a speed set
            // elsewhere since then is kept.
            cleanup.Add("Staff animation restoration", () =>
            {
                if (state.Animator != null &&
                    state.Animator.speed == state.Written)
                {
                    state.Animator.speed = state.Original;
                }
            });
            CleanupRetries.Retry(cleanup);
            ModFaults.Report("Staff animation restoration", error);
        }

        private static void QueuePausedRestore(PlaybackScope state, Exception error)
        {
            // This would leave the per-frame ownership guard active in an
            // otherwise unpaused session. Stop the batch and retry ownership
            // restoration later while native cleanup continues.
            PausedCharacterUpdates.Stop(error);
            var cleanup = new CleanupWork();
            cleanup.Add("Paused animation restoration", () => RestorePaused(state));
            CleanupRetries.Retry(cleanup);
            ModFaults.Report("Paused animation restoration", error);
        }

        /// <summary>
        /// The original step is restored only if the step is still the borrowed value or one below
        /// it, the action is the same, and the animator's enabled state is unchanged. Example:
        /// borrowed 2 with the current step at 2 or 1 restores OriginalStep.
        /// </summary>
        private static void RestorePaused(PlaybackScope state)
        {
            var character = state.PausedCharacter;

            if (character == null)
            {
                return;
            }

            int current = character.AnimatorUpdateStep;
            bool sameAction = (character.state?.current?.Pointer ?? IntPtr.Zero) ==
                state.Action;
            bool debugEditorStep = current == state.BorrowedStep - 1;

            if ((current == state.BorrowedStep || debugEditorStep) && sameAction &&
                (state.PausedAnimator == null ||
                state.PausedAnimator.enabled == state.AnimatorEnabled))
            {
                character.AnimatorUpdateStep = state.OriginalStep;
            }
        }
    }

    /// <summary>
    /// Carries prefix state to the finalizer: a non-null Animator means speed was changed, and a
    /// non-null PausedCharacter means the step was borrowed.
    /// </summary>
    internal struct PlaybackScope
    {
        internal Animator? Animator;
        internal float Original;
        internal float Written;
        internal Character? PausedCharacter;
        internal Animator? PausedAnimator;
        internal bool AnimatorEnabled;
        internal int OriginalStep;
        internal int BorrowedStep;
        internal IntPtr Action;
        internal WorkContext Parent;
        internal bool Scoped;
    }

    internal struct WorkContext
    {
        internal Character? Owner;
        internal bool Evaluated;
        internal AgentActionType? Work;
    }
}

internal static class SupplierSelectionPatch
{
    /// <summary>
    /// Working hours are stored as a flat list of boundaries taken in pairs, so an odd count
    /// throws. Example: [8, 12, 14, 20] becomes (8, 12) and (14, 20). History comes from the
    /// round's snapshot when present, otherwise from the venue.
    /// </summary>
    internal static Core.DemandSignal ReadDemand(PurchasingPatches.Scope scope)
    {
        double hour = TimeOfDayManager.ClockHourFloat;
        var boundaries = scope.Venue.WorkingHours.Cast<SegmentedRange>()._backingList;

        if (boundaries.Count % 2 != 0)
        {
            throw new InvalidOperationException("Invalid staffed service-hour boundaries.");
        }

        var hours = new Core.ServiceHours[boundaries.Count / 2];

        for (int index = 0; index < hours.Length; index++)
        {
            hours[index] = new Core.ServiceHours(boundaries[index * 2],
                boundaries[index * 2 + 1]);
        }

        var history = scope.Round?.Snapshot?.History ?? ManagerRestocking.ReadHistory(scope.Venue);
        return Core.ManagerDemand.Evaluate(hour,
            scope.Venue.IsOpen.Value,
            hours,
            history.Recent,
            history.Earlier,
            history.Available);
    }

    /// <summary>
    /// Lazily yields the destination pointer of each transition that has a non-null ToLocation, and
    /// yields nothing when transitions is null; no work happens until the result is enumerated.
    /// </summary>
    internal static IEnumerable<IntPtr> Connections(IntPtr pointer)
    {
        var location = new WorldLocation(pointer);
        var transitions = location.transitions;

        if (transitions == null)
        {
            yield break;
        }

        for (int index = 0; index < transitions.Count; index++)
        {
            var transition = transitions[index];

            if (transition.ToLocation != null)
            {
                yield return transition.ToLocation.Pointer;
            }
        }
    }
}
}
