/*
 * Batches pending manager-shopping information into a single in-game notification and records
 * which player-owned venue a managing agent works at while its shopping subaction ticks.
 * ShoppingNotificationPump polls from Update at most twice per real-time second. It discards
 * pending data outside active gameplay, drops entries for venues without restock notifications,
 * and asks the pending set whether a summary is due. The Harmony patch below publishes the agent's
 * venue in ShoppingNotifications.NoticeVenue for the duration of each Tick. Both types share only
 * the static ShoppingNotifications state.
 */
using HarmonyLib;
using Nivalis;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NivalisUnofficialPatch;

public sealed class ShoppingNotificationPump : MonoBehaviour
{
    /// <summary>
    /// Real-time seconds before which Update does nothing; set 0.5 s ahead after each poll, or 30 s
    /// ahead after a failure.
    /// </summary>
    private double nextPoll;

    public ShoppingNotificationPump(IntPtr pointer) : base(pointer)
    {
    }

    public void Update()
    {
        // These checks come before any clock or native read, so an idle or stopped pump costs
        // almost nothing per frame.
        if (ShoppingNotifications.DeliveryStopped || ShoppingNotifications.Pending.Total == 0)
        {
            return;
        }

        double now = Time.realtimeSinceStartupAsDouble;

        if (now < nextPoll)
        {
            return;
        }

        // Example: a poll at 10.0 s schedules the next one for 10.5 s; if that poll throws, the
        // catch moves it to 40.5 s.
        nextPoll = now + 0.5;

        try
        {
            // Outside running gameplay, or while a save is loading, pending data is cleared rather
            // than carried into the next session.
            if (!GameSceneManager.InstanceExist() ||
                !GameSceneManager.Instance.IsGame ||
                GameSceneManager.IsUnloadingGameplay ||
                ManagersBootstrap.InstanceExist() && ManagersBootstrap.Instance.IsLoadingSaveFile)
            {
                ShoppingNotifications.Clear();
                return;
            }

            if (!ShoppingNotifications.SessionReady())
            {
                return;
            }

            var pending = ShoppingNotifications.Pending;
            long game = TimeOfDayManager.TotalGameSeconds;
            pending.Observe(game);
            var venues = new Il2CppSystem.Collections.Generic.List<Venue>();
            PlayerManager.Instance.LocalPlayer.GetOwnedVenues(venues);

            // More than 512 owned venues is handled as a delivery failure by the catch block
            // below, so it counts toward stopping delivery.
            if (venues.Count > 512)
            {
                throw new InvalidOperationException("Notification venue limit exceeded.");
            }

            var enabled = new HashSet<string>();
            for (int i = 0; i < venues.Count; i++)
            {
                var ghost = venues[i].Ghost?.TryCast<VenueAreaGhost>();

                if (ghost?.RestockNotificationsEnabled == true)
                {
                    enabled.Add(venues[i].Guid);
                }
            }

            // Drops pending entries for venues no longer owned or whose restock notifications are
            // off, because only venues added to enabled survive.
            pending.RemoveWhere(id => !enabled.Contains(id));

            // After filtering, an empty set or an unavailable display leaves the data in place for
            // the next poll.
            if (pending.Total == 0 || GameSceneManager.Instance.IsLoading || !NotificationManager.InstanceExist())
            {
                return;
            }

            var notifications = NotificationManager.Instance;
            // canShow is passed into Due rather than returning early, so the pending set itself
            // weighs display availability against game and real time.
            bool canShow = !TimeOfDayManager.Instance.IsPaused &&
                notifications.CanShowNotification &&
                !NotificationManager.PauseDisplayedNotifications.Value;

            if (!pending.Due(game, now, canShow))
            {
                return;
            }

            string body = pending.Summary();
            notifications.CreateMessage("Manager shopping", body, null);
            // Clearing happens only after CreateMessage returns; if it throws, the summary stays
            // pending for a later retry.
            pending.Clear();
            ShoppingNotifications.DeliveryFailures = 0;
            Plugin.ModLog.LogInfo($"Manager shopping summary: {body}");
        }
        catch (Exception exception)
        {
            ShoppingNotifications.Failed = true;
            // Failures count up and reset only on a successful delivery. Example: the fourth
            // consecutive failure sets DeliveryStopped, after which Update returns at its first
            // check.
            ShoppingNotifications.DeliveryStopped = ++ShoppingNotifications.DeliveryFailures >= 4;
            nextPoll = now + 30.0;
            ModFaults.Report("Shopping summary delivery", exception);

            if (ShoppingNotifications.DeliveryStopped)
            {
                Plugin.ModLog.LogError("Shopping summary stopped after three retries; pending information retained until session reset. Individual notifications continue.");
            }
        }
    }
}

/// <summary>
/// Prefix saves the previous NoticeVenue in __state and sets the agent's workplace venue, or null
/// when it is not player-owned. The Finalizer restores the saved value even if Tick throws, so
/// nested or failed ticks never leave a stale venue behind.
/// </summary>
[HarmonyPatch(typeof(ManageAgentActionType.ManageSubaction), "Tick")]
internal static class ShoppingNoticeOwner
{
    private static void Prefix(AgentGhost agent, out VenueAreaGhost? __state)
    {
        __state = ShoppingNotifications.NoticeVenue;

        ShoppingNotifications.NoticeVenue = agent.Person?.RuntimeData?.WorksAt
            ?.Ghost?.TryCast<VenueAreaGhost>();

        if (ShoppingNotifications.NoticeVenue?.PlayerOwned != true)
        {
            ShoppingNotifications.NoticeVenue = null;
        }
    }

    private static void Finalizer(VenueAreaGhost? __state)
        => ShoppingNotifications.NoticeVenue = __state;
}
