using System.Globalization;

namespace NivalisUnofficialPatch.Core;

internal enum OperatingPriority { Balanced, SaveMoney, MenuAvailability }
internal enum FundingPriority { Normal, High, Low }
internal enum SupplierPreference { Balanced, Cheapest, Nearby }

/// <summary>One venue's manager purchasing settings; amounts are LIM cents, a zero limit keeps the game's.</summary>
internal sealed class ManagerPolicy
{
    public OperatingPriority Priority { get; set; }
    public FundingPriority Funding { get; set; }
    public SupplierPreference Suppliers { get; set; }
    public int CashReserve { get; set; }
    public int SpendingLimit { get; set; }
    public bool EmergencyPurchases { get; set; }
    public Dictionary<string, int> Dishes { get; set; } = new(StringComparer.Ordinal);

    internal int DishPriority(string recipe) => Dishes.GetValueOrDefault(recipe, 1);
    internal void AdjustDishPriority(string recipe, int direction)
    {
        int value = Math.Clamp(DishPriority(recipe) + direction, 0, 2);
        if (value == 1) Dishes.Remove(recipe); else Dishes[recipe] = value;
    }
    internal void Preset(OperatingPriority priority)
    {
        Priority = priority;
        Suppliers = priority switch { OperatingPriority.SaveMoney => SupplierPreference.Cheapest, OperatingPriority.MenuAvailability => SupplierPreference.Nearby, _ => SupplierPreference.Balanced };
        EmergencyPurchases = priority == OperatingPriority.MenuAvailability;
    }
    internal ManagerPolicy Copy()
    {
        var copy = (ManagerPolicy)MemberwiseClone();
        copy.Dishes = new(Dishes, StringComparer.Ordinal);
        return copy;
    }
    internal void Validate()
    {
        if (!Enum.IsDefined(Priority) || !Enum.IsDefined(Funding) || !Enum.IsDefined(Suppliers)
            || CashReserve < 0 || SpendingLimit < 0 || Dishes is null || Dishes.Count > 1024
            || Dishes.Any(p => string.IsNullOrWhiteSpace(p.Key) || p.Key.Length > 256 || p.Value is < 0 or > 2))
            throw new InvalidDataException("Invalid manager policy.");
    }
}

internal sealed record FundingCandidate(string Venue, int Weight, long Spent);

/// <summary>Today's manager ingredient spending; Active counts open paid transactions.</summary>
internal sealed class ManagerBudgetAccount(ManagerSpendLedger ledger)
{
    internal ManagerSpendLedger Ledger { get; } = ledger;
    internal int Active { get; private set; }

    internal void BeginDay(int day)
    {
        if (Ledger.Day == day) return;
        Ledger.Day = day;
        Ledger.Spent.Clear();
    }
    internal void Begin()
    {
        if (Ledger.Faulted) throw new InvalidOperationException("Manager transaction accounting needs recovery.");
        Active++;
    }
    internal void Record(string venue, long cost)
    {
        long spent = checked(Ledger.Spent.GetValueOrDefault(venue) + cost);
        if (cost < 0 || spent > ManagerSpendLedger.MaxSpend || Ledger.Total + cost > ManagerSpendLedger.MaxSpend)
        { Ledger.Faulted = true; throw new InvalidOperationException("Manager spending exceeds the ledger limit."); }
        Ledger.Spent[venue] = spent;
    }
    internal void End() => Active--;
}

internal static class ManagerMoney
{
    internal static string Format(int cents) => (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);
    internal static bool TryParse(string text, out int cents)
    {
        cents = 0;
        if (!decimal.TryParse(text?.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount)
            || decimal.Round(amount, 2) != amount || amount > int.MaxValue / 100m) return false;
        cents = (int)(amount * 100);
        return true;
    }
}
