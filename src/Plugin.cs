/*
 * A BepInEx IL2CPP plugin that installs its Harmony hooks only after a native compatibility check
 * passes and the SHA-256 of the loaded GameAssembly.dll matches one supported build. LoadHooks
 * copies configuration into static flags that the patches read, starts the subsystems and adds
 * pump components. LiveSettingsChanged refreshes those flags while the game runs. Unload refuses
 * while any subsystem still has work or state outstanding, then tears everything down in order.
 * PerformanceCompatibility decides per feature whether this plugin or a peer plugin owns
 * performance work; PlayerGuiLayout and ProjectorPatch are hooks gated by that ownership and by
 * the flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using NivalisCompatibility;
using Nivalis;
using NivalisUnofficialPatch.Core;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisUnofficialPatch;

/// <summary>
/// Keeps one ownership session shared by all features. It also keeps a problem string per feature,
/// indexed by casting the feature to int, so every PerformanceFeature value must be below
/// PeerSections.Length.
/// </summary>
internal static class PerformanceCompatibility
{
    internal const string PeerId = "pelnetor.nivalisperformancefix";
    internal static PerformanceOwnership Session;
    /// <summary>
    /// A null entry means the feature's hook was verified; any other text is reported as the
    /// problem.
    /// </summary>
    static readonly string[] problems = new string[PerformanceOwnership.PeerSections.Length];

    internal static void Health(PerformanceFeature feature, string problem) =>
        problems[(int)feature] = problem;
    /// <summary>
    /// A problem is only shown for features this plugin owns; for a feature the peer owns, null is
    /// passed, so a stale local problem never leaks into its status.
    /// </summary>
    internal static string Status(PerformanceFeature feature) =>
        Session.Status(feature, Owns(feature) ? problems[(int)feature] : null);
    /// <summary>
    /// False until Start has created the session, so hooks whose Prepare calls this before Start
    /// never install.
    /// </summary>
    internal static bool Owns(PerformanceFeature feature) => Session != null && Session.Owns(feature);

    internal static void Start(ConfigFile config)
    {
        // Every feature reports "Starting" until Verify or a runtime fault replaces it, so an
        // owned feature that was never verified cannot look healthy.
        Array.Fill(problems, "Starting");
        bool available = IL2CPPChainloader.Instance.Plugins.TryGetValue(PeerId, out BepInEx.PluginInfo peer);
        // Null when the peer is absent or its instance is not a BasePlugin; the session receives
        // that null alongside the availability flag.
        ConfigFile peerConfig = (peer?.Instance as BasePlugin)?.Config;
        ConfigEntry<bool> migrated = config.Bind("Compatibility", "OwnershipMigrated", false,
            "Internal migration marker; ownership selectors replace legacy enable switches.");
        config.Bind("Performance", "StaggerDistantAnimation", true,
            "Spread distant walking updates when Unofficial Patch owns animation.");
        // Every peer section is passed as validated.
        bool[] validatedPeer = Enumerable.Repeat(true, PerformanceOwnership.PeerSections.Length).ToArray();
        // The ownership record is stored in a subfolder next to this plugin's config file.
        // Warnings go to Plugin.ModLog, which LoadVerified assigns before LoadHooks calls this
        // method.
        Session = new PerformanceOwnership(config, peerConfig, available, validatedPeer,
            Path.Combine(Path.GetDirectoryName(config.ConfigFilePath), "NivalisUnofficialPatch",
                "PerformanceCompatibility.json"), message => Plugin.ModLog.LogWarning(message));
        // The marker is written and saved once, on the first run, so later sessions see it already
        // set.
        if (!migrated.Value)
        {
            migrated.Value = true;
            config.Save();
        }
        foreach (PerformanceFeature feature in Enum.GetValues<PerformanceFeature>())
            Plugin.ModLog.LogInfo($"{feature}: {Status(feature)}");
    }

    /// <summary>
    /// Must run after featureHooks.Install. Otherwise no owners are found on the hooked methods,
    /// and every owned feature is marked "Hook not installed".
    /// </summary>
    internal static void VerifyHooks()
    {
        Verify(PerformanceFeature.Animation, typeof(Nivalis.Character), "DoLateUpdate");
        Verify(PerformanceFeature.PausedAnimation, typeof(Nivalis.Character), "UpdateAll");
        Verify(PerformanceFeature.PlayerGuiLayout, typeof(PlayerCharacterController), "OnEnable");
    }

    internal static void Stop() => Session?.Dispose();

    /// <summary>
    /// Accepts a Harmony owner equal to the plugin id, or one starting with its feature prefix. For
    /// example, an owner ending in ".feature.Animation" clears the problem to null. A missing
    /// method or an unpatched method gives null patch info, which makes the comparison fail and
    /// records "Hook not installed".
    /// </summary>
    internal static void Verify(PerformanceFeature feature, Type type, string name)
    {
        if (!Owns(feature)) return;
        MethodInfo method = AccessTools.Method(type, name);
        var info = method == null ? null : HarmonyLib.Harmony.GetPatchInfo(method);
        Health(feature, info?.Owners.Any(owner =>
            owner == "cyvevia.nivalis.unofficialpatch" || owner.StartsWith("cyvevia.nivalis.unofficialpatch.feature.",
            StringComparison.Ordinal)) == true ? null : "Hook not installed");
    }
}

/// <summary>
/// Turns useGUILayout off on enabled player controllers, one frame after they are enabled, and
/// turns it back on when they are disabled or when the plugin unloads.
/// </summary>
[HarmonyPatch(typeof(PlayerCharacterController), nameof(PlayerCharacterController.OnEnable))]
internal static class PlayerGuiLayout
{
    /// <summary>
    /// Original is the controller's useGUILayout value at enable time. Applied marks that this code
    /// has written false, and EnabledFrame delays that write.
    /// </summary>
    sealed class State { internal PlayerCharacterController Owner; internal bool Original, Applied; internal int EnabledFrame; }
    readonly static Dictionary<int, State> owned = new();
    /// <summary>
    /// owned and pending are keyed by Unity instance id. retired is scratch space so Clear can
    /// remove keys without changing owned while it enumerates it.
    /// </summary>
    readonly static List<int> pending = new(), retired = new();
    /// <summary>
    /// Latches after any setup or application exception. New controllers are then ignored, and
    /// pending ones are restored instead of changed.
    /// </summary>
    static bool failed;
    internal static bool HasPending => pending.Count != 0;

    /// <summary>
    /// Harmony skips the patch entirely when the feature is not owned at install time.
    /// </summary>
    static bool Prepare() => PerformanceCompatibility.Owns(PerformanceFeature.PlayerGuiLayout);
    static void Postfix(PlayerCharacterController __instance)
    {
        try
        {
            if (failed || !PerformanceCompatibility.Owns(PerformanceFeature.PlayerGuiLayout)) return;
            int id = __instance.GetInstanceID();
            // A controller that is still owned is not recorded twice, even if OnEnable runs again.
            if (owned.ContainsKey(id)) return;
            // At most four controllers are tracked; any further ones keep their native layout.
            if (owned.Count >= 4) { Plugin.ModLog.LogWarning("Player GUI layout ownership limit reached; this controller keeps native layout."); return; }
            owned.Add(id, new State { Owner = __instance, Original = __instance.useGUILayout, EnabledFrame = Time.frameCount });
            pending.Add(id);
        }
        catch (Exception exception)
        {
            failed = true;
            PerformanceCompatibility.Health(PerformanceFeature.PlayerGuiLayout, exception.Message);
            ModFaults.Report("Player GUI layout setup", exception);
        }
    }

    internal static void ApplyPending()
    {
        if (pending.Count == 0) return;
        int frame = Time.frameCount;
        // Walking backwards lets RemoveAt drop the current entry without shifting entries not yet
        // visited.
        for (int index = pending.Count - 1; index >= 0; index--)
        {
            int id = pending[index];
            bool exists = owned.TryGetValue(id, out State state);
            // An entry enabled on the current frame stays pending. Enabled on frame 100, it is
            // skipped by a call on frame 100 and applied on frame 101 or later.
            if (exists && state.EnabledFrame == frame) continue;
            pending.RemoveAt(index);
            // The id may already be gone because OnDisable restored it; then it is only dropped
            // from pending.
            if (!exists) continue;
            try
            {
                // Unity's overloaded equality makes a destroyed controller compare equal to null,
                // so its entry is forgotten without touching it.
                if (state.Owner == null) { owned.Remove(id); continue; }
                if (failed || !PerformanceCompatibility.Owns(PerformanceFeature.PlayerGuiLayout)) { Restore(id); continue; }
                // Applied is set before the write, so a later Restore still considers this
                // controller if the write throws.
                state.Applied = true;
                state.Owner.useGUILayout = false;
            }
            catch (Exception exception)
            {
                failed = true;
                PerformanceCompatibility.Health(PerformanceFeature.PlayerGuiLayout, exception.Message);
                ModFaults.Report("Player GUI layout application", exception);
                // Restoration after a failure is handed to the retry queue instead of being
                // attempted inline.
                CleanupWork work = new CleanupWork();
                work.Add("Player GUI layout restoration", () => Restore(id));
                CleanupRetries.Submit(work);
            }
        }
    }

    /// <summary>
    /// Restores the controller's flag before OnDisable runs; if that throws, the same restoration
    /// is retried through CleanupRetries.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCharacterController), nameof(PlayerCharacterController.OnDisable))]
    static class Disabled
    {
        static bool Prepare() => PerformanceCompatibility.Owns(PerformanceFeature.PlayerGuiLayout);
        static void Prefix(PlayerCharacterController __instance)
        {
            try { Restore(__instance.GetInstanceID()); }
            catch (Exception exception)
            {
                int id = __instance.GetInstanceID();
                CleanupWork work = new CleanupWork();
                work.Add("Player GUI layout disable restoration", () => Restore(id));
                CleanupRetries.Retry(work);
                ModFaults.Report("Player GUI layout disable", exception);
            }
        }
    }

    /// <summary>
    /// The flag is written back only when this code turned it off, the original was true and it is
    /// still false. If anything else has since set it true, it is left alone. The entry is removed
    /// in every case.
    /// </summary>
    static void Restore(int id)
    {
        if (!owned.TryGetValue(id, out State state)) return;
        if (state.Owner != null && state.Applied && state.Original && !state.Owner.useGUILayout)
            state.Owner.useGUILayout = state.Original;
        owned.Remove(id);
    }

    /// <summary>
    /// Restores every owned controller. An entry whose restoration throws stays in owned, so the
    /// method returns false and Unload refuses. pending is emptied either way.
    /// </summary>
    internal static bool Clear()
    {
        retired.Clear();
        foreach (KeyValuePair<int, State> pair in owned)
        {
            try
            {
                State state = pair.Value;
                if (state.Owner != null && state.Applied && state.Original && !state.Owner.useGUILayout)
                    state.Owner.useGUILayout = state.Original;
                retired.Add(pair.Key);
            }
            catch (Exception exception) { ModFaults.Report("Player GUI layout restoration", exception); }
        }
        foreach (int id in retired) owned.Remove(id);
        pending.Clear();
        return owned.Count == 0;
    }
}

[BepInPlugin("cyvevia.nivalis.unofficialpatch", "Nivalis Unofficial Patch", "0.4.1")]
[BepInProcess("Nivalis Nights.exe")]
// Soft dependencies make load order deterministic without forcing either
// compatriot mod to be present or blacklisting this one on its absence.
[BepInDependency(PerformanceCompatibility.PeerId, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("zenribex.nivalis.farmsupply", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Uppercase hex SHA-256 of the single GameAssembly build this plugin accepts.
    /// </summary>
    internal const string SupportedHash = "F67D5C384A12B67EF4458633AE48D3B3986C91E466C5CB8DADB1130EE2DA244A";
    internal static BepInEx.Logging.ManualLogSource ModLog;
    internal static nint NativeBase;
    /// <summary>
    /// Read by the patches on every call; LoadHooks sets them and LiveSettingsChanged updates them.
    /// </summary>
    internal static bool Purchasing, Balanced, Lighting, Volumetrics, Projectors;
    internal static double SupplierDistanceWeight;
    internal static bool LogSupplierDecisions;

    /// <summary>
    /// Both use the same id that PerformanceCompatibility.Verify looks for among patch owners.
    /// </summary>
    readonly HarmonyLib.Harmony harmony = new("cyvevia.nivalis.unofficialpatch");
    readonly FeatureHooks featureHooks = new("cyvevia.nivalis.unofficialpatch", ModFaults.Report);
    RenderingPump renderingPump;
    ShoppingNotificationPump notificationPump;
    ManagerMenuPump managerPump;
    RuntimePerformancePump performancePump;

    public override void Load()
    {
        // Must precede PublicizedAssemblies/full Harmony scan/log bindings.
        if (!NativeCompatibility.Check(BepInEx.Paths.GameRootPath, Log.LogError, true)) return;
        LoadVerified();
    }
    /// <summary>
    /// NoInlining keeps this body, and the types it references, from being compiled into Load. They
    /// are only resolved after the first native check has passed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LoadVerified()
    {
        ModLog = Log;
        // Single throws if there is no module named GameAssembly.dll, or more than one.
        ProcessModule native = Process.GetCurrentProcess().Modules.Cast<ProcessModule>()
            .Single(m => m.ModuleName == "GameAssembly.dll");
        using var stream = File.OpenRead(native.FileName ?? throw new InvalidOperationException("GameAssembly has no file path."));
        using var sha = SHA256.Create();
        string hash = Convert.ToHexString(sha.ComputeHash(stream));
        // A 32-bit process or a different build returns without installing anything. Load still
        // completes, so the plugin stays loaded with no hooks.
        if (!Environment.Is64BitProcess || !hash.Equals(SupportedHash, StringComparison.OrdinalIgnoreCase))
        {
            Log.LogError($"Unsupported GameAssembly {hash}. No unofficial-patch hooks installed.");
            return;
        }
        // Second native check, with the flag false, once the hash has matched.
        if (!NativeCompatibility.Check(BepInEx.Paths.GameRootPath, Log.LogError, false)) return;
        NativeBase = native.BaseAddress;
        LoadHooks();
    }
    internal void LoadHooks()
    {
        Purchasing = Config.Bind("Fixes", "ManagerPurchasing", true,
            "Extend native supply targets and restock budgets with shared budgets, reserves, dish priorities and supplier preferences. Applies after saving.").Value;
        Balanced = Config.Bind("Managers", "BalancedSuppliers", true,
            "Balance price, affordable stock and district travel, favoring closer supply around meal times and recent sales spikes. Requires ManagerPurchasing. Applies after saving.").Value;
        float distanceWeight = Config.Bind("Managers", "DistanceWeight", 0.10f,
            "Base ranking penalty per district connection, increased up to fourfold at rush times. Zero ignores distance; price and stock still matter. No extra money is charged. Range 0 to 1; applies after saving.").Value;
        // NaN, infinities, negatives and values above 1 fall back to 0.10 for this session; the
        // stored config value is not rewritten.
        if (!float.IsFinite(distanceWeight) || distanceWeight < 0 || distanceWeight > 1)
        {
            Log.LogWarning("Invalid manager DistanceWeight; using 0.10 for this session.");
            distanceWeight = 0.10f;
        }
        SupplierDistanceWeight = distanceWeight;
        LogSupplierDecisions = Config.Bind("Managers", "LogSupplierDecisions", false,
            "Log every ranked ingredient supplier list for testing. Otherwise only the first list is logged. Applies after saving.").Value;
        ShoppingNotifications.Enabled = Config.Bind("Managers", "BatchShoppingNotifications", true,
            "Summarize successful shopping trips every 3 game hours or 10 real minutes, once gameplay is unpaused. Warnings and failures remain immediate. Applies after saving.").Value;
        Projectors = Config.Bind("Fixes", "ProjectorBounds", true,
            "Correct projector bounds change detection. Applies after saving.").Value;
        Lighting = Config.Bind("Performance", "LightingRefreshCache", true,
            "Reuse an unchanged ordinary lighting refresh. Explicit refreshes and transitions continue. Applies after saving.").Value;
        Volumetrics = Config.Bind("Performance", "VolumetricFinalizeCache", true,
            "Reuse stable finalization commands. Setup/noise and light commands continue every frame. Applies after saving.").Value;
        ConfigEntry<bool> workers = Config.Bind("Hauling", "GreenhouseWorkers", false,
            "Let greenhouse consoles hire haulers, who deliver produce to your restaurants, and gardeners, who harvest and replant. Under development - not recommended for use yet. Applies at once.");
        // The setting is copied now and again on every change of this entry, independently of
        // LiveSettingsChanged.
        Hauling.HaulerRuntime.Enabled = workers.Value; workers.SettingChanged += (_, _) => Hauling.HaulerRuntime.Enabled = workers.Value;
        BusinessReminders.Bind(Config);
        QuickSaveInput.Bind(Config);
        RenderingOptions.Bind(Config);
        AvaVoice.Apply(Config.Bind("Audio", "MuteAvaVoice", false,
            "Mute Ava's dialogue voice while preserving subtitles, dialogue timing and other speakers. Applies after saving.").Value);
        // Order matters here. Ownership must exist before Install, because PlayerGuiLayout's
        // Prepare calls Owns. VerifyHooks must follow Install. The settings handler is subscribed
        // last, so a failure earlier leaves it unsubscribed.
        try
        {
            PerformanceCompatibility.Start(Config);
            NativeEnumFlags.Start();
            LoadAdmission.Start(harmony);
            featureHooks.Install(typeof(Plugin).Assembly, new HashSet<string>
                { nameof(ModsMenu), nameof(LightingPatches), nameof(VolumetricPatches), nameof(PlayerGuiLayout) });
            PerformanceCompatibility.VerifyHooks();
            RenderingOptimizations.Start();
            renderingPump = AddComponent<RenderingPump>();
            notificationPump = AddComponent<ShoppingNotificationPump>();
            managerPump = AddComponent<ManagerMenuPump>();
            RuntimePerformance.Start(Config);
            performancePump = AddComponent<RuntimePerformancePump>();
            Config.SettingChanged += LiveSettingsChanged;
            Log.LogInfo($"0.4.1, build 25828494 verified. Purchasing={ManagerPurchasingCompatibility.Enabled}, venuePolicies={ManagerPurchasingCompatibility.Enabled}, balancedSuppliers={Purchasing && Balanced}, distanceWeight={SupplierDistanceWeight}, demandAware={Purchasing && Balanced}, shoppingBatches={ShoppingNotifications.Enabled}, projectors={Projectors}, lighting={Lighting}, volumetrics={Volumetrics}. Native graphics own crowd density, lighting detail, LOD bias, pooling and hybrid worker tuning; distinct patch fixes remain enabled.");
        }
        catch
        {
            // Each step is attempted in turn: native enum restoration first and unpatching last.
            // The exception is then rethrown, so the load still fails.
            ModFaults.Cleanup("Load cleanup: Native enum restoration", () =>
            {
                if (!NativeEnumFlags.TryStop()) throw new InvalidOperationException("Native enum restoration remains pending.");
            });
            ModFaults.Cleanup("Load cleanup: StopPumps", () => StopPumps());
            ModFaults.Cleanup("Load cleanup: Performance compatibility", PerformanceCompatibility.Stop);
            ModFaults.Cleanup("Load cleanup: Player GUI layout", () => PlayerGuiLayout.Clear());
            ModFaults.Cleanup("Load cleanup: RenderingOptimizations Stop", () => RenderingOptimizations.Stop(false));
            ModFaults.Cleanup("Load cleanup: ModsMenu Clear", () => ModsMenu.Clear());
            ModFaults.Cleanup("Load cleanup: AvaVoice Clear", () => AvaVoice.Clear());
            ModFaults.Cleanup("Load cleanup: ShoppingMenu Clear", () => ShoppingMenu.Clear());
            ModFaults.Cleanup("Load cleanup: HaulerMenu Clear", () => Hauling.HaulerMenu.Clear());
            ModFaults.Cleanup("Load cleanup: HaulerRuntime Reset", () => Hauling.HaulerRuntime.Reset());
            ModFaults.Cleanup("Load cleanup: HaulCommands Clear", () => Hauling.HaulCommands.Clear());
            ModFaults.Cleanup("Load cleanup: ShoppingNotifications Enabled = false;", () => ShoppingNotifications.Enabled = false);
            ModFaults.Cleanup("Load cleanup: Business reminders", BusinessReminderRefresh.RestoreVisible);
            ModFaults.Cleanup("Load cleanup: harmony UnpatchSelf", () => { featureHooks.Stop(); harmony.UnpatchSelf(); });
            throw;
        }
    }
    void LiveSettingsChanged(object sender, SettingChangedEventArgs args)
    {
        // Changes in these sections leave every cached flag alone.
        if (args.ChangedSetting.Definition.Section is "Diagnostics" or "Compatibility" or "Controls" or "NavigationDebug") return;
        // Any other change re-reads all of these settings, not only the one that changed.
        AvaVoice.Apply(Flag("Audio", "MuteAvaVoice"));
        if (args.ChangedSetting.Definition.Section == "HUD") BusinessReminderRefresh.RefreshVisible();
        Purchasing = Flag("Fixes", "ManagerPurchasing");
        Balanced = Flag("Managers", "BalancedSuppliers");
        LogSupplierDecisions = Flag("Managers", "LogSupplierDecisions");
        ShoppingNotifications.Enabled = Flag("Managers", "BatchShoppingNotifications");
        Projectors = Flag("Fixes", "ProjectorBounds");
        // Validated the same way as at load; while the value is invalid, each qualifying change
        // logs the warning again and uses 0.10.
        float distanceWeight = (float)Config[new ConfigDefinition("Managers", "DistanceWeight")].BoxedValue;
        if (!float.IsFinite(distanceWeight) || distanceWeight < 0 || distanceWeight > 1)
        {
            ModLog.LogWarning("Invalid manager DistanceWeight; using 0.10 until corrected.");
            distanceWeight = 0.10f;
        }
        SupplierDistanceWeight = distanceWeight;
        bool lighting = Flag("Performance", "LightingRefreshCache");
        bool volumetrics = Flag("Performance", "VolumetricFinalizeCache");
        // Caches are invalidated only when the flag actually flips, not on every settings change.
        if (Lighting != lighting) { Lighting = lighting; LightingPatches.Invalidate(); }
        if (Volumetrics != volumetrics) { Volumetrics = volumetrics; VolumetricPatches.Invalidate(); }
        bool Flag(string section, string key) => (bool)Config[new(section, key)].BoxedValue;
    }

    /// <summary>
    /// Returning false refuses the unload. The first checks only read state. The irreversible steps
    /// begin with NativeEnumFlags.TryStop, and each later gate returns false before the rest of the
    /// teardown runs.
    /// </summary>
    public override bool Unload()
    {
        if (QuickSaveInput.Ready) return false;
        if (!SaveRecovery.CanUnload || CleanupRetries.HasPending || !RenderTextureCleanup.CanUnload) return false;
        if (PurchasingOperation.Active || PurchasingPatches.InTransaction || ManagerRecipeLease.Outstanding != 0 || ShoppingNotifications.Pending.Total > 0 || !RuntimePerformance.CanUnload) return false;
        if (!NativeEnumFlags.TryStop()) return false;
        if (!PlayerGuiLayout.Clear()) return false;
        if (!RenderingOptimizations.Stop(false)) return false;
        ManagerMenu.Clear();
        ModsMenu.Clear();
        ShoppingMenu.Clear();
        Hauling.HaulerMenu.Clear();
        Hauling.HaulerRuntime.Reset();
        Hauling.HaulCommands.Clear();
        // The same conditions are checked again after the menu and hauling clears, so unload still
        // stops if any of them left retries or textures pending.
        if (!SaveRecovery.CanUnload || CleanupRetries.HasPending || !RenderTextureCleanup.CanUnload) return false;
        if (!StopPumps()) return false;
        PerformanceCompatibility.Stop();
        Config.SettingChanged -= LiveSettingsChanged;
        ShoppingNotifications.Enabled = false;
        ShoppingNotifications.Clear();
        ModsMenu.Clear();
        AvaVoice.Clear();
        ShoppingMenu.Clear();
        BusinessReminderRefresh.RestoreVisible();
        // Feature hooks are stopped before the main Harmony instance unpatches everything it owns.
        featureHooks.Stop();
        harmony.UnpatchSelf();
        RenderTextureCleanup.Clear();
        LightingPatches.Clear();
        VolumetricPatches.Clear();
        Log.LogInfo($"Patch counters: purchases={PurchasingPatches.Completed}, lighting-skips={LightingPatches.Skipped}, finalizer-reuses={VolumetricPatches.Reused}.");
        return true;
    }
    /// <summary>
    /// The non-short-circuiting &amp; runs every shutdown step even after one fails; the result is
    /// true only when all steps succeed.
    /// </summary>
    bool StopPumps() =>
        ModFaults.Cleanup("Runtime optimization shutdown", RuntimePerformance.Stop) &
        ModFaults.Cleanup("Performance pump disposal", () =>
        {
            // Each pump is disabled before Destroy, which is deferred until the end of the frame.
            // The field is nulled so a repeated call skips it.
            if (performancePump != null) { performancePump.enabled = false; UnityEngine.Object.Destroy(performancePump); performancePump = null; }
        }) &
        ModFaults.Cleanup("Manager menu shutdown", ManagerMenu.Clear) &
        ModFaults.Cleanup("Manager pump disposal", () =>
        {
            if (managerPump != null) { managerPump.enabled = false; UnityEngine.Object.Destroy(managerPump); managerPump = null; }
        }) &
        ModFaults.Cleanup("Rendering pump disposal", () =>
        {
            if (renderingPump != null) { renderingPump.enabled = false; UnityEngine.Object.Destroy(renderingPump); renderingPump = null; }
        }) &
        ModFaults.Cleanup("Notification pump disposal", () =>
        {
            if (notificationPump != null) { notificationPump.enabled = false; UnityEngine.Object.Destroy(notificationPump); notificationPump = null; }
        });
}

/// <summary>
/// The Prefix returning false skips the game's UpdatePosition for rectangle projector lights whose
/// inputs have not changed.
/// </summary>
[HarmonyPatch(typeof(HxVolumetricLight), nameof(HxVolumetricLight.UpdatePosition))]
internal static class ProjectorPatch
{
    static bool Prefix(HxVolumetricLight __instance, ref bool first)
    {
        // Any exception turns projector handling off for the rest of the session and lets the
        // original method run.
        try { return UpdateBounds(__instance, ref first); }
        catch (Exception exception) { Plugin.Projectors = false; ModFaults.Report("Projector optimization (disabled for session)", exception); return true; }
    }
    static bool UpdateBounds(HxVolumetricLight light, ref bool first)
    {
        // The original always runs when the option is off or the game's own APPLY_FIXES flag is
        // set.
        if (!Plugin.Projectors || HxVolumetricCamera.APPLY_FIXES) return true;
        // Only calls with first false, on rectangle lights that have a projector, are candidates
        // for skipping.
        if (first || light.myProjector == null || light.GetLightType() != LightType.Rectangle) return true;
        bool changed = light.myTransform == null || light.myTransform.hasChanged || light.matrixReconstruct
            || light.LastRange != light.LightRange() || light.LastSpotAngle != light.LightSpotAngle()
            || light.lastType != LightType.Rectangle || light.LastAspect != light.GetAspect()
            || PatchPolicy.ProjectorChanged(light.LastOrthoSize, light.GetOrthoSize(), light.LastOrtho, light.GetOrtho());
        // A detected change forces first to true, so the original does its full recompute. For
        // example, a moved transform sets changed, first becomes true and the original runs;
        // otherwise false is returned and the call is skipped.
        if (changed) first = true;
        return changed;
    }
}
