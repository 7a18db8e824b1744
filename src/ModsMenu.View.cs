using System;
using Nivalis;
using Nivalis.UI;
using Nivalis.UI.Concrete;
using Nivalis.UI.InGameMenu;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisUnofficialPatch;
internal static partial class ModsMenu
{
    sealed partial class View
    {
        // One row per option: a native toggle or slider clone, or a typed number field; exactly one Selectable each.
        void AddRow(GameplaySettingsUI source, Core.ModOption option, TextMeshProUGUI font, RectTransform body)
        {
            var row = MenuVisuals.Rect(body, "Option." + option.Entry.Definition.Key);
            var layout = row.gameObject.AddComponent<VerticalLayoutGroup>();
            (layout.childControlWidth, layout.childControlHeight, layout.childForceExpandHeight, layout.childForceExpandWidth, layout.spacing) = (true, true, false, true, 4);
            ToggleSettingUI toggle = null; SliderSettingUI slider = null; TMP_InputField number = null; GameObject name; Selectable control;
            if (option.TypedNumber)
            {
                name = MenuVisuals.Rect(row, "Name").gameObject; name.AddComponent<LayoutElement>().preferredHeight = 36; MenuVisuals.Text(name.transform, font, option.Title, 21);
                if (numericTemplate == null) { control = name.AddComponent<Selectable>(); control.interactable = false; }
                else
                {
                    number = MenuVisuals.Clone(numericTemplate.gameObject, row, "Value").GetComponent<TMP_InputField>(); control = number;
                    number.onValueChanged = new(); number.onEndEdit = new();
                    number.onEndEdit.AddListener((System.Action<string>)(text =>
                    {
                        if (refreshing) return;
                        try { option.Set(option.FromText(text)); invalidNumbers.Remove(option); } catch (ArgumentException) { invalidNumbers.Add(option); }
                        RefreshStatus();
                    }));
                    number.gameObject.SetActive(true);
                }
            }
            else if (option.Entry.SettingType == typeof(bool))
            {
                toggle = MenuVisuals.Clone(source.disableHeadBob.gameObject, row, "Toggle").GetComponent<ToggleSettingUI>(); name = toggle.gameObject; control = toggle.toggle;
                toggle.toggle.onValueChanged = new();
                toggle.toggle.onValueChanged.AddListener((System.Action<bool>)(on => { if (refreshing) return; option.Set(on); RefreshStatus(); }));
            }
            else
            {
                slider = MenuVisuals.Clone(source.GetComponentInChildren<SliderSettingUI>(true).gameObject, row, "Slider").GetComponent<SliderSettingUI>(); name = slider.gameObject; control = slider.slider;
                slider.slider.onValueChanged = new();
                (slider.slider.minValue, slider.slider.maxValue, slider.slider.wholeNumbers) = (option.Minimum, option.Maximum, option.IsInteger || option.IsChoice);
                slider.slider.onValueChanged.AddListener((System.Action<float>)(value =>
                {
                    if (refreshing) return;
                    option.Set(option.FromSlider(value)); slider.RefreshValueText(); RefreshStatus();
                }));
            }
            name.SetActive(true);
            var autoScroll = control.GetComponent<GamepadAutoScroll>() ?? control.gameObject.AddComponent<GamepadAutoScroll>();
            autoScroll.scrollRect = Scroll; autoScroll.autoClick = false; autoScroll.rectTransformOverride = row;
            var details = MenuVisuals.Text(row, font, "", 17);
            rows.Add((option, toggle, slider, number, details, name)); controls.Add(control);
            RefreshStatus();
        }
    }
}
