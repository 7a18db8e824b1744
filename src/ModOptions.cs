/*
 * Builds the settings list for a group of BepInEx IL2CPP plugins by reading each loaded plugin's
 * ConfigFile and wrapping selected bool, int and float entries in ModOption objects with a display
 * group, title, help text and slider range. InstalledNames turns the loaded plugin set into
 * display names, and Create assembles the options into a SettingsDraft. The order of the Add calls
 * and the inserted blocks in Create sets the order of the options. Entries whose plugin is not
 * loaded, or whose key is absent, are skipped without error. The coordination selectors and the
 * peer plugin's options depend on PerformanceCompatibility.Session already being set when Create
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using NivalisUnofficialPatch.Core;

namespace NivalisUnofficialPatch;

/// <summary>
/// Holds no state of its own; each call reads the chainloader's current plugin table and
/// configuration entries afresh.
/// </summary>
static class ModOptions
{
    /// <summary>
    /// Gives each loaded plugin a display name: known GUIDs get a fixed label and any other plugin
    /// falls back to its metadata Name. Distinct collapses repeats, so two plugins that share a
    /// Name yield one entry. The order follows enumeration of the Plugins dictionary.
    /// </summary>
    internal static string[] InstalledNames() => IL2CPPChainloader.Instance.Plugins.Values
        .Select(info => info.Metadata.GUID switch
        {
            "cyvevia.nivalis.unofficialpatch" => "Unofficial Patch",
            "cyvevia.nivalis.slowdays" => "Better Time",
            "cyvevia.nivalis.trackedquestshud" => "Tracked Quests HUD",
            "cyvevia.nivalis.citylife" => "City Life",
            PerformanceCompatibility.PeerId => "Nivalis Performance Fix",
            _ => info.Metadata.Name
        })
        .Distinct()
        .ToArray();

    /// <summary>
    /// The local function Add captures result, so every Add call and every direct result.Add
    /// appends to the same list in source order.
    /// </summary>
    internal static SettingsDraft Create()
    {
        List<ModOption> result = [];
        // Named arguments override Add's defaults: restart false and a 0 to 1 range with a 0.01
        // step, unless min, max, step or restart are passed.
        Add("cyvevia.nivalis.unofficialpatch", "Audio", "MuteAvaVoice", "Unofficial Patch / Sound", "Mute Ava's voice", "Silence Ava's dialogue voice. Subtitles, dialogue timing and other characters' voices remain unchanged. Off by default.");
        Add("cyvevia.nivalis.unofficialpatch", "Fixes", "ManagerPurchasing", "Unofficial Patch / Advanced Manager", "Advanced Manager",
            "Extend native management with shared budgets, reserves, dish priorities and supplier preferences. Native supply targets and daily venue budgets still apply.");
        Add("cyvevia.nivalis.unofficialpatch", "Managers", "BalancedSuppliers", "Unofficial Patch / Advanced Manager", "Travel in balanced supplier choices",
            "Balanced supplier choices include travel distance when enabled. An explicit Nearby preference in Advanced Manager still compares routes.");
        Add("cyvevia.nivalis.unofficialpatch", "Managers", "DistanceWeight", "Unofficial Patch / Advanced Manager", "How much nearby suppliers matter",
            "Higher values make managers favor closer suppliers. At 0, distance does not matter. This adds no delivery fee.");
        Add("cyvevia.nivalis.unofficialpatch", "Managers", "BatchShoppingNotifications", "Unofficial Patch / Advanced Manager", "Group shopping messages",
            "Combine successful shopping trips into fewer messages. Problems still appear right away.");
        Add("cyvevia.nivalis.unofficialpatch", "Managers", "LogSupplierDecisions", "Unofficial Patch / Advanced Manager", "Record shopping details",
            "Write extra shopping information to the log for troubleshooting. Leave off for normal play.");
        Add("cyvevia.nivalis.unofficialpatch", "Performance", "LightingRefreshCache", "Unofficial Patch / Performance and graphics", "Skip repeated lighting work",
            "Avoid repeating lighting calculations when nothing changed. Intended to keep the same image; does not lower lighting quality.");
        Add("cyvevia.nivalis.unofficialpatch", "Performance", "VolumetricFinalizeCache", "Unofficial Patch / Performance and graphics", "Skip repeated fog setup",
            "Reuse unchanged setup work for fog and light beams. Intended to keep the same image; does not lower fog quality.");
        Add("cyvevia.nivalis.unofficialpatch", "Fixes", "ProjectorBounds", "Unofficial Patch / Performance and graphics", "Fix unnecessary projected-light updates",
            "Stop projected lights from rebuilding unchanged data. Intended to keep the same image.");
        Add("cyvevia.nivalis.unofficialpatch", "Graphics", "SimplerWetSurfaces", "Unofficial Patch / Performance and graphics", "Simpler puddles",
            "Visual change: puddles and flowing water lose some detail. Surfaces still look wet.");
        Add("cyvevia.nivalis.unofficialpatch", "Graphics", "ReducedRainEffects", "Unofficial Patch / Performance and graphics", "Less rain blur",
            "Visual change: removes an extra rain blur effect. Rain and screen distortion remain.");
        Add("cyvevia.nivalis.unofficialpatch", "Graphics", "UmbrellaRendering", "Unofficial Patch / Performance and graphics", "Simpler distant umbrellas",
            "Visual change: open umbrellas use simpler shapes and less glass blur when far away.");
        Add("cyvevia.nivalis.unofficialpatch", "Graphics", "CharacterLodCorrections", "Unofficial Patch / Performance and graphics", "Fix distant character models",
            "Fix certain characters that wrongly use a more detailed model farther away. Nearby models stay the same.");
        Add("cyvevia.nivalis.unofficialpatch", "Graphics", "BalancedDetail", "Unofficial Patch / Performance and graphics", "Simpler distant objects and clothing",
            "Visual change: some objects and characters lose detail sooner, and distant clothing stops moving. Objects can visibly change shape at a distance.");
        // Passes its own 0 to 2 range with a 0.1 step, giving 21 positions from 0.0 to 2.0,
        // instead of the default 0 to 1.
        Add("cyvevia.nivalis.unofficialpatch", "Graphics", "DistantDetailStrength", "Unofficial Patch / Performance and graphics", "Distant object reduction strength",
            "Visual change: 0 keeps original model distances; 1 is the usual reduction; 2 switches to simpler models sooner. Higher values can make shape changes more noticeable. Requires Simpler distant objects and clothing.", min: 0f, max: 2f, step: .1f);
        Add("cyvevia.nivalis.unofficialpatch", "Graphics", "DistantCharacterMeshes", "Unofficial Patch / Performance and graphics", "Hide tiny far-away glasses",
            "Visual change: supported tiny glasses are hidden on the farthest character model. Nearby characters and the rest of the character stay unchanged.");
        Add("cyvevia.nivalis.unofficialpatch", "Graphics", "DistantWorldPanels", "Unofficial Patch / Performance and graphics", "Hide small distant animated signs",
            "Visual change: supported small animated signs disappear beyond 40 metres and return when you approach. Does not hide shop interfaces or interaction prompts.");
        Add("cyvevia.nivalis.unofficialpatch", "Graphics", "AnimationLodDistanceReduction", "Unofficial Patch / Performance and graphics", "Reduce animation detail sooner",
            "Visual change: higher values make character movement look less smooth closer to you. 0 keeps the original distances; 0.5 starts reducing detail 50% closer. Used when Unofficial Patch controls animations.", min: 0f, max: .5f, step: .1f);
        Add("cyvevia.nivalis.unofficialpatch", "Performance", "StaggerDistantAnimation", "Unofficial Patch / Performance and graphics", "Spread distant animation work",
            "Spread distant walking animation work across frames. Can make distant movement less even. Used when Unofficial Patch controls animations.");
        // Entry i of both arrays is used for the PerformanceFeature whose value is i. Each array
        // must be at least as long as compatibility.Requested, or the loop below indexes past its
        // end. There are eight entries in each.
        string[] performanceTitles = ["Character animations", "Crowd spawning", "NPC schedule checks", "Sky updates", "Animation while paused", "Player interface layout", "Distant head and face movement", "Temporary objects in skill checks"];
        string[] performanceHelp = ["Choose which mod reduces character animation work.", "Choose which mod spreads new crowd arrivals across frames. Characters may appear more gradually.", "Choose which mod checks distant NPC schedules less often. Their reactions may be delayed.", "Choose which mod updates the sky less often. Visual change: sky movement may look less smooth.", "Choose which mod skips unnecessary animation work while the game is paused. No intended visual change.", "Choose which mod skips unused player-interface layout work. No intended visual change.", "Visual change: reduce distant head, eye and lip movement. Nearby movement, dialogue and body motion stay active. On by default.", "Choose which mod removes temporary enum objects. Unofficial Patch targets the verified staff-skill check; Nivalis Performance Fix covers more native sites. No intended gameplay or visual change. Benefit still needs measurement."];
        // When Session is null, both the compatibility selectors and the later block of peer
        // plugin options are skipped.
        var compatibility = PerformanceCompatibility.Session;
        if (compatibility != null)
        {
            // Builds one owner selector for each requested shared feature, backed by the
            // Requested[i] configuration entry.
            for (int i = 0; i < compatibility.Requested.Length; i++)
            {
                // Declared inside the loop so each status and describe lambda captures this
                // iteration's feature rather than the shared loop counter.
                var feature = (PerformanceFeature)i;
                // The positional arguments are restart true, minimum 0, a maximum of 2 when the
                // peer plugin is supported and 1 when it is not, and a step of 1. The slider
                // therefore only lands on whole numbers, which describe casts to PerformanceOwner.
                // Without the peer plugin the top choice is cut off the range. The status callback
                // is evaluated again on every call instead of being fixed when the option is
                // built.
                result.Add(new ModOption(compatibility.Requested[i], "Unofficial Patch / Compatibility",
                    performanceTitles[i], performanceHelp[i], true, 0f, compatibility.Supported ? 2 : 1, 1f, startup: compatibility.Startup[i],
                    status: () => PerformanceCompatibility.Status(feature),
                    describe: value => (PerformanceOwner)value == PerformanceOwner.None ? "Off keeps the original game behavior."
                        : feature == PerformanceFeature.Animation
                            ? (PerformanceOwner)value == PerformanceOwner.OtherMod ? "Nivalis Performance Fix uses its animation sliders below. Higher frame gaps make movement more choppy." : "Unofficial Patch uses its animation slider above. Stronger reductions can make movement less smooth."
                            : "Only the selected mod runs this shared feature. Other settings from both mods can still be active."));
            }
            // The restore switch only makes sense when the peer plugin is present and coordinated,
            // so it is added only then.
            if (compatibility.Supported)
            {
                // Uses the ModOption defaults for range and step, marks the option as needing a
                // restart, and passes false for startup.
                result.Add(new ModOption(compatibility.Restore, "Unofficial Patch / Compatibility", "Restore Nivalis Performance Fix switches", "Restore the switches saved before coordination. Keeps later changes you made. Save and restart to hand control back to Nivalis Performance Fix.", true, startup: false));
            }
        }
        // Passes restart false positionally so that the 0 to 2 range and 0.1 step can follow. At
        // 1.0 the clock runs at normal speed and at 0.0 it stops.
        Add("cyvevia.nivalis.slowdays", "Time", "ClockRate", "Better Time", "Clock speed", "1.0 is normal speed; 0.5 is half speed; 0.0 freezes natural time. Waiting still works.", false, 0f, 2f, .1f);
        Add("cyvevia.nivalis.slowdays", "Balance", "ScaleCustomerArrivals", "Better Time", "Pause new visits when time is frozen", "Stop new customer visits when Clock speed is 0. Using Wait still allows visits.");
        Add("cyvevia.nivalis.unofficialpatch", "HUD", "HideBusinessReminders", "Unofficial Patch / HUD", "Hide business reminders",
            "Hide automatic venue setup and restocking reminders. Native quest filtering controls quest visibility.");
        Add("cyvevia.nivalis.unofficialpatch", "Hauling", "GreenhouseWorkers", "Unofficial Patch / Greenhouse workers", "Greenhouse workers",
            "Hire haulers and gardeners at greenhouse consoles: haulers deliver produce to your restaurants, gardeners harvest and replant. Under development - not recommended for use yet. Off by default.");
        Add("cyvevia.nivalis.citylife", "General", "Enabled", "City Life", "Enable City Life", "Enable hunger, thirst, cleanliness and household actions. Stored food is kept when turned off.");
        Add("cyvevia.nivalis.citylife", "Display", "ShowNeeds", "City Life", "Show needs on screen", "Show your food, water and cleanliness bars during gameplay.");
        Add("cyvevia.nivalis.citylife", "Needs", "Nutrition", "City Life / Needs", "Food and nutrition", "Enable hunger and the benefits of eating well.");
        Add("cyvevia.nivalis.citylife", "Needs", "Hydration", "City Life / Needs", "Thirst", "Enable thirst. Drink during the day to restore water.");
        Add("cyvevia.nivalis.citylife", "Needs", "Hygiene", "City Life / Needs", "Cleanliness", "Enable cleanliness. Use a running shower to wash.");
        Add("cyvevia.nivalis.citylife", "Needs", "DrainMultiplier", "City Life / Needs", "How quickly needs fall", "1 is normal. Higher values make needs fall faster; 0 stops them falling with time.", min: 0f, max: 4f, step: .1f);
        Add("cyvevia.nivalis.citylife", "Effects", "Experience", "City Life / Effects", "Needs affect skill learning", "Let your needs affect the skill experience earned by supported activities.");
        Add("cyvevia.nivalis.citylife", "Effects", "HungryMovement", "City Life / Effects", "Walking speed when hungry", "1 is normal walking speed. Lower values slow you down when hungry.", min: .5f, max: 1f, step: .05f);
        Add("cyvevia.nivalis.citylife", "Effects", "FedMovement", "City Life / Effects", "Walking speed when well fed", "1 is normal walking speed. Higher values make you walk faster when well fed.", min: 1f, max: 1.5f, step: .05f);
        // The null-conditional comparison treats a missing Session the same as an unsupported
        // peer.
        if (compatibility?.Supported == true)
        {
            // Every peer option goes through Add, so a key missing from the peer plugin's
            // configuration drops only that one option.
            Add(PerformanceCompatibility.PeerId, "General", "Enabled", "Nivalis Performance Fix", "Enable Nivalis Performance Fix", "Turn this mod's features on or off. Turning it off does not switch shared features to Unofficial Patch.");
            Add(PerformanceCompatibility.PeerId, "Animation", "NearDistance", "Nivalis Performance Fix / Animation quality", "Keep smooth animations within", "Distance in metres. Higher values keep nearby characters smoother. Used when Compatibility selects Nivalis Performance Fix.", min: 0f, max: 50f, step: 1f);
            Add(PerformanceCompatibility.PeerId, "Animation", "FarDistance", "Nivalis Performance Fix / Animation quality", "Use the largest animation gap beyond", "Distance in metres. Higher values keep animation smoother farther away. Keep this above the smooth-animation distance.", min: 1f, max: 100f, step: 1f);
            Add(PerformanceCompatibility.PeerId, "Animation", "MaxVisibleStep", "Nivalis Performance Fix / Animation quality", "Maximum frames between visible animations", "Visual change: 1 updates every frame; 6 can update only once per six frames. Higher values make characters more choppy.", min: 1f, max: 10f, step: 1f);
            Add(PerformanceCompatibility.PeerId, "Animation", "OffscreenStep", "Nivalis Performance Fix / Animation quality", "Frames between offscreen animations", "Higher values reduce animation work outside the camera view. Very high values can delay visible recovery when you turn.", min: 1f, max: 30f, step: 1f);
            Add(PerformanceCompatibility.PeerId, "Animation", "Jitter", "Nivalis Performance Fix / Animation quality", "Vary animation timing", "Spread work by slightly varying frame gaps. Visual change: animation timing can look less even.", min: 0f, max: 1f, step: .01f);
            Add(PerformanceCompatibility.PeerId, "CharacterDetails", "LookAt", "Nivalis Performance Fix / Character detail", "Reduce distant head movement", "Visual change: distant characters can stop looking around. Used when Compatibility selects Nivalis Performance Fix for head and face movement.", min: 0f, max: 1f, step: .01f);
            Add(PerformanceCompatibility.PeerId, "CharacterDetails", "LipSync", "Nivalis Performance Fix / Character detail", "Reduce distant lip movement", "Visual change: distant characters can stop moving their mouths. Dialogue and audio continue. Used when Compatibility selects Nivalis Performance Fix for head and face movement.", min: 0f, max: 1f, step: .01f);
            Add(PerformanceCompatibility.PeerId, "CharacterDetails", "LookAtDistance", "Nivalis Performance Fix / Character detail", "Keep head movement within", "Distance in metres. Higher values keep head movement farther away.", min: 5f, max: 100f, step: 1f);
            Add(PerformanceCompatibility.PeerId, "CharacterDetails", "LipSyncDistance", "Nivalis Performance Fix / Character detail", "Keep lip movement within", "Distance in metres. Higher values keep lip movement farther away.", min: 5f, max: 100f, step: 1f);
            Add(PerformanceCompatibility.PeerId, "LensFlares", "Enabled", "Nivalis Performance Fix / Lighting effects", "Reuse Nivalis Performance Fix lens-flare checks", "Visual caution: when many flares are visible, cached checks can change which flares appear. Turn off if flares flicker or disappear. This switch belongs to Nivalis Performance Fix.", min: 0f, max: 1f, step: .01f);
            Add(PerformanceCompatibility.PeerId, "Cameras", "SkyInterval", "Nivalis Performance Fix / Sky quality", "Frames between sky updates", "Visual change: 1 updates every frame; 2 updates every other frame. Higher values can cause visible stepping while looking around. Used when Compatibility selects Nivalis Performance Fix.", min: 1f, max: 10f, step: 1f);
            Add(PerformanceCompatibility.PeerId, "Navigation", "Enabled", "Nivalis Performance Fix / NPC movement", "Reuse recent walking routes", "Skip some route recalculations. NPCs can react more slowly to changed obstacles. Turn off if their routes look wrong.", min: 0f, max: 1f, step: .01f);
            Add(PerformanceCompatibility.PeerId, "Navigation", "Interval", "Nivalis Performance Fix / NPC movement", "Frames between route checks", "Higher values do fewer route checks, but NPCs may react later to obstacles.", min: 1f, max: 30f, step: 1f);
            Add(PerformanceCompatibility.PeerId, "Spawns", "SpreadSeconds", "Nivalis Performance Fix / Crowds", "Spread crowd arrivals over", "Time in seconds. Higher values make crowd arrivals more gradual. Used when Compatibility selects Nivalis Performance Fix.", min: .5f, max: 15f, step: .5f);
            Add(PerformanceCompatibility.PeerId, "Agents", "Interval", "Nivalis Performance Fix / Crowds", "Frames between schedule checks", "Higher values check NPC schedules less often and can delay their reactions. Used when Compatibility selects Nivalis Performance Fix.", min: 1f, max: 60f, step: 1f);
        }
        // Discovers settings from the greenhouse plugin at run time instead of listing them, so
        // any new key in its Greenhouse section appears automatically. Nothing is added if that
        // plugin is not loaded or its instance is not a BasePlugin.
        if (IL2CPPChainloader.Instance.Plugins.TryGetValue("nivalis.greenhouse", out var greenhouse) && greenhouse.Instance is BasePlugin greenhousePlugin)
        {
            foreach (var item in greenhousePlugin.Config)
            {
                // Entries in every other section of that plugin are ignored.
                if (item.Key.Section != "Greenhouse")
                {
                    continue;
                }
                var entry = item.Value;
                // Keeps the same three value types that Add accepts. String, enum and other
                // entries have no control here.
                if (entry.SettingType != typeof(bool) && entry.SettingType != typeof(int) && entry.SettingType != typeof(float))
                {
                    continue;
                }
                // Inserts a space where a lowercase letter is followed by an uppercase one, so
                // "SeedBudget" becomes "Seed Budget". A run of capitals is not split between its
                // letters.
                string title = Regex.Replace(item.Key.Key, "([a-z])([A-Z])", "$1 $2");
                // States the unit for this key, since the stored value is in cents. For example,
                // 250 corresponds to 2.5 LIM.
                if (item.Key.Key == "SeedBudget") title += " (cents; 100 = 1 LIM)";
                string help = entry.Description.Description;
                // Adds the entry's allowed-value description on a new line below the help text,
                // when one is defined.
                if (entry.Description.AcceptableValues != null)
                    help += "\n" + entry.Description.AcceptableValues.ToDescriptionString();
                // Groups these options under the greenhouse plugin's metadata name. Only
                // ConsoleTab is marked as needing a restart. The range is fixed at 0 to 1 with a
                // 0.01 step. The four nulls leave the optional arguments unset, and the final flag
                // is true for int and float entries and false for bool ones.
                result.Add(new(entry, greenhouse.Metadata.Name, title, help, item.Key.Key == "ConsoleTab",
                    0f, 1f, .01f, null, null, null, null, entry.SettingType != typeof(bool)));
            }
        }
        // These City Life options are added after the greenhouse block, so they come last in the
        // draft.
        Add("cyvevia.nivalis.citylife", "Home", "AutoStoreFoodOnEntry", "City Life / Home", "Auto-store food when entering home", "Move eligible carried food once after entering home. Held items and overflow remain carried.");
        // A negative range puts zero in the middle, giving 31 positions from -0.75 to 0.75 in
        // steps of 0.05.
        Add("cyvevia.nivalis.citylife", "Presentation", "CameraHorizontalOffset", "City Life / Presentation", "Horizontal camera offset", "Third-person shoulder position in metres.", min: -.75f, max: .75f, step: .05f);
        // The range is not symmetric: it spans -0.6 to 0.4, so the offset can go lower than it can
        // go higher.
        Add("cyvevia.nivalis.citylife", "Presentation", "CameraVerticalOffset", "City Life / Presentation", "Vertical camera offset", "Third-person height relative to the current posture in metres.", min: -.6f, max: .4f, step: .05f);
        Add("cyvevia.nivalis.citylife", "Presentation", "BreastMotionStrength", "City Life / Presentation", "Breast motion strength", "0 disables motion; 1 preserves native strength. Hair is unchanged.", min: 0f, max: 1f, step: .05f);
        // Target-typed construction that wraps the finished list in a SettingsDraft.
        return new(result);

        // Shared path for every fixed option. It looks up the plugin by GUID and the entry by
        // section and key, and appends an option only when both exist and the value type is
        // supported.
        void Add(string id, string section, string key, string group, string title, string help, bool restart = false, float min = 0f, float max = 1f, float step = .01f)
        {
            // Returns quietly when the plugin is not loaded or its instance is not a BasePlugin,
            // so optional plugins need no checks at the call sites.
            if (!IL2CPPChainloader.Instance.Plugins.TryGetValue(id, out var info) || info.Instance is not BasePlugin plugin)
            {
                return;
            }
            var definition = new ConfigDefinition(section, key);
            // Checks for the key first so that the indexer below is only used on a definition that
            // exists. A renamed or removed key just drops that option.
            if (!plugin.Config.ContainsKey(definition))
            {
                return;
            }
            var entry = plugin.Config[definition];
            // Entries of any other type are skipped, matching the filter used for the greenhouse
            // settings.
            if (entry.SettingType == typeof(bool) || entry.SettingType == typeof(float) || entry.SettingType == typeof(int))
            {
                result.Add(new(entry, group, title, help, restart, min, max, step));
            }
        }
    }
}
