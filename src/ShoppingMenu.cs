/*
 * Adds two features to each shown ShopUINew: price sorting in the sort dropdowns and a cloned
 * "DECORATIONS" category toggle. The added controls are tracked per panel instance ID in views.
 * The Show postfix builds a View and the OnDestroy prefix disposes it. The CreateEntry prefix
 * limits vendor entries to decoration furniture while that toggle is on. Price sorting runs in
 * three steps. The Refresh prefix arms the static active context when the custom ordering is
 * selected. The Initialize postfix records each row's price in that context. The RefreshNavigation
 * prefix then reorders the rows by those prices. Refresh's finalizer restores the previous context
 * afterwards.
 */
using HarmonyLib;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis.CraftingSystem;
using Nivalis.InventorySystem;
using Nivalis.Locale.UI;
using Nivalis.UI;
using Nivalis;
using NivalisUnofficialPatch.Core;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NivalisUnofficialPatch;

// Extends the native shopping panel only. It owns cloned filter controls and does not alter stock,
// prices, ingredients, crafting requirements, inventory ownership, or decoration/placement code.
internal static partial class ShoppingMenu
{
    /// <summary>
    /// Ordering value given to the added price entries, used to recognise them at refresh time.
    /// </summary>
    private const int CustomPriceOrdering = 3;

    private static readonly Dictionary<int, View> views = [];
    /// <summary>
    /// Non-null only while a Refresh with the custom ordering is running. Price capture and row
    /// sorting both check it.
    /// </summary>
    private static RefreshContext? active;

    internal static void Clear()
    {
        foreach (View view in views.Values) view.Dispose();
        views.Clear();
    }

    private sealed class View : IDisposable
    {
        private readonly List<Action> restore;
        internal readonly ShopUIFiltering Filter;
        internal readonly ShopUINew Owner;
        internal Toggle Decorations = null!;
        private CanvasBehaviourManager? canvas;
        private GameObject? staging;
        private bool disposed;

        /// <summary>
        /// On any failure the constructor disposes whatever it has already built and rethrows. The
        /// Open postfix then logs the error and stores no view.
        /// </summary>
        internal View(ShopUINew owner)
        {
            restore = [];
            Owner = owner;
            Filter = owner.filtering;
            try
            {
                // A filtering component shared by several fields is extended once. That keeps one
                // restore entry holding its native sort array.
                AddSort(owner.sorting);
                if (owner.vendorItems.itemFiltering != owner.sorting)
                    AddSort(owner.vendorItems.itemFiltering);
                if (owner.playerItems.itemFiltering != owner.sorting &&
                    owner.playerItems.itemFiltering !=
                        owner.vendorItems.itemFiltering)
                    AddSort(owner.playerItems.itemFiltering);

                Toggle[] native = [
                    Filter.othersToggle, Filter.ingredientsToggle, Filter.furnitureToggle,
                    Filter.seedsToggle];
                RectTransform parent =
                    native[0].transform.parent!.GetComponent<RectTransform>();
                // The clone is inserted into native[0]'s parent, so all four native toggles must
                // share that parent.
                if (native.Any(t => t.transform.parent != parent.transform))
                    throw new InvalidOperationException(
                        "Shopping category buttons do not share a layout parent.");

                // The clone is built under an inactive object so it stays inactive until it is
                // configured and parented.
                staging = new GameObject("UnofficialPatch.ShoppingConstruction");
                staging.SetActive(false);
                GameObject clone = MenuVisuals.Clone(
                    Filter.furnitureToggle.gameObject, staging.transform,
                    "Cyvevia.Decorations");
                Decorations = clone.GetComponent<Toggle>();
                // A fresh event drops any listeners copied from the furniture toggle. The copy
                // then only triggers the filter refresh added below.
                Decorations.onValueChanged = new Toggle.ToggleEvent();
                Decorations.SetIsOnWithoutNotify(false);
                // Sharing the native toggle group makes Decorations mutually exclusive with the
                // four native categories.
                Decorations.group = native[0].group;
                MenuVisuals.Relabel(clone, "DECORATIONS");
                Decorations.onValueChanged.AddListener(new Action<bool>(_ =>
                    Filter.ToggleChanged(false)));

                clone.transform.SetParent(parent, false);
                // Places the clone directly after the seeds toggle.
                clone.transform.SetSiblingIndex(native[3].transform.GetSiblingIndex() + 1);
                LinkNavigation(native);
                clone.SetActive(true);
                // Registration sets canvas. Dispose uses a non-null canvas to tell that
                // unregistration is needed.
                CanvasBehaviourManager.RegisterRuntimeChildren(clone, ref canvas);
                LayoutRebuilder.MarkLayoutForRebuild(parent);
                UnityEngine.Object.Destroy(staging);
                staging = null;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Appends an ascending and a descending price entry to this component's sort list if
        /// either is missing. Example: four native pairs with no price entry become six, and the
        /// dropdown is rebuilt. If nothing is added, the component is left untouched and no restore
        /// entry is recorded.
        /// </summary>
        private void AddSort(InventoryItemFilteringUi filtering)
        {
            var original = filtering.sortingValues;
            List<ShopSortOption> options = ShopSortBuffer.Read(
                ShoppingMenu.SortData(original), original.Length).ToList();
            foreach (bool descending in new[] { false, true })
                if (!options.Any(p => p.Ordering == CustomPriceOrdering &&
                                       p.Descending == descending))
                    options.Add(new ShopSortOption(CustomPriceOrdering, descending));
            if (options.Count == original.Length) return;
            var replacement = new Il2CppStructArray<
                InventoryItemFilteringUi.SortingPair>(options.Count);
            ShopSortBuffer.Write(
                ShoppingMenu.SortData(replacement), options.ToArray());

            // The restore action records the native array and dropdown selection. It puts back
            // both and rebuilds the options, so a later dropdown index cannot point at a removed
            // price entry.
            int originalSelection = filtering.sortingDropdown.value;
            restore.Add(() =>
            {
                if (filtering == null) return;
                filtering.sortingValues = original;
                filtering.sortingDropdown.SetValueWithoutNotify(originalSelection);
                filtering.CreateOptions();
            });
            filtering.sortingValues = replacement;
            filtering.CreateOptions();
        }

        /// <summary>
        /// Chains the five toggles left to right with explicit navigation. Example: the first
        /// toggle keeps its own left target, and Decorations inherits whatever the seeds toggle
        /// pointed to on its right. Each toggle's previous navigation is saved for restoration.
        /// </summary>
        private void LinkNavigation(Toggle[] native)
        {
            Toggle[] controls = [.. native, Decorations];
            UnityEngine.UI.Selectable finalRight =
                native[native.Length - 1].navigation.selectOnRight;
            for (int i = 0; i < controls.Length; i++)
            {
                Toggle toggle = controls[i];
                Navigation original = toggle.navigation;
                restore.Add(() =>
                {
                    if (toggle != null) toggle.navigation = original;
                });
                Navigation updated = original;
                // Explicit mode is needed for selectOnLeft and selectOnRight to take effect.
                updated.mode = Navigation.Mode.Explicit;
                updated.selectOnLeft = i == 0 ? updated.selectOnLeft : controls[i - 1];
                updated.selectOnRight =
                    i == controls.Length - 1 ? finalRight : controls[i + 1];
                toggle.navigation = updated;
            }
        }

        public void Dispose() => Dispose(false);
        /// <summary>
        /// Runs at most once and queues its steps with CleanupRetries. When the owner is being
        /// destroyed, the native controls are not restored and the clone is not destroyed. Only the
        /// reset, unregistration and staging steps act then.
        /// </summary>
        internal void Dispose(bool ownerDestroying)
        {
            if (disposed) return;
            disposed = true;
            CleanupWork work = new();
            // Starts true when the clone was never registered, so the destruction step need not
            // wait for unregistration.
            bool unregistered = canvas == null;
            Toggle control = Decorations;
            work.Add("Shopping decoration reset", () =>
            {
                if (control != null) control.SetIsOnWithoutNotify(false);
            });
            if (!ownerDestroying)
                foreach (Action action in restore)
                    work.Add("Shopping layout restoration", action);
            restore.Clear();
            work.Add("Shopping decoration unregister", () =>
            {
                if (control != null && canvas != null)
                    CanvasBehaviourManager.UnregisterRuntimeChildren(
                        control.transform, canvas);
                unregistered = true;
            });
            work.Add("Shopping decoration destruction", () =>
            {
                // Blocks destroying a control that is still registered with the canvas manager.
                // The unregister step, queued earlier, sets the flag.
                if (!unregistered)
                    throw new InvalidOperationException(
                        "Shopping control remains registered.");
                if (!ownerDestroying && control != null)
                    UnityEngine.Object.Destroy(control.gameObject);
            });
            work.Add("Shopping staging destruction", () =>
            {
                if (staging != null) UnityEngine.Object.Destroy(staging);
            });
            CleanupRetries.Submit(work);
        }
    }

    [HarmonyPatch(typeof(ShopUINew), nameof(ShopUINew.Show))]
    private static class Open
    {
        private static void Postfix(ShopUINew __instance)
        {
            // Repeated Show calls on the same panel reuse its existing View.
            if (views.ContainsKey(__instance.GetInstanceID())) return;
            try { views.Add(__instance.GetInstanceID(), new View(__instance)); }
            catch (Exception e)
            {
                Plugin.ModLog.LogError($"Unable to extend shopping controls: {e}");
            }
        }
    }

    [HarmonyPatch(typeof(ShopUINew), nameof(ShopUINew.OnDestroy))]
    private static class Destroy
    {
        private static void Prefix(ShopUINew __instance)
        {
            if (views.Remove(__instance.GetInstanceID(), out var view))
                view.Dispose(true);
        }
    }

    [HarmonyPatch(typeof(ShopUIFiltering), nameof(ShopUIFiltering.ResetFiltering))]
    private static class Reset
    {
        private static void Prefix(ShopUIFiltering __instance)
        {
            // The Decorations toggle is cleared without notification when its filtering is reset
            // natively, so it cannot stay on after a reset.
            foreach (View view in views.Values)
                if (view.Filter == __instance)
                    view.Decorations.SetIsOnWithoutNotify(false);
        }
    }

    [HarmonyPatch(typeof(ShopUiVendorPanel), nameof(ShopUiVendorPanel.CreateEntry))]
    private static class FilterEntry
    {
        private static bool Prefix(
            ShopUiVendorPanel __instance, ItemStack stack)
        {
            // The first view whose filter matches and whose toggle is on decides. Its panel
            // creates only furniture stacks with the Decoration category flag, and null stacks or
            // types are skipped. Otherwise the native CreateEntry runs.
            foreach (View view in views.Values)
                if (view.Filter ==
                        __instance.shopUIFiltering &&
                    view.Decorations.isOn)
                    return stack != null && stack.Type != null &&
                           stack.Type.IsFurniture &&
                           (stack.Type.FurnitureCategory &
                                ShoppingCategory.Decoration) != 0;
            return true;
        }
    }

    private sealed class RefreshContext
    {
        internal bool Descending;
        internal readonly Dictionary<int, int> Prices = [];
        internal ShopUiVendorPanel Panel = null!;
    }

    [HarmonyPatch(typeof(ShopUiVendorPanel), nameof(ShopUiVendorPanel.Refresh))]
    private static class Refresh
    {
        private static void Prefix(
            ShopUiVendorPanel __instance, out RefreshContext? __state)
        {
            // The outer context is saved in __state and cleared, so a nested Refresh starts with
            // none. The finalizer puts it back even if Refresh throws.
            __state = active;
            active = null;
            try
            {
                InventoryItemFilteringUi filtering = __instance.itemFiltering;
                // The context is armed only for a vendor or player panel of a tracked view, with
                // an in-range selection that is a custom price entry.
                if (filtering == null ||
                    !views.Values.Any(v => v.Owner.vendorItems == __instance ||
                                           v.Owner.playerItems == __instance)) return;
                int selected = filtering.sortingDropdown.value;
                if (selected < 0 ||
                    selected >= filtering.sortingValues.Length) return;
                var sortBuffer = filtering.sortingValues;
                ShopSortOption option = ShopSortBuffer.ReadAt(
                    ShoppingMenu.SortData(sortBuffer), sortBuffer.Length, selected);
                if (option.Ordering != CustomPriceOrdering) return;
                active = new RefreshContext
                {
                    Panel = __instance, Descending = option.Descending
                };
            }
            catch (Exception error)
            {
                active = null;
                ModFaults.Report(
                    "Shopping sort preflight; native ordering retained", error);
            }
        }

        private static void Finalizer(RefreshContext? __state) => active = __state;
    }

    [HarmonyPatch(typeof(ShopItemDisplayUI), nameof(ShopItemDisplayUI.Initialize))]
    private static class CapturePrice
    {
        private static void Postfix(ShopItemDisplayUI __instance, int price)
        {
            // Keyed by the row's instance ID so SortRows can find each displayed row's price.
            if (active != null) active.Prices[__instance.GetInstanceID()] = price;
        }
    }

    [HarmonyPatch(
        typeof(ShopUiVendorPanel), nameof(ShopUiVendorPanel.RefreshNavigation))]
    private static class SortRows
    {
        /// <summary>
        /// Acts only for RefreshNavigation calls made while Refresh is running on this same panel
        /// with the custom ordering. Each row is recorded with its price, list index and hierarchy
        /// position before anything changes. A row without a captured price throws before any
        /// change, so nothing needs rolling back.
        /// </summary>
        private static void Prefix(ShopUiVendorPanel __instance)
        {
            RefreshContext? context = active;
            if (context == null || context.Panel != __instance) return;
            ItemListUI list = __instance.itemsList;
            (IItemDisplayUI Item, Transform Transform, int Price, int Native,
                int OriginalIndex)[]? snapshot = null;
            bool changed = false;
            try
            {
                snapshot = new (IItemDisplayUI, Transform, int, int, int)[list.DisplayedCount];
                for (int i = 0; i < snapshot.Length; i++)
                {
                    IItemDisplayUI item = list.GetItem(i);
                    ShopItemDisplayUI? display = item.TryCast<ShopItemDisplayUI>();
                    if (display == null || !context.Prices.TryGetValue(
                            display.GetInstanceID(), out int price))
                        throw new InvalidOperationException(
                            "Shopping row missing its displayed price; native ordering retained.");
                    snapshot[i] = (item, display.transform, price, i,
                        display.transform.GetSiblingIndex());
                }
                // Array.Sort is not stable, so each row's native position goes to the comparer
                // along with its price. Example: ascending prices 30, 10, 20 put the rows with
                // native indexes 1, 2, 0 into slots 0, 1, 2.
                var ordered = snapshot.ToArray();
                Array.Sort(ordered, (a, b) => ShopOrdering.Compare(
                    a.Price, a.Native, b.Price, b.Native, context.Descending));
                // Set before the first write, so the catch block rolls back only when the list or
                // hierarchy may already have changed.
                changed = true;
                for (int i = 0; i < ordered.Length; i++)
                {
                    list._itemDisplayInstances[i] = ordered[i].Item;
                    ordered[i].Transform.SetSiblingIndex(i);
                }
            }
            catch (Exception error)
            {
                // Rollback puts each row back at its native list index and sibling position. If
                // any step of that fails, the original error and the rollback errors are thrown
                // together. Otherwise sorting is disarmed for this refresh and the error is
                // reported.
                if (changed && snapshot != null)
                {
                    var failures = new List<Exception>();
                    foreach ((IItemDisplayUI Item, Transform Transform, int _, int Native,
                        int OriginalIndex) row in snapshot)
                    {
                        try
                        {
                            list._itemDisplayInstances[row.Native] = row.Item;
                        }
                        catch (Exception restoreItem)
                        {
                            failures.Add(restoreItem);
                        }
                        try
                        {
                            row.Transform.SetSiblingIndex(row.OriginalIndex);
                        }
                        catch (Exception restoreHierarchy)
                        {
                            failures.Add(restoreHierarchy);
                        }
                    }
                    if (failures.Count != 0)
                    {
                        failures.Insert(0, error);
                        throw new AggregateException(
                            "Shopping order rollback failed.", failures);
                    }
                }
                active = null;
                ModFaults.Report("Shopping price sorting; native navigation retained", error);
            }
        }
    }
}
