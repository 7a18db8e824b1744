using BepInEx.Configuration;
using NivalisUnofficialPatch.Core;
using Xunit;

namespace NivalisUnofficialPatch.Tests;

public sealed class PerformanceOwnershipTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("nup-ownership-").FullName;
    readonly List<string> warnings = new();
    string State => Path.Combine(folder, "NivalisUnofficialPatch", "PerformanceCompatibility.json");
    static readonly bool[] Validated = Enumerable.Repeat(true, PerformanceOwnership.PeerSections.Length).ToArray();
    static readonly PerformanceFeature[] Features = Enum.GetValues<PerformanceFeature>();

    public void Dispose() => Directory.Delete(folder, true);

    // A plug-in start: both config files read from disk, the migration marker set once as PerformanceCompatibility.Start does.
    (PerformanceOwnership Session, ConfigFile Own, ConfigFile Peer) Start(bool withPeer)
    {
        var own = new ConfigFile(Path.Combine(folder, "own.cfg"), false);
        var migrated = own.Bind("Compatibility", "OwnershipMigrated", false, "marker");
        own.Bind("Graphics", "DistantCharacterDetail", false, "legacy");
        ConfigFile peer = null;
        if (withPeer)
        {
            peer = new ConfigFile(Path.Combine(folder, "peer.cfg"), false);
            foreach (string section in PerformanceOwnership.PeerSections) peer.Bind(section, "Enabled", true, "peer switch");
        }
        var session = new PerformanceOwnership(own, peer, withPeer, Validated, State, warnings.Add);
        migrated.Value = true;
        return (session, own, peer);
    }
    static bool PeerSwitch(ConfigFile peer, PerformanceFeature feature) => (bool)peer[new ConfigDefinition(PerformanceOwnership.PeerSections[(int)feature], "Enabled")].BoxedValue;

    [Fact]
    public void WithoutThePeerUnofficialPatchOwnsWhatIsSelectedAfterRestart()
    {
        var (session, own, _) = Start(false);
        Assert.All(Features, feature => Assert.True(session.Owns(feature)));
        Assert.False(session.Supported);
        session.Requested[(int)PerformanceFeature.SkyCamera].Value = PerformanceOwner.None;
        session.Requested[(int)PerformanceFeature.Animation].Value = PerformanceOwner.OtherMod;
        Assert.True(session.Owns(PerformanceFeature.SkyCamera)); // restart-only
        session.Dispose();
        Assert.False(session.Owns(PerformanceFeature.IdleSchedules));

        (session, _, _) = Start(false);
        Assert.False(session.Owns(PerformanceFeature.SkyCamera));
        Assert.False(session.Owns(PerformanceFeature.Animation));
        Assert.Equal("Off; Nivalis Performance Fix is not available for this feature", session.Status(PerformanceFeature.Animation, null));
        Assert.True(session.Owns(PerformanceFeature.IdleSchedules));
    }

    [Fact]
    public void WithThePeerEachFeatureHasOneOwnerAndRestoreGivesTheSwitchesBack()
    {
        File.WriteAllText(Path.Combine(folder, "own.cfg"), "[Graphics]\nDistantCharacterDetail = true\n");
        var (session, own, peer) = Start(true);
        // Migration: what the peer ran stays with it; the legacy preference takes distant details.
        Assert.Equal(PerformanceOwner.OtherMod, session.Startup[(int)PerformanceFeature.Animation]);
        Assert.Equal(PerformanceOwner.UnofficialPatch, session.Startup[(int)PerformanceFeature.DistantCharacterDetails]);
        Assert.False(PeerSwitch(peer, PerformanceFeature.DistantCharacterDetails));
        Assert.All(Features, feature => Assert.False(session.Owns(feature))); // the peer runs them until restart
        session.Requested[(int)PerformanceFeature.SkyCamera].Value = PerformanceOwner.None;

        (session, own, peer) = Start(true);
        Assert.All(Features, feature => Assert.Equal(session.Startup[(int)feature] == PerformanceOwner.None ? 0 : 1,
            (session.Owns(feature) ? 1 : 0) + (PeerSwitch(peer, feature) ? 1 : 0)));
        Assert.True(session.Owns(PerformanceFeature.DistantCharacterDetails));
        Assert.False(PeerSwitch(peer, PerformanceFeature.SkyCamera));

        session.Restore.Value = true;
        (session, own, peer) = Start(true);
        Assert.All(Features, feature => Assert.True(PeerSwitch(peer, feature)));
        Assert.All(Features, feature => Assert.Equal(PerformanceOwner.OtherMod, session.Startup[(int)feature]));
        // The peer loaded with the sky switch off, so it runs it only after a restart.
        Assert.Equal("Nivalis Performance Fix after restart", session.Status(PerformanceFeature.SkyCamera, null));
        Assert.False(session.Restore.Value);
        Assert.False(File.Exists(State));
        Assert.Empty(warnings);
    }
}
