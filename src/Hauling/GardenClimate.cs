using System;
using System.Collections.Generic;
using System.Linq;
using Nivalis.GhostSystem;
using Il2CppInterop.Runtime;
using NivalisUnofficialPatch.Core;

namespace NivalisUnofficialPatch.Hauling;

// Sets greenhouse temperature and humidity from the crops planted in it,
// weighting each crop by its growth rate. A signature of the planted crops per
// home avoids recomputing when nothing changed.
internal static class GardenClimate
{
    private static readonly Dictionary<string, long> signatures = new();

    internal static void Clear()
    {
        signatures.Clear();
    }

    internal static void Update(Nivalis.GreenhouseAreaGhost home, GreenhouseCrew primary)
    {
        // Leave the climate alone with AutomaticClimate off, since the player
        // may be setting it deliberately. Skip conditions the player has not
        // unlocked yet.
        if (!primary.Gardening.AutomaticClimate
            || !Nivalis.Singleton<Nivalis.GreenhouseManager>.Instance.IsConditionsSetupUnlocked())
        {
            // Dropping the stored signature makes the next update with AutomaticClimate on
            // recompute even if the crops are unchanged.
            signatures.Remove(home.Id);
            return;
        }

        var plants = new List<(float T, float H, double Rate)>();
        long signature = 17;
        foreach (var module in home.Modules)
        {
            if (!module.HasValue || !module.Value.Planted)
            {
                continue;
            }

            var item = module.Value.PlantType;
            // Growth duration is in hours, so 2 hours gives 1 / 7200 per second; zero or less
            // gives 0.
            double ratePerSecond = item._growthDuration > 0f ? 1.0 / (item._growthDuration * 3600f) : 0;

            // A plant with no growth duration is left out.
            if (!double.IsFinite(ratePerSecond) || ratePerSecond <= 0)
            {
                continue;
            }

            // Optimal values are scaled by 0.01, so 40 becomes 0.4.
            plants.Add((item._optimalTemperature * 0.01f, item._optimalHumidity * 0.01f, ratePerSecond));
            // Empty modules and skipped plants leave the signature at 17.
            signature = unchecked(signature * 31 + item.Pointer.ToInt64());
            signature = unchecked(signature * 31 + BitConverter.DoubleToInt64Bits(ratePerSecond));
        }

        // The signature ignores the current climate, so later changes to it stay until the crops
        // change.
        if (signatures.TryGetValue(home.Id, out long previous) && previous == signature)
        {
            return;
        }

        float temperature = GardenClimateChoice.Choose(
            home.Temperature,
            plants.Select(static candidate => (candidate.T, candidate.Rate)));
        float humidity = GardenClimateChoice.Choose(
            home.Humidity,
            plants.Select(static candidate => (candidate.H, candidate.Rate)));
        if (home.Temperature != temperature)
        {
            home.Temperature = temperature;
        }
        if (home.Humidity != humidity)
        {
            home.Humidity = humidity;
        }
        signatures[home.Id] = signature;
    }
}
