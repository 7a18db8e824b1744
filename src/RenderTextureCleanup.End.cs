using Nivalis;
using System;
using UnityEngine;

namespace NivalisUnofficialPatch;

internal static partial class RenderTextureCleanup
{
    // Roots the textures the native call left on the camera; a failed call keeps what it had as incomplete ownership.
    internal static void End(HxVolumetricCamera camera, State? state, Exception? exception)
    {
        if (state == null) return;
        try
        {
            Span<nint> current = stackalloc nint[52];
            int count = Capture(camera.Pointer, current);
            Root(state, current[..count]);
        }
        catch (Exception error)
        {
            state.Faulted = true;
            ModFaults.Report("Render texture tracking stopped", error);
        }
        finally { state.Busy = false; }
        if (exception is null) return;
        state.Incomplete = true;
        ModFaults.Report("Hx render texture update failed; roots retained", exception);
    }
}
