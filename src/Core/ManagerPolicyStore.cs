using System.Text.Json;

namespace NivalisUnofficialPatch.Core;

/// <summary>Manager policies, shared budget and today's spending, saved beside one native save slot.</summary>
internal sealed class ManagerPolicyDocument
{
    public int Version { get; set; } = 2;
    public string Revision { get; set; } = "";
    public SharedBudgetPolicy Shared { get; set; } = new();
    public ManagerSpendLedger Ledger { get; set; } = new();
    public Dictionary<string, ManagerPolicy> Venues { get; set; } = new(StringComparer.Ordinal);

    internal void Validate()
    {
        if (Version is not (1 or 2) || Revision is null || Shared is null || Ledger is null || Venues is null || Venues.Count > 512
            || Venues.Any(p => string.IsNullOrWhiteSpace(p.Key) || p.Key.Length > 256 || p.Value is null))
            throw new InvalidDataException("Unsupported manager policy save.");
        Shared.Validate();
        Ledger.Validate();
        foreach (var policy in Venues.Values) policy.Validate();
    }
    internal string Serialize() { Validate(); return JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }); }
    internal static ManagerPolicyDocument Parse(string json)
    {
        var document = JsonSerializer.Deserialize<ManagerPolicyDocument>(json) ?? throw new InvalidDataException("Missing manager policy save.");
        document.Validate();
        document.Version = 2;
        return document;
    }
}

/// <summary>Manager companion files bound to a native save revision.</summary>
internal static class ManagerPolicyStore
{
    internal static string Hash(string path) => Hauling.HaulRevisionStore.Hash(path);

    /// <summary>Reads a slot's companion; null when the slot never had one. A missing required, malformed or unbound companion throws.</summary>
    internal static ManagerPolicyDocument Load(string native, string companion)
    {
        if (!File.Exists(companion))
        {
            if (File.Exists(companion + ".required"))
                throw new InvalidDataException("This slot used manager policies, but their companion is missing. Restore the matching pair: " + companion);
            return null;
        }
        if (new FileInfo(companion).Length > 4 * 1024 * 1024)
            throw new InvalidDataException("Manager companion exceeds its size limit: " + companion);
        var document = ManagerPolicyDocument.Parse(File.ReadAllText(companion));
        if (document.Revision != Hash(native))
            throw new InvalidDataException("Manager policies belong to a different native save revision: " + companion);
        return document;
    }

    internal static void Save(string native, string companion, ManagerPolicyDocument document)
    {
        document.Revision = Hash(native);
        var json = document.Serialize();
        Directory.CreateDirectory(Path.GetDirectoryName(companion));
        var path = companion + ".tmp";
        File.WriteAllText(path, json);
        if (File.Exists(companion)) File.Replace(path, companion, companion + ".bak");
        else File.Move(path, companion);
        File.WriteAllText(companion + ".required", document.Revision);
    }
}
