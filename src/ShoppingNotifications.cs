/*
 * Intercepts the game's "Manager_Buy" notices. The prefix acts only while batching is enabled, has
 * not failed, and a gameplay session is ready. Each notice must have exactly one non-blank
 * parameter and a venue in the thread-static NoticeVenue. Notices that meet these conditions are
 * added to Pending with the game time, real time and venue guid. They are dropped when that venue
 * has restock notifications disabled. Any other notice passes through to the native method. The
 * first exception sets Failed, and every later notice is then shown natively. Destroying the
 * NotificationManager clears the pending batch.
 */
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.GhostSystem.CustomerLoop;
using NivalisUnofficialPatch.Core;
using UnityEngine;

namespace NivalisUnofficialPatch;

// Folds the game's per-item restock notices for the current venue into a pending batch; this
// prefix shows nothing itself. No session, venue, or recipient state is created.
internal static class ShoppingNotifications
{
    internal static readonly ShoppingBatch Pending = new();
    internal static bool Enabled;
    internal static bool Failed;
    [ThreadStatic]
    internal static VenueAreaGhost? NoticeVenue;
    internal static int DeliveryFailures;
    internal static bool DeliveryStopped;

    /// <summary>
    /// A save-file load blocks readiness only when a ManagersBootstrap instance exists.
    /// </summary>
    internal static bool SessionReady() =>
        Singleton<GameSceneManager>.InstanceExist() &&
        Singleton<GameSceneManager>.Instance.IsGame &&
        Singleton<GameSceneManager>.Instance.IsGameplayInitialized &&
        !GameSceneManager.IsUnloadingGameplay &&
        Singleton<TimeOfDayManager>.InstanceExist() &&
        (!Singleton<ManagersBootstrap>.InstanceExist() ||
         !Singleton<ManagersBootstrap>.Instance.IsLoadingSaveFile);

    // Discards every queued notice and resets delivery failure tracking.
    internal static void Clear()
    {
        Pending.Clear();
        DeliveryFailures = 0;
        DeliveryStopped = false;
    }
}

[HarmonyPatch(
    typeof(NotificationManager), nameof(NotificationManager.ShowMessage),
    [typeof(string), typeof(UnityEngine.Object),
     typeof(Il2CppStringArray)])]
internal static class ShoppingNoticePatch
{
    [HarmonyPrefix]
    private static bool Prefix(
        string notificationId, Il2CppStringArray? parameters)
    {
        if (!ShoppingNotifications.Enabled || ShoppingNotifications.Failed ||
            notificationId != "Manager_Buy") return true;
        try
        {
            if (!ShoppingNotifications.SessionReady() || parameters == null ||
                parameters.Length != 1 ||
                string.IsNullOrWhiteSpace(parameters[0])) return true;
            VenueAreaGhost? venue = ShoppingNotifications.NoticeVenue;
            if (venue == null) return true;
            // Returning false drops the notice when its venue has restock notifications turned
            // off.
            if (!venue.RestockNotificationsEnabled) return false;
            ShoppingNotifications.Pending.Add(
                parameters[0], TimeOfDayManager.TotalGameSeconds,
                Time.realtimeSinceStartupAsDouble, venue.Venue.Guid);
            return false;
        }
        catch (Exception error)
        {
            ShoppingNotifications.Failed = true;
            Plugin.ModLog.LogError(
                "Shopping notification batching failed; individual " +
                $"notifications restored: {error}");
            return true;
        }
    }
}

[HarmonyPatch(
    typeof(NotificationManager), "OnDestroyInternal")]
internal static class ShoppingNoticeResetPatch
{
    [HarmonyPrefix]
    private static void Prefix() => ShoppingNotifications.Clear();
}
