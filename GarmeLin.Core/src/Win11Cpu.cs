using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarmeLin.Core;

/// <summary>
/// Поддержка процессора в Windows 11 по списку из data/win11.json.
/// Intel — по поколению Core (и отдельно X-серии из списка), AMD — по списку моделей
/// и по серии Ryzen; прочие процессоры не проверяются.
/// </summary>
public static partial class Win11Cpu
{
    public static string Source => Db.Value?.Sources.FirstOrDefault() ?? "";

    /// <summary>
    /// Group 1 holds the model digits and group 2 the suffix. For example, i5-8350U gives 8350 and
    /// U.
    /// </summary>
    [GeneratedRegex(@"\bi[3579]-(\d{4,5})([A-Z]{0,2}\d?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex IntelCore();

    /// <summary>
    /// Group 1 is the first digit of the model number. Ryzen 7 2700X gives 2, and Ryzen 9 7950X
    /// gives 7.
    /// </summary>
    [GeneratedRegex(@"Ryzen\s+(?:Threadripper\s+(?:PRO\s+)?)?(?:\d\s+)?(?:PRO\s+)?(\d)\d{2,3}", RegexOptions.IgnoreCase)]
    private static partial Regex RyzenNumber();

    /// <summary>null — определить не удалось (нет списка, пустое имя или процессор не распознан).</summary>
    public static (bool? Supported, string Hit) Check(string? cpuName)
    {
        // True means supported by the list and false means not supported. Null means unknown. Hit
        // is filled only for Core Ultra and Intel results.
        var d = Db.Value;
        if (d == null || string.IsNullOrWhiteSpace(cpuName)) return (null, "");
        var name = cpuName.Trim();

        if (name.Contains("Intel", StringComparison.OrdinalIgnoreCase))
        {
            // «Core Ultra» — своя нумерация, по цифрам поколение не определить
            if (Regex.IsMatch(name, @"Core\(TM\)\s+Ultra|Core\s+Ultra", RegexOptions.IgnoreCase)) return (true, "Core Ultra");
            var m = IntelCore().Match(name);
            if (!m.Success) return (null, "");
            var digits = m.Groups[1].Value;
            // у 5-значных и начинающихся с 1 поколение — первые две цифры (1135G7 → 11, 14700 → 14), у остальных — первая (8350U → 8)
            int gen = digits.Length == 5 || digits[0] == '1' ? int.Parse(digits[..2]) : int.Parse(digits[..1]);
            // Only a bare X suffix counts. For example, i9-7900X gives generation 7 and, if 7 is
            // listed, the hit 7000X.
            if (m.Groups[2].Value.Equals("X", StringComparison.OrdinalIgnoreCase) && d.IntelXSeries.Contains(gen))
                return (true, gen + "000X");
            return gen >= d.IntelMinCoreGen ? (true, L.F("{0}-е поколение Core", gen)) : (false, L.F("{0}-е поколение Core", gen));
        }
        if (name.Contains("AMD", StringComparison.OrdinalIgnoreCase))
        {
            // A listed model must stand alone. Listed 3600 does not match 3600X, nor a token
            // ending in -3600.
            bool listed = d.AMD.Any(m => Regex.IsMatch(name, @"(?<![\w-])" + Regex.Escape(m) + @"(?![\w])", RegexOptions.IgnoreCase));
            if (listed) return (true, "");
            var ry = RyzenNumber().Match(name);
            // Ryzen серий 1000 и 2000 не поддерживаются; Threadripper сюда не относим
            if (ry.Success && ry.Groups[1].Value is "1" or "2" && !name.Contains("Threadripper", StringComparison.OrdinalIgnoreCase))
                return (false, "");
            return (null, ""); // прочие серии — только по списку
        }
        return (null, ""); // прочие производители не проверяются
    }

    private sealed class Data
    {
        public int IntelMinCoreGen { get; set; } = 8;
        public List<int> IntelXSeries { get; set; } = new();
        public List<string> AMD { get; set; } = new();
        public List<string> Sources { get; set; } = new();
    }
    /// <summary>
    /// The file is read once per process. If it is missing, unreadable or malformed, the value
    /// stays null, so every Check returns unknown. Keys absent from the file keep their defaults,
    /// such as minimum generation 8.
    /// </summary>
    private static readonly Lazy<Data?> Db = new(() => { try
        {
            return JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "win11.json")));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; } });
}
