// Stand-in for MelonLoader: the mod base class the host drives, its logger (to the console), the
// MelonInfo registration, and preferences saved to and loaded from UserData/ in the working folder.
using System.Globalization;
using System.Reflection;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string? author) { SystemType = type; Name = name; Version = version; Author = author; }
    public Type SystemType { get; }
    public string Name { get; }
    public string Version { get; }
    public string? Author { get; }
}

public abstract class MelonMod
{
    protected MelonMod()
    {
        var name = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name;
        LoggerInstance = new(name); HarmonyInstance = new(GetType().Assembly.FullName);
    }
    public MelonLogger.Instance LoggerInstance { get; }
    public HarmonyLib.Harmony HarmonyInstance { get; }
    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    public virtual void OnDeinitializeMelon() { }
}

/// <summary>
/// This logger writes to the console only, unlike MelonLoader's, which also puts the time on each
/// line and writes it to the log file.
/// </summary>
public static class MelonLogger
{
    public static void Warning(string text) => Console.WriteLine($"[Warning] {text}");
    public sealed class Instance
    {
        private readonly string _name;
        public Instance(string name) => _name = name;
        public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
        public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
        public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
        public void Error(Exception exception) => Error(exception.ToString());
    }
}

/// <summary>Reads UserData/MelonPreferences.cfg when a category is created; "[Category]" sections
/// of "Key = value" lines.</summary>
public static class MelonPreferences
{
    internal static string FilePath => Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");
    /// <summary>
    /// Values here are read and saved as bare "Key = value" text, while MelonLoader keeps
    /// MelonPreferences.cfg as TOML, where string values are quoted.
    /// </summary>
    public static MelonPreferences_Category CreateCategory(string identifier)
    {
        var saved = new Dictionary<string, string>();
        if (File.Exists(FilePath))
        {
            string? section = null;
            foreach (var line in File.ReadAllLines(FilePath).Select(l => l.Trim()))
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (section == identifier && line.Split('=', 2) is [var key, var value]) saved[key.Trim()] = value.Trim();
        }
        return new(identifier, saved);
    }
}

public sealed class MelonPreferences_Category
{
    private readonly string _identifier;
    private readonly Dictionary<string, string> _saved;
    private readonly List<(string Key, Func<string> Text)> _entries = new();
    internal MelonPreferences_Category(string identifier, Dictionary<string, string> saved) { _identifier = identifier; _saved = saved; }
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue)
    {
        var entry = new MelonPreferences_Entry<T> { Value = defaultValue };
        try
        {
            if (_saved.TryGetValue(identifier, out var text))
                entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException) { MelonLogger.Warning($"Preference {_identifier}.{identifier} reset: {ex.Message}"); }
        _entries.Add((identifier, () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture) ?? ""));
        return entry;
    }
    /// <summary>Rewrites this category's section and keeps the file's other sections.</summary>
    public void SaveToFile(bool printmsg = true)
    {
        var path = MelonPreferences.FilePath;
        var kept = new List<string>(); bool mine = false;
        if (File.Exists(path))
            foreach (var line in File.ReadAllLines(path))
            {
                if (line.StartsWith('[')) mine = line.Trim() == $"[{_identifier}]";
                if (!mine) kept.Add(line);
            }
        kept.Add($"[{_identifier}]");
        foreach (var (key, text) in _entries) kept.Add($"{key} = {text()}");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, kept);
        if (printmsg) Console.WriteLine($"Saved preferences: {_identifier}");
    }
}

public sealed class MelonPreferences_Entry<T> { public T Value { get; set; } = default!; }
