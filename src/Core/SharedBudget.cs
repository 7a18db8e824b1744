/*
 * Keeps shared-budget settings and a per-manager spending ledger, and splits a pool of funds
 * across venues by priority weight. Allocate raises a common level so that each venue's spent
 * amount plus its new share approaches level times weight. It then hands out any remainder one
 * unit at a time to the venue furthest below its weighted share.
 */
namespace NivalisUnofficialPatch.Core;

internal sealed class SharedBudgetPolicy
{
    public bool Enabled { get; set; }
    public int CashReserve { get; set; }
    public int DailyLimit { get; set; }
    internal SharedBudgetPolicy Copy() => new() { Enabled = Enabled, CashReserve = CashReserve, DailyLimit = DailyLimit };
    internal void Validate()
    {
        if (CashReserve < 0 || DailyLimit < 0) throw new InvalidDataException("Shared amounts must be nonnegative LimCents.");
    }
}

internal sealed class ManagerSpendLedger
{
    internal const long MaxSpend = 1_125_899_906_842_624;
    public int Day { get; set; } = int.MinValue;
    public Dictionary<string, long> Spent { get; set; } = [];
    public bool Faulted { get; set; }
    /// <summary>
    /// The checked sum throws OverflowException instead of wrapping.
    /// </summary>
    internal long Total => Spent.Values.Aggregate(0L, (total, value) => checked(total + value));
    internal void Validate()
    {
        if (Spent == null || Spent.Count > 512 || Spent.Any(p => string.IsNullOrWhiteSpace(p.Key)
            || p.Key.Length > 256 || p.Value < 0 || p.Value > MaxSpend) || Total > MaxSpend)
            throw new InvalidDataException("Invalid manager spending ledger.");
    }
}

internal static class WeightedBudgetAllocator
{
    internal static int Weight(FundingPriority priority) => priority == FundingPriority.Low ? 1
        : priority == FundingPriority.High ? 4 : 2;

    internal static Dictionary<string, int> Allocate(IReadOnlyList<FundingCandidate> roster, int funds)
    {
        if (roster.Count > 512 || roster.Any(p => string.IsNullOrWhiteSpace(p.Venue)
            || p.Weight is < 1 or > 4 || p.Spent < 0 || p.Spent > ManagerSpendLedger.MaxSpend)
            || roster.Select(p => p.Venue).Distinct().Count() != roster.Count)
            throw new ArgumentException("Invalid shared funding roster.");
        // Ordinal sorting by venue makes the result and tie-breaking independent of the roster's
        // order.
        var ordered = roster.OrderBy(p => p.Venue, StringComparer.Ordinal).ToArray();
        var result = ordered.ToDictionary(p => p.Venue, _ => 0);
        if (funds <= 0 || ordered.Length == 0) return result;
        // The binary search keeps Total(low) within funds and Total(high) above it; high starts
        // past any level one venue could reach with all funds.
        long low = 0, high = ordered.Max(p => (p.Spent + funds) / p.Weight) + 1;
        while (low + 1 < high)
        {
            var level = low + (high - low) / 2;
            if (Total(level) <= funds) low = level; else high = level;
        }
        long assigned = 0;
        foreach (var candidate in ordered)
        {
            // Example: venues A with weight 1 and B with weight 2, nothing spent and funds 5. The
            // level is 1, since Total is 3 at level 1 and 6 at level 2, so A gets 1 and B gets 2,
            // leaving 2.
            var quantity = (int)Math.Max(0, low * candidate.Weight - candidate.Spent);
            result[candidate.Venue] = quantity;
            assigned += quantity;
        }
        for (var left = funds - assigned; left > 0; left--)
        {
            var target = 0;
            for (var i = 1; i < ordered.Length; i++)
            {
                // Compares (spent + given + 1) / weight by cross-multiplying, and a tie keeps the
                // earlier venue. In the example B gets the next unit (3 < 4), then A wins a 4-to-4
                // tie, ending with A 2 and B 3.
                var candidateLevel = (ordered[i].Spent + result[ordered[i].Venue] + 1L) * ordered[target].Weight;
                var targetLevel = (ordered[target].Spent + result[ordered[target].Venue] + 1L) * ordered[i].Weight;
                if (candidateLevel < targetLevel) target = i;
            }
            result[ordered[target].Venue]++;
        }
        return result;
        long Total(long level)
        {
            long total = 0;
            foreach (var candidate in ordered)
            {
                total += Math.Max(0, level * candidate.Weight - candidate.Spent);
                // Returns as soon as funds are exceeded, which is all the search needs to know.
                if (total > funds) return total;
            }
            return total;
        }
    }
}
