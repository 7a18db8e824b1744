using Il2CppInterop.Runtime.InteropTypes;
using NivalisUnofficialPatch.Core;

namespace NivalisUnofficialPatch;

internal static class NativeTypes
{
    // True when the Il2Cpp object is non-null and of class T or derived (the wrapper may be of a base class).
    internal static bool Is<T>(this Il2CppObjectBase value) where T : Il2CppObjectBase =>
        value is not null && value.Pointer != IntPtr.Zero && value.TryCast<T>() is not null;
}

// The eighth shared feature: temporary enum objects in the staff-skill check. No file names that check's native
// site for this game build, and an unverified site is never written: while owned, the feature reports that it
// is unavailable and native code stays unchanged, so there is nothing to restore.
internal static class NativeEnumFlags
{
    static bool started;

    internal static void Start()
    {
        if (started || !PerformanceCompatibility.Owns(PerformanceFeature.EnumFlags)) return;
        started = true;
        PerformanceCompatibility.Health(PerformanceFeature.EnumFlags, "Unavailable: no verified native site for this game build; native code unchanged");
    }

    internal static bool TryStop()
    {
        started = false;
        return true;
    }
}
