using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.InventorySystem;
using Nivalis.Locale.UI;
using Nivalis.UI.Greenhouse;
using Nivalis.UI.MinMaxSlider;
using NivalisUnofficialPatch.Hauling;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NivalisUnofficialPatch.Tests;

// The greenhouse console of a RuntimeWorld's greenhouse (its modules tab first) and the restaurant staff screens the
// STAFF tab clones its widgets from.
sealed class ConsoleWorld : IDisposable
{
    internal readonly RuntimeWorld World = new();
    readonly GameObject ui = new("ConsoleWorld", typeof(RectTransform));
    internal readonly GreenhouseConsoleUI Console;

    internal ConsoleWorld()
    {
        World.Tomato.IsIngredient = true;
        var templates = MenuSaveTests.Child(ui.transform, "RestaurantStaff");
        templates.gameObject.SetActive(false);
        var card = MenuSaveTests.Add<HireStaffListItem>(templates, "Candidate");
        card.profileImage = MenuSaveTests.Add<Image>(card.transform, "Portrait");
        (card.nameText, card.wageText, card.workingHoursText) = (Label(card.transform, "Name"), Label(card.transform, "Wage"), Label(card.transform, "Hours"));
        card.hireButton = MenuSaveTests.Add<Toggle>(card.transform, "Select");
        var tab = MenuSaveTests.Add<VenueStaffOverviewTab>(templates, "StaffTab");
        var wrapper = MenuSaveTests.Child(tab.transform, "StaffTabWrapper");
        Label(MenuSaveTests.Child(wrapper, "P_Element_TitleFrame"), "Title");
        MenuSaveTests.Child(MenuSaveTests.Child(MenuSaveTests.Child(wrapper, "ScheduleAndStaffPanelWrapper"), "Schedule"), "TimePanels");
        var row = MenuSaveTests.Add<VenueStaffListItem>(templates, "StaffRow");
        var left = MenuSaveTests.Child(MenuSaveTests.Child(row.transform, "WorkerPanel"), "LeftSide");
        left.gameObject.AddComponent<HorizontalLayoutGroup>();
        var identity = MenuSaveTests.Add<LayoutElement>(left, "NameAndHappiness").transform;
        var salary = MenuSaveTests.Add<LayoutElement>(left, "Salary").transform;
        (row.nameText, row.wageText, row.workingTimeText, row.unlockPanelText) = (Label(identity, "Name"), Label(salary, "Wage"), Label(row.transform, "Hours"), Label(row.transform, "Unlock"));
        (row.hireButton, row.fireButton, row.wagePlusButton, row.wageMinusButton) = (Button(row.transform, "Hire"), Button(row.transform, "Fire"), Button(row.transform, "WagePlus"), Button(row.transform, "WageMinus"));
        row.timeSlotSlider = MenuSaveTests.Add<MinMaxSlider>(row.transform, "Shift");
        (row.timeSlotSlider.handleLeft, row.timeSlotSlider.handleRight) = (MenuSaveTests.Add<Selectable>(row.timeSlotSlider.transform, "Min"), MenuSaveTests.Add<Selectable>(row.timeSlotSlider.transform, "Max"));
        row.happinessSlider = MenuSaveTests.Add<Slider>(identity, "Happiness");
        row.happinessDisplay = MenuSaveTests.Add<Image>(identity, "Face");
        row.happinessColorGradient = new Gradient();
        (row.workersPanelParent, row.unlockPanelParent, row.visitTextParent) = (MenuSaveTests.Child(row.transform, "Worker").gameObject, MenuSaveTests.Child(row.transform, "Empty").gameObject, MenuSaveTests.Child(row.transform, "Visit").gameObject);
        (row.toggleCook, row.toggleServe, row.toggleClean, row.toggleManage) = (MenuSaveTests.Add<Toggle>(row.transform, "Cook"), MenuSaveTests.Add<Toggle>(row.transform, "Serve"), MenuSaveTests.Add<Toggle>(row.transform, "Clean"), MenuSaveTests.Add<Toggle>(row.transform, "Manage"));

        Console = MenuSaveTests.Add<GreenhouseConsoleUI>(ui.transform, "GreenhouseConsole");
        Button(MenuSaveTests.Child(MenuSaveTests.Child(Console.transform, "Greenhouse"), "Content"), "BTN_BuySell");
        var tabs = MenuSaveTests.Add<WindowToggleController>(Console.transform, "Tabs");
        Console.modulesToggle = MenuSaveTests.Add<Toggle>(MenuSaveTests.Child(tabs.transform, "Strip"), "Modules");
        Label(Console.modulesToggle.transform, "Label").text = "MODULES";
        var modules = MenuSaveTests.Add<UISubPanel>(MenuSaveTests.Child(tabs.transform, "Panels"), "ModulesPanel");
        (modules.fadeInTimeOverride, modules.fadeOutTimeOverride, modules.ease) = (.2f, .2f, DG.Tweening.Ease.Linear);
        (tabs.toggles, tabs.panels) = ([Console.modulesToggle], [modules]);
        Console.moneyDisplay = Label(Console.transform, "Money");
        Console._greenhouse = World.Home;
        Console.gameObject.SetActive(false);
    }

    static TextMeshProUGUI Label(Transform parent, string name) => MenuSaveTests.Add<TextMeshProUGUI>(parent, name);
    static Button Button(Transform parent, string name)
    {
        var button = MenuSaveTests.Add<Button>(parent, name);
        Label(button.transform, "Label");
        return button;
    }

    internal Transform Staff => MenuSaveTests.Find(Console.transform, "Cyvevia.GreenhouseStaff");
    internal Toggle Tab => MenuSaveTests.Find(Console.transform, "Cyvevia.GreenhouseStaffTab").GetComponent<Toggle>();

    public void Dispose()
    {
        UnityEngine.Object.DestroyImmediate(ui);
        World.Dispose();
    }
}

public partial class MenuSaveTests
{
    internal static Transform Child(Transform parent, string name)
    {
        var child = new GameObject(name, typeof(RectTransform)).transform;
        child.SetParent(parent, false);
        return child;
    }
    internal static T Add<T>(Transform parent, string name) where T : Component => Child(parent, name).gameObject.AddComponent<T>();
    // Only the shown page: pages left behind are hidden at once and destroyed at the end of the frame.
    internal static Transform Find(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name && t.gameObject.activeInHierarchy == root.gameObject.activeInHierarchy);
    static void Click(Transform root, string name) => Find(root, name).GetComponent<Button>().onClick.Invoke();
    static IEnumerable<string> Texts(Transform root) => root.GetComponentsInChildren<TextMeshProUGUI>(false).Select(t => t.text);

    [Fact]
    public void StaffTabHiresAndManagesWorkersThroughTheClonedRestaurantWidgets()
    {
        using var menu = new ConsoleWorld();
        var console = menu.Console;
        console.Open();
        Assert.Equal("STAFF", menu.Tab.GetComponentInChildren<TextMeshProUGUI>(true).text);
        menu.Tab.isOn = true;
        var staff = menu.Staff;
        Assert.Equal(5, staff.GetComponentsInChildren<Transform>(false).Count(t => t.name.StartsWith("StaffSlot")));
        Assert.Contains("WORKERS  0/5", Texts(staff));

        // Hire from a candidate card: the slot's HIRE opens the applicants, a card is chosen, HIRE confirms.
        Click(Find(staff, "StaffSlot0"), "Hire");
        Find(staff, "Greenhouse.Candidate").GetComponentInChildren<Toggle>().isOn = true;
        Click(staff, "Hauler.HIRE");
        var crew = menu.World.Crew(0);
        Assert.True(crew.IsEmployed);
        Assert.Contains("WORKERS  1/5", Texts(staff));
        Assert.Contains(crew.Hired.Name, Texts(Find(staff, "StaffSlot0")));

        // The wage and the shift are edited on the worker's row.
        int wage = crew.PayrollRate;
        Click(Find(staff, "StaffSlot0"), "WagePlus");
        Assert.Equal(wage + 50, crew.PayrollRate);
        Find(Find(staff, "StaffSlot0"), "Shift").GetComponent<MinMaxSlider>().SetValue(new(HaulShiftEditor.Normalized(10 * 3600), HaulShiftEditor.Normalized(18 * 3600)));
        Assert.Equal((10 * 3600, 18 * 3600), (crew.Options.Start, crew.Options.End));

        // The delivery options page applies to every hauler of the greenhouse.
        Click(staff, "Hauler.DELIVERY OPTIONS");
        Click(Find(staff, "Leave for deliveries"), "Hauler.Every 120 minutes");
        Click(staff, "Hauler.APPLY");
        Assert.Equal(180, crew.Options.DeliveryMinutes);

        // A gardener hired into the next slot; its gardening page edits the greenhouse's policy.
        Click(staff, "Hauler.BACK TO STAFF");
        Click(Find(staff, "StaffSlot1"), "Hire");
        Click(staff, "Hauler.ROLE: HAULER");
        Find(staff, "Greenhouse.Candidate").GetComponentInChildren<Toggle>().isOn = true;
        Click(staff, "Hauler.HIRE");
        Assert.Equal(WorkerRole.Gardener, menu.World.Crew(1).Role);
        Click(Find(staff, "StaffSlot1"), "Hauler.GARDENING");
        Click(Find(staff, "Manage temperature and humidity"), "Hauler.OFF");
        Click(staff, "Hauler.APPLY");
        Assert.True(crew.Gardening.AutomaticClimate);

        // Storage: one tomato from the backpack into greenhouse storage.
        var backpack = RuntimeWorld.Player.Inventory.Items;
        backpack.TryAdd(new ItemInstanceData(menu.World.Tomato, TimeOfDayManager.GameplayGameDay));
        Click(staff, "Hauler.BACK TO STAFF");
        Click(staff, "Hauler.STORAGE · DEPOSIT / WITHDRAW");
        Click(staff, "Hauler.DEPOSIT ONE");
        Assert.Equal((0, 1), (backpack.ItemCount, menu.World.Storage.ItemCount));

        // Esc steps back: storage page, staff table, first native tab; only then the console closes.
        console.Close();
        Assert.True(console.IsVisible && staff.GetComponentsInChildren<Transform>(false).Any(t => t.name == "StaffSlot0"));
        console.Close();
        Assert.True(console.IsVisible && !staff.GetComponent<UISubPanel>().IsVisible);
        console.Close();
        Assert.False(console.IsVisible);
    }

    [Fact]
    public void StaffTabSurvivesTheConsoleBeingHiddenAndShown()
    {
        using var menu = new ConsoleWorld();
        var console = menu.Console;
        console.Open();
        menu.Tab.isOn = true;

        // Hidden without Hide (the window's canvas went away): the menu pump sees it and keeps the tab.
        console.IsVisible = false;
        StandIn.Host.Frame();
        console.Show();
        StandIn.Host.Frame();
        Assert.Contains(console.GetComponentInChildren<WindowToggleController>(true).toggles, t => t == menu.Tab);
        menu.Tab.isOn = true;
        Assert.Contains("WORKERS  0/5", Texts(menu.Staff));

        console.Hide();
        console.Show();
        menu.Tab.isOn = true;
        Assert.Contains("WORKERS  0/5", Texts(menu.Staff));
    }

    static string Companion(string slot) => Path.Combine(Paths.ConfigPath, "NivalisUnofficialPatch", "Hauling",
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(slot))) + ".json");
    // The slot's hauling companion with its backups and its .required marker.
    static void DeleteCompanion(string slot)
    {
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Companion(slot)), Path.GetFileName(Companion(slot)) + "*")) File.Delete(file);
    }

    [Fact]
    public void CrewComesBackWithItsSaveAndATamperedCompanionRefusesTheLoad()
    {
        using var world = new RuntimeWorld();
        var host = Singleton<SerializationManager>.Instance == null ? new GameObject("Saves") : null;
        var saves = host != null ? host.AddComponent<SerializationManager>() : Singleton<SerializationManager>.Instance;
        string slot = "hauling-" + Guid.NewGuid().ToString("N");
        var saved = GhostManager.Instance.Ghosts.ToArray().Select(g => g.Id).ToHashSet();
        try
        {
            // Stored goods alone, without a worker, are already kept in the companion.
            world.Stock(world.Tomato, 3);
            Assert.True(saves.Save(slot, false));
            Assert.True(File.Exists(Companion(slot)));
            var crew = world.Hire(0, WorkerRole.Hauler);
            Assert.True(saves.Save(slot, false));

            // A new game forgets the crew; loading the slot brings it back with its stored goods.
            GameSceneManager.Instance.StartGame();
            Assert.Empty(HaulerRuntime.Document.Greenhouses);
            saves.Load(slot);
            var loaded = HaulerRuntime.Document.Greenhouses[crew.Key];
            Assert.Equal(crew.Employee, loaded.Employee);
            Assert.Equal(crew.Employee, HaulerRuntime.PersonFor(loaded).Guid);
            Assert.Equal(3, world.Storage.ItemCount);

            // A copy loaded without its companion has no crew; the crew's own slot still loads after it.
            Assert.True(saves.Save(slot + "-bare", false));
            DeleteCompanion(slot + "-bare");
            saves.Load(slot + "-bare");
            Assert.Empty(HaulerRuntime.Document.Greenhouses);
            saves.Load(slot);
            Assert.Equal(crew.Employee, HaulerRuntime.PersonFor(HaulerRuntime.Document.Greenhouses[crew.Key]).Guid);

            // A companion of another revision stops the load before the game's own load runs.
            File.WriteAllText(Companion(slot), File.ReadAllText(Companion(slot)).Replace(HaulRevisionStore.Hash(Path.Combine(Application.persistentDataPath, slot + ".sav")), "0"));
            RuntimeWorld.Advance(3600);
            long clock = TimeOfDayManager.TotalGameSeconds;
            saves.Load(slot);
            Assert.Equal(clock, TimeOfDayManager.TotalGameSeconds);
            Assert.StartsWith("Save load stopped", HaulerRuntime.StorageError);
            Assert.False(saves.Save(slot + "-after", false));
        }
        finally
        {
            foreach (var ghost in GhostManager.Instance.Ghosts.ToArray().Where(g => saved.Contains(g.Id) || g is AgentGhost))
            { GhostManager.Instance.Ghosts.Remove(ghost); GhostManager.Instance._ghostsDictionary.Remove(ghost.Id); GhostManager.Instance._agentGhosts.Remove(ghost as AgentGhost); }
            if (host != null) UnityEngine.Object.DestroyImmediate(host);
            foreach (var name in new[] { slot, slot + "-bare" })
            {
                File.Delete(Path.Combine(Application.persistentDataPath, name + ".sav"));
                DeleteCompanion(name);
            }
        }
    }
}
