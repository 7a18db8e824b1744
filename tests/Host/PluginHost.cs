using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("NivalisUnofficialPatch.Tests.UnloadLast", "NivalisUnofficialPatch.Tests")]

namespace NivalisUnofficialPatch.Tests;

// The host's part of the plug-in's start, once per test process: a temporary game root and config folder,
// the stand-in chainloader constructs Plugin and calls Load() (which refuses: the stand-in is no supported
// game build), then LoadHooks() behind the game-build check.
public static class PluginHost
{
    static readonly object gate = new();
    static readonly Recorder recorder = new();
    static Exception failure;
    public static Plugin Plugin { get; private set; }
    public static ConfigFile Config => Plugin.Config;
    public static string GameRoot { get; private set; }
    // Every log line (all sources) since Start, as "[Level:Source] text".
    public static IReadOnlyList<string> Log { get { lock (recorder.Lines) return recorder.Lines.ToArray(); } }

    public static void Start()
    {
        lock (gate)
        {
            if (failure != null) throw new InvalidOperationException("The plug-in's start failed.", failure);
            if (Plugin != null) return;
            GameRoot = Path.Combine(Path.GetTempPath(), "nivalis-unofficial-patch-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(GameRoot);
            Paths.SetGameRoot(GameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            StandIn.Host.PersistentDataPath = Directory.CreateDirectory(Path.Combine(GameRoot, "saves")).FullName;
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(GameRoot, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } };
            Logger.Listeners.Add(recorder);
            var plugin = IL2CPPChainloader.Instance.LoadPlugin<Plugin>();
            // LoadVerified's first line, which runs before the hash check on a real install.
            Plugin.ModLog ??= plugin.Log;
            try { plugin.LoadHooks(); }
            catch (Exception exception) { failure = exception; throw; }
            Plugin = plugin;
        }
    }

    sealed class Recorder : ILogListener
    {
        internal readonly List<string> Lines = new();
        public void LogEvent(object sender, LogEventArgs eventArgs) { lock (Lines) Lines.Add(eventArgs.ToString()); }
        public void Dispose() { }
    }
}

// The plug-in's unload ends the shared start: tests in the collection "Unload" run after all others.
public sealed class UnloadLast : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(collection => collection.DisplayName == "Unload");
}
