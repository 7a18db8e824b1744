/*
 * Adds an advanced manager button to each venue staff tab, plus a modal editor for that venue's
 * manager purchasing policy and the shared restaurant budget. Harmony patches drive it. A
 * RefreshStaffList postfix creates one View per tab instance ID and refreshes it. A
 * UISubPanel.OnDestroy prefix disposes that view. A GetScrollRects postfix sends scrolling to an
 * open modal, and a CanClose prefix makes the back action close the modal before the tab. Tick
 * updates only views whose tab is visible and defers visibility changes and disposals until its
 * loop ends. Edits stay in drafts until Apply, and teardown runs as named steps handed to
 * CleanupRetries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Nivalis;
using Nivalis.CraftingSystem;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.Locale.UI;
using Nivalis.Localization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using NivalisUnofficialPatch.Core;
using TMPro;

namespace NivalisUnofficialPatch;

internal static class ManagerMenu
{
    /// <summary>
    /// One View per staff tab, keyed by the tab's GetInstanceID, the same key the Attach, Retire
    /// and Back patches look up.
    /// </summary>
    static readonly Dictionary<int, View> views = new();
    /// <summary>
    /// Views that Tick walks; a set, so repeated SetVisible(view, true) calls add nothing.
    /// </summary>
    static readonly HashSet<View> visible = new();
    /// <summary>
    /// Views found destroyed or throwing during Tick; they are disposed and dropped from views only
    /// after the loop ends.
    /// </summary>
    static readonly List<View> retired = [];
    /// <summary>
    /// Visibility changes requested while Tick is enumerating visible, replayed in request order
    /// afterwards.
    /// </summary>
    static readonly List<(View, bool)> visibilityChanges = [];
    /// <summary>
    /// True only inside Tick's foreach, so SetVisible queues instead of changing the set being
    /// enumerated.
    /// </summary>
    static bool iterating;

    /// <summary>
    /// Disposes every view, each through ModFaults.Cleanup with its own label, then empties all
    /// four collections. Dispose also calls SetVisible(false), which edits visible rather than
    /// views, so looping over views.Values stays valid.
    /// </summary>
    internal static void Clear()
    {
        foreach (var view in views.Values) ModFaults.Cleanup("Manager menu disposal", view.Dispose);
        views.Clear(); visible.Clear(); retired.Clear(); visibilityChanges.Clear();
    }
    // Unity UI may reenter lifecycle handlers while this slot-ordered iterator is active.
    static void SetVisible(View view, bool active)
    {
        // Changing a HashSet while it is enumerated makes the enumerator throw, so requests made
        // during Tick wait in visibilityChanges.
        if (iterating) { visibilityChanges.Add((view, active)); return; }
        if (active) visible.Add(view); else visible.Remove(view);
    }
    internal static void Tick()
    {
        // No visible view means nothing to update and nothing queued for retirement.
        if (visible.Count == 0) return;
        iterating = true;
        try
        {
            // Owner compares equal to null once the Unity tab is destroyed. Such a view, or one
            // whose Tick throws, is retired and gets no further updates.
            foreach (var view in visible)
                try { if (view.Owner == null) retired.Add(view); else view.Tick(); }
                catch (Exception exception) { ModFaults.Report("Manager menu update", exception); retired.Add(view); }
        }
        finally { iterating = false; }
        // iterating is already false here, so each replayed request changes visible directly. A
        // retired view that queued a true is then removed again by its own Dispose below.
        foreach (var change in visibilityChanges) SetVisible(change.Item1, change.Item2);
        visibilityChanges.Clear();
        // Each view appears once in visible, so it is added to retired at most once per Tick;
        // Dispose also returns early on a second call.
        foreach (var view in retired)
        {
            ModFaults.Cleanup("Manager menu disposal", view.Dispose);
            views.Remove(view.Id);
        }
        retired.Clear();
    }

    /// <summary>
    /// Reuses or adds a LayoutElement and pins min and preferred height with no flexible share, so
    /// a parent layout group gives the object exactly this height.
    /// </summary>
    static void Height(GameObject obj, float height)
    {
        var element = obj.GetComponent<LayoutElement>() ?? obj.AddComponent<LayoutElement>();
        element.minHeight = element.preferredHeight = height;
        element.flexibleHeight = 0;
    }
    /// <summary>
    /// Stretches across the parent's width with left and right insets, anchored to the top or
    /// bottom edge. With top, y 4 and height 38, the offsets give y -42 to -4, a band 4 to 42
    /// pixels below the top. With bottom, y 10 and height 38 give 10 to 48 above the bottom.
    /// </summary>
    static void Place(RectTransform rect, float left, float y, float right, float height, bool top)
    {
        rect.anchorMin = new Vector2(0, top ? 1 : 0);
        rect.anchorMax = new Vector2(1, top ? 1 : 0);
        rect.offsetMin = new Vector2(left, top ? -y - height : y);
        rect.offsetMax = new Vector2(-right, top ? -y : y + height);
    }
    /// <summary>
    /// Font size and maximum are both fixed at 18 on every TextMeshPro label, including inactive
    /// ones, so auto-sizing cannot grow a relabelled button.
    /// </summary>
    static void RelabelButton(GameObject obj, string text)
    {
        MenuVisuals.Relabel(obj, text);
        foreach (var label in obj.GetComponentsInChildren<TextMeshProUGUI>(true)) { label.fontSize = 18; label.fontSizeMax = 18; }
    }
    /// <summary>
    /// Every control in the menu is a clone of a game button, usually the tab's hire button. It
    /// gets a new label, a single click action, and navigation that no longer points at the
    /// source's neighbours.
    /// </summary>
    static Button Button(Button source, Transform parent, string text, Action click)
    {
        var obj = MenuVisuals.Clone(source.gameObject, parent, "Manager." + text);
        try
        {
            // LocalizedStaticUILabel components are removed from the clone before relabelling, so
            // the text set below is the one the label starts with.
            foreach (var localized in obj.GetComponentsInChildren<LocalizedStaticUILabel>(true)) UnityEngine.Object.DestroyImmediate(localized);
            var button = obj.GetComponent<Button>();
            // A new ButtonClickedEvent drops every listener copied from the source, so clicking
            // the clone never runs the source's own action.
            button.onClick = new Button.ButtonClickedEvent();
            // Exceptions from the click action are reported through ModFaults instead of escaping
            // into Unity's event dispatch.
            button.onClick.AddListener((UnityAction)new Action(() => { try { click(); } catch (Exception exception) { ModFaults.Report("Manager menu action", exception); } }));
            button.interactable = true;
            // The game's ManualUINavigation on the clone still refers to the source. It is pointed
            // at the new button and its movement callback, locks and custom targets are reset.
            var manual = obj.GetComponent<ManualUINavigation>();
            if (manual != null)
            {
                manual._selectable = button;
                manual.OnNavigationMove = null;
                manual.lockSelectOnUp = new Optional<Selectable>(button, false);
                manual.lockSelectOnDown = new Optional<Selectable>(button, false);
                manual.lockSelectOnLeft = new Optional<Selectable>(button, false);
                manual.lockSelectOnRight = new Optional<Selectable>(button, false);
                manual.SetCustomNavigation(null, null, null, null);
            }
            RelabelButton(obj, text);
            obj.SetActive(true);
            return button;
        }
        catch
        {
            // A clone that failed partway is hidden and then destroyed through queued cleanup
            // steps, and the exception is rethrown so the caller's own setup also fails.
            var cleanup = new CleanupWork();
            cleanup.Add("Partial menu button hide", () => obj.SetActive(false));
            cleanup.Add("Partial menu button destruction", () => UnityEngine.Object.Destroy(obj));
            CleanupRetries.Submit(cleanup);
            throw;
        }
    }

    /// <summary>
    /// State for one staff tab. It holds the injected entry button, the moved schedule panel, and
    /// the open modal's objects. It keeps the staff surface and control states saved for restoring,
    /// plus the policy drafts being edited.
    /// </summary>
    sealed class View : IDisposable
    {
        internal readonly VenueStaffOverviewTab Owner;
        internal readonly int Id;
        /// <summary>
        /// Kept so Dispose can unsubscribe the exact delegate instance added to
        /// OnVisibilityChanged.
        /// </summary>
        Il2CppSystem.Action<UISubPanel> visibility;
        bool disposed;
        readonly Button entry;
        readonly RectTransform schedule;
        /// <summary>
        /// The schedule panel's top offset before it was pushed down; Dispose writes it back.
        /// </summary>
        readonly Vector2 originalScheduleTop;
        /// <summary>
        /// Filled by RegisterRuntimeChildren. It stays null if registration never happened, and
        /// then disposal treats the entry as already unregistered.
        /// </summary>
        CanvasBehaviourManager entryCanvas;
        Button returnFocus;
        /// <summary>
        /// Canvas registration for the open modal. Close unregisters it before the modal may be
        /// destroyed.
        /// </summary>
        CanvasBehaviourManager panelCanvas;
        CanvasGroup staffSurface;
        /// <summary>
        /// These three hold the staff CanvasGroup's settings from before the modal hid it. Close
        /// copies them into its restoration step.
        /// </summary>
        float staffAlpha;
        bool staffInteractable;
        bool staffRaycasts;
        /// <summary>
        /// Non-null exactly while the modal exists. Tick, RefreshEntry, RouteScroll and Cancel all
        /// test it.
        /// </summary>
        GameObject root;
        /// <summary>
        /// Venue captured by Open; Tick closes the modal once the tab shows a venue with a
        /// different Guid.
        /// </summary>
        Venue venue;
        string lastCompatibility;
        TextMeshProUGUI status;
        ScrollRect scroll;
        RectTransform content;
        GameObject details;
        Button expand;
        bool dirty;
        /// <summary>
        /// Starts true with lastCompatibility null, matching the clone's initial ADVANCED MANAGER
        /// label. The first RefreshEntry relabels only if purchasing is off or a compatibility
        /// reason exists.
        /// </summary>
        bool lastPurchasing = true;

        // Entry remains a normal child of StaffTabWrapper. RefreshStaffList can recreate
        // post-group content, while the Staff panel lifecycle still owns disposal on destroy.
        internal View(VenueStaffOverviewTab owner)
        {
            // Id matches the key the patches use, so Attach, Retire and Back find this view again.
            Owner = owner;
            Id = owner.GetInstanceID();
            // All three lookups throw before anything is cloned or moved, so a tab with a
            // different layout is left untouched.
            var wrapper = owner.transform.Find("StaffTabWrapper");
            if (wrapper == null) throw new InvalidOperationException("StaffTabWrapper was not found.");
            schedule = wrapper.Find("ScheduleAndStaffPanelWrapper")?.GetComponent<RectTransform>()
                ?? throw new InvalidOperationException("Staff schedule wrapper was not found.");
            var title = wrapper.Find("P_Element_TitleFrame")?.GetComponent<RectTransform>()
                ?? throw new InvalidOperationException("Staff title was not found.");
            // Saved before any move so Dispose can restore the schedule panel exactly.
            originalScheduleTop = schedule.offsetMax;
            try
            {
                // Clone and register while staff controls are intact. Any setup failure before
                // the explicit staff lockout leaves ordinary staff input ownership untouched.
                entry = Button(owner.hireButton, wrapper, "ADVANCED MANAGER", () => Open(entry));
                entry.gameObject.name = "Cyvevia.EditManagerBehavior";
                var rect = entry.GetComponent<RectTransform>();
                rect.localScale = Vector3.one;
                rect.anchorMin = new Vector2(0, 1); rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(.5f, 1);
                // Bottom edge of the title minus a 12 pixel gap. For example, a title at y -20
                // with height 40 and pivot 0.5 gives -20 - 20 - 12 = -52. The 48 pixel button then
                // spans -100 to -52.
                float top = title.anchoredPosition.y - title.rect.height * title.pivot.y - 12f;
                rect.offsetMin = new Vector2(schedule.offsetMin.x, top - 48f);
                rect.offsetMax = new Vector2(originalScheduleTop.x, top);
                var sizing = entry.GetComponent<LayoutElement>();
                // Ignoring layout stops a layout group on the wrapper from moving the button away
                // from these offsets.
                if (sizing != null) sizing.ignoreLayout = true;
                // The schedule top moves to 64 below the button's top, 16 below its bottom: -116
                // in the example above. Math.Min means it only ever moves down.
                schedule.offsetMax = new Vector2(originalScheduleTop.x, Math.Min(originalScheduleTop.y, top - 64f));
                var navigation = entry.navigation; navigation.mode = Navigation.Mode.Automatic; entry.navigation = navigation;
                var manual = entry.GetComponent<ManualUINavigation>();
                if (manual != null) { manual._autoNavigation = navigation; manual.searchSelectableOnUp = manual.searchSelectableOnDown = manual.searchSelectableOnLeft = manual.searchSelectableOnRight = true; }
                // Register the clone with the game's canvas manager. entryCanvas receives the
                // handle needed later for unregistering.
                CanvasBehaviourManager.RegisterRuntimeChildren(entry.gameObject, ref entryCanvas);
                // Exceptions from the visibility callback are reported and not rethrown into the
                // tab's event.
                visibility = (Il2CppSystem.Action<UISubPanel>)new Action<UISubPanel>(_ => { try { Refreshed(); } catch (Exception exception) { ModFaults.Report("Manager menu visibility", exception); } });
                Owner.OnVisibilityChanged += visibility;
                // Syncs visibility, eligibility and label right away instead of waiting for the
                // first visibility event.
                Refreshed();
                Plugin.ModLog.LogInfo("Added Edit Manager Behavior below the Staff and Working Schedule heading.");
            }
            // External synchronous patch exceptions bypass any inner lifecycle cleanup.
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Entry point for both the RefreshStaffList postfix and the tab's visibility event. The
        /// first call is from the constructor.
        /// </summary>
        internal void Refreshed()
        {
            // After Dispose the view ignores every refresh, even if the event fires before the
            // unsubscribe step has run.
            if (disposed) return;
            bool active = Owner.IsVisible;
            SetVisible(this, active);
            // A hidden tab also drops out of Tick and loses any open modal.
            if (!active) { Close(); return; }
            var venue = Owner._forVenue;
            bool eligible = venue != null && venue.PlayerOwned;
            // The entry appears only for a player-owned venue; the check avoids calling SetActive
            // when nothing changes.
            if (entry.gameObject.activeSelf != eligible) entry.gameObject.SetActive(eligible);
            RefreshEntry();
        }
        void RefreshEntry()
        {
            if (entry == null) return;
            // Clickable only while compatibility allows it and no modal is open, so a second click
            // cannot build another modal. This depends on Enabled only, so the "disabled" label
            // can still sit on a clickable button.
            bool enabled = ManagerPurchasingCompatibility.Enabled && root == null;
            if (entry.interactable != enabled) entry.interactable = enabled;
            string compatibility = ManagerPurchasingCompatibility.Reason;
            // Relabelling walks child labels, so it runs only when the purchasing flag or
            // compatibility reason changed since the last label. A non-null reason takes
            // precedence over the purchasing flag.
            if (lastPurchasing != Plugin.Purchasing || (lastCompatibility != compatibility))
            {
                lastPurchasing = Plugin.Purchasing; lastCompatibility = compatibility;
                RelabelButton(entry.gameObject, compatibility != null ? "FARM FIRST OWNS MANAGER PURCHASING" : Plugin.Purchasing ? "ADVANCED MANAGER" : "MANAGER PURCHASING DISABLED");
            }
        }
        internal void Tick()
        {
            // Also covers the tab being hidden without raising its visibility event.
            if (!Owner.IsVisible) { SetVisible(this, false); Close(); return; }
            if (lastPurchasing != Plugin.Purchasing || lastCompatibility != ManagerPurchasingCompatibility.Reason) RefreshEntry();
            if (root == null) return;
            var current = Owner._forVenue;
            // The modal closes if the tab's venue is gone or has changed, or if compatibility is
            // withdrawn, so no draft is applied to the wrong venue.
            if (current == null || current.Guid != venue?.Guid || !ManagerPurchasingCompatibility.Enabled) { Close(); return; }
            ManagerPolicies.AdvanceDay();
            // Another change to the policies updates the displayed values without marking the
            // draft dirty. The draft itself is not reloaded here.
            if (lastRevision != ManagerPolicies.Revision) { lastRevision = ManagerPolicies.Revision; Changed(false); }
            if (EventSystem.current != null)
            {
                var selected = EventSystem.current.currentSelectedGameObject;
                // Focus is held in the modal. If nothing is selected or the selection lies outside
                // root, the first control, the Priority button, takes focus. Build always adds
                // controls, so index 0 exists.
                if (selected == null || !selected.transform.IsChildOf(root.transform)) controls[0].Select();
            }
        }

        // Snapshot live daily settings when the modal opens, so changes made elsewhere
        // cannot silently overwrite unsaved work or entering the editor.
        ManagerPolicy draft = new();
        SharedBudgetPolicy sharedDraft = new();
        /// <summary>
        /// -1 is never a live revision. Open sets the real value, so Tick only reacts to changes
        /// after opening.
        /// </summary>
        long lastRevision = -1;
        /// <summary>
        /// Controls in creation order, which Reflow turns into the up and down gamepad order. The
        /// scrollbar comes last.
        /// </summary>
        readonly List<Selectable> controls = [];
        /// <summary>
        /// Display updaters run by Changed, each reading the current draft or ledger.
        /// </summary>
        readonly List<Action> refresh = [];
        /// <summary>
        /// Every underlying selectable with the interactable value it had before Build disabled it,
        /// restored by Close.
        /// </summary>
        readonly List<(Selectable, bool)> disabled = [];
        /// <summary>
        /// One commit function per money input; Commit runs them all and stops at the first one
        /// that fails.
        /// </summary>
        readonly List<Func<bool>> validateMoney = [];
        string applied = "";
        /// <summary>
        /// Whole LIM per minus or plus press. Stored amounts are in hundredths, so the buttons add
        /// moneyStep * 100: 50 becomes 5000.
        /// </summary>
        int moneyStep = 50;
        void Open(Button source)
        {
            // Closing first discards any earlier modal. The source is kept as the focus target
            // even if the venue then proves ineligible.
            Close(); returnFocus = source; venue = Owner._forVenue;
            if (venue == null || !venue.PlayerOwned || !ManagerPurchasingCompatibility.Enabled) return;
            // Advances the day before taking the snapshot so the draft and revision reflect the
            // current day.
            ManagerPolicies.AdvanceDay();
            draft = ManagerPolicies.Get(venue);
            sharedDraft = ManagerPolicies.Shared;
            lastRevision = ManagerPolicies.Revision;
            dirty = false;
            applied = "Changes apply to the next restock. Save your game to keep them.";
            // On failure Close tears down whatever Build had already created and restores the
            // staff controls; the error is logged rather than thrown into the click handler.
            try { Build(); RefreshEntry(); } catch (Exception exception) { Close(); Plugin.ModLog.LogError($"Unable to open manager configuration: {exception}"); }
        }

        void Build()
        {
            var labelSource = Owner.workingHoursText;
            // The modal is a sibling of the tab under the same parent and copies its rect, so it
            // covers the tab's area.
            root = MenuVisuals.Rect(Owner.transform.parent, "Cyvevia.ManagerPolicy").gameObject;
            MenuVisuals.CopyRect(Owner.transform, root.transform);
            // Fit the game's existing panel rather than forcing a fixed resolution.
            var source = Owner.GetComponent<RectTransform>();
            var target = root.GetComponent<RectTransform>();
            const float maxWidth = 1240f, maxHeight = 760f;
            // Each side shrinks so the modal is at most 1240 by 760 and at most 94% of the tab. A
            // 1600 by 900 tab gives insets of 180 and 70. A 1000 by 600 tab gives (1000 - 940) / 2
            // = 30 and (600 - 564) / 2 = 18.
            var adjustment = new Vector2(
                Math.Max(0f, (source.rect.width - Math.Min(maxWidth, source.rect.width * .94f)) * .5f),
                Math.Max(0f, (source.rect.height - Math.Min(maxHeight, source.rect.height * .94f)) * .5f));
            target.offsetMin += adjustment;
            target.offsetMax -= adjustment;
            // Kept inactive while its children are created, then shown after the staff controls
            // are locked.
            root.SetActive(false);
            root.layer = Owner.gameObject.layer;
            var canvasGroup = root.AddComponent<CanvasGroup>();
            canvasGroup.alpha = 1;
            // ignoreParentGroups keeps any CanvasGroup above the modal from changing its alpha,
            // interactivity or raycasts.
            canvasGroup.blocksRaycasts = canvasGroup.ignoreParentGroups = canvasGroup.interactable = true;
            root.AddComponent<Image>().color = new Color(.09f, .085f, .078f, 1);
            // Keeping the modal last makes it visually and mechanically topmost.
            root.transform.SetAsLastSibling();
            var modalTitle = MenuVisuals.Text(root.transform, labelSource, $"{venue.GetName()} / Manager", 24);
            modalTitle.color = new Color(.84f, .68f, .43f);
            Place(modalTitle.rectTransform, 20, 4, 20, 38, true);
            // Managers are staff rows whose manage toggle is on, with duplicate names removed.
            // With five managers the line lists three names and then "+2".
            var managers = Owner.GetComponentsInChildren<VenueStaffListItem>(true)
                .Where(row => row._person != null && row.toggleManage != null && row.toggleManage.isOn)
                .Select(row => row._person.DisplayedName).Distinct().ToArray();
            Place(MenuVisuals.Text(root.transform, labelSource, (managers.Length == 0 ? "No manager assigned" : "Managers: " + string.Join(", ", managers.Take(3)) + (managers.Length > 3 ? $" +{managers.Length - 3}" : "")) + "\nApplies to all managers at this venue", 16).rectTransform, 20, 42, 20, 40, true);

            var viewport = MenuVisuals.Rect(root.transform, "PolicyViewport");
            // The 96 pixel bottom inset leaves room for the status line and action buttons. The 46
            // pixel right inset leaves the scrollbar track at -36 to -20, and -88 at the top
            // clears the title and manager lines.
            viewport.offsetMin = new Vector2(20, 96); viewport.offsetMax = new Vector2(-46, -88);
            // A fully transparent Image gives the viewport a raycast target, so dragging and wheel
            // input over empty space reach the ScrollRect.
            viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            viewport.gameObject.AddComponent<RectMask2D>();
            scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 36; scroll.viewport = viewport;
            content = MenuVisuals.Rect(viewport, "PolicyRows");
            content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one; content.pivot = new Vector2(.5f, 1);
            content.sizeDelta = Vector2.zero;
            scroll.content = content;
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childControlHeight = layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            layout.spacing = 6;
            // Content is anchored to the top and grows to its preferred height, which is what lets
            // the ScrollRect scroll once the sections are taller than the viewport.
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var operating = Section(content, "Operating policy");
            // Both cycles step through enum values 0, 1 and 2 with modulo 3, wrapping from the
            // last back to the first. Priority goes through draft.Preset rather than a direct
            // assignment.
            Choice(operating, "Priority", () => draft.Priority switch { OperatingPriority.SaveMoney => "Save money", OperatingPriority.MenuAvailability => "Keep menu available", _ => "Balanced" },
                () => draft.Preset((OperatingPriority)(((int)draft.Priority + 1) % 3)),
                "Balanced spreads stock coverage. Save money favours cheaper complete batches. Keep menu available spreads batches across dishes.");
            var purchasing = Section(content, "Purchasing");
            Choice(purchasing, "Restaurant funding priority", () => draft.Funding.ToString(), () => draft.Funding = (FundingPriority)(((int)draft.Funding + 1) % 3),
                "With shared budgets enabled, High / Normal / Low receive weighted shares of 4 / 2 / 1. Dish priorities apply within this restaurant.");
            // Toggles the purchasing details, relabels to match, and reflows so hidden controls
            // leave the gamepad chain.
            expand = Button(Owner.hireButton, purchasing, "SHOW SETTINGS", () => { details.SetActive(!details.activeSelf); RelabelButton(expand.gameObject, details.activeSelf ? "HIDE SETTINGS" : "SHOW SETTINGS"); Reflow(); });
            Height(expand.gameObject, 34);
            controls.Add(expand);
            AutoScroll(expand);
            details = MenuVisuals.Rect(purchasing, "PurchasingDetails").gameObject;
            var purchasingLayout = details.AddComponent<VerticalLayoutGroup>();
            purchasingLayout.spacing = 6;
            purchasingLayout.childControlWidth = purchasingLayout.childControlHeight = true; purchasingLayout.childForceExpandHeight = false;
            Note(details.transform, "Supply targets, daily venue budgets and shopping notifications use the game's saved management settings. Legacy stock formulas are retired.", 64, 17);
            Choice(details.transform, "Supplier preference", () => draft.Suppliers.ToString(), () => draft.Suppliers = (SupplierPreference)(((int)draft.Suppliers + 1) % 3),
                "Nearby uses district connections, not a delivery-time guarantee. Every mode can use another supplier when stock runs out.");
            Money(details.transform, "Cash reserve", () => draft.CashReserve, value => draft.CashReserve = value,
                "Purchases must leave this much in the venue owner's wallet. Emergency orders also respect this reserve.");
            Money(details.transform, "Limit per restock", () => draft.SpendingLimit, value => draft.SpendingLimit = value,
                "Zero keeps the game's limit. Applies to the whole menu; never raises the game's allowance.");
            // Passes edits false, so changing the step never marks the draft unsaved. The cycle
            // runs 1, 10, 50, 100, 1000 and any other value goes back to 1.
            Choice(details.transform, "Amount adjustment", () => $"{moneyStep} LIM", () =>
            {
                moneyStep = moneyStep switch { 1 => 10, 10 => 50, 50 => 100, 100 => 1000, _ => 1 };
            }, "Step used by the minus and plus buttons above.", false);
            Choice(details.transform, "Emergency purchases", () => draft.EmergencyPurchases ? "Allowed" : "Off", () => draft.EmergencyPurchases = !draft.EmergencyPurchases,
                "For a dish without a covered batch, allow cheaper suppliers if the preferred order exceeds the budget.");
            // Hidden only after its controls exist, so their refresh actions and navigation
            // entries are registered.
            details.SetActive(false);
            var shared = Section(content, "All restaurants");
            Choice(shared, "Shared budgeting", () => sharedDraft.Enabled ? "On" : "Off", () => sharedDraft.Enabled = !sharedDraft.Enabled,
                "One shared wallet reserve and daily manager ingredient limit. Other expenses are not charged to this limit. Save the game to keep settings and accounting.");
            Money(shared, "Shared cash reserve", () => sharedDraft.CashReserve, value => sharedDraft.CashReserve = value,
                "Every restaurant must respect the higher of this reserve and its own reserve. Other player expenses can still use this money.");
            Money(shared, "Daily ingredient limit", () => sharedDraft.DailyLimit, value => sharedDraft.DailyLimit = value,
                "Zero means unlimited. The gameplay day resets at 08:00. One complete batch may borrow another restaurant's share within all hard limits.");
            var spendRow = MenuVisuals.Rect(shared, "TodaySpending");
            Height(spendRow.gameObject, 72);
            var spendText = MenuVisuals.Text(spendRow, Owner.workingHoursText, "", 17);
            refresh.Add(() =>
            {
                var ledger = ManagerPolicies.Account.Ledger;
                // Ledger amounts are hundredths, so 12345 shows as 123.45. A venue with no entry
                // shows 0.00.
                string venueSpend = ((decimal)ledger.Spent.GetValueOrDefault(venue.Guid, 0L) / 100m).ToString("0.00");
                spendText.text = $"Today: {(decimal)ledger.Total / 100m:0.00} LIM across restaurants · {venueSpend} LIM here\n" +
                    (ledger.Faulted ? "Paid purchasing suspended: transaction accounting needs recovery." : "Changing limits or restoring defaults does not erase spending.");
            });
            var priorities = Section(content, "Dish priorities");
            Note(priorities, "Higher priorities receive complete batches first when ingredients or funds are limited.", 34, 17);
            // Without a VenueAreaGhost the throw aborts Build, and Open closes the partial modal
            // and logs.
            var ghost = venue.Ghost.TryCast<VenueAreaGhost>() ?? throw new InvalidOperationException("Venue runtime state is unavailable.");
            var recipes = ManagerPlanning.Menu(ghost);
            if (recipes.Count == 0) Note(priorities, "No cookable menu items. Add a dish and its required equipment first.", 60, 18);
            foreach (var recipe in recipes)
            {
                string id = ManagerPlanning.RecipeId(recipe);
                // Each row's closures capture that recipe's own id, so the plus and minus buttons
                // adjust only their own dish.
                DishRow(priorities, recipe.Output.type.Name, () => draft.DishPriority(id), direction => draft.AdjustDishPriority(id, direction));
            }

            var restock = Section(content, "Last restock");
            var summarySection = MenuVisuals.Rect(restock, "RestockSummary");
            Height(summarySection.gameObject, 76);
            var summaryText = MenuVisuals.Text(summarySection, labelSource, "", 17);
            // Shared by the page buttons and RefreshReport; the buttons change it by one, and
            // RefreshReport clamps it before use.
            int page = 0;
            var reportSection = MenuVisuals.Rect(restock, "RestockDecisions");
            Height(reportSection.gameObject, 140);
            var reportText = MenuVisuals.Text(reportSection, labelSource, "", 18);
            var pageSection = MenuVisuals.Rect(restock, "ReportPages");
            Height(pageSection.gameObject, 46);
            var pageText = MenuVisuals.Text(pageSection, labelSource, "", 18);
            pageText.alignment = TextAlignmentOptions.Center;
            foreach (var direction in new[] { -1, 1 })
            {
                var button = Button(Owner.hireButton, pageSection, direction < 0 ? "PREVIOUS" : "NEXT", () => { page += direction; RefreshReport(); });
                var buttonRect = button.GetComponent<RectTransform>();
                buttonRect.anchorMin = new Vector2(direction < 0 ? 0 : .7f, 0);
                buttonRect.anchorMax = new Vector2(direction < 0 ? .3f : 1, 1);
                buttonRect.offsetMin = buttonRect.offsetMax = Vector2.zero;
                controls.Add(button);
                AutoScroll(button);
            }
            void RefreshReport()
            {
                if (!ManagerPolicies.Reports.TryGetValue(venue.Guid, out var report))
                {
                    summaryText.text = "No restock recorded in this session.";
                    reportText.text = "Purchases and funding decisions will appear after a manager attempts an order.";
                    pageText.text = "1 / 1";
                    return;
                }
                // Clamped at zero so a report time ahead of the game clock shows as 0h 0m. For
                // example, 5430 seconds shows as 1h 30m.
                long elapsed = Math.Max(0, TimeOfDayManager.TotalGameSeconds - report.Time);
                summaryText.text = $"{report.Summary}\n{elapsed / 3600}h {elapsed % 3600 / 60}m ago in game · {(report.Failed ? "Order incomplete — inspect the mod log" : "Restock finished")}";
                // Two lines per page, rounded up, at least one page: five lines give three pages,
                // and the last shows only line five.
                int pages = Math.Max(1, (report.Lines.Count + 1) / 2);
                page = Math.Clamp(page, 0, pages - 1);
                // Two-line pages keep line spacing and word-wrapping readable at every supported size.
                reportText.text = string.Join("\n\n", report.Lines.Skip(page * 2).Take(2));
                pageText.text = $"{page + 1} / {pages}";
            }
            refresh.Add(RefreshReport);

            // These actions never mutate live policy; only Apply commits the draft.
            var actions = MenuVisuals.Rect(root.transform, "Actions");
            Place(actions, 20, 10, 20, 38, false);
            var actionButtons = new[]
            {
                Button(Owner.hireButton, actions, "APPLY", Commit),
                Button(Owner.hireButton, actions, "CANCEL", Close),
                Button(Owner.hireButton, actions, "RESTORE DEFAULTS", () => { draft = new(); sharedDraft = new(); Changed(); }),
            };
            for (int i = 0; i < actionButtons.Length; i++)
            {
                var buttonRect = actionButtons[i].GetComponent<RectTransform>();
                // Each button takes a third of the bar with 4 pixels trimmed from each side.
                buttonRect.anchorMin = new Vector2(i / 3f, 0); buttonRect.anchorMax = new Vector2((i + 1) / 3f, 1);
                buttonRect.offsetMin = new Vector2(4, 0); buttonRect.offsetMax = new Vector2(-4, 0);
                controls.Add(actionButtons[i]);
            }
            // Status sits between the actions and the viewport, 50 to 90 pixels from the bottom.
            status = MenuVisuals.Text(root.transform, labelSource, applied, 15);
            Place(status.rectTransform, 20, 50, 20, 40, false);
            AddScrollbar();
            foreach (var label in root.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (label != modalTitle) label.color = new Color(.9f, .88f, .82f);
            // Disable underlying controls so Use still cannot trigger hidden actions.
            foreach (var selectable in Owner._window.GetComponentsInChildren<Selectable>(true).Where(c => !c.transform.IsChildOf(root.transform))) { disabled.Add((selectable, selectable.interactable)); selectable.interactable = false; }
            // The tab's own CanvasGroup is made invisible and inert after its settings are saved;
            // Close restores all three values.
            staffSurface = Owner.GetComponent<CanvasGroup>();
            if (staffSurface != null) { staffAlpha = staffSurface.alpha; staffInteractable = staffSurface.interactable; staffRaycasts = staffSurface.blocksRaycasts; staffSurface.alpha = 0; staffSurface.blocksRaycasts = staffSurface.interactable = false; }
            root.SetActive(true);
            // Registered after activation, and panelCanvas receives the handle Close needs for
            // unregistering.
            CanvasBehaviourManager.RegisterRuntimeChildren(root, ref panelCanvas);
            // Invalidates the cached scroll rects so the ModalScrolling patch can route input to
            // the modal.
            RefreshScrollRouting();
            // Fills every display from the fresh draft without marking it dirty, then builds the
            // navigation chain.
            Changed(false);
            Reflow();
            // Start at the top so policies are visible without first choosing an action.
            scroll.verticalNormalizedPosition = 1;
            controls[0].Select();
        }

        /// <summary>
        /// Called by the GetScrollRects postfix for every view. It acts only for this tab's window
        /// and only while the modal exists.
        /// </summary>
        internal void RouteScroll(UIWindow window, Il2CppSystem.Collections.Generic.List<ScrollRect> results)
        {
            if (root == null || Owner._window != window) return;
            // Replace the parent window's results while the modal is visible.
            results.Clear(); results.Add(scroll);
        }

        void RefreshScrollRouting()
        {
            // Used on open and again when Close restores focus, when root is null so the window
            // gets its own scroll rects back.
            if (Owner == null || Owner._window == null) return;
            // Drop the cached scroll rects so the game asks GetScrollRects again.
            var handler = UnityEngine.Object.FindObjectOfType<UIScrollViewHandler>();
            if (handler == null) return;
            var provider = Owner._window.Cast<IScrollRectsProvider>();
            handler._scrollRectCache.Remove(provider);
            // The focused window keeps its own copy; refresh it too.
            if (handler._focusedWindow != null && handler._focusedWindow.Pointer == provider.Pointer)
                handler._focusedScrollRects = handler.GetScrollRects(provider);
        }
        /// <summary>
        /// Adds a vertical scrollbar beside the modal's scroll area and joins it to the gamepad
        /// chain.
        /// </summary>
        void AddScrollbar()
        {
            // Add a built-in, accessible scrollbar without replacing mouse wheel or gamepad scrolling.
            var track = MenuVisuals.Rect(root.transform, "VerticalScrollbar");
            // The track spans the viewport's height, 96 from the bottom to 88 from the top, in a
            // 16 pixel strip at the right.
            track.anchorMin = new Vector2(1, 0); track.anchorMax = Vector2.one;
            track.offsetMin = new Vector2(-36, 96); track.offsetMax = new Vector2(-20, -88);
            track.gameObject.AddComponent<Image>().color = new Color(.18f, .17f, .15f, 1);
            var handle = MenuVisuals.Rect(track, "Handle");
            var image = handle.gameObject.AddComponent<Image>();
            image.color = new Color(.77f, .64f, .44f, 1f);
            var scrollbar = track.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle; scrollbar.targetGraphic = image; scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = scrollbar; scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            // Added after the action buttons, so it is the last stop in the gamepad chain before
            // wrapping to the first control.
            controls.Add(scrollbar);
        }
        /// <summary>
        /// Builds one dish row with a name, a Low, Normal or High label, and minus and plus buttons
        /// that change the priority by one.
        /// </summary>
        void DishRow(Transform parent, string label, Func<int> value, Action<int> adjust)
        {
            var panel = MenuVisuals.Rect(parent, "Dish." + label);
            Height(panel.gameObject, 38);
            panel.gameObject.AddComponent<Image>().color = new Color(.45f, .41f, .34f, 1);
            var row = MenuVisuals.Rect(panel, "Row"); row.offsetMin = Vector2.one; row.offsetMax = -Vector2.one;
            row.gameObject.AddComponent<Image>().color = new Color(.13f, .12f, .105f, 1);
            var name = MenuVisuals.Text(row, Owner.workingHoursText, label);
            name.enableWordWrapping = false;
            name.overflowMode = TextOverflowModes.Ellipsis;
            name.rectTransform.offsetMin = new Vector2(10, 0);
            // The name ends 176 pixels from the right, clearing the minus button at -170 to -136.
            // The label sits at -132 to -42 and the plus button at -38 to -4.
            name.rectTransform.offsetMax = new Vector2(-176, 0);
            var priority = MenuVisuals.Text(row, Owner.workingHoursText, "", 17);
            priority.alignment = TextAlignmentOptions.Center;
            priority.rectTransform.anchorMin = new Vector2(1, 0);
            priority.rectTransform.anchorMax = Vector2.one;
            priority.rectTransform.offsetMin = new Vector2(-132, 0);
            priority.rectTransform.offsetMax = new Vector2(-42, 0);
            var buttons = new Button[2];
            for (int i = 0; i < 2; i++)
            {
                int direction = i == 0 ? -1 : 1;
                int index = i;
                buttons[i] = Button(Owner.hireButton, row, direction < 0 ? "-" : "+", () =>
                {
                    adjust(direction); Changed(); Reflow();
                    // Reaching Low or High disables the pressed button and Reflow drops it from
                    // the chain, so focus moves to the opposite button.
                    if (!buttons[index].interactable) buttons[1 - index].Select();
                });
                var buttonRect = buttons[i].GetComponent<RectTransform>();
                buttonRect.anchorMin = new Vector2(1, 0);
                buttonRect.anchorMax = Vector2.one;
                buttonRect.offsetMin = new Vector2(i == 0 ? -170 : -38, 3);
                buttonRect.offsetMax = new Vector2(i == 0 ? -136 : -4, -3);
                controls.Add(buttons[i]); AutoScroll(buttons[i]);
            }
            refresh.Add(() =>
            {
                // value() is treated as 0, 1 or 2. Both buttons update with it, so a limit
                // disables only the button that would pass it.
                priority.text = new[] { "Low", "Normal", "High" }[value()];
                buttons[0].interactable = value() > 0; buttons[1].interactable = value() < 2;
            });
        }
        /// <summary>
        /// Builds one section with a one pixel border and a heading, laying out its children
        /// vertically.
        /// </summary>
        RectTransform Section(Transform parent, string title)
        {
            var section = MenuVisuals.Rect(parent, "Section." + title);
            section.gameObject.AddComponent<Image>().color = new Color(.40f, .35f, .27f, 1f);
            var body = MenuVisuals.Rect(section, "Background");
            // The inner background is inset by one pixel, so the outer Image shows as a border.
            // ignoreLayout keeps the group from stacking it as a row.
            body.offsetMin = Vector2.one; body.offsetMax = -Vector2.one;
            body.gameObject.AddComponent<Image>().color = new Color(.115f, .105f, .09f, 1f);
            body.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var layout = section.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 6, 8);
            layout.spacing = 5;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            Heading(section, title);
            return section;
        }
        void Heading(Transform parent, string text) => Note(parent, text, 28, 20);
        /// <summary>
        /// The note's panel is named after its text and fixes its height; the label fills the
        /// panel.
        /// </summary>
        void Note(Transform parent, string text, float height, float font = 18)
        {
            var panel = MenuVisuals.Rect(parent, text);
            Height(panel.gameObject, height);
            MenuVisuals.Text(panel, Owner.workingHoursText, text, font);
        }
        /// <summary>
        /// Each option card is 88 pixels tall: the title in the top 34 pixels of the left half, and
        /// help text filling the area below 39 pixels from the top.
        /// </summary>
        RectTransform Row(Transform parent, string label, string help)
        {
            var row = MenuVisuals.Rect(parent, label);
            // Explanatory text wraps within its card; give it a stable preferred height.
            Height(row.gameObject, 88);
            var title = MenuVisuals.Text(row, Owner.workingHoursText, label);
            title.rectTransform.anchorMin = new Vector2(0, 1); title.rectTransform.anchorMax = new Vector2(.5f, 1);
            title.rectTransform.offsetMin = new Vector2(2, -34); title.rectTransform.offsetMax = new Vector2(-8, 0);
            var description = MenuVisuals.Text(row, Owner.workingHoursText, help, 16);
            description.color = new Color(.76f, .78f, .77f);
            description.rectTransform.offsetMin = new Vector2(2, 2); description.rectTransform.offsetMax = new Vector2(-6, -39);
            return row;
        }
        /// <summary>
        /// edits false is for view-only choices such as the step size, which refresh displays
        /// without marking the draft unsaved.
        /// </summary>
        void Choice(Transform parent, string label, Func<string> value, Action next, string help, bool edits = true)
        {
            var row = Row(parent, label, help);
            // The click runs next and then Changed, whose refresh action relabels this button with
            // the new value.
            var button = Button(Owner.hireButton, row, value(), () => { next(); Changed(edits); });
            var rect = button.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(.52f, 1); rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(0, -34); rect.offsetMax = new Vector2(-4, 0);
            // The arrow suffix appears from the first refresh onward, while the initial clone
            // label is the bare value.
            refresh.Add(() => RelabelButton(button.gameObject, value() + "  ›"));
            controls.Add(button);
            AutoScroll(button);
        }
        /// <summary>
        /// A money row shows the amount in LIM, but value and set work in hundredths, converted by
        /// ManagerMoney.Format and TryParse.
        /// </summary>
        void Money(Transform parent, string label, Func<int> value, Action<int> set, string help)
        {
            var row = Row(parent, label + " (LIM)", help);
            var amount = MenuVisuals.Rect(row, "Amount");
            // Kept inactive while configured, so the input field is enabled only after its
            // viewport, text and graphic are assigned.
            amount.gameObject.SetActive(false);
            amount.anchorMin = new Vector2(.6f, 1); amount.anchorMax = new Vector2(.88f, 1);
            amount.offsetMin = new Vector2(0, -34); amount.offsetMax = Vector2.zero;
            var background = amount.gameObject.AddComponent<Image>(); background.color = new Color(.21f, .20f, .17f, 1);
            var textArea = MenuVisuals.Rect(amount, "TextArea");
            textArea.offsetMin = new Vector2(8, 3); textArea.offsetMax = new Vector2(-8, -3);
            textArea.gameObject.AddComponent<RectMask2D>();
            var text = MenuVisuals.Text(textArea, Owner.workingHoursText, "", 21);
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            var input = amount.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = textArea;
            input.textComponent = text;
            input.targetGraphic = background;
            input.contentType = TMP_InputField.ContentType.Standard;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.characterLimit = 16; input.customCaretColor = true; input.caretColor = Color.white;
            input.SetTextWithoutNotify(ManagerMoney.Format(value()));
            input.onEndEdit.AddListener((UnityAction<string>)new Action<string>(_ => CommitMoneyText()));
            // Commit validates this field even if the player never left it, so typed but
            // unconfirmed text is not lost.
            validateMoney.Add(CommitMoneyText);
            // Show the stored amount unless the player is typing in this field.
            refresh.Add(() => { if (!input.isFocused) input.SetTextWithoutNotify(ManagerMoney.Format(value())); });
            amount.gameObject.SetActive(true);
            controls.Add(input); AutoScroll(input);
            bool CommitMoneyText()
            {
                if (!ManagerMoney.TryParse(input.text, out var parsed))
                {
                    background.color = new Color(.45f, .13f, .10f, 1);
                    // An invalid field inside the collapsed purchasing details opens them first,
                    // so the field it refocuses can be seen.
                    if (details != null && !details.activeSelf && parent == details.transform) { details.SetActive(true); RelabelButton(expand.gameObject, "HIDE SETTINGS"); Reflow(); }
                    status.text = $"{label}: enter 0 to 21474836.47 LIM, with at most two decimal places.";
                    // Returning false makes Commit stop before applying anything.
                    input.Select(); return false;
                }
                background.color = new Color(.21f, .20f, .17f, 1);
                // Set only on a real change, so confirming unchanged text does not mark the draft
                // unsaved.
                if (value() != parsed) { set(parsed); Changed(); }
                input.SetTextWithoutNotify(ManagerMoney.Format(parsed)); return true;
            }

            foreach (var direction in new[] { -1, 1 })
            {
                // Computed in long, then clamped to 0..int.MaxValue. For example, 1000 (10.00 LIM)
                // minus 50 LIM is 1000 - 5000, which becomes 0. The long math also keeps a plus
                // press near the top from overflowing.
                var button = Button(Owner.hireButton, row, direction < 0 ? "−" : "+", () => { set((int)Math.Clamp(value() + direction * moneyStep * 100L, 0, int.MaxValue)); Changed(); });
                var buttonRect = button.GetComponent<RectTransform>();
                buttonRect.anchorMin = new Vector2(direction < 0 ? .52f : .89f, 1); buttonRect.anchorMax = new Vector2(direction < 0 ? .59f : 1f, 1);
                buttonRect.offsetMin = new Vector2(0, -34); buttonRect.offsetMax = new Vector2(-4, 0);
                controls.Add(button); AutoScroll(button);
            }
        }
        void AutoScroll(Selectable button)
        {
            var result = button.GetComponent<GamepadAutoScroll>() ?? button.gameObject.AddComponent<GamepadAutoScroll>();
            result.scrollRect = scroll;
            result.autoClick = false;
            // The control's parent rect, its row card, is the target GamepadAutoScroll is given
            // instead of the control itself.
            result.rectTransformOverride = button.transform.parent.GetComponent<RectTransform>();
        }
        void Changed(bool edit = true)
        {
            // dirty only ever turns on here; Commit is the only place that clears it.
            dirty |= edit;
            foreach (var action in refresh) action();
            // A storage error always wins. Otherwise the status is the unsaved notice or the last
            // applied message.
            if (status != null) status.text = ManagerPolicies.StorageError ?? (dirty ? "Unapplied changes · Apply to use these priorities for the next restock." : applied);
        }
        void Reflow()
        {
            // Rebuilt immediately so row sizes and positions are current before the chain is
            // built.
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            // Use a continuous, wrapping column for gamepad navigation.
            var active = controls.Where(c => c != null && c.gameObject.activeInHierarchy && c.interactable).ToArray();
            for (int i = 0; i < active.Length; i++)
            {
                var navigation = active[i].navigation; navigation.mode = Navigation.Mode.Explicit;
                navigation.selectOnUp = active[(i + active.Length - 1) % active.Length];
                navigation.selectOnDown = active[(i + 1) % active.Length];
                navigation.selectOnLeft = navigation.selectOnRight = null;
                active[i].navigation = navigation;
                // Update Unity and the game's wrapper.
                active[i].GetComponent<ManualUINavigation>()?.SetCustomNavigation(navigation.selectOnUp, navigation.selectOnDown, null, null);
            }
        }
        void Commit()
        {
            // Any invalid money field aborts the apply, leaving the draft and dirty flag as they
            // were.
            foreach (var field in validateMoney) if (!field()) return;
            // A failed apply keeps the draft so the modal can retry.
            try { ManagerPolicies.Apply(venue, draft, sharedDraft); dirty = false; applied = "Applied for the next restock. Save your game to keep these settings."; Changed(false); }
            catch (Exception exception) { status.text = $"Could not apply: {exception.Message}"; Plugin.ModLog.LogError($"Manager policy apply failed: {exception}"); }
        }
        /// <summary>
        /// Returns true only when a modal was open, which the Back patch uses to close the modal in
        /// place of the tab.
        /// </summary>
        internal bool Cancel() { if (root == null) return false; Close(); return true; }
        void Close()
        {
            var modal = root;
            var canvas = panelCanvas;
            var surface = staffSurface;
            // Clear state first; teardown runs through the queued cleanup steps.
            root = null; panelCanvas = null; staffSurface = null;
            // Copied to locals because a later Build overwrites the fields before the queued
            // restoration may run.
            float alpha = staffAlpha; bool interactable = staffInteractable, raycasts = staffRaycasts;
            var cleanup = new CleanupWork();
            // With no canvas handle there is nothing to unregister, so destruction may go ahead.
            bool unregistered = canvas is null;
            cleanup.Add("Manager staff input restoration", () => { if (surface != null) { surface.alpha = alpha; surface.interactable = interactable; surface.blocksRaycasts = raycasts; } });
            foreach (var pair in disabled) cleanup.Add("Manager control restoration", () => { if (pair.Item1 != null) pair.Item1.interactable = pair.Item2; });
            cleanup.Add("Manager modal hide", () => { if (modal != null) modal.SetActive(false); });
            cleanup.Add("Manager modal unregister", () =>
            {
                if (modal != null && canvas != null) CanvasBehaviourManager.UnregisterRuntimeChildren(modal.transform, canvas);
                unregistered = true;
            });
            cleanup.Add("Manager modal destruction", () =>
            {
                // Destruction waits until unregistering has succeeded, so the canvas manager never
                // keeps a destroyed modal.
                if (!unregistered) throw new InvalidOperationException("Modal remains registered.");
                if (modal != null) UnityEngine.Object.Destroy(modal);
            });
            var focus = returnFocus;
            // Focus restoration is queued only if a modal existed. It runs after destruction, when
            // root is null, so RouteScroll stops replacing the window's scroll rects.
            if (modal is not null) cleanup.Add("Manager focus restoration", () =>
            {
                RefreshScrollRouting();
                // Return focus to the button that opened the modal.
                if (focus != null && focus.gameObject.activeInHierarchy) focus.Select();
            });
            // Cleared right away so the next Build starts with empty lists; the restoration steps
            // already hold their own copies.
            disabled.Clear(); controls.Clear(); refresh.Clear(); validateMoney.Clear(); details = null;
            CleanupRetries.Submit(cleanup);
            // root is now null, so the entry becomes clickable again unless the view is being
            // disposed.
            if (!disposed) RefreshEntry();
        }

        public void Dispose()
        {
            // Idempotent: the constructor's catch, Tick retirement, Clear and the OnDestroy patch
            // can all reach here.
            if (disposed) return;
            disposed = true;
            SetVisible(this, false);
            var callback = visibility; visibility = null;
            var cleanup = new CleanupWork();
            cleanup.Add("Manager visibility unsubscribe", () => { if (Owner != null && callback != null) Owner.OnVisibilityChanged -= callback; });
            cleanup.Add("Manager schedule restoration", () => { if (schedule != null) schedule.offsetMax = originalScheduleTop; });
            var control = entry; var canvas = entryCanvas;
            // Same rule as the modal: the entry is destroyed only after it is unregistered, or if
            // it was never registered.
            bool unregistered = canvas is null;
            cleanup.Add("Manager entry unregister", () =>
            {
                if (control != null && canvas != null) CanvasBehaviourManager.UnregisterRuntimeChildren(control.transform, canvas);
                unregistered = true;
            });
            cleanup.Add("Manager entry destruction", () =>
            {
                if (!unregistered) throw new InvalidOperationException("Entry remains registered.");
                if (control != null) UnityEngine.Object.Destroy(control.gameObject);
            });
            // Also closes any open modal, restoring the staff controls and surface.
            Close();
            CleanupRetries.Submit(cleanup);
        }
    }

    [HarmonyPatch(typeof(VenueStaffOverviewTab), nameof(VenueStaffOverviewTab.RefreshStaffList))]
    static class Attach
    {
        static void Postfix(VenueStaffOverviewTab __instance)
        {
            try
            {
                // A view is created only for an unknown tab ID. If the constructor throws, nothing
                // is stored, so the next RefreshStaffList tries again.
                if (!views.TryGetValue(__instance.GetInstanceID(), out var view)) views.Add(__instance.GetInstanceID(), view = new(__instance));
                view.Refreshed();
            }
            catch (Exception exception) { Plugin.ModLog.LogError($"Unable to add Configure Manager: {exception}"); }
        }
    }
    [HarmonyPatch(typeof(UISubPanel), nameof(UISubPanel.OnDestroy))]
    static class Retire
    {
        static void Prefix(UISubPanel __instance)
        {
            // Runs for every UISubPanel, but only a tab with a stored view gets it removed and
            // disposed.
            if (views.Remove(__instance.GetInstanceID(), out var view)) ModFaults.Cleanup("Manager menu destruction", view.Dispose);
        }
    }
    [HarmonyPatch(typeof(UIWindow), nameof(UIWindow.GetScrollRects))]
    static class ModalScrolling
    {
        static void Postfix(UIWindow __instance, Il2CppSystem.Collections.Generic.List<ScrollRect> results)
        {
            // Every view is offered the list, and RouteScroll ignores other windows. One view
            // throwing does not stop the rest.
            foreach (var view in views.Values) try { view.RouteScroll(__instance, results); } catch (Exception exception) { ModFaults.Report("Manager menu scroll routing", exception); }
        }
    }
    [HarmonyPatch(typeof(VenueStaffOverviewTab), nameof(VenueStaffOverviewTab.CanClose))]
    static class Back
    {
        static bool Prefix(VenueStaffOverviewTab __instance, ref bool __result)
        {
            // Return true lets the game run CanClose normally. When a modal was closed instead,
            // the result is false and the original is skipped, so one back press closes only the
            // modal.
            if (!views.TryGetValue(__instance.GetInstanceID(), out var view) || !view.Cancel()) return true;
            __result = false; return false;
        }
    }
}
