/*
 * Adds a MODS tab to the game's settings panel and keeps it in step with that panel through
 * Harmony patches. The Show prefix calls Open, which builds one View per SettingsPanel instance
 * from the native gameplay page's widgets. All views share one draft of pending mod settings and
 * one record of which mod sections are expanded, and Clear resets both. The other patches route
 * pending-change checks, save, discard, revert, scroll-rect gathering and slider stepping to the
 * panel's View. Destroying the panel disposes its View, which queues its teardown steps through
 * CleanupRetries instead of undoing everything inline.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Data.Input;
using DG.Tweening;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Nivalis;
using Nivalis.UI;
using Nivalis.UI.Concrete;
using Nivalis.UI.InGameMenu;
using TheraBytes.BetterUi;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NivalisUnofficialPatch;
internal static partial class ModsMenu
{
    /// <summary>
    /// Set when Open throws. After that the Show prefix does nothing, and nothing here resets it,
    /// including Clear.
    /// </summary>
    static bool disabled;
    internal static bool Available => !disabled;
    /// <summary>
    /// Keyed by SettingsPanel.GetInstanceID(), so each panel instance has at most one View.
    /// </summary>
    static readonly Dictionary<int, View> views = [];
    /// <summary>
    /// Shared by every View. Open creates it lazily with ModOptions.Create and Clear drops it.
    /// </summary>
    static Core.SettingsDraft draft;
    /// <summary>
    /// Expanded or collapsed state per mod name, shared across views so a section stays open when
    /// another panel is built.
    /// </summary>
    static Core.SettingsSections sections = new();
    /// <summary>
    /// Disposes every view and forgets the shared draft and section state, so the next Open builds
    /// everything fresh.
    /// </summary>
    internal static void Clear()
    {
        foreach (var view in views.Values) view.Dispose();
        views.Clear();
        draft = null;
        sections = new Core.SettingsSections();
    }

    sealed partial class View : IDisposable
    {
        internal readonly SettingsPanel Owner;
        internal readonly Core.SettingsDraft Draft;
        internal UISubPanel Panel;
        internal ScrollRect Scroll;
        GameObject staging, root, tabObject;
        Toggle tab;
        Button apply, reset;
        TextMeshProUGUI status;
        CanvasBehaviourManager rootCanvas, tabCanvas;
        /// <summary>
        /// One entry per option row. Refresh checks Toggle, Slider and Number for null, so a row
        /// may carry only some of these widgets.
        /// </summary>
        readonly List<(Core.ModOption Option, ToggleSettingUI Toggle, SliderSettingUI Slider, TMP_InputField Number, TextMeshProUGUI Details, GameObject Name)> rows = [];
        /// <summary>
        /// Parallel to controlOwners by index. An owner is the mod name for controls inside a
        /// collapsible body, or null for headers and top-level buttons. Build appends one owner
        /// after each AddRow call, so the lists stay aligned only if each row adds exactly one
        /// entry to controls.
        /// </summary>
        readonly List<Selectable> controls = [];
        readonly List<string> controlOwners = [];
        /// <summary>
        /// One entry per mod section, with the header button, the collapsible body and its option
        /// count.
        /// </summary>
        readonly List<(string Name, Button Header, GameObject Body, int Rows)> modSections = [];
        /// <summary>
        /// attached turns true once the tab is spliced into the native toggle group. Dispose uses
        /// it to decide whether detaching is needed.
        /// </summary>
        bool refreshing, attached, disposed;
        TMP_InputField numericTemplate;
        /// <summary>
        /// Ensures the layout diagnostic runs only on the first time the page becomes visible.
        /// </summary>
        bool reportedVisible;
        /// <summary>
        /// Undo actions for changes made to the native tab strip. Dispose runs them as cleanup
        /// steps.
        /// </summary>
        readonly List<Action> restoreLayout = [];
        /// <summary>
        /// Options whose typed number was rejected. Commit refuses to save while this set is
        /// non-empty, and Refresh empties it.
        /// </summary>
        readonly HashSet<Core.ModOption> invalidNumbers = [];
        /// <summary>
        /// Reloads the draft before building so widgets start from current values. If Build throws,
        /// Dispose undoes whatever was already attached, then the exception propagates.
        /// </summary>
        internal View(SettingsPanel owner, GameplaySettingsUI source, Core.SettingsDraft settings)
        {
            Owner = owner; Draft = settings; Draft.Reload();
            try { Build(source); }
            catch { Dispose(); throw; }
        }
        void Build(GameplaySettingsUI source)
        {
            // Searched only when some option needs typed numeric entry. It prefers the character
            // editor's name input, then falls back to a search input field. It can stay null, and
            // RefreshStatus then tells the user numeric entry is unavailable.
            if (Draft.Options.Any(o => o.TypedNumber))
                numericTemplate = Resources.FindObjectsOfTypeAll<Nivalis.UI.CharacterEditor.NamePickerPanel>()?.FirstOrDefault(p => p != null && p.inputField != null)?.inputField
                    ?? Resources.FindObjectsOfTypeAll<TMP_InputField>()?.FirstOrDefault(p => p != null && p.name == "P_Element_SearchInputField");
            var group = Owner.togglesGroup;
            // The new tab is appended to both arrays at the same index, so they must already match
            // in length and be non-empty.
            if (group.toggles.Length != group.panels.Length || group.toggles.Length == 0) throw new InvalidOperationException("Native settings tab arrays do not match.");
            // Objects built under this inactive parent stay inactive while their components are
            // configured.
            staging = new GameObject("UnofficialPatch.ModsConstruction"); staging.SetActive(false);
            root = MenuVisuals.Rect(staging.transform, "Cyvevia.ModsOptions").gameObject; root.SetActive(false);
            MenuVisuals.CopyRect(source.transform, root.transform);
            var canvasGroup = root.AddComponent<CanvasGroup>();
            Panel = root.AddComponent<UISubPanel>(); Panel._canvasGroup = canvasGroup; Panel.startVisible = false;
            if (source.fadeInTimeOverride == null || source.fadeOutTimeOverride == null || source.ease == null) throw new InvalidOperationException("Native settings fade configuration is missing.");
            Panel.fadeInTimeOverride = source.fadeInTimeOverride; Panel.fadeOutTimeOverride = source.fadeOutTimeOverride; Panel.ease = source.ease;
            // Reuses the native scroll view's look, then empties its content so only mod rows
            // appear.
            var scrollObject = MenuVisuals.Clone(source.scroll.gameObject, root.transform, "Options"); Scroll = scrollObject.GetComponent<ScrollRect>();
            for (var i = Scroll.content.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(Scroll.content.GetChild(i).gameObject);
            var viewport = Scroll.GetComponent<RectTransform>(); viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one;
            // The 125 px bottom inset leaves room for the action bar (12 to 65) and the status
            // text (73 to 117).
            viewport.offsetMin = new Vector2(20, 125); viewport.offsetMax = new Vector2(-20, -10);
            var content = Scroll.content; content.anchorMin = new(0,1); content.anchorMax = Vector2.one; content.pivot = new Vector2(.5f,1);
            content.sizeDelta = Vector2.zero; content.anchoredPosition = Vector2.zero;
            var layout = content.GetComponent<VerticalLayoutGroup>() ?? content.gameObject.AddComponent<VerticalLayoutGroup>();
            (layout.childControlWidth, layout.childControlHeight, layout.childForceExpandHeight, layout.childForceExpandWidth, layout.spacing) = (true, true, false, true, 8);
            (content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>()).verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var font = source.disableHeadBob.GetComponentInChildren<TextMeshProUGUI>(true);
            // One section per distinct mod name: names with options come first, in draft order,
            // then installed mods without options. Distinct keeps each name's first position.
            foreach (var name in Draft.Options.Select(o => o.ModName).Concat(ModOptions.InstalledNames()).Distinct())
            {
                var options = Draft.Options.Where(o => o.ModName == name).ToArray();
                var body = MenuVisuals.Rect(content, "Mod." + name);
                var bodyLayout = body.gameObject.AddComponent<VerticalLayoutGroup>();
                (bodyLayout.childControlWidth, bodyLayout.childControlHeight, bodyLayout.childForceExpandHeight, bodyLayout.childForceExpandWidth, bodyLayout.spacing) = (true, true, false, true, 8);
                bodyLayout.padding = new RectOffset(16, 0, 0, 12);
                // The header is created after the body, then moved to the body's sibling index so
                // it sits directly above it.
                var header = MakeButton(source.applyButton, content, name, () => ToggleSection(name));
                header.transform.SetSiblingIndex(body.GetSiblingIndex());
                var headerLayout = header.GetComponent<LayoutElement>() ?? header.gameObject.AddComponent<LayoutElement>();
                headerLayout.minHeight = headerLayout.preferredHeight = 64; headerLayout.flexibleHeight = 0;
                var autoScroll = header.GetComponent<GamepadAutoScroll>() ?? header.gameObject.AddComponent<GamepadAutoScroll>();
                autoScroll.scrollRect = Scroll; autoScroll.autoClick = false; autoScroll.rectTransformOverride = header.GetComponent<RectTransform>();
                // A null owner keeps headers navigable even when their section is collapsed.
                controls.Add(header); controlOwners.Add(null);
                modSections.Add((name, header, body.gameObject, options.Length));
                string previousSection = null;
                foreach (var option in options)
                {
                    // A sub-heading is added only when the section name is non-empty and differs
                    // from the previous option's. A name that reappears after a different one gets
                    // a second heading.
                    if (option.SectionName.Length > 0 && option.SectionName != previousSection)
                    { var section = MenuVisuals.Rect(body, option.SectionName); section.gameObject.AddComponent<LayoutElement>().preferredHeight = 40; MenuVisuals.Text(section, font, option.SectionName, 23); }
                    previousSection = option.SectionName;
                    AddRow(source, option, font, body);
                    controlOwners.Add(name);
                }
                if (options.Length == 0) { var note = MenuVisuals.Rect(body, "Information"); note.gameObject.AddComponent<LayoutElement>().preferredHeight = 70; MenuVisuals.Text(note, font, "This mod has no settings in this menu. Check its own menu or configuration file.", 19); }
                // This mod gets an extra button that jumps to the native controls page, if that
                // page exists.
                if (name == "Better Time")
                {
                    var shortcut = MakeButton(source.applyButton, body, "Change Wait key or controller button", () =>
                    { var controlsPage = Owner.GetComponentInChildren<ControlsSettingsUI>(true); if (controlsPage != null) group.SwitchToPanel(controlsPage); });
                    (shortcut.GetComponent<LayoutElement>() ?? shortcut.gameObject.AddComponent<LayoutElement>()).preferredHeight = 52; controls.Add(shortcut); controlOwners.Add(name);
                }
                // Initial visibility comes from the shared section state, so previously opened
                // sections open again.
                body.gameObject.SetActive(sections.IsExpanded(name));
            }
            // Save recovery buttons go at the top level after all mod sections, with null owners
            // so they are always navigable.
            foreach (var (label, action) in SaveRecovery.Actions())
            {
                var button = MakeButton(source.applyButton, content, label, action); controls.Add(button); controlOwners.Add(null);
            }
            var actionBar = MenuVisuals.Rect(root.transform, "Actions");
            actionBar.anchorMin = Vector2.zero; actionBar.anchorMax = new Vector2(1,0); actionBar.offsetMin = new Vector2(20,12); actionBar.offsetMax = new Vector2(-20,65);
            apply = MakeButton(source.applyButton, actionBar, "SAVE", () => Commit());
            // Discarding and defaulting change only the draft, so Refresh must push the new values
            // back into the widgets.
            reset = MakeButton(source.resetButton, actionBar, "CANCEL CHANGES", () => { Draft.Discard(); Refresh(); });
            var restoreDefaults = MakeButton(source.restoreDefaultsButton, actionBar, "RESET ALL MOD SETTINGS", () => { Draft.Defaults(); Refresh(); });
            var buttons = new[] { apply, reset, restoreDefaults };
            for (var i = 0; i < buttons.Length; i++)
            {
                // Each button takes a third of the bar. For i = 1 the anchors run from 0.333 to
                // 0.667, with 5 px inset on each side.
                var rectangle = buttons[i].GetComponent<RectTransform>(); rectangle.anchorMin = new Vector2(i / 3f,0); rectangle.anchorMax = new Vector2((i + 1) / 3f,1); rectangle.offsetMin = new Vector2(5,0); rectangle.offsetMax = new Vector2(-5,0);
            }
            status = MenuVisuals.Text(root.transform, font, "", 19); var statusRect = status.rectTransform;
            statusRect.anchorMin = Vector2.zero; statusRect.anchorMax = new Vector2(1,0); statusRect.offsetMin = new Vector2(25,73); statusRect.offsetMax = new Vector2(-25,117);
            // Three null owners keep controlOwners aligned with the three action buttons just
            // added.
            controls.AddRange(buttons); controlOwners.AddRange(new string[3]);
            // Defaults focus to the first control added, normally the first mod header.
            // RebuildNavigation replaces it with the first visible interactable control.
            Panel.firstSelected = controls[0].gameObject;
            // The page moves next to the native gameplay page only after it is fully built. The
            // rect is copied again because it now has a new parent.
            scrollObject.SetActive(true); root.transform.SetParent(source.transform.parent, false); MenuVisuals.CopyRect(source.transform, root.transform); root.SetActive(true);
            Panel.SetInvisibleImmediate(); RebuildNavigation(); CanvasBehaviourManager.RegisterRuntimeChildren(root, ref rootCanvas);
            // The tab is cloned from the last native tab. Its event is replaced with a new one so
            // clicks don't fire the native tab's listeners.
            tabObject = MenuVisuals.Clone(group.toggles.Last().gameObject, staging.transform, "Cyvevia.ModsTab"); MenuVisuals.Relabel(tabObject, "MODS");
            tab = tabObject.GetComponent<Toggle>(); tab.onValueChanged = new();
            // Switches only on a turn-on and only when the group isn't blocked.
            tab.SetIsOnWithoutNotify(false); tab.onValueChanged.AddListener((System.Action<bool>)(on => { if (on && !group.Blocked) group.SwitchToPanel(Panel); }));
            tabObject.transform.SetParent(group.toggles.Last().transform.parent, false); tabObject.transform.SetSiblingIndex(group.toggles.Last().transform.GetSiblingIndex() + 1);
            // Set before the native arrays change, so a failure after this point still makes
            // Dispose detach the tab.
            attached = true;
            // The panel and tab are appended at the same index. events is padded so it has an
            // entry for that index too.
            group.panels = group.panels.Concat([Panel]).ToArray(); group.toggles = group.toggles.Concat([tab]).ToArray();
            while (group.events.Count < group.panels.Length) group.events.Add(new());
            FitTabs(group);
            tabObject.SetActive(true); CanvasBehaviourManager.RegisterRuntimeChildren(tabObject, ref tabCanvas);
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            Refresh();
            // Every built object has been reparented out of staging by now.
            UnityEngine.Object.Destroy(staging); staging = null;
            // Each time the page is shown, values are refreshed and the layout rebuilt. The first
            // time, the visible layout is also checked and logged.
            Panel.OnVisibilityChanged += (Il2CppSystem.Action<UISubPanel>)(Action<UISubPanel>)(panel => { if (!panel.IsVisible) return; Refresh(); LayoutRebuilder.ForceRebuildLayoutImmediate(Scroll.content); if (!reportedVisible) ReportVisibleLayout(); });
            Plugin.ModLog.LogInfo($"Mods tab created with {rows.Count} options from {Draft.Options.Select(o => o.Entry.ConfigFile).Distinct().Count()} installed mods.");
        }
        /// <summary>
        /// First throws if the name isn't a section; MakeButton's wrapper reports that. Navigation
        /// is rebuilt because the set of visible controls changes.
        /// </summary>
        void ToggleSection(string name)
        {
            (_, Button header, GameObject body, _) = modSections.First(s => s.Name == name);
            // Keeps focus on the header so a gamepad user doesn't lose selection when the body
            // hides.
            header.Select();
            body.SetActive(sections.Toggle(name));
            RebuildNavigation(); RefreshStatus(); LayoutRebuilder.ForceRebuildLayoutImmediate(Scroll.content);
        }
        void RebuildNavigation()
        {
            // Indices into controls for controls in expanded sections, minus any that aren't
            // interactable.
            var visible = sections.VisibleControls(controlOwners).Where(i => controls[i].IsInteractable()).ToArray();
            // With nothing to navigate, the existing navigation is left as it is.
            if (visible.Length == 0) return;
            Panel.firstSelected = controls[visible[0]].gameObject;
            for (var position = 0; position < visible.Length; position++)
            {
                var current = controls[visible[position]];
                // Wraps around. With 4 visible controls, up from position 0 goes to position 3,
                // and down from position 3 goes to position 0.
                var up = controls[visible[(position + visible.Length - 1) % visible.Length]];
                var down = controls[visible[(position + 1) % visible.Length]];
                var navigation = current.navigation; navigation.mode = Navigation.Mode.Explicit;
                navigation.selectOnUp = up; navigation.selectOnDown = down; navigation.selectOnLeft = navigation.selectOnRight = null;
                current.navigation = navigation;
                // Components that use ManualUINavigation get the same up and down targets.
                current.GetComponent<ManualUINavigation>()?.SetCustomNavigation(up, down, null, null);
            }
        }
        /// <summary>
        /// Clones a native button and replaces its onClick to drop the native listeners. The action
        /// is wrapped so an exception is logged and shown by Error instead of escaping the UI
        /// callback.
        /// </summary>
        Button MakeButton(Button source, Transform parent, string label, Action action)
        { var gameObject = MenuVisuals.Clone(source.gameObject, parent, label); MenuVisuals.Relabel(gameObject, label); var button = gameObject.GetComponent<Button>(); button.onClick = new(); button.onClick.AddListener((System.Action)(() => { try { action(); } catch (Exception error) { Error(error); } })); button.interactable = true; gameObject.SetActive(true); return button; }
        /// <summary>
        /// Picks up external config edits first, then writes each option's pending value into its
        /// widgets without firing change events. The finally clears refreshing even if a widget
        /// throws.
        /// </summary>
        internal void Refresh()
        {
            Draft.ObserveExternalChanges(); refreshing = true;
            try { invalidNumbers.Clear(); foreach (var row in rows) { if (row.Number != null) row.Number.SetTextWithoutNotify(row.Option.InputText(row.Option.Pending)); MenuVisuals.Relabel(row.Name, row.Option.Title); if (row.Toggle != null) { var value = (bool)row.Option.Pending; row.Toggle.toggle.SetIsOnWithoutNotify(value); row.Toggle.toggle.TryCast<BetterToggle>()?.ValueChanged(value, true); } else if (row.Slider != null) { row.Slider.slider.SetValueWithoutNotify(row.Option.SliderValue(row.Option.Pending)); row.Slider.RefreshValueText(); } } }
            finally { refreshing = false; }
            RefreshStatus();
        }
        /// <summary>
        /// Header labels show "+ " or "- " plus a suffix, for example "+ Better Time  (unsaved
        /// changes)". Unsaved changes take precedence over a restart notice.
        /// </summary>
        void RefreshStatus()
        {
            if (status == null) return;
            foreach (var section in modSections)
            {
                var unsaved = Draft.Options.Any(o => o.ModName == section.Name && o.Changed);
                // A restart-only option needs a restart when its current config value differs from
                // the value it had at startup.
                var restart = Draft.Options.Any(o => o.ModName == section.Name && o.Restart && !Equals(o.Startup, o.Entry.BoxedValue));
                MenuVisuals.Relabel(section.Header.gameObject, (sections.IsExpanded(section.Name) ? "- " : "+ ") + section.Name + (unsaved ? "  (unsaved changes)" : restart ? "  (restart needed)" : ""));
            }
            foreach (var row in rows)
            {
                // For options with named values, the slider's value text is overwritten with the
                // display name.
                if (row.Option.HasNamedValue && row.Slider != null) row.Slider.valueText.text = row.Option.Display(row.Option.Pending);
                // Each details line stacks any warnings, then the help text, the selected and
                // default values, and when the change takes effect.
                row.Details.text = (row.Option.TypedNumber && row.Number == null ? "Numeric entry unavailable. Edit this mod's configuration file.\n" : "")
                    + (invalidNumbers.Contains(row.Option) ? "Invalid number. Check the required range.\n" : "")
                    + row.Option.HelpText + "\nSelected: " + row.Option.Display(row.Option.Pending)
                    + " | Default: " + row.Option.Display(row.Option.Entry.DefaultValue)
                    + (row.Option.Restart ? " | Restart to apply." : " | Applies after Save.");
            }
            apply.interactable = reset.interactable = true;
            // The unsaved state takes priority over a pending restart, which takes priority over
            // the default hint.
            status.text = Draft.Changed ? "Unsaved changes. Save to keep them, or Cancel Changes to undo them."
                : Draft.RestartPending ? "Saved. Some changes need a restart. Other settings are already applied."
                : "Open a mod to see its settings. Changes apply after Save unless marked Restart to apply.";
            if (CleanupRetries.HasPending) status.text += "\n" + CleanupRetries.Status;
        }
        /// <summary>
        /// Returns false on failure, which makes the ApplyClose prefix skip the native
        /// apply-and-close so the panel stays open with the error shown.
        /// </summary>
        internal bool Commit()
        {
            try
            {
                if (invalidNumbers.Count != 0) throw new ArgumentException("Correct the invalid numbers before saving.");
                Draft.Apply(null); Refresh(); return true;
            }
            catch (Exception error) { Error(error); return false; }
        }
        /// <summary>
        /// Handles left and right moves on one of this view's sliders only while the page and owner
        /// are visible. The value is moved one Step from the current slider position, converted to
        /// an option value and back to a slider value. Returning true tells the SliderNavigation
        /// prefix to skip the native OnMove.
        /// </summary>
        internal bool StepSlider(Slider slider, AxisEventData input)
        {
            if (!Panel.IsVisible || !Owner.IsVisible || !slider.IsActive() || !slider.IsInteractable()) return false;
            foreach (var row in rows)
            {
                if (row.Slider == null || row.Slider.slider != slider) continue;
                var direction = input.moveDir == MoveDirection.Right ? 1f : -1f;
                slider.value = row.Option.SliderValue(row.Option.FromSlider(row.Option.SliderValue(row.Option.Pending) + direction * row.Option.Step));
                input.Use(); return true;
            }
            return false;
        }
        /// <summary>
        /// Logs the error and shows a message without rethrowing. Draft values are left as they
        /// were, so the user can retry or cancel.
        /// </summary>
        void Error(Exception error)
        {
            Plugin.ModLog.LogError($"Mods settings operation failed: {error}");
            if (status != null) status.text = "Settings could not be saved. Check the log; your changes remain available to retry or cancel.";
        }
        /// <summary>
        /// A diagnostic only. It checks that the tabs sit left to right inside their container,
        /// within 1 px tolerance, that toggle checkmarks have positive size, and that the page and
        /// content have area. It logs at info level when all checks hold, otherwise at error level.
        /// </summary>
        void ReportVisibleLayout()
        {
            reportedVisible = true;
            var group = Owner.togglesGroup;
            var tabs = tab.transform.parent.GetComponent<RectTransform>();
            var evenRow = true;
            var previousLeft = tabs.rect.xMin;
            foreach (var other in group.toggles)
            {
                var otherRect = other.GetComponent<RectTransform>();
                var left = tabs.InverseTransformPoint(otherRect.TransformPoint(new Vector3(otherRect.rect.xMin, 0, 0))).x;
                var right = tabs.InverseTransformPoint(otherRect.TransformPoint(new Vector3(otherRect.rect.xMax, 0, 0))).x;
                // Each tab must start no earlier than the previous tab's right edge and end inside
                // the container.
                evenRow &= otherRect.parent == tabs && left >= previousLeft - 1 && right <= tabs.rect.xMax + 1 && right > left;
                previousLeft = right;
            }
            var panelRect = Panel.GetComponent<RectTransform>();
            var checkmarksVisible = rows.All(row => row.Toggle == null || (row.Toggle.toggle.graphic != null && row.Toggle.toggle.graphic.rectTransform.rect.width > 0 && row.Toggle.toggle.graphic.rectTransform.rect.height > 0));
            var usable = evenRow && checkmarksVisible && panelRect.rect.width > 0 && panelRect.rect.height > 0 && Scroll.content.rect.height > 0 && rows.Count > 0;
            var message = $"Mods tab visible: options={rows.Count}, page={panelRect.rect.width:0}x{panelRect.rect.height:0}, contentHeight={Scroll.content.rect.height:0}, tabsInsideContainer={evenRow}, checkmarkRectsPositive={checkmarksVisible}.";
            if (usable) Plugin.ModLog.LogInfo(message); else Plugin.ModLog.LogError(message);
        }
        /// <summary>
        /// Captures the rect's current values now, so the closure can put them back later. It skips
        /// restoring if the rect has been destroyed.
        /// </summary>
        void RememberRect(RectTransform rect)
        {
            var min = rect.anchorMin; var max = rect.anchorMax; var pivot = rect.pivot; var size = rect.sizeDelta; var position = rect.anchoredPosition3D;
            restoreLayout.Add(() => { if (rect == null) return; rect.anchorMin = min; rect.anchorMax = max; rect.pivot = pivot; rect.sizeDelta = size; rect.anchoredPosition3D = position; });
        }
        /// <summary>
        /// Lays out every tab by hand. The horizontal layout group is disabled and removed from the
        /// canvas manager's list so it can't override the anchors. The restore step re-enables it
        /// and registers it again only if it was managed before.
        /// </summary>
        void FitTabs(WindowToggleController group)
        {
            var parent = tab.transform.parent.GetComponent<RectTransform>();
            var layout = parent.GetComponent<HorizontalLayoutGroup>();
            if (layout != null)
            {
                var manager = layout.GetComponentInParent<CanvasBehaviourManager>();
                var managed = manager != null && manager.canvasBehaviours.Contains(layout); var enabled = layout.enabled;
                if (managed) manager.canvasBehaviours.Remove(layout); layout.enabled = false;
                restoreLayout.Add(() => { if (layout == null) return; layout.enabled = managed || enabled; if (managed && manager != null) manager.RegisterElementToDisable(layout, true, true); });
            }
            RememberRect(parent);
            var offsets = parent.offsetMin; var top = parent.offsetMax;
            // Stretches the tab strip horizontally with 40 px margins and keeps its vertical
            // anchors and offsets.
            parent.anchorMin = new(0, parent.anchorMin.y); parent.anchorMax = new(1, parent.anchorMax.y);
            parent.offsetMin = new(40, offsets.y); parent.offsetMax = new(-40, top.y);
            for (var i = 0; i < group.toggles.Length; i++)
            {
                var rect = group.toggles[i].GetComponent<RectTransform>(); RememberRect(rect);
                // Core.TabLayout supplies each tab's anchor fractions and pixel offsets from its
                // index and the total tab count.
                var (left, right, leftOffset, rightOffset) = Core.TabLayout.ForTab(i, group.toggles.Length);
                rect.anchorMin = new(left, 0); rect.anchorMax = new(right, 1);
                rect.offsetMin = new(leftOffset, 0); rect.offsetMax = new(rightOffset, 0);
            }
            var icon = 0;
            for (var i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (!child.name.StartsWith("GamepadIconForAction", StringComparison.Ordinal)) continue;
                var rect = child.GetComponent<RectTransform>(); RememberRect(rect);
                // The first gamepad icon is pinned 20 px from the left edge and any later ones 20
                // px from the right, each at 32 by 32.
                var after = icon++ > 0; rect.anchorMin = rect.anchorMax = new(after ? 1 : 0, .5f); rect.pivot = new(.5f, .5f); rect.sizeDelta = new(32, 32); rect.anchoredPosition = new(after ? -20 : 20, 0);
            }
        }
        public void Dispose() => Dispose(false);
        /// <summary>
        /// Idempotent. Teardown is split into named steps handed to CleanupRetries. The local flags
        /// track which steps have finished, so the destruction steps throw rather than destroy
        /// objects that are still registered. When ownerDestroying is true, the step that switches
        /// the group back to panel 0 is skipped.
        /// </summary>
        internal void Dispose(bool ownerDestroying)
        {
            if (disposed) return; disposed = true;
            var cleanup = new CleanupWork();
            var eventsDetached = !attached;
            var detached = !attached;
            var rootUnregistered = rootCanvas == null;
            var tabUnregistered = tabCanvas == null;
            cleanup.Add("Mods tab detachment", () =>
            {
                if (attached && Owner != null && Owner.togglesGroup != null)
                {
                    var group = Owner.togglesGroup;
                    // The index is found before the arrays are filtered, so the matching events
                    // entry can be removed.
                    var index = Array.FindIndex(group.panels.ToArray(), panel => panel == Panel);
                    if (!ownerDestroying && group.ShownPanel == Panel && !ApplicationState.IsQuitting) group.SwitchToPanel(0);
                    // The flag means a rerun of this step won't remove a second events entry.
                    if (!eventsDetached) { if (index >= 0 && index < group.events.Count) group.events.RemoveAt(index); eventsDetached = true; }
                    group.panels = group.panels.ToArray().Where(panel => panel != Panel).ToArray();
                    group.toggles = group.toggles.ToArray().Where(toggle => toggle != tab).ToArray();
                }
                detached = true;
            });
            // Native layout is restored in the order it was recorded, after the tab leaves the
            // group.
            foreach (var restore in restoreLayout) cleanup.Add("Mods layout restoration", restore);
            restoreLayout.Clear();
            cleanup.Add("Mods panel unregister", () =>
            { if (root != null && rootCanvas != null) CanvasBehaviourManager.UnregisterRuntimeChildren(root.transform, rootCanvas); rootUnregistered = true; });
            cleanup.Add("Mods tab unregister", () =>
            { if (tabObject != null && tabCanvas != null) CanvasBehaviourManager.UnregisterRuntimeChildren(tabObject.transform, tabCanvas); tabUnregistered = true; });
            // Destruction requires both detachment and unregistering to have completed, and throws
            // otherwise.
            cleanup.Add("Mods panel destruction", () =>
            { if (!detached || !rootUnregistered) throw new InvalidOperationException("Mods panel remains registered."); if (root != null) UnityEngine.Object.Destroy(root); });
            cleanup.Add("Mods tab destruction", () =>
            { if (!detached || !tabUnregistered) throw new InvalidOperationException("Mods tab remains registered."); if (tabObject != null) UnityEngine.Object.Destroy(tabObject); });
            cleanup.Add("Mods staging destruction", () => { if (staging != null) UnityEngine.Object.Destroy(staging); });
            CleanupRetries.Submit(cleanup);
        }
    }
    /// <summary>
    /// Builds or refreshes the mods page before the native Show runs. Any failure disables the
    /// feature for the session.
    /// </summary>
    [HarmonyPatch(typeof(SettingsPanel), nameof(SettingsPanel.Show))]
    static class Show
    { static void Prefix(SettingsPanel __instance)
        { if (disabled) return; try { Open(__instance); } catch (Exception error) { disabled = true; ModFaults.Report("Mods settings disabled for this session; cleanup ownership retained", error); } } }
    /// <summary>
    /// Only left and right moves are intercepted. Returning false skips the native OnMove when a
    /// view has already stepped the slider.
    /// </summary>
    [HarmonyPatch(typeof(Slider), nameof(Slider.OnMove))]
    static class SliderNavigation
    { static bool Prefix(Slider __instance, AxisEventData eventData) { if (eventData.moveDir != MoveDirection.Left && eventData.moveDir != MoveDirection.Right) return true; foreach (var view in views.Values) if (view.StepSlider(__instance, eventData)) return false; return true; } }
    /// <summary>
    /// First disposes views whose owning panel has been destroyed. Then it builds a view only when
    /// the panel has a gameplay page that is one of its tab panels. For a panel that isn't visible
    /// yet, the draft is reloaded so the page opens with current values.
    /// </summary>
    static void Open(SettingsPanel owner)
    {
        foreach (var id in views.Where(p => p.Value.Owner == null).Select(p => p.Key).ToArray()) { views[id].Dispose(); views.Remove(id); }
        var view = Find(owner);
        if (view == null)
        {
            var gameplay = owner.GetComponentInChildren<GameplaySettingsUI>(true);
            if (gameplay == null || !owner.togglesGroup.panels.Any(p => p == gameplay)) return;
            // Every view gets the same shared draft, so pending edits are visible across panels.
            draft ??= ModOptions.Create(); view = new View(owner, gameplay, draft); views.Add(owner.GetInstanceID(), view);
        }
        if (!owner.IsVisible) { view.Draft.Reload(); view.Refresh(); }
    }
    static View Find(SettingsPanel panel) => views.GetValueOrDefault(panel.GetInstanceID());
    /// <summary>
    /// The native answer is ORed with the draft's changed state, so unsaved mod edits also count as
    /// pending changes.
    /// </summary>
    [HarmonyPatch(typeof(SettingsPanel), nameof(SettingsPanel.HasAnyPendingChanges))]
    static class Pending
    { static void Postfix(SettingsPanel __instance, ref bool __result) => __result |= Find(__instance)?.Draft.Changed == true; }
    /// <summary>
    /// With no view, the native method runs. Otherwise it runs only if Commit succeeds.
    /// </summary>
    [HarmonyPatch(typeof(SettingsPanel), nameof(SettingsPanel.ApplyPendingChangesAndClose))]
    static class ApplyClose
    { static bool Prefix(SettingsPanel __instance) => Find(__instance)?.Commit() ?? true; }
    /// <summary>
    /// The draft is discarded before the native discard-and-close runs, and the widgets are
    /// refreshed to match.
    /// </summary>
    [HarmonyPatch(typeof(SettingsPanel), nameof(SettingsPanel.DiscardPendingChangesAndClose))]
    static class DiscardClose
    { static void Prefix(SettingsPanel __instance) { var view = Find(__instance); view?.Draft.Discard(); if (view != null) view.Refresh(); } }
    /// <summary>
    /// After the native revert, mod settings are also reset to defaults in the draft.
    /// </summary>
    [HarmonyPatch(typeof(SettingsPanel), nameof(SettingsPanel.RevertAllSections))]
    static class Defaults
    { static void Postfix(SettingsPanel __instance) { var view = Find(__instance); view?.Draft.Defaults(); if (view != null) view.Refresh(); } }
    /// <summary>
    /// Adds the mods scroll rect only while the page is visible, and never twice.
    /// </summary>
    [HarmonyPatch(typeof(SettingsPanel), nameof(SettingsPanel.GetScrollRects))]
    static class Scrolling
    { static void Postfix(SettingsPanel __instance, Il2CppSystem.Collections.Generic.List<ScrollRect> results)
        { var view = Find(__instance); if (view?.Panel != null && view.Panel.IsVisible && !results.Contains(view.Scroll)) results.Add(view.Scroll); } }
    /// <summary>
    /// Removes the view before disposing it, so later lookups for this panel find nothing. Passing
    /// true skips switching panels on an owner that is being destroyed.
    /// </summary>
    [HarmonyPatch(typeof(SettingsPanel), nameof(SettingsPanel.OnDestroy))]
    static class Destroy
    { static void Prefix(SettingsPanel __instance) { if (views.Remove(__instance.GetInstanceID(), out var view)) view.Dispose(true); } }
}
