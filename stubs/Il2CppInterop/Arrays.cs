// Stand-in for Il2CppInterop's Il2CppStructArray<T>.AsSpan (a span over the array's element storage), used by the
// shop's sort list (ShoppingMenu.SortData).
using System;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public partial class Il2CppStructArray<T>
    {
        public Span<T> AsSpan() => items;
    }
}
