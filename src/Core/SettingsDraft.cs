/*
 * Holds editable copies of BepInEx config entries for a settings screen. Each ModOption keeps a
 * Saved value that mirrors its entry and a Pending edit, and it converts between stored values,
 * slider positions, typed text and display strings through Normalize. SettingsDraft groups the
 * options, detects edits, reloads or resets them, and writes them back in one batch with rollback.
 * SettingsSections tracks which named sections are expanded and which controls show.
 */
using BepInEx.Configuration;
using System.Globalization;
using System.Linq;

namespace NivalisUnofficialPatch.Core;

internal sealed class ModOption
{
    internal readonly ConfigEntryBase Entry;
    internal readonly string Group, Title, Help;
    internal readonly bool Restart, TypedNumber;
    internal readonly float Minimum, Maximum, Step;
    internal readonly object Startup;
    private readonly Func<string> status;
    private readonly Func<object, string> describe, display;
    private readonly int[] integerChoices;
    internal bool IsChoice => Entry.SettingType == typeof(PerformanceOwner);
    internal bool IsInteger => Entry.SettingType == typeof(int);
    internal bool HasNamedValue => IsChoice || integerChoices != null;
    /// <summary>
    /// Group is split at its first slash: 'A/B' gives mod 'A' and section 'B', and a group without
    /// a slash has an empty section.
    /// </summary>
    internal string ModName => Group.Split('/')[0].Trim();
    internal string SectionName => !Group.Contains('/') ? "" : Group[(Group.IndexOf('/') + 1)..].Trim();
    /// <summary>
    /// The describe callback receives the Pending value, so the help text follows unsaved edits.
    /// </summary>
    internal string HelpText => Help + (describe == null ? "" : "\n" + describe(Pending)) + (status == null ? "" : "\n" + status());
    internal ModOption(ConfigEntryBase entry, string group, string title, string help, bool restart,
        float minimum, float maximum, float step, object startup, Func<string> status, Func<object, string> describe,
        Func<object, string> display) : this(entry, group, title, help, restart, minimum,
        maximum, step, startup, status, describe, display, false) { }
    internal ModOption(ConfigEntryBase entry, string group, string title, string help, bool restart,
        float minimum = 0, float maximum = 1, float step = .01f, object startup = null,
        Func<string> status = null, Func<object, string> describe = null, Func<object, string> display = null,
        bool typedNumber = false)
    {
        Entry = entry; Group = group; Title = title; Help = help; Restart = restart; TypedNumber = typedNumber;
        // When the entry accepts only a listed set of integers, the slider runs over list indices
        // 0..Count-1 instead of the given minimum and maximum.
        integerChoices = (entry.Description.AcceptableValues as AcceptableValueList<int>)?.AcceptableValues;
        Minimum = integerChoices != null ? 0 : minimum; Maximum = integerChoices != null ? integerChoices.Length - 1 : maximum; Step = step;
        this.status = status; this.describe = describe; this.display = display;
        // Startup keeps the value seen at construction, which RestartPending compares against
        // later.
        Startup = startup ?? entry.BoxedValue; Saved = Pending = entry.BoxedValue;
    }
    /// <summary>
    /// Every write of Pending passes through here. It throws ArgumentException for a value of the
    /// wrong type or one outside an allowed list.
    /// </summary>
    internal object Normalize(object value)
    {
        // Typed numbers are checked but never clamped or rounded; out-of-range input is rejected
        // through the entry's acceptable values.
        if (TypedNumber)
        {
            if (!(IsInteger ? value is int : value is float number && float.IsFinite(number))
                || Entry.Description.AcceptableValues?.IsValid(value) == false)
                throw new ArgumentException("Invalid value for " + Title + ": use the mod's configured range.");
            return value;
        }
        if (Entry.SettingType == typeof(bool) && value is bool) return value;
        if (IsChoice && value is PerformanceOwner owner && Enum.IsDefined(typeof(PerformanceOwner), owner)) return owner;
        if (IsInteger && value is int whole)
        {
            if (integerChoices != null)
            {
                if (!integerChoices.Contains(whole)) throw new ArgumentException("Invalid value for " + Title);
                return whole;
            }
            return (int)Math.Clamp(whole, Minimum, Maximum);
        }
        if (Entry.SettingType != typeof(float) || value is not float amount || !float.IsFinite(amount))
            throw new ArgumentException("Invalid value for " + Title);
        // Floats are clamped, then rounded to a multiple of Step in decimal: with Step 0.05, 0.123
        // is 2.46 steps, which rounds to 2, giving 0.1.
        amount = Math.Clamp(amount, Minimum, Maximum);
        return Math.Clamp((float)(Math.Round((decimal)amount / (decimal)Step,
            MidpointRounding.AwayFromZero) * (decimal)Step), Minimum, Maximum);
    }
    /// <summary>
    /// A display callback takes precedence. Otherwise a Step of at least 0.1 shows one decimal, and
    /// smaller steps show two.
    /// </summary>
    internal string Display(object value) => display != null ? display(value) :
        (TypedNumber ? InputText(value) :
        value is PerformanceOwner owner ? owner switch
        {
            PerformanceOwner.UnofficialPatch => "Unofficial Patch",
            PerformanceOwner.OtherMod => "Nivalis Performance Fix",
            _ => "Off"
        }
        : value is bool on ? on ? "On" : "Off"
        : value is int whole ? whole.ToString(CultureInfo.InvariantCulture)
        : ((float)value).ToString(Step >= .1f ? "F1" : "F2", CultureInfo.InvariantCulture));
    /// <summary>
    /// For integer choice lists the slider position is the value's index in the list.
    /// </summary>
    internal float SliderValue(object value) => !IsChoice
        ? (integerChoices != null ? Array.IndexOf(integerChoices, (int)value) : value is int whole ? whole : (float)value)
        : (int)(PerformanceOwner)value;
    /// <summary>
    /// Slider positions are rounded and clamped into range. A choice-list index maps straight to
    /// its value, and other values pass through Normalize. NaN or infinity throws.
    /// </summary>
    internal object FromSlider(float value) => float.IsFinite(value) ? !IsChoice
        ? (integerChoices != null ? integerChoices[(int)MathF.Round(Math.Clamp(value, Minimum, Maximum))]
            : IsInteger ? Normalize((int)MathF.Round(Math.Clamp(value, Minimum, Maximum))) : Normalize(value))
        : Normalize((PerformanceOwner)(int)MathF.Round(Math.Clamp(value, Minimum, Maximum))) : throw new ArgumentException("Invalid value for " + Title);
    internal object FromText(string text)
    {
        if (!TypedNumber) throw new InvalidOperationException("This option uses a native toggle or slider.");
        var culture = CultureInfo.InvariantCulture;
        // Parsing uses the invariant culture, so a period is the decimal separator whatever the
        // player's locale.
        if (IsInteger && int.TryParse(text, NumberStyles.Integer, culture, out var whole)) return Normalize(whole);
        if (!IsInteger && float.TryParse(text, NumberStyles.Float, culture, out var number)) return Normalize(number);
        throw new ArgumentException($"Enter a valid {(IsInteger ? "whole number" : "number")} for {Title}.");
    }
    internal string InputText(object value) => IsInteger
        ? ((int)value).ToString(CultureInfo.InvariantCulture) : ((float)value).ToString("R", CultureInfo.InvariantCulture);
    internal void Set(object value) => Pending = Normalize(value);
    /// <summary>
    /// Uses object Equals, so boxed values compare by value.
    /// </summary>
    internal bool Changed => !Equals(Pending, Saved);
    internal object Saved;
    internal object Pending;
}

internal sealed class SettingsDraft
{
    internal readonly List<ModOption> Options;
    /// <summary>
    /// Options that share a config file, section and key collapse to the first one listed.
    /// </summary>
    internal SettingsDraft(List<ModOption> options) =>
        Options = options.DistinctBy(o => (o.Entry.ConfigFile, o.Entry.Definition.Section, o.Entry.Definition.Key)).ToList();
    internal bool Changed => Options.Any(o => o.Changed);
    /// <summary>
    /// Compares the startup value with the entry's current stored value, so it reflects applied
    /// changes rather than unsaved edits.
    /// </summary>
    internal bool RestartPending => Options.Any(o => o.Restart && !Equals(o.Startup, o.Entry.BoxedValue));
    /// <summary>
    /// A stored value that no longer passes Normalize leaves Pending at the entry's default while
    /// Saved keeps the stored value, so the option shows as changed.
    /// </summary>
    internal void Reload() { foreach (var o in Options) { o.Saved = o.Entry.BoxedValue; try { o.Pending = o.Normalize(o.Saved); } catch (ArgumentException) { o.Pending = o.Normalize(o.Entry.DefaultValue); } } }
    internal void ObserveExternalChanges()
    {
        foreach (var option in Options)
            if (!option.Changed && !Equals(option.Saved, option.Entry.BoxedValue))
            {
                option.Saved = option.Entry.BoxedValue;
                try { option.Pending = option.Normalize(option.Saved); }
                catch (ArgumentException) { option.Pending = option.Normalize(option.Entry.DefaultValue); }
            }
    }
    internal void Discard() => Reload();
    /// <summary>
    /// Sets Pending only; nothing is written until Apply.
    /// </summary>
    internal void Defaults() { foreach (var o in Options) o.Set(o.Entry.DefaultValue); }
    internal void Apply(Action<ConfigFile> save = null)
    {
        save ??= file => file.Save();
        var changed = Options.Where(o => o.Changed).ToArray();
        // All values are normalized before any write, so an invalid value aborts with no entry
        // touched.
        var values = changed.Select(o => o.Normalize(o.Pending)).ToArray();
        var radiusStart = Options.FirstOrDefault(o => o.ModName == "Nivalis Performance Fix" && o.Entry.Definition.Section == "Animation" && o.Entry.Definition.Key == "NearDistance");
        var radiusEnd = Options.FirstOrDefault(o => o.ModName == "Nivalis Performance Fix" && o.Entry.Definition.Section == "Animation" && o.Entry.Definition.Key == "FarDistance");
        // The near animation distance must stay below the far one whenever either of them is being
        // changed.
        if (radiusStart != null && radiusEnd != null && (radiusStart.Changed || radiusEnd.Changed)
            && (float)radiusStart.Normalize(radiusStart.Pending) >= (float)radiusEnd.Normalize(radiusEnd.Pending))
            throw new InvalidOperationException("Keep smooth animations within must be lower than Use the largest animation gap beyond. Increase the second distance or lower the first.");
        var previousValues = changed.Select(o => o.Entry.BoxedValue).ToArray();
        var files = changed.Select(o => o.Entry.ConfigFile).Distinct().ToArray();
        var previousAutosave = files.Select(f => f.SaveOnConfigSet).ToArray();
        try
        {
            // Autosave is turned off so each file is saved once after all its entries are set, and
            // the finally block restores each file's earlier setting.
            foreach (var file in files) file.SaveOnConfigSet = false;
            for (var i = 0; i < changed.Length; i++) changed[i].Entry.BoxedValue = values[i];
            foreach (var file in files) save(file);
            Reload();
        }
        catch (Exception exception)
        {
            // Rollback restores every changed entry and resaves each file, continuing past single
            // failures and reporting all of them with the original error.
            var failures = new List<Exception> { exception };
            for (var i = 0; i < changed.Length; i++)
                try { changed[i].Entry.BoxedValue = previousValues[i]; }
                catch (Exception rollback) { failures.Add(rollback); }
            foreach (var file in files)
                try { save(file); }
                catch (Exception rollback) { failures.Add(rollback); }
            throw new AggregateException("Mod settings could not be saved. Previous values were restored where possible; check the log before retrying.", failures);
        }
        finally { for (var i = 0; i < files.Length; i++) files[i].SaveOnConfigSet = previousAutosave[i]; }
    }
}

internal sealed class SettingsSections
{
    private readonly HashSet<string> expanded = new(StringComparer.Ordinal);
    internal bool IsExpanded(string name) => expanded.Contains(name);
    /// <summary>
    /// Returns the new state, which is true when the section was just expanded.
    /// </summary>
    internal bool Toggle(string name) { if (expanded.Remove(name)) return false; expanded.Add(name); return true; }
    /// <summary>
    /// Controls with a null owner are always visible; the others show only while their section is
    /// expanded.
    /// </summary>
    internal int[] VisibleControls(IReadOnlyList<string> owners) =>
        Enumerable.Range(0, owners.Count).Where(i => owners[i] == null || IsExpanded(owners[i])).ToArray();
}
