using System.Text.Json;

namespace GarmeLin.Core;

/// <summary>
/// Translation of the interface texts. Base: RUSSIAN (the original string is the key; with no
/// translation → the English table, then the Russian stays).
/// </summary>
public static class L
{
    public static string Lang { get; private set; } = "ru";

    private static Dictionary<string, string> _table = new();
    private static Dictionary<string, string> _fallback = new();

    /// <summary>The available languages. Russian = the base.</summary>
    public static readonly (string Code, string Name)[] Languages =
        { ("de", "Deutsch"), ("en", "English"), ("ff", "Pulaar"), ("ru", "Русский") };

    /// <summary>Loads the language table from dataDir/lang; for languages other than English, English is the fallback.</summary>
    public static void Use(string code, string? dataDir)
    {
        Lang = code;
        _table = new Dictionary<string, string>();
        _fallback = new Dictionary<string, string>();
        // Russian strings are the keys, so "ru" or a missing dataDir leaves both tables empty and
        // T returns its input.
        if (code == "ru" || dataDir is null) return;
        _table = Load(dataDir, code);
        // English gets no fallback table. A missing English entry falls straight back to the
        // Russian key.
        if (code != "en") _fallback = Load(dataDir, "en");
    }

    private static Dictionary<string, string> Load(string dataDir, string code)
    {
        var path = Path.Combine(dataDir, "lang", code + ".json");
        // A missing, unreadable or malformed file gives an empty table, not an exception.
        try { if (File.Exists(path)) return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new(); }
        catch { }
        return new();
    }

    /// <summary>The system language, if it is among the supported languages; otherwise English.</summary>
    public static string SystemDefault(System.Globalization.CultureInfo? ui = null)
    {
        var two = (ui ?? System.Globalization.CultureInfo.CurrentUICulture).TwoLetterISOLanguageName;
        // "de-AT" gives "de", an unsupported language such as "fr" gives "en", and a Russian UI
        // gives "ru".
        return Languages.Any(l => l.Code == two) ? two : "en";
    }

    /// <summary>
    /// An empty translation counts as missing.
    /// </summary>
    public static string T(string ru) =>
        Lang != "ru"
        ? (_table.TryGetValue(ru, out var s) && s.Length > 0 ? s
           : _fallback.TryGetValue(ru, out var f) && f.Length > 0 ? f
           : ru)
        : ru;

    /// <summary>
    /// Invariant culture makes numbers and dates look the same in every UI language. A translated
    /// template whose placeholders exceed args throws FormatException.
    /// </summary>
    public static string F(string ruTemplate, params object[] args) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, T(ruTemplate), args);
}
