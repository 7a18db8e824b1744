/*
 * Immutable value bundling a venue, an item and four integer figures.
 */
namespace NivalisUnofficialPatch.Hauling;

internal readonly record struct HaulDemand(string Venue, string Item, int Missing, int Priority, int Route, int Capacity);
