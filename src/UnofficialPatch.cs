using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using Nivalis;
using UnityEngine;
using BepInEx.Core.Logging.Interpolation;
using Nivalis.CraftingSystem;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using UnityEngine.UI;
using TMPro;
using NivalisUnofficialPatch.Core;
using Object = UnityEngine.Object;

namespace NivalisUnofficialPatch;

internal sealed class ManagerSupplySnapshot
{
    internal readonly Dictionary<IntPtr, int> Sales;
    internal readonly ManagerRestocking.SalesHistory History;
    internal readonly Dictionary<string, ItemType> Items = new();
    internal readonly Dictionary<string, long> Stored = new(), Pending = new(), Available = new();
    internal readonly MenuDemandSnapshot Demand;
    /// <summary>
    /// The menu is read from the venue when none is passed. Item maps are keyed by item Guid.
    /// </summary>
    internal ManagerSupplySnapshot(VenueAreaGhost venue, ManagerPolicy policy,
                                   IReadOnlyList<IRecipe> menu = null)
    {
    History = ManagerRestocking.ReadHistory(venue);
    Sales = History.Sales;
        var dishes = new List<MenuDish>();
        var targets = new Dictionary<string, long>();
        foreach (IRecipe recipe in menu ?? ManagerPlanning.Menu(venue))
        {
            // More than 64 inputs throws and aborts the snapshot.
            if (recipe.Inputs.Length > 64)
                throw new InvalidOperationException("Recipe ingredient limit reached.");
            var inputs = new List<MenuInput>();
            foreach (var input in recipe.Inputs)
            {
                // Inputs with no item or a non-positive amount are ignored. A dish left with no
                // inputs is not planned at all.
                if (input.DefaultItem == null || input.Amount <= 0) continue;
                ItemType item = input.DefaultItem;
                Items[item.Guid] = item;
                inputs.Add(new MenuInput(item.Guid, input.Amount));
                // An item shared by several dishes takes the largest of their targets, not the
                // sum.
                targets[item.Guid] = Math.Max(targets.GetValueOrDefault(item.Guid),
                    Math.Max(0, venue.GetSupplyTarget(recipe.Output.type)));
            }
            if (inputs.Count > 0)
            {
                double target = Math.Max(0, venue.GetSupplyTarget(recipe.Output.type));
                // Runs needed so the heaviest ingredient meets the dish's supply target; inputs of
                // the same item are summed first. Example: target 10 with inputs A×2, A×1, B×2
                // gives A=3, B=2, so ceil(10/3) = 4 cycles.
                int cycles = (int)Math.Ceiling(target /
                    inputs.GroupBy(input => input.Item).Max(
                        group => group.Sum(input => input.Units)));
                dishes.Add(new MenuDish(ManagerPlanning.RecipeId(recipe),
                    recipe.Output.type.Name, inputs.ToArray(), cycles,
                    policy.DishPriority(ManagerPlanning.RecipeId(recipe))));
            }
        }
        var ownership = new SupplyOwnership();
        var incomingOwners = new Dictionary<IntPtr, IntPtr>();
        Dictionary<IntPtr, long> incoming = ManagerRestocking.Incoming(venue, ownership, incomingOwners);
        var physical = new HashSet<IntPtr>();
        // Storage is walked only when something is incoming, because the walk exists just to
        // settle that overlap.
        if (incoming.Count > 0)
        {
            static void Record(ItemContainer container, HashSet<IntPtr> found)
            {
                if (container == null) return; var chains = new HashSet<IntPtr>();
                for (var stack = container._items.First; stack != null; stack = stack.Next)
                {
                    // A repeated node pointer means the linked chain loops back on itself. The
                    // 65536 cap bounds the walk either way.
                    if (chains.Count >= 65536 || !chains.Add(stack.Pointer))
                        throw new InvalidOperationException("Invalid ingredient storage chain.");
                    Il2CppSystem.Collections.Generic.List<ItemInstanceData> instances = stack.Value._instanceData;
                    for (int i = 0; i < instances.Count; i++)
                    {
                        if (found.Count >= 262144)
                            throw new InvalidOperationException("Ingredient storage identity limit reached.");
                        // One instance found in both inventories, or twice in one, aborts the
                        // whole snapshot rather than being counted twice.
                        if (!found.Add(instances[i].Pointer))
                            throw new InvalidOperationException("Ingredient instance has duplicate physical owners.");
                    }
                }
            }
            Record(venue.JointInventory.NormalInventory, physical);
            Record(venue.JointInventory.RefridgeratedInventory, physical);
            foreach (IntPtr instance in physical) ownership.Stored(instance);
            // An incoming instance already sitting in storage is taken off its owner's incoming
            // count, so it is not counted as both stored and pending.
            foreach (KeyValuePair<IntPtr, IntPtr> owner in incomingOwners)
                if (physical.Contains(owner.Key)) incoming[owner.Value]--;
        }
        foreach (var item in Items)
        {
            // Negative counts are clamped to zero.
            long stored = Math.Max(0, venue.JointInventory.GetItemCount(item.Value));
            Stored[item.Key] = stored;
            Pending[item.Key] = incoming.GetValueOrDefault(item.Value.Pointer);
            // Overflow throws instead of wrapping.
            Available[item.Key] = checked(stored + Pending[item.Key]);
        }
        Demand = new MenuDemandSnapshot(dishes, Stored, Available, targets);
    }
}

internal static class MenuVisuals
{
    internal static GameObject Clone(GameObject source, Transform parent, string name)
    {
        if (!CleanupRetries.CanCreate)
            throw new InvalidOperationException("Native cleanup remains unresolved; restart before opening more modified menus.");
        // The clone starts inactive and is destroyed if setup throws, so a half-built copy never
        // stays in the scene.
        GameObject clone = Object.Instantiate(source, parent, false);
        try
        {
            clone.SetActive(false);
            clone.name = name;
            Restore(source.transform, clone.transform, source.GetComponentInParent<CanvasBehaviourManager>());
            return clone;
        }
        catch
        {
            Object.Destroy(clone);
            throw;
        }
    }

    private static void Restore(Transform source, Transform target, CanvasBehaviourManager manager)
    {
        var sourceBehaviours = source.GetComponents<Behaviour>();
        var targetBehaviours = target.GetComponents<Behaviour>();
        for (int i = 0; i < sourceBehaviours.Length; i++)
        {
            // This only turns on behaviours that are off in the source but registered with the
            // canvas manager. It never turns anything off. It relies on the clone having the same
            // component and child order as the source.
            if (manager != null && !sourceBehaviours[i].enabled && manager.canvasBehaviours.Contains(sourceBehaviours[i]))
                targetBehaviours[i].enabled = true;
        }
        CopyRect(source, target);
        for (int i = 0; i < source.childCount; i++)
            Restore(source.GetChild(i), target.GetChild(i), manager);
    }

    internal static void CopyRect(Transform source, Transform target)
    {
        var from = source.GetComponent<RectTransform>();
        var to = target.GetComponent<RectTransform>();
        if (from == null || to == null) return;
        to.localScale = from.localScale;
        to.localRotation = from.localRotation;
        to.anchorMin = from.anchorMin;
        to.anchorMax = from.anchorMax;
        to.pivot = from.pivot;
        to.sizeDelta = from.sizeDelta;
        to.anchoredPosition3D = from.anchoredPosition3D;
    }

    internal static Action<string> LabelWriter(GameObject root)
    {
        var labels = root.GetComponentsInChildren<TextMeshProUGUI>(true);
        foreach (TextMeshProUGUI label in labels)
        {
            // On each label object only the TextMeshProUGUI component stays enabled, so the text
            // set here is what shows.
            foreach (MonoBehaviour behaviour in label.GetComponents<MonoBehaviour>())
                if (behaviour.GetIl2CppType().Name != "TextMeshProUGUI") behaviour.enabled = false;
            label.enableAutoSizing = true;
            label.fontSizeMin = 14f;
            // Auto-sizing may grow text to 22 or the label's current size, whichever is larger.
            label.fontSizeMax = Math.Max(22f, label.fontSize);
            label.raycastTarget = false;
        }
        string last = null;
        return text =>
        {
            // Identical text is skipped. Labels destroyed since the writer was made are passed
            // over.
            if (text == last) return;
            foreach (TextMeshProUGUI label in labels)
                if (label != null) label.text = text;
            last = text;
        };
    }

    internal static void Relabel(GameObject root, string text)
    {
        foreach (TextMeshProUGUI label in root.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            foreach (MonoBehaviour behaviour in label.GetComponents<MonoBehaviour>())
                if (behaviour.GetIl2CppType().Name != "TextMeshProUGUI") behaviour.enabled = false;
            label.text = text;
            label.enableAutoSizing = true;
            label.fontSizeMin = 14f;
            label.fontSizeMax = Math.Max(22f, label.fontSize);
            label.raycastTarget = false;
        }
    }

    internal static RectTransform Rect(Transform parent, string name)
    {
        var rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.gameObject.layer = parent.gameObject.layer;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        return rect;
    }

    internal static TextMeshProUGUI Text(Transform parent, TextMeshProUGUI source, string text, float size = 18)
    {
        var label = Rect(parent, "Label").gameObject.AddComponent<TextMeshProUGUI>();
        label.font = source.font;
        label.fontSharedMaterial = source.fontSharedMaterial;
        label.spriteAsset = source.spriteAsset;
        label.fontSize = size;
        label.color = source.color;
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.enableWordWrapping = true;
        label.richText = false;
        label.raycastTarget = false;
        label.text = text;
        return label;
    }
}

internal static class ModFaults
{
    private static readonly Dictionary<string, Failure> failures = new();

    internal static void Report(string feature, Exception error)
    {
        long now = Stopwatch.GetTimestamp();
        // The first failure of a feature is written at once. Later ones are only counted.
        if (!failures.TryGetValue(feature, out var failure))
        {
            failures.Add(feature, new Failure { Last = now, First = error });
            Write(feature, error, 0);
            return;
        }
        // The count saturates instead of overflowing.
        if (failure.Repeats < int.MaxValue) failure.Repeats++;
        // A feature is written at most once per 60 seconds, with the count since its last write
        // and the latest error.
        if ((double)(now - failure.Last) / Stopwatch.Frequency < 60d) return;
        int repeats = failure.Repeats;
        failure.Last = now;
        failure.Repeats = 0;
        Write(feature, error, repeats);
    }

    /// <summary>
    /// Returns false when the action threw. The error goes through the same rate limit.
    /// </summary>
    internal static bool Cleanup(string feature, Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception error)
        {
            Report(feature, error);
            return false;
        }
    }

    /// <summary>
    /// Writes counts still unreported when shutting down. Logging errors are swallowed so one bad
    /// write cannot stop the rest.
    /// </summary>
    internal static void Flush()
    {
        foreach (KeyValuePair<string, Failure> failure in failures)
        {
            if (failure.Value.Repeats <= 0) continue;
            int repeats = failure.Value.Repeats;
            failure.Value.Repeats = 0;
            try
            {
                Plugin.ModLog.LogError($"{failure.Key}: {repeats} further failures before shutdown; see the first error for details.");
            }
            catch
            {
            }
        }
    }

    private static void Write(string feature, Exception error, int repeats)
    {
        try
        {
            Plugin.ModLog.LogError(repeats == 0
                ? $"{feature} failed: {error}"
                : $"{feature}: {repeats} further failures in the last reporting interval. Latest: {error}");
        }
        catch
        {
        }
    }

    private sealed class Failure
    {
        internal long Last;
        internal int Repeats;
        internal Exception First;
    }
}
