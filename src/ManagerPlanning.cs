using Il2CppInterop.Runtime.Runtime;
using Nivalis.CraftingSystem;
using Nivalis.Economy;
using Nivalis.GhostSystem.CustomerLoop;

namespace NivalisUnofficialPatch;

internal readonly record struct SupplierEntry(IntPtr Vendor);

/// <summary>Reads a venue's cookable menu and the game's supplier lists for planning.</summary>
internal static class ManagerPlanning
{
    internal static List<IRecipe> Menu(VenueAreaGhost venue)
    {
        var result = new List<IRecipe>();
        var seen = new HashSet<string>();
        var recipes = venue._cookableRecipes;
        for (int i = 0; recipes != null && i < recipes.Count; i++)
        {
            var recipe = recipes[i];
            if (recipe == null || recipe.Output.type == null || !seen.Add(RecipeId(recipe))) continue;
            if (result.Count >= 64) throw new InvalidOperationException("Menu recipe limit reached.");
            result.Add(recipe);
        }
        return result;
    }

    internal static string RecipeId(IRecipe recipe) => recipe.Output.type.Guid;

    internal static IEnumerable<SupplierEntry> ReadSuppliers(IntPtr list)
    {
        var vendors = Il2CppObjectPool.Get<Il2CppSystem.Collections.Generic.List<Vendor>>(list);
        if (vendors == null) yield break;
        if (vendors.Count > 4096) throw new InvalidOperationException("Supplier list limit reached.");
        for (int i = 0; i < vendors.Count; i++)
            if (vendors[i] != null) yield return new SupplierEntry(vendors[i].Pointer);
    }
}
