// Stand-in for the game's settings and window UI types (Nivalis, Nivalis.UI.InGameMenu, Nivalis.UI.Concrete,
// Nivalis.UI.CharacterEditor, UnityEngine.UI.ManualUINavigation) used by the Mods tab (ModsMenu) and shared with other menus.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Nivalis
{
    public partial class UIWindow : MonoBehaviour
    {
        public bool IsVisible { get; set; }
        // Every scroll view of the window, for gamepad scrolling.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void GetScrollRects(Il2CppSystem.Collections.Generic.List<ScrollRect> results)
        { foreach (var scroll in GetComponentsInChildren<ScrollRect>(false)) results.Add(scroll); }
    }

    public partial class UISubPanel : MonoBehaviour
    {
        public CanvasGroup _canvasGroup;
        public bool startVisible;
        public float? fadeInTimeOverride, fadeOutTimeOverride;
        public Ease? ease;
        public GameObject firstSelected;
        public Il2CppSystem.Action<UISubPanel> OnVisibilityChanged;
        public bool IsVisible { get; set; }
        public void Show() => SetVisible(true);
        public void Hide() => SetVisible(false);
        public void SetInvisibleImmediate() => SetVisible(false);
        void SetVisible(bool visible)
        {
            if (_canvasGroup != null) _canvasGroup.alpha = visible ? 1 : 0;
            if (IsVisible == visible) return;
            IsVisible = visible; OnVisibilityChanged?.Invoke(this);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { }
    }

    // The tab strip of a window: toggle i shows panel i.
    public partial class WindowToggleController : MonoBehaviour
    {
        public Toggle[] toggles = [];
        public UISubPanel[] panels = [];
        public List<UnityEvent> events = [];
        public bool Blocked;
        public UISubPanel ShownPanel { get; private set; }
        public void SwitchToPanel(UISubPanel panel) => SwitchToPanel(Array.IndexOf(panels, panel));
        public void SwitchToPanel(int index)
        {
            if (index < 0 || index >= panels.Length) return;
            for (var i = 0; i < panels.Length; i++) if (i != index) panels[i].Hide();
            for (var i = 0; i < toggles.Length; i++) toggles[i].SetIsOnWithoutNotify(i == index);
            ShownPanel = panels[index]; panels[index].Show();
            if (index < events.Count) events[index]?.Invoke();
        }
    }

    // Behaviours of a canvas that are switched off while it is hidden; runtime-created children register here.
    public partial class CanvasBehaviourManager : MonoBehaviour
    {
        public List<Behaviour> canvasBehaviours = [];
        public void RegisterElementToDisable(Behaviour element, bool disable, bool register)
        { if (!canvasBehaviours.Contains(element)) canvasBehaviours.Add(element); }
        public static void RegisterRuntimeChildren(GameObject root, ref CanvasBehaviourManager manager)
        {
            manager ??= root.GetComponentInParent<CanvasBehaviourManager>(true);
            if (manager == null) return;
            foreach (var behaviour in root.GetComponentsInChildren<Behaviour>(true)) manager.RegisterElementToDisable(behaviour, false, true);
        }
        public static void UnregisterRuntimeChildren(Transform root, CanvasBehaviourManager manager)
        { foreach (var behaviour in root.GetComponentsInChildren<Behaviour>(true)) manager.canvasBehaviours.Remove(behaviour); }
    }

    public partial class GamepadAutoScroll : MonoBehaviour
    {
        public ScrollRect scrollRect;
        public bool autoClick;
        public RectTransform rectTransformOverride;
    }
}

namespace Nivalis.UI.InGameMenu
{
    public partial class SettingsPanel : Nivalis.UIWindow
    {
        public Nivalis.WindowToggleController togglesGroup;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show() { gameObject.SetActive(true); IsVisible = true; togglesGroup.SwitchToPanel(0); }
        // The native sections keep no unsaved values in the stand-in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasAnyPendingChanges() => false;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyPendingChangesAndClose() => Close();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardPendingChangesAndClose() => Close();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RevertAllSections() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void GetScrollRects(Il2CppSystem.Collections.Generic.List<ScrollRect> results) => base.GetScrollRects(results);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { }
        void Close() { IsVisible = false; gameObject.SetActive(false); }
    }
}

namespace Nivalis.UI.Concrete
{
    public partial class GameplaySettingsUI : Nivalis.UISubPanel
    {
        public ScrollRect scroll;
        public ToggleSettingUI disableHeadBob;
        public Button applyButton, resetButton, restoreDefaultsButton;
    }

    public partial class ControlsSettingsUI : Nivalis.UISubPanel { }

    public partial class ToggleSettingUI : MonoBehaviour
    {
        public Toggle toggle;
    }

    public partial class SliderSettingUI : MonoBehaviour
    {
        public Slider slider;
        public TextMeshProUGUI valueText;
        public void RefreshValueText() => valueText.text = slider.value.ToString(slider.wholeNumbers ? "0" : "0.00", CultureInfo.InvariantCulture);
    }
}

namespace Nivalis.UI.CharacterEditor
{
    public partial class NamePickerPanel : MonoBehaviour
    {
        public TMP_InputField inputField;
    }
}

namespace UnityEngine.UI
{
    // The game's navigation override on a Selectable.
    public partial class ManualUINavigation : MonoBehaviour
    {
        public Selectable customUp, customDown, customLeft, customRight;
        public void SetCustomNavigation(Selectable up, Selectable down, Selectable left, Selectable right)
        { (customUp, customDown, customLeft, customRight) = (up, down, left, right); }
    }
}
