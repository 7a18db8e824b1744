// Stand-in for the game's Nivalis.Character (its presentation parts, animation stepping and per-frame updates),
// CharacterTarget, CharacterCommunication, CharacterIK, the character actions (MoveAction, TurnAction, and
// TransitionAction, which sits in the global namespace because HaulPresentation imports Nivalis.TransitionAction.*
// as a namespace) and UnityEngine.Animator, used by the rendering optimizations, distant presentation, the
// runtime scheduler (Animation, PausedAnimation) and StaffWalking.
using System;
using System.Runtime.CompilerServices;
using CrazyMinnow.SALSA;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MagicaCloth;
using RootMotion.FinalIK;
using UnityEngine;

namespace Nivalis
{
    public partial class Character
    {
        private int animatorCountdown;
        private float animatorElapsed;
        public LODGroup LODGroup;
        public Il2CppReferenceArray<BaseCloth> magicaCloth;
        public CharacterCommunication Communication;
        public CharacterIK IK;
        // Frames between manual animator updates (1 = every frame), chosen by DoLateUpdate from the camera distance.
        public int AnimatorUpdateStep = 1;
        public bool CameraVisible = true;
        public float SqrVisibleDistance;

        [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnPoolingDisable() { }

        // Every live character's update of the frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateAll() { foreach (var character in FindObjectsOfType<Character>()) character.DoUpdate(); }

        // A disabled (manually driven) animator advances by the time gathered since its last update, every AnimatorUpdateStep frames.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoUpdate()
        {
            animatorElapsed += Time.deltaTime;
            if (--animatorCountdown > 0 || Animator == null || Animator.enabled) return;
            Animator.Update(animatorElapsed);
            animatorElapsed = 0f;
            animatorCountdown = Math.Max(1, AnimatorUpdateStep);
        }

        // Native animation LOD: every frame within 15 m, every 2nd within 30 m, every 4th beyond; every 8th offscreen.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoLateUpdate() =>
            AnimatorUpdateStep = !CameraVisible ? 8 : SqrVisibleDistance < 15f * 15f ? 1 : SqrVisibleDistance < 30f * 30f ? 2 : 4;
    }

    public partial class CharacterAction
    {
        public int UpdateStep = 1;
    }

    public partial class MoveAction : CharacterAction
    {
        public float speed = 1.4f;
        [MethodImpl(MethodImplOptions.NoInlining)] public float VisibleAgentSpeed(Character character) => speed;
        [MethodImpl(MethodImplOptions.NoInlining)] public float InvisibleAgentSpeed(Character character) => speed;
    }

    public partial class TurnAction : CharacterAction { }

    public partial class CharacterTarget : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { }
    }

    public partial class CharacterCommunication : MonoBehaviour
    {
        public Salsa Salsa;
        public bool IsPlayerDialogue;
        [MethodImpl(MethodImplOptions.NoInlining)] public void StartDialogue() => IsPlayerDialogue = true;
        [MethodImpl(MethodImplOptions.NoInlining)] public void StartTalk() { }
    }

    public partial class CharacterIK : MonoBehaviour
    {
        public LookAtIK lookIK;
    }
}

public partial class TransitionAction : Nivalis.CharacterAction
{
    public enum TransitionType { Entering, Exiting }
}

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        public Animator() { }
        public Animator(IntPtr pointer) : base(pointer) { }
        public float speed { get; set; } = 1f;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Update(float deltaTime) { }
    }
}
