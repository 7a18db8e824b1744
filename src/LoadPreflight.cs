/*
 * Runs the LoadAdmission validation at the two UI entry points and returns false on refusal. The
 * request then stops before the game's load call, with one fault report and one notification.
 * Continue passes a null slot, so only the recovery and policy checks apply.
 */
using HarmonyLib;
using Nivalis;
using NivalisUnofficialPatch.Save;

namespace NivalisUnofficialPatch
{
    internal static class LoadPreflight
    {
        private static bool Check(string slot)
        {
            try { LoadAdmission.Validate(slot); return true; }
            catch (System.Exception error)
            {
                ModFaults.Report("Load request refused before mod callbacks; current session retained", error);
                if (Singleton<NotificationManager>.InstanceExist())
                    Singleton<NotificationManager>.Instance.CreateMessage("Load unavailable", error.Message);
                return false;
            }
        }

        [HarmonyPatch(typeof(LoadUI), nameof(LoadUI.LoadRequest))]
        private static class Selected
        {
            private static bool Prefix(LoadUI __instance) => Check(__instance._currentSelectedSave);
        }

        [HarmonyPatch(typeof(MainMenuUI), nameof(MainMenuUI.ContinueGameRequest))]
        private static class Continue
        {
            private static bool Prefix() => Check(null);
        }
    }
}
