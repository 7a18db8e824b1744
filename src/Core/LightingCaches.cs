namespace NivalisUnofficialPatch.Core
{
    // Remembers the last lighting clock pair; a smooth forward step is stable, a jump, rewind or transition is not.
    internal sealed class LightingClockGate
    {
        private const float MaxStep = .05f;
        private bool known;
        private float time, remapped;

        internal void Reset() => known = false;

        internal bool Stable(float currentTime, float currentTimeRemapped)
        {
            bool stable = known && Step(time, currentTime) && Step(remapped, currentTimeRemapped);
            known = float.IsFinite(currentTime) && float.IsFinite(currentTimeRemapped);
            time = currentTime;
            remapped = currentTimeRemapped;
            return stable;
        }

        private static bool Step(float last, float now)
        {
            float delta = now - last;
            if (delta < -12f) delta += 24f;
            return float.IsFinite(delta) && delta >= 0f && delta <= MaxStep;
        }
    }
}

namespace NivalisUnofficialPatch.Save
{
    // Byte-exact snapshot of the last state a native refresh produced.
    internal sealed class ExactCache
    {
        private byte[] bytes = [];
        private int length = -1;

        internal void Invalidate() => length = -1;

        internal bool Matches(ReadOnlySpan<byte> snapshot) => length >= 0 && snapshot.SequenceEqual(bytes.AsSpan(0, length));

        internal void Store(ReadOnlySpan<byte> snapshot)
        {
            if (bytes.Length < snapshot.Length) bytes = new byte[snapshot.Length];
            snapshot.CopyTo(bytes);
            length = snapshot.Length;
        }
    }
}
