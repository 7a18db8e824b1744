/*
 * Supplies hauling time and cargo helpers and patches greenhouse doors so a hired worker can pass.
 * HaulStepPacer cuts a span of simulated seconds into short steps that never cross a clock minute,
 * carrying fractional seconds between steps. HaulTiming turns distances and durations into
 * whole-second costs, checks whether a round trip fits before a cutoff, and decides when a crew's
 * worker is hidden. WorkerDoorAccess keeps static maps of door contacts and short crossing
 * windows, filled by the trigger prefixes and read by the set_Opened prefix to stop a door
 * closing. An exception inside these patches sets failed, which holds until Clear.
 */
namespace NivalisUnofficialPatch.Hauling;

using System;
using HarmonyLib;
using Nivalis;
using Nivalis.GhostSystem.Ai;
using UnityEngine;

/// <summary>
/// Actions is the step divided by the multiplier, Clock is the whole seconds to add to the clock,
/// and Simulation is the step in minutes.
/// </summary>
internal readonly record struct HaulClockStep(float Actions, int Clock, float Simulation);

internal sealed class HaulStepPacer {
    private readonly double multiplier;
    private double remaining, pending;
    /// <summary>
    /// seconds must be finite and within 0 to 86,400, nativeMultiplier finite and positive, and
    /// rate finite within 0 to 2, with 0 treated as 1. Any other value throws, always naming
    /// seconds.
    /// </summary>
    internal HaulStepPacer(double seconds, float nativeMultiplier, float rate) {
        if (!double.IsFinite(seconds) || seconds < 0 || seconds > 86_400 || !float.IsFinite(nativeMultiplier) || nativeMultiplier <= 0 || !float.IsFinite(rate) || rate < 0 || rate > 2f) throw new ArgumentOutOfRangeException(nameof(seconds));
        this.remaining = seconds;
        this.multiplier = nativeMultiplier * (rate == 0f ? 1f : rate);
    }
    /// <summary>
    /// The tolerance ends the span despite floating-point residue instead of leaving a tiny last
    /// step.
    /// </summary>
    internal bool Finished => remaining <= 0.0000001;
    internal float Remainder => (float)pending;

    /// <summary>
    /// Each step is the smallest of: the time remaining, the time to the next clock minute minus
    /// carried seconds, 5 s, and a quarter of the multiplier. With multiplier 4, current 58,
    /// pending 0 and 10 s left: toMinute is 2 and the step is 1, so pending becomes 1 and the clock
    /// advances 1. The result is Actions 0.25, Clock 1, Simulation about 0.0167. With multiplier 2
    /// the step is 0.5, the clock does not move and 0.5 carries over.
    /// </summary>
    internal HaulClockStep Next(long current) {
        if (Finished) throw new InvalidOperationException("No time remains.");
        double toMinute = 60d - (current % 60) - pending;
        double step = Math.Min(remaining, Math.Min(toMinute, Math.Min(5d, 0.25d * multiplier)));
        // Throws rather than return a step that makes no progress.
        if (step <= 0) throw new InvalidOperationException("Nonpositive simulation step.");
        pending += step;
        // The small epsilon makes a sum such as 0.9999999999 from repeated additions count as a
        // full second. The kept fraction then stays below one.
        int advance = (int)Math.Floor(pending + 0.000000001d);
        pending = Math.Max(0, pending - advance);
        remaining -= step;
        return new HaulClockStep((float)(step / multiplier), advance, (float)(step / 60d));
    }
}

internal static class HaulTiming {
    /// <summary>
    /// Divides by efficiency, which is raised to at least 0.1, rounds up and keeps the result at
    /// least 1. For example, 30 s at 0.5 gives 60, and at efficiency 0 it gives 300.
    /// </summary>
    internal static int Handling(int seconds, float efficiency) => (int)Math.Clamp(Math.Ceiling((double)seconds / Math.Max(0.1f, efficiency)), 1, int.MaxValue);
    /// <summary>
    /// Negative inputs count as zero, and each hop and each missing leg adds 300 to the distance.
    /// For example, distance 150 with 2 hops at efficiency 1.5 gives 750 / 1.5 = 500, and any
    /// result below 60 becomes 60.
    /// </summary>
    internal static int Travel(double distance, int hops, float efficiency, int missingLegs = 0) => (int)Math.Clamp(Math.Ceiling((Math.Max(0, distance) + Math.Max(0, hops) * 300L + Math.Max(0, missingLegs) * 300.0) / Math.Max(.1f, efficiency)), 60, int.MaxValue);
    /// <summary>
    /// Computed in long because travel can be as large as int.MaxValue.
    /// </summary>
    internal static long RoundTrip(int travel, int load, int unload) => 2L * travel + load + unload;
    /// <summary>
    /// The comparison is strict: with now 1000, cutoff 1600, travel 200 and load and unload 100
    /// each, the round trip is 600 and does not fit.
    /// </summary>
    internal static bool Fits(long now, long cutoff, int travel, int load, int unload) => cutoff > now && RoundTrip(travel, load, unload) < cutoff - now;
    /// <summary>
    /// Hidden when off duty, dismissing or faulted, in any outbound, unload or buying phase, or in
    /// Return or DepositSupplies while ReturnDue is above zero.
    /// </summary>
    internal static bool Hidden(GreenhouseCrew crew, bool onDuty) => !onDuty || crew.Dismissing || crew.Job.Phase == HaulPhase.Faulted ||
        (crew.Job.Phase is HaulPhase.ToRestaurant or HaulPhase.ToSupplies or HaulPhase.Unload or HaulPhase.BuySupplies) ||
        ((crew.Job.Phase is HaulPhase.Return or HaulPhase.DepositSupplies) && crew.Job.ReturnDue > 0);
}

internal static class HaulTransfer {
    /// <summary>
    /// Success needs add to report true, the cargo at the destination and not at the source. If the
    /// cargo is at the destination without those conditions, the transfer is ambiguous and throws
    /// without restoring. Otherwise it restores the cargo and returns false.
    /// </summary>
    internal static bool Move(Func<bool> withdraw, Func<bool> add, Func<bool> atDestination, Func<bool> atSource, Func<bool> restore) {
        bool rejected = false;
        try {
            if (!withdraw()) throw new InvalidOperationException("Could not withdraw an owned cargo instance.");
            bool added = add(), destination = atDestination();
            if (added && destination && !atSource()) return true;
            if (destination) throw new InvalidOperationException("Ambiguous native cargo transfer; inspect inventories before saving.");
            rejected = true;
            if (!restore()) throw new InvalidOperationException("Could not restore the original rejected cargo instance.");
            return false;
        } catch (Exception caught) {
            try {
                if (!atDestination() && !atSource() && (rejected || !restore())) throw new InvalidOperationException("Original cargo could not be restored.");
            } catch (Exception recovery) {
                throw new AggregateException("Cargo transfer and ownership recovery failed.", caught, recovery);
            }
            throw;
        }
    }
}

internal static class WorkerDoorAccess {
    /// <summary>
    /// Keyed by door pointer; each entry holds the area and home-ghost pointers, the greenhouse of
    /// the first admitted worker, and that door's worker contacts keyed by collider pointer.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<nint, (nint Area, nint Home, string Greenhouse, System.Collections.Generic.Dictionary<nint, AgentGhost> Employees)> nearby = new();
    /// <summary>
    /// Scratch key list, because entries cannot be removed from a dictionary while enumerating it.
    /// </summary>
    private static readonly System.Collections.Generic.List<nint> removal = new();
    /// <summary>
    /// Per-door crossing window with its worker and its expiry in unscaled time, so it still runs
    /// out when game time is paused.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<nint, (nint Area, AgentGhost Worker, float Expires)> crossings = new();
    private static bool failed;
    internal static void Clear() { nearby.Clear(); crossings.Clear(); failed = false; }

    /// <summary>
    /// Opens the door at once and keeps it open for 1.5 s of unscaled time. Up to 128 doors are
    /// tracked, and renewing an existing door is always allowed.
    /// </summary>
    internal static bool Crossing(GreenhouseDoor door, AgentGhost worker) {
        if (failed || door.greenhouseArea == null || !Authorized(door, worker)) return false;
        if (crossings.Count >= 128 && !crossings.ContainsKey(door.Pointer)) throw new InvalidOperationException("Greenhouse door crossing capacity reached.");
        crossings[door.Pointer] = (door.greenhouseArea.Pointer, worker, Time.unscaledTime + 1.5f);
        if (!door.Opened) door.Opened = true;
        return true;
    }

    /// <summary>
    /// With admittedHome set, the door must match the home and greenhouse stored for it, otherwise
    /// the crew's greenhouse home is looked up. Either way the local player must own the door's
    /// property.
    /// </summary>
    private static bool Authorized(GreenhouseDoor door, AgentGhost worker, nint admittedHome = default, string greenhouse = null) {
        if (door.locked || !HaulerRuntime.Enabled || !HaulerRuntime.Ready || !HaulerRuntime.TryCrew(worker, out GreenhouseCrew crew) || crew.Job.Phase == HaulPhase.Faulted) return false;
        GreenhouseAreaGhost doorHome = door.greenhouseArea?.MyGhost;
        if (doorHome == null) return false;
        bool admitted = admittedHome != default
            ? admittedHome == doorHome.Pointer && greenhouse == crew.Greenhouse
            : HaulerRuntime.Home(crew.Greenhouse)?.Pointer == doorHome.Pointer;
        return admitted && Singleton<PlayerManager>.Instance.LocalPlayer.IsOwningProperty(doorHome.Property);
    }

    /// <summary>
    /// Disables all door handling and drops its tracked state until Clear is called.
    /// </summary>
    private static void Stop(Exception error) {
        failed = true;
        nearby.Clear();
        crossings.Clear();
        ModFaults.Report("Gardener door access stopped", error);
    }

    [HarmonyPatch(typeof(GreenhouseDoor), nameof(GreenhouseDoor.OnTriggerEnter))]
    private static class Enter {
        /// <summary>
        /// The worker is found through a Character among the collider's parents. Each door gets one
        /// entry on its first authorized worker, with limits of 128 doors and 32 contacts per door.
        /// </summary>
        private static void Prefix(GreenhouseDoor __instance, Collider other) {
            if (failed || !HaulerRuntime.HasEmployees) return;
            try {
                AgentGhost worker = other.GetComponentInParent<Nivalis.Character>()?.Agent?.MyGhost;
                if (worker == null || !Authorized(__instance, worker)) return;
                if (!nearby.TryGetValue(__instance.Pointer, out var entry)) {
                    if (nearby.Count >= 128) throw new InvalidOperationException("Gardener door proximity capacity reached.");
                    GreenhouseArea area = __instance.greenhouseArea;
                    GreenhouseAreaGhost home = area?.MyGhost;
                    if (area == null || home == null || !HaulerRuntime.TryCrew(worker, out var info)) return;
                    entry = (area.Pointer, home.Pointer, info.Greenhouse, new());
                    nearby.Add(__instance.Pointer, entry);
                }
                var contacts = entry.Employees;
                if (contacts.Count >= 32 && !contacts.ContainsKey(other.Pointer)) throw new InvalidOperationException("Gardener door contact capacity reached.");
                contacts[other.Pointer] = worker;
            } catch (Exception error) { Stop(error); }
        }
    }

    [HarmonyPatch(typeof(GreenhouseDoor), nameof(GreenhouseDoor.OnTriggerExit))]
    private static class Exit {
        /// <summary>
        /// The door entry is dropped once its last contact leaves.
        /// </summary>
        private static void Prefix(GreenhouseDoor __instance, Collider other) {
            if (!nearby.TryGetValue(__instance.Pointer, out var entry)) return;
            var contacts = entry.Employees;
            contacts.Remove(other.Pointer);
            if (contacts.Count == 0) nearby.Remove(__instance.Pointer);
        }
    }

    [HarmonyPatch(typeof(GreenhouseDoor), "set_Opened")]
    private static class Open {
        /// <summary>
        /// Only a close (value false) is intercepted. A live, still-authorized crossing keeps the
        /// door open, while an expired or unauthorized one is discarded. After that, any nearby
        /// worker with a loaded view, checked against the door's stored home, keeps it open.
        /// </summary>
        private static void Prefix(GreenhouseDoor __instance, ref bool value) {
            if (value || failed) return;
            try {
                if (crossings.TryGetValue(__instance.Pointer, out var crossing)) {
                    if (Time.unscaledTime < crossing.Expires && Authorized(__instance, crossing.Worker)) { value = true; return; }
                    crossings.Remove(__instance.Pointer);
                }
                if (nearby.TryGetValue(__instance.Pointer, out var entry))
                    foreach (AgentGhost worker in entry.Employees.Values) if (worker.HasLoadedView && Authorized(__instance, worker, entry.Home, entry.Greenhouse)) { value = true; return; }
            } catch (Exception error) { Stop(error); }
        }
    }

    [HarmonyPatch(typeof(GreenhouseArea), nameof(GreenhouseArea.OnDisable))]
    private static class Disable {
        /// <summary>
        /// Releases the area's interior navigation and then drops every crossing and nearby entry
        /// tied to this area. Keys are gathered into removal before deleting.
        /// </summary>
        private static void Prefix(GreenhouseArea __instance) {
            WorkerInteriorNavigation.Release(__instance);
            foreach (var item in crossings) if (item.Value.Area == __instance.Pointer) removal.Add(item.Key);
            foreach (nint key in removal) crossings.Remove(key);
            removal.Clear();
            if (nearby.Count == 0) return;
            foreach (var item in nearby) if (item.Value.Area == __instance.Pointer) removal.Add(item.Key);
            foreach (nint key in removal) nearby.Remove(key);
            removal.Clear();
        }
    }
}

/// <summary>
/// Separate exception types let a catch tell a world that is not ready yet or a blocked route apart
/// from other failures.
/// </summary>
internal sealed class WorkerWorldPendingException : Exception { internal WorkerWorldPendingException(string message) : base(message) {} }
internal sealed class WorkerRouteBlockedException : Exception { internal WorkerRouteBlockedException(string message) : base(message) {} }
