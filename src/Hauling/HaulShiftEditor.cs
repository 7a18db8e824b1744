/*
 * Converts shift times between seconds and a 0–1 slider range covering 08:00 to 26:00 (02:00 the
 * next day) in 36 half-hour steps. Example: Read(0.5, 0.5) gives slot 18 for both ends. The end is
 * raised to 19, which returns (61200, 63000), a shift from 17:00 to 17:30.
 */
using System;
using System.IO;
using HarmonyLib;
using Nivalis;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisUnofficialPatch.Hauling
{
    /// <summary>
    /// Greenhouse-owned shift editing.
    /// </summary>
    internal static class HaulShiftEditor
    {
        internal const int First = 8 * 3600, Last = 26 * 3600, Step = 1800;
        internal static float Normalized(int seconds)
            => (seconds - First) / (float)(Last - First);

        internal static (int Start, int End) Read(float start, float end)
        {
            if (!float.IsFinite(start) || !float.IsFinite(end)) throw new InvalidDataException("Invalid shift selection.");
            int left = Math.Clamp((int)Math.Round(Math.Clamp(start, 0, 1) * 36), 0, 35);
            // The end is kept at least one step after the start, so a shift is never empty.
            int right = Math.Clamp((int)Math.Round(Math.Clamp(end, 0, 1) * 36), left + 1, 36);
            return (First + left * Step, First + right * Step);
        }
    }
}
