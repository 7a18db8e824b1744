/*
 * Unity component whose Update drives the mod's periodic work each frame. It exposes itself
 * through Current from Awake and flushes recorded faults on quit. A navigation failure is only
 * reported, a performance failure disables that subsystem, and the first two ticks run without a
 * guard.
 */
using System;
using UnityEngine;

namespace NivalisUnofficialPatch;

public sealed class RuntimePerformancePump : MonoBehaviour
{
    internal static RuntimePerformancePump? Current;
    /// <summary>
    /// Pointer constructor for the interop layer that wraps the native component.
    /// </summary>
    public RuntimePerformancePump(IntPtr pointer) : base(pointer) { }
    public void Awake() => Current = this;
    public void OnApplicationQuit() => ModFaults.Flush();

    public void Update()
    {
        CleanupRetries.Tick();
        SaveRecovery.Tick(this);
        try { NavigationRecovery.Tick(); }
        catch (Exception exception) { ModFaults.Report("Navigation recovery", exception); }
        try { RuntimePerformance.Tick(); }
        catch (Exception exception) { RuntimePerformance.Disable(exception); }
    }
}
