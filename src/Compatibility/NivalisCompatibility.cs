using System.Diagnostics;
using System.Reflection;
using HarmonyLib;

namespace NivalisCompatibility;

// Installs every [HarmonyPatch] class of an assembly, nested private ones included (Harmony's class processor honours
// Prepare, TargetMethod(s), priorities and finalizers). Classes under a named top-level class form a feature with its
// own Harmony id "<id>.feature.<Name>": its failure is reported and leaves only that feature unavailable.
// Everything else is installed under <id>, and a failure there throws.
internal sealed class FeatureHooks(string id, Action<string, Exception> report)
{
    static readonly HashSet<string> live = new(StringComparer.Ordinal);
    readonly List<Harmony> installed = new();

    internal static bool Available(string id, string feature) { lock (live) return live.Contains(id + ".feature." + feature); }

    internal void Install(Assembly assembly, HashSet<string> features)
    {
        var groups = AccessTools.GetTypesFromAssembly(assembly)
            .Where(type => type.IsDefined(typeof(HarmonyPatch), false))
            .GroupBy(type => { while (type.DeclaringType != null) type = type.DeclaringType; return type.Name; })
            .OrderBy(group => group.Key, StringComparer.Ordinal);
        Harmony core = new(id);
        installed.Add(core);
        foreach (var group in groups)
        {
            if (!features.Contains(group.Key))
            {
                foreach (Type type in group)
                    try { core.CreateClassProcessor(type).Patch(); }
                    catch (Exception error) { throw new InvalidOperationException($"Hook {type.FullName} could not be installed.", error); }
                continue;
            }
            Harmony feature = new(id + ".feature." + group.Key);
            try
            {
                foreach (Type type in group) feature.CreateClassProcessor(type).Patch();
                installed.Add(feature);
                lock (live) live.Add(feature.Id);
            }
            catch (Exception error)
            {
                report($"Feature {group.Key} (unavailable for this session)", error);
                try { feature.UnpatchAll(feature.Id); }
                catch (Exception undo) { report($"Feature {group.Key} removal", undo); }
            }
        }
    }

    internal void Stop()
    {
        for (int index = installed.Count - 1; index >= 0; index--)
        {
            Harmony harmony = installed[index];
            try { harmony.UnpatchAll(harmony.Id); }
            catch (Exception error) { report("Hook removal " + harmony.Id, error); continue; }
            installed.RemoveAt(index);
            lock (live) live.Remove(harmony.Id);
        }
    }
}

// What must hold before any hook is installed. Early (before LoadVerified is compiled) it touches no game type:
// a 64-bit process with the game's native GameAssembly.dll in the game root, loaded exactly once.
// Late (after the hash) it also checks that the hashed module is that file and that the game's interop types load.
internal static class NativeCompatibility
{
    internal static bool Check(string gameRoot, Action<string> logError, bool early)
    {
        string reason = Problem(gameRoot, early);
        if (reason == null) return true;
        logError(reason + " No unofficial-patch hooks installed.");
        return false;
    }

    static string Problem(string gameRoot, bool early)
    {
        if (!Environment.Is64BitProcess) return "Nivalis Unofficial Patch needs the 64-bit game.";
        if (string.IsNullOrEmpty(gameRoot) || !Directory.Exists(gameRoot)) return $"Game folder '{gameRoot}' not found.";
        string file = Path.Combine(gameRoot, "GameAssembly.dll");
        if (!File.Exists(file)) return $"GameAssembly.dll not found in '{gameRoot}'; this is not the IL2CPP game build.";
        ProcessModule[] modules = Process.GetCurrentProcess().Modules.Cast<ProcessModule>()
            .Where(m => string.Equals(m.ModuleName, "GameAssembly.dll", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (modules.Length != 1) return $"GameAssembly.dll is loaded {modules.Length} times in this process.";
        if (early) return null;
        if (!string.Equals(Path.GetFullPath(modules[0].FileName ?? ""), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase))
            return $"The loaded GameAssembly.dll ({modules[0].FileName}) is not the game folder's.";
        try { return GameTypes(); }
        catch (Exception error) when (error is TypeLoadException or FileNotFoundException or BadImageFormatException)
        {
            return "The game's interop assemblies do not match this plug-in: " + error.Message;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static string GameTypes() => typeof(Nivalis.Character).TypeHandle.Value == IntPtr.Zero ? "Game type Character is missing." : null;
}
