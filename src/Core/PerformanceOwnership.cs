using System.Text.Json;
using BepInEx.Configuration;

namespace NivalisUnofficialPatch.Core;

// Order fixed by the Mods-menu titles (ModOptions.cs) and PerformanceOwnership.PeerSections.
internal enum PerformanceFeature { Animation, AmbientSpawns, IdleSchedules, SkyCamera, PausedAnimation, PlayerGuiLayout, DistantCharacterDetails, EnumFlags }
internal enum PerformanceOwner { None, UnofficialPatch, OtherMod }

// Gives each feature shared with "Nivalis Performance Fix" exactly one owner. The selectors (Compatibility/<Feature>)
// apply after a restart; the peer's <Section>/Enabled switch is set to match, and its value before the first change
// is kept in the state file so that Restore can give it back.
internal sealed class PerformanceOwnership : IDisposable
{
    internal static readonly string[] PeerSections = ["Animation", "Spawns", "Agents", "Cameras", "PausedAnimation", "PlayerGuiLayout", "CharacterDetails", "EnumFlags"];
    static readonly string[] work = ["character animation work", "crowd spawn spreading", "distant NPC schedule checks", "sky update cadence",
        "animation work while paused", "unused player interface layout work", "distant head, eye and lip movement", "temporary enum objects in the staff-skill check"];

    internal readonly ConfigEntry<PerformanceOwner>[] Requested = new ConfigEntry<PerformanceOwner>[PeerSections.Length];
    internal readonly PerformanceOwner[] Startup = new PerformanceOwner[PeerSections.Length];
    internal readonly ConfigEntry<bool> Restore;
    internal readonly bool Supported;
    readonly ConfigEntry<bool>[] peerSwitches = new ConfigEntry<bool>[PeerSections.Length];
    readonly bool[] peerRunning = new bool[PeerSections.Length], owns = new bool[PeerSections.Length];
    bool disposed;

    sealed class State { public Dictionary<string, bool> Original { get; set; } = new(); public Dictionary<string, bool> Set { get; set; } = new(); }

    internal PerformanceOwnership(ConfigFile own, ConfigFile peer, bool peerAvailable, bool[] validatedPeer, string statePath, Action<string> warn)
    {
        Supported = peerAvailable && peer != null;
        for (int i = 0; i < PeerSections.Length; i++)
        {
            Requested[i] = own.Bind("Compatibility", ((PerformanceFeature)i).ToString(), PerformanceOwner.UnofficialPatch,
                $"Which mod runs {work[i]}: UnofficialPatch, OtherMod (Nivalis Performance Fix) or None. Only the selected mod runs it. Applies after restart.");
            if (!Supported || !validatedPeer[i]) continue;
            ConfigDefinition key = new(PeerSections[i], "Enabled");
            if (peer.ContainsKey(key) && peer[key] is ConfigEntry<bool> enabled) peerSwitches[i] = enabled;
            else warn($"Nivalis Performance Fix has no {key.Section}/{key.Key} switch; {(PerformanceFeature)i} stays with Unofficial Patch or off.");
        }
        Restore = own.Bind("Compatibility", "RestorePerformanceFixSwitches", false,
            "Give Nivalis Performance Fix back the switches saved before coordination, keeping later changes. Applies after restart.");

        State state = Read(statePath, warn);
        bool changedOwn = false;
        ConfigDefinition migrated = new("Compatibility", "OwnershipMigrated");
        if (own.ContainsKey(migrated) && own[migrated].BoxedValue is false)
        {
            // Legacy switches: a feature the peer was running stays with it, except distant details where the own
            // legacy preference asked for Unofficial Patch.
            ConfigDefinition legacy = new("Graphics", "DistantCharacterDetail");
            for (int i = 0; i < PeerSections.Length; i++)
            {
                bool ownLegacy = i == (int)PerformanceFeature.DistantCharacterDetails && own.ContainsKey(legacy) && own[legacy].BoxedValue is true;
                Requested[i].Value = ownLegacy ? PerformanceOwner.UnofficialPatch
                    : peerSwitches[i]?.Value == true ? PerformanceOwner.OtherMod : Requested[i].Value;
            }
            changedOwn = true;
        }
        // What the peer loaded with runs until a restart, whatever the restore below gives back.
        for (int i = 0; i < PeerSections.Length; i++) peerRunning[i] = peerSwitches[i]?.Value == true;
        if (Restore.Value && Supported)
        {
            for (int i = 0; i < PeerSections.Length; i++)
            {
                if (peerSwitches[i] == null || !state.Original.TryGetValue(PeerSections[i], out bool original)) continue;
                if (state.Set.TryGetValue(PeerSections[i], out bool set) && peerSwitches[i].Value == set) peerSwitches[i].Value = original;
                if (peerSwitches[i].Value) Requested[i].Value = PerformanceOwner.OtherMod;
            }
            state = new State();
            if (File.Exists(statePath)) File.Delete(statePath);
            Restore.Value = false;
            changedOwn = true;
            peer.Save();
        }
        if (changedOwn) own.Save();

        bool changedPeer = false;
        for (int i = 0; i < PeerSections.Length; i++)
        {
            Startup[i] = Requested[i].Value;
            if (peerSwitches[i] == null) continue;
            bool current = peerSwitches[i].Value;
            bool wanted = Startup[i] == PerformanceOwner.OtherMod;
            if (current == wanted) continue;
            state.Original.TryAdd(PeerSections[i], current);
            state.Set[PeerSections[i]] = wanted;
            changedPeer = true;
        }
        if (changedPeer)
        {
            // The originals reach the state file before any peer switch changes.
            Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
            File.WriteAllText(statePath + ".tmp", JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(statePath + ".tmp", statePath, true);
            for (int i = 0; i < PeerSections.Length; i++)
                if (peerSwitches[i] != null) peerSwitches[i].Value = Startup[i] == PerformanceOwner.OtherMod;
            peer.Save();
        }
        // Until a restart the peer keeps running what it started with, so Unofficial Patch waits for it.
        for (int i = 0; i < PeerSections.Length; i++) owns[i] = Startup[i] == PerformanceOwner.UnofficialPatch && !peerRunning[i];
    }

    static State Read(string path, Action<string> warn)
    {
        if (!File.Exists(path)) return new State();
        try { return JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new State(); }
        catch (Exception error) when (error is JsonException or IOException)
        {
            warn($"Performance compatibility state unreadable ({error.Message}); saved Nivalis Performance Fix switches are lost.");
            return new State();
        }
    }

    internal bool Owns(PerformanceFeature feature) => !disposed && owns[(int)feature];

    internal string Status(PerformanceFeature feature, string problem)
    {
        int i = (int)feature;
        if (disposed) return "Stopped";
        if (owns[i]) return "Unofficial Patch: " + (problem ?? "active");
        return Startup[i] switch
        {
            PerformanceOwner.None => "Off",
            PerformanceOwner.UnofficialPatch => "Unofficial Patch after restart; Nivalis Performance Fix runs it until then",
            _ when peerSwitches[i] == null => "Off; Nivalis Performance Fix is not available for this feature",
            _ => peerRunning[i] ? "Nivalis Performance Fix" : "Nivalis Performance Fix after restart",
        };
    }

    public void Dispose() => disposed = true;
}
