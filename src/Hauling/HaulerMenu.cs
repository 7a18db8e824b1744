/*
 * Adds a Staff tab to each greenhouse console by patching its Open, Close, Hide, Show and
 * OnDestroy methods with Harmony, plus every UIWindow's scroll-rect query. Each console gets one
 * View, keyed by its Unity instance ID. A static set holds the views whose console is visible, and
 * the externally called Tick updates only those, retiring any whose console is gone or whose
 * update threw. A View builds its tab toggle and panel once in its constructor. It then builds and
 * tears down one page at a time through Open and Close, and the page number and crew slot decide
 * what Build creates. Each page registers per-control refresh callbacks that run together, and
 * teardown is queued as ordered cleanup work instead of destroying objects inline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using Nivalis.Locale;
using Nivalis.Localization;
using Nivalis.UI.Greenhouse;
using Nivalis.UI.InGameMenu;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using NivalisUnofficialPatch.Core;

#pragma warning disable CS0618

namespace NivalisUnofficialPatch.Hauling;

/// <summary>
/// Adds a Staff tab to the greenhouse console for hiring and managing greenhouse workers.
/// </summary>
internal static partial class HaulerMenu
{
    // Set while Tick walks the visible views; removals are queued in retired meanwhile.
    private static bool iterating;

    /// <summary>
    /// One View per console, keyed by GetInstanceID. Entries are added on a console's first Open,
    /// removed by Retire or by Tick's retire pass, and all emptied by Clear.
    /// </summary>
    private static readonly Dictionary<int, View> views = [];
    /// <summary>
    /// The views whose console reported IsVisible when Shown ran; only these are ticked. Because it
    /// is a set, repeated Show or Open calls add a view once.
    /// </summary>
    private static readonly HashSet<View> visible = [];
    /// <summary>
    /// Views queued for disposal while Tick is walking visible; Tick drains and clears it after the
    /// loop.
    /// </summary>
    private static readonly List<View> retired = [];

    /// <summary>
    /// Disposes every view and empties all three collections. It works from a snapshot of the
    /// values, so the loop does not depend on what disposal does to views.
    /// </summary>
    internal static void Clear()
    {
        foreach (var view in views.Values.ToArray()) view.Dispose();
        views.Clear();
        visible.Clear();
        retired.Clear();
    }

    /// <summary>
    /// Removes a view from both collections and disposes it, unless Tick is mid-loop, in which case
    /// removal waits for Tick's drain. A view can land in retired twice; its second Dispose returns
    /// early because of the disposed flag.
    /// </summary>
    private static void Retire(View view)
    {
        if (iterating)
        {
            retired.Add(view);
            return;
        }
        visible.Remove(view);
        views.Remove(view.Id);
        view.Dispose();
    }

    [SuppressMessage("Style", "IDE0060", Justification = "Harmony postfix signature")]
    [HarmonyPatch(typeof(GreenhouseConsoleUI), nameof(GreenhouseConsoleUI.Open))]
    private static class Attach
    {
        /// <summary>
        /// Runs after the native Open. It creates the View on the first open of this console
        /// instance and reuses it afterwards. If the View constructor throws, nothing is added to
        /// views, the error is reported, and the next Open tries again from scratch.
        /// </summary>
        private static void Postfix(GreenhouseConsoleUI __instance)
        {
            try
            {
                int key = __instance.GetInstanceID();
                if (!views.ContainsKey(key)) views.Add(key, new View(__instance));
                views[key].Shown();
            }
            catch (Exception error) { ModFaults.Report("Hauler terminal attachment", error); }
        }
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the native Close. When this console has no View,
    /// the prefix returns true and Close runs unchanged.
    /// </summary>
    [SuppressMessage("Style", "IDE0060", Justification = "Harmony prefix signature")]
    [HarmonyPatch(typeof(GreenhouseConsoleUI), nameof(GreenhouseConsoleUI.Close))]
    private static class Back
    {
        // Esc first returns to the staff table, then to the first native tab;
        // only when the Staff tab is not shown does the console close.
        private static bool Prefix(GreenhouseConsoleUI __instance) =>
            !views.TryGetValue(__instance.GetInstanceID(), out var view) || !view.Cancel();
    }

    [SuppressMessage("Style", "IDE0060", Justification = "Harmony prefix signature")]
    [HarmonyPatch(typeof(GreenhouseConsoleUI), nameof(GreenhouseConsoleUI.Hide))]
    private static class Hidden
    {
        /// <summary>
        /// Runs before the native Hide, so the page is torn down and the view leaves visible while
        /// the console is still intact. Hidden also resets the page and slot to zero.
        /// </summary>
        private static void Prefix(GreenhouseConsoleUI __instance)
        {
            if (views.TryGetValue(__instance.GetInstanceID(), out var view)) view.Hidden();
        }
    }

    [SuppressMessage("Style", "IDE0060", Justification = "Harmony postfix signature")]
    [HarmonyPatch(typeof(GreenhouseConsoleUI), nameof(GreenhouseConsoleUI.Show))]
    private static class Shown
    {
        /// <summary>
        /// Runs after the native Show, so Shown reads the console's visibility as Show left it.
        /// Shown also zeroes nextRefresh, which forces an ownership check on the next Tick.
        /// </summary>
        private static void Postfix(GreenhouseConsoleUI __instance)
        {
            if (views.TryGetValue(__instance.GetInstanceID(), out var view)) view.Shown();
        }
    }

    // While a staff page is open, its scroll view is the only one the console window reports.
    [SuppressMessage("Style", "IDE0060", Justification = "Harmony postfix signature")]
    [HarmonyPatch(typeof(UIWindow), nameof(UIWindow.GetScrollRects))]
    private static class ScrollRouting
    {
        /// <summary>
        /// Called for every UIWindow. Each view compares the window with its own console and
        /// replaces the results only when the window matches and a page with a scroll view is
        /// built. Otherwise the list is left as the native code filled it.
        /// </summary>
        private static void Postfix(UIWindow __instance, Il2CppSystem.Collections.Generic.List<ScrollRect> results)
        {
            foreach (var view in views.Values)
                view.Route(__instance, results);
        }
    }

    [SuppressMessage("Style", "IDE0060", Justification = "Harmony prefix signature")]
    [HarmonyPatch(typeof(GreenhouseConsoleUI), nameof(GreenhouseConsoleUI.OnDestroy))]
    private static class Destroyed
    {
        /// <summary>
        /// Outside Tick this disposes the view at once; if the console is destroyed during Tick's
        /// loop, Retire queues it instead.
        /// </summary>
        private static void Prefix(GreenhouseConsoleUI __instance)
        {
            if (views.TryGetValue(__instance.GetInstanceID(), out var view)) Retire(view);
        }
    }

    /// <summary>
    /// Returns at once when no console is visible. Each view is ticked inside its own try, so a
    /// view that throws is reported and retired without stopping the others. The iterating flag
    /// sits in try/finally, so it is cleared before the drain even on an unexpected exit from the
    /// loop.
    /// </summary>
    internal static void Tick()
    {
        if (visible.Count == 0) return;
        iterating = true;
        try
        {
            // A snapshot is needed because view.Tick can call Hidden, which removes the view from
            // visible during the walk. Owner == null uses Unity's overloaded equality, which is
            // also true for a destroyed object.
            foreach (var view in visible.ToArray())
            {
                try
                {
                    // A destroyed console is retired after the loop.
                    if (view.Owner == null)
                    {
                        retired.Add(view);
                        continue;
                    }
                    view.Tick();
                }
                catch (Exception error)
                {
                    ModFaults.Report("Hauler terminal update", error);
                    retired.Add(view);
                }
            }
        }
        finally
        {
            // Cleared before the drain below, so any Retire call from here on disposes immediately
            // instead of queueing.
            iterating = false;
        }

        // Holds views retired in the loop and any that Retire queued while iterating was set.
        foreach (var view in retired)
        {
            visible.Remove(view);
            views.Remove(view.Id);
            view.Dispose();
        }
        retired.Clear();
    }

    /// <summary>
    /// Formats cents as a two-decimal amount using decimal arithmetic, so there is no
    /// floating-point rounding. For example, 12345 gives "123.45" and 5 gives "0.05". The decimal
    /// separator follows the current culture.
    /// </summary>
    private static string Money(long cents) => ((decimal)cents / 100m).ToString("0.00");

    /// <summary>
    /// Formats seconds as hours and minutes, wrapping at 24 hours. For example, 30600 gives 8 h and
    /// 30 min, so "08:30". 93600 gives 26 h, which wraps to "02:00".
    /// </summary>
    private static string Clock(int seconds) => $"{seconds / 3600 % 24:00}:{seconds % 3600 / 60:00}";

    /// <summary>
    /// Fixes the object's height for a parent layout group. Min and preferred are set to the same
    /// value, and flexible is set to zero, so the row neither grows nor shrinks. An existing
    /// LayoutElement is reused; otherwise one is added.
    /// </summary>
    private static void Height(GameObject obj, float height)
    {
        var layout = obj.GetComponent<LayoutElement>() ?? obj.AddComponent<LayoutElement>();
        layout.minHeight = layout.preferredHeight = height;
        layout.flexibleHeight = 0;
    }

    /// <summary>
    /// Stretches the rect across its parent with left and right insets. When top is true, y is
    /// measured down from the top edge; otherwise y is measured up from the bottom. For example,
    /// (20, 58, 20, 28, top) gives offsetMin (20, -86) and offsetMax (-20, -58): a 28 px strip
    /// starting 58 px below the top.
    /// </summary>
    private static void Place(RectTransform rect, float left, float y, float right, float height, bool top)
    {
        rect.anchorMin = new(0, top ? 1 : 0); rect.anchorMax = new(1, top ? 1 : 0);
        rect.offsetMin = new(left, top ? -y - height : y); rect.offsetMax = new(-right, top ? -y : y + height);
    }

    /// <summary>
    /// Fills the left or right half of the parent at full height, with 4 px trimmed on each side,
    /// which leaves an 8 px gap between two half-buttons.
    /// </summary>
    private static void PlaceHalf(RectTransform rect, bool right)
    {
        rect.anchorMin = new(right ? .5f : 0, 0); rect.anchorMax = new(right ? 1 : .5f, 1);
        rect.offsetMin = new(4, 0); rect.offsetMax = new(-4, 0);
    }

    private sealed partial class View : IDisposable
    {
        /// <summary>
        /// The console this view decorates. Tick tests it against null to detect that the console
        /// was destroyed.
        /// </summary>
        internal readonly GreenhouseConsoleUI Owner;
        /// <summary>
        /// Captured once at construction, so removing the view from the dictionary never needs to
        /// query Owner again.
        /// </summary>
        internal readonly int Id;
        /// <summary>
        /// Set as the first step of Dispose. The tab toggle listener, the panel visibility
        /// listener, Shown and focus restoration all check it, so a disposed view ignores late
        /// callbacks.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Undo actions recorded by FitTabs for the layout group and each tab rect; Dispose queues
        /// them as cleanup work.
        /// </summary>
        private readonly List<Action> restoreTabs = [];
        private Toggle entry;
        /// <summary>
        /// The native management button. Every button on every page is a clone of it.
        /// </summary>
        private readonly Button template;
        private WindowToggleController tabs;
        private UISubPanel staffPanel;
        private GameObject tabPanel;
        /// <summary>
        /// attached becomes true once the staff toggle and panel are appended to the tab
        /// controller; only Dispose's detach step clears it, and the destruction steps refuse to
        /// run while it is set. openingFailed marks a page replaced by the error message after Open
        /// threw.
        /// </summary>
        private bool attached, openingFailed;
        /// <summary>
        /// The managers filled in by RegisterRuntimeChildren. Each one is needed later to
        /// unregister its subtree before that subtree is destroyed.
        /// </summary>
        private CanvasBehaviourManager entryCanvas, panelCanvas, tabPanelCanvas;
        private readonly TextMeshProUGUI font;
        /// <summary>
        /// Editable copy of the crew's delivery options. Controls change only this copy; the APPLY
        /// button commits it.
        /// </summary>
        private HaulOptions draft = new();
        private string feedback = "";
        /// <summary>
        /// Counts seen by the last BuildStorage. Tick compares them with the live inventories to
        /// decide whether to rebuild the storage list.
        /// </summary>
        private int lastStorageCount = -1, lastBackpackCount = -1;
        /// <summary>
        /// Selectables owned by the current page. Reflow chains navigation only through these, and
        /// Tick gives focus to the first usable one.
        /// </summary>
        private readonly List<Selectable> controls = [];
        /// <summary>
        /// Per-page refresh callbacks. RefreshStaff runs them every time; the delivery page runs
        /// them only when Refresh is called with options set. Close clears them along with the
        /// page.
        /// </summary>
        private readonly List<Action> refresh = [];
        private readonly Dictionary<TextMeshProUGUI, string> textValues = [];
        private HaulerStaffWidgets widgets;
        private RectTransform candidates;
        private GameObject root, optionsRoot, destinationRoot, storageRoot, recordRoot;
        private GreenhouseCrew crew;
        /// <summary>
        /// dirty means the draft has edits that have not been applied. confirmDismiss means a
        /// dismissal is waiting for the confirm button.
        /// </summary>
        private bool dirty, confirmDismiss;
        /// <summary>
        /// Id of the applicant whose card is toggled on, or null when none is selected.
        /// </summary>
        private string confirmCandidate;
        /// <summary>
        /// Set when the last button action threw; the message line then shows feedback, which holds
        /// that error text.
        /// </summary>
        private bool actionError;
        /// <summary>
        /// Unscaled time of the next quarter-second refresh. Zero makes the next Tick refresh at
        /// once.
        /// </summary>
        private float nextRefresh;
        private ScrollRect scroll;
        private RectTransform content;
        private TextMeshProUGUI status, progress, applied, shiftLabel, recordLabel;
        /// <summary>
        /// page selects what Build creates: 0 is the staff table, 1 hiring, 3 gardening, 4 storage,
        /// and any other value the delivery options. selectedSlot is the crew slot, 0 to 4, that a
        /// page works on.
        /// </summary>
        private int page, selectedSlot;
        private WorkerRole hiringRole;
        /// <summary>
        /// Snapshot taken when the staff table was built. RefreshStaff compares it with the live
        /// crews to notice hires or dismissals made elsewhere.
        /// </summary>
        private GreenhouseCrew[] roster;
        private string[] rosterEmployees;
        private bool[] rosterDismissals;
        /// <summary>
        /// Storage page mode: true lists greenhouse storage for withdrawal, false lists backpack
        /// items for deposit.
        /// </summary>
        private bool withdrawing;

        /// <summary>
        /// Looks up the native content, the button template and a font; each missing piece throws
        /// before anything is created, so failure there needs no cleanup. Everything after the
        /// tab-controller lookup runs inside a try whose catch calls Dispose to undo partial work,
        /// then rethrows to the Attach postfix.
        /// </summary>
        internal View(GreenhouseConsoleUI owner)
        {
            Owner = owner;
            Id = owner.GetInstanceID();
            var content = owner.transform.Find("Greenhouse/Content") ?? throw new InvalidOperationException("Native greenhouse content not found.");
            template = content.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.gameObject.name == "BTN_BuySell") ?? throw new InvalidOperationException("Native greenhouse management button not found.");
            // Falls back to the first text component under the console when the money display is
            // not set.
            font = owner.moneyDisplay ?? owner.GetComponentsInChildren<TextMeshProUGUI>(true).First();
            try
            {
                // Single throws unless exactly one toggle controller under the console contains
                // the native modules toggle.
                tabs = owner.GetComponentsInChildren<WindowToggleController>(true).Single(t => t.toggles.Any(v => v == owner.modulesToggle));
                // Toggles and panels must line up index by index, because the staff toggle and the
                // staff panel are both appended at the same new last index.
                if (tabs.toggles.Length == 0 || tabs.toggles.Length != tabs.panels.Length) throw new InvalidOperationException("Greenhouse tabs do not match their panels.");
                var pattern = tabs.panels[0];
                // The staff tab gets its own panel beside the native ones, sized like the first.
                tabPanel = MenuVisuals.Rect(pattern.transform.parent, "Cyvevia.GreenhouseStaff").gameObject;
                tabPanel.SetActive(false);
                MenuVisuals.CopyRect(pattern.transform, tabPanel.transform);
                // The sub-panel's canvas group field is set directly to the group added just
                // before it.
                var group = tabPanel.AddComponent<CanvasGroup>();
                staffPanel = tabPanel.AddComponent<UISubPanel>();
                staffPanel._canvasGroup = group;
                // Fades follow the native panel's settings.
                staffPanel.startVisible = false;
                // Each fade setting is copied from the native panel; if any is missing,
                // construction throws and Dispose cleans up.
                if (pattern.fadeInTimeOverride == null || pattern.fadeOutTimeOverride == null || pattern.ease == null)
                    throw new InvalidOperationException("Native greenhouse fade settings are missing.");
                staffPanel.fadeInTimeOverride = pattern.fadeInTimeOverride;
                staffPanel.fadeOutTimeOverride = pattern.fadeOutTimeOverride;
                staffPanel.ease = pattern.ease;
                // The panel's visibility drives the page's lifetime: becoming visible builds the
                // current page, and hiding tears it down.
                staffPanel.OnVisibilityChanged += (Action<UISubPanel>)(panel =>
                {
                    if (!disposed) { if (panel.IsVisible) Open(); else Close(); }
                });
                // Activated and then set invisible at once, so the panel starts hidden without
                // playing a fade.
                tabPanel.SetActive(true);
                staffPanel.SetInvisibleImmediate();
                CanvasBehaviourManager.RegisterRuntimeChildren(tabPanel, ref tabPanelCanvas);

                // The tab is cloned under an inactive parent, so the clone stays inactive in the
                // hierarchy while it is rewired. If anything throws before it is reparented,
                // destroying the parking object in finally destroys the clone with it.
                var parking = new GameObject("Greenhouse.StaffConstruction");
                parking.SetActive(false);
                try
                {
                    var entryObject = MenuVisuals.Clone(owner.modulesToggle.gameObject, parking.transform, "Cyvevia.GreenhouseStaffTab");
                    entry = entryObject.GetComponent<Toggle>();
                    // The clone drops the native tab's listeners.
                    entry.onValueChanged = new();
                    // A clone of a toggle that was on would otherwise start on; this clears it
                    // without firing listeners.
                    entry.SetIsOnWithoutNotify(false);
                    MenuVisuals.Relabel(entryObject, "STAFF");
                    // Only switching on acts. The request is ignored after disposal or while the
                    // controller reports Blocked.
                    entry.onValueChanged.AddListener((UnityAction<bool>)((bool on) =>
                    {
                        if (on && !disposed && !tabs.Blocked) tabs.SwitchToPanel(staffPanel);
                    }));
                    entryObject.transform.SetParent(owner.modulesToggle.transform.parent, false);
                    entryObject.transform.SetAsLastSibling();
                    // Set before the arrays are extended, so Dispose's detach step runs even if
                    // the appends below throw partway.
                    attached = true;
                    // Both arrays are replaced with extended copies, which puts the staff panel
                    // and the staff toggle at the same last index.
                    tabs.panels = tabs.panels.Concat([staffPanel]).ToArray();
                    tabs.toggles = tabs.toggles.Concat([entry]).ToArray();
                    while (tabs.events.Count < tabs.panels.Length) tabs.events.Add(new());
                    FitTabs();
                    entryObject.SetActive(true);
                    CanvasBehaviourManager.RegisterRuntimeChildren(entryObject, ref entryCanvas);
                }
                finally { UnityEngine.Object.Destroy(parking); }
            }
            catch { Dispose(); throw; }
        }

        // Spread every tab, the added one included, evenly across the strip;
        // Dispose restores the native layout.
        private void FitTabs()
        {
            // Every original anchor and offset is recorded in restoreTabs before it is changed, so
            // Dispose can put each one back.
            var parent = entry.transform.parent;
            // The native layout group is switched off while the tabs are placed by hand.
            var layout = parent.GetComponent<HorizontalLayoutGroup>();
            if (layout != null)
            {
                // When a canvas behaviour manager above the tab strip lists the layout group, the
                // group is taken off that list while the tabs are positioned by hand.
                var owning = layout.GetComponentInParent<CanvasBehaviourManager>();
                bool managed = owning != null && owning.canvasBehaviours.Contains(layout);
                bool enabled = layout.enabled;
                if (managed) owning.canvasBehaviours.Remove(layout);
                layout.enabled = false;
                // Re-enables the group if it was enabled or managed before, and re-registers a
                // managed group with its manager. The step does nothing if the group has since
                // been destroyed.
                restoreTabs.Add(() =>
                {
                    if (layout == null) return;
                    layout.enabled = managed || enabled;
                    if (managed && owning != null) owning.RegisterElementToDisable(layout, true, true);
                });
            }
            // Each toggle gets an equal slice of the strip, with 4 px trimmed on each side. For
            // example, with five toggles the third one (i = 2) spans anchors 0.4 to 0.6.
            for (int i = 0; i < tabs.toggles.Length; i++)
            {
                var r = tabs.toggles[i].GetComponent<RectTransform>();
                var anchorMin = r.anchorMin;
                var anchorMax = r.anchorMax;
                var offsetMin = r.offsetMin;
                var offsetMax = r.offsetMax;
                restoreTabs.Add(() =>
                {
                    if (r != null) { r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.offsetMin = offsetMin; r.offsetMax = offsetMax; }
                });
                r.anchorMin = new(i / (float)tabs.toggles.Length, 0);
                r.anchorMax = new((i + 1) / (float)tabs.toggles.Length, 1);
                r.offsetMin = new(4, 0); r.offsetMax = new(-4, 0);
            }
        }

        /// <summary>
        /// A disposed view never rejoins visible. A view whose console is not visible is not added
        /// here, but zeroing nextRefresh still takes effect once it is shown.
        /// </summary>
        internal void Shown()
        {
            if (disposed) return;
            if (Owner.IsVisible) visible.Add(this);
            nextRefresh = 0;
        }

        /// <summary>
        /// Leaves the tick set and tears down any page. Resetting page and slot means the next
        /// opening starts on the staff table at slot 0.
        /// </summary>
        internal void Hidden()
        {
            visible.Remove(this);
            Close();
            page = 0; selectedSlot = 0;
        }

        /// <summary>
        /// A hidden console hides the view, and a built page is closed when the user has switched
        /// to another tab. Every 0.25 s the Staff tab is shown and enabled only while the local
        /// player owns this greenhouse's property, and the open page's text is refreshed.
        /// </summary>
        internal void Tick()
        {
            if (!Owner.IsVisible) { Hidden(); return; }
            if (root != null && !staffPanel.IsVisible) Close();
            var now = Time.unscaledTime;
            bool due = now >= nextRefresh;
            if (due)
            {
                // With no greenhouse assigned to the console, owned is false and the tab is
                // hidden.
                bool owned = Owner._greenhouse != null && global::Nivalis.Singleton<PlayerManager>.Instance.LocalPlayer.IsOwningProperty(Owner._greenhouse.Property);
                if (entry.gameObject.activeSelf != owned) entry.gameObject.SetActive(owned);
                if (entry.interactable != owned) entry.interactable = owned;
                nextRefresh = now + 0.25f;
                // Passing false skips the delivery page's control callbacks and updates only its
                // status text; on every other page RefreshStaff runs all callbacks anyway.
                if (root != null && !openingFailed) Refresh(false);
            }
            if (root == null || openingFailed) return;
            // Closes the page as soon as the console shows a greenhouse other than the one the
            // crew belongs to.
            if (!Owner.IsVisible || Owner._greenhouse?.Property.Guid != crew?.Greenhouse) { Close(); return; }
            if (due)
            {
                // Only while a storage list is active: it is rebuilt when the stored count or the
                // backpack count differs from the values BuildStorage last recorded.
                if (storageRoot?.activeSelf == true)
                {
                    // Rebuild the storage list only when either inventory changed.
                    if (crew != null)
                    {
                        int count = HaulerRuntime.Inventory(crew).Surplus.ItemCount;
                        int backpackCount = global::Nivalis.Singleton<PlayerManager>.Instance.LocalPlayer.Inventory.Items.ItemCount;
                        if (count != lastStorageCount || backpackCount != lastBackpackCount) BuildStorage();
                    }
                }
            }
            // Runs every frame rather than only on refresh ticks. When nothing under this page or
            // the tab strip is selected, focus goes to the first interactable, active control.
            if (EventSystem.current != null)
            {
                // Keep controller focus inside this view or the tab strip.
                var selected = EventSystem.current.currentSelectedGameObject;
                bool owningFocus = selected != null && (selected.transform.IsChildOf(root.transform) || selected.transform.IsChildOf(entry.transform.parent));
                if (!owningFocus) controls.FirstOrDefault(c => c.interactable && c.gameObject.activeInHierarchy)?.Select();
            }
        }

        /// <summary>
        /// Does nothing without a greenhouse, or when a page is already built. Navigate and Rebuild
        /// call Close first so that the root check passes.
        /// </summary>
        private void Open()
        {
            if (Owner._greenhouse == null || root != null) return;
            try
            {
                openingFailed = false;
                // Loads the crew for the selected slot and starts the draft as a copy of its
                // options, so edits stay local until applied.
                crew = HaulerRuntime.For(Owner._greenhouse, selectedSlot);
                draft = crew.Options.Copy();
                dirty = false;
                // On the delivery page, the draft takes its delivery policy from slot 0's crew,
                // whichever slot was selected.
                if (page == 2) draft = draft.WithDeliveryPolicy(HaulerRuntime.For(Owner._greenhouse, 0).Options);
                confirmDismiss = false; confirmCandidate = null; actionError = false;
                feedback = "Apply changes here, then save your game to keep them.";
                widgets = new();
                Build();
            }
            catch (Exception error)
            {
                Close();
                openingFailed = true;
                root = MenuVisuals.Rect(staffPanel.transform, "StaffUnavailable").gameObject;
                var message = MenuVisuals.Text(root.transform, font, "Staff menu unavailable. Your game has not been saved or changed by opening this tab.\n" + error.Message + "\nClose this menu and reload before trying again.", 22);
                message.rectTransform.offsetMin = new(24, 24); message.rectTransform.offsetMax = new(-24, -24);
                CanvasBehaviourManager.RegisterRuntimeChildren(root, ref panelCanvas);
                ModFaults.Report("Greenhouse staff menu", error);
            }
        }

        /// <summary>
        /// Page 2, and any number not listed here, builds the delivery options page.
        /// </summary>
        private void Build()
        {
            if (page == 0) { BuildStaff(); return; }
            if (page == 1) { BuildHiring(); return; }
            if (page == 3) { BuildGardening(); return; }
            if (page == 4) { BuildStoragePage(); return; }
            BuildDetails();
        }

        /// <summary>
        /// The root stays inactive while it is built and fills the whole staff panel. Heading,
        /// status and progress sit at the top, and the action bar and message line sit at the
        /// bottom.
        /// </summary>
        private void BuildDetails()
        {
            root = MenuVisuals.Rect(staffPanel.transform, "Hauler").gameObject;
            root.SetActive(false);
            var rootRect = root.GetComponent<RectTransform>(); rootRect.anchorMin = Vector2.zero; rootRect.anchorMax = Vector2.one; rootRect.offsetMin = rootRect.offsetMax = Vector2.zero;
            var group = root.AddComponent<CanvasGroup>(); group.interactable = group.blocksRaycasts = true;
            Place(widgets.Heading(root.transform, "DELIVERY OPTIONS").GetComponent<RectTransform>(), 20, 12, 20, 40, true);
            status = MenuVisuals.Text(root.transform, font, "", 19);
            Place(status.rectTransform, 20, 58, 20, 28, true);
            progress = MenuVisuals.Text(root.transform, font, "", 17);
            Place(progress.rectTransform, 20, 88, 20, 28, true);

            var viewport = MenuVisuals.Rect(root.transform, "HaulerViewport");
            // The viewport sits 104 px above the bottom, 124 px below the top and 44 px from the
            // right, which leaves room for the scrollbar track at -36 to -20.
            viewport.offsetMin = new(20, 104); viewport.offsetMax = new(-44, -124);
            // A transparent Image gives the viewport a raycast target, so drags and wheel events
            // over empty space reach the ScrollRect.
            viewport.gameObject.AddComponent<Image>().color = Color.clear;
            viewport.gameObject.AddComponent<RectMask2D>();
            content = MenuVisuals.Rect(viewport, "HaulerRows");
            // The content is anchored and pivoted at the top, so the size fitter grows it downward
            // as rows are added.
            content.anchorMin = new(0, 1); content.anchorMax = Vector2.one; content.pivot = new(0.5f, 1);
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 10; layout.padding = new(4, 4, 4, 8); layout.childControlWidth = layout.childControlHeight = true; layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport; scroll.content = content; scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 32;

            var options = MenuVisuals.Rect(content, "HaulingOptions"); optionsRoot = options.gameObject;
            var optionsLayout = optionsRoot.AddComponent<VerticalLayoutGroup>(); optionsLayout.spacing = 8; optionsLayout.childControlWidth = optionsLayout.childControlHeight = true; optionsLayout.childForceExpandHeight = false;
            Note(options, "Haulers collect stored produce at the greenhouse panel. They do not harvest or replant.", 34, 16);
            // Cycles through the listed intervals. For example, 60 is at index 1, so the next
            // value is 120; 240 wraps to 30; a value not in the list gives IndexOf -1 and
            // therefore 30.
            Choice(options, "Leave for deliveries", () => "Every " + draft.DeliveryMinutes + " minutes", () =>
            {
                int[] choices = [30, 60, 120, 180, 240];
                draft.DeliveryMinutes = choices[(Array.IndexOf(choices, draft.DeliveryMinutes) + 1) % choices.Length];
                Changed(true);
            });
            Note(options, "For all haulers in this greenhouse, during their own shifts. Changes apply to new departures.", 28, 16);
            Choice(options, "Destinations", () => draft.AllRestaurants ? "All owned restaurants" : "Selected restaurants", () => { draft.AllRestaurants = !draft.AllRestaurants; Changed(true); });
            var restaurants = MenuVisuals.Rect(options, "EligibleRestaurants"); destinationRoot = restaurants.gameObject;
            var restaurantLayout = destinationRoot.AddComponent<VerticalLayoutGroup>(); restaurantLayout.spacing = 6; restaurantLayout.childControlWidth = restaurantLayout.childControlHeight = true; restaurantLayout.childForceExpandHeight = false;
            var priorityHelp = Note(options, "", 34, 16);
            // The help text depends on whether a custom restaurant order exists yet.
            refresh.Add(() => Text(priorityHelp, draft.RestaurantOrder.Count == 0 ? "Urgent shortages come first. Use UP / DOWN to choose your own order." : "Deliver to the top restaurant first when it needs produce."));
            // Sorted by the draft's rank, then by ordinal Guid, so venues with equal rank keep a
            // fixed order. The list is captured at build time, and every row closure below uses
            // it.
            List<Venue> venues = HaulerRuntime.Restaurants().OrderBy(v => draft.Rank(v.Guid)).ThenBy(v => v.Guid, StringComparer.Ordinal).ToList();
            foreach (var restaurant in venues)
            {
                string id = restaurant.Guid;
                var row = MenuVisuals.Rect(restaurants, "Restaurant." + id);
                Height(row.gameObject, 42);
                var name = MenuVisuals.Text(row, font, restaurant.GetName(), 18);
                // Long names end in an ellipsis before the row's buttons.
                name.rectTransform.offsetMax = new(-382, 0);
                name.enableWordWrapping = false; name.overflowMode = TextOverflowModes.Ellipsis;
                // Leaving "all restaurants" first selects every listed venue, so the click then
                // removes just this one. For example, with A, B and C under "all", clicking B
                // leaves A and C selected. Otherwise a click adds the venue, or removes it if it
                // was already present.
                var include = Button(template, row, "", () =>
                {
                    if (draft.AllRestaurants)
                    {
                        draft.AllRestaurants = false;
                        foreach (var candidate in venues) draft.Restaurants.Add(candidate.Guid);
                    }
                    if (!draft.Restaurants.Add(id)) draft.Restaurants.Remove(id);
                    Changed(true);
                });
                // Places the button from 374 px to 184 px left of the row's right edge; the name
                // text stops at 382 px.
                CompactControl(include, -374, 190);
                var selectionLabel = MenuVisuals.LabelWriter(include.gameObject); refresh.Add(() => selectionLabel(draft.AllRestaurants || draft.Restaurants.Contains(id) ? "DELIVER HERE" : "SKIP"));
                AddControl(include);
                // A click first appends every listed venue missing from the custom order, in the
                // listing order, drops entries for venues not listed, then swaps this venue with
                // its neighbour. For example, with an empty order and venues A, B, C, DOWN on A
                // gives B, A, C. A move past either end swaps nothing but still marks the draft
                // changed.
                foreach (int move in new[] { -1, 1 })
                {
                    var button = Button(template, row, move < 0 ? "UP" : "DOWN", () =>
                    {
                        foreach (var candidate in venues)
                            if (!draft.RestaurantOrder.Contains(candidate.Guid)) draft.RestaurantOrder.Add(candidate.Guid);
                        draft.RestaurantOrder.RemoveAll(key => !venues.Any(v => v.Guid == key));
                        int old = draft.RestaurantOrder.IndexOf(id);
                        int next = old + move;
                        if (next >= 0 && next < draft.RestaurantOrder.Count)
                        {
                            (draft.RestaurantOrder[old], draft.RestaurantOrder[next]) = (draft.RestaurantOrder[next], draft.RestaurantOrder[old]);
                        }
                        Changed(true);
                    });
                    // UP spans -176 to -92 and DOWN spans -84 to 0 from the row's right edge.
                    CompactControl(button, move < 0 ? -176 : -84, 84);
                    AddControl(button);
                    // UP is disabled for the first venue in the current ranking and DOWN for the
                    // last.
                    refresh.Add(() =>
                    {
                        int position = venues.OrderBy(v => draft.Rank(v.Guid)).ThenBy(v => v.Guid, StringComparer.Ordinal).ToList().FindIndex(v => v.Guid == id);
                        button.interactable = move < 0 ? position > 0 : position < venues.Count - 1;
                    });
                }
                // Moves the row to its current rank. This runs only when the refresh callbacks
                // run, for example after an edit or an apply.
                refresh.Add(() =>
                {
                    int wanted = venues.OrderBy(v => draft.Rank(v.Guid)).ThenBy(v => v.Guid, StringComparer.Ordinal).ToList().FindIndex(v => v.Guid == id);
                    if (row.GetSiblingIndex() != wanted) row.SetSiblingIndex(wanted);
                });
            }
            // Without owned restaurants the selection section shows just this note.
            if (venues.Count == 0) Note(restaurants, "No owned restaurants", 44);
            optionsRoot.SetActive(true);

            var tools = MenuVisuals.Rect(content, "StorageAndRecord");
            Height(tools.gameObject, 40);
            // Shows or hides the work record; Reflow then recomputes the layout and the navigation
            // chain.
            var history = Button(template, tools, "WORK RECORD", () => { recordRoot.SetActive(!recordRoot.activeSelf); Reflow(); });
            // Switches to the storage page and resets the slot to 0.
            var storageButton = Button(template, tools, "DEPOSIT / WITHDRAW", () => Navigate(4, 0));
            PlaceHalf(storageButton.GetComponent<RectTransform>(), false);
            PlaceHalf(history.GetComponent<RectTransform>(), true);
            AddControl(storageButton); AddControl(history);
            // The record has a fixed 184 px height for its five text lines.
            var record = MenuVisuals.Rect(content, "WorkRecord"); recordRoot = record.gameObject; Height(recordRoot, 184);
            recordLabel = MenuVisuals.Text(record, font, "", 17);
            recordRoot.SetActive(false);

            var storage = MenuVisuals.Rect(content, "Storage");
            storageRoot = storage.gameObject;
            var storageLayout = storageRoot.AddComponent<VerticalLayoutGroup>(); storageLayout.spacing = 8; storageLayout.childControlWidth = storageLayout.childControlHeight = true; storageLayout.childForceExpandHeight = false;
            storageRoot.SetActive(false);

            var actions = MenuVisuals.Rect(root.transform, "ApplyCancel");
            Place(actions, 20, 12, 20, 44, false);
            // Commits the draft through the crew and clears dirty; Refresh then re-enables or
            // relabels controls to match.
            var apply = Button(template, actions, "APPLY", () =>
            {
                HaulerRuntime.ApplyDeliveryOptions(crew, draft);
                dirty = false;
                feedback = "Delivery options applied to all haulers. Save your game to keep them.";
                Refresh();
            });
            var back = Button(template, actions, "BACK TO STAFF", () => Navigate(0, selectedSlot));
            PlaceHalf(apply.GetComponent<RectTransform>(), false);
            PlaceHalf(back.GetComponent<RectTransform>(), true);
            AddControl(apply); AddControl(back);
            var applyLabel = MenuVisuals.LabelWriter(apply.gameObject);
            // APPLY is usable only while there is a draft edit or a pending confirmation, storage
            // reports no error, and the crew is not being dismissed. The label names the first
            // pending state found.
            refresh.Add(() =>
            {
                apply.interactable = (dirty || confirmCandidate != null || confirmDismiss) && HaulerRuntime.StorageError == null && !crew.Dismissing;
                applyLabel(dirty ? "APPLY OPTIONS" : confirmCandidate != null ? "CONFIRM HIRE" : confirmDismiss ? "CONFIRM DISMISSAL" : "APPLY");
            });

            applied = MenuVisuals.Text(root.transform, font, "", 16);
            Place(applied.rectTransform, 20, 60, 20, 40, false);
            AddScrollbar();
            // Placed last among the panel's children, so it draws over them.
            root.transform.SetAsLastSibling();
            root.SetActive(true);
            // The order matters: routing is refreshed once the page exists, Refresh sets
            // interactable flags, and Reflow filters navigation by those flags, so it must run
            // after Refresh.
            CanvasBehaviourManager.RegisterRuntimeChildren(root, ref panelCanvas);
            RefreshScrollRouting();
            Refresh();
            Reflow();
            // Recorded as the panel's first selection and focused straight away.
            var first = controls.FirstOrDefault(c => c.interactable && c.gameObject.activeInHierarchy); staffPanel.firstSelected = first?.gameObject; first?.Select();
        }

        /// <summary>
        /// The level shown is one more than the skill level computed from experience. The card's
        /// toggle selects this applicant and cancels any pending dismissal. Turning it off clears
        /// the choice only if this applicant was the chosen one, so switching cards does not clear
        /// the new choice.
        /// </summary>
        private void Candidate(HaulCandidate candidate)
        {
            HaulerStaffWidgets.Card card = widgets.Candidate(candidates);
            card.Portrait.sprite = HaulerRuntime.CandidatePortrait(candidate);
            card.Portrait.preserveAspect = true;
            card.Name.text = candidate.Name;
            var skillLabel = card.Root.transform.Find("JobsLabelWrapper");
            if (skillLabel != null) MenuVisuals.Text(skillLabel, font, (hiringRole == WorkerRole.Gardener ? "Gardening work level " : "Hauling level ") + (CommonReferences.Instance.ServingSkill.GetLevelForExperience(candidate.Experience) + 1), 18).alignment = TextAlignmentOptions.Center;
            card.Select.onValueChanged.AddListener((UnityAction<bool>)((bool on) =>
            {
                if (on) { confirmCandidate = candidate.Id; confirmDismiss = false; actionError = false; Refresh(); }
                else if (confirmCandidate == candidate.Id) { confirmCandidate = null; Refresh(); }
            }));
            AddControl(card.Select);
            refresh.Add(() =>
            {
                // Hours are End minus Start in hours. For example, a 28800 to 61200 shift gives
                // 32400 s, shown as "9 h".
                Text(card.Wage, Money(candidate.Quote(draft)));
                Text(card.Hours, ((draft.End - draft.Start) / 3600f).ToString("0.#") + " h");
                // Cards lock while the draft has unapplied edits, while hauling is disabled or
                // storage has an error, and once the slot is filled. Setting the toggle without
                // notify keeps every card in step without re-entering its listener.
                card.Select.interactable = !dirty && HaulerRuntime.Enabled && HaulerRuntime.StorageError == null && !crew.IsEmployed;
                card.Select.SetIsOnWithoutNotify(confirmCandidate == candidate.Id);
            });
            card.Root.SetActive(true);
        }

        /// <summary>
        /// The old page is closed before page and slot change, so Open, finding no root, builds the
        /// new page for the new slot.
        /// </summary>
        private void Navigate(int target, int slot)
        {
            Close(); page = target; selectedSlot = slot; Open();
        }

        /// <summary>
        /// Tears down the current page and builds it again with the same page and slot.
        /// </summary>
        private void Rebuild()
        {
            Close(); Open();
        }

        /// <summary>
        /// Any draft edit clears an error, marks the draft dirty and cancels a pending hire or
        /// dismissal, so a confirmation never applies to options the user has not seen.
        /// </summary>
        private void Changed(bool reflow = true)
        {
            actionError = false;
            dirty = true; confirmCandidate = null; confirmDismiss = false; Refresh();
            if (reflow) Reflow();
        }

        /// <summary>
        /// Pages other than the delivery page are handled by RefreshStaff. Passing false skips the
        /// control callbacks, which is the path Tick uses.
        /// </summary>
        private void Refresh(bool options = true)
        {
            if (page != 2) { RefreshStaff(); return; }
            if (crew == null || root == null) return;
            if (options)
            {
                foreach (var action in refresh) action();
            }

            // A storage error takes precedence over the crew's status. The disabled-hauling text
            // then overrides both unless the job has faulted.
            Text(status, HaulerRuntime.StorageError ?? (crew.IsEmployed ? crew.Status : "No hauler hired"));
            if (crew.Job.Phase != HaulPhase.Faulted && !HaulerRuntime.Enabled) Text(status, "Hauling disabled · existing cargo will be settled");
            var counts = HaulerRuntime.InventoryCounts(crew);
            string destinationName = HaulerRuntime.Restaurant(crew.Job.Destination)?.GetName() ?? "—";
            long departure = crew.Options.NextDeparture(HaulerRuntime.Now, crew.LastDepartureSlot);
            // Departure times that are not immediate are shown as time of day. For example, 123000
            // % 86400 = 36600, which shows as "10:10".
            string next = departure == HaulerRuntime.Now ? "when ready" : Clock((int)(departure % 86400));
            Text(progress, $"Next delivery: {next} · Destination: {destinationName} · cargo {counts.Item1} · greenhouse storage {counts.Item2} / {HaulInventory.SurplusLimit}");
            if (shiftLabel != null) shiftLabel.text = "Shift " + Clock(draft.Start) + "–" + Clock(draft.End) + " · curfew 02:00–08:00"
                + (crew.Hired == null ? "" : " · quoted " + Money(crew.Hired.Quote(draft)) + " LIM / shift");
            // The record text is rebuilt only while the record section is shown.
            if (recordLabel != null && recordRoot?.activeSelf == true)
                recordLabel.text = $"Completed deliveries {crew.Metrics.Trips} · delivered {crew.Metrics.Delivered} · spoiled {crew.Metrics.Spoiled}\n" +
                    $"Wages {Money(crew.Metrics.Wages)} LIM · busy {crew.Metrics.BusySeconds / 60} / {crew.Metrics.PaidSeconds / 60} shift minutes\n" +
                    $"Priced orders avoided after delivery: {Money(crew.Metrics.PurchasesAvoided)} LIM\n" +
                    $"Today's benefit: {Money(crew.Metrics.DailyBenefit)} LIM (avoided orders − wages − operating costs)\n" +
                    "Compared against the same native manager offers and budget. Unwanted surplus earns no credit.";
            // Precedence, from lowest to highest: the stored feedback, the unsaved-edits notice, a
            // pending hire, a pending dismissal, then the development warning when nothing else
            // applies. After a failed action, feedback, which holds the error text, is shown
            // instead.
            string message = feedback;
            if (dirty) message = "Unsaved changes. Apply to use these delivery options.";
            if (confirmCandidate != null)
            {
                // Single requires exactly one applicant with the selected id.
                var candidate = crew.Candidates.Single(c => c.Id == confirmCandidate);
                message = "Confirm hiring " + candidate.Name + " for " + Money(candidate.Quote(crew.Options)) + " LIM per shift. Pay accrues during the shift; restaurant slots are unaffected.";
            }

            if (confirmDismiss) message = "Confirm dismissal: no new work. Carried goods return to greenhouse storage before the employee leaves.";
            if (string.IsNullOrEmpty(message)) message = HaulerRuntime.DevelopmentWarning;
            Text(applied, actionError ? feedback : message);
        }

        private void Text(TextMeshProUGUI label, string value)
        {
            // Recurring panels would otherwise rebuild every visible string at 4 Hz.
            if (textValues.TryGetValue(label, out var current) && current == value) return;
            // The cache is keyed by label and cleared in Close, because the labels belong to the
            // page being torn down.
            label.text = value; textValues[label] = value;
        }

        /// <summary>
        /// Wraps every page button: a throwing action sets actionError, stores its message in
        /// feedback, writes the message straight to the message line and reports the fault. This
        /// catch runs before the one inside CloneButton.
        /// </summary>
        private Button Button(Button source, Transform parent, string text, Action action) =>
            HaulerMenu.CloneButton(source, parent, text, () =>
            {
                try { actionError = false; action(); }
                catch (Exception error)
                { actionError = true; feedback = error.Message; if (applied != null) applied.text = feedback; ModFaults.Report("Hauler terminal action", error); }
            });

        /// <summary>
        /// A 44 px full-width button, registered for focus.
        /// </summary>
        private Button ActionRow(Transform parent, string text, Action action)
        {
            var button = Button(template, parent, text, action);
            Height(button.gameObject, 44);
            AddControl(button);
            return button;
        }

        /// <summary>
        /// The title fills the left 48 % of the row and the value button sits on the right. The
        /// value text is rewritten on refresh only while the button is active in the hierarchy.
        /// </summary>
        private void Choice(Transform parent, string title, Func<string> value, Action action)
        {
            var row = MenuVisuals.Rect(parent, title); Height(row.gameObject, 40);
            var label = MenuVisuals.Text(row, font, title, 18);
            label.rectTransform.anchorMax = new(0.48f, 1); label.rectTransform.offsetMax = new(-8, 0);
            var button = Button(template, row, value(), action);
            // Keep the value button in the right half of the row.
            CompactControl(button, -374, 374);
            var writeChoice = MenuVisuals.LabelWriter(button.gameObject); refresh.Add(() => { if (button.gameObject.activeInHierarchy) writeChoice(value()); });
            AddControl(button);
        }

        /// <summary>
        /// Anchors both edges to the parent's right side, so left and width are measured from the
        /// right edge. For example, (-374, 190) spans -374 to -184.
        /// </summary>
        private static void CompactControl(Button button, float left, float width)
        {
            var rect = button.GetComponent<RectTransform>();
            rect.anchorMin = new(1, 0); rect.anchorMax = Vector2.one; rect.offsetMin = new(left, 0); rect.offsetMax = new(left + width, 0);
        }

        /// <summary>
        /// A text row of fixed height; returns the text so callers can rewrite it later.
        /// </summary>
        private TextMeshProUGUI Note(Transform parent, string text, float height, float size = 17)
        {
            var row = MenuVisuals.Rect(parent, "Note"); Height(row.gameObject, height);
            return MenuVisuals.Text(row, font, text, size);
        }

        /// <summary>
        /// Every control joins the focus list. Only when the page already has a scroll view does
        /// the control also get a gamepad auto-scroll component pointing at it.
        /// </summary>
        private void AddControl(Selectable control)
        {
            controls.Add(control);
            if (scroll == null) return;
            // Gamepad focus scrolls the selected control into view.
            var auto = control.GetComponent<GamepadAutoScroll>() ?? control.gameObject.AddComponent<GamepadAutoScroll>();
            auto.scrollRect = scroll; auto.autoClick = false;
        }

        // A thin scrollbar beside the rows, tinted from the console's font colour.
        private void AddScrollbar()
        {
            var track = MenuVisuals.Rect(root.transform, "HaulerScrollbar");
            track.anchorMin = new(1, 0); track.anchorMax = Vector2.one; track.offsetMin = new(-36, 104); track.offsetMax = new(-20, -124);
            track.gameObject.AddComponent<Image>().color = font.color * .25f;
            var handle = MenuVisuals.Rect(track, "Handle");
            var image = handle.gameObject.AddComponent<Image>(); image.color = font.color;
            var bar = track.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = handle; bar.targetGraphic = image; bar.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = bar; scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            controls.Add(bar);
        }

        /// <summary>
        /// Forces layout first, so positions and active states are current. Selectables are then
        /// taken in hierarchy order, keeping only those that are active, interactable and owned by
        /// this page. With three controls A, B and C, A's up is C and C's down is A; a single
        /// control points to itself.
        /// </summary>
        private void Reflow()
        {
            if (content == null) return;
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);

            // Controls are chained top to bottom, wrapping at both ends.
            var order = root.GetComponentsInChildren<Selectable>(false)
                .Where(c => c != null && c.interactable && c.gameObject.activeInHierarchy && controls.Contains(c)).ToArray();
            for (int i = 0; i < order.Length; i++)
            {
                var navigation = order[i].navigation; navigation.mode = Navigation.Mode.Explicit;
                navigation.selectOnUp = order[(i + order.Length - 1) % order.Length];
                navigation.selectOnDown = order[(i + 1) % order.Length];
                navigation.selectOnRight = navigation.selectOnLeft = null;
                order[i].navigation = navigation;
                // The native manual-navigation component, when present, is given the same up and
                // down targets.
                order[i].GetComponent<ManualUINavigation>()?.SetCustomNavigation(navigation.selectOnUp, navigation.selectOnDown, null, null);
            }
        }

        /// <summary>
        /// Native pointers are compared because the same window can reach this code through
        /// different managed wrappers. When the page has a scroll view, that view becomes the only
        /// one reported.
        /// </summary>
        internal void Route(UIWindow window, Il2CppSystem.Collections.Generic.List<ScrollRect> result)
        {
            if (window.Pointer == Owner.Pointer && root != null && scroll != null)
            {
                result.Clear(); result.Add(scroll);
            }
        }

        // The scroll view handler caches each window's scroll rects. Drop this console's entry
        // so a rebuilt page is picked up, and refresh the focused set while this console has focus.
        private void RefreshScrollRouting()
        {
            // Does nothing when the scene has no scroll view handler.
            var handler = UnityEngine.Object.FindObjectOfType<UIScrollViewHandler>();
            if (handler == null) return;
            var provider = Owner.Cast<IScrollRectsProvider>();
            handler._scrollRectCache.Remove(provider);
            if (handler._focusedWindow?.Pointer == provider.Pointer)
                handler._focusedScrollRects = handler.GetScrollRects(provider);
        }

        /// <summary>
        /// Returns false only when the staff panel is hidden, which lets the native Close run.
        /// Otherwise it returns true and consumes the close request.
        /// </summary>
        internal bool Cancel()
        {
            if (!staffPanel.IsVisible) return false;
            if (page != 0 || confirmDismiss)
            {
                // Sub-pages and a pending dismissal return to the staff table.
                Navigate(0, selectedSlot); return true;
            }
            // On the staff table, the first native panel is shown and the page is closed.
            tabs.SwitchToPanel(0); Close(); return true;
        }

        /// <summary>
        /// Page references are detached at once, so a new page can be built straight away. Hiding,
        /// unregistering and destroying the old root are queued as ordered cleanup steps. The
        /// destroy step throws unless unregistering succeeded, so a registered object is never
        /// destroyed. With no page built, every step does nothing.
        /// </summary>
        private void Close()
        {
            var modal = root;
            var canvas = panelCanvas;
            root = null;
            panelCanvas = null;
            var work = new CleanupWork();
            // Starts true when nothing was registered, so the destroy step can proceed without an
            // unregister.
            bool unregistered = canvas == null;
            work.Add("Hauler modal hide", () => { if (modal != null) modal.SetActive(false); });
            work.Add("Hauler modal unregister", () => { if (modal != null && canvas != null) CanvasBehaviourManager.UnregisterRuntimeChildren(modal.transform, canvas); unregistered = true; });
            work.Add("Hauler modal destruction", () => { if (!unregistered) throw new InvalidOperationException("Modal remains registered."); if (modal != null) UnityEngine.Object.Destroy(modal); });
            // Queued only when a page existed. Once the console and view are still alive, it
            // refreshes scroll routing and hands focus back to the Staff tab if the panel is still
            // visible.
            if (modal != null) work.Add("Hauler focus restoration", () =>
            {
                if (disposed || Owner == null) return;
                RefreshScrollRouting();
                if (staffPanel.IsVisible && entry != null && entry.gameObject.activeInHierarchy)
                {
                    // Return focus to the Staff tab.
                    entry.interactable = true; entry.Select();
                }
            });
            // Cleared so the panel does not try to select a control from the destroyed page.
            if (staffPanel != null) staffPanel.firstSelected = null;
            controls.Clear(); refresh.Clear(); textValues.Clear(); scroll = null; content = null;
            widgets = null; candidates = null; roster = null; rosterEmployees = null; rosterDismissals = null;
            root = optionsRoot = destinationRoot = storageRoot = recordRoot = null;
            status = progress = applied = shiftLabel = recordLabel = null;
            CleanupRetries.Submit(work);
        }

        /// <summary>
        /// Runs once. It closes any page, then queues, in order: detaching the tab from the
        /// controller, unregistering and destroying the tab, restoring the tab layout, and
        /// unregistering and destroying the panel. The destroy steps throw while the tab is still
        /// attached or registered.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Close();
            var control = entry;
            var canvas = entryCanvas;
            bool unregistered = canvas is null;
            var work = new CleanupWork();
            work.Add("Staff tab detach", () =>
            {
                if (!attached) return;
                if (tabs == null) { attached = false; return; }
                // When the staff panel is the one shown, the controller's current panel and toggle
                // are cleared, so it keeps no reference to the removed panel.
                if (tabs.ShownPanel == staffPanel)
                {
                    tabs._currentlyShownPanel = null;
                    tabs._currentlyOnToggle = -1;
                }
                if (entry != null) entry.SetIsOnWithoutNotify(false);
                // The index is found before the arrays are filtered, so the matching event entry
                // is removed and events stay aligned with panels.
                int index = Array.FindIndex(tabs.panels.ToArray(), p => p == staffPanel);
                if (index >= 0 && index < tabs.events.Count) tabs.events.RemoveAt(index);
                tabs.panels = tabs.panels.Where(p => p != staffPanel).ToArray();
                tabs.toggles = tabs.toggles.Where(t => t != entry).ToArray();
                attached = false;
            });
            work.Add("Hauler entry unregister", () =>
            {
                if (control != null && canvas != null) CanvasBehaviourManager.UnregisterRuntimeChildren(control.transform, canvas);
                unregistered = true;
            });
            work.Add("Hauler entry destruction", () =>
            {
                if (!unregistered || attached) throw new InvalidOperationException("Entry remains registered.");
                if (control != null) UnityEngine.Object.Destroy(control.gameObject);
            });
            // The layout restore steps run after the tab has been detached and destroyed.
            foreach (var restore in restoreTabs) work.Add("Greenhouse tab layout restoration", restore);
            // Starts true when the panel was never registered.
            bool panelRemoved = tabPanelCanvas is null;
            work.Add("Staff panel unregister", () =>
            {
                if (tabPanel != null && tabPanelCanvas != null) CanvasBehaviourManager.UnregisterRuntimeChildren(tabPanel.transform, tabPanelCanvas);
                panelRemoved = true;
            });
            work.Add("Staff panel destruction", () =>
            {
                if (attached || !panelRemoved) throw new InvalidOperationException("Staff panel still registered.");
                if (tabPanel != null) UnityEngine.Object.Destroy(tabPanel);
            });
            CleanupRetries.Submit(work);
        }

        /// <summary>Employees are the main view, not a detail page of the delivery table.</summary>
        private void BuildStaff()
        {
            // Loads slots 0 to 4 and records each one's employee and dismissal state for
            // RefreshStaff's change check.
            StaffSurface("STAFF AND WORKING SCHEDULE");
            var crews = Enumerable.Range(0, 5).Select(i => HaulerRuntime.For(Owner._greenhouse, i)).ToArray();
            roster = crews; rosterEmployees = crews.Select(c => c.Employee).ToArray(); rosterDismissals = crews.Select(c => c.Dismissing).ToArray();
            status = MenuVisuals.Text(root.transform, font, "", 22);
            Place(status.rectTransform, 20, 72, 20, 34, true);
            refresh.Add(() => Text(status, "WORKERS  " + crews.Count(c => c.IsEmployed) + "/5"));
            var ruler = MenuVisuals.Rect(root.transform, "Staff.Timeline");
            Place(ruler, 20, 112, 20, 28, true);
            widgets.Ruler(ruler);
            var viewport = MenuVisuals.Rect(root.transform, "StaffViewport");
            viewport.offsetMin = new(20, 142); viewport.offsetMax = new(-20, -144);
            viewport.gameObject.AddComponent<RectMask2D>();
            content = MenuVisuals.Rect(viewport, "StaffRows");
            content.anchorMin = new(0, 1); content.anchorMax = Vector2.one; content.pivot = new(0.5f, 1);
            // Rows are placed by hand every 116 px, 110 px tall, so the five rows need 580 px of
            // content. For example, slot 3 spans 348 to 458 px below the top.
            content.sizeDelta = new(0, crews.Length * 116);
            scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport; scroll.content = content; scroll.horizontal = false; scroll.vertical = true; scroll.inertia = false;
            scroll.scrollSensitivity = 32; scroll.movementType = ScrollRect.MovementType.Clamped;

            for (int i = 0; i < crews.Length; i++)
            {
                var worker = crews[i];
                int slot = i;
                var row = MenuVisuals.Rect(content, "StaffSlot" + i);
                Place(row, 0, i * 116, 0, 110, true);
                // An empty slot shows a hire button; an employed slot shows name, pay, shift,
                // happiness and actions.
                var rowWidgets = widgets.Row(row, worker.IsEmployed);
                Place(rowWidgets.Root.GetComponent<RectTransform>(), 0, 0, 0, 86, true);
                if (!worker.IsEmployed)
                {
                    // Opens the hiring page for this row's slot; the button is usable only while
                    // hauling is enabled and storage has no error.
                    Bind(rowWidgets.Hire, () => Navigate(1, slot));
                    refresh.Add(() => rowWidgets.Hire.interactable = HaulerRuntime.Enabled && HaulerRuntime.StorageError == null);
                }
                else
                {
                    rowWidgets.Name.text = worker.Hired.Name; rowWidgets.Name.fontSize = 16; rowWidgets.Name.enableWordWrapping = false; rowWidgets.Name.overflowMode = TextOverflowModes.Ellipsis;
                    refresh.Add(() => Text(rowWidgets.Name, worker.Hired.Name));
                    var work = MenuVisuals.Text(row, font, "", 14);
                    Place(work.rectTransform, 16, 2, 16, 22, false);
                    work.enableWordWrapping = false; work.overflowMode = TextOverflowModes.Ellipsis;
                    // A one-line role and status text along the bottom of the row.
                    refresh.Add(() => Text(work, worker.Role + ": " + HaulerRuntime.WorkerStatus(worker)));
                    rowWidgets.Happiness.minValue = 0; rowWidgets.Happiness.maxValue = 1;
                    // The callback below does nothing until the pay, shift or experience differs
                    // from these per-row values. Happiness and its face are recomputed only then.
                    int priorWage = -1; int priorStart = -1; int priorEnd = -1; float priorExperience = -1;
                    refresh.Add(() =>
                    {
                        if (worker.PayrollRate == priorWage && worker.Options.Start == priorStart
                            && worker.Options.End == priorEnd && worker.Hired.Experience == priorExperience) return;
                        priorWage = worker.PayrollRate; priorStart = worker.Options.Start;
                        priorEnd = worker.Options.End; priorExperience = worker.Hired.Experience;
                        Text(rowWidgets.Wage, Money(priorWage));
                        Text(rowWidgets.Hours, Clock(priorStart) + "–" + Clock(priorEnd));
                        float happy = HaulerRuntime.Happiness(worker);
                        rowWidgets.Happiness.SetValueWithoutNotify(happy);
                        rowWidgets.Face.color = rowWidgets.FaceColors.Evaluate(happy);
                        // Happiness below 0.3 picks face 0, below 0.8 face 1, and otherwise face
                        // 2, clamped to the faces available. For example, 0.5 picks face 1, and
                        // 0.9 with only two faces picks face 1.
                        if (rowWidgets.Faces.Length > 0)
                            rowWidgets.Face.sprite = rowWidgets.Faces[Math.Clamp(happy < .3f ? 0 : happy < .8f ? 1 : 2, 0, rowWidgets.Faces.Length - 1)];
                        // Minus is enabled only while the pay is above the person's base wage,
                        // floored at zero. The readiness callback below runs after this one and
                        // can still disable both buttons.
                        rowWidgets.Minus.interactable = worker.PayrollRate > Math.Max(0, HaulerRuntime.PersonFor(worker).RuntimeData.CalculateBaseWage().x) && !worker.Dismissing;
                        rowWidgets.Plus.interactable = !worker.Dismissing;
                    });
                    // Pay changes by one step per click and takes effect at once, without an apply
                    // step.
                    Bind(rowWidgets.Plus, () => { HaulerRuntime.ChangeWage(worker, 1); RefreshStaff(); });
                    Bind(rowWidgets.Minus, () => { HaulerRuntime.ChangeWage(worker, -1); RefreshStaff(); });
                    // Only marks this worker for dismissal. The footer's confirm button then
                    // performs it, using crew and selectedSlot.
                    Bind(rowWidgets.Fire, () => { crew = worker; selectedSlot = slot; confirmDismiss = true; RefreshStaff(); });
                    // The slider works with normalized shift times. A change is read back into
                    // times; an unchanged shift is ignored, and otherwise the times are applied to
                    // a copy of the options. If reading or applying throws, the slider is reset to
                    // the stored shift without notifying, so it cannot fire again.
                    HaulerStaffWidgets.SetShift(rowWidgets.Shift, new(HaulShiftEditor.Normalized(worker.Options.Start), HaulShiftEditor.Normalized(worker.Options.End)), value =>
                    {
                        try
                        {
                            var times = HaulShiftEditor.Read(value.x, value.y);
                            if (worker.Options.Start == times.Start && worker.Options.End == times.End) return;
                            var options = worker.Options.Copy();
                            options.Start = times.Start; options.End = times.End;
                            HaulerRuntime.Apply(worker, options);
                            feedback = "Shift changed. Save your game to keep it.";
                            RefreshStaff();
                        }
                        catch (Exception error)
                        {
                            actionError = true; feedback = error.Message;
                            rowWidgets.Shift.SetValueWithoutNotify(new(HaulShiftEditor.Normalized(worker.Options.Start), HaulShiftEditor.Normalized(worker.Options.End)));
                            RefreshStaff();
                            ModFaults.Report("Hauler shift", error);
                        }
                    });
                    AddControl(rowWidgets.Shift.handleLeft);
                    AddControl(rowWidgets.Shift.handleRight);
                    // Gardeners open the gardening page and every other role opens the delivery
                    // page, both for this slot.
                    var open = Button(template, rowWidgets.Actions, worker.Role == WorkerRole.Gardener ? "GARDENING" : "DELIVERIES", () => Navigate(worker.Role == WorkerRole.Gardener ? 3 : 2, slot));
                    var openRect = open.GetComponent<RectTransform>(); openRect.anchorMin = Vector2.zero; openRect.anchorMax = Vector2.one; openRect.offsetMin = openRect.offsetMax = Vector2.zero;
                    AddControl(open);
                    // Pay and shift editing are disabled while the worker is being dismissed,
                    // while the job has faulted, or while storage has an error. Dismissal itself
                    // needs only the last two conditions to be false.
                    refresh.Add(() =>
                        {
                            bool ready = !worker.Dismissing
                                && worker.Job.Phase != HaulPhase.Faulted
                                && HaulerRuntime.StorageError == null;
                            rowWidgets.Plus.interactable = ready;
                            if (!ready) rowWidgets.Minus.interactable = false;
                            rowWidgets.Fire.interactable = !worker.Dismissing && HaulerRuntime.StorageError == null;
                            rowWidgets.Shift.handleLeft.interactable = rowWidgets.Shift.handleRight.interactable = ready;
                        });
                }
                rowWidgets.Root.SetActive(true);
            }
            // Placed 92 px above the bottom, between the footer and the table.
            var actions = MenuVisuals.Rect(root.transform, "GreenhouseTools");
            Place(actions, 20, 92, 20, 40, false);
            var stock = Button(template, actions, "STORAGE · DEPOSIT / WITHDRAW", () => Navigate(4, 0));
            var settings = Button(template, actions, "DELIVERY OPTIONS", () => Navigate(2, 0));
            PlaceHalf(stock.GetComponent<RectTransform>(), false); PlaceHalf(settings.GetComponent<RectTransform>(), true); AddControl(stock); AddControl(settings);
            var footer = MenuVisuals.Rect(root.transform, "Actions");
            Place(footer, 20, 10, 20, 44, false);
            // Dismisses the worker chosen by the row's dismiss button, then rebuilds the table so
            // the roster snapshot is taken again.
            var confirm = Button(template, footer, "CONFIRM DISMISSAL", () => { HaulerRuntime.Dismiss(crew); Navigate(0, selectedSlot); });
            // BACK first cancels a pending dismissal. Otherwise it switches to the first native
            // tab, and the visibility listener then closes the page.
            var back = Button(template, footer, "BACK", () => { if (confirmDismiss) { confirmDismiss = false; RefreshStaff(); } else tabs.SwitchToPanel(0); });
            PlaceHalf(confirm.GetComponent<RectTransform>(), false); PlaceHalf(back.GetComponent<RectTransform>(), true); AddControl(confirm); AddControl(back);
            // The confirm button is shown only while a dismissal is pending.
            refresh.Add(() => confirm.gameObject.SetActive(confirmDismiss));
            FinishStaff();
        }

        /// <summary>
        /// Shared frame for the staff-style pages: the root is inset 24 px and inactive while
        /// built. Feedback is reset, replacing the text Open set, so each page starts with no
        /// leftover message.
        /// </summary>
        private void StaffSurface(string heading)
        {
            root = MenuVisuals.Rect(staffPanel.transform, "Greenhouse.Staff").gameObject;
            root.SetActive(false);
            var rootRect = root.GetComponent<RectTransform>();
            rootRect.offsetMin = new(24, 24); rootRect.offsetMax = new(-24, -24);
            Place(widgets.Heading(root.transform, heading).GetComponent<RectTransform>(), 0, 8, 0, 46, true);
            applied = MenuVisuals.Text(root.transform, font, "", 17);
            Place(applied.rectTransform, 20, 64, 20, 44, false);
            feedback = "";
        }

        /// <summary>
        /// Activates and registers the page, routes its scroll view, runs the refresh callbacks and
        /// focuses the first usable control. Pages that use layout groups call Reflow after this.
        /// </summary>
        private void FinishStaff()
        {
            root.SetActive(true);
            CanvasBehaviourManager.RegisterRuntimeChildren(root, ref panelCanvas);
            RefreshScrollRouting();
            RefreshStaff();
            var first = controls.FirstOrDefault(c => c.interactable && c.gameObject.activeInHierarchy);
            staffPanel.firstSelected = first?.gameObject;
            first?.Select();
        }

        /// <summary>
        /// Used on the row widget buttons: their listener list is replaced, and a failing action
        /// stores its message, refreshes the table to show it and reports the fault. The button
        /// also joins the focus list.
        /// </summary>
        private void Bind(Button button, Action action)
        {
            button.onClick = new();
            button.onClick.AddListener((UnityAction)(() =>
            {
                try { actionError = false; action(); }
                catch (Exception error) { actionError = true; feedback = error.Message; RefreshStaff(); ModFaults.Report("Greenhouse staff action", error); }
            }));
            AddControl(button);
        }

        /// <summary>
        /// If any slot's employee or dismissal state differs from the snapshot, the table is
        /// rebuilt and this call ends. The rebuild takes a new snapshot, so it happens once per
        /// change.
        /// </summary>
        private void RefreshStaff()
        {
            if (root == null || openingFailed) return;
            // Another tab or manager can change employment while the panel is open;
            // the staff table is then rebuilt.
            if (page == 0 && roster != null)
                for (int i = 0; i < roster.Length; i++)
                    if (roster[i].Employee != rosterEmployees[i] || roster[i].Dismissing != rosterDismissals[i]) { Navigate(0, selectedSlot); return; }
            foreach (var action in refresh) action();
            // A storage error outranks feedback. A pending hire, then a pending dismissal, replace
            // it unless an action just failed. An empty message falls back to the development
            // warning, or to a settings hint while hauling is disabled.
            string message = HaulerRuntime.StorageError ?? feedback;
            if (!actionError && confirmCandidate != null && crew != null)
            {
                var candidate = crew.Candidates.Single(c => c.Id == confirmCandidate);
                message = "Hire " + candidate.Name + " · " + Money(candidate.Quote(crew.Options)) + " LIM per shift";
            }
            if (!actionError && confirmDismiss) message = "Dismiss " + crew.Hired.Name + "? Carried goods return before they leave.";
            if (string.IsNullOrEmpty(message)) message = HaulerRuntime.Enabled ? HaulerRuntime.DevelopmentWarning : "Enable Greenhouse workers in Settings > Mods to hire staff.";
            if (applied != null) Text(applied, message);
        }

        private void BuildHiring()
        {
            StaffSurface("HIRE GREENHOUSE WORKER");
            // Switching the role rebuilds the hiring page, so each card's level text names the new
            // role.
            var role = Button(template, root.transform, hiringRole == WorkerRole.Hauler ? "ROLE: HAULER" : "ROLE: GARDENER", () => { hiringRole = hiringRole == WorkerRole.Hauler ? WorkerRole.Gardener : WorkerRole.Hauler; Navigate(1, selectedSlot); });
            Place(role.GetComponent<RectTransform>(), 20, 118, 20, 38, true);
            AddControl(role);
            Place(MenuVisuals.Text(root.transform, font, "Choose a worker for slot " + (selectedSlot + 1) + ". Change their pay and shift after hiring.", 20).rectTransform, 20, 72, 20, 40, true);
            var viewport = MenuVisuals.Rect(root.transform, "ApplicantsViewport");
            viewport.offsetMin = new(20, 120); viewport.offsetMax = new(-20, -166);
            viewport.gameObject.AddComponent<Image>().color = new(.12f, .12f, .12f, .95f);
            viewport.gameObject.AddComponent<RectMask2D>();
            candidates = MenuVisuals.Rect(viewport, "Applicants");
            // The grid uses three 260 x 380 cells across with 24 px gaps. Two rows take 10 + 380 +
            // 24 + 380 + 10 = 804 px of the fixed 820 px height.
            candidates.anchorMin = new(0, 1); candidates.anchorMax = Vector2.one; candidates.pivot = new(0.5f, 1); candidates.sizeDelta = new(0, 820);
            var layout = candidates.gameObject.AddComponent<GridLayoutGroup>();
            layout.spacing = new(24, 24); layout.cellSize = new(260, 380); layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount; layout.constraintCount = 3; layout.padding = new(20, 20, 10, 10); layout.childAlignment = TextAnchor.UpperLeft;
            scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = candidates; scroll.viewport = viewport; scroll.horizontal = false; scroll.vertical = true; scroll.inertia = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 32;
            // One card per applicant offered for this slot's crew.
            foreach (var c in crew.Candidates) Candidate(c);

            var actions = MenuVisuals.Rect(root.transform, "HireActions");
            Place(actions, 20, 10, 20, 44, false);
            // Hires the chosen applicant in the chosen role, then returns to the staff table.
            var hire = Button(template, actions, "HIRE", () => { HaulerRuntime.Hire(crew, confirmCandidate, hiringRole); Navigate(0, selectedSlot); });
            var cancel = Button(template, actions, "CANCEL", () => Navigate(0, selectedSlot));
            PlaceHalf(hire.GetComponent<RectTransform>(), false); PlaceHalf(cancel.GetComponent<RectTransform>(), true); AddControl(hire); AddControl(cancel);
            // HIRE is usable only with an applicant chosen, no storage error and an empty slot.
            refresh.Add(() => hire.interactable = confirmCandidate != null && HaulerRuntime.StorageError == null && !crew.IsEmployed);
            FinishStaff();
        }

        // Every control writes to a copied policy; Apply validates it before replacing
        // the greenhouse's gardening policy.
        private void BuildGardening()
        {
            StaffSurface("GARDENING MANAGEMENT");
            // Slot 0's crew holds the greenhouse's gardening policy; the page edits a copy of it.
            var primary = HaulerRuntime.For(Owner._greenhouse, 0);
            var policy = primary.Gardening.Copy();
            bool changed = false;
            Button apply = null;

            // Every edit marks the copy changed and shows the unapplied notice.
            void MarkChanged()
            {
                changed = true;
                feedback = "Unapplied gardening settings";
                RefreshStaff();
            }

            // Each click adds or subtracts 500 (shown as 5.00 LIM). The sum is computed as a long
            // and clamped to 0..int.MaxValue, so it cannot go negative or overflow. For example,
            // 300 minus 500 gives 0.
            void AmountRow(string title, Func<int> read, Action<int> write, string explanation)
            {
                var row = MenuVisuals.Rect(content, title); Height(row.gameObject, 40);
                MenuVisuals.Text(row, font, title, 18).rectTransform.offsetMax = new(-440, 0);
                var amount = MenuVisuals.Text(row, font, "", 18); amount.rectTransform.anchorMin = new(1, 0); amount.rectTransform.offsetMin = new(-356, 0); amount.rectTransform.offsetMax = new(-90, 0);
                refresh.Add(() => Text(amount, Money(read()) + " LIM"));
                foreach (int direction in new[] { -1, 1 })
                {
                    var button = Button(template, row, direction < 0 ? "-" : "+", () => { write((int)Math.Clamp((long)read() + direction * 500, 0, int.MaxValue)); MarkChanged(); });
                    CompactControl(button, direction < 0 ? -438 : -80, 72); AddControl(button);
                }
                Note(content, explanation, 26, 16);
            }

            var viewport = MenuVisuals.Rect(root.transform, "GardeningViewport");
            viewport.offsetMin = new(20, 130); viewport.offsetMax = new(-44, -80);
            viewport.gameObject.AddComponent<RectMask2D>();
            content = MenuVisuals.Rect(viewport, "GardeningRows");
            content.anchorMin = new(0, 1); content.anchorMax = Vector2.one; content.pivot = new(0.5f, 1);
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>(); layout.spacing = 10; layout.childControlWidth = layout.childControlHeight = true; layout.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll = viewport.gameObject.AddComponent<ScrollRect>(); scroll.viewport = viewport; scroll.content = content; scroll.horizontal = false; scroll.vertical = true; scroll.inertia = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 32;

            Note(content, "Gardeners harvest and replant the same crop. Plant an empty bed yourself once to choose its crop.", 42, 17);
            Choice(content, "Buy planting supplies", () => policy.BuySupplies ? "ON" : "OFF", () => { policy.BuySupplies = !policy.BuySupplies; MarkChanged(); });
            Note(content, "One replanting cycle. Supplies are ordered remotely while gardeners stay at work.", 32, 16);
            AmountRow("Limit per supply order", () => policy.SpendingLimit, value => policy.SpendingLimit = value, "0 = no limit");
            AmountRow("Keep this much money", () => policy.CashReserve, value => policy.CashReserve = value, "Purchases stop before spending this reserve.");
            // Cycles through three supplier preferences, wrapping after the third.
            Choice(content, "Supplier preference", () => policy.Suppliers.ToString(), () => { policy.Suppliers = (SupplierPreference)(((int)policy.Suppliers + 1) % 3); MarkChanged(); });
            // Steps -1 (no limit), 0, 1 and so on up to 8, then wraps: 8 goes to -1 and -1 goes to
            // 0.
            Choice(content, "Supplier distance", () => policy.MaximumDistricts < 0 ? "No limit" : policy.MaximumDistricts == 0 ? "This district" : policy.MaximumDistricts + " district connections", () => { policy.MaximumDistricts = policy.MaximumDistricts >= 8 ? -1 : policy.MaximumDistricts + 1; MarkChanged(); });
            Choice(content, "Manage temperature and humidity", () => policy.AutomaticClimate ? "ON" : "OFF", () => { policy.AutomaticClimate = !policy.AutomaticClimate; MarkChanged(); });
            Note(content, "Balances planted crops. Requires the normal climate-control unlock. Compost follows the game's existing rules.", 48, 16);

            var actions = MenuVisuals.Rect(root.transform, "GardeningActions");
            Place(actions, 20, 10, 20, 44, false);
            // Validate runs first, so an invalid policy throws before anything is replaced, and
            // the button wrapper shows the error. A copy is stored, so further edits do not reach
            // the applied policy. The retry and route counters of every gardener in this
            // greenhouse are then reset to zero.
            apply = Button(template, actions, "APPLY", () =>
            {
                policy.Validate(); primary.Gardening = policy.Copy(); GardenClimate.Clear();
                foreach (var other in HaulerRuntime.Document.Greenhouses.Values)
                    if (other.Greenhouse == primary.Greenhouse && other.Role == WorkerRole.Gardener)
                    { other.RetryAfter = 0; other.Job.RouteAttempts = 0; }
                changed = false; feedback = "Gardening settings applied. Save your game to keep them."; RefreshStaff();
            });
            var back = Button(template, actions, "BACK TO STAFF", () => Navigate(0, selectedSlot));
            PlaceHalf(apply.GetComponent<RectTransform>(), false); PlaceHalf(back.GetComponent<RectTransform>(), true); AddControl(apply); AddControl(back);
            // APPLY is usable only after an edit and while storage has no error.
            refresh.Add(() => apply.interactable = changed && HaulerRuntime.StorageError == null);
            FinishStaff();
            // Reflow runs after FinishStaff because this page's rows come from layout groups.
            Reflow();
        }

        private void BuildStoragePage()
        {
            StaffSurface("GREENHOUSE STAFF STORAGE");
            Place(MenuVisuals.Text(root.transform, font, "Manual harvests go to your backpack. Deposit produce here for haulers, or seeds for gardeners. This is separate from furniture storage.", 18).rectTransform, 20, 64, 20, 50, true);
            // Two mode buttons choose between deposit and withdrawal and rebuild the list straight
            // away.
            var mode = MenuVisuals.Rect(root.transform, "StorageMode");
            Place(mode, 20, 118, 20, 40, true);
            var deposit = Button(template, mode, "DEPOSIT FROM BACKPACK", () => { withdrawing = false; BuildStorage(); });
            var withdraw = Button(template, mode, "WITHDRAW FROM STORAGE", () => { withdrawing = true; BuildStorage(); });
            PlaceHalf(deposit.GetComponent<RectTransform>(), false); PlaceHalf(withdraw.GetComponent<RectTransform>(), true);
            AddControl(deposit); AddControl(withdraw);
            var viewport = MenuVisuals.Rect(root.transform, "StorageViewport");
            viewport.offsetMin = new(20, 110); viewport.offsetMax = new(-44, -170);
            viewport.gameObject.AddComponent<Image>().color = Color.clear;
            viewport.gameObject.AddComponent<RectMask2D>();
            content = MenuVisuals.Rect(viewport, "StorageRows");
            content.anchorMin = new(0, 1); content.anchorMax = Vector2.one; content.pivot = new(0.5f, 1);
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>(); layout.spacing = 6; layout.childControlWidth = layout.childControlHeight = true; layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll = viewport.gameObject.AddComponent<ScrollRect>(); scroll.viewport = viewport; scroll.content = content; scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 32;
            // The list content itself is the storage root, so Tick rebuilds it whenever either
            // inventory's count changes.
            storageRoot = content.gameObject;
            var actions = MenuVisuals.Rect(root.transform, "StorageActions");
            Place(actions, 20, 10, 20, 44, false);
            var back = Button(template, actions, "BACK TO STAFF", () => Navigate(0, selectedSlot));
            AddControl(back);
            // The button for the current mode is disabled.
            refresh.Add(() => { deposit.interactable = withdrawing; withdraw.interactable = !withdrawing; });
            BuildStorage();
            AddScrollbar();
            // Moves the scrollbar to match this page's viewport insets.
            var contentBar = root.transform.Find("HaulerScrollbar").GetComponent<RectTransform>();
            contentBar.offsetMin = new(-36, 110); contentBar.offsetMax = new(-20, -170);
            FinishStaff();
            Reflow();
        }

        /// <summary>
        /// Clears the list completely: the subtree is unregistered, its controls are dropped, and
        /// its children are destroyed immediately so child counts and layout reflect the removal at
        /// once. Each item type then gets one row whose button moves a single item.
        /// </summary>
        private void BuildStorage()
        {
            if (storageRoot == null || crew == null) return;
            if (panelCanvas != null) CanvasBehaviourManager.UnregisterRuntimeChildren(storageRoot.transform, panelCanvas);
            foreach (var old in controls.Where(c => c != null && c.transform.IsChildOf(storageRoot.transform)).ToArray()) controls.Remove(old);
            for (int i = storageRoot.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(storageRoot.transform.GetChild(i).gameObject);
            var produce = HaulerRuntime.Inventory(crew).Surplus;
            var backpack = global::Nivalis.Singleton<PlayerManager>.Instance.LocalPlayer.Inventory.Items;
            Note(storageRoot.transform, (withdrawing ? "In greenhouse storage" : "In your backpack") + " · storage " + produce.ItemCount + " / " + HaulInventory.SurplusLimit, 30, 18);
            // Withdrawal lists everything in storage. Deposit lists only ingredients and seeds
            // from the backpack. Items are grouped by type, so three of one type and one of
            // another give two rows, "× 3" and "× 1".
            var items = HaulInventory.Instances(withdrawing ? produce : backpack).Where(i => withdrawing || i.Type.IsIngredient || i.Type.IsSeed).GroupBy(i => i.Type.Guid).ToList();
            if (items.Count == 0)
                Note(storageRoot.transform, withdrawing ? "Storage is empty. Choose DEPOSIT FROM BACKPACK to add harvested produce or seeds." : "No produce or seeds in your backpack. Harvest a crop or buy planting supplies first.", 56, 18);
            foreach (var stack in items)
            {
                // The id and mode are copied per row, so a later mode switch cannot change what an
                // existing button does.
                string id = stack.Key; bool takeOut = withdrawing;
                var row = MenuVisuals.Rect(storageRoot.transform, "Item." + id);
                Height(row.gameObject, 42);
                var label = MenuVisuals.Text(row, font, stack.First().Type.Name + " × " + stack.Count(), 19);
                label.rectTransform.offsetMax = new(-310, 0); label.enableWordWrapping = false; label.overflowMode = TextOverflowModes.Ellipsis;
                var button = Button(template, row, takeOut ? "WITHDRAW ONE" : "DEPOSIT ONE", () => TransferStoredItem(id, takeOut));
                CompactControl(button, -300, 300);
                // Depositing is disabled once storage holds its limit; withdrawing is not limited.
                button.interactable = HaulerRuntime.StorageError == null && (takeOut || produce.ItemCount < HaulInventory.SurplusLimit);
                AddControl(button);
            }
            if (!withdrawing && produce.ItemCount >= HaulInventory.SurplusLimit)
                Note(storageRoot.transform, "Storage is full. Withdraw items or let a hauler complete a delivery.", 40, 17);
            // Recorded after the rebuild, so Tick compares against the inventories this list
            // shows.
            lastStorageCount = produce.ItemCount; lastBackpackCount = backpack.ItemCount;
            if (panelCanvas != null) { CanvasBehaviourManager storageCanvas = null; CanvasBehaviourManager.RegisterRuntimeChildren(storageRoot, ref storageCanvas); }
            RefreshStaff(); Reflow();
            // On the storage page, focus moves to the first usable item button after each rebuild.
            if (page == 4 && root.activeInHierarchy) controls.FirstOrDefault(c => c != null && c.interactable && c.transform.IsChildOf(storageRoot.transform))?.Select();
        }
    }

    /// <summary>
    /// Clones the template under the given parent and replaces its click handling, so only the
    /// given action runs, and any exception is reported. The clone is made interactable in case the
    /// template was disabled. If setup throws, the partial clone is queued for hiding and
    /// destruction and the exception is rethrown.
    /// </summary>
    private static Button CloneButton(Button source, Transform parent, string label, Action action)
    {
        // The clone keeps the native look; its localized labels are removed so the new text stays.
        var gameObject = MenuVisuals.Clone(source.gameObject, parent, "Hauler." + label);
        try
        {
            foreach (var localized in gameObject.GetComponentsInChildren<LocalizedStaticUILabel>(true)) UnityEngine.Object.DestroyImmediate(localized);
            var button = gameObject.GetComponent<Button>(); button.onClick = new(); button.onClick.AddListener((UnityAction)(() =>
            {
                try { action(); }
                catch (Exception error) { ModFaults.Report("Hauler terminal action", error); }
            }));
            button.interactable = true;
            var navigation = gameObject.GetComponent<ManualUINavigation>();
            if (navigation != null)
            {
                // Points the manual navigation at the clone and drops the template's move handler.
                navigation._selectable = button;
                navigation.OnNavigationMove = null;
                // Clear the native navigation; Reflow sets it for each page.
                navigation.SetCustomNavigation(null, null, null, null);
                // All four navigation locks are switched off for the new button.
                navigation.lockSelectOnUp = new(button, false);
                navigation.lockSelectOnDown = new(button, false);
                navigation.lockSelectOnLeft = new(button, false);
                navigation.lockSelectOnRight = new(button, false);
            }
            // The label is set and the clone activated only after all rewiring is done.
            MenuVisuals.Relabel(gameObject, label); gameObject.SetActive(true);
            return button;
        }
        catch
        {
            // A half-built clone is hidden and destroyed through the cleanup queue.
            var partial = new CleanupWork();
            partial.Add("Partial menu button hide", () => gameObject.SetActive(false));
            partial.Add("Partial menu button destruction", () => UnityEngine.Object.Destroy(gameObject));
            CleanupRetries.Submit(partial);
            throw;
        }
    }
}
