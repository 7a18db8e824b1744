// Stand-in for the game's Nivalis.PlayerCharacterController, as used by PlayerGuiLayout in src/Plugin.cs.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Nivalis
{
    public partial class PlayerCharacterController : MonoBehaviour
    {
        public PlayerCharacterController() { }
        public PlayerCharacterController(IntPtr pointer) : base(pointer) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDisable() { }
    }
}
