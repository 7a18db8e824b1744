/*
 * Builds staff-menu widgets by cloning the restaurant's own staff UI, which it finds among Unity's
 * loaded objects. The constructor picks the templates once and throws if any is missing. Each
 * builder clones a template with MenuVisuals.Clone and strips its localized labels, navigation and
 * listeners. It then returns a record of the parts the caller fills and wires, destroying the
 * original list-item script afterwards. SetShift later attaches a handler to a row's shift slider.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis.Localization;
using Nivalis.Locale.UI;
using Nivalis.UI.MinMaxSlider;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NivalisUnofficialPatch.Hauling;

sealed class HaulerStaffWidgets
{
    readonly HireStaffListItem candidate;
    readonly VenueStaffListItem staff;
    readonly MinMaxSlider shift;
    readonly Transform title;
    readonly Transform ruler;

    internal HaulerStaffWidgets() {
        // Only templates with a portrait and hire toggle qualify, since Candidate reads both.
        candidate = Resources.FindObjectsOfTypeAll<HireStaffListItem>()
            .FirstOrDefault(x => x != null && x.profileImage != null && x.hireButton != null)
            ?? throw new InvalidOperationException("The restaurant hiring template is unavailable.");
        staff = Resources.FindObjectsOfTypeAll<VenueStaffListItem>()
            .FirstOrDefault(x => x != null && x.timeSlotSlider != null)
            ?? throw new InvalidOperationException("The restaurant shift template is unavailable.");
        shift = staff.timeSlotSlider;
        // Unlike the other lookups this uses First, so a missing title frame throws LINQ's own
        // InvalidOperationException with no custom message.
        title = Resources.FindObjectsOfTypeAll<VenueStaffOverviewTab>()
            .Select(x => x.transform.Find("StaffTabWrapper/P_Element_TitleFrame"))
            .First(x => x != null);
        // Ruler takes this timeline panel's hour markings and lines them up under the shift
        // slider.
        ruler = Resources.FindObjectsOfTypeAll<VenueStaffOverviewTab>()
            .Select(x => x.transform.Find("StaffTabWrapper/ScheduleAndStaffPanelWrapper/Schedule/TimePanels"))
            .FirstOrDefault(x => x != null) ?? throw new InvalidOperationException("The restaurant shift timeline is unavailable.");
    }

    /// <summary>
    /// Makes a fixed 260 by 380 hiring card whose toggle, text and portrait no longer reach the
    /// hiring script's logic.
    /// </summary>
    internal Card Candidate(Transform parent) {
        var root = MenuVisuals.Clone(candidate.gameObject, parent, "Greenhouse.Candidate");
        var row = root.GetComponent<HireStaffListItem>();
        // Navigation components are stripped from the clone.
        foreach (var old in root.GetComponentsInChildren<ManualUINavigation>(true)) UnityEngine.Object.DestroyImmediate(old);
        row.enabled = false;
        row.hireButton.group = null;
        // A fresh ToggleEvent drops the listeners carried over from the template, and clearing the
        // group lets this toggle change on its own.
        row.hireButton.onValueChanged = new Toggle.ToggleEvent();
        row.hireButton.SetIsOnWithoutNotify(false);
        // Localized labels are removed so only the caller sets the card's text.
        foreach (var label in root.GetComponentsInChildren<LocalizedStaticUILabel>(true)) UnityEngine.Object.DestroyImmediate(label);
        foreach (var skill in row.skillListLabels)
            if (skill != null) skill.gameObject.SetActive(false);
        var size = root.GetComponent<LayoutElement>() ?? root.AddComponent<LayoutElement>();
        size.minWidth = size.preferredWidth = 260; size.minHeight = size.preferredHeight = 380;
        root.GetComponent<RectTransform>().sizeDelta = new(260, 380);
        // The record must capture the child references before the next line destroys the component
        // that holds them.
        var card = new Card(root, row.profileImage, row.nameText, row.wageText, row.workingHoursText, row.hireButton);
        UnityEngine.Object.DestroyImmediate(row);
        return card;
    }

    /// <summary>
    /// Returns an active copy of the staff title frame showing the given text.
    /// </summary>
    internal GameObject Heading(Transform parent, string text) {
        var header = MenuVisuals.Clone(title.gameObject, parent, "Staff.Title");
        foreach (var label in header.GetComponentsInChildren<LocalizedStaticUILabel>(true)) UnityEngine.Object.DestroyImmediate(label);
        MenuVisuals.Relabel(header, text); header.SetActive(true); return header;
    }

    /// <summary>
    /// Copies only the horizontal anchors of the shift slider and stretches vertically. If the
    /// slider spans x 0.3 to 0.9, the ruler fills 30% to 90% of the parent's width at full height.
    /// </summary>
    internal GameObject Ruler(Transform parent) {
        var clone = MenuVisuals.Clone(ruler.gameObject, parent, "Staff.Hours");
        var rect = clone.GetComponent<RectTransform>();
        var area = shift.GetComponent<RectTransform>();
        rect.anchorMin = new(area.anchorMin.x, 0);
        rect.anchorMax = new(area.anchorMax.x, 1);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        clone.SetActive(true); return clone;
    }

    /// <summary>
    /// Employed rows show the worker panel, fire button and shift slider. Unemployed rows show the
    /// unlock panel reading EMPTY SLOT and the hire button instead.
    /// </summary>
    internal WorkerRow Row(Transform parent, bool employed) {
        var root = MenuVisuals.Clone(staff.gameObject, parent, "Greenhouse.WorkerSlot");
        var row = root.GetComponent<VenueStaffListItem>();
        row.enabled = false;
        foreach (var label in root.GetComponentsInChildren<LocalizedStaticUILabel>(true)) UnityEngine.Object.DestroyImmediate(label);
        foreach (var old in root.GetComponentsInChildren<ManualUINavigation>(true)) UnityEngine.Object.DestroyImmediate(old);
        foreach (var trigger in root.GetComponentsInChildren<EventTrigger>(true)) UnityEngine.Object.DestroyImmediate(trigger);
        foreach (var button in root.GetComponentsInChildren<Button>(true)) button.onClick = new();
        foreach (var toggle in root.GetComponentsInChildren<Toggle>(true)) {
            // Each toggle is detached from its group, emptied of listeners, unchecked and excluded
            // from keyboard navigation.
            toggle.group = null; toggle.onValueChanged = new(); toggle.SetIsOnWithoutNotify(false); toggle.enabled = true;
            var navigation = toggle.navigation; navigation.mode = Navigation.Mode.None; toggle.navigation = navigation;
        }
        row.workersPanelParent.SetActive(employed);
        row.unlockPanelParent.SetActive(!employed);
        row.unlockPanelText.text = "EMPTY SLOT";
        row.visitTextParent.SetActive(false);
        row.hireButton.gameObject.SetActive(!employed);
        row.fireButton.gameObject.SetActive(employed);
        row.timeSlotSlider.gameObject.SetActive(employed);
        // The shift callback stays null until SetShift assigns one.
        row.timeSlotSlider.OnValueChanged = null;
        row.happinessSlider.onValueChanged = new();
        row.happinessSlider.interactable = false;
        foreach (var job in new[] { row.toggleCook, row.toggleServe, row.toggleClean, row.toggleManage }) job.gameObject.SetActive(false);
        // These two children are looked up with null checks and hidden only if found.
        var dropdown = root.transform.Find("WorkerPanel/LeftSide/JobAssignDropdown");
        if (dropdown != null) dropdown.gameObject.SetActive(false);
        var salaryRange = root.transform.Find("WorkerPanel/LeftSide/Salary/BottomPart");
        if (salaryRange != null) salaryRange.gameObject.SetActive(false);
        var left = root.transform.Find("WorkerPanel/LeftSide");
        // The group sets child widths itself. The name column has flexible width 1 and takes the
        // leftover space, the salary is fixed at 150, and the actions column runs from 120 to 170.
        var leftGroup = left.GetComponent<HorizontalLayoutGroup>();
        leftGroup.childControlWidth = true;
        leftGroup.childForceExpandWidth = false;
        leftGroup.childControlHeight = false;
        leftGroup.childForceExpandHeight = false;
        leftGroup.childAlignment = TextAnchor.MiddleLeft;
        var identity = left.Find("NameAndHappiness").GetComponent<LayoutElement>();
        identity.minWidth = 180; identity.preferredWidth = 200; identity.flexibleWidth = 1;
        var money = left.Find("Salary").GetComponent<LayoutElement>();
        money.minWidth = money.preferredWidth = 150; money.flexibleWidth = 0;
        // An empty container for controls the caller adds.
        var actions = MenuVisuals.Rect(left, "HaulerActions");
        actions.sizeDelta = new(170, 44);
        var actionSize = actions.gameObject.AddComponent<LayoutElement>();
        actionSize.minWidth = 120; actionSize.preferredWidth = 170; actionSize.flexibleWidth = 0;
        // The happiness sprites are copied into a managed array before the row component is
        // destroyed.
        var worker = new WorkerRow(root, row.nameText, row.wageText, row.workingTimeText, row.hireButton, row.fireButton, row.wagePlusButton, row.wageMinusButton,
            row.timeSlotSlider, row.happinessSlider, row.happinessDisplay, row.happinessColorGradient, row.happinessIcons.ToArray<Sprite>(), actions);
        UnityEngine.Object.DestroyImmediate(row);
        return worker;
    }

    /// <summary>
    /// The value is set without notification before the callback is attached, so the initial value
    /// never calls changed; any earlier callback is replaced.
    /// </summary>
    internal static void SetShift(MinMaxSlider slider, Vector2 value, Action<Vector2> changed) {
        slider.SetValueWithoutNotify(value);
        slider.OnValueChanged = changed;
    }

    /// <summary>
    /// Pins a rect to its parent's top edge with 12 px side margins. A top of 40 and height of 30
    /// give offsetMin (12, -70) and offsetMax (-12, -40), so the rect covers 40 to 70 px below the
    /// top.
    /// </summary>
    static void Place(RectTransform rect, float top, float height) {
        rect.localScale = Vector3.one;
        rect.anchorMin = new(0, 1); rect.anchorMax = Vector2.one;
        rect.offsetMin = new(12, -top - height); rect.offsetMax = new(-12, -top);
    }

    /// <summary>
    /// Parts of a cloned hiring card that the caller fills in and listens to.
    /// </summary>
    internal sealed record Card(GameObject Root, Image Portrait, TextMeshProUGUI Name, TextMeshProUGUI Wage, TextMeshProUGUI Hours, Toggle Select);

    /// <summary>
    /// Parts of a cloned staff row, including the happiness gradient and sprites the caller uses to
    /// show mood.
    /// </summary>
    internal sealed record WorkerRow(GameObject Root, TextMeshProUGUI Name, TextMeshProUGUI Wage, TextMeshProUGUI Hours, Button Hire, Button Fire, Button Plus, Button Minus,
        MinMaxSlider Shift, Slider Happiness, Image Face, Gradient FaceColors, Sprite[] Faces, Transform Actions);
}
