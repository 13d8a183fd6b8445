using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarmeLin.Core;

/// <summary>Всё, что собрано с одного компьютера за одну проверку (см. Collector.Collect).</summary>
public sealed class RawSnapshot
{
    public DateTime TakenAtUtc { get; init; }
    public bool IsAdmin { get; init; }

    /// <summary>Результаты запросов WMI по ключу Key(пространство, класс).</summary>
    public Dictionary<string, WmiResult> Wmi { get; init; } = new();

    public List<CoreInfo>? Cores { get; set; }
    public string? CoresError { get; set; }
    public List<GpuRegistryInfo>? GpuRegistry { get; set; }
    /// <summary>Элемент Batteries из powercfg /batteryreport /xml.</summary>
    public string? BatteryReportXml { get; set; }
    public string? BatteryReportError { get; set; }
    public List<MonitorEdid>? Monitors { get; set; }
    /// <summary>null — журнал не прочитан.</summary>
    public List<EventInfo>? Events { get; set; }
    public string? EventsError { get; set; }
    public DateTime? LoadStartedUtc { get; set; }
    public DateTime? LoadAliveUtc { get; set; }
    /// <summary>1 — Legacy BIOS, 2 — UEFI; null — не удалось узнать.</summary>
    public int? FirmwareType { get; set; }
    public int? SecureBootEnabled { get; set; }
    public string? NvidiaSmi { get; set; }
    /// <summary>Буква диска ("C:") → код System.Volume.BitLockerProtection; null — не определён.</summary>
    public Dictionary<string, int?>? BitLockerShell { get; set; }
    public List<DisplayLink>? DisplayLinks { get; set; }
    public List<PciLink>? PciLinks { get; set; }
    public List<NvmeHealthLog>? NvmeLogs { get; set; }
    /// <summary>null — снимок сделан старой версией программы.</summary>
    public OrgBinding? Org { get; set; }

    // Заполняет программа после проверки.
    public Dictionary<string, ManualResult>? Manual { get; set; }
    public LoadTestResult? LoadTest { get; set; }
    public BatteryRunResult? BatteryRun { get; set; }
    public List<SurfaceScanResult>? SurfaceScans { get; set; }

    public static string Key(string ns, string cls) => ns.ToLowerInvariant() + ":" + cls;

    public WmiResult? Get(string ns, string cls) => Wmi.GetValueOrDefault(Key(ns, cls));

    /// <summary>Столбцы WMI с серийными номерами, именами компьютера, пользователя и организации, ключом Windows.</summary>
    static readonly HashSet<string> PrivateColumns =
    [
        "SerialNumber", "SerialNumberID", "IdentifyingNumber", "UUID", "PermanentAddress", "OA3xOriginalProductKey", "ObjectId", "UniqueId",
        "SystemName", "CSName", "DNSHostName", "UserName", "RegisteredUser", "PrimaryOwnerName", "Domain", "Organization",
    ];

    /// <summary>Для файла сведений: личное заменяется на "СКРЫТО" (его узнают разделы и PartPrints);
    /// пустые и заглушки остаются, чтобы файл показывал то же, что видела программа.</summary>
    public void MaskPrivate()
    {
        const string hidden = "СКРЫТО";
        // The computer name and the serials also stand inside other values (a USB disk's device
        // path, a battery's DeviceID); there they are replaced in place, so the rest still reads.
        var inside = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, r) in Wmi)
            foreach (var row in r.Rows)
                foreach (var col in row.Keys.ToList())
                    if ((PrivateColumns.Contains(col) || col is "Name" or "Caption" && key == Key(Collector.Cimv2, "Win32_ComputerSystem"))
                        && Text.Clean(row[col]) is { } v)
                    {
                        if (col is "SerialNumber" or "IdentifyingNumber" or "Name" or "Caption" or "DNSHostName" or "CSName" or "SystemName") inside.Add(v);
                        row[col] = hidden;
                    }
        if (BatteryReportXml != null)
            BatteryReportXml = Regex.Replace(BatteryReportXml, "<SerialNumber>([^<]*)</SerialNumber>", m =>
            {
                if (Text.Clean(m.Groups[1].Value) is not { } v) return m.Value;
                inside.Add(v);
                return "<SerialNumber>" + hidden + "</SerialNumber>";
            });
        // Numbers are left whole: a short serial must not change a capacity or a code.
        foreach (var v in inside.OrderByDescending(v => v.Length))
            foreach (var row in Wmi.Values.SelectMany(r => r.Rows))
                foreach (var col in row.Keys.ToList())
                    if (Text.Long(row[col]) is null && row[col].Contains(v, StringComparison.OrdinalIgnoreCase))
                        row[col] = row[col].Replace(v, hidden, StringComparison.OrdinalIgnoreCase);
        // The panel's serial sits inside the EDID bytes, where no marker fits: its numeric form
        // (bytes 12–15) becomes 0 and its text descriptor (tag 0xFF) blank.
        foreach (var mon in Monitors ?? [])
        {
            byte[] e;
            try { e = Convert.FromBase64String(mon.EdidBase64); } catch { continue; }
            if (e.Length < 128) continue;
            Array.Clear(e, 12, 4);
            for (int off = 54; off <= 108; off += 18)
                if (e[off] == 0 && e[off + 1] == 0 && e[off + 3] == 0xFF) Array.Fill(e, (byte)' ', off + 5, 13);
            mon.EdidBase64 = Convert.ToBase64String(e);
        }
        if (Org != null)
        {
            Org.CloudTenants = Org.CloudTenants.Select(_ => hidden).ToList();
            if (Org.AutopilotTenant != null) Org.AutopilotTenant = hidden;
        }
    }

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static RawSnapshot FromJson(string json)
        => JsonSerializer.Deserialize<RawSnapshot>(json, Json)
           ?? throw new JsonException(L.T("файл сведений пуст"));
}

/// <summary>Итог одного запроса WMI: строки (значения — строки) или ошибка.</summary>
public sealed class WmiResult
{
    public List<Dictionary<string, string>> Rows { get; set; } = new();
    /// <summary>Не null — запрос не удался ("AccessDenied" — пропущен без прав администратора).</summary>
    public string? Error { get; set; }
}

/// <summary>Одно физическое ядро процессора.</summary>
public sealed class CoreInfo
{
    /// <summary>Больший класс — производительные ядра (P), меньший — энергоэффективные (E).</summary>
    public int EfficiencyClass { get; set; }
    public int Threads { get; set; }
    /// <summary>Номера логических процессоров группы 0; null — разделения нет.</summary>
    public List<int>? Logical { get; set; }
}

/// <summary>Запись видеоадаптера из класса Display в реестре.</summary>
public sealed class GpuRegistryInfo
{
    public string? DriverDesc { get; set; }
    public string? MatchingDeviceId { get; set; }
    public long? MemorySizeBytes { get; set; }
}

/// <summary>EDID одного монитора из реестра.</summary>
public sealed class MonitorEdid
{
    /// <summary>InstanceName из WmiMonitorID, с хвостом "_0".</summary>
    public string Instance { get; set; } = "";
    public string EdidBase64 { get; set; } = "";
}

/// <summary>Следы привязки к организации и защиты от кражи.</summary>
public sealed class OrgBinding
{
    public string? Error { get; set; }
    public int CloudJoins { get; set; }
    public List<string> CloudTenants { get; set; } = new();
    public List<Enrollment> Enrollments { get; set; } = new();
    /// <summary>Записи управления, которые не удалось прочитать без прав администратора.</summary>
    public int Unreadable { get; set; }
    public string? AutopilotTenant { get; set; }
    public List<string> TheftAgent { get; set; } = new();
}

/// <summary>Регистрация в системе управления (MDM).</summary>
public sealed class Enrollment
{
    public string Provider { get; set; } = "";
    public int? State { get; set; }
    public int? Type { get; set; }
}

/// <summary>Событие журнала System.</summary>
public sealed class EventInfo
{
    public string Provider { get; set; } = "";
    public int Id { get; set; }
    public DateTime TimeUtc { get; set; }
    public Dictionary<string, string> Data { get; set; } = new();
}

/// <summary>Замер времени работы от батареи.</summary>
public sealed class BatteryRunResult
{
    public DateTime StartedUtc { get; set; }
    public int Seconds { get; set; }
    /// <summary>Средний расход, мВт.</summary>
    public double AvgMw { get; set; }
    /// <summary>Полная ёмкость, мВт·ч.</summary>
    public long? FullMwh { get; set; }
    /// <summary>false — замер недействителен: была подключена зарядка.</summary>
    public bool OnBattery { get; set; }
}
