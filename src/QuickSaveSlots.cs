using System.Text.Json;

namespace NivalisUnofficialPatch;

// The three quick-save slots used in rotation. The state file keeps the next slot and the
// completed (saved and validated) slots, newest first; a slot being written is not completed.
internal sealed class QuickSaveSlots(string saveDir, string statePath)
{
    internal static readonly string[] Names = ["Quick Save 1", "Quick Save 2", "Quick Save 3"];

    private sealed class State
    {
        public int Next { get; set; }
        public List<string> Completed { get; set; } = [];
    }

    internal string Save(Func<string, bool> nativeSave, Action<string> validate)
    {
        State state = Read();
        string name = Names[state.Next];
        state.Completed.Remove(name);
        Write(state);
        if (!nativeSave(name)) throw new IOException("The game did not save " + name + ".");
        validate(name);
        state.Completed.Insert(0, name);
        state.Next = (state.Next + 1) % Names.Length;
        Write(state);
        return name;
    }

    internal string? Latest(Action<string> validate, Action<string, Exception> skipped)
    {
        foreach (string name in Read().Completed)
        {
            try
            {
                if (!File.Exists(Path.Combine(saveDir, name + ".sav")))
                    throw new FileNotFoundException("The quicksave file is missing.", name + ".sav");
                validate(name);
                return name;
            }
            catch (Exception error) { skipped(name, error); }
        }
        return null;
    }

    private State Read()
    {
        if (!File.Exists(statePath)) return new State();
        State state = JsonSerializer.Deserialize<State>(File.ReadAllText(statePath))
            ?? throw new InvalidDataException("Quicksave state is empty: " + statePath);
        if (state.Next is < 0 or > 2 || state.Completed == null ||
            state.Completed.Any(n => !Names.Contains(n)) || state.Completed.Distinct().Count() != state.Completed.Count)
            throw new InvalidDataException("Quicksave state is invalid: " + statePath);
        return state;
    }

    private void Write(State state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
        string temporary = statePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(state));
        File.Move(temporary, statePath, true);
    }
}
