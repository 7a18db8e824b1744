using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using NivalisCompatibility;
using Xunit;

namespace NivalisUnofficialPatch.Tests;

// Patch classes the FeatureHooks tests install from this assembly: two named features and plain (base-id) hooks.
public static class GoodFeature
{
    [HarmonyPatch(typeof(FeatureHooksTests), nameof(FeatureHooksTests.Target))]
    private static class Nested { private static void Postfix(ref int __result) => __result += 1; }
    [HarmonyPatch]
    private static class Declined
    {
        private static bool Prepare() => false;
        private static MethodBase TargetMethod() => throw new InvalidOperationException("Prepare declined this class.");
    }
}
public static class BrokenFeature
{
    [HarmonyPatch(typeof(FeatureHooksTests), "Missing")]
    private static class Nested { private static void Prefix() { } }
}
public static class PlainHooks
{
    internal static bool BreakBase;
    [HarmonyPatch]
    private static class Late
    {
        private static IEnumerable<MethodBase> TargetMethods() => [AccessTools.Method(typeof(FeatureHooksTests), nameof(FeatureHooksTests.Target))];
        [HarmonyPriority(Priority.Last)] private static void Postfix(ref int __result) => __result *= 10;
    }
    [HarmonyPatch(typeof(FeatureHooksTests), "Missing")]
    private static class Broken
    {
        private static bool Prepare() => BreakBase;
        private static void Prefix() { }
    }
}

public class FeatureHooksTests
{
    const string Id = "test.featurehooks";
    [MethodImpl(MethodImplOptions.NoInlining)] public static int Target() => 1;

    [Fact]
    public void InstallsNestedClassesUnderTheirOwnersAndIsolatesAFailingFeature()
    {
        var reports = new List<string>();
        var hooks = new FeatureHooks(Id, (feature, _) => reports.Add(feature));
        hooks.Install(typeof(FeatureHooksTests).Assembly, ["GoodFeature", "BrokenFeature"]);
        try
        {
            Assert.Equal(20, Target()); // the base postfix runs last by its priority
            var owners = Harmony.GetPatchInfo(AccessTools.Method(typeof(FeatureHooksTests), nameof(Target))).Owners;
            Assert.Equal([Id, Id + ".feature.GoodFeature"], owners.Order());
            Assert.True(FeatureHooks.Available(Id, "GoodFeature"));
            Assert.False(FeatureHooks.Available(Id, "BrokenFeature"));
            Assert.Contains(reports, r => r.Contains("BrokenFeature"));
        }
        finally { hooks.Stop(); }
        Assert.Equal(1, Target());
        Assert.False(FeatureHooks.Available(Id, "GoodFeature"));
    }

    [Fact]
    public void AFailureOutsideTheNamedFeaturesThrows()
    {
        var hooks = new FeatureHooks(Id, (_, _) => { });
        PlainHooks.BreakBase = true;
        try { Assert.Throws<InvalidOperationException>(() => hooks.Install(typeof(FeatureHooksTests).Assembly, ["GoodFeature", "BrokenFeature"])); }
        finally { PlainHooks.BreakBase = false; hooks.Stop(); }
        Assert.Equal(1, Target());
    }
}
