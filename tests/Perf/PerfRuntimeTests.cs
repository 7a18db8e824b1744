using BepInEx.Configuration;
using Nivalis;
using Nivalis.CraftingSystem;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using StandIn;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using static NivalisUnofficialPatch.Tests.PerfStage;

namespace NivalisUnofficialPatch.Tests;

public class PerfRuntimeTests
{
    // Loaded, unpaused gameplay.
    static void Gameplay()
    {
        var scenes = Singleton<GameSceneManager>.Instance ?? new GameObject("GameSceneManager").AddComponent<GameSceneManager>();
        (scenes.IsGameplayInitialized, scenes.IsLoading) = (true, false);
        (Singleton<TimeOfDayManager>.Instance ?? new GameObject("TimeOfDayManager").AddComponent<TimeOfDayManager>()).IsPaused = false;
    }

    static Character Walker(string name, float metres)
    {
        var character = new GameObject(name).AddComponent<Character>();
        character.SqrVisibleDistance = metres * metres;
        character.state.current = ScriptableObject.CreateInstance<MoveAction>();
        return character;
    }

    [Fact]
    public void MoreAmbientPopulatesThanTheBudgetAreSpreadOverFrames()
    {
        PluginHost.Start();
        Gameplay();
        var points = Enumerable.Range(0, 5).Select(i => new GameObject("Crowd point " + i).AddComponent<FakePoint>()).ToArray();
        int Occupants() => points.Sum(point => point.transform.childCount);
        foreach (var point in points) point.Populate();
        Assert.Equal(5, Occupants());
        foreach (var point in points) point.Populate();
        Assert.Equal(5, Occupants());
        Host.Frame();
        Assert.InRange(Occupants(), 6, 7);
        Host.Frames(4);
        Assert.Equal(10, Occupants());
        Destroy(points);
    }

    [Fact]
    public void AnOffscreenIdleAgentIsPolledAtMostOnceInFiftyMilliseconds()
    {
        PluginHost.Start();
        Gameplay();
        var ghost = new AgentGhost { CurrentAction = new AgentAction(ScriptableObject.CreateInstance<IdleAgentAction>(), _ => new ActionState()) };
        var simulator = new AgentGhostSimulator();
        int runs = Runs(typeof(AgentGhostSimulator), "UpdateCurrentAgentAction");
        simulator.UpdateCurrentAgentAction(ghost, 1f);
        simulator.UpdateCurrentAgentAction(ghost, 1f);
        Assert.Equal(runs + 1, Runs(typeof(AgentGhostSimulator), "UpdateCurrentAgentAction"));
        Host.Frames(2);
        simulator.UpdateCurrentAgentAction(ghost, 1f);
        var view = new GameObject("Visible agent").AddComponent<Agent>();
        (view.Visible, ghost.LoadedView) = (true, view);
        simulator.UpdateCurrentAgentAction(ghost, 1f);
        Assert.Equal(runs + 3, Runs(typeof(AgentGhostSimulator), "UpdateCurrentAgentAction"));
        Destroy(view);
    }

    [Fact]
    public void TheSkyCameraRendersEveryOtherFrame()
    {
        PluginHost.Start();
        Gameplay();
        var sky = new GameObject("SkyboxCamera").AddComponent<Camera>();
        sky.targetTexture = new RenderTexture(256, 256, 0);
        Host.Frames(151);
        if ((Time.frameCount & 1) == 0) Host.Frame();
        Assert.False(sky.enabled);
        Host.Frame();
        Assert.True(sky.enabled);
        Destroy(sky);
        Host.Frame();
    }

    [Fact]
    public void RuntimeCountersAreLoggedOnceAMinuteWhileTheSettingIsOn()
    {
        PluginHost.Start();
        var setting = (ConfigEntry<bool>)PluginHost.Config[new ConfigDefinition("Performance", "LogRuntimeOptimizationCounters")];
        int Logged() => PluginHost.Log.Count(line => line.Contains("Runtime optimization counters"));
        Host.Frame(60f);
        int logged = Logged();
        Host.Frames(30);
        setting.Value = false;
        Host.Frame(60f);
        Assert.Equal(logged, Logged());
        setting.Value = true;
        Host.Frame();
        Assert.Equal(logged + 1, Logged());
    }

    [Fact]
    public void DistantWalkersAreStaggeredAndAnimationLodStartsCloser()
    {
        PluginHost.Start();
        Gameplay();
        var far = Enumerable.Range(0, 8).Select(i => Walker("Far walker " + i, 40f)).ToArray();
        foreach (var walker in far) walker.DoLateUpdate();
        Assert.True(far.Select(walker => Time.frameCount + walker.AnimatorUpdateStep).Distinct().Count() > 1);
        var near = Walker("Near walker", 12f);
        near.DoLateUpdate();
        Assert.Equal((2, 144f), (near.AnimatorUpdateStep, near.SqrVisibleDistance));
        near.CameraVisible = false;
        near.SqrVisibleDistance = 100f;
        near.DoLateUpdate();
        Assert.Equal(8, near.AnimatorUpdateStep);
        Assert.Equal("Unofficial Patch: active", PerformanceCompatibility.Status(Core.PerformanceFeature.Animation));
        Destroy([.. far, near]);
    }

    [Fact]
    public void WhilePausedADrivenAnimatorStepsEveryOtherUpdate()
    {
        PluginHost.Start();
        var sitter = new GameObject("Paused sitter").AddComponent<Character>();
        sitter.Animator = sitter.gameObject.AddComponent<Animator>();
        sitter.Animator.enabled = false;
        int runs = Runs(typeof(Animator), "Update");
        Time.timeScale = 0f;
        try { for (int i = 0; i < 4; i++) Character.UpdateAll(); }
        finally { Time.timeScale = 1f; }
        Assert.Equal((runs + 2, 1), (Runs(typeof(Animator), "Update"), sitter.AnimatorUpdateStep));
        for (int i = 0; i < 4; i++) Character.UpdateAll();
        Assert.Equal(runs + 6, Runs(typeof(Animator), "Update"));
        Assert.Equal("Unofficial Patch: active", PerformanceCompatibility.Status(Core.PerformanceFeature.PausedAnimation));
        Destroy(sitter);
    }

    [Fact]
    public void StaffAtAnOwnedVenueWalkFasterAndCustomersDoNot()
    {
        PluginHost.Start();
        Character Person(Venue worksAt, AgentActionType action)
        {
            var person = ScriptableObject.CreateInstance<Person>();
            person.RuntimeData = new RuntimePersonData(person) { HasWork = worksAt != null, WorksAt = worksAt };
            var agent = new GameObject("Agent").AddComponent<Agent>();
            agent.MyGhost = new AgentGhost { Person = person, CurrentAction = new AgentAction(action, _ => new ActionState()) };
            var character = agent.gameObject.AddComponent<Character>();
            character.Agent = agent;
            return character;
        }
        var staff = Person(new Venue { PlayerOwned = true }, ScriptableObject.CreateInstance<VenueWorkerAgentActionType>());
        var elsewhere = Person(new Venue(), ScriptableObject.CreateInstance<VenueWorkerAgentActionType>());
        var customer = Person(null, ScriptableObject.CreateInstance<AgentActionType>());
        var move = ScriptableObject.CreateInstance<MoveAction>();
        Assert.Equal(1.4f * 1.14f, move.VisibleAgentSpeed(staff), 4);
        Assert.Equal(1.4f * 1.14f, move.InvisibleAgentSpeed(staff), 4);
        Assert.Equal((1.4f, 1.4f), (move.VisibleAgentSpeed(elsewhere), move.VisibleAgentSpeed(customer)));
        Destroy(staff, elsewhere, customer);
    }

    // A chair whose left exit is blocked by a planter and whose right exit lies 0.3 m past the NavMesh edge.
    static (CharacterMovement Movement, Component[] Scene) Chair()
    {
        var manager = Singleton<CharacterManager>.Instance ?? new GameObject("CharacterManager").AddComponent<CharacterManager>();
        manager.EnvironmentLayer = 1;
        Host.NavMeshAreas.Add((new Bounds(new Vector3(-.9f, 0, 0), new Vector3(2.2f, 0, 2f)), 0, 0));
        var spot = new GameObject("Chair").AddComponent<AISpot>();
        spot.points = new[] { new AISpot.Point { position = new Vector3(-.5f, 0, 0) }, new AISpot.Point { position = new Vector3(.5f, 0, 0) } };
        var planter = new GameObject("Planter").AddComponent<BoxCollider>();
        planter.transform.position = new Vector3(-.5f, .75f, 0);
        planter.size = new Vector3(.3f, 1.5f, .5f);
        var movement = new GameObject("Seated").AddComponent<CharacterMovement>();
        movement.character = movement.gameObject.AddComponent<Character>();
        movement.character.previousSpot = spot;
        movement.Agent.radius = .3f;
        return (movement, [spot, planter, movement]);
    }

    [Fact]
    public void AChairExitWithTheAuthoredSideBlockedLeavesByTheClearSide()
    {
        PluginHost.Start();
        var (movement, scene) = Chair();
        try
        {
            long recovered = ChairExitPatch.Recovered;
            Assert.Equal(-1f, movement.Side(TransitionAction.TransitionType.Exiting));
            Assert.Equal(recovered + 1, ChairExitPatch.Recovered);
            Assert.Equal(1f, movement.Side(TransitionAction.TransitionType.Entering));
        }
        finally { Host.NavMeshAreas.RemoveAt(Host.NavMeshAreas.Count - 1); Destroy(scene); }
    }

    [Fact]
    public void AnAgentEnabledOffTheNavMeshIsPlacedOnItOrRetriedBeforeTheNativeEnable()
    {
        PluginHost.Start();
        var (movement, scene) = Chair();
        try
        {
            movement.Agent.enabled = false;
            movement.transform.position = new Vector3(.5f, 0, 0);
            long corrected = SceneLifecyclePatches.NavigationCorrections, unresolved = SceneLifecyclePatches.NavigationUnresolved;
            movement.EnableAgent(true);
            Assert.Equal(.2f, movement.transform.position.x, 3);
            Assert.Equal((true, corrected + 1), (movement.Agent.enabled, SceneLifecyclePatches.NavigationCorrections));
            movement.EnableAgent(false);
            movement.transform.position = new Vector3(5f, 0, 0);
            movement.EnableAgent(true);
            Assert.Equal((false, 1), (movement.Agent.enabled, NavigationRecovery.PendingCount));
            Host.Frames(100);
            Assert.Equal((true, 0, unresolved + 1), (movement.Agent.enabled, NavigationRecovery.PendingCount, SceneLifecyclePatches.NavigationUnresolved));
        }
        finally { Host.NavMeshAreas.RemoveAt(Host.NavMeshAreas.Count - 1); Destroy(scene); }
    }

    [Fact]
    public void DuringQuitTeardownCallbacksAreSkippedAndTheCursorFallsBackWithoutAPlayer()
    {
        PluginHost.Start();
        var go = new GameObject("Teardown");
        var food = go.AddComponent<FoodProcessor>();
        var sounds = go.AddComponent<UIInteractionSounds>();
        int runs = Runs(typeof(FoodProcessor), "LateUpdate");
        ApplicationState.IsQuitting = true;
        try
        {
            food.LateUpdate();
            Assert.Equal((runs, false), (Runs(typeof(FoodProcessor), "LateUpdate"), sounds.IsController));
        }
        finally { ApplicationState.IsQuitting = false; }
        var cursor = go.AddComponent<CursorModeManager>();
        var camera = cursor._playerCameraLock = new CursorModeManager.InputLock();
        cursor.UpdateMode();
        Assert.True(cursor.Simple && camera.Released && cursor._playerCameraLock == null);
        Destroy(food);
    }
}
