/*
 * Reads PCI Express link state for devices through the Windows configuration manager. For each PCI
 * device instance it locates the device node and reads the current and maximum link speed and
 * width as 32-bit properties. It also reads the parent port's maximum width, so callers can
 * compare what the slot allows with what the device negotiated. Devices that cannot be located, or
 * that report no width, are left out.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace GarmeLin.Core;

/// <summary>Скорость и ширина ссылки PCIe устройства.</summary>
public sealed class PciLink
{
    /// <summary>
    /// Device key produced by Key: the instance path cut before its second backslash and
    /// upper-cased.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// Speed values are stored as read from the property and kept only in the range 1..63; Gen
    /// turns the codes 1 to 6 into a generation string.
    /// </summary>
    public int? Speed { get; set; }
    public int? Width { get; set; }
    public int? MaxSpeed { get; set; }
    public int? MaxWidth { get; set; }
    public int? PortMaxWidth { get; set; }
}

/// <summary>Свойства ссылки PCIe устройства и родительского порта.</summary>
public static class PciLinks
{
    /// <summary>
    /// Property-set identifier; combined with each of the numeric ids below, it forms the key for
    /// one link property.
    /// </summary>
    static readonly Guid Pci = new("3AB22E31-8264-4B4E-9AF5-A8D2D8E33E62");
    const uint CurrentSpeed = 9, CurrentWidth = 10, MaxSpeedKey = 11, MaxWidthKey = 12;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);
    [DllImport("cfgmgr32.dll")]
    static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_DevNode_PropertyW(uint devInst, ref DevPropKey key,
        out uint type, byte[] buffer, ref uint size, uint flags);
    [StructLayout(LayoutKind.Sequential)]
    struct DevPropKey { public Guid Fmtid; public uint Pid; }

    /// <summary>Ключ устройства: идентификатор до второй обратной косой черты, в верхнем регистре.</summary>
    public static string Key(string pnp)
    {
        // Example: "pci\ven_aaaa&dev_bbbb\4&abc&0" gives "PCI\VEN_AAAA&DEV_BBBB". With fewer than
        // two backslashes, the whole string is upper-cased.
        var i = pnp.IndexOf('\\');
        var j = i < 0 ? -1 : pnp.IndexOf('\\', i + 1);
        return (j > 0 ? pnp[..j] : pnp).ToUpperInvariant();
    }

    public static List<PciLink> Read(IEnumerable<string> pnpIds)
    {
        var list = new List<PciLink>();
        foreach (var id in pnpIds)
        {
            // Null and non-PCI ids are skipped; a non-zero result from the locate call means the
            // node was not found, and that device is skipped too.
            if (id == null || !id.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase)) continue;
            if (CM_Locate_DevNodeW(out var dev, id, 0) != 0) continue;
            var link = new PciLink { Id = Key(id), Speed = Get(dev, CurrentSpeed),
                Width = Get(dev, CurrentWidth), MaxSpeed = Get(dev, MaxSpeedKey),
                MaxWidth = Get(dev, MaxWidthKey) };
            // The maximum width of the parent port; null when the parent lookup fails.
            link.PortMaxWidth = CM_Get_Parent(out var parent, dev, 0) == 0 ? Get(parent, MaxWidthKey) : null;
            // A device that reports neither current nor maximum width is dropped from the list.
            if (link.Width is null && link.MaxWidth is null) continue;
            list.Add(link);
        }
        return list;
    }

    /// <summary>Версия PCIe по коду скорости 1—6; для других значений — null.</summary>
    public static string Gen(int? speed) => speed switch
    {
        1 => "1.1", 2 => "2.0", 3 => "3.0", 4 => "4.0", 5 => "5.0", 6 => "6.0", _ => null
    };

    static int? Get(uint dev, uint pid)
    {
        var key = new DevPropKey { Fmtid = Pci, Pid = pid };
        // The buffer and size are fixed at four bytes. A value is accepted only when the call
        // succeeds, the type is UINT32 and exactly four bytes come back; otherwise the result is
        // null.
        uint size = 4;
        var buf = new byte[4];
        if (CM_Get_DevNode_PropertyW(dev, ref key, out var pt, buf, ref size, 0) != 0
            || pt != 7 /*DEVPROP_TYPE_UINT32*/ || size != 4) return null;
        var v = BitConverter.ToInt32(buf, 0);
        // Values outside 1..63 are treated as not reported and become null.
        return v > 0 && v < 64 ? v : null;
    }
}
