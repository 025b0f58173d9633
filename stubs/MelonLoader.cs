/*
 * Stand-in for MelonLoader, the host that loads the mod: a plain stand-in with only the members the
 * mod calls. The host example creates the mod, gives it its logger and runs its callbacks. Log
 * lines are printed with the mod's name. Preferences are read at start from
 * UserData/MelonPreferences.cfg under the working folder and written back by Save.
 */
using System.Globalization;

namespace MelonLoader;

/// <summary>Names the mod class of an assembly, so a loader can find it.</summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
{
    public Type SystemType => type;
    public string Name => name;
    public string Version => version;
    public string Author => author;
}

public abstract class MelonMod
{
    /// <summary>Set by the loader before OnInitializeMelon.</summary>
    public MelonLogger.Instance LoggerInstance { get; set; } = null!;
    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
}

public static class MelonLogger
{
    public sealed class Instance(string name)
    {
        public void Msg(string text) => Console.WriteLine($"[{name}] {text}");
        public void Warning(string text) => Console.WriteLine($"[{name}] [warning] {text}");
        public void Error(string text) => Console.WriteLine($"[{name}] [error] {text}");
    }
}

public static class MelonDebug
{
    /// <summary>The loader's debug mode, on when started with --melonloader.debug.</summary>
    public static bool On = Environment.GetCommandLineArgs().Contains("--melonloader.debug");
    public static bool IsEnabled() => On;
}

public static class MelonPreferences
{
    static readonly string File = Path.Combine("UserData", "MelonPreferences.cfg");
    static readonly List<MelonPreferences_Category> Categories = new();
    /// <summary>The values read from the file at start, by category and entry name.</summary>
    internal static readonly Dictionary<(string, string), string> Saved = Read();

    static Dictionary<(string, string), string> Read()
    {
        var saved = new Dictionary<(string, string), string>();
        if (!System.IO.File.Exists(File)) return saved;
        string cat = "";
        foreach (var raw in System.IO.File.ReadAllLines(File))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) cat = line[1..^1];
            else if (line.IndexOf('=') is var eq and > 0) saved[(cat, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
        return saved;
    }

    public static MelonPreferences_Category? GetCategory(string id) => Categories.Find(c => c.Identifier == id);

    public static MelonPreferences_Category CreateCategory(string id, string display)
    {
        var c = new MelonPreferences_Category(id);
        Categories.Add(c);
        return c;
    }

    public static void Save()
    {
        Directory.CreateDirectory("UserData");
        System.IO.File.WriteAllLines(File, Categories.SelectMany(c =>
            c.Entries.Select(e => $"{e.Name} = {e.Text}").Prepend($"[{c.Identifier}]").Append("")));
    }
}

public sealed class MelonPreferences_Category(string id)
{
    public string Identifier => id;
    internal readonly List<MelonPreferences_Entry> Entries = new();

    /// <summary>An entry already in the category is given back as it is; a new one takes the file's value, if any.</summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string name, T value, string display, string description)
    {
        if (Entries.Find(e => e.Name == name) is MelonPreferences_Entry<T> had) return had;
        var entry = new MelonPreferences_Entry<T> { Name = name, Value = value };
        if (MelonPreferences.Saved.TryGetValue((id, name), out var text))
            entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        Entries.Add(entry);
        return entry;
    }
}

public abstract class MelonPreferences_Entry
{
    public string Name = "";
    internal abstract string Text { get; }
}

public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    public T Value = default!;
    internal override string Text => Convert.ToString(Value, CultureInfo.InvariantCulture)!.ToLowerInvariant();
}
