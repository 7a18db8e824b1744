using System.Runtime.InteropServices;
using CrazyMinnow.SALSA;
using MagicaCloth;
using Nivalis;
using Nivalis.DayNightCycle;
using Nivalis.UI;
using RootMotion.FinalIK;
using StandIn;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static NivalisUnofficialPatch.Tests.PerfStage;

namespace NivalisUnofficialPatch.Tests;

public class PerfRenderingTests
{
    [Fact]
    public void AWetMaterialLosesItsPuddlesAndGetsThemBackWhenTheSettingIsOff()
    {
        PluginHost.Start();
        var material = new Material(Shader.Find("_Nivalis/Standard"));
        material.EnableKeyword("_SURFACE_PUDDLES"); material.EnableKeyword("_WATER_STREAMS");
        material.SetFloat("_SurfacePuddles", .7f); material.SetFloat("_WaterStreams", .4f);
        var street = Renderer(new GameObject("Street"), 2);
        street.sharedMaterials = new[] { material };
        Walk();
        Assert.False(material.IsKeywordEnabled("_SURFACE_PUDDLES") || material.IsKeywordEnabled("_WATER_STREAMS"));
        Assert.Equal(0f, material.GetFloat("_SurfacePuddles"));
        RenderingOptions.SimpleWet.Value = false;
        Host.Frame();
        Assert.True(material.IsKeywordEnabled("_SURFACE_PUDDLES") && material.IsKeywordEnabled("_WATER_STREAMS"));
        Assert.Equal(.4f, material.GetFloat("_WaterStreams"));
        RenderingOptions.SimpleWet.Value = true;
        Destroy(street);
    }

    [Fact]
    public void AFullyOpenUmbrellaUsesItsOpenLodsAndItsFarGlassBlursLess()
    {
        PluginHost.Start();
        var camera = MainCamera(new Vector3(0, 0, -30));
        var umbrella = new GameObject("Umbrella_Transformer(Clone)");
        var group = umbrella.AddComponent<LODGroup>();
        var skin = umbrella.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = Mesh("Umbrella", 22900, Vector3.one, 12);
        var glass = new Material(Shader.Find("_Nivalis/Glass (New)"));
        glass.SetFloat("_BlurSamples", 16f); glass.SetFloat("_BlurIntensity", 1f);
        skin.sharedMaterials = new[] { glass };
        int[] triangles = [15986, 11201, 6514, 1770];
        var open = triangles.Select((count, i) => { var go = Child(umbrella, $"open LOD_{i + 1}"); go.SetActive(false); return Renderer(go, count); }).ToArray();
        group.SetLODs(new[] { Lod(.01f, skin) });
        Walk();
        var own = skin.sharedMaterials[0];
        Assert.NotSame(glass, own);
        Assert.Equal((1f, 0f, 16f), (own.GetFloat("_BlurSamples"), own.GetFloat("_BlurIntensity"), glass.GetFloat("_BlurSamples")));
        Assert.Single(group.GetLODs());
        skin.SetBlendShapeWeight(11, 100f);
        Host.Frames(2);
        Assert.Equal(5, group.GetLODs().Length);
        Assert.All(open, renderer => Assert.True(renderer.gameObject.activeSelf));
        Destroy(camera, group);
    }

    [Fact]
    public void ACharacterLodThatGainsTrianglesFartherAwayUsesTheCheaperLevel()
    {
        PluginHost.Start();
        var magz = new GameObject("Magz Zunica");
        var group = magz.AddComponent<LODGroup>();
        int[] triangles = [16121, 11258, 8005, 11258, 1525];
        var levels = triangles.Select((count, i) => Renderer(Child(magz, "LOD" + i), count)).ToArray();
        group.SetLODs(levels.Select((renderer, i) => Lod(.5f / (i + 1), renderer)).ToArray());
        Walk();
        Assert.Same(levels[2], group.GetLODs()[3].renderers.Single());
        Assert.False(levels[3].enabled);
        Destroy(group);
    }

    [Fact]
    public void BalancedDetailMovesMiddleLodsCloserAndLimitsClothUntilTurnedOff()
    {
        PluginHost.Start();
        var crate = new GameObject("Crate");
        var group = crate.AddComponent<LODGroup>();
        group.SetLODs(new[] { Lod(.5f, Renderer(Child(crate, "Near"), 400)), Lod(.2f, Renderer(Child(crate, "Mid"), 100)), Lod(.05f, Renderer(Child(crate, "Far"), 20)) });
        var npc = new GameObject("Random Female 03");
        var hair = Child(npc, "Hair").AddComponent<BaseCloth>();
        npc.AddComponent<Character>().magicaCloth = new[] { hair };
        Walk();
        Assert.Equal(new[] { .5f, .2f / .95f, .05f }, group.GetLODs().Select(l => l.screenRelativeTransitionHeight));
        Assert.True(hair.DistanceDisable_Active);
        RenderingOptions.DetailStrength.Value = 2f;
        Walk();
        Assert.Equal(.2f / .9f, group.GetLODs()[1].screenRelativeTransitionHeight, 5);
        RenderingOptions.DetailStrength.Value = 1f;
        RenderingOptions.BalancedDetail.Value = false;
        Host.Frame();
        Assert.Equal(new[] { .5f, .2f, .05f }, group.GetLODs().Select(l => l.screenRelativeTransitionHeight));
        Assert.False(hair.DistanceDisable_Active);
        RenderingOptions.BalancedDetail.Value = true;
        Destroy(group, hair);
    }

    [Fact]
    public void TinyGlassesLeaveTheFarthestLodOfAVerifiedCharacter()
    {
        PluginHost.Start();
        var milo = new GameObject("Milo");
        var character = milo.AddComponent<Character>();
        var group = character.LODGroup = milo.AddComponent<LODGroup>();
        var body = Renderer(Child(milo, "Body"), 900);
        var glasses = Child(milo, "Glasses_LOD_04").AddComponent<SkinnedMeshRenderer>();
        glasses.sharedMesh = Mesh("Glasses", 32, Vector3.one);
        glasses.bones = new[] { milo.transform };
        glasses.sharedMaterials = new[] { new Material(Shader.Find("Standard")) };
        glasses.shadowCastingMode = ShadowCastingMode.Off;
        group.SetLODs(new[] { Lod(.5f, body), Lod(.3f, body), Lod(.15f, body), Lod(.06f, body), Lod(.02f, body, glasses) });
        Walk();
        Assert.Equal(new Renderer[] { body }, group.GetLODs()[4].renderers.ToArray());
        Assert.True(glasses.forceRenderingOff);
        Destroy(group);
    }

    [Fact]
    public void ASmallAnimatedPanelIsHiddenBeyondFortyMetresAndShownAgainNear()
    {
        PluginHost.Start();
        var camera = MainCamera(new Vector3(0, 0, -50));
        var panel = new GameObject("Animated_Billboard_2x1");
        panel.AddComponent<MeshFilter>().sharedMesh = Mesh("Quad", 2, new Vector3(2, 1, 0));
        var renderer = panel.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.sharedMaterials = new[] { new Material(Shader.Find("Nivalis/Billboard")) { name = "Billboard" } };
        Walk();
        Assert.True(renderer.forceRenderingOff);
        camera.transform.position = new Vector3(0, 0, -38);
        Host.Frames(10);
        Assert.True(renderer.forceRenderingOff);
        camera.transform.position = new Vector3(0, 0, -30);
        Host.Frames(10);
        Assert.False(renderer.forceRenderingOff);
        Destroy(camera, renderer);
    }

    [Fact]
    public void DistantLipsAndLooksPauseUntilTheCharacterIsNearOrInDialogue()
    {
        PluginHost.Start();
        var camera = MainCamera(new Vector3(0, 0, -30));
        var npc = new GameObject("Talker");
        var voice = Child(npc, "Voice").AddComponent<CharacterCommunication>();
        voice.Salsa = voice.gameObject.AddComponent<Salsa>();
        var ik = Child(npc, "IK").AddComponent<CharacterIK>();
        ik.lookIK = ik.gameObject.AddComponent<LookAtIK>();
        var character = npc.AddComponent<Character>();
        (character.Communication, character.IK) = (voice, ik);
        Walk();
        int lips = Runs(typeof(Salsa), "LateUpdate"), looks = Runs(typeof(IKSolverLookAt), "SolveHead");
        Host.Frames(3);
        ik.lookIK.solver.SolveHead();
        Assert.Equal((lips, looks), (Runs(typeof(Salsa), "LateUpdate"), Runs(typeof(IKSolverLookAt), "SolveHead")));
        voice.StartDialogue();
        Host.Frame();
        Assert.True(Runs(typeof(Salsa), "LateUpdate") > lips);
        voice.IsPlayerDialogue = false;
        camera.transform.position = new Vector3(0, 0, -10);
        Host.Frames(10);
        ik.lookIK.solver.SolveHead();
        Assert.Equal(looks + 1, Runs(typeof(IKSolverLookAt), "SolveHead"));
        Destroy(camera, character);
    }

    [Fact]
    public void DryCameraRainIsBypassedAndWetRainSkipsOnlyTheSecondBlurPass()
    {
        PluginHost.Start();
        var rain = new GameObject("Rain camera").AddComponent<CameraRainEffect>();
        bool? second = null;
        Seen = o => { if (o is CameraRainEffect effect) second = effect.useSecondPass; };
        int runs = Runs(typeof(CameraRainEffect), "OnRenderImage");
        rain.OnRenderImage(null, null);
        Assert.Equal(runs, Runs(typeof(CameraRainEffect), "OnRenderImage"));
        rain.globalScreenAmount = .5f;
        rain.OnRenderImage(null, null);
        Seen = null;
        Assert.Equal((runs + 1, (bool?)false, true), (Runs(typeof(CameraRainEffect), "OnRenderImage"), second, rain.useSecondPass));
        Destroy(rain);
    }

    [Fact]
    public void AnUnchangedLightingRefreshIsReusedAndAChangedFieldOrClockJumpRunsIt()
    {
        PluginHost.Start();
        var go = new GameObject("Light cycle");
        var lights = go.AddComponent<LightCycleManager>();
        lights.sunLightComponent = go.AddComponent<SunLight>();
        var sky = lights.otherTimeOfDayController = go.AddComponent<TimeOfDayController>();
        lights.weatherManager = go.AddComponent<WeatherManager>();
        lights.currentLightCycleSettings = ScriptableObject.CreateInstance<LightCycleSettings>();
        (lights.currentTime, lights.currentTimeRemapped) = (10f, 10f);
        int runs = Runs(typeof(LightCycleManager), "UpdateLightingInternal");
        int Refresh(float step) { lights.currentTime += step; lights.currentTimeRemapped += step; lights.UpdateLightingInternal(true, true); return Runs(typeof(LightCycleManager), "UpdateLightingInternal") - runs; }
        Refresh(.01f);
        Assert.Equal(2, Refresh(.01f));
        Assert.Equal(2, Refresh(.01f));
        Assert.Equal(10.03f, sky.m_SkyTime, 4);
        Marshal.WriteInt32(lights.weatherManager.Pointer, 60, 1);
        Assert.Equal(3, Refresh(.01f));
        Assert.Equal(3, Refresh(.01f));
        Assert.Equal(4, Refresh(3f));
        lights.UpdateLightingInternal(true, false);
        Assert.Equal(5, Runs(typeof(LightCycleManager), "UpdateLightingInternal") - runs);
        UnityEngine.Object.DestroyImmediate(go);
    }

    [Fact]
    public void HxFinalizeCommandsAreReusedUntilTheCameraTexturesChange()
    {
        PluginHost.Start();
        var hx = new GameObject("Volumetric camera").AddComponent<HxVolumetricCamera>();
        hx.CreateTempTextures();
        int runs = Runs(typeof(HxVolumetricCamera), "BuildFinalizeBuffer");
        hx.BuildFinalizeBuffer();
        hx.BuildFinalizeBuffer();
        Assert.Equal((runs + 1, 400), (Runs(typeof(HxVolumetricCamera), "BuildFinalizeBuffer"), hx.BufferFinalize.sizeInBytes));
        hx.CreateTempTextures();
        hx.BuildFinalizeBuffer();
        Assert.Equal(runs + 2, Runs(typeof(HxVolumetricCamera), "BuildFinalizeBuffer"));
        Destroy(hx);
    }

    [Fact]
    public void HxTemporaryTexturesAreDestroyedWithTheirCamera()
    {
        PluginHost.Start();
        Host.Frame();
        var hx = new GameObject("Volumetric camera").AddComponent<HxVolumetricCamera>();
        hx.CreateTempTextures();
        hx.ReleaseTempTextures();
        hx.CreateTempTextures();
        var textures = Resources.FindObjectsOfTypeAll<RenderTexture>().Where(t => t.name == "Hx temporary").ToArray();
        Assert.Equal(20, textures.Length);
        long destroyed = RenderTextureCleanup.Destroyed;
        Destroy(hx);
        Host.Frame();
        Assert.Equal(destroyed + 20, RenderTextureCleanup.Destroyed);
        Assert.All(textures, texture => Assert.True(texture == null));
    }

    [Fact]
    public void BusinessRemindersHideWithTheirEmptyPanelAndComeBackWhenTheSettingIsOff()
    {
        PluginHost.Start();
        var ui = new GameObject("Journal").AddComponent<ActiveJournalEntriesUi>();
        ui.IsVisible = true;
        ui.entriesGroup = ui.gameObject.AddComponent<CanvasGroup>();
        ui.entryParent = (RectTransform)new GameObject("Entries", typeof(RectTransform)).transform;
        ui.questList = Child(ui.gameObject, "Quests").AddComponent<QuestListUi>();
        ui.venueQuestList = Child(ui.gameObject, "Reminders").AddComponent<QuestListUi>();
        var reminders = Enumerable.Range(0, 2).Select(i => Child(ui.gameObject, "Reminder " + i).AddComponent<QuestListItem>()).ToArray();
        ui.venueQuestList.Displayed.AddRange(reminders);
        ui.Refresh();
        Assert.All(reminders, row => Assert.False(row.gameObject.activeSelf));
        Assert.Equal(0f, ui.entriesGroup.alpha);
        BusinessReminders.Hide.Value = false;
        Assert.All(reminders, row => Assert.True(row.gameObject.activeSelf));
        Assert.Equal(1f, ui.entriesGroup.alpha);
        BusinessReminders.Hide.Value = true;
        Destroy(ui, ui.entryParent);
    }
}
