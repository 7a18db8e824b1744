/*
 * Enumerates up to 16 DXGI adapters once, at construction. For each adapter that passes the flag
 * check, it keeps a memory-query interface pointer and the adapter description, and it records a
 * status string that explains an empty list. Read queries each kept adapter for two memory segment
 * groups and packs name, LUID, capacity, usage and budget into an immutable Sample. Usage sums one
 * segment group across a sample's adapters, or gives null if any part failed. Dispose releases the
 * kept COM pointers, after which Read returns no adapters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace NivalisUnofficialPatch
{
    // DXGI 1.4 VRAM probe.
    internal sealed class DxgiMemoryCapture : IDisposable
    {
        /// <summary>
        /// Status is "available" when the query succeeded; otherwise it holds the HRESULT in hex
        /// and both byte counts are null.
        /// </summary>
        internal sealed record Segment(string Status, ulong? UsageBytes, ulong? BudgetBytes);

        internal sealed record AdapterMemory(string Name, string Luid,
            ulong DedicatedCapacityBytes, Segment Local, Segment NonLocal);

        internal sealed record Sample(string Status, AdapterMemory[] Adapters);

        /// <summary>
        /// Each entry owns one reference on Instance, released in Dispose. QueryMemory is resolved
        /// once from that instance's vtable.
        /// </summary>
        private readonly List<(nint Instance, Description Description, QueryMemory QueryMemory)> adapters = new();
        /// <summary>
        /// Stays "available" unless construction throws or keeps no adapter, and is copied into
        /// every Sample.
        /// </summary>
        private string status = "available";

        internal DxgiMemoryCapture()
        {
            nint factory = 0;
            try
            {
                var factoryId = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
                Marshal.ThrowExceptionForHR(CreateDXGIFactory1(ref factoryId, out factory));
                var enumerate = Method<Enumerate>(factory, 12);
                for (uint index = 0; index < 16; index++)
                {
                    int result = enumerate(factory, index, out var adapter);
                    // This result code ends enumeration early. Any other failure throws into the
                    // outer catch, which keeps the adapters gathered so far but sets an
                    // "unavailable" status.
                    if (result == unchecked((int)0x887A0002)) break;
                    Marshal.ThrowExceptionForHR(result);
                    nint memoryAdapter = 0;
                    try
                    {
                        var getDescription = Method<GetDescription>(adapter, 10);
                        Marshal.ThrowExceptionForHR(getDescription(adapter, out var desc));
                        // Adapters with flag bit 2 set are skipped, and the finally still releases
                        // their reference.
                        if ((desc.Flags & 2) != 0) continue;
                        var queryId = new Guid("645967a4-1392-4310-a798-8053ce3e93fd");
                        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(adapter, in queryId, out memoryAdapter));
                        var query = Method<QueryMemory>(memoryAdapter, 14);
                        adapters.Add((memoryAdapter, desc, query));
                        // Zeroing hands ownership to the list, so the finally releases only the
                        // base adapter and not the stored interface.
                        memoryAdapter = 0;
                    }
                    finally { if (memoryAdapter != 0) Marshal.Release(memoryAdapter); Marshal.Release(adapter); }
                }
                if (adapters.Count == 0) status = "no_hardware_adapters";
            }
            catch (Exception ex) { status = "unavailable: " + ex.GetType().Name + ": " + ex.Message; }
            finally { if (factory != 0) Marshal.Release(factory); }
        }

        internal Sample Read()
        {
            var adaptersSnapshot = new List<AdapterMemory>();
            foreach (var adapter in adapters)
                adaptersSnapshot.Add(new AdapterMemory(
                    adapter.Description.Name,
                    $"0x{adapter.Description.LuidHigh:X8}_0x{adapter.Description.LuidLow:X8}",
                    (ulong)adapter.Description.DedicatedVideoMemory,
                    Read(adapter, 0),
                    Read(adapter, 1)));
            return new Sample(status, adaptersSnapshot.ToArray());
        }

        internal static double? Usage(Sample sample, bool local)
        {
            // Returns null rather than zero when nothing was measured.
            if (sample.Status != "available" || sample.Adapters.Length == 0) return null;
            var segments = sample.Adapters.Select(a => local ? a.Local : a.NonLocal).ToArray();
            // A single failed or missing segment makes the total null instead of a partial sum.
            if (segments.Any(s => s.Status != "available" || s.UsageBytes == null)) return null;
            // The sum is taken as a double, so 2 GiB plus 512 MiB gives 2684354560.
            return segments.Sum(s => (double)s.UsageBytes!.Value);
        }

        public void Dispose()
        {
            // Releases the reference each entry owns, and clearing the list makes a second Dispose
            // a no-op.
            foreach (var adapter in adapters) Marshal.Release(adapter.Instance);
            adapters.Clear();
        }

        /// <summary>
        /// Reads the vtable pointer stored at the start of the COM object, then the function
        /// pointer at slot times pointer size. For example, slot 14 in a 64-bit process is byte
        /// offset 112.
        /// </summary>
        private static T Method<T>(nint instance, int slot) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), slot * IntPtr.Size));

        private static Segment Read((nint Instance, Description Description, QueryMemory QueryMemory) adapter,
            uint group)
        {
            // Node 0 is passed, and a negative HRESULT counts as failure.
            int result = adapter.QueryMemory(adapter.Instance, 0, group, out var info);
            return result >= 0
                ? new Segment("available", info.Usage, info.Budget)
                : new Segment($"HRESULT_0x{result:X8}", null, null);
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Enumerate(nint instance, uint index, out nint adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetDescription(nint instance, out Description description);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int QueryMemory(nint instance, uint node, uint segment, out MemoryInfo memory);
        /// <summary>
        /// The sequential Unicode layout and the fixed 128-character name let the native struct
        /// marshal field by field, and the nuint fields follow the process pointer size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Description
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] internal string Name;
            internal uint VendorId;
            internal uint DeviceId;
            internal uint SubSysId;
            internal uint Revision;
            internal nuint DedicatedVideoMemory;
            internal nuint DedicatedSystemMemory;
            internal nuint SharedSystemMemory;
            internal uint LuidLow;
            internal int LuidHigh;
            internal uint Flags;
        }

        /// <summary>
        /// Field order must match the native struct, because it is filled through an out parameter.
        /// </summary>
        private struct MemoryInfo
        {
            internal ulong Budget;
            internal ulong Usage;
            internal ulong AvailableReservation;
            internal ulong Reservation;
        }

        [DllImport("dxgi.dll", ExactSpelling = true)] private static extern int CreateDXGIFactory1(ref Guid riid, out nint factory);
    }

}
