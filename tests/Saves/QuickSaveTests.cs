using BepInEx;
using Nivalis;
using Nivalis.UI.Concrete;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace NivalisUnofficialPatch.Tests;

public class SavesQuickSaveTests
{
    static readonly string State = Path.Combine(Paths.ConfigPath, "NivalisUnofficialPatch", "QuickSaves.json");

    static void Clean()
    {
        foreach (string slot in QuickSaveSlots.Names) SavesWorld.DeleteSlot(slot);
        if (File.Exists(State)) File.Delete(State);
    }

    static void Press(string key)
    {
        Host.Press(key);
        Host.Frame(1.5f);
    }

    [Fact]
    public void QuickSavesRotateThroughThreeSlotsAndQuickLoadSkipsACorruptNewestSlot()
    {
        using var world = new SavesWorld();
        world.Input();
        Clean();
        try
        {
            var clocks = new long[5];
            for (int i = 1; i <= 4; i++)
            {
                world.Clock.AddTime(60);
                clocks[i] = TimeOfDayManager.TotalGameSeconds;
                Press("<Keyboard>/f5");
            }
            Assert.Equal(["Quick Save 1 saved.", "Quick Save 2 saved.", "Quick Save 3 saved.", "Quick Save 1 saved."], world.Shown("Quicksave"));

            File.AppendAllText(SavesWorld.SlotFile("Quick Save 1"), "damaged");
            world.Clock.AddTime(60);
            Press("<Keyboard>/f9");
            Assert.Equal(clocks[3], TimeOfDayManager.TotalGameSeconds);
            Assert.Contains(PluginHost.Log, line => line.Contains("Quick Save 1 skipped"));

            var screen = new GameObject("Load").AddComponent<LoadUI>();
            var slot = screen.gameObject.AddComponent<SaveSlotUi>();
            (slot._saveName, slot.slotName, slot.dayName) = ("Quick Save 2.sav", Child("Slot"), Child("Day 3"));
            TextMeshProUGUI Child(string text) { var label = new GameObject(text).AddComponent<TextMeshProUGUI>(); label.text = text; label.transform.SetParent(screen.transform); return label; }
            screen.Show();
            Assert.Equal(("Quick Save 2", "Quick Save 2 · Day 3"), (slot.slotName.text, slot.dayName.text));
            UnityEngine.Object.DestroyImmediate(screen.gameObject);

            Clean();
            Press("<Keyboard>/f9");
            Assert.Equal("No completed quicksave is available. Use Quick Save first.", world.Shown("Quicksave")[^1]);
        }
        finally { Clean(); }
    }

    [Fact]
    public void TheControlsPageRebindsQuickSaveIntoTheConfigAndNeverIntoTheGamesBindingSave()
    {
        using var world = new SavesWorld();
        var input = world.Input();
        var page = new GameObject("Controls", typeof(RectTransform)).AddComponent<ControlsSettingsUI>();
        var setting = PluginHost.Config.Bind("Controls", "QuickSave", "<Keyboard>/f5");
        try
        {
            var native = new GameObject("Interact", typeof(RectTransform)).AddComponent<InputRebindUI>();
            native.transform.SetParent(page.transform, false);
            native.actionText = native.gameObject.AddComponent<TextMeshProUGUI>();
            native.action.actionReference = InputActionReference.Create(input.GameplayControls.FindAction("Interact"));
            page.controls.Add(native);
            Host.Frame();

            var row = page.transform.Find("Hvizeu.QuickSave").GetComponent<InputRebindUI>();
            Assert.Equal("QUICK SAVE", row.actionText.text);
            Assert.Equal("Interact", native.actionText.text);
            Assert.Equal(3, page.controls.Count);
            row.action.actionReference.action.ApplyBindingOverride(0, "<Keyboard>/f6");
            input.GameplayControls.FindAction("Interact").ApplyBindingOverride(0, "<Keyboard>/f");

            var save = new PlayerInputManagerSave();
            input.SaveBindings(save);
            var saved = System.Text.Json.Nodes.JsonNode.Parse(save.BindingJsonString)!["bindings"]!.AsArray();
            Assert.Equal(["Gameplay/Interact <Keyboard>/f"], saved.Select(b => b!["action"] + " " + b["path"]));
            Assert.Equal("<Keyboard>/f6", setting.Value);

            // An older binding save that still holds a quick-save override loses it; the config's key applies.
            var quickSave = input.GameplayControls.FindAction("QuickSave");
            save.BindingJsonString = save.BindingJsonString.Replace("]}",
                $",{{\"action\":\"Gameplay/QuickSave\",\"id\":\"{quickSave.bindings[0].id}\",\"path\":\"<Keyboard>/f7\"}}]}}");
            input.LoadBindings(save);
            Assert.Equal("<Keyboard>/f6", quickSave.bindings[0].overridePath);
            Assert.Equal("<Keyboard>/f", input.GameplayControls.FindAction("Interact").bindings[0].overridePath);
        }
        finally
        {
            setting.Value = "<Keyboard>/f5";
            UnityEngine.Object.DestroyImmediate(page.gameObject);
        }
    }
}
