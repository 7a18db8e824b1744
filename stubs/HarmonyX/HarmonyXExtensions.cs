// Stand-in for the HarmonyX-only members of HarmonyLib.Harmony that src calls (UnpatchSelf, the six-argument
// Patch with an IL manipulator): tiny extensions handing on to Lib.Harmony.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static partial class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            if (ilmanipulator != null) throw new NotSupportedException("IL manipulators are HarmonyX-only.");
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
