namespace GarmeLin.Core;

using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Сохранённый отчёт: запись рядом с его страницей HTML и копией сведений.</summary>
public sealed class ReportEntry
{
    public DateTime TimeUtc { get; set; }
    public VisitStage Stage { get; set; }
    public string? Code { get; set; }
    public string Summary { get; set; } = "";
    public Dictionary<string, PartPrint>? Parts { get; set; }

    /// <summary>Путь без окончания: к нему добавляются «.html», «_svedeniya.json», «_zapis.json».</summary>
    [JsonIgnore] internal string Stem { get; set; } = "";
    [JsonIgnore] public string HtmlPath => Stem + ".html";
}

/// <summary>
/// Отчёты в папке «otchety» (по папке на компьютер, по серийному номеру); там же память деталей
/// detali.jsonl и соль её оттисков.
/// </summary>
public sealed class ReportStore
{
    ReportStore(string root) { Root = root; }
    public string Root { get; }

    public static ReportStore Default(string dataDir) => new(Path.Combine(dataDir, "otchety"));

    /// <summary>Соль оттисков этого рабочего места: создаётся один раз и хранится в папке отчётов.</summary>
    public string Salt()
    {
        var path = Path.Combine(Root, "sol.txt");
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } s) return s;
        s = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        Directory.CreateDirectory(Root);
        SafeFile.WriteText(path, s);
        return s;
    }

    /// <summary>Серийный номер компьютера: из BIOS, иначе из сведений о продукте; скрытый — null.</summary>
    public static string? Serial(RawSnapshot s)
    {
        var bios = s.Get(@"root\cimv2", "Win32_BIOS")?.Rows.FirstOrDefault();
        var csp = s.Get(@"root\cimv2", "Win32_ComputerSystemProduct")?.Rows.FirstOrDefault();
        var serial = Text.Clean(bios != null ? Text.Get(bios, "SerialNumber") : null)
                     ?? Text.Clean(csp != null ? Text.Get(csp, "IdentifyingNumber") : null);
        return serial == "СКРЫТО" ? null : serial;
    }

    /// <summary>Код отчёта: 8 знаков без похожих (O и 0, I и 1).</summary>
    public static string NewCode() => new(RandomNumberGenerator.GetItems<char>("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8));

    /// <summary>Можно ли писать в папку (носитель не защищён от записи).</summary>
    public static bool CanWrite(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var p = Path.Combine(dir, "." + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(p, "");
            File.Delete(p);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Папка компьютера; без серийного номера — «bez_nomera».</summary>
    public string FolderFor(string? serial) => Path.Combine(Root, serial is null ? "bez_nomera"
        : string.Concat(serial.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_')));

    /// <summary>Сохраняет страницу отчёта, рядом — копию сведений без личных данных и запись.</summary>
    public ReportEntry Save(RawSnapshot snap, string summary, VisitStage stage, string html, DateTime utc,
                            string code, Dictionary<string, PartPrint> parts)
    {
        var dir = FolderFor(Serial(snap));
        Directory.CreateDirectory(dir);
        var word = stage switch { VisitStage.Intake => "priemka", VisitStage.Handover => "vydacha", _ => "proverka" };
        var e = new ReportEntry
        {
            TimeUtc = utc, Stage = stage, Code = code, Summary = summary, Parts = parts,
            Stem = Path.Combine(dir, utc.ToLocalTime().ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture) + "_" + word + "_" + code),
        };
        var copy = RawSnapshot.FromJson(snap.ToJson());
        copy.MaskPrivate();
        SafeFile.WriteText(e.HtmlPath, html);
        SafeFile.WriteText(e.Stem + "_svedeniya.json", copy.ToJson());
        // The record goes last: an entry is listed only once its page and copy are written.
        SafeFile.WriteText(e.Stem + "_zapis.json", JsonSerializer.Serialize(e));
        return e;
    }

    /// <summary>Сохранённые отчёты компьютера, новые сверху; нечитаемые записи пропускаются.
    /// Без серийного номера — пусто: в «bez_nomera» лежат разные компьютеры.</summary>
    public List<ReportEntry> History(string? serial)
    {
        var dir = FolderFor(serial);
        var list = new List<ReportEntry>();
        if (serial is null || !Directory.Exists(dir)) return list;
        foreach (var f in Directory.EnumerateFiles(dir, "*_zapis.json"))
        {
            try
            {
                if (JsonSerializer.Deserialize<ReportEntry>(File.ReadAllText(f)) is not { } e) continue;
                e.Stem = f[..^"_zapis.json".Length];
                list.Add(e);
            }
            catch { }
        }
        return list.OrderByDescending(e => e.TimeUtc).ToList();
    }

    /// <summary>Последняя приёмка компьютера или null.</summary>
    public ReportEntry? LastIntake(string? serial) => History(serial).FirstOrDefault(e => e.Stage == VisitStage.Intake);

    /// <summary>Копия сведений отчёта; null, если её нет или она не читается.</summary>
    public static RawSnapshot? LoadSnapshot(ReportEntry e)
    {
        try { return RawSnapshot.FromJson(File.ReadAllText(e.Stem + "_svedeniya.json")); }
        catch { return null; }
    }

    public static Dictionary<string, PartPrint>? LoadParts(ReportEntry e) => e.Parts;
}
