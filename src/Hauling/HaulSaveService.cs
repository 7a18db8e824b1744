/*
 * Keeps a hauling companion JSON beside each native save slot and ties it to that save by a
 * SHA-256 hash of the native file. Saving stamps the hash, writes the JSON through a temporary
 * file, and then writes a ".required" marker. Loading accepts a companion that has persisted
 * content only when the stamped hash matches the native save. It treats a marker without a
 * companion as an error. Harmony patches on SerializationManager refuse blocked saves, write the
 * companion after each successful native save, and load the companion before the native load,
 * which they cancel when the companion is rejected.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using Nivalis;
using Nivalis.GhostSystem.Ai;

namespace NivalisUnofficialPatch.Hauling
{
    /// <summary>
    /// Hauling companion files bound to a native save revision.
    /// </summary>
    internal static class HaulRevisionStore
    {
        internal static string Hash(string path)
        { using var stream = File.OpenRead(path); using var sha = SHA256.Create(); return Convert.ToHexString(sha.ComputeHash(stream)); }

        /// <summary>
        /// Reads the native slot and its companion. A nonempty, malformed, or
        /// unbound companion must stop loading, while an absent companion has
        /// no production throughput to preserve.
        /// </summary>
        internal static HaulingDocument Load(string native, string companion, bool retireEmpty = false, Action<Exception> retirementFailure = null)
        {
            // A missing companion with no marker returns null, and the Load patch then starts an
            // empty document.
            if (!File.Exists(companion))
            {
                // A hauling-enabled revision owns a companion intent even if
                // both the companion and its backup have disappeared.
                if (File.Exists(companion + ".required"))
                    throw new InvalidDataException("This slot used hauling, but its goods companion is missing. Restore the matching pair: " + companion);
                return null;
            }
            // Files over 16 MiB (16 × 1024 × 1024 bytes) are rejected before they are read.
            if (new FileInfo(companion).Length > 16 * 1024 * 1024)
                throw new InvalidDataException("Hauling companion exceeds its size limit: " + companion);
            var document = HaulingDocument.Parse(File.ReadAllText(companion));
            // A document that needs no persistence skips the revision check. When retireEmpty is
            // set, its files are moved aside. Only IO and access errors from that step go to the
            // callback, and only when one is given.
            if (!HaulPersistence.Required(document))
            {
                if (retireEmpty)
                {
                    try { Retire(companion); }
                    catch (IOException exception) when (retirementFailure is not null) { retirementFailure(exception); }
                    catch (UnauthorizedAccessException exception) when (retirementFailure is not null) { retirementFailure(exception); }
                }
                return document;
            }
            if (document.Revision != Hash(native))
                throw new InvalidDataException("Hauling data belongs to a different native save revision. No cargo restored: " + companion);
            return document;
        }

        internal static void Save(string native, string companion, HaulingDocument document)
        {
            if (!HaulPersistence.Required(document)) { Retire(companion); return; }
            document.Revision = Hash(native);
            var json = document.Serialize();
            Directory.CreateDirectory(Path.GetDirectoryName(companion));
            var path = companion + ".tmp";
            // Writing to ".tmp" first means an interrupted write never truncates the live
            // companion. Replace also keeps the previous companion as ".bak".
            File.WriteAllText(path, json);
            if (File.Exists(companion)) File.Replace(path, companion, companion + ".bak");
            else File.Move(path, companion);
            // The marker is written last and holds the same revision as the companion.
            File.WriteAllText(companion + ".required", document.Revision);
        }

        private static void Retire(string companion)
        {
            foreach (var path in new[] { companion, companion + ".required" })
            {
                if (!File.Exists(path)) continue;
                var backup = path + ".retired.bak";
                // An existing retired backup with different content is kept, and the copy gets a
                // unique GUID name instead. An identical backup is reused without copying.
                if (File.Exists(backup) && Hash(backup) != Hash(path)) backup = path + ".retired-" + Guid.NewGuid().ToString("N") + ".bak";
                if (!File.Exists(backup)) File.Copy(path, backup);
            }
            // The marker is deleted before the companion, so if the second delete fails, Load sees
            // a companion without a marker rather than a marker that reports a missing companion.
            if (File.Exists(companion + ".required")) File.Delete(companion + ".required");
            if (File.Exists(companion)) File.Delete(companion);
        }
    }

    internal static class HaulSaves
    {
        internal static void Validate(string save) => HaulRevisionStore.Load(Native(save), Companion(save));

        static string Slot(string save) => Path.GetFileNameWithoutExtension(save);
        /// <summary>
        /// The file name is the hex SHA-256 of the slot's UTF-8 name, so "slot1.sav" and "slot1"
        /// map to the same companion.
        /// </summary>
        static string Companion(string save) => Path.Combine(BepInEx.Paths.ConfigPath, "NivalisUnofficialPatch", "Hauling", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Slot(save)))) + ".json");
        static string Native(string save)
        {
            // Rejects blank names and any name with directory parts, since GetFileName would then
            // differ from the input.
            if (string.IsNullOrWhiteSpace(save) || Path.GetFileName(save) != save) throw new InvalidDataException("Invalid native save slot.");
            return Path.Combine(UnityEngine.Application.persistentDataPath, Slot(save) + ".sav");
        }

        [HarmonyPatch(typeof(SerializationManager), nameof(SerializationManager.Save))]
        static class Save
        {
            static bool Prefix(string saveName, ref bool __result)
            {
                // When saving is blocked, the native save is skipped and reports false, so Postfix
                // does nothing.
                if (!HaulerRuntime.SaveBlocked) return true;
                __result = false;
                Plugin.ModLog.LogError("Game save refused for " + saveName + ": " + (HaulerRuntime.StorageError ?? "Required greenhouse inventory is unresolved. Preserve the matching save/companion pair."));
                return false;
            }

            static void Postfix(string saveName, bool __result)
            {
                if (!__result) return;
                try
                {
                    // An unresolved persistence state is saved as the document already holds it,
                    // without taking a fresh snapshot.
                    if (HaulerRuntime.PersistenceState != HaulPersistenceState.Unresolved) HaulerRuntime.Snapshot();
                    HaulRevisionStore.Save(Native(saveName), Companion(saveName), HaulerRuntime.Document);
                }
                catch (Exception exception)
                {
                    HaulerRuntime.StorageError = "Game saved, but hauling data could not be saved. Keep the matching native save/companion backup and inspect the log before quitting.";
                    // After a failed companion write, every greenhouse releases its shipment.
                    foreach (var greenhouse in HaulerRuntime.Document.Greenhouses.Values) greenhouse.ReleaseShipment();
                    ModFaults.Report(HaulerRuntime.StorageError + " Slot: " + saveName + ", companion: " + Companion(saveName), exception);
                }
            }
        }

        [HarmonyPatch(typeof(SerializationManager), nameof(SerializationManager.Load))]
        static class Load
        {
            /// <summary>
            /// Runs before other Load prefixes, so no other patch sees the previous game's hauling
            /// state when this one rejects the companion.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static bool Prefix(string saveName)
            {
                try
                {
                    var document = HaulRevisionStore.Load(Native(saveName), Companion(saveName), true, error => ModFaults.Report("Empty greenhouse companion retirement failed for " + saveName, error));
                    document ??= new HaulingDocument();
                    // Runtime and clock are reset before the new document is assigned, so nothing
                    // from the previous session carries over into it.
                    HaulerRuntime.Reset(); HaulClock.Reset();
                    HaulerRuntime.Document = document;
                    return true;
                }
                catch (Exception exception)
                {
                    HaulerRuntime.UnknownSaveState = true;
                    HaulerRuntime.StorageError = "Save load stopped: hauling companion is invalid or mismatched. Restore the matching save and companion pair.";
                    ModFaults.Report(HaulerRuntime.StorageError + " Slot: " + saveName + ", companion: " + Companion(saveName), exception);
                    // Returning false skips the native load, so the game never loads a save
                    // without its matching goods.
                    return false;
                }
            }
        }

        [HarmonyPatch(typeof(GameSceneManager), nameof(GameSceneManager.StartGame))]
        static class NewGame { static void Prefix() { HaulerRuntime.Reset(); HaulClock.Reset(); } }
    }
}
