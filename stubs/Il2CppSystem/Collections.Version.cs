// Stand-in for Il2CppSystem.Collections.Generic.List<T>._version (the change stamp LightingPatches snapshots):
// it changes whenever the list's contents change.
using System;
using System.Runtime.CompilerServices;

namespace Il2CppSystem.Collections.Generic
{
    public partial class List<T>
    {
        public int _version
        {
            get
            {
                var hash = new HashCode();
                hash.Add(items.Count);
                foreach (var item in items) hash.Add(item is null ? 0 : RuntimeHelpers.GetHashCode(item));
                return hash.ToHashCode();
            }
        }
    }
}
