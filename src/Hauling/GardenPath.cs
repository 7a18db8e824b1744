/*
 * Finds a walkable route between two 3D points with an A* search over a grid in the XZ plane whose
 * cells are sampled only when needed. The caller supplies a floor-height lookup and an edge test
 * for straight segments. The grid covers the box around both endpoints, padded by 6 units on each
 * side, and each cell's floor is sampled at most once. The endpoints are snapped to the floor and
 * joined directly when the edge test allows; otherwise each is attached to a nearby cell before
 * the search. The result leaves out the start point and ends with the goal, and null means no
 * route or invalid input.
 */
namespace NivalisUnofficialPatch.Hauling
{
    // This small grid gives a connected route around static obstacles.
    internal static class GardenPath
    {
        internal readonly record struct Point(float X, float Y, float Z);

        internal static List<Point> Find(
            Point start, Point goal, Func<float, float, float?> floor,
            Func<Point, Point, bool> edge, float cell = .35f, int limit = 8192)
        {
            // Summing all six coordinates folds them into one finiteness check, because any NaN or
            // infinity makes the sum non-finite; so do finite values large enough to overflow it.
            if (!float.IsFinite(start.X + start.Y + start.Z
                    + goal.X + goal.Y + goal.Z)
                || !float.IsFinite(cell) || cell <= 0 || limit <= 0) return null;
            // The origin sits 6 units below the smaller coordinate, and the 12 added below gives 6
            // units of margin beyond both endpoints.
            float minX = Math.Min(start.X, goal.X) - 6f;
            float minZ = Math.Min(start.Z, goal.Z) - 6f;
            // Example: X from 0 to 10 with cell .35 gives ceil(22 / .35) = 63, plus 1, so 64
            // columns.
            int width = (int)Math.Ceiling((Math.Abs(start.X - goal.X) + 12f) / cell) + 1;
            int depth = (int)Math.Ceiling((Math.Abs(start.Z - goal.Z) + 12f) / cell) + 1;
            // With the default cell this rejects endpoints more than about 54.85 units apart on
            // either axis.
            if (width > 192 || depth > 192) return null;
            var startY = floor(start.X, start.Z);
            var goalY = floor(goal.X, goal.Z);
            // Each endpoint needs a finite floor within .3 of its given height.
            if (startY == null || goalY == null || !float.IsFinite(startY.Value + goalY.Value)
                || Math.Abs(startY.Value - start.Y) > .3f
                || Math.Abs(goalY.Value - goal.Y) > .3f) return null;
            // Snapping to the floor makes the edge tests and costs use the same heights as the
            // grid points.
            start = start with { Y = startY.Value };
            goal = goal with { Y = goalY.Value };
            if (edge(start, goal)) return new List<Point> { goal };
            // Keyed by x * depth + z; cells without a floor are stored as null so they are never
            // sampled again.
            var points = new Dictionary<int, Point?>();
            Point? At(int x, int z)
            {
                // Cells outside the grid return null and are not cached.
                if (x < 0 || z < 0 || x >= width || z >= depth) return null;
                // Example: with depth 64, cell (3, 5) has key 197, which the search decodes with
                // key / depth and key % depth.
                int key = x * depth + z;
                if (points.TryGetValue(key, out var known)) return known;
                float coordinateX = minX + x * cell;
                float coordinateZ = minZ + z * cell;
                float? y = floor(coordinateX, coordinateZ);
                Point? created = y != null && float.IsFinite(y.Value)
                    ? new Point(coordinateX, y.Value, coordinateZ) : null;
                points[key] = created;
                return created;
            }
            // Searches the 5 by 5 block around the rounded cell and keeps the closest point that
            // is within .8 units (squared .64) and passes the edge test. It returns -1 if none
            // qualifies, and on ties the first found wins.
            int Nearest(Point point)
            {
                int originX = (int)Math.Round((point.X - minX) / cell);
                int originZ = (int)Math.Round((point.Z - minZ) / cell);
                int best = -1;
                float bestDistance = float.MaxValue;
                for (int x = -2; x <= 2; x++)
                {
                    for (int z = -2; z <= 2; z++)
                    {
                        Point? candidate = At(originX + x, originZ + z);
                        if (candidate == null) continue;
                        Point candidateValue = candidate.Value;
                        float distance = Squared(point, candidateValue);
                        if (distance >= bestDistance || distance > .64f
                                || !edge(point, candidateValue)) continue;
                        best = (originX + x) * depth + originZ + z;
                        bestDistance = distance;
                    }
                }
                return best;
            }
            int startKey = Nearest(start);
            int endKey = Nearest(goal);
            if (startKey < 0 || endKey < 0) return null;
            // cost holds the best known path length from the start cell, and previous holds the
            // back links used to rebuild the route.
            var cost = new Dictionary<int, float> { [startKey] = 0f };
            var previous = new Dictionary<int, int>();
            var visited = new HashSet<int>();
            var queue = new PriorityQueue<int, float>();
            queue.Enqueue(startKey, 0f);
            // limit caps the number of distinct cells expanded; running out of queue or reaching
            // the cap ends at the null return.
            while (queue.Count != 0 && visited.Count < limit)
            {
                int key = queue.Dequeue();
                // A cell can be queued more than once after its cost drops, so later copies are
                // skipped here.
                if (!visited.Add(key)) continue;
                Point current = points[key]!.Value;
                if (key == endKey)
                {
                    // The last segment to the goal is rechecked, and a failure ends the search
                    // instead of trying another cell.
                    if (!edge(current, goal)) return null;
                    // The route is collected backwards from the goal through the back links to the
                    // start cell, which has no back link, and then reversed.
                    var reversed = new List<Point> { goal, current };
                    while (previous.TryGetValue(key, out key))
                        reversed.Add(points[key]!.Value);
                    reversed.Reverse();
                    return reversed;
                }
                int x = key / depth;
                int z = key % depth;
                for (int offsetX = -1; offsetX <= 1; offsetX++)
                {
                    for (int offsetZ = -1; offsetZ <= 1; offsetZ++)
                    {
                        // The two loops visit the eight neighbours, with the cell itself skipped.
                        if (offsetX == 0 && offsetZ == 0) continue;
                        int nextX = x + offsetX;
                        int nextZ = z + offsetZ;
                        int nextKey = nextX * depth + nextZ;
                        if (visited.Contains(nextKey)) continue;
                        var candidate = At(nextX, nextZ);
                        // A step that changes height by more than .3 is treated as impassable.
                        if (candidate == null
                            || Math.Abs(candidate.Value.Y - current.Y) > .3f) continue;
                        // A diagonal move needs floor on both orthogonal cells it passes between,
                        // which stops it from cutting corners.
                        if (offsetX != 0 && offsetZ != 0
                                && (At(x + offsetX, z) == null || At(x, z + offsetZ) == null))
                            continue;
                        Point later = candidate.Value;
                        if (!edge(current, later)) continue;
                        // The path cost adds the 3D Euclidean length of each step.
                        float next = cost[key] + MathF.Sqrt(Squared(current, later));
                        if (cost.TryGetValue(nextKey, out float known) && known <= next)
                            continue;
                        cost[nextKey] = next;
                        previous[nextKey] = key;
                        // The priority adds the straight-line distance to the goal to the path
                        // cost.
                        queue.Enqueue(nextKey, next + MathF.Sqrt(Squared(later, goal)));
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the squared distance so callers can compare against squared thresholds without a
        /// square root.
        /// </summary>
        private static float Squared(Point a, Point b)
        {
            return (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)
                + (a.Z - b.Z) * (a.Z - b.Z);
        }
    }
}
