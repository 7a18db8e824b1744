using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace NivalisUnofficialPatch;

// The externally consumable interface is optional. Only the CityLife plugin may host its
// presentation-and-home panel, and only while the mods menu feature hook is available.
public static class SettingsIntegrationV1
{
    /// <summary>
    /// True only when the mods menu hook and the menu are both available and the plugin id and
    /// capability match exactly. The string comparison is ordinal and case-sensitive.
    /// </summary>
    public static bool CanHost(string pluginId, string capability)
    {
        return NivalisCompatibility.FeatureHooks.Available(
                "cyvevia.nivalis.unofficialpatch", "ModsMenu") &&
               ModsMenu.Available &&
               pluginId == "cyvevia.nivalis.citylife" &&
               capability == "presentation-and-home-v1";
    }
}
