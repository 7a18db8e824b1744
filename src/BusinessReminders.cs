/*
 * Hides automatic business reminder rows on the active journal HUD behind a config toggle, taking
 * the toggle's initial value from an older HUD config file. Each Refresh passes through a prefix
 * and a postfix. The prefix re-shows whatever the previous pass hid. The last-priority postfix
 * hides venue rows and, when no tracked quest row is active, sets the entries group to zero alpha.
 * What was hidden is kept per UI instance so it can be put back. Further patches re-run Refresh
 * after ShowAnimated and drop the record in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Nivalis;
using Nivalis.UI;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisUnofficialPatch;

internal static class BusinessReminders
{
    internal static ConfigEntry<bool> Hide;

    internal static void Bind(ConfigFile config)
    {
        // Defaults to hiding when the old file is absent, larger than 65536 bytes, unreadable or
        // lacks a parsable value.
        var oldValue = true;
        var oldPath = Path.Combine(Paths.ConfigPath, "cyvevia.nivalis.trackedquestshud.cfg");
        try
        {
            if (File.Exists(oldPath) && new FileInfo(oldPath).Length <= 65536)
            {
                var section = "";
                foreach (var rawLine in File.ReadLines(oldPath))
                {
                    var line = rawLine.Trim();
                    // A bracketed line switches the current section; only lines inside the HUD
                    // section are examined, and a later matching key overrides an earlier one.
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (section is "HUD")
                    {
                        // Splitting into at most two parts keeps any further '=' characters in the
                        // value.
                        var parts = line.Split('=', 2);
                        if (parts.Length is 2 && parts[0].Trim() == "HideBusinessReminders" &&
                            bool.TryParse(parts[1].Trim(), out var value)) oldValue = value;
                    }
                }
            }
        }
        catch (Exception error)
        {
            Plugin.ModLog.LogWarning($"Could not read retired HUD preference; default used: {error.Message}");
        }

        // The old value only seeds the default; an entry already saved in this plugin's config
        // keeps its stored value.
        Hide = config.Bind("HUD", "HideBusinessReminders", oldValue,
            "Hide automatic business reminders on the HUD. Native quest filtering remains authoritative.");
    }
}

[HarmonyPatch(typeof(ActiveJournalEntriesUi), "Refresh")]
internal static class BusinessReminderRefresh
{
    private sealed class HiddenState
    {
        /// <summary>
        /// The entries group's alpha before it was zeroed; null means alpha was not changed.
        /// </summary>
        internal float? Alpha;
        internal readonly List<GameObject> Rows = [];
    }

    /// <summary>
    /// One record per UI, keyed by instance ID; present only while something is hidden.
    /// </summary>
    private static readonly Dictionary<int, HiddenState> hidden = new();

    internal static void RefreshVisible()
    {
        if (ApplicationState.IsQuitting) return;
        try
        {
            // Passing true includes inactive UI objects.
            foreach (var ui in UnityEngine.Object.FindObjectsOfType<ActiveJournalEntriesUi>(true))
                if (ui != null) ui.Refresh();
        }
        catch (Exception error)
        {
            Plugin.ModLog.LogError($"Business reminder refresh failed: {error}");
        }
    }

    internal static void RestoreVisible()
    {
        // Passing true as __runOriginal lets Prefix undo the hidden state directly, outside a
        // Harmony call.
        foreach (var ui in UnityEngine.Object.FindObjectsOfType<ActiveJournalEntriesUi>(true))
            if (ui != null) Prefix(ui, true);
        hidden.Clear();
    }

    internal static void Forget(ActiveJournalEntriesUi ui) => hidden.Remove(ui.GetInstanceID());

    [HarmonyPrefix]
    internal static void Prefix(ActiveJournalEntriesUi __instance, bool __runOriginal)
    {
        // Removing the record first means each hidden set is restored at most once; when an
        // earlier prefix skips the original, nothing is restored.
        if (!__runOriginal || !hidden.Remove(__instance.GetInstanceID(), out var state)) return;
        foreach (var row in state.Rows) if (row != null) row.SetActive(true);
        // Alpha is put back only if it is still zero, so a value set elsewhere in the meantime is
        // kept.
        if (state.Alpha is { } alpha && __instance.entriesGroup != null && __instance.entriesGroup.alpha == 0f)
            __instance.entriesGroup.alpha = alpha;
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    internal static void Postfix(ActiveJournalEntriesUi __instance, bool __runOriginal)
    {
        if (!__runOriginal || ApplicationState.IsQuitting || !__instance.IsVisible ||
            !BusinessReminders.Hide.Value || __instance.entriesGroup == null ||
            __instance.questList == null || __instance.venueQuestList == null) return;

        var state = new HiddenState();
        var reminders = __instance.venueQuestList;
        for (var i = 0; i < reminders.DisplayedCount; i++)
        {
            var row = reminders.GetItem(i).GameObject;
            // Rows already inactive are not recorded, so a later restore will not activate rows
            // hidden for other reasons.
            if (!row.activeSelf) continue;
            state.Rows.Add(row);
            row.SetActive(false);
        }

        var trackedVisible = false;
        for (var i = 0; i < __instance.questList.DisplayedCount; i++)
            trackedVisible |= __instance.questList.GetItem(i).GameObject.activeSelf;
        // The whole group is faded only when no tracked quest row is active, e.g. when only
        // reminder rows were showing.
        if (!trackedVisible && __instance.entriesGroup.alpha != 0f)
        {
            state.Alpha = __instance.entriesGroup.alpha;
            __instance.entriesGroup.alpha = 0f;
        }

        // A record is stored only when something changed, replacing any earlier one for the same
        // UI.
        if (state.Rows.Count is not 0 || state.Alpha.HasValue)
        {
            hidden[__instance.GetInstanceID()] = state;
            // The layout is rebuilt at once so the remaining rows close the gaps left by the
            // hidden ones.
            if (state.Rows.Count is not 0)
                LayoutRebuilder.ForceRebuildLayoutImmediate(__instance.entryParent);
        }
    }
}

[HarmonyPatch(typeof(ActiveJournalEntriesUi), "ShowAnimated")]
internal static class BusinessReminderShow
{
    private static void Postfix(ActiveJournalEntriesUi __instance)
    {
        // Refreshing after the animated show lets the postfix apply hiding to the newly shown
        // entries.
        if (!ApplicationState.IsQuitting && __instance.IsVisible) __instance.Refresh();
    }
}

[HarmonyPatch(typeof(ActiveJournalEntriesUi), "OnDestroy")]
internal static class BusinessReminderDestroy
{
    /// <summary>
    /// Drops the record so a destroyed UI is not kept in the dictionary.
    /// </summary>
    private static void Prefix(ActiveJournalEntriesUi __instance) =>
        BusinessReminderRefresh.Forget(__instance);
}
