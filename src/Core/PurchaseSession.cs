/*
 * Caps ingredient purchases by a whole-number budget and runs withdraw-then-pay trades that are
 * rolled back on failure. It also holds small rules for sale recency, render state and restock
 * amounts. A PurchaseSession is quoted before a purchase and charged by Record afterward, so its
 * budget only falls.
 */
namespace NivalisUnofficialPatch.Core;

internal sealed class PurchaseSession
{
    internal PurchaseSession(float allowance)
    { RemainingBudget = float.IsFinite(allowance) ? (long)Math.Clamp(Math.Floor((double)allowance), 0d, int.MaxValue) : 0; }
    internal PurchaseSession(long allowance) { RemainingBudget = Math.Clamp(allowance, 0L, int.MaxValue); }
    internal long RemainingBudget { get; private set; }
    internal bool Faulted { get; set; }
    internal int Purchased { get; private set; }

    internal void Limit(long allowance) => RemainingBudget = Math.Min(RemainingBudget, Math.Max(0L, allowance));
    /// <summary>
    /// Example: budget 100, wallet 70 and price 20 give 70/20 = 3; the minimum with nativeAmount 5
    /// and stock 10 is then 3. A price of 0 removes the money cap, leaving stock and nativeAmount.
    /// A faulted session or a negative price quotes 0.
    /// </summary>
    internal int Quote(int nativeAmount, int stock, int price, int wallet) =>
        Faulted || price < 0 ? 0 :
        (int)Math.Max(0L, Math.Min(stock, Math.Min(price == 0 ? int.MaxValue
            : Math.Min(RemainingBudget, (long)Math.Max(0, wallet)) / price, nativeAmount)));
    internal void Record(int quantity, int unitPrice)
    {
        var cost = (long)quantity * unitPrice;
        // The budget check runs before the budget is charged.
        if (quantity < 0 || unitPrice < 0 || cost > RemainingBudget) throw new InvalidOperationException("Purchase exceeded its recipe allowance.");
        RemainingBudget -= cost;
        Purchased = checked(Purchased + quantity);
    }
}

internal interface IIngredientTrade
{
    int Withdraw(int quantity);
    bool Purchase(int totalPrice);
    void ReturnUncommitted();
}

internal static class IngredientTrade
{
    internal static bool Execute(IIngredientTrade trade, int quantity, int unitPrice)
    {
        // Bad input is rejected before the trade is touched, and the checked product throws
        // OverflowException before Withdraw is called.
        if (quantity <= 0 || unitPrice < 0) return false;
        var cost = checked(quantity * unitPrice);
        bool paid;
        // A short withdrawal skips Purchase, and any unpaid result leads to ReturnUncommitted.
        try { paid = trade.Withdraw(quantity) == quantity && trade.Purchase(cost); }
        catch (Exception exception)
        {
            // After rollback the original exception is rethrown; if rollback also throws, both are
            // wrapped together.
            try { trade.ReturnUncommitted(); }
            catch (Exception rollback) { throw new AggregateException("Purchase and rollback both failed.", exception, rollback); }
            throw;
        }
        if (!paid) trade.ReturnUncommitted();
        return paid;
    }
}

internal static class RecentSales
{
    internal static bool IsCurrent(long now, long time, int count, int amount) =>
        count > 0 && amount >= 0 && time <= now && time > now - 14400;
    internal static int Add(int existing, int count) =>
        (int)Math.Min((long)int.MaxValue, (long)Math.Max(0, existing) + Math.Max(0, count));
}

internal static class RenderPolicy
{
    internal static bool FullyOpen(ReadOnlySpan<float> weights)
    {
        // Needs exactly 12 weights, with the last at least 99.9 and entries 1 to 10 within 0.1 of
        // zero; entry 0 is not checked.
        if (weights.Length != 12 || !float.IsFinite(weights[11]) || weights[11] < 99.9f) return false;
        for (var i = 1; i < 11; i++) if (!float.IsFinite(weights[i]) || Math.Abs(weights[i]) > 0.1f) return false;
        return true;
    }
    internal static int BlurTier(float distance, int previous) =>
        !float.IsFinite(distance) ? 0 : previous == 2 && distance >= 16 ? 2 : distance >= 20 ? 2 : previous >= 1 && distance >= 6 ? 1 : distance >= 8 ? 1 : 0;
    internal static bool NoRain(float screen, float rain, float shower, float splash, bool inShower) =>
        !inShower && screen == 0 && rain == 0 && shower == 0 && splash <= 0 && float.IsFinite(splash);
}

internal static class RestockQuantity
{
    internal static int Target(int unitsPerBatch, int recentMeals, int shoppingDemand) =>
        (int)Math.Min((long)int.MaxValue, Math.Max((long)Math.Max(0, unitsPerBatch) * Math.Max(5, recentMeals), Math.Max(0, shoppingDemand)));
    internal static int Missing(int target, int stored, long incoming, int basket) =>
        (int)Math.Max(0L, (long)Math.Max(0, target) - Math.Max(0, stored) - Math.Max(0L, incoming) - Math.Max(0, basket));
}
