/*
 * Adds two button actions, QuickSave and QuickLoad, to the game's gameplay action map and keeps
 * their key paths in the BepInEx config rather than in the game's own binding save. Bind must run
 * first so that each shortcut has a Setting. The InitializeInternal postfix then registers the
 * actions, with fixed ids and the configured path as an override. The LoadBindings postfix
 * reapplies the config, and the SaveBindings postfix copies the current path back into the config.
 * Both the load and save hooks pass the game's binding JSON through QuickSaveBindingJson. The
 * shortcuts array, rows list, rollback lists and owner asset are shared static state, and Clear
 * resets all of them.
 */
namespace NivalisUnofficialPatch;

using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.Localization;
using Nivalis.UI.Concrete;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using PlayerInputManager = Nivalis.PlayerInputManager;

internal static partial class QuickSaveInput
{
    /// <summary>
    /// Holds one shortcut's fixed data (config key, menu label, default path and the ids forced
    /// onto its action and binding) together with the runtime objects created for it. Those runtime
    /// objects are null until Initialize succeeds and again after Clear or a failed Initialize.
    /// </summary>
    private sealed class Shortcut(
        string name, string label, string path,
        string actionId, string bindingId)
    {
        internal readonly string Name = name;

        internal readonly string Label = label;

        internal readonly string Default = path;

        internal readonly string ActionId = actionId;

        internal readonly string BindingId = bindingId;

        internal ConfigEntry<string> Setting;

        internal InputAction Action;

        internal InputActionReference Reference;

        internal LocObjRef<LocStringSingle> Text;
    }

    /// <summary>
    /// Index 0 is always QuickSave and index 1 is always QuickLoad; Ready, SavePressed, LoadPressed
    /// and Persist rely on that order.
    /// </summary>
    private static readonly Shortcut[] shortcuts = [
        new("QuickSave", "QUICK SAVE", "<Keyboard>/f5",
            "67470e5c-8a4a-422d-ac90-cf8ac83d742b",
            "55c6b715-73a9-48f5-a461-d3ef6614ea42"),
        new("QuickLoad", "QUICK LOAD", "<Keyboard>/f9",
            "51b8b95b-681c-433b-94e9-66e60b56a16f",
            "a5243883-7db5-4ee5-bc79-ccbc173d19d7")];

    /// <summary>
    /// Records a rebind row added to the Controls menu, so that Initialize can repoint it to a new
    /// action reference and Clear can unregister and destroy it.
    /// </summary>
    private sealed record Row(
        InputRebindUI Binding, Shortcut Shortcut, CanvasBehaviourManager Canvas);

    private static readonly List<Row> rows = [];

    /// <summary>
    /// Actions and references created by an Initialize attempt that has not finished yet.
    /// FinishRollback removes whatever is still listed, and a successful Initialize empties both
    /// lists without removing anything.
    /// </summary>
    private static readonly List<InputAction> rollbackActions = [];

    private static readonly List<InputActionReference> rollbackReferences = [];

    /// <summary>
    /// The input asset the actions were registered on; null means registration is absent or in
    /// progress, which keeps Ready false.
    /// </summary>
    private static InputActionAsset owner;

    internal static bool Ready => owner != null &&
        shortcuts[0].Action != null && shortcuts[1].Action != null;

    /// <summary>
    /// Dereferences the action directly, so callers must check Ready first.
    /// </summary>
    internal static bool SavePressed =>
        shortcuts[0].Action.WasPressedThisFrame();

    internal static bool LoadPressed =>
        shortcuts[1].Action.WasPressedThisFrame();

    /// <summary>
    /// Must run before Initialize, which reads Setting.Value when applying the override. The
    /// description text is chosen by comparing the shortcut's name with "QuickSave".
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        foreach (Shortcut shortcut in shortcuts)
        {
            shortcut.Setting = config.Bind(
                "Controls", shortcut.Name, shortcut.Default,
                shortcut.Name == "QuickSave"
                    ? "Save into Quick Save 1, 2 and 3 in rotation. Change this key in Settings > Controls."
                    : "Load the newest completed quicksave. Unsaved progress is replaced. Change this key in Settings > Controls.");
        }
    }

    /// <summary>
    /// Overrides binding 0, the only binding AddAction gives each action, with the configured path,
    /// so the config value wins over whatever LoadBindings just applied. Shortcuts without an
    /// action are skipped.
    /// </summary>
    private static void Restore()
    {
        foreach (Shortcut shortcut in shortcuts)
        {
            if (shortcut.Action != null)
            {
                shortcut.Action.ApplyBindingOverride(
                    0, shortcut.Setting.Value);
            }
        }
    }

    private static void Persist()
    {
        foreach (Shortcut shortcut in shortcuts)
        {
            if (shortcut.Action != null)
            {
                // The effective path is the override if there is one, otherwise the default. For
                // example, rebinding QuickSave to F6 stores "<Keyboard>/f6"; with no override it
                // stores "<Keyboard>/f5".
                InputBinding binding = shortcut.Action.bindings[0];
                shortcut.Setting.Value = binding.overridePath
                    ?? binding.path;
            }
        }
        // Bind created both entries from the same ConfigFile, so saving through the first shortcut
        // writes both values.
        shortcuts[0].Setting.ConfigFile.Save();
    }

    private static void Strip(PlayerInputManagerSave save)
    {
        if (save != null)
        {
            save.BindingJsonString = QuickSaveBindingJson
                .WithoutQuickSaves(save.BindingJsonString);
        }
    }

    /// <summary>
    /// Each row is torn down in two steps submitted to CleanupRetries. The destruction step throws
    /// until the unregister step has set removed, so the GameObject is never destroyed while still
    /// listed in the Controls UI or the canvas. A row with no canvas starts as removed.
    /// </summary>
    internal static void Clear()
    {
        foreach (Row row in rows)
        {
            // Copies into locals so the closures keep their own row data after rows.Clear below.
            InputRebindUI binding = row.Binding;
            CanvasBehaviourManager canvas = row.Canvas;
            CleanupWork cleanup = new();
            bool removed = canvas == null;
            cleanup.Add("Quicksave binding unregister", () =>
            {
                if (binding != null)
                {
                    binding.GetComponentInParent<ControlsSettingsUI>()
                        ?.controls.Remove(binding);
                    if (canvas != null)
                    {
                        CanvasBehaviourManager
                            .UnregisterRuntimeChildren(
                                binding.transform, canvas);
                    }
                }
                removed = true;
            });
            cleanup.Add("Quicksave binding destruction", () =>
            {
                if (!removed)
                {
                    throw new InvalidOperationException(
                        "Binding row is still registered.");
                }

                if (binding != null)
                {
                    UnityEngine.Object.Destroy(binding.gameObject);
                }
            });
            CleanupRetries.Submit(cleanup);
        }
        rows.Clear();

        foreach (Shortcut shortcut in shortcuts)
        {
            // Disabling the actions, destroying the references and nulling owner makes Ready
            // false, so the next Initialize registers everything again from scratch.
            shortcut.Action?.Disable();
            if (shortcut.Reference != null)
            {
                UnityEngine.Object.Destroy(shortcut.Reference);
            }
            shortcut.Reference = null;
            shortcut.Action = null;
        }
        owner = null;
    }

    /// <summary>
    /// Walks each list from the end and drops each entry right after handling it. If a step throws,
    /// the entries already handled are gone and the rest remain for the next call.
    /// </summary>
    private static void FinishRollback()
    {
        for (int index = rollbackActions.Count - 1;
             index >= 0; index--)
        {
            rollbackActions[index].RemoveAction();
            rollbackActions.RemoveAt(index);
        }

        for (int index = rollbackReferences.Count - 1;
             index >= 0; index--)
        {
            UnityEngine.Object.Destroy(rollbackReferences[index]);
            rollbackReferences.RemoveAt(index);
        }
    }

    private static void Initialize(PlayerInputManager manager)
    {
        InputActionAsset asset = manager.Input.asset;
        // Repeated InputInitialize calls on the same asset, with both actions present, do nothing.
        if (owner == asset && Ready)
        {
            return;
        }
        // Cleared first so that Ready stays false for as long as registration is incomplete or has
        // failed.
        owner = null;

        List<(Shortcut shortcut, InputAction action,
              InputActionReference reference)> registered = [];
        Shortcut current = null;
        InputActionMap map = manager.GameplayControls;
        try
        {
            // Finish any earlier attempt before checking for an
            // existing action name.
            FinishRollback();

            // The Input System does not allow changes to an enabled action map, so registration is
            // refused once any map in the asset is active.
            foreach (InputActionMap existing in asset.actionMaps)
            {
                if (existing.enabled)
                {
                    throw new InvalidOperationException(
                        "Quicksave actions must be registered before input activation.");
                }
            }

            string groups = QuickSaveBindingGroups.Find(
                asset, ["Keyboard", "Mouse"]);
            // An empty group string means no binding group was found for the Keyboard and Mouse
            // devices, and the actions would match no scheme.
            if (groups.Length == 0)
            {
                throw new InvalidOperationException(
                    "Native keyboard control scheme is missing.");
            }
            foreach (Shortcut shortcut in shortcuts)
            {
                // Any existing action with this name, for example one left by an earlier attempt
                // that failed, stops registration instead of creating a duplicate.
                if (map.FindAction(shortcut.Name, false) != null)
                {
                    throw new InvalidOperationException(
                        $"{shortcut.Name} already exists without completed quicksave ownership.");
                }
                // current is set only for the duration of AddAction, so the catch block can find
                // and roll back an action that was added before AddAction threw.
                current = shortcut;
                InputAction action = map.AddAction(
                    shortcut.Name, InputActionType.Button,
                    shortcut.Default, null, null, groups, "Button");
                rollbackActions.Add(action);
                current = null;
                action.m_Id = shortcut.ActionId;

                // The new binding is the last element of the map's binding array. InputBinding is
                // a struct, so the modified copy must be written back, and the lookup table and
                // setup are then refreshed so the map sees the new ids.
                Il2CppReferenceArray<InputBinding> bindings = map.m_Bindings;
                InputBinding binding = bindings[^1];
                binding.m_Id = shortcut.BindingId;
                bindings[^1] = binding;
                map.ClearActionLookupTable();
                map.OnSetupChanged();
                InputActionReference reference =
                    InputActionReference.Create(action);
                rollbackReferences.Add(reference);
                // Applies the configured path as an override on binding 0; Default stays the
                // binding's base path.
                action.ApplyBindingOverride(0, shortcut.Setting.Value);
                registered.Add((shortcut, action, reference));
            }

            // Publishing happens only after both actions exist. A failure while repointing rows or
            // destroying the old reference is reported for that shortcut and does not undo the
            // registration.
            foreach ((Shortcut shortcut, InputAction action,
                      InputActionReference reference) in registered)
            {
                InputActionReference previous = shortcut.Reference;
                shortcut.Action = action;
                shortcut.Reference = reference;
                try
                {
                    foreach (Row row in rows)
                    {
                        if (row.Shortcut == shortcut &&
                            row.Binding != null)
                        {
                            row.Binding.action.actionReference = reference;
                        }
                    }
                    if (previous != null)
                    {
                        UnityEngine.Object.Destroy(previous);
                    }
                }
                catch (Exception exception)
                {
                    ModFaults.Report(
                        "Quicksave Controls refresh", exception);
                }
            }
            // Registration is now committed, so the lists are emptied without removing anything
            // and a later FinishRollback will not undo these actions.
            rollbackActions.Clear();
            rollbackReferences.Clear();
            owner = asset;
        }
        catch (Exception exception)
        {
            InputAction partial = current != null
                ? map.FindAction(current.Name, false) : null;
            if (partial != null)
            {
                rollbackActions.Add(partial);
            }
            // Errors from the rollback are collected with the original one; a single error is
            // rethrown as is, and several are wrapped in an AggregateException.
            List<Exception> errors = [exception];
            try
            {
                FinishRollback();
            }
            catch (Exception rollback)
            {
                errors.Add(rollback);
            }
            // Every shortcut is reset, including one whose earlier action was already published,
            // so Ready stays false until a later Initialize succeeds.
            foreach (Shortcut shortcut in shortcuts)
            {
                shortcut.Action = null;
                shortcut.Reference = null;
            }
            throw errors.Count == 1
                ? exception
                : new AggregateException(
                    "Quicksave input registration and cleanup failed",
                    errors);
        }
    }

    [HarmonyPatch(typeof(PlayerInputManager),
                  nameof(PlayerInputManager.InitializeInternal))]
    private static class InputStart
    {
        /// <summary>
        /// TryCast yields null when the packet is not a PlayerInputManagerSave, and Strip ignores
        /// null.
        /// </summary>
        private static void Prefix(ISavePacket packet)
        {
            if (packet != null)
            {
                QuickSaveInput.Strip(
                    packet.TryCast<PlayerInputManagerSave>());
            }
        }

        /// <summary>
        /// Errors are reported and not rethrown, so the game's input initialization continues
        /// without the quicksave controls.
        /// </summary>
        private static void Postfix(PlayerInputManager __instance)
        {
            try
            {
                QuickSaveInput.Initialize(__instance);
            }
            catch (Exception exception)
            {
                ModFaults.Report(
                    "Quicksave controls unavailable", exception);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerInputManager),
                  nameof(PlayerInputManager.LoadBindings))]
    private static class InputLoad
    {
        private static void Prefix(PlayerInputManagerSave save)
        {
            QuickSaveInput.Strip(save);
        }

        private static void Postfix()
        {
            try
            {
                QuickSaveInput.Restore();
            }
            catch (Exception exception)
            {
                ModFaults.Report(
                    "Quicksave binding restore", exception);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerInputManager),
                  nameof(PlayerInputManager.SaveBindings))]
    private static class InputSave
    {
        /// <summary>
        /// Persist runs first, so the config receives the live paths; the finally block then calls
        /// Strip on the save object even if Persist throws.
        /// </summary>
        private static void Postfix(PlayerInputManagerSave save)
        {
            try
            {
                QuickSaveInput.Persist();
            }
            catch (Exception exception)
            {
                ModFaults.Report(
                    "Quicksave binding save", exception);
            }
            finally
            {
                QuickSaveInput.Strip(save);
            }
        }
    }

    [HarmonyPatch(typeof(ControlsSettingsUI),
                  nameof(ControlsSettingsUI.Start))]
    private static class Controls
    {
        private static void Postfix(ControlsSettingsUI __instance)
        {
            try
            {
                QuickSaveInput.Attach(__instance);
            }
            catch (Exception exception)
            {
                ModFaults.Report(
                    "Quicksave binding menu", exception);
            }
        }
    }

    [HarmonyPatch(typeof(InputRebindUI),
                  nameof(InputRebindUI.UpdateText))]
    private static class Label
    {
        /// <summary>
        /// Returning false skips the game's UpdateText for rows whose GameObject is named "Hvizeu."
        /// plus a shortcut name, so those rows show the fixed Label text instead.
        /// </summary>
        private static bool Prefix(InputRebindUI __instance)
        {
            string name = __instance.gameObject.name;
            foreach (Shortcut shortcut in shortcuts)
            {
                if (name == "Hvizeu." + shortcut.Name)
                {
                    __instance.actionText.text = shortcut.Label;
                    return false;
                }
            }
            return true;
        }
    }
}
