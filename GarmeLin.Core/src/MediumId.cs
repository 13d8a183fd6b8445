using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace GarmeLin.Core;

/// <summary>Идентификатор накопителя: 16 символов Base32 от SHA-256 модели и серийного номера diskdrive.
/// Когда серийный номер неизвестен (USB-картридеры и флешки часто не отдают его) — серийник из PNP-идентификатора, а без него
/// "слабый" идентификатор от серийного номера тома: он годится для сопоставления с уже встречавшимся носителем, но не на
/// семье ПК.</summary>
public sealed record MediumId(string Id, bool Weak, bool Removable = false)
{
    internal const string Abc = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    public string Code => Format(Id);

    /// <summary>
    /// Only a 16-character id is grouped, as ABCD-EFGH-JKLM-NPQR; any other string comes back
    /// unchanged.
    /// </summary>
    public static string Format(string id)
        => id.Length == 16 ? $"{id[..4]}-{id[4..8]}-{id[8..12]}-{id[12..]}" : id;

    public static bool IsValid(string id)
        => id is not null && id.Length == 16 && id.All(c => Abc.Contains(c));

    public static string? Parse(string code)
    {
        if (code is null) return null;
        // Case and separators don't matter: "abcd efgh-jklm.npqr" parses to the same id.
        var id = new string(code.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        return IsValid(id) ? id : null;
    }

    public static MediumId? From(string? model, string? serial, string? pnpDeviceId, string? volumeSerial,
        string? interfaceType = null, string? mediaType = null)
    {
        var removable = IsRemovable(interfaceType, mediaType, pnpDeviceId);
        var clean = CleanSerial(serial) ?? SerialFromPnp(pnpDeviceId);
        if (clean is not null)
            return new MediumId(
                Encode("GarmeLin-medium-1\n" + (model ?? "").Trim().ToUpperInvariant() + "\n" + clean), false, removable);
        var vol = CleanSerial(volumeSerial);
        // The weak prefix differs, so a volume serial never gives the same id as a drive serial
        // with equal text.
        return vol is null ? null : new MediumId(Encode("GarmeLin-medium-weak-1\n" + vol), true, removable);
    }

    /// <summary>Можно ли выносить носитель (USB, съёмный тип). Старые данные полей не содержат — по строке PNP.</summary>
    public static bool IsRemovable(string? interfaceType, string? mediaType, string? pnpDeviceId)
        => string.Equals(interfaceType?.Trim(), "USB", StringComparison.OrdinalIgnoreCase)
           || mediaType?.Contains("Removable", StringComparison.OrdinalIgnoreCase) == true
           || mediaType?.Contains("External", StringComparison.OrdinalIgnoreCase) == true
           || pnpDeviceId?.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Настоящий серийный номер или нет: пустой, из нулей/пробелов/прочерков или шаблонная заглушка производителя
    /// ("To be filled by O.E.M.", "Default string", "None") — такие дают один и тот же идентификатор на всех машинах.</summary>
    private static string? CleanSerial(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Whitespace goes before the checks, so "To be filled by O.E.M." becomes
        // "TOBEFILLEDBYO.E.M" and is caught below.
        var clean = new string(s.Trim().TrimEnd('.').Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        // Fewer than 4 characters, or only filler such as "0000" or "FFFFFFFF", is not a serial.
        if (clean.Length < 4 || clean.All(c => c is '-' or '.' or '0' or '_' or 'F')) return null;
        if (clean.Contains("TOBEFILLED") || clean.Contains("DEFAULT") || clean.Contains("NONE")) return null;
        return clean;
    }

    /// <summary>Серийник из идентификатора PNP-устройства. Оборванные системой идентификаторы без серийника
    /// (вторая группа вида 6&...) не используются — иначе они объединили бы разные накопители.</summary>
    private static string? SerialFromPnp(string? pnp)
    {
        if (string.IsNullOrWhiteSpace(pnp)) return null;
        var last = pnp[(pnp.LastIndexOf('\\') + 1)..];
        // A '&' as the second character marks a system-generated segment like "6&...", which holds
        // no serial.
        if (last.Length > 1 && last[1] == '&') return null;
        // "AA12345678&0" gives "AA12345678"; a segment without '&' is used whole.
        var i = last.LastIndexOf('&');
        return CleanSerial(i > 0 ? last[..i] : last); // USB PNP часто кончается инстансом 0
    }

    internal static string Encode(string text)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        var sb = new StringBuilder(16);
        int buffer = 0, bits = 0;
        // 10 bytes are 80 bits, exactly 16 five-bit symbols, so nothing is left over in the
        // buffer.
        foreach (var b in hash.AsSpan(0, 10))
        {
            // The int overflows as old bits shift out of the top, which does no harm: at most 12
            // low bits are ever read.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Abc[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        return sb.ToString();
    }

    /// <summary>Серийный номер диска и его модель по букве любого раздела на нём: тома и diskdrive связаны через
    /// диск->раздел.</summary>
    public static MediumId? Read(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // Only drive-letter paths get through; UNC and device paths give null.
            if (root is null || root.Length < 2 || root[1] != ':' || !char.IsAsciiLetter(root[0])) return null;
            var letter = $"{char.ToUpperInvariant(root[0])}:";
            string? volSerial = null, model = null, serial = null, pnp = null, iface = null, media = null;
            using (var s = new ManagementObjectSearcher(
                $"SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='{letter}'"))
                foreach (ManagementObject d in s.Get()) volSerial = d["VolumeSerialNumber"] as string;
            using (var s = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{letter}'}} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                foreach (ManagementObject p in s.Get())
                {
                    // The partition id goes inside a quoted WQL literal, where an apostrophe would
                    // break the query.
                    var pid = (p["DeviceID"] as string ?? "").Replace("'", "");
                    using var s2 = new ManagementObjectSearcher(
                        $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{pid}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                    // If several drives come back, the last one's fields win.
                    foreach (ManagementObject d in s2.Get())
                    {
                        model = d["Model"] as string;
                        serial = d["SerialNumber"] as string;
                        pnp = d["PNPDeviceID"] as string;
                        iface = d["InterfaceType"] as string;
                        media = d["MediaType"] as string;
                    }
                }
            return From(model, serial, pnp, volSerial, iface, media);
        }
        catch { return null; }
    }
}
