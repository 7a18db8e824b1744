namespace NivalisUnofficialPatch;

using System;
using NivalisUnofficialPatch.Hauling;

public sealed class ManagerMenuPump : UnityEngine.MonoBehaviour
{
    public ManagerMenuPump(IntPtr pointer) : base(pointer) { }
    public void Update()
    {
        HaulerRuntime.PumpWorkers();
        HaulerMenu.Tick();
        ManagerMenu.Tick();
        QuickSaves.Tick();
    }
}
