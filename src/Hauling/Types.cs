/*
 * Data model for greenhouse hauling workers, saved as one JSON document. HaulingDocument maps slot
 * keys to GreenhouseCrew entries, and each entry holds its hiring candidates, its HaulOptions, a
 * HaulJob and running HaulMetrics. HaulOptions does all shift arithmetic in seconds, treating
 * times before 02:00 as part of the previous day's shift. Payroll and departure timing in
 * GreenhouseCrew are built on that arithmetic. HaulJob moves through its phases via Arrived,
 * Handle, CommitHarvest, CommitReplant, Loaded and Return. Parse validates and migrates older
 * saves, and Serialize validates before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NivalisUnofficialPatch.Hauling;

/// <summary>
/// Shift window, restaurant filter and delivery cadence for one worker; the shift belonging to day
/// d runs from d*86400+Start to d*86400+End.
/// </summary>
internal sealed class HaulOptions
{
    public int Start { get; set; } = 8 * 3600; // 08:00, local day phase.
    public int End { get; set; } = 16 * 3600;  // exclusive; up to 02:00.
    public bool AllRestaurants { get; set; } = true;
    public HashSet<string> Restaurants { get; set; } = new(StringComparer.Ordinal);
    public List<string> RestaurantOrder { get; set; } = [];
    public int DeliveryMinutes { get; set; } = 120;
    public HarvestMode Mode { get; set; }

    /// <summary>
    /// New set and list instances let the copy be edited without touching this instance's
    /// collections.
    /// </summary>
    internal HaulOptions Copy()
    {
        return new()
        {
            Start = Start,
            End = End,
            Mode = Mode,
            AllRestaurants = AllRestaurants,
            Restaurants = new(Restaurants, StringComparer.Ordinal),
            RestaurantOrder = [.. RestaurantOrder],
            DeliveryMinutes = DeliveryMinutes,
        };
    }
    /// <summary>
    /// Takes every setting from policy except the shift bounds, which stay this instance's, then
    /// validates the merged result, throwing InvalidDataException if it is out of range; neither
    /// input is modified.
    /// </summary>
    internal HaulOptions WithDeliveryPolicy(HaulOptions policy)
    {
        var settings = policy.Copy();
        settings.Start = Start; settings.End = End;
        settings.Validate();
        return settings;
    }
    internal void Validate()
    {
        if (Start < HaulShiftEditor.First || Start >= HaulShiftEditor.Last || End <= Start || End > HaulShiftEditor.Last
            || !Enum.IsDefined(typeof(HarvestMode), Mode) || Restaurants is null || Restaurants.Count > 256)
            throw new InvalidDataException("Choose a shift within 08:00–02:00, ending after it starts.");
        // Intervals other than these five are rejected, and duplicates are compared ordinally, so
        // names that differ only in case count as distinct.
        if (DeliveryMinutes is not (30 or 60 or 120 or 180 or 240)
            || RestaurantOrder is null || RestaurantOrder.Count > 256
            || RestaurantOrder.Any(string.IsNullOrWhiteSpace)
            || RestaurantOrder.Distinct(StringComparer.Ordinal).Count() != RestaurantOrder.Count)
            throw new InvalidDataException("Choose a delivery interval and a restaurant list without duplicates.");
    }
    /// <summary>
    /// A venue missing from RestaurantOrder gets int.MaxValue, so an ascending sort places it after
    /// every listed venue.
    /// </summary>
    internal int Rank(string venue)
    {
        var index = RestaurantOrder.IndexOf(venue);
        return index < 0 ? int.MaxValue : index;
    }
    /// <summary>
    /// The Restaurants set is consulted only when AllRestaurants is false.
    /// </summary>
    internal bool Allows(string venue) => AllRestaurants || Restaurants.Contains(venue);
    /// <summary>
    /// Rounds time down to the latest slot since shift start, or returns -1 off shift. Example:
    /// Start 08:00, 120 minutes, time 11:30 on day 3 gives an elapsed 12600 s, 12600/7200*7200 =
    /// 7200, so the slot is 10:00.
    /// </summary>
    internal long DepartureSlot(long time)
    {
        if (!Working(time)) return -1;
        var shiftEnd = ShiftEnd(time);
        // Absolute start of the shift that contains time.
        var start = shiftEnd - End + Start;
        var step = DeliveryMinutes * 60L;
        return shiftEnd - End + Start + (time - start) / step * step;
    }
    /// <summary>
    /// Returns now if the current slot is later than lastSlot, meaning it is unused; otherwise
    /// returns the next slot in this shift, or else the next shift's start.
    /// </summary>
    internal long NextDeparture(long now, long lastSlot)
    {
        var current = DepartureSlot(now);
        if (current >= 0 && current > lastSlot) return now;
        var shiftEnd = ShiftEnd(now);
        // Off shift, the candidate is the start of the shift that ShiftEnd(now) chose, which lies
        // ahead only when now precedes it.
        var slot = current >= 0 ? current + DeliveryMinutes * 60L : shiftEnd - End + Start;
        // Example: shift 08:00–16:00 and now 20:00: today's 08:00 start is already behind now, so
        // 08:00 tomorrow is returned.
        if (slot >= shiftEnd || slot < now) slot = shiftEnd - End + Start + 86400L;
        return slot;
    }
    internal bool Working(long time)
    {
        // Times from 00:00 to 01:59:59 are lifted by a day so they can be compared against an End
        // past midnight; with End at 26*3600, 01:30 becomes 91800 and counts as on shift.
        var phase = time % 86400L;
        if (phase < 7200L) phase += 86400L;
        return phase >= Start && phase < End;
    }
    /// <summary>
    /// Applies the same before-02:00 rule, so the result is the end of the shift that time belongs
    /// to.
    /// </summary>
    internal long ShiftEnd(long time)
    {
        var day = time / 86400L;
        if (time % 86400L < 7200L) day--;
        return day * 86400L + End;
    }
    /// <summary>
    /// Sums the overlap of [from, to) with each day's [Start, End) window, starting one day early
    /// to catch a shift that runs past midnight. Example: 08:00–16:00, from day 0 at 10:00 to day 1
    /// at 09:00 gives 21600 + 3600 = 25200 seconds.
    /// </summary>
    internal long PaidSeconds(long from, long to)
    {
        if (to <= from) return 0;
        long total = 0, first = from / 86400L - 1, last = to / 86400L;
        for (var day = first; day <= last; day++)
        {
            var start = day * 86400L + Start;
            var end = day * 86400L + End;
            total += Math.Max(0, Math.Min(to, end) - Math.Max(from, start));
        }
        return total;
    }
}

internal sealed class HaulCandidate
{
    public string Id { get; set; } = "";
    public string Template { get; set; } = "";
    public string Name { get; set; } = "";
    public string Skill { get; set; } = "";
    public float Experience { get; set; }
    public int Band { get; set; }
    public int BaseHours { get; set; } = 8;
    public int BaseDayWage { get; set; }
    /// <summary>
    /// Scales the day wage from BaseHours to this shift's length, rounding up. Example: wage 100
    /// for 8 hours, shift 3 hours: 100*10800/28800 = 37.5, quoted as 38. HaulingDocument.Validate
    /// rejects BaseHours of zero or below.
    /// </summary>
    internal int Quote(HaulOptions options)
    {
        var paid = options.End - options.Start;
        return (int)Math.Ceiling(checked((decimal)BaseDayWage * paid / (BaseHours * 3600)));
    }
}

/// <summary>
/// Stored by name in GreenhouseCrew.Spots, where Validate requires finite coordinates.
/// </summary>
internal sealed class HaulSpot
{
    public int Id { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}

/// <summary>
/// Arrived, CommitHarvest, CommitReplant and Loaded check Phase before changing anything, and they
/// throw InvalidOperationException when called out of order.
/// </summary>
internal sealed class HaulJob
{
    public HaulPhase Phase { get; set; }
    public string Crop { get; set; } = "";
    public string Module { get; set; } = "";
    public int Reserved { get; set; }
    public int Harvested { get; set; }
    public int AvoidedUnits { get; set; }
    public long AvoidedValue { get; set; }
    /// <summary>
    /// Total avoided units can never exceed Reserved; the value sum is checked and throws
    /// OverflowException on overflow.
    /// </summary>
    internal void RecordAvoidance(int units, long value)
    {
        if (units < 0 || value < 0) throw new ArgumentOutOfRangeException(nameof(units));
        if (units > Reserved - AvoidedUnits) throw new InvalidOperationException("Shipment avoidance exceeds its uncounted reservation.");
        AvoidedUnits += units;
        AvoidedValue = checked(AvoidedValue + value);
    }
    /// <summary>
    /// Prorates AvoidedValue by delivered units clamped to 0..AvoidedUnits, truncating. Example: 90
    /// over 3 units with 2 delivered gives 60, while 5 delivered is clamped to 3 and gives 90.
    /// Max(1, …) avoids dividing by zero.
    /// </summary>
    internal long DeliveredAvoidance(int units) => Reserved <= 0
        ? 0
        : AvoidedValue * Math.Min(Math.Max(0, units), AvoidedUnits) / Math.Max(1, AvoidedUnits);
    public string Destination { get; set; } = "";
    public string Point { get; set; } = "";
    public string Vendor { get; set; } = "";
    public int QuotedPrice { get; set; }
    public bool PurchaseCommitted { get; set; }
    public bool DirectRoute { get; set; }
    public bool SettlementDelivery { get; set; }
    public long Started { get; set; }
    public long Deadline { get; set; }
    public long StageDue { get; set; }
    public long ReturnDue { get; set; }
    public int TravelSeconds { get; set; }
    public int UnloadSeconds { get; set; }
    public bool NeedsTimingMigration { get; set; }
    /// <summary>
    /// The default System.Text.Json options used by Serialize and Parse skip fields, so these
    /// fields start from their defaults after a reload.
    /// </summary>
    internal int FailedInteractions;
    internal bool InteractionActive;
    public bool HarvestCommitted { get; set; }
    public bool Replanted { get; set; }
    public float HandlingLeft { get; set; }
    public bool LoadingPresentation { get; set; }
    public bool RouteIssued { get; set; }
    public string RouteTransit { get; set; } = "";
    public int RouteAttempts { get; set; }
    internal float InvocationSeconds;
    internal float StationarySeconds;
    internal float LastX, LastY, LastZ;
    internal int LastScene;
    internal bool WatchingRoute;
    internal void Arrived(HaulPhase travelling, float handlingSeconds)
    {
        if (Phase != travelling || !float.IsFinite(handlingSeconds) || handlingSeconds < 0) throw new InvalidOperationException("Unexpected hauling arrival.");
        // The phase check has already passed, so the switch throws before any assignment only when
        // travelling is neither travel phase.
        Phase = travelling switch { HaulPhase.ToCrop => HaulPhase.Harvest, HaulPhase.ToRestaurant => HaulPhase.Unload, _ => throw new InvalidOperationException("Unknown arrival phase.") };
        HandlingLeft = handlingSeconds; RouteIssued = false;
    }
    internal bool Handle(float seconds)
    {
        // Bad input or any other phase returns false without changing state; true means the
        // handling time has run out.
        if (!float.IsFinite(seconds) || seconds < 0 || Phase is not (HaulPhase.Harvest or HaulPhase.Load or HaulPhase.Unload)) return false;
        HandlingLeft = Math.Max(0, HandlingLeft - seconds);
        return HandlingLeft == 0;
    }

    /// <summary>
    /// Allowed once, while in Harvest; Phase stays Harvest until CommitReplant is called.
    /// </summary>
    internal void CommitHarvest(string crop, string module, int quantity)
    {
        if (HarvestCommitted || Phase != HaulPhase.Harvest || quantity < 0) throw new InvalidOperationException("Harvest already committed or not assigned.");
        HarvestCommitted = true; Crop = crop; Module = module; Harvested = quantity;
    }
    internal void CommitReplant()
    {
        if (!HarvestCommitted || Phase != HaulPhase.Harvest) throw new InvalidOperationException("Replant has no committed harvest.");
        // HarvestCommitted stays set after the move to Load.
        Replanted = true; Phase = HaulPhase.Load;
    }
    internal void Loaded(int units)
    {
        // The reservation shrinks to the units actually loaded, and the route state is reset for
        // the restaurant leg.
        if (Phase != HaulPhase.Load || units <= 0 || units > Reserved) throw new InvalidOperationException("Invalid loaded shipment.");
        Reserved = units; Phase = HaulPhase.ToRestaurant; RouteIssued = false; RouteTransit = "";
    }
    internal void Return()
    {
        // With Reserved at zero, DeliveredAvoidance returns 0; harvest flags, crop and timing
        // fields are kept.
        AvoidedUnits = 0; AvoidedValue = 0;
        Reserved = 0; Deadline = 0; Phase = HaulPhase.Return; RouteIssued = false; RouteTransit = ""; RouteAttempts = 0; InteractionActive = false;
    }
}

internal sealed class HaulMetrics
{
    public long Day { get; set; } = -1;
    public long PaidSeconds { get; set; }
    public long BusySeconds { get; set; }
    public long Wages { get; set; }
    public long Trips { get; set; }
    public long Delivered { get; set; }
    public long Spoiled { get; set; }
    public long DeferredUnits { get; set; }
    public long PurchasesAvoided { get; set; }
    public long OperatingCosts { get; set; }
    public long DayWagesStart { get; set; }
    public long DayAvoidedStart { get; set; }
    public long DayCostsStart { get; set; }
    internal void BeginDay(long now)
    {
        // Day starts at -1, so for any non-negative now the first call takes a snapshot; later
        // calls on the same day do nothing.
        if (Day == now / 86400L) return;
        Day = now / 86400L;
        DayWagesStart = Wages;
        DayAvoidedStart = PurchasesAvoided;
        DayCostsStart = OperatingCosts;
    }
    /// <summary>
    /// Example: avoided rising from 500 to 800, wages from 100 to 250 and costs from 20 to 50 give
    /// 300 − 150 − 30 = 120.
    /// </summary>
    internal long DailyBenefit => PurchasesAvoided - DayAvoidedStart - (Wages - DayWagesStart) - (OperatingCosts - DayCostsStart);
}

internal sealed class GreenhouseCrew
{
    public string Greenhouse { get; set; } = "";
    /// <summary>
    /// Example: ("North", 2) gives "North/worker/2", and slot 0 gives plain "North".
    /// </summary>
    internal static string SlotKey(string home, int slot) => slot == 0 ? home : home + "/worker/" + slot;
    internal string Key => SlotKey(Greenhouse, Slot);
    public int Slot { get; set; }
    public WorkerRole Role { get; set; }
    public GardeningPolicy Gardening { get; set; } = new();
    public Dictionary<string, string> CropPlans { get; set; } = [];
    public int WageBonus { get; set; }
    public List<HaulCandidate> Candidates { get; set; } = [];
    public string Employee { get; set; } = "";
    public bool Dismissing { get; set; }
    public HaulOptions Options { get; set; } = new();
    public HaulJob Job { get; set; } = new();
    public string Status { get; set; } = "No employee";
    /// <summary>
    /// -1 lies below every slot DepartureSlot returns for non-negative times, so the first on-shift
    /// slot counts as unused.
    /// </summary>
    public long LastDepartureSlot { get; set; } = -1;
    public long PayrollTime { get; set; }
    public long PayrollRemainder { get; set; }
    public int PayrollRate { get; set; }
    public long RetryAfter { get; set; }
    public string LastInspectedModule { get; set; } = "";
    public int LastDecayDay { get; set; } = -1;
    public Dictionary<string, HaulSpot> Spots { get; set; } = [];
    public Dictionary<string, string> PendingReplant { get; set; } = [];
    public Dictionary<string, List<int[]>> Cargo { get; set; } = [];
    public Dictionary<string, List<int[]>> Surplus { get; set; } = [];
    public HaulMetrics Metrics { get; set; } = new();
    public bool StreetAdmission { get; set; }
    public long NextInspection { get; set; }
    public int InspectionCount { get; set; }
    /// <summary>
    /// An empty Employee matches no candidate, because Validate requires 32-character Ids.
    /// </summary>
    internal HaulCandidate? Hired => Candidates.FirstOrDefault(x => x.Id == Employee);
    internal bool IsEmployed => Hired is not null;
    internal bool LeavingDuty;
    internal bool NativeOffDuty;
    /// <summary>
    /// PayrollRate is paid per full shift, so paid seconds times the rate, plus the carried
    /// remainder, is divided by the shift length. Example: 8-hour shift, rate 240, one hour worked
    /// gives 240*3600/28800 = 30.
    /// </summary>
    internal long QuotePayroll(long now)
    {
        if (!IsEmployed || now <= PayrollTime) return 0;
        var numerator = checked(Options.PaidSeconds(PayrollTime, now) * PayrollRate + PayrollRemainder);
        return numerator / (Options.End - Options.Start);
    }
    internal void CommitPayroll(long now, bool paid)
    {
        // PayrollTime always advances, so time passed with paid false is never charged later.
        // Example: rate 100, 1000 s worked, 8-hour shift: 100000/28800 adds 3 to Wages and keeps a
        // remainder of 13600.
        if (now <= PayrollTime) return;
        var shiftWorked = IsEmployed ? Options.PaidSeconds(PayrollTime, now) : 0;
        if (paid) { var numerator = checked(shiftWorked * PayrollRate + PayrollRemainder); Metrics.Wages += numerator / (Options.End - Options.Start); PayrollRemainder = numerator % (Options.End - Options.Start); Metrics.PaidSeconds += shiftWorked; if (Job.Phase is not HaulPhase.Idle and not HaulPhase.Faulted) Metrics.BusySeconds += shiftWorked; }
        PayrollTime = now;
    }
    /// <summary>
    /// Unlike HaulJob.Return, this leaves phase, route state and avoidance totals untouched.
    /// </summary>
    internal void ReleaseShipment() { Job.Reserved = 0; Job.Deadline = 0; }
}

internal sealed class HaulingDocument
{
    public int Schema { get; set; } = 4;
    public string Revision { get; set; } = "";
    public Dictionary<string, GreenhouseCrew> Greenhouses { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Slot s holds candidates 0–2 at s*3 to s*3+2, and later candidates go in a second block from
    /// 15. Example: slot 1, candidate 4 gives 15+3+4-3 = 19.
    /// </summary>
    internal static int CandidateIndex(int slot, int candidate) => candidate < 3
        ? slot * 3 + candidate : 15 + slot * 3 + candidate - 3;
    /// <summary>
    /// Gives the same Id for the same greenhouse and candidate; the prefix plus 24 hex characters
    /// makes the 32-character form that Validate checks.
    /// </summary>
    internal static string Identity(string greenhouse, int candidate) => "a11e2026"
        + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("Cyvevia.Hauler/" + greenhouse + "/" + candidate))).ToLowerInvariant()[..24];
    internal void Validate()
    {
        if (Schema is not (1 or 2 or 3 or 4) || Greenhouses is null || Greenhouses.Count > 640)
            throw new InvalidDataException("Unsupported hauling save.");
        // Shared across all crews, so each candidate Id may appear only once in the whole
        // document.
        var identities = new HashSet<string>();
        foreach (var (venue, crew) in Greenhouses)
        {
            if (crew is null || venue != crew.Key || crew.Slot < 0 || crew.Slot >= 5 || Schema == 1 && crew.Slot != 0
                || crew.WageBonus is < -100_000 or > 100_000 || crew.Candidates is null || crew.Candidates.Count is not (3 or 6)
                || crew.Job is null || crew.Metrics is null)
                throw new InvalidDataException("Invalid greenhouse crew.");
            if (crew.Options is null) throw new InvalidDataException("Missing hauling options.");
            crew.Options.Validate();
            if (!Enum.IsDefined(typeof(WorkerRole), crew.Role) || crew.Gardening is null) throw new InvalidDataException("Invalid greenhouse worker role.");
            crew.Gardening.Validate();
            if (crew.CropPlans is null || crew.CropPlans.Count > 1024
                || crew.CropPlans.Any(p => string.IsNullOrWhiteSpace(p.Key) || string.IsNullOrWhiteSpace(p.Value))
                || crew.Job.QuotedPrice < 0 || crew.Job.Vendor is null) throw new InvalidDataException("Invalid gardening plan.");
            foreach (var c in crew.Candidates)
            {
                if (c.Id.Length != 32 || !identities.Add(c.Id) || !c.Id.StartsWith("a11e2026", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(c.Template) || string.IsNullOrWhiteSpace(c.Skill)
                    || c.BaseDayWage < 0 || c.BaseHours <= 0 || !float.IsFinite(c.Experience) || c.Experience < 0)
                    throw new InvalidDataException("Invalid employee identity or wage.");
            }
            // Employee may be empty; otherwise it must match one of this crew's candidates.
            if ((crew.Employee != "" && crew.Hired is null) || !Enum.IsDefined(typeof(HaulPhase), crew.Job.Phase) || crew.Job.Reserved < 0
                || crew.PayrollRemainder < 0 || crew.LastDepartureSlot < -1 || crew.NextInspection < 0 || crew.InspectionCount < 0
                || crew.LastInspectedModule is null || crew.Job.RouteAttempts is < 0 or > 8 || crew.Job.StageDue < 0 || crew.Job.ReturnDue < 0 || crew.Job.TravelSeconds < 0 || crew.Job.UnloadSeconds < 0 || crew.PayrollRate < 0 || crew.Job.Harvested < 0 || crew.Job.AvoidedUnits < 0 || crew.Job.AvoidedValue < 0 || !float.IsFinite(crew.Job.HandlingLeft) || crew.Job.HandlingLeft < 0
                || crew.Spots is null || crew.Spots.Count > 1024 || crew.PendingReplant is null || crew.PendingReplant.Count > 1024
                || crew.Spots.Any(s => string.IsNullOrWhiteSpace(s.Key) || s.Value is null || !float.IsFinite(s.Value.X) || !float.IsFinite(s.Value.Y) || !float.IsFinite(s.Value.Z))
                || crew.PendingReplant.Any(s => string.IsNullOrWhiteSpace(s.Key) || string.IsNullOrWhiteSpace(s.Value)))
                throw new InvalidDataException("Invalid employee job.");
            ValidateGoods(crew.Cargo); ValidateGoods(crew.Surplus);
            // A secondary slot needs the slot-0 crew, keyed by the bare greenhouse name, and it
            // may hold no Surplus lots.
            if (crew.Slot != 0 && (!Greenhouses.ContainsKey(crew.Greenhouse) || crew.Surplus.Values.Any(v => v.Count > 0)))
                throw new InvalidDataException("Employee storage must belong to the greenhouse primary slot.");
        }
    }
    static void ValidateGoods(Dictionary<string, List<int[]>>? goods)
    {
        if (goods is null || goods.Count > 1024) throw new InvalidDataException("Invalid hauling inventory.");
        var count = 0;
        foreach (var (item, lots) in goods)
        {
            if (string.IsNullOrWhiteSpace(item) || lots is null)
                throw new InvalidDataException("Missing native item type.");
            // The short-circuit increments count only for well-formed four-element lots, capping
            // each dictionary at 65536.
            if (lots.Any(l => l is not { Length: 4 } || ++count > 65536))
                throw new InvalidDataException("Invalid native inventory tuple.");
        }
    }
    /// <summary>
    /// An invalid document throws here instead of being written.
    /// </summary>
    internal string Serialize() { Validate(); return System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }); }
    /// <summary>
    /// Validation runs on the stored Schema, so schema-1 slot rules still apply. Older saves are
    /// then migrated, and stamping Schema 4 makes the next Serialize write the current version.
    /// </summary>
    internal static HaulingDocument Parse(string json)
    { var d = System.Text.Json.JsonSerializer.Deserialize<HaulingDocument>(json) ?? throw new InvalidDataException("Missing hauling save."); d.Validate(); if (d.Schema < 3) foreach (var g in d.Greenhouses.Values) if (g.IsEmployed) g.StreetAdmission = false; if (d.Schema < 4) foreach (var g in d.Greenhouses.Values) g.Job.NeedsTimingMigration = true; d.Schema = 4; return d; }
}
