namespace NivalisUnofficialPatch;

// Successful "Manager_Buy" notices held per venue until the next summary: every 3 game hours or
// 10 real minutes, shown only while gameplay can show notifications.
internal sealed class ShoppingBatch
{
    private const long GameInterval = 3 * 3600;
    private const double RealInterval = 600;

    private readonly Dictionary<string, List<string>> venues = [];
    private long gameStart;
    private double realStart;

    internal int Total { get; private set; }

    internal void Add(string text, long gameSec, double realSec, string venueGuid)
    {
        if (Total == 0) { gameStart = gameSec; realStart = realSec; }
        if (!venues.TryGetValue(venueGuid, out List<string>? notices)) venues.Add(venueGuid, notices = []);
        notices.Add(text);
        Total++;
    }

    internal void Clear()
    {
        venues.Clear();
        Total = 0;
    }

    // A clock that went back (a loaded save, a new session) restarts the game-time interval.
    internal void Observe(long gameSec)
    {
        if (Total != 0 && gameSec < gameStart) gameStart = gameSec;
    }

    internal void RemoveWhere(Func<string, bool> venue)
    {
        foreach (string guid in venues.Keys.Where(venue).ToList())
        {
            Total -= venues[guid].Count;
            venues.Remove(guid);
        }
    }

    internal bool Due(long gameSec, double realSec, bool canShow) =>
        Total != 0 && canShow &&
        (gameSec - gameStart >= GameInterval || realSec - realStart >= RealInterval);

    internal string Summary() => string.Join("\n", venues.Values.Select(notices =>
        string.Join(", ", notices.GroupBy(n => n, StringComparer.Ordinal)
            .Select(g => g.Count() == 1 ? g.Key : $"{g.Key} ×{g.Count()}"))));
}
