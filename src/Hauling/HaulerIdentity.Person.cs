namespace NivalisUnofficialPatch.Hauling;

internal sealed partial class HaulerIdentity
{
    internal static IntPtr PersonPointer(Nivalis.GhostSystem.Ai.AgentGhost agent) => agent?.Person?.Pointer ?? IntPtr.Zero;
}
