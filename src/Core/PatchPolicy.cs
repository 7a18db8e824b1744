namespace NivalisUnofficialPatch.Core;

internal static class PatchPolicy
{
    // A projector's shape changes with orthographic mode, and with the orthographic size only while orthographic.
    internal static bool ProjectorChanged(float lastOrthoSize, float orthoSize, bool lastOrtho, bool ortho) =>
        lastOrtho != ortho || (ortho && lastOrthoSize != orthoSize);
}
