/*
 * Tracks, per thread, a stack of scopes around VenueAreaGhost.BuyIngredients: the Harmony prefix
 * opens one and the finalizer closes it.
 */
using System;
using HarmonyLib;

namespace NivalisUnofficialPatch;

internal static class PurchasingOperation
{
    [ThreadStatic] internal static Scope Current;
    internal static bool Active => Current != null;

    internal sealed class Scope : IDisposable
    {
        internal readonly bool Purchasing;
        private readonly Scope parent;
        private bool closed;

        internal Scope()
        {
            parent = Current;
            // Inner scopes reuse the outer flag, so Evaluate runs only for the outermost scope.
            Purchasing = parent?.Purchasing ?? ManagerPurchasingCompatibility.Evaluate();
            Current = this;
        }

        public void Dispose()
        {
            // Repeat Dispose calls do nothing, so Current is restored only once.
            if (closed) return;
            closed = true;
            Current = parent;
        }
    }

    [HarmonyPatch(typeof(Nivalis.GhostSystem.CustomerLoop.VenueAreaGhost), nameof(Nivalis.GhostSystem.CustomerLoop.VenueAreaGhost.BuyIngredients))]
    private static class Restock
    {
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(out Scope __state) => __state = new();

        [HarmonyPriority(Priority.Last)]
        private static void Finalizer(Scope __state) => __state?.Dispose();
    }
}
