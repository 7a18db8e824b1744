using BepInEx;
using BepInEx.Unity.IL2CPP;
using NivalisUnofficialPatch;

// The host's part of the start: a temporary game root and config folder, the chainloader constructs the plug-in
// and calls Load() (which refuses: the stand-in is no supported game build; its log line shows why), then
// LoadHooks() behind that check, a few frames, and unload. ManualLogSource prints every log line to the console.
static class Program
{
    static void Main()
    {
        string root = Path.Combine(Path.GetTempPath(), "nivalis-unofficial-patch-example-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            Paths.SetGameRoot(root);
            Directory.CreateDirectory(Paths.ConfigPath);
            StandIn.Host.PersistentDataPath = Directory.CreateDirectory(Path.Combine(root, "saves")).FullName;
            Console.WriteLine($"Game root: {root}");

            var plugin = IL2CPPChainloader.Instance.LoadPlugin<Plugin>();
            Console.WriteLine("Load() returned; starting behind the game-build check.");
            Plugin.ModLog ??= plugin.Log; // LoadVerified's first line, which runs before the hash check on a real install
            plugin.LoadHooks();
            Console.WriteLine($"Patched game methods: {HarmonyLib.Harmony.GetAllPatchedMethods().Count()}.");

            StandIn.Host.Frames(90);
            Console.WriteLine($"Ran 90 frames. Unload: {(plugin.Unload() ? "done" : "refused while work is pending")}.");
        }
        finally { Directory.Delete(root, true); }
    }
}
