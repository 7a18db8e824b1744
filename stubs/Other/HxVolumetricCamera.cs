// Stand-in for the Hx Volumetric Lighting asset's HxVolumetricCamera (global namespace), as used by
// RenderTextureCleanup, VolumetricPatches and ProjectorPatch, and for UnityEngine.Rendering.CommandBuffer.
// Its native block holds what those read: 0x1E0 the screen texture; 0x210, 0x218, 0x248, 0x278 temporary textures;
// 0x2B0, 0x2C8, 0x2E8 texture arrays; 0x2F0 the finalize targets (an array of 40-byte RenderTargetIdentifiers, one per
// temporary texture: instance id at +8, texture pointer at +16). Arrays: length at +0x18, elements from +0x20.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

public partial class HxVolumetricCamera : MonoBehaviour
{
    private static readonly int[] singles = [0x210, 0x218, 0x248, 0x278], arrays = [0x2B0, 0x2C8, 0x2E8];
    public static bool APPLY_FIXES;
    public CommandBuffer BufferFinalize = new() { name = "Hx finalize" };
    protected override int NativeSize => 0x300;
    public HxVolumetricCamera() { }
    public HxVolumetricCamera(IntPtr pointer) : base(pointer) { }

    // New temporary textures (two per array) and the finalize targets that read them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTempTextures()
    {
        var created = new System.Collections.Generic.List<RenderTexture>();
        RenderTexture Make() { var texture = new RenderTexture(Screen.width, Screen.height, 0) { name = "Hx temporary" }; created.Add(texture); return texture; }
        foreach (int offset in singles) Marshal.WriteIntPtr(Pointer, offset, Make().Pointer);
        foreach (int offset in arrays) Marshal.WriteIntPtr(Pointer, offset, Block(8, Make().Pointer, Make().Pointer));
        IntPtr targets = Block(40);
        Marshal.WriteInt64(targets, 0x18, created.Count);
        for (int i = 0; i < created.Count; i++)
        {
            Marshal.WriteInt32(targets, 0x20 + i * 40 + 8, created[i].GetInstanceID());
            Marshal.WriteIntPtr(targets, 0x20 + i * 40 + 16, created[i].Pointer);
        }
        Marshal.WriteIntPtr(Pointer, 0x2F0, targets);
    }

    // Hands the temporary textures back to the pool: the camera forgets them; they stay alive.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseTempTextures()
    {
        foreach (int offset in singles) Marshal.WriteIntPtr(Pointer, offset, IntPtr.Zero);
        foreach (int offset in arrays) Marshal.WriteIntPtr(Pointer, offset, IntPtr.Zero);
        Marshal.WriteIntPtr(Pointer, 0x2F0, IntPtr.Zero);
    }

    // Rebuilds the finalize commands: one blit per finalize target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildFinalizeBuffer()
    {
        BufferFinalize.Clear();
        IntPtr targets = Marshal.ReadIntPtr(Pointer, 0x2F0);
        long count = targets == IntPtr.Zero ? 0 : Marshal.ReadInt64(targets, 0x18);
        for (int i = 0; i < count; i++) BufferFinalize.Blit(Marshal.ReadIntPtr(targets, 0x20 + i * 40 + 16));
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDisable() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { }

    private static IntPtr Block(int stride, params IntPtr[] elements)
    {
        int size = 0x20 + 16 * stride;
        IntPtr block = Marshal.AllocHGlobal(size);
        for (int i = 0; i < size; i++) Marshal.WriteByte(block, i, 0);
        Marshal.WriteInt64(block, 0x18, elements.Length);
        for (int i = 0; i < elements.Length; i++) Marshal.WriteIntPtr(block, 0x20 + i * stride, elements[i]);
        return block;
    }
}

namespace UnityEngine.Rendering
{
    public partial class CommandBuffer : Il2CppSystem.Object
    {
        public string name { get; set; }
        public int sizeInBytes { get; private set; }
        public void Clear() => sizeInBytes = 0;
        public void Blit(IntPtr texture) => sizeInBytes += 40;
    }
}
