/*
 * Adds localization strings under a given guid when they are missing, and relabels the three
 * "Quick Save" slots in a save or load panel so that each slot shows its own name.
 */
namespace NivalisUnofficialPatch;
using System;
using System.IO;
using Nivalis;
using Nivalis.Localization;
using TMPro;
using UnityEngine;

internal static class QuickSaveLabels
{
    internal static void Ensure(
        LocObjectsDB database, string guid, string text)
    {
        // An existing guid is left unchanged, so calling this again does not replace the text.
        if (!database.Pairs.ContainsKey(guid))
        {
            database.AddNewObjWithGuid(guid,
                new LocStringSingle { Text = text });
        }
    }

    internal static void Refresh(UIPanel panel)
    {
        foreach (SaveSlotUi slot in panel
            .GetComponentsInChildren<SaveSlotUi>(true))
        {
            // The extension is dropped, so only slots whose file name is exactly one of the three
            // quicksave names are relabeled.
            string name = Path.GetFileNameWithoutExtension(slot._saveName);
            if (name is not "Quick Save 1" and
                not "Quick Save 2" and not "Quick Save 3")
            {
                continue;
            }

            slot.slotName.text = name;
            string day = slot.dayName.text;
            // The check keeps repeated refreshes from adding the prefix twice. For example, "Day
            // 4" becomes "Quick Save 2 · Day 4" once and is then left alone, and a blank day shows
            // just "Quick Save 2".
            if (day != name && !day.StartsWith(name + " · ",
                StringComparison.Ordinal))
            {
                slot.dayName.text = string.IsNullOrWhiteSpace(day)
                    ? name : name + " · " + day;
            }
        }
    }
}
