/*
 * Runs named cleanup actions and retries the ones that throw. CleanupWork.Run tries each remaining
 * step once, drops those that succeed and reports those that fail. CleanupRetries.Submit runs the
 * work at once and queues it if steps remain. Tick, called repeatedly, reruns each queued item at
 * most once per second, up to three times, then reports exhaustion and leaves the item queued.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace NivalisUnofficialPatch;

internal sealed class CleanupWork
{
    private readonly List<(string Name, Action Action)> steps = new();

    internal int Remaining => steps.Count;

    internal void Add(string name, Action action) => steps.Add((name, action));

    internal bool Run()
    {
        // The index advances only on failure, because RemoveAt shifts the next step into position
        // i.
        for (var i = 0; i < steps.Count;)
        {
            var step = steps[i];
            try
            {
                step.Action();
                steps.RemoveAt(i);
            }
            catch (Exception error)
            {
                ModFaults.Report(step.Name, error);
                i++;
            }
        }
        // True once every step has succeeded; work with no steps counts as done.
        return steps.Count is 0;
    }
}

internal static class CleanupRetries
{
    private sealed class Pending
    {
        internal CleanupWork Work;
        /// <summary>
        /// A Stopwatch timestamp; adding Frequency, the ticks per second, gives a time one second
        /// later.
        /// </summary>
        internal long Due;
        internal int Left = 3;
    }

    private static readonly List<Pending> pending = new();

    internal static bool HasPending => pending.Count is not 0;
    internal static string Status => pending.Count is 0 ? "" :
        "Some cleanup could not finish. See the log for the affected controls or resources. Restart the game before unloading the patch.";
    /// <summary>
    /// Exhausted items stay queued, so they count toward this limit of 256.
    /// </summary>
    internal static bool CanCreate => pending.Count < 256;

    internal static void Submit(CleanupWork work)
    {
        if (work.Run()) return;
        Retry(work);
    }

    internal static void Retry(CleanupWork work)
    {
        pending.Add(new Pending { Work = work,
            Due = Stopwatch.GetTimestamp() + Stopwatch.Frequency });
    }

    internal static void RetireCompleted(CleanupWork work)
    {
        // Only work with no steps left is removed, together with every queued entry for it.
        if (work.Remaining is not 0) return;
        for (var i = pending.Count - 1; i >= 0; i--) if (ReferenceEquals(pending[i].Work, work)) pending.RemoveAt(i);
    }

    internal static void Tick()
    {
        if (pending.Count is 0) return;
        var now = Stopwatch.GetTimestamp();
        // Iterating backwards lets RemoveAt run without skipping items.
        for (var i = pending.Count - 1; i >= 0; i--)
        {
            var item = pending[i];
            // Exhausted items are skipped but kept, so HasPending and Status keep reporting them.
            if (item.Left is 0 || now < item.Due) continue;
            --item.Left;
            item.Due = now + Stopwatch.Frequency;
            if (item.Work.Run()) pending.RemoveAt(i);
            else if (item.Left is 0)
                ModFaults.Report("Cleanup retry exhaustion", new InvalidOperationException(
                    "Cleanup stopped after three retries; unresolved native state retained. Restart is required before creating more affected controls."));
        }
    }
}
