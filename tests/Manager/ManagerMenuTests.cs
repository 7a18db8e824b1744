using Nivalis;
using Nivalis.Locale.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NivalisUnofficialPatch.Tests;

public class ManagerMenuTests
{
    static Transform Child(Transform parent, string name)
    {
        var child = new GameObject(name, typeof(RectTransform)).transform;
        child.SetParent(parent, false);
        return child;
    }
    static Transform Find(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
    static void Click(Transform button) => button.GetComponent<Button>().onClick.Invoke();
    static void Enter(TMP_InputField field, string text) { field.text = text; field.onEndEdit.Invoke(text); }

    [Fact]
    public void StaffTabWindowEditsAndAppliesTheVenuePolicy()
    {
        using var world = new ManagerWorld(money: 0);
        var window = new GameObject("VenueWindow", typeof(RectTransform)).AddComponent<UIWindow>();
        try
        {
            var tab = Child(window.transform, "StaffTab").gameObject.AddComponent<VenueStaffOverviewTab>();
            var wrapper = Child(tab.transform, "StaffTabWrapper");
            Child(wrapper, "ScheduleAndStaffPanelWrapper"); Child(wrapper, "P_Element_TitleFrame");
            tab.hireButton = Child(wrapper, "HireButton").gameObject.AddComponent<Button>();
            Child(tab.hireButton.transform, "Label").gameObject.AddComponent<TextMeshProUGUI>().text = "HIRE";
            tab.workingHoursText = Child(wrapper, "WorkingHours").gameObject.AddComponent<TextMeshProUGUI>();
            (tab._window, tab._forVenue, tab.IsVisible) = (window, world.Venue, true);

            tab.RefreshStaffList();
            var entry = wrapper.Find("Cyvevia.EditManagerBehavior");
            Assert.Equal("ADVANCED MANAGER", entry.GetComponentInChildren<TextMeshProUGUI>(true).text);

            Click(entry);
            var modal = window.transform.Find("Cyvevia.ManagerPolicy");
            var reserve = Find(modal, "Cash reserve (LIM)").GetComponentInChildren<TMP_InputField>(true);
            Enter(reserve, "12.5");
            Assert.Equal("12.50", reserve.text);
            Click(Find(Find(modal, "Dish.Pasta"), "Manager.+"));
            Assert.Equal(1, ManagerPolicies.Get(world.Venue).DishPriority(world.Dish));
            Click(Find(modal, "Manager.APPLY"));
            var policy = ManagerPolicies.Get(world.Venue);
            Assert.Equal((1250, 2), (policy.CashReserve, policy.DishPriority(world.Dish)));

            Enter(reserve, "3.999");
            Click(Find(modal, "Manager.APPLY"));
            Assert.Contains(modal.GetComponentsInChildren<TextMeshProUGUI>(true), label => label.text.Contains("at most two decimal places"));
            Assert.Equal(1250, ManagerPolicies.Get(world.Venue).CashReserve);

            // Esc (Back) closes the window before the tab.
            Assert.False(tab.CanClose());
            Assert.False(modal.gameObject.activeSelf);
            Assert.True(tab.CanClose());

            // The menu pump refreshes open windows each frame and retires the one of a hidden tab.
            Click(entry);
            var reopened = window.transform.GetChild(window.transform.childCount - 1).gameObject;
            Assert.True(reopened.name == "Cyvevia.ManagerPolicy" && reopened.activeSelf);
            tab.IsVisible = false;
            StandIn.Host.Frame();
            Assert.True(reopened == null);
        }
        finally { UnityEngine.Object.DestroyImmediate(window.gameObject); }
    }
}
