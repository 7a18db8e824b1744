/*
 * Polls the quicksave shortcuts and performs one save or load request at most once per second, and
 * only during ordinary gameplay. Saves rotate through the slots that QuickSaveSlots manages, with
 * their state kept in a JSON file in the plugin's config folder. Loads pick the newest slot that
 * passes Validate. Results and refusals are shown as game notifications, and Harmony postfixes on
 * the save and load menus relabel the quicksave slots.
 */
namespace NivalisUnofficialPatch;

using Nivalis;
using Nivalis.Localization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System;
using System.IO;

internal static class QuickSaves
{
    /// <summary>
    /// Set for the duration of one request, so a call to Tick made while a save or load is still
    /// running is ignored.
    /// </summary>
    private static bool busy;

    /// <summary>
    /// Once reading the key presses throws, it is set and never cleared in this class, so polling
    /// stops for the rest of the session.
    /// </summary>
    private static bool inputFault;

    /// <summary>
    /// Unscaled time, in seconds, before which new presses are ignored. A press at 10.2 s blocks
    /// requests until 11.2 s, and this holds even when the state check then refuses the request.
    /// </summary>
    private static float nextRequest;

    internal static void Tick()
    {
        if (busy || inputFault || !QuickSaveInput.Ready)
        {
            return;
        }
        bool save, load;
        try
        {
            save = QuickSaveInput.SavePressed;
            load = QuickSaveInput.LoadPressed;
        }
        catch (Exception exception)
        {
            inputFault = true;
            ModFaults.Report("Quicksave input stopped", exception);
            return;
        }
        // When both keys are pressed in the same frame, the save branch below wins.
        if ((!save && !load) || Time.unscaledTime < nextRequest)
        {
            return;
        }
        nextRequest = Time.unscaledTime + 1f;
        busy = true;
        try
        {
            PlayerInputManager input =
                Singleton<PlayerInputManager>.Instance;
            // Every one of these conditions must allow the request: gameplay is initialized, no
            // load or unload is running, the save system is ready, gameplay controls are enabled,
            // no rebind is in progress, no save or menu-shortcut block is active, the local
            // character can move and time is not paused. If any one fails, the request is refused
            // with a notice.
            if (!Singleton<GameSceneManager>.InstanceExist() ||
                !Singleton<GameSceneManager>.Instance
                    .IsGameplayInitialized ||
                Singleton<GameSceneManager>.Instance.IsLoading ||
                GameSceneManager.IsUnloadingGameplay ||
                !Singleton<SerializationManager>.InstanceExist() ||
                Singleton<SerializationManager>.Instance.IsInitializing ||
                !input.GameplayControls.enabled ||
                input.isRebind || input.PreventSaving.Value ||
                input.PreventAllMenuShortcuts.Value ||
                input.PreventGameplayMenuShortcuts.Value ||
                !Singleton<PlayerManager>.Instance.LocalPlayer
                    .Character.Controller.CanMove ||
                Singleton<TimeOfDayManager>.Instance.IsPaused)
            {
                Notify("Save and load are unavailable right now. Return to normal gameplay first.");
                return;
            }

            QuickSaveSlots slots = new(
                Application.persistentDataPath,
                System.IO.Path.Combine(Paths.ConfigPath,
                    "NivalisUnofficialPatch",
                    "QuickSaves.json"));
            if (save)
            {
                // Validate is passed along with the save callback, and the slot name returned by
                // Save is shown in the notice.
                Notify(slots.Save(name => Singleton<
                        SerializationManager>.Instance
                        .Save(name, false),
                        Validate) + " saved.");
            }
            else
            {
                // Slots that fail Validate are reported and skipped; null means no slot passed.
                string name = slots.Latest(Validate, (failed, exception) =>
                {
                    ModFaults.Report(
                        failed + " skipped", exception);
                });
                if (name == null)
                {
                    Notify("No completed quicksave is available. Use Quick Save first.");
                    return;
                }
                Singleton<SerializationManager>.Instance.Load(name);
            }
        }
        catch (Exception exception)
        {
            ModFaults.Report(
                save ? "Quicksave failed" : "Quickload failed",
                exception);
            // The exception message is shown to the player as well as being reported.
            Notify(exception.Message);
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Throws when the game does not know the save name, before ManagerPolicies gets to check the
    /// save.
    /// </summary>
    private static void Validate(string name)
    {
        if (!Singleton<SerializationManager>.Instance.DoesSaveExist(name))
        {
            throw new InvalidDataException(
                "The game could not find " + name + ".");
        }

        ManagerPolicies.Validate(name);
    }

    /// <summary>
    /// Does nothing when no NotificationManager exists, and reports errors instead of throwing
    /// them, so a failed notice never interrupts Tick.
    /// </summary>
    private static void Notify(string message)
    {
        try
        {
            if (Singleton<NotificationManager>.InstanceExist())
            {
                Singleton<NotificationManager>.Instance.CreateMessage(
                    "Quicksave", message, null);
            }
        }
        catch (Exception exception)
        {
            ModFaults.Report("Quicksave notification", exception);
        }
    }

    /// <summary>
    /// Catches relabeling errors so they do not escape the Show postfixes below.
    /// </summary>
    private static void RefreshLabels(UIPanel panel)
    {
        try
        {
            QuickSaveLabels.Refresh(panel);
        }
        catch (Exception exception)
        {
            ModFaults.Report("Quicksave slot labels", exception);
        }
    }

    [HarmonyPatch(typeof(SaveUI), nameof(SaveUI.Show))]
    private static class SaveLabels
    {
        private static void Postfix(SaveUI __instance)
        {
            QuickSaves.RefreshLabels(__instance);
        }
    }

    [HarmonyPatch(typeof(LoadUI), nameof(LoadUI.Show))]
    private static class LoadLabels
    {
        private static void Postfix(LoadUI __instance)
        {
            QuickSaves.RefreshLabels(__instance);
        }
    }
}
