namespace NivalisUnofficialPatch.Core;

// Spreads the settings tabs evenly across their row: anchors as fractions, a small gap as offsets.
internal static class TabLayout
{
    internal static (float left, float right, float leftOffset, float rightOffset) ForTab(int index, int count) =>
        ((float)index / count, (float)(index + 1) / count, 2f, -2f);
}
