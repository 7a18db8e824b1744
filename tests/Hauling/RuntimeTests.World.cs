using BepInEx.Configuration;
using Nivalis;
using Nivalis.CraftingSystem;
using Nivalis.Economy;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.GhostSystem.WanderPoint;
using Nivalis.InventorySystem;
using Nivalis.Player;
using Nivalis.SkillSystem;
using NivalisUnofficialPatch.Hauling;
using UnityEngine;

namespace NivalisUnofficialPatch.Tests;

// A new game at 09:00 with "Greenhouse workers" on: a player-owned greenhouse (scene 7) with one bed of ripe tomatoes
// (6 a harvest) and two wander points, and a player-owned restaurant (scene 1) serving pasta (tomatoes) and salad (lettuce),
// supply target 10 each.
sealed class RuntimeWorld : IDisposable
{
    const int Scene = 7;
    readonly GameObject root = new("RuntimeWorld");
    readonly List<Ghost> ghosts = [];
    readonly List<Person> people = [];
    internal readonly ItemType Tomato = Item("Tomato"), Seeds = Item("Tomato seeds"), Pasta = Item("Pasta"), Lettuce = Item("Lettuce"), Salad = Item("Salad");
    internal readonly GreenhouseAreaGhost Home = new() { SceneIndex = Scene, Position = new Vector3(10, 0, 10) };
    internal readonly GreenhouseModuleGhost Bed = new() { SceneIndex = Scene, Position = new Vector3(12, 0, 10), Yield = 6 };
    internal readonly Venue Venue = new() { Name = "Greenhouse Grill", PlayerOwned = true };
    internal readonly VenueAreaGhost Restaurant;

    internal RuntimeWorld(int money = 100_000)
    {
        PluginHost.Start();
        Ensure<PlayerManager>();
        Tomato._seeds = Seeds;
        foreach (var item in new[] { Tomato, Seeds, Pasta, Lettuce, Salad }) Ensure<ItemDatabase>().Items.Add(item);
        Ensure<GhostManager>().LoadedScene = -1;
        Ensure<GameSceneManager>().IsGameplayInitialized = true;
        Ensure<TimeOfDayManager>(); Ensure<TravelUnlockManager>(); Ensure<EconomyManager>(); Ensure<GreenhouseManager>();
        var skill = ScriptableObject.CreateInstance<SkillDefinition>();
        skill.Levels.AddRange([new SkillLevelDefinition { Experience = 0, Speed = 1 }, new SkillLevelDefinition { Experience = 50, Speed = 1.5f }]);
        Ensure<CommonReferences>().ServingSkill = skill;
        var groups = new DemographicGroups(); groups.Groups.Add(ScriptableObject.CreateInstance<DemographicGroup>());
        Ensure<DemographicsManager>().Scenes[Scene] = groups;
        var manager = Ensure<PersonDataManager>();
        manager.DefaultScheduleAction ??= ScriptableObject.CreateInstance<AgentActionType>();
        var prefab = new GameObject("Worker prefab"); prefab.transform.SetParent(root.transform); prefab.AddComponent<Character>();
        for (int i = 0; i < 2; i++)
        {
            var person = ScriptableObject.CreateInstance<Person>();
            person.CharacterPrefab = prefab; person.DisplayedName = "Template " + i;
            manager.database.People.Add(person); people.Add(person);
        }
        Home.Modules.Add(new GhostReference<GreenhouseModuleGhost> { Value = Bed });
        Bed.PlantType = Tomato; Bed.ReadyForHarvest = true;
        var near = new WanderPointGhost { SceneIndex = Scene, Position = new Vector3(20, 0, 10) };
        var far = new WanderPointGhost { SceneIndex = Scene, Position = new Vector3(40, 0, 10) };
        near.Neighbours.Add(far); far.Neighbours.Add(near);
        Restaurant = new VenueAreaGhost { Venue = Venue, SceneIndex = 1 };
        Venue.Ghost = Restaurant;
        Restaurant._cookableRecipes.Add(new IRecipe { Inputs = new[] { new RecipeInput { DefaultItem = Tomato, Amount = 2 } }, Output = new ItemTypeAmount { type = Pasta, amount = 1 } });
        Restaurant._cookableRecipes.Add(new IRecipe { Inputs = new[] { new RecipeInput { DefaultItem = Lettuce, Amount = 1 } }, Output = new ItemTypeAmount { type = Salad, amount = 1 } });
        Restaurant.SupplyTargets[Pasta] = Restaurant.SupplyTargets[Salad] = 10;
        foreach (Ghost ghost in new Ghost[] { Home, Bed, near, far, Restaurant }) { GhostManager.Instance.RegisterGhostImmediate(ghost); ghosts.Add(ghost); }
        Player.OwnedProperties.Add(Home.Property);
        Player.OwnedVenues.Add(Venue);
        Player.Inventory.Money = money;
        Workers.Value = true;
        GameSceneManager.Instance.StartGame();
        manager.InitializeInternal();
        long now = TimeOfDayManager.TotalGameSeconds;
        Advance((now / 86400 + 1) * 86400 + 9 * 3600 - now);
    }

    internal static PlayerData Player => Singleton<PlayerManager>.Instance.LocalPlayer;
    internal static ConfigEntry<bool> Workers => (ConfigEntry<bool>)PluginHost.Config[new ConfigDefinition("Hauling", "GreenhouseWorkers")];
    internal int Delivered => Restaurant.JointInventory.GetItemCount(Tomato);
    internal ItemContainer Storage => HaulerRuntime.Inventory(Crew(0)).Surplus;
    internal GreenhouseCrew Crew(int slot) => HaulerRuntime.For(Home, slot);

    internal GreenhouseCrew Hire(int slot, WorkerRole role)
    {
        var crew = Crew(slot);
        HaulerRuntime.Hire(crew, crew.Candidates[0].Id, role);
        return crew;
    }

    // The player walks into the greenhouse: its scene and view are loaded, and the world can spawn people there.
    internal void EnterGreenhouse()
    {
        GhostManager.Instance.LoadedScene = Scene;
        var area = root.AddComponent<GreenhouseArea>();
        (Home.LoadedView, area.MyGhost) = (area, Home);
        root.AddComponent<GhostSystemInitializer>();
    }

    internal void Stock(ItemType item, int count)
    {
        for (int i = 0; i < count; i++) Storage.TryAdd(new ItemInstanceData(item, TimeOfDayManager.GameplayGameDay));
    }

    // Game time passes in five-minute steps, as the clock does while playing.
    internal static void Advance(long seconds)
    {
        for (; seconds > 0; seconds -= 300) TimeOfDayManager.Instance.AddTime(Math.Min(300, seconds));
    }

    T Ensure<T>() where T : MonoBehaviour
    {
        var existing = Singleton<T>.Instance;
        return existing != null ? existing : root.AddComponent<T>();
    }

    static ItemType Item(string name)
    {
        var item = ScriptableObject.CreateInstance<ItemType>();
        item.Name = item.name = name;
        return item;
    }

    public void Dispose()
    {
        GameSceneManager.Instance.StartGame();
        Workers.Value = false;
        foreach (var ghost in ghosts) GhostManager.Instance.Ghosts.Remove(ghost);
        foreach (var ghost in ghosts) GhostManager.Instance._ghostsDictionary.Remove(ghost.Id);
        foreach (var person in people) Singleton<PersonDataManager>.Instance.database.People.Remove(person);
        Player.OwnedProperties.Remove(Home.Property);
        Player.OwnedVenues.Remove(Venue);
        foreach (var item in new[] { Tomato, Seeds, Pasta, Lettuce, Salad }) Singleton<ItemDatabase>.Instance.Items.Remove(item);
        UnityEngine.Object.DestroyImmediate(root);
    }
}
