using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NivalisRecovery;

// A prepared recovery lives in <config>/NivalisUnofficialPatch/Recovery/<Id>/: request.json, journal.json,
// source.sav and source/<companion>. Companion keys are paths under the config folder whose file name
// starts with the SHA-256 of the slot they belong to, as the manager and hauling companions are named.
internal static class RecoveryFiles
{
    private static readonly JsonSerializerOptions options = new() { WriteIndented = true };
    private const string Invalid = "<>:\"/\\|?*";

    internal static RecoveryGeneration Read(string path)
    {
        if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new InvalidDataException("Recovery record exceeds its size limit: " + path);
        RecoveryGeneration generation = JsonSerializer.Deserialize<RecoveryGeneration>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Recovery record is empty: " + path);
        generation.Validate();
        return generation;
    }

    internal static void Write(string path, RecoveryGeneration generation)
    {
        generation.Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(generation, options));
        File.Move(path + ".tmp", path, true);
    }

    internal static string Hash(string file) => NivalisUnofficialPatch.Hauling.HaulRevisionStore.Hash(file);

    internal static bool IsHash(string value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    internal static void Slot(string slot)
    {
        if (!Name(slot) || slot.Trim() != slot || slot.Length > 128)
            throw new InvalidDataException("Invalid save slot name: " + slot);
    }

    internal static void Relative(string relative)
    {
        if (string.IsNullOrEmpty(relative) || relative.Length > 512 || !relative.Split('/').All(Name))
            throw new InvalidDataException("Invalid recovery path: " + relative);
    }

    internal static string Under(string root, string relative)
    {
        Relative(relative);
        string baseDir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(baseDir, relative));
        if (!full.StartsWith(baseDir, StringComparison.Ordinal)) throw new InvalidDataException("Recovery path leaves its folder: " + relative);
        return full;
    }

    // The companion of TargetSlot that corresponds to the source companion stored under key.
    internal static string TargetCompanion(RecoveryGeneration generation, string key)
    {
        Relative(key);
        int split = key.LastIndexOf('/') + 1;
        string source = SlotHash(generation.SourceSlot);
        if (!key.AsSpan(split).StartsWith(source, StringComparison.Ordinal))
            throw new InvalidDataException("Companion does not belong to the source save: " + key);
        return key[..split] + SlotHash(generation.TargetSlot) + key[(split + source.Length)..];
    }

    // The preserved source save and companions still match what was captured.
    internal static void ValidateCapture(string folder, RecoveryGeneration generation, bool published)
    {
        generation.Validate();
        if (generation.State != (published ? "Complete" : "Prepared"))
            throw new InvalidDataException("Recovery capture is in state " + generation.State + ".");
        if (Hash(Path.Combine(folder, "source.sav")) != generation.NativeHash)
            throw new InvalidDataException("Preserved source save does not match its recovery capture.");
        foreach (KeyValuePair<string, string> companion in generation.CompanionHashes)
            if (Hash(Under(folder, "source/" + companion.Key)) != companion.Value)
                throw new InvalidDataException("Preserved companion does not match its recovery capture: " + companion.Key);
    }

    internal static string SlotHash(string slot) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(slot)));

    private static bool Name(string name) => !string.IsNullOrWhiteSpace(name) && name is not ("." or "..") &&
        !name.Any(c => c < ' ' || Invalid.Contains(c));
}

// The files a native save of one slot will replace, kept in <folder>/pending until the save is observed:
// kept on success, put back on failure.
internal static class RecoveryWriteSet
{
    private sealed class Entry
    {
        public string Root { get; set; } = "";
        public string Path { get; set; } = "";
        public bool Existed { get; set; }
    }

    private sealed class WriteSet
    {
        public string State { get; set; } = "Pending";
        public string Slot { get; set; } = "";
        public List<Entry> Files { get; set; } = [];
    }

    internal static void Capture(string dataPath, string configPath, string? folder, RecoveryGeneration generation, string slot)
    {
        if (folder == null) throw new InvalidOperationException("No recovery folder owns this write.");
        RecoveryFiles.Slot(slot);
        string pending = Path.Combine(folder, "pending");
        if (Directory.Exists(pending)) Directory.Delete(pending, true);
        Directory.CreateDirectory(pending);
        var set = new WriteSet { Slot = slot };
        set.Files.Add(new Entry { Root = "data", Path = slot + ".sav" });
        string target = generation.TargetSlot;
        generation.TargetSlot = slot;
        try
        {
            foreach (KeyValuePair<string, string> companion in generation.Companions.Where(p => p.Value != "hauling"))
            {
                string relative = RecoveryFiles.TargetCompanion(generation, companion.Key);
                set.Files.Add(new Entry { Root = "config", Path = relative });
                set.Files.Add(new Entry { Root = "config", Path = relative + ".required" });
            }
        }
        finally { generation.TargetSlot = target; }
        for (int i = 0; i < set.Files.Count; i++)
        {
            string file = Resolve(dataPath, configPath, set.Files[i]);
            if (!(set.Files[i].Existed = File.Exists(file))) continue;
            File.Copy(file, Path.Combine(pending, i + ".bak"));
        }
        Save(pending, set);
    }

    internal static void Observe(string dataPath, string configPath, string folder, bool success)
    {
        string pending = Path.Combine(folder, "pending");
        string path = Path.Combine(pending, "write-set.json");
        if (!File.Exists(path)) return;
        WriteSet set = JsonSerializer.Deserialize<WriteSet>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Recovery write set is empty.");
        if (set.State != "Pending") return;
        if (!success)
            for (int i = 0; i < set.Files.Count; i++)
            {
                string file = Resolve(dataPath, configPath, set.Files[i]);
                if (set.Files[i].Existed) File.Copy(Path.Combine(pending, i + ".bak"), file, true);
                else if (File.Exists(file)) File.Delete(file);
            }
        set.State = success ? "Committed" : "RolledBack";
        Save(pending, set);
    }

    private static string Resolve(string dataPath, string configPath, Entry entry) =>
        RecoveryFiles.Under(entry.Root == "data" ? dataPath : configPath, entry.Path);

    private static void Save(string pending, WriteSet set)
    {
        string path = Path.Combine(pending, "write-set.json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(set));
        File.Move(path + ".tmp", path, true);
    }
}

internal static class RecoveryRecordRules
{
    // A person record belongs to a retired worker when its identity is one of the recovery's workers.
    internal static bool Retired(Dictionary<string, string> workers, string key, string personGuid)
    {
        bool retired = workers.ContainsKey(key);
        if (retired != workers.ContainsKey(personGuid ?? ""))
            throw new InvalidDataException("Person record and its identity disagree: " + key);
        return retired;
    }

    // A skipped record's payload must end inside the save stream, not before the reader.
    internal static void PayloadBoundary(long position, long length, long end)
    {
        if (end < position || end > length)
            throw new InvalidDataException("Retired record payload lies outside the save stream.");
    }

    internal static void Table(string guid, bool runtimeInstantiated, bool hasTransform, bool exists, string? parentId, HashSet<string> retired)
    {
        if (!runtimeInstantiated || !hasTransform)
            throw new InvalidDataException("Recovered table lacks a unique native placement record: " + guid);
        if (!exists) throw new InvalidDataException("Recovered table did not load: " + guid);
        if (parentId != null && retired.Contains(parentId))
            throw new InvalidDataException("Recovered table still belongs to a retired worker: " + guid);
    }
}

// A temporary override released after publication; a failed release is retried each second.
internal sealed class RecoveryLease(Action release)
{
    private double due = double.MaxValue;

    internal bool Complete { get; private set; }

    internal void Request(double now, Action<Exception> failed)
    {
        if (Complete) return;
        due = now;
        Tick(now, failed);
    }

    internal void Tick(double now, Action<Exception> failed)
    {
        if (Complete || now < due) return;
        try { release(); Complete = true; }
        catch (Exception error) { due = now + 1; failed(error); }
    }
}
