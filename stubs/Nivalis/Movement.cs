// Stand-in for the game's character movement and seating (Nivalis.CharacterMovement, CharacterManager, CharacterUtils,
// the exit points of AISpot) and the objects the quit/teardown guards reach (FoodProcessor,
// IngredientProcessorView, UIInteractionSounds, PlayerCameraController, CursorModeManager, ApplicationState.IsQuitting), used by ChairExit,
// SceneLifecyclePatches and NavigationRecovery.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.AI;

namespace Nivalis
{
    public partial class Character
    {
        public Nivalis.GhostSystem.Ai.AISpot previousSpot;
        public PlayerCharacterController Controller;
    }

    public partial class CharacterMovement
    {
        public Character character;

        // The side a seated character leaves by: +1 for the first authored exit point on the left (x <= 0), -1 on the right.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float Side(global::TransitionAction.TransitionType transition)
        {
            var points = character?.previousSpot?.points;
            if (points == null) return 0f;
            foreach (var point in points) if (point != null) return point.position.x <= 0f ? 1f : -1f;
            return 0f;
        }
    }

    public partial class CharacterManager : Singleton<CharacterManager>
    {
        public LayerMask EnvironmentLayer;
    }

    public static partial class CharacterUtils
    {
        public static Vector3 TransformPointUnscaled(Transform transform, Vector3 point) => transform.position + transform.rotation * point;
    }

    public partial class ApplicationState
    {
        // Set once the game has started quitting.
        public static bool IsQuitting { get; set; }
    }

    public partial class UIInteractionSounds : MonoBehaviour
    {
        public bool IsController { [MethodImpl(MethodImplOptions.NoInlining)] get => true; }
    }

    public partial class PlayerCameraController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDisable() { }
    }

    public partial class CursorModeManager : MonoBehaviour
    {
        public partial class InputLock : Il2CppSystem.Object
        {
            public bool Released { get; private set; }
            public void Release() => Released = true;
        }
        public InputLock _playerCameraLock, _playerMoveLock;
        public bool Simple { get; private set; }
        public static void ResetInputState() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateMode() => Simple = false;
        [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateModeSimple() => Simple = true;
    }
}

namespace Nivalis.Player
{
    public partial class PlayerData
    {
        public Character Character;
    }
}

namespace Nivalis.CraftingSystem
{
    public partial class FoodProcessor : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate() { }
    }

    public partial class IngredientProcessorView : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate() { }
    }
}

namespace Nivalis.GhostSystem.Ai
{
    // A seat's exit points, local to the spot's transform.
    public partial class AISpot
    {
        public Il2CppReferenceArray<Point> points;
        public partial class Point : Il2CppSystem.Object { public Vector3 position; }
    }
}
