namespace NivalisUnofficialPatch.Hauling;

using System;

public sealed class HaulerMenuPump : UnityEngine.MonoBehaviour
{
    public HaulerMenuPump(IntPtr pointer) : base(pointer) { }
    public void Update()
    {
        HaulerRuntime.PumpWorkers();
        HaulerMenu.Tick();
        QuickSaves.Tick();
    }
}
