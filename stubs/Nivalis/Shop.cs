// Stand-in for the game's shop window (Nivalis.UI: ShopUINew, ShopUIFiltering, InventoryItemFilteringUi with its
// sort list, ShopUiVendorPanel, ItemListUI, ShopItemDisplayUI, IItemDisplayUI) and the item fields it reads
// (Nivalis.InventorySystem: ItemStack.Type, ItemType furniture category, ShoppingCategory) used by ShoppingMenu.
// A vendor panel lists its vendor's stock that the category toggles let through, in the selected native order,
// one row per stack with the vendor's unit price (LIM cents).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis.Economy;
using Nivalis.InventorySystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using IL = Il2CppSystem.Collections.Generic;

namespace Nivalis.InventorySystem
{
    [Flags] public enum ShoppingCategory { None = 0, Seating = 1, Table = 2, Decoration = 4, Lighting = 8, Kitchen = 16 }

    public partial class ItemType
    {
        public bool IsFurniture;
        public ShoppingCategory FurnitureCategory;
    }

    public partial class ItemStack
    {
        public ItemType Type => _instanceData.Count > 0 ? _instanceData[0].Type : null;
    }
}

namespace Nivalis.UI
{
    public partial class ShopUINew : Nivalis.UIWindow
    {
        public ShopUIFiltering filtering;
        public InventoryItemFilteringUi sorting;
        public ShopUiVendorPanel vendorItems, playerItems;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show() { gameObject.SetActive(true); IsVisible = true; vendorItems.Refresh(); playerItems.Refresh(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { }
    }

    /// <summary>The category toggles; with none on, everything is shown.</summary>
    public partial class ShopUIFiltering : MonoBehaviour
    {
        public Toggle othersToggle, ingredientsToggle, furnitureToggle, seedsToggle;

        public bool Accepts(ItemStack stack)
        {
            var type = stack.Type;
            if (!othersToggle.isOn && !ingredientsToggle.isOn && !furnitureToggle.isOn && !seedsToggle.isOn) return true;
            return othersToggle.isOn && !type.IsIngredient && !type.IsFurniture && !type.IsSeed || ingredientsToggle.isOn && type.IsIngredient
                || furnitureToggle.isOn && type.IsFurniture || seedsToggle.isOn && type.IsSeed;
        }

        /// <summary>A filter changed: the panels using this filtering refresh.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleChanged(bool value)
        {
            foreach (var panel in FindObjectsOfType<ShopUiVendorPanel>(true)) if (panel.shopUIFiltering == this) panel.Refresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetFiltering()
        {
            foreach (var toggle in new[] { othersToggle, ingredientsToggle, furnitureToggle, seedsToggle }) toggle.SetIsOnWithoutNotify(false);
            ToggleChanged(false);
        }
    }

    public partial class InventoryItemFilteringUi : MonoBehaviour
    {
        public enum SortingType { Name, Amount, Freshness }

        [StructLayout(LayoutKind.Sequential)]
        public partial struct SortingPair
        {
            public SortingType sorting;
            public bool descending;
            public SortingPair(SortingType sorting, bool descending) { this.sorting = sorting; this.descending = descending; }
        }

        public Il2CppStructArray<SortingPair> sortingValues = new(0);
        public TMP_Dropdown sortingDropdown;

        /// <summary>One dropdown option per sort entry; the selection stays where it was.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateOptions()
        {
            int selected = sortingDropdown.value;
            sortingDropdown.ClearOptions();
            sortingDropdown.AddOptions(sortingValues.Select(p => p.sorting + (p.descending ? " ↓" : " ↑")).ToList());
            sortingDropdown.SetValueWithoutNotify(selected);
        }
    }

    /// <summary>A row of an item list (an Il2Cpp interface: TryCast gives the row).</summary>
    public partial interface IItemDisplayUI
    {
        T TryCast<T>() where T : Il2CppObjectBase;
    }

    public partial class ShopItemDisplayUI : MonoBehaviour, IItemDisplayUI
    {
        public Button button;
        public ItemStack DisplayedStack;
        public int DisplayedPrice;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(ItemStack stack, int price) { DisplayedStack = stack; DisplayedPrice = price; }
    }

    public partial class ItemListUI : MonoBehaviour
    {
        public ShopItemDisplayUI template;
        public Transform content;
        public IL.List<IItemDisplayUI> _itemDisplayInstances = new();
        public int DisplayedCount => _itemDisplayInstances.Count;
        public IItemDisplayUI GetItem(int index) => _itemDisplayInstances[index];
        public void Clear()
        {
            foreach (var item in _itemDisplayInstances) if (item is Component row && row != null) UnityEngine.Object.DestroyImmediate(row.gameObject);
            _itemDisplayInstances.Clear();
        }
    }

    public partial class ShopUiVendorPanel : MonoBehaviour
    {
        public InventoryItemFilteringUi itemFiltering;
        public ShopUIFiltering shopUIFiltering;
        public ItemListUI itemsList;
        public Vendor vendor;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            itemsList.Clear();
            var stacks = new List<ItemStack>();
            if (vendor != null)
                for (var node = vendor.Container._items.First; node != null; node = node.Next)
                    if (shopUIFiltering == null || shopUIFiltering.Accepts(node.Value)) stacks.Add(node.Value);
            int selected = itemFiltering != null ? itemFiltering.sortingDropdown.value : -1;
            if (selected >= 0 && selected < itemFiltering.sortingValues.Length)
            {
                var pair = itemFiltering.sortingValues[selected];
                Func<ItemStack, IComparable> key = pair.sorting switch
                {
                    InventoryItemFilteringUi.SortingType.Name => s => s.Type.Name,
                    InventoryItemFilteringUi.SortingType.Amount => s => s._instanceData.Count,
                    InventoryItemFilteringUi.SortingType.Freshness => s => s._instanceData[0].Freshness,
                    _ => null,
                };
                if (key != null) stacks = (pair.descending ? stacks.OrderByDescending(key) : stacks.OrderBy(key)).ToList();
            }
            foreach (var stack in stacks) CreateEntry(stack);
            RefreshNavigation();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateEntry(ItemStack stack)
        {
            var row = UnityEngine.Object.Instantiate(itemsList.template, itemsList.content);
            row.gameObject.SetActive(true);
            row.Initialize(stack, vendor.GetItemBuyCost(stack.Type, FoodFreshness.Full));
            itemsList._itemDisplayInstances.Add(row);
        }

        /// <summary>Links the rows' buttons up and down in list order.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshNavigation()
        {
            var buttons = itemsList._itemDisplayInstances.ToArray().Select(i => i.TryCast<ShopItemDisplayUI>()?.button).ToArray();
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] == null) continue;
                var navigation = buttons[i].navigation;
                navigation.mode = Navigation.Mode.Explicit;
                navigation.selectOnUp = i > 0 ? buttons[i - 1] : null;
                navigation.selectOnDown = i + 1 < buttons.Length ? buttons[i + 1] : null;
                buttons[i].navigation = navigation;
            }
        }
    }
}
