/*
 * Holds a garden's supply-buying settings and turns them into a spending budget. Validate throws
 * InvalidDataException for negative amounts, a district count outside -1 to 64 or an undefined
 * supplier value. Budget caps what may still be spent after keeping the cash reserve and
 * subtracting committed money.
 */
using NivalisUnofficialPatch.Core;

namespace NivalisUnofficialPatch.Hauling
{
    internal sealed class GardeningPolicy
    {
        public bool BuySupplies { get; set; } = true;
        public bool AutomaticClimate { get; set; }
        public int SpendingLimit { get; set; }
        public int CashReserve { get; set; }
        public int MaximumDistricts { get; set; } = -1;
        public SupplierPreference Suppliers { get; set; }

        internal GardeningPolicy Copy()
        {
            // Every property is a value type, so this shallow copy is independent of the original.
            return (GardeningPolicy)MemberwiseClone();
        }

        internal void Validate()
        {
            if (SpendingLimit < 0 || CashReserve < 0
                || MaximumDistricts < -1 || MaximumDistricts > 64
                || !Enum.IsDefined(typeof(SupplierPreference), Suppliers))
            {
                throw new InvalidDataException(
                    "Invalid gardening spending or travel limit.");
            }
        }

        internal int Budget(int money, long committed)
        {
            // A spending limit of zero means only int.MaxValue caps the budget.
            long limit = SpendingLimit == 0 ? int.MaxValue : SpendingLimit;
            // Example: money 500, reserve 100, limit 0 gives 400, and with 150 committed the
            // budget is 250; it never goes below 0. The long arithmetic keeps the subtraction from
            // overflowing int.
            return (int)Math.Max(0L, Math.Min(limit, money - (long)CashReserve) - committed);
        }
    }
}
