using HarmonyLib;
using Nivalis;
using NivalisCompatibility;
using StandIn;
using UnityEngine;
using Xunit;

namespace NivalisUnofficialPatch.Tests;

public class StartTests
{
    internal const string Id = "cyvevia.nivalis.unofficialpatch";
    internal static bool Ours(string owner) => owner == Id || owner.StartsWith(Id + ".feature.", StringComparison.Ordinal);
    internal static IEnumerable<string> Owners(System.Reflection.MethodBase method) => Harmony.GetPatchInfo(method)?.Owners ?? [];

    // Every method a [HarmonyPatch] class names, through its attributes or TargetMethod(s).
    static IEnumerable<System.Reflection.MethodBase> Targets(Type type)
    {
        var bulk = AccessTools.Method(type, "TargetMethods");
        if (bulk != null) return ((IEnumerable<System.Reflection.MethodBase>)bulk.Invoke(null, null)).ToArray();
        var info = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(type));
        return [AccessTools.DeclaredMethod(info.declaringType, info.methodName, info.argumentTypes) ?? AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes)];
    }

    [Fact]
    public void LoadRefusesOnTheStandInThenLoadHooksInstallsEveryPatchClass()
    {
        PluginHost.Start();
        Assert.Contains(PluginHost.Log, line => line.Contains("GameAssembly.dll not found") && line.Contains("No unofficial-patch hooks installed."));
        Assert.Contains(PluginHost.Log, line => line.Contains("verified. Purchasing="));
        var classes = AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly).Where(t => t.IsDefined(typeof(HarmonyPatch), false)).ToArray();
        Assert.All(classes, type =>
        {
            var outer = type; while (outer.DeclaringType != null) outer = outer.DeclaringType;
            string owner = outer.Name is "ModsMenu" or "LightingPatches" or "VolumetricPatches" or "PlayerGuiLayout" ? Id + ".feature." + outer.Name : Id;
            Assert.All(Targets(type), method => Assert.Contains(owner, Owners(method)));
        });
        Assert.True(FeatureHooks.Available(Id, "ModsMenu"));
    }

    [Fact]
    public void PlayerGuiLayoutIsOffOneFrameAfterEnableAndRestoredOnDisable()
    {
        PluginHost.Start();
        var player = new GameObject("Player");
        var controller = player.AddComponent<PlayerCharacterController>();
        Assert.True(controller.useGUILayout);
        Host.Frame();
        Assert.False(controller.useGUILayout);
        controller.enabled = false;
        Assert.True(controller.useGUILayout);
        UnityEngine.Object.DestroyImmediate(player);
    }

    [Fact]
    public void ARectangleProjectorIsRebuiltWhenItsOrthographicSizeChanged()
    {
        PluginHost.Start();
        var go = new GameObject("Projector light");
        var projector = go.AddComponent<Projector>();
        projector.orthographic = true;
        var light = go.AddComponent<HxVolumetricLight>();
        light.myProjector = projector; light.myTransform = go.transform;
        light.UpdatePosition(true);
        projector.orthographicSize = 4f;
        light.UpdatePosition(false);
        Assert.Equal(4f, light.LastOrthoSize);
        UnityEngine.Object.DestroyImmediate(go);
    }

    [Fact]
    public void NativeTypesIsMatchesTheClassAndItsBases()
    {
        var projector = new GameObject("Typed").AddComponent<Projector>();
        Assert.True(NativeTypes.Is<Behaviour>(projector));
        Assert.True(projector.Is<Projector>());
        Assert.False(NativeTypes.Is<AudioSource>(projector));
        Assert.False(NativeTypes.Is<Behaviour>(null));
        UnityEngine.Object.DestroyImmediate(projector.gameObject);
    }
}

[Collection("Unload")]
public class UnloadTests
{
    [Fact]
    public void UnloadRemovesEveryPatchAndPumpTheStartInstalled()
    {
        PluginHost.Start();
        Assert.Contains(Harmony.GetAllPatchedMethods(), method => StartTests.Owners(method).Any(StartTests.Ours));
        bool unloaded = false;
        for (int attempt = 0; attempt < 10 && !(unloaded = PluginHost.Plugin.Unload()); attempt++) Host.Frames(2, 1f);
        Assert.True(unloaded);
        Host.Frame();
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => StartTests.Owners(method).Any(StartTests.Ours));
        Assert.Empty(Resources.FindObjectsOfTypeAll<RenderingPump>());
    }
}
