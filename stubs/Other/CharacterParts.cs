// Stand-in for the third-party character parts the distant presentation and balanced detail reach:
// CrazyMinnow.SALSA.Salsa (lip sync), RootMotion.FinalIK.LookAtIK/IKSolverLookAt (head and eye look-at) and
// MagicaCloth.BaseCloth (cloth simulation with its distance limit).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public partial class Salsa : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate() { }
    }
}

namespace RootMotion.FinalIK
{
    public partial class IKSolverLookAt : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void SolveHead() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SolveEyes() { }
    }

    public partial class LookAtIK : MonoBehaviour
    {
        public IKSolverLookAt solver = new();
    }
}

namespace MagicaCloth
{
    public partial class BaseCloth : MonoBehaviour
    {
        public bool DistanceDisable_Active;
        public float DistanceDisable_Distance = 20f;
        public float DistanceDisable_FadeDistance = 5f;
    }
}
