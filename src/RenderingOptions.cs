/*
 * Declares the mod's "Graphics" config entries, and Bind creates them with their defaults and
 * descriptions. Entries described as applying without restart are read through their Value at use,
 * as the rain patch does with ReducedRain. Bind also copies several entries once into plain
 * fields. Later edits to those entries do not change the copied fields until Bind runs again.
 */
using BepInEx.Configuration;

namespace NivalisUnofficialPatch;

internal static class RenderingOptions
{
    /// <summary>
    /// Null until Bind runs, so any read before binding fails.
    /// </summary>
    internal static ConfigEntry<bool> SimpleWet = null!;
    internal static ConfigEntry<bool> ReducedRain = null!;
    internal static ConfigEntry<bool> Umbrellas = null!;
    internal static ConfigEntry<bool> CharacterLods = null!;
    internal static ConfigEntry<bool> BalancedDetail = null!;
    internal static ConfigEntry<bool> DistantCharacterDetail = null!;
    internal static ConfigEntry<bool> DistantCharacterMeshes = null!;
    internal static ConfigEntry<bool> DistantWorldPanels = null!;
    /// <summary>
    /// Set only in Bind, so they hold the values read at bind time.
    /// </summary>
    internal static bool DistantCharacterMeshesEnabled;
    internal static bool DistantWorldPanelsEnabled;
    internal static bool UmbrellasEnabled;
    internal static bool CharacterLodsEnabled;
    internal static bool BalancedDetailEnabled;
    internal static ConfigEntry<float> AnimationLodReduction = null!;
    internal static ConfigEntry<float> DetailStrength = null!;
    /// <summary>
    /// Bind time copy of DetailStrength. With the default, this is 1.
    /// </summary>
    internal static float AppliedDetailStrength;

    /// <summary>
    /// Must run before any entry or snapshot field is read. Each Bind call gives a key and a
    /// default, and the stored file value wins over the default when one exists.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        SimpleWet = config.Bind("Graphics", "SimplerWetSurfaces", true,
            "Keep wetness, but simplify animated puddles and flowing water. Available in Settings > Mods; applies without restart.");
        ReducedRain = config.Bind("Graphics", "ReducedRainEffects", true,
            "Keep full-resolution rain distortion, skip the additional blur pass and bypass dry camera rain. Available in Settings > Mods; applies without restart.");
        Umbrellas = config.Bind("Graphics", "UmbrellaRendering", true,
            "Use existing cheaper meshes only for fully open distant umbrellas and reduce distant glass blur. Applies after saving.");
        CharacterLods = config.Bind("Graphics", "CharacterLodCorrections", true,
            "Correct six audited character LOD chains which increase triangles at a farther level. Applies after saving.");
        BalancedDetail = config.Bind("Graphics", "BalancedDetail", true,
            "Use earlier existing LODs for selected small props and middle-distance characters, now 5% closer at normal strength; enable missing authored NPC breast, hair and clothing physics distance limits. Keeps nearby models, authored near physics and final draw distances. Applies after saving.");
        // Defaults to false. No snapshot field is taken from this entry.
        DistantCharacterDetail = config.Bind("Graphics", "DistantCharacterDetail", false,
            "Legacy migration preference for distant head, eye and lip reduction. The Character Details compatibility provider controls this feature after migration; this value is then ignored.");
        DistantCharacterMeshes = config.Bind("Graphics", "DistantCharacterMeshes", true,
            "Omit verified small glasses on fourteen NPC models at their farthest LOD. Distant eyewear can disappear. Preserves close models, body geometry, skinning, bones and shadows. Applies after saving.");
        DistantWorldPanels = config.Bind("Graphics", "DistantWorldPanels", true,
            "Hide verified small animated advertising panels beyond 40 metres; restore within 35 metres. Large signs, gameplay screens, restaurant orders and interactions stay unchanged. Applies after saving.");
        // The range lets BepInEx keep the value within 0 to 0.5. The default is 0.4, which the
        // description reads as 40% closer.
        AnimationLodReduction = config.Bind("Graphics", "AnimationLodDistanceReduction", 0.4f,
            new ConfigDescription("Move native visible-character animation LOD thresholds closer: 0.4 = 40% closer, 0 = vanilla, 0.5 = 50% closer. Keeps accumulated animation time, movement and offscreen action cadence. Applies after saving.", new AcceptableValueRange<float>(0f, .5f)));
        // The allowed range is 0 to 2 and the default is 1. No snapshot is kept here, only the
        // copy made below.
        DetailStrength = config.Bind("Graphics", "DistantDetailStrength", 1f,
            new ConfigDescription("How early selected distant objects use simpler models. 0 keeps original model distances, 1 uses the usual patch reduction, 2 is stronger and can show more shape changes. Keeps close-up character models and draw distances. Applies after saving.", new AcceptableValueRange<float>(0f, 2f)));
        // These snapshots follow the "applies after saving" descriptions, while SimpleWet and
        // ReducedRain are left to be read live.
        AppliedDetailStrength = DetailStrength.Value;
        UmbrellasEnabled = Umbrellas.Value;
        CharacterLodsEnabled = CharacterLods.Value;
        BalancedDetailEnabled = BalancedDetail.Value;
        DistantCharacterMeshesEnabled = DistantCharacterMeshes.Value;
        DistantWorldPanelsEnabled = DistantWorldPanels.Value;
    }
}
