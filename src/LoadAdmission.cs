/*
 * Admits or refuses save loads and blocks other mods' load callbacks for a refused one. Each call
 * to Load or LoadRoutine pushes a thread-static Attempt chained to the outer one. The prefix
 * validates the slot, or for a nested call requires that the outer attempt is allowed and for the
 * same slot, and then marks the attempt allowed. The finalizer pops the attempt again. Before that
 * check, other owners' static void prefixes taking one string get CallbackPrefix added, so they
 * run only for allowed or unrelated attempts. Start must run first, or GuardCallbacks throws and
 * the load is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Nivalis;
using NivalisUnofficialPatch.Save;

namespace NivalisUnofficialPatch
{
    internal static class LoadAdmission
    {
        /// <summary>
        /// Thread-static, so attempts on different threads never see each other's state.
        /// </summary>
        [ThreadStatic]
        internal static Attempt Current;
        private static readonly HashSet<MethodInfo> guarded = new();
        private static Harmony owner;

        internal sealed class Attempt : IDisposable
        {
            internal readonly string Slot;
            internal bool Allowed;
            /// <summary>
            /// The field initializer runs before the constructor body assigns Current, so this
            /// captures the attempt that was active before this one.
            /// </summary>
            private readonly Attempt parent = Current;

            internal Attempt(string slot)
            {
                Slot = slot;
                Current = this;
            }
            /// <summary>
            /// If a newer attempt is still current, disposal leaves it in place rather than popping
            /// past it.
            /// </summary>
            public void Dispose()
            {
                if (Current == this) Current = parent;
            }
        }

        /// <summary>
        /// For example, with a current attempt for slot "a" that is not allowed, a callback for "a"
        /// is blocked and one for "b" runs.
        /// </summary>
        internal static bool PermitCallback(string slot) =>
            Current == null || Current.Slot != slot || Current.Allowed;

        internal static void Reject()
        {
            if (Current != null) Current.Allowed = false;
        }

        internal static void Start(Harmony harmony)
        {
            owner = harmony;
        }

        /// <summary>
        /// A null slot, as in a continue request, still passes recovery and policy checks but skips
        /// the name and existence checks.
        /// </summary>
        internal static void Validate(string slot)
        {
            SaveRecovery.ValidateLoad(slot);
            if (!ManagerPolicies.LoadAllowed || PurchasingOperation.Active)
                throw new InvalidOperationException("Load unavailable while manager purchasing or restoration is unfinished.");
            if (slot == null) return;
            // GetFileName must return the slot unchanged, so "dir/save" fails because it yields
            // "save".
            if (string.IsNullOrWhiteSpace(slot) || Path.GetFileName(slot) != slot ||
                !Singleton<SerializationManager>.Instance.DoesSaveExist(slot))
                throw new InvalidDataException("The game could not find the requested save: " + slot);
            ManagerPolicies.Validate(slot);
        }

        [HarmonyPatch]
        private static class NativeLoad
        {
            internal static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(SerializationManager), "Load");
                yield return AccessTools.Method(typeof(SerializationManager), "LoadRoutine");
            }
            [HarmonyPriority(int.MaxValue)]
            private static bool Prefix(string saveName, bool __runOriginal, out Attempt __state)
            {
                Attempt outer = Current;
                // The attempt is created before any check, so the finalizer can always pop it,
                // even when the load is refused.
                __state = new Attempt(saveName);
                if (!__runOriginal) return true;
                try
                {
                    GuardCallbacks();
                    if (outer != null)
                    {
                        // A nested call is accepted only when it continues an allowed load of the
                        // same slot.
                        if (!outer.Allowed || outer.Slot != saveName)
                            throw new InvalidOperationException("Another load request is already active.");
                    }
                    else Validate(saveName);
                    __state.Allowed = true;
                    return true;
                }
                catch (Exception error)
                {
                    ModFaults.Report("Load refused before session callbacks; current state retained. Slot: " + saveName, error);
                    if (Singleton<NotificationManager>.InstanceExist())
                        Singleton<NotificationManager>.Instance.CreateMessage("Load unavailable", error.Message);
                    // Skipping the original leaves this attempt not allowed, so guarded callbacks
                    // for this slot that run after this prefix are blocked.
                    return false;
                }
            }
            /// <summary>
            /// Runs last among the finalizers, so the attempt stays current while the others run.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Finalizer(Attempt __state) => __state?.Dispose();
        }

        private static void GuardCallbacks()
        {
            if (owner == null) throw new InvalidOperationException("Load admission has not initialized.");
            foreach (MethodBase method in NativeLoad.TargetMethods())
            foreach (Patch patch in Harmony.GetPatchInfo(method)?.Prefixes.AsEnumerable() ?? Enumerable.Empty<Patch>())
            {
                MethodInfo target = patch.PatchMethod;
                // Skips this mod's own patches, those already guarded, and any that do not have
                // the guarded signature.
                if (patch.owner == owner.Id || guarded.Contains(target) || !target.IsStatic ||
                    target.ReturnType != typeof(void)) continue;
                ParameterInfo[] parameters = target.GetParameters();
                if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
                    GuardCallback(owner, target);
            }
        }

        internal static void GuardCallback(Harmony harmony, MethodInfo target)
        {
            // Throws instead of skipping, because a prefix with another signature could not
            // receive the slot as its first argument.
            if (!target.IsStatic || target.ReturnType != typeof(void) ||
                target.GetParameters().Length != 1 || target.GetParameters()[0].ParameterType != typeof(string))
                throw new MissingMethodException("Unsupported managed load callback: " + target);
            if (guarded.Contains(target)) return;
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(LoadAdmission), nameof(CallbackPrefix)));
            guarded.Add(target);
        }

        /// <summary>
        /// __0 binds the first argument by position, whatever the callback names it.
        /// </summary>
        private static bool CallbackPrefix(string __0) => PermitCallback(__0);
    }
}
