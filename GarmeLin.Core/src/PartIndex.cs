namespace GarmeLin.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>Деталь: подпись и отпечаток её заводского номера.</summary>
public sealed record PartPrint(string Label, string Hash);

/// <summary>
/// Оттиски важных частей компьютера (диски, гнёзда памяти, плата, батарея, матрицы, сетевые карты).
/// Хранится только отпечаток заводского номера с солью, а не сам номер.
/// </summary>
public static class PartPrints
{
    /// <summary>
    /// A value counts as a serial only if Clean accepts it, it is not the "СКРЫТО" placeholder, and
    /// it is not just zeros and spaces.
    /// </summary>
    private static bool IsSerial(string? v) => v != null && Text.Clean(v) != null && v != "СКРЫТО" && v.Trim('0', ' ').Length > 0;

    /// <summary>Спечаток: первые 16 знаков SHA-256 от соли и значения.</summary>
    internal static string Hash(string salt, string v) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(salt + "|" + v.Trim()))).Substring(0, 16);
    public static Dictionary<string, PartPrint> Take(RawSnapshot s, string salt)
    {
        string H(string p) => Hash(salt, p);
        var m = new Dictionary<string, PartPrint>();
        foreach (var d in s.Get(@"root\Microsoft\Windows\Storage", "MSFT_PhysicalDisk")?.Rows ?? new())
        {
            // BusType 7 — USB: внешние накопители не считаем.
            if (Text.Get(d, "BusType") == "7" || !IsSerial(Text.Get(d, "SerialNumber"))) continue;
            m["disk:" + H(Text.Get(d, "SerialNumber"))] = new(L.T("диск ") + (Text.Clean(Text.Get(d, "FriendlyName")) ?? "?"), H(Text.Get(d, "SerialNumber")));
        }
        foreach (var d in s.Get(@"root\cimv2", "Win32_PhysicalMemory")?.Rows ?? new())
        {
            var slot = Text.Clean(Text.Get(d, "DeviceLocator")) ?? Text.Clean(Text.Get(d, "BankLabel"));
            if (slot == null || !IsSerial(Text.Get(d, "SerialNumber"))) continue;
            // RAM is keyed by slot, so a different module in the same slot reads as replaced. Rows
            // sharing a slot name overwrite each other.
            m["ram:" + slot] = new(L.T("планка памяти ") + slot + " (" + (Text.Clean(Text.Get(d, "PartNumber")) ?? "?") + ")", H(Text.Get(d, "SerialNumber")));
        }
        var b = s.Get(@"root\cimv2", "Win32_BaseBoard")?.Rows.FirstOrDefault();
        var product = Text.Clean(b != null ? Text.Get(b, "Product") : null) ?? "";
        if (IsSerial(b != null ? Text.Get(b, "SerialNumber") : null))
            m["board"] = new(L.T("плата ") + product, H(Text.Get(b!, "SerialNumber")));
        // Плата — не только заводской номер (у многих десктопов он пустой), но и UUID.
        var bu = s.Get(@"root\cimv2", "Win32_ComputerSystemProduct")?.Rows.FirstOrDefault();
        var uuid = bu != null ? Text.Get(bu, "UUID") : null;
        // A UUID made only of F, dashes or spaces is skipped. Uppercasing keeps case differences
        // from changing the hash.
        if (IsSerial(uuid) && uuid!.Trim('F', 'f', '-', ' ').Length > 0) m["board-uuid"] = new(L.T("плата (код UUID) ") + product, H(uuid.ToUpperInvariant()));
        foreach (var d in s.Get(@"root\StandardCimv2", "MSFT_NetAdapter")?.Rows ?? new())
        {
            // Only PCI, non-virtual adapters count. A null Virtual flag counts as non-virtual.
            if (!(Text.Get(d, "PnPDeviceID") ?? "").StartsWith("PCI", StringComparison.OrdinalIgnoreCase) || Text.Bool(Text.Get(d, "Virtual")) == true) continue;
            var mac = Text.Get(d, "PermanentAddress");
            if (IsSerial(mac)) m["net:" + H(mac.ToUpperInvariant())] = new(L.T("сетевая карта ") + (Text.Clean(Text.Get(d, "InterfaceDescription")) ?? "?"), H(mac.ToUpperInvariant()));
        }
        // Only the first SerialNumber element is used.
        if (s.BatteryReportXml != null) { var mm = Regex.Match(s.BatteryReportXml, @"<SerialNumber>([^<]*)</SerialNumber>"); if (mm.Success && IsSerial(mm.Groups[1].Value)) m["battery"] = new(L.T("батарея"), H(mm.Groups[1].Value)); }
        // Матрица: отпечаток из числового серийного номера EDID (байты 12–15) и текстового серийного номера панели.
        foreach (var mon in s.Monitors ?? new())
        {
            byte[] e;
            try { e = Convert.FromBase64String(mon.EdidBase64); } catch { continue; }
            // 128 bytes is the EDID base block that PanelSerialText and the byte 12 read rely on.
            if (e.Length < 128) continue;
            var r = Edid.Parse(e);
            var ser = PanelSerialText(e);
            // Bytes 12–15 read in the machine's byte order. A value of 0 means no numeric serial.
            var numericSerial = BitConverter.ToUInt32(e, 12);
            if (numericSerial != 0 || ser != null)
            {
                // Считаем только встроенные панели.
                var row = s.Get(@"root\wmi", "WmiMonitorConnectionParams")?.Rows.FirstOrDefault(x => Text.Get(x, "InstanceName") == mon.Instance);
                var t = row != null ? Text.Get(row, "VideoOutputTechnology") : null;
                if (DisplaySection.IsInternal(Text.Long(t)))
                    m["panel:" + (r?.PanelCode ?? mon.Instance)] = new(L.T("матрица ") + r?.PanelCode, H(numericSerial + "|" + ser));
            }
        }
        return m;
    }

    /// <summary>
    /// Board keys return the whole key, so "board" and "board-uuid" count as separate kinds.
    /// </summary>
    private static string? KindOf(string key) => key.StartsWith("disk:", StringComparison.Ordinal) ? "disk" : key.StartsWith("net:", StringComparison.Ordinal) ? "net" : key.StartsWith("board", StringComparison.Ordinal) ? key : null;

    /// <summary>Серийный номер панели текстом: дескриптор EDID с тегом 0xFF.</summary>
    private static string? PanelSerialText(byte[] e)
    {
        // This scans the four 18-byte descriptors at offsets 54, 72, 90 and 108.
        for (int off = 54; off + 18 <= 126; off += 18)
        {
            if (e[off] != 0 || e[off + 1] != 0 || e[off + 3] != 0xFF) continue;
            // The descriptor text takes 13 bytes starting at byte 5.
            return System.Text.Encoding.ASCII.GetString(e, off + 5, 13).Trim('\n', ' ', '\0');
        }
        return null;
    }

    /// <summary>
    /// Disk and network keys contain the serial hash, so a swapped disk or card never shows as
    /// replaced. It shows as one part appearing and another being removed. Only RAM slots, battery,
    /// board and panels can be reported as replaced.
    /// </summary>
    public static List<string> Compare(Dictionary<string, PartPrint> before, Dictionary<string, PartPrint> now)
    {
        var ch = new List<string>();
        foreach (var (key, p) in now)
        {
            if (before.TryGetValue(key, out var b))
            {
                if (b.Hash != p.Hash) ch.Add(L.F("заменена: {0}", p.Label));
            }
            else if (KindOf(key) is not { } k || before.Keys.Any(x => KindOf(x) == k)) ch.Add(L.F("появилась: {0}", p.Label));
            // Целиком новый тип детали — например, в прошлый раз не удалось прочитать её — ещё не
            // «вставленная деталь», а просто сравнивать было не с чем.
        }
        foreach (var (key, b) in before) if (!now.ContainsKey(key)) ch.Add(L.F("снята или заменена: {0}", b.Label));
        return ch;
    }
}

/// <summary>
/// Деталь, которая уже встречалась в другом компьютере на этом рабочем месте.
/// </summary>
public sealed record ForeignPart(string Label, string? OtherSerial, string? OtherModel, DateTime SeenUtc);

/// <summary>
/// Журнал замеров деталей на этом рабочем месте (файл JSON Lines): по нему находятся следы замены.
/// </summary>
public sealed class PartIndex
{
    public PartIndex(string path) { Path = path; }
    public string Path { get; }
    public static PartIndex For(ReportStore store) => new(System.IO.Path.Combine(store.Root, "detali.jsonl"));

    /// <summary>Сколько лет хранятся замеры.</summary>
    public const int KeepYears = 3;

    /// <summary>Есть ещё один потолок: не старше трёх лет, но не больше <see cref="MaxRecords"/>.</summary>
    public static int MaxRecords { get; internal set; } = 20000;

    /// <summary>Все замеры из файла; битые строки пропускаются. Обрезается журнал при записи (<see cref="Remember"/>).</summary>
    public List<Sighting> All()
    {
        var list = new List<Sighting>();
        if (!System.IO.File.Exists(Path)) return list;
        foreach (var line in System.IO.File.ReadLines(Path))
        {
            try { var s = JsonSerializer.Deserialize<Sighting>(line); if (s != null) list.Add(s); } catch { }
        }
        return list;
    }

    /// <summary>Замеры помоложе <see cref="KeepYears"/> (считая от <paramref name="nowUtc"/>), по времени,
    /// и не больше <see cref="MaxRecords"/> последних.</summary>
    internal static List<Sighting> Trim(IEnumerable<Sighting> all, DateTime nowUtc) => all.Where(x => x.TimeUtc >= nowUtc.AddYears(-KeepYears)).OrderBy(x => x.TimeUtc).TakeLast(MaxRecords).ToList();
    /// <summary>Не записывает, если у этого компьютера в тот же день уже был замер с тем же составом деталей.</summary>
    public void Remember(Sighting s)
    {
        // A check with no readable parts is never stored.
        if (s.Parts.Count == 0) return;
        var all = All();
        // This is the last match in file order, which is the order All read them in.
        var last = all.LastOrDefault(x => x.Serial == s.Serial);
        // Same local calendar day and the same multiset of hashes, ignoring keys. Later checks
        // that change nothing are not stored.
        if (last != null && last.TimeUtc.ToLocalTime().Date == s.TimeUtc.ToLocalTime().Date
            && last.Parts.Values.Select(p => p.Hash).Order().SequenceEqual(s.Parts.Values.Select(p => p.Hash).Order())) return;
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var kept = Trim(all.Append(s), s.TimeUtc);
        // Обрезка что-то убрала — переписываем файл целиком.
        if (kept.Count < all.Count + 1) { SafeFile.WriteText(Path, string.Concat(kept.Select(x => JsonSerializer.Serialize(x) + "\n")), new System.Text.UTF8Encoding(false)); return; }
        // Иначе дописываем в конец; если последняя строка не закончена переводом строки — сначала ставим его.
        bool needLf = false;
        // A record that was cut off without a final newline would otherwise absorb the new line,
        // and All would then skip both as unreadable.
        if (System.IO.File.Exists(Path) && new System.IO.FileInfo(Path).Length > 0)
            using (var fs = System.IO.File.OpenRead(Path)) { fs.Seek(-1, System.IO.SeekOrigin.End); needLf = fs.ReadByte() != '\n'; }
        System.IO.File.AppendAllText(Path, (needLf ? "\n" : "") + JsonSerializer.Serialize(s) + "\n");
    }

    /// <summary>
    /// "board" and "board-uuid" have no colon, so each whole key is its own kind.
    /// </summary>
    private static string Kind(string key) => key.Split(':')[0]; // «ram:DIMM0» → «ram»

    /// <summary>Детали, чей отпечаток уже встречался у другого компьютера (берётся самый поздний такой замер).</summary>
    public static List<ForeignPart> Foreign(IEnumerable<Sighting> history, string serial, Dictionary<string, PartPrint> now)
    {
        var list = new List<ForeignPart>();
        // Sorted newest first, so FirstOrDefault returns the latest other computer holding the
        // part.
        var byTime = history.Where(h => h.Serial != serial).OrderByDescending(h => h.TimeUtc).ToList();
        foreach (var (key, part) in now)
        {
            // The kind must match as well as the hash, so a disk hash cannot pair with a network
            // card hash. Matches occur only if the older sightings were hashed with the same salt.
            var found = byTime.FirstOrDefault(h => h.Parts.Any(x => x.Value.Hash == part.Hash && Kind(x.Key) == Kind(key)));
            if (found != null) list.Add(new(part.Label, found.Serial, found.Model, found.TimeUtc));
        }
        return list;
    }

    /// <summary>Последняя проверка этого компьютера на этом рабочем месте (не этот замер — предыдущий).</summary>
    /// <returns>null, если такого компьютера в журнале этого рабочего места нет — лишь чужие.</returns>
    public static PartChanges? SinceLast(IEnumerable<Sighting> history, string serial, Dictionary<string, PartPrint> now, DateTime nowUtc)
        => serial == null ? null : history.Where(h => h.Serial == serial && h.TimeUtc < nowUtc).OrderByDescending(h => h.TimeUtc) is var m && m.FirstOrDefault() is { } last
            ? new PartChanges(last.TimeUtc, PartPrints.Compare(last.Parts, now)) : null;

    /// <summary>Все проверки этого компьютера по журналу: что сменилось с предыдущей проверки.</summary>
    public static List<PartChanges> Timeline(IEnumerable<Sighting> history, string serial)
    {
        var rows = history.Where(h => h.Serial == serial).OrderBy(h => h.TimeUtc).ToList();
        var list = new List<PartChanges>();
        // The first check has nothing to compare against and gets an empty list.
        for (int i = 0; i < rows.Count; i++) list.Add(new PartChanges(rows[i].TimeUtc, i == 0 ? new List<string>() : PartPrints.Compare(rows[i - 1].Parts, rows[i].Parts)));
        list.Reverse(); // новые — сверху
        return list;
    }

    /// <summary>Дописывает в раздел «Система»: «с прошлой проверки» и «деталь из другого компьютера».</summary>
    public static void AddToReport(Report r, List<ForeignPart> foreign, PartChanges? since = null)
    {
        var sys = r.Sections.FirstOrDefault(s => s.Id == "system");
        var g = sys?.Groups.FirstOrDefault(x => x.Title == L.T("Следы замены деталей"));
        // Without this group in the "system" section, the report is left unchanged.
        if (g == null) return;
        if (since != null)
        {
            var name = L.F("С прошлой проверки ({0})", Text.Date(since.TimeUtc.ToLocalTime()));
            if (since.Changes.Count == 0)
                g.Items.Add(new Item(name, L.T("детали те же"), Confidence.Measured, L.T("Заводские номера диска, памяти, батареи, матрицы, платы и сетевых карт совпали с прошлой проверкой этого компьютера на этом рабочем месте.")));
            else foreach (var s in since.Changes)
                g.Items.Add(new Item(name, s, Confidence.Measured, L.T("Деталь сменилась после прошлой проверки этого компьютера на этом рабочем месте. Если вы её не меняли — значит, меняли в другом месте; спросите клиента."), Grade.Warning));
        }
        if (foreign.Count == 0 && since == null) return;
        // "No changes" alone keeps the placeholder line.
        if (foreign.Count > 0 || since?.Changes.Count > 0) // любая находка убирает строку «Найдено»
            g.Items.RemoveAll(i => i.Title == L.T("Найдено"));
        foreach (var h in foreign) g.Items.Add(new Item(L.T("Деталь из другого компьютера"),
            L.F("{0} — раньше стояла в компьютере {1}, серийный номер {2} (проверка {3})", h.Label, h.OtherModel ?? "?", h.OtherSerial ?? L.T("не записан"), Text.Date(h.SeenUtc.ToLocalTime())),
            Confidence.Measured,
            L.T("Программа запоминает заводские номера деталей при каждой проверке на этом рабочем месте. Эта деталь уже встречалась в другом компьютере. Так бывает при честном ремонте (деталь с донора), но и при подмене. Если совпала плата, а остальное — нет, вероятно, плату переставили в чужой корпус. Сведения хранятся только на этом рабочем месте."),
            Grade.Warning));
    }
}
