/*
 * Loads processor specifications from a JSON file and looks one up by a CPU name string. Load
 * keeps only entries with a non-empty Match and Source. Find then scans them in file order with a
 * whole-word, case-insensitive regex, so the first hit wins.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarmeLin.Core;

/// <summary>
/// One JSON entry. Nullable numbers stay null when the file omits them, and Match is the text
/// searched for inside a CPU name.
/// </summary>
public sealed class CpuSpec
{
    public string Match { get; set; } = "";
    public string Name { get; set; } = "";
    public int? PCores { get; set; }
    public int? ECores { get; set; }
    public int? Threads { get; set; }
    public int? PBaseMHz { get; set; }
    public int? PTurboMHz { get; set; }
    public int? EBaseMHz { get; set; }
    public int? ETurboMHz { get; set; }
    public int? MaxMemoryGB { get; set; }
    public int? MemoryChannels { get; set; }
    public List<string> MemoryTypes { get; set; } = new();
    public string? Package { get; set; }
    public bool? Soldered { get; set; }
    public string? Codename { get; set; }
    public string? Lithography { get; set; }
    public string Source { get; set; } = "";
    public string Checked { get; set; } = "";
    public string? GenSource { get; set; }
    public string? GenChecked { get; set; }
}

/// <summary>База процессоров: у каждой модели свой источник и дата проверки.
/// Записи без имени для поиска или без источника не загружаются.</summary>
public sealed class CpuDatabase
{
    public static CpuDatabase Empty { get; } = new(Array.Empty<CpuSpec>());
    public IReadOnlyList<CpuSpec> Processors { get; }

    public CpuDatabase(IReadOnlyList<CpuSpec> processors) => Processors = processors;

    public static CpuDatabase Load(string path)
    {
        var json = File.ReadAllText(path);
        // The default serializer options match property names case-sensitively, and a literal null
        // document yields an empty list.
        var doc = JsonSerializer.Deserialize<FileModel>(json) ?? new FileModel();
        return new CpuDatabase(doc.Processors
            .Where(p => p.Match.Length > 0 && p.Source.Length > 0)
            .ToList());
    }

    /// <summary>Порядок важен: берётся первая запись, чьё имя найдено в названии процессора целым словом.</summary>
    public CpuSpec? Find(string cpuName)
    {
        if (string.IsNullOrWhiteSpace(cpuName)) return null;
        // Example: Match "1235U" does not hit "i5-1235U", because a hyphen before it is excluded.
        // Match "i5-1235U" does not hit "i5-1235UL", because a word character follows it.
        return Processors.FirstOrDefault(p => Regex.IsMatch(cpuName, @"(?<![\w-])" + Regex.Escape(p.Match) + @"(?![\w])", RegexOptions.IgnoreCase));
    }

    private sealed class FileModel
    {
        public List<CpuSpec> Processors { get; set; } = new();
    }
}
