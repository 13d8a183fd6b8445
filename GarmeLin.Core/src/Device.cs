/*
 * Classifies a machine as laptop, desktop, all-in-one or mini PC from WMI snapshot data, and tells
 * UPS units apart from real batteries. Of reads the battery, enclosure and computer-system classes
 * and turns chassis codes and the system type into kinds. Decide then merges them with the battery
 * flag and also reports whether the sources disagreed.
 */
using System.Text.RegularExpressions;

namespace GarmeLin.Core;

public static partial class Device
{
    public static DeviceKind FromChassis(string types)
    {
        // Codes are tried in list order and the first one that maps to a known kind decides. For
        // "1,9,3" the 1 maps to Unknown, 9 gives Laptop and 3 is never read. Non-numeric entries
        // are skipped.
        foreach (var source in (types ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var k = int.TryParse(source, out var c) ? c switch
            {
                8 or 9 or 10 or 11 or 14 or 30 or 31 or 32 => DeviceKind.Laptop,
                3 or 4 or 5 or 6 or 7 or 15 or 16 or 17 or 23 or 24 => DeviceKind.Desktop,
                13 => DeviceKind.AllInOne,
                34 or 35 or 36 => DeviceKind.MiniPc,
                _ => DeviceKind.Unknown,
            } : DeviceKind.Unknown;
            if (k != DeviceKind.Unknown) return k;
        }
        return DeviceKind.Unknown;
    }

    /// <summary>
    /// Only 2 means laptop, and 1 or 3 through 7 mean desktop. Null, 0 and anything above 7 give
    /// Unknown.
    /// </summary>
    public static DeviceKind FromSystemType(int? t) => t switch { 2 => DeviceKind.Laptop, 1 or >= 3 and <= 7 => DeviceKind.Desktop, _ => DeviceKind.Unknown };

    public static bool IsUps(IReadOnlyDictionary<string, string> row)
    {
        var pnp = row.GetValueOrDefault("PNPDeviceID") ?? "";
        // Any HID or USB device counts as a UPS, so a battery row reported through either bus is
        // not taken for an internal battery.
        return pnp.StartsWith("HID\\", StringComparison.OrdinalIgnoreCase)
            || pnp.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)
            || UpsName().IsMatch(row.GetValueOrDefault("Name") + " " + row.GetValueOrDefault("DeviceID"));
    }

    public static bool IsUpsName(string? name) => name is not null && UpsName().IsMatch(name);

    [GeneratedRegex(@"\bUPS\b|\bUSV\b|American Power Conversion|\bAPC\b|CyberPower|\bEaton\b|Powercom|BlueWalker|\bRiello\b|Ablerex|\bLegrand\b", RegexOptions.IgnoreCase)]
    private static partial Regex UpsName();

    /// <summary>Тип устройства по корпусу, с поправкой по типу системы и наличию батареи;
    /// второе значение — признак расхождения источников.</summary>
    public static (DeviceKind Kind, bool Corrected) Decide(DeviceKind chassis, DeviceKind system, bool battery) => chassis switch
    {
        DeviceKind.Laptop => (DeviceKind.Laptop, system == DeviceKind.Desktop && !battery),
        DeviceKind.AllInOne or DeviceKind.MiniPc => (chassis, system == DeviceKind.Laptop),
        DeviceKind.Desktop => system == DeviceKind.Laptop ? (DeviceKind.Laptop, true) : (DeviceKind.Desktop, battery),
        _ => system == DeviceKind.Desktop ? (battery ? (DeviceKind.Laptop, true) : (DeviceKind.Desktop, false))
           : system == DeviceKind.Laptop || battery ? (DeviceKind.Laptop, false) : (DeviceKind.Unknown, false),
    };

    public static (DeviceKind Kind, bool Corrected) Of(RawSnapshot s)
    {
        // Batteries that look like UPS units are ignored, so a desktop on a UPS is not counted as
        // having a battery.
        var battery = (s.Get(@"root\cimv2", "Win32_Battery")?.Rows ?? []).Any(b => !IsUps(b));
        var enclosure = s.Get(@"root\cimv2", "Win32_SystemEnclosure")?.Rows.FirstOrDefault();
        var chassis = FromChassis(enclosure is null ? null : Text.Get(enclosure, "ChassisTypes"));
        var computer = s.Get(@"root\cimv2", "Win32_ComputerSystem")?.Rows.FirstOrDefault();
        var system = FromSystemType(Text.Int(computer is null ? null : Text.Get(computer, "PCSystemType")));
        return Decide(chassis, system, battery);
    }

    public static bool Compact(DeviceKind k) => k is DeviceKind.Laptop or DeviceKind.MiniPc or DeviceKind.AllInOne;

    public static string Name(DeviceKind k) => k switch
    {
        DeviceKind.Laptop => L.T("ноутбук"),
        DeviceKind.Desktop => L.T("настольный компьютер"),
        DeviceKind.AllInOne => L.T("моноблок"),
        DeviceKind.MiniPc => L.T("мини-ПК"),
        _ => L.T("не определён"),
    };
}
