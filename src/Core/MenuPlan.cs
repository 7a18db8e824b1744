namespace NivalisUnofficialPatch.Core;

// Whole-menu planning snapshot and result; items and dishes are keyed by saved ids, Vendor indexes the caller's supplier list.
internal sealed record MenuInput(string Item, int Units);
internal sealed record MenuDish(string Id, string Name, MenuInput[] Inputs, int Target, int Priority);
internal sealed record MenuOffer(string Item, int Vendor, int Price, int Stock, int Hops);
internal sealed record PlannedPurchase(string Item, int Vendor, int Units, int Price);
internal sealed record DishPlan(string Id, string Name, int Planned, int Target, string Reason);
internal sealed record MenuPlan(PlannedPurchase[] Purchases, DishPlan[] Dishes, long Cost, bool Emergency, bool Bounded);
internal sealed record MenuDemandSnapshot(List<MenuDish> Dishes, Dictionary<string, long> Stored,
    Dictionary<string, long> Available, Dictionary<string, long> Targets);

/// <summary>Counts each ingredient instance once: in transit until it is found in storage.</summary>
internal sealed class SupplyOwnership
{
    readonly HashSet<nint> incoming = new(), stored = new();
    internal bool Incoming(nint instance) => !stored.Contains(instance) && incoming.Add(instance);
    internal void Stored(nint instance) => stored.Add(instance);
}

internal static class SupplierSelection
{
    /// <summary>District connections from an origin location, breadth first: location pointer to hop count.</summary>
    internal static Dictionary<nint, int> DistrictHops(nint origin, Func<nint, IEnumerable<nint>> connections)
    {
        var hops = new Dictionary<nint, int> { [origin] = 0 };
        var queue = new Queue<nint>();
        queue.Enqueue(origin);
        while (queue.Count > 0)
        {
            var location = queue.Dequeue();
            foreach (var next in connections(location))
            {
                if (next == 0 || hops.ContainsKey(next)) continue;
                if (hops.Count >= 1024) throw new InvalidOperationException("District connection limit reached.");
                hops[next] = hops[location] + 1;
                queue.Enqueue(next);
            }
        }
        return hops;
    }
}

internal readonly record struct ServiceHours(double Start, double End)
{
    internal bool Contains(double hour) => Start <= End ? hour >= Start && hour < End : hour >= Start || hour < End;
}

/// <summary>How strongly a restock should favour near suppliers now (0..1).</summary>
internal readonly record struct DemandSignal(double Urgency, bool Rush, bool Spike);

internal static class ManagerDemand
{
    internal const long Window = 7200;

    /// <summary>Sales of the last two game hours count as recent, those of the two before as earlier.</summary>
    internal static void CountSale(long now, long time, int count, ref long recent, ref long earlier)
    {
        if (count <= 0 || time > now) return;
        if (time > now - Window) recent += count;
        else if (time > now - 2 * Window) earlier += count;
    }

    /// <summary>Meal rushes (lunch, dinner) during service hours and a rise of recent over earlier sales raise urgency.</summary>
    internal static DemandSignal Evaluate(double hour, bool isOpen, ServiceHours[] hours, long recent, long earlier, bool available)
    {
        bool serving = isOpen || hours.Any(h => h.Contains(hour));
        double rush = serving ? Math.Max(Peak(12.5), Peak(19.5)) : 0;
        double spike = available && recent > earlier ? Math.Min(1.0, (recent - earlier) / (double)Math.Max(4, earlier)) : 0;
        return new(Math.Max(rush, spike), rush > 0, spike > 0);
        double Peak(double meal) => Math.Max(0, 1 - Math.Abs(hour - meal) / 1.5);
    }
}
