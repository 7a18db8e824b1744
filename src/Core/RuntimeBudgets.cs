namespace NivalisUnofficialPatch.Core;

// Deferred work in arrival order, one entry per instance id.
internal sealed class WorkBudget<T>
{
    private readonly LinkedList<(int Id, T Item)> order = new();
    private readonly Dictionary<int, LinkedListNode<(int Id, T Item)>> byId = [];
    private readonly int capacity;

    internal WorkBudget(int capacity = 512) => this.capacity = capacity;

    internal int Count => byId.Count;

    internal bool Add(int id, T item)
    {
        if (byId.TryGetValue(id, out var node)) { node.Value = (id, item); return true; }
        if (byId.Count >= capacity) return false;
        byId.Add(id, order.AddLast((id, item)));
        return true;
    }

    internal void Cancel(int id)
    {
        if (byId.Remove(id, out var node)) order.Remove(node);
    }

    internal bool Take(out T item)
    {
        var first = order.First;
        if (first == null) { item = default!; return false; }
        order.RemoveFirst();
        byId.Remove(first.Value.Id);
        item = first.Value.Item;
        return true;
    }

    internal void Clear() { order.Clear(); byId.Clear(); }
}

internal static class AnimationPhase
{
    // Length of the next stepped interval: it ends on this character's own phase slot of the step,
    // so characters sharing a step update on different frames while keeping the average cadence.
    internal static int Next(int frame, int instanceId, int step)
    {
        if (step <= 1) return step;
        uint hash = unchecked((uint)instanceId * 2654435761u);
        int phase = (int)((hash ^ hash >> 16) % (uint)step);
        int offset = ((phase - (frame + step) % step) % step + step) % step;
        if (offset > step / 2) offset -= step;
        return step + offset;
    }
}
