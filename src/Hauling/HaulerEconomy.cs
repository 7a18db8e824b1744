/*
 * Credits crews for purchases that a venue's menu plan dropped, and maps live people to crews.
 * Deferred walks items and crews in ordinal order. Each crew gets up to its incoming units not yet
 * avoided, within the visible remainder and the remaining savings. HaulerIdentity keys its entries
 * by native person pointer.
 */
namespace NivalisUnofficialPatch.Hauling;

using System;
using System.Collections.Generic;
using System.Linq;
using Core;

static class HaulerEconomy
{
    internal static void Deferred(string venue, MenuPlan baseline, MenuPlan current)
    {
        // A current plan costing at least the baseline leaves nothing to credit. For example,
        // baseline 500 and current 380 leaves 120 to share.
        long remainingSavings = Math.Max(0, baseline.Cost - current.Cost);
        foreach (var group in baseline.Purchases.GroupBy(p => p.Item).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // These are units the baseline buys that the current plan no longer shows. For
            // example, 10 planned with 4 still bought leaves 6.
            int visibleRemaining = Math.Max(0, group.Sum(p => p.Units) - current.Purchases.Where(p => p.Item == group.Key).Sum(p => p.Units));
            if (visibleRemaining == 0 || remainingSavings == 0) continue;
            int price = group.Min(p => p.Price);
            // Skipping non-positive prices keeps the division below defined.
            if (price <= 0) continue;
            foreach (var crew in HaulerRuntime.Document.Greenhouses.Values.OrderBy(c => c.Greenhouse, StringComparer.Ordinal))
            {
                int incoming = HaulerRuntime.Incoming(crew, venue, group.Key);
                int avoidable = Math.Min(visibleRemaining, Math.Max(0, incoming - crew.Job.AvoidedUnits));
                // Caps the credit at the whole units the savings still cover. For example, 120
                // left at price 50 allows 2 units.
                avoidable = (int)Math.Min(avoidable, remainingSavings / price);
                if (avoidable == 0) continue;
                long saved = (long)avoidable * price;
                crew.Job.RecordAvoidance(avoidable, saved);
                crew.Metrics.DeferredUnits += avoidable;
                visibleRemaining -= avoidable;
                remainingSavings -= saved;
            }
        }
    }
}

/// <summary>Maps live game people to saved crews without making one worker a successful proxy for another.</summary>
internal sealed partial class HaulerIdentity
{
    private static bool checkedLayout;
    private readonly Dictionary<IntPtr, (GreenhouseCrew Crew, string Id)> active = new();
    internal bool HasEntries => active.Count != 0;
    internal void Clear() => active.Clear();
    internal void Remove(Nivalis.GhostSystem.Ai.Person person) => active.Remove(person.Pointer);
    internal void Register(Nivalis.GhostSystem.Ai.Person person, GreenhouseCrew crew, string id)
    {
        if (crew.Employee != id) return;
        // Re-registering a person who is already present never hits the 640-entry limit.
        if (active.Count >= 640 && !active.ContainsKey(person.Pointer)) throw new InvalidOperationException("Hauler identity limit reached.");
        active[person.Pointer] = (crew, id);
    }

    internal bool TryCrew(Nivalis.GhostSystem.Ai.AgentGhost agent, out GreenhouseCrew crew)
    {
        crew = null!;
        return active.Count != 0 && TryCrewPerson(PersonPointer(agent), out crew);
    }
    internal bool TryCrewPerson(IntPtr person, out GreenhouseCrew crew)
    {
        crew = null!;
        if (person == IntPtr.Zero || !active.TryGetValue(person, out var entry)) return false;
        // Once a crew's employee id changes, its old entry is dropped on lookup, so the new worker
        // is not matched through the former person.
        if (entry.Crew.Employee != entry.Id) { active.Remove(person); return false; }
        crew = entry.Crew;
        return true;
    }
}
