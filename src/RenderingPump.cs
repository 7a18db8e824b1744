using System;
using UnityEngine;

namespace NivalisUnofficialPatch;

public sealed class RenderingPump : MonoBehaviour
{
    public RenderingPump(IntPtr pointer) : base(pointer) { }

    public void Update()
    {
        RenderingOptimizations.Tick();
        PlayerGuiLayout.ApplyPending();
    }
}
