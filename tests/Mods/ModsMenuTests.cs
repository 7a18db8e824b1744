using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using DG.Tweening;
using Nivalis;
using Nivalis.UI.CharacterEditor;
using Nivalis.UI.Concrete;
using Nivalis.UI.InGameMenu;
using TheraBytes.BetterUi;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace NivalisUnofficialPatch.Tests;

// Two other mods as the chainloader would have them: Better Time and the greenhouse plug-in.
[BepInPlugin("cyvevia.nivalis.slowdays", "Better Time", "1.0.0")]
public sealed class BetterTimeStandIn : BasePlugin
{
    public override void Load()
    {
        Config.Bind("Time", "ClockRate", 1f, "Clock speed.");
        Config.Bind("Balance", "ScaleCustomerArrivals", true, "Pause visits while time is frozen.");
    }
}

[BepInPlugin("nivalis.greenhouse", "Greenhouse", "1.0.0")]
public sealed class GreenhouseStandIn : BasePlugin
{
    public override void Load()
    {
        Config.Bind("Greenhouse", "SeedBudget", 500, new ConfigDescription("Daily seed budget.", new AcceptableValueRange<int>(0, 10000)));
        Config.Bind("Greenhouse", "AutoHarvest", true, "Harvest ripe plants.");
        Config.Bind("Console", "Theme", "Dark", "Not a greenhouse setting.");
    }
}

public class ModsMenuTests
{
    static ConfigFile BetterTime, Greenhouse;

    // The plug-in's start, the two mods installed, and the game's settings window with its Gameplay page.
    static SettingsPanel Settings()
    {
        PluginHost.Start();
        var plugins = IL2CPPChainloader.Instance.Plugins;
        if (!plugins.ContainsKey("cyvevia.nivalis.slowdays")) IL2CPPChainloader.Instance.LoadPlugin<BetterTimeStandIn>();
        if (!plugins.ContainsKey("nivalis.greenhouse")) IL2CPPChainloader.Instance.LoadPlugin<GreenhouseStandIn>();
        (BetterTime, Greenhouse) = (((BasePlugin)plugins["cyvevia.nivalis.slowdays"].Instance).Config, ((BasePlugin)plugins["nivalis.greenhouse"].Instance).Config);

        var root = new GameObject("SettingsWindow", typeof(RectTransform));
        ((RectTransform)root.transform).sizeDelta = new Vector2(1920, 1080);
        root.AddComponent<CanvasBehaviourManager>();
        var panel = root.AddComponent<SettingsPanel>();
        var strip = Child(root.transform, "Tabs"); strip.gameObject.AddComponent<HorizontalLayoutGroup>();
        var group = panel.togglesGroup = strip.gameObject.AddComponent<WindowToggleController>();
        var gameplay = Child(root.transform, "Gameplay").gameObject.AddComponent<GameplaySettingsUI>();
        (gameplay.fadeInTimeOverride, gameplay.fadeOutTimeOverride, gameplay.ease) = (.2f, .2f, Ease.OutQuad);
        gameplay.scroll = Child(gameplay.transform, "Scroll").gameObject.AddComponent<ScrollRect>();
        gameplay.scroll.content = (RectTransform)Child(gameplay.scroll.transform, "Content");
        gameplay.disableHeadBob = Child(gameplay.scroll.content, "HeadBob").gameObject.AddComponent<ToggleSettingUI>();
        Label(gameplay.disableHeadBob.transform, "Head bob");
        var toggle = gameplay.disableHeadBob.toggle = gameplay.disableHeadBob.gameObject.AddComponent<BetterToggle>();
        toggle.graphic = Child(toggle.transform, "Checkmark").gameObject.AddComponent<Image>();
        var sensitivity = Child(gameplay.scroll.content, "Sensitivity").gameObject.AddComponent<SliderSettingUI>();
        Label(sensitivity.transform, "Sensitivity");
        (sensitivity.slider, sensitivity.valueText) = (sensitivity.gameObject.AddComponent<Slider>(), Label(sensitivity.transform, "1.00"));
        gameplay.applyButton = Button(gameplay.transform, "APPLY"); gameplay.resetButton = Button(gameplay.transform, "RESET");
        gameplay.restoreDefaultsButton = Button(gameplay.transform, "DEFAULTS");
        var picker = Child(root.transform, "NamePicker").gameObject.AddComponent<NamePickerPanel>();
        picker.inputField = Child(picker.transform, "Input").gameObject.AddComponent<TMP_InputField>();
        picker.inputField.textComponent = Label(picker.inputField.transform, "");
        group.toggles = [Tab(strip, "GAMEPLAY")]; group.panels = [gameplay];
        return panel;
    }
    static Transform Child(Transform parent, string name)
    {
        var child = new GameObject(name, typeof(RectTransform)).transform;
        child.SetParent(parent, false);
        return child;
    }
    static TextMeshProUGUI Label(Transform parent, string text)
    { var label = Child(parent, "Label").gameObject.AddComponent<TextMeshProUGUI>(); label.text = text; return label; }
    static Button Button(Transform parent, string text) { var button = Child(parent, text).gameObject.AddComponent<Button>(); Label(button.transform, text); return button; }
    static Toggle Tab(Transform parent, string text) { var tab = Child(parent, text).gameObject.AddComponent<Toggle>(); Label(tab.transform, text); return tab; }

    // The player opens the settings and clicks the MODS tab.
    static Transform OpenMods(SettingsPanel panel)
    {
        panel.Show();
        var tab = panel.togglesGroup.toggles.Last();
        Assert.Equal("MODS", tab.GetComponentInChildren<TextMeshProUGUI>(true).text);
        tab.isOn = true;
        Assert.Equal("Cyvevia.ModsOptions", panel.togglesGroup.ShownPanel.name);
        return panel.togglesGroup.ShownPanel.transform;
    }
    static Transform Find(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
    static void Expand(Transform page, string mod) { if (!Find(page, "Mod." + mod).gameObject.activeSelf) Click(page, mod); }
    static Transform Header(Transform root, string name) => root.GetComponentsInChildren<Button>(true).First(b => b.name == name).transform;
    static void Click(Transform root, string name) => Header(root, name).GetComponent<Button>().onClick.Invoke();
    static string Text(Transform root) => string.Join("\n", root.GetComponentsInChildren<TextMeshProUGUI>(true).Select(label => label.text));
    static void Close(SettingsPanel panel) => UnityEngine.Object.DestroyImmediate(panel.gameObject);

    [Fact]
    public void ModsTabListsARowForEachConfigEntryOfTheInstalledMods()
    {
        var panel = Settings();
        try
        {
            var page = OpenMods(panel);
            string[] Rows(string mod) { var body = Find(page, "Mod." + mod); return Enumerable.Range(0, body.childCount).Select(body.GetChild).Where(row => row.name.StartsWith("Option.")).Select(row => row.name[7..]).Order().ToArray(); }
            Assert.Equal(new[] { "ClockRate", "ScaleCustomerArrivals" }, Rows("Better Time"));
            Assert.Equal(new[] { "AutoHarvest", "SeedBudget" }, Rows("Greenhouse"));
            Assert.Equal(1f, Find(page, "Option.ClockRate").GetComponentInChildren<Slider>(true).value);
            Assert.True(Find(page, "Option.ScaleCustomerArrivals").GetComponentInChildren<Toggle>(true).isOn);
            Assert.Equal("500", Find(page, "Option.SeedBudget").GetComponentInChildren<TMP_InputField>(true).text);
            Assert.Contains("Seed Budget (cents; 100 = 1 LIM)", Text(Find(page, "Option.SeedBudget")));
            Assert.Matches("^[+-] Better Time$", Text(Header(page, "Better Time")));
        }
        finally { Close(panel); }
    }

    [Fact]
    public void SavingAChangedSliderWritesTheConfigFile()
    {
        var panel = Settings();
        var rate = (ConfigEntry<float>)BetterTime["Time", "ClockRate"];
        try
        {
            var page = OpenMods(panel);
            Expand(page, "Better Time");
            Find(page, "Option.ClockRate").GetComponentInChildren<Slider>(true).value = .5f;
            Assert.Equal("- Better Time  (unsaved changes)", Text(Header(page, "Better Time")));
            Assert.Equal(1f, rate.Value);
            Click(page, "SAVE");
            Assert.Equal(.5f, rate.Value);
            Assert.Contains("ClockRate = 0.5", File.ReadAllText(BetterTime.ConfigFilePath));
            Assert.Equal("- Better Time", Text(Header(page, "Better Time")));
        }
        finally { Close(panel); rate.Value = 1f; }
    }

    [Fact]
    public void FailingSaveRestoresTheOldValuesAndSaysSo()
    {
        var panel = Settings();
        var rate = (ConfigEntry<float>)BetterTime["Time", "ClockRate"];
        var path = BetterTime.ConfigFilePath;
        try
        {
            var page = OpenMods(panel);
            Expand(page, "Better Time");
            Find(page, "Option.ClockRate").GetComponentInChildren<Slider>(true).value = .3f;
            File.Delete(path); Directory.CreateDirectory(path);
            Click(page, "SAVE");
            Assert.Equal(1f, rate.Value);
            Assert.Contains("Settings could not be saved", Text(page));
            Assert.Contains("(unsaved changes)", Text(Header(page, "Better Time")));
        }
        finally { Close(panel); if (Directory.Exists(path)) Directory.Delete(path); BetterTime.Save(); }
    }

    [Fact]
    public void InvalidTypedNumbersAreRefused()
    {
        var panel = Settings();
        var budget = (ConfigEntry<int>)Greenhouse["Greenhouse", "SeedBudget"];
        try
        {
            var page = OpenMods(panel);
            Expand(page, "Greenhouse");
            var row = Find(page, "Option.SeedBudget");
            var field = row.GetComponentInChildren<TMP_InputField>(true);
            foreach (var text in new[] { "12x", "20000" })
            {
                field.text = text; field.onEndEdit.Invoke(text);
                Assert.Contains("Invalid number", Text(row));
                Click(page, "SAVE");
                Assert.Equal(500, budget.Value);
                Assert.Contains("Settings could not be saved", Text(page));
            }
            field.text = "750"; field.onEndEdit.Invoke("750");
            Click(page, "SAVE");
            Assert.Equal(750, budget.Value);
            Assert.DoesNotContain("Invalid number", Text(row));
        }
        finally { Close(panel); budget.Value = 500; }
    }

    [Fact]
    public void NativeCloseAndUndoPathsIncludeTheDraft()
    {
        var panel = Settings();
        var arrivals = (ConfigEntry<bool>)BetterTime["Balance", "ScaleCustomerArrivals"];
        var rate = (ConfigEntry<float>)BetterTime["Time", "ClockRate"];
        try
        {
            var page = OpenMods(panel);
            Expand(page, "Better Time");
            var toggle = Find(page, "Option.ScaleCustomerArrivals").GetComponentInChildren<Toggle>(true);
            var slider = Find(page, "Option.ClockRate").GetComponentInChildren<Slider>(true);
            toggle.isOn = false;
            Assert.True(panel.HasAnyPendingChanges());
            Click(page, "CANCEL CHANGES");
            Assert.True(toggle.isOn && !panel.HasAnyPendingChanges());

            // Gamepad right on the slider steps the option by its own step.
            slider.OnMove(new AxisEventData(null) { moveDir = MoveDirection.Right });
            Assert.Equal(1.1f, slider.value, 3);
            Click(page, "RESET ALL MOD SETTINGS");
            Assert.Equal(1f, slider.value);

            toggle.isOn = false;
            panel.DiscardPendingChangesAndClose();
            Assert.True(toggle.isOn && arrivals.Value);

            page = OpenMods(panel);
            toggle.isOn = false;
            panel.ApplyPendingChangesAndClose();
            Assert.False(arrivals.Value);
            Assert.False(panel.IsVisible);
        }
        finally { Close(panel); arrivals.Value = true; rate.Value = 1f; }
    }

    [Fact]
    public void OnlyCityLifeMayHostWhileTheModsTabIsInstalled()
    {
        PluginHost.Start();
        Assert.True(SettingsIntegrationV1.CanHost("cyvevia.nivalis.citylife", "presentation-and-home-v1"));
        Assert.False(SettingsIntegrationV1.CanHost("cyvevia.nivalis.slowdays", "presentation-and-home-v1"));
        Assert.False(SettingsIntegrationV1.CanHost("cyvevia.nivalis.citylife", "other"));
    }
}
