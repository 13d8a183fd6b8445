using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>Скорость, на которой устройство USB подключилось; Usb3Device — само устройство умеет USB 3.</summary>
internal sealed record UsbPortInfo(UsbLink Link, bool Usb3Device);

/// <summary>
/// Скорость разъёма USB, в котором стоит флешка: буква диска → номер диска → устройство USB над
/// ним → концентратор и номер порта → скорость соединения, как её сообщает концентратор.
/// </summary>
internal static class UsbSpeed
{
    /// <summary>null — диск не на USB или Windows не сообщила скорость.</summary>
    public static UsbPortInfo? ForDrive(string driveRoot)
    {
        try
        {
            if (DiskNumber(driveRoot) is not { } disk) return null;
            string? pnp = null;
            using (var s = new ManagementObjectSearcher("root\\cimv2", "SELECT PNPDeviceID FROM Win32_DiskDrive WHERE Index = " + disk))
                foreach (ManagementObject o in s.Get())
                    using (o) pnp = o["PNPDeviceID"] as string;
            if (pnp is null || CM_Locate_DevNodeW(out var node, pnp, 0) != 0) return null;
            // Up from the disk (USBSTOR\… or, with UASP, SCSI\…) to the USB device itself; a
            // composite device's interfaces (…&MI_xx) are skipped.
            for (int i = 0; i < 8; i++)
            {
                if (CM_Get_Parent(out node, node, 0) != 0) return null;
                var id = DeviceId(node);
                if (id.StartsWith("USB\\ROOT_HUB", StringComparison.OrdinalIgnoreCase)) return null;
                if (id.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase) && !id.Contains("&MI_", StringComparison.OrdinalIgnoreCase))
                    return Port(node);
            }
        }
        catch (ManagementException) { }
        catch (COMException) { }
        return null;
    }

    /// <summary>Надпись для списка и оценка: флешка USB 3, работающая на USB 2.0, — повод присмотреться.</summary>
    public static (string Label, Grade Grade) Describe(UsbPortInfo info) => info.Link switch
    {
        UsbLink.SuperPlus => (L.T("USB 3.x, 10 Гбит/с и выше"), Grade.Good),
        UsbLink.Super => (L.T("USB 3.x, 5 Гбит/с"), Grade.Good),
        UsbLink.High when info.Usb3Device => (L.T("USB 2.0, 480 Мбит/с — флешка USB 3 работает медленно: разъём USB 2.0 или не работают контакты USB 3"), Grade.Warning),
        UsbLink.High => (L.T("USB 2.0, 480 Мбит/с (флешка USB 2.0 — быстрее не покажет)"), Grade.None),
        _ => (L.T("USB 1.1, 12 Мбит/с и ниже — флешка подключилась на самой низкой скорости"), Grade.Warning),
    };

    static uint? DiskNumber(string driveRoot)
    {
        // Opening a volume with no access rights is enough for this query and needs no admin.
        using var h = CreateFile(@"\\.\" + driveRoot.TrimEnd('\\'), 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        var buf = new byte[12];    // STORAGE_DEVICE_NUMBER: type, number, partition
        return !h.IsInvalid && DeviceIoControl(h, 0x2D1080, null, 0, buf, buf.Length, out _, IntPtr.Zero)
            ? BitConverter.ToUInt32(buf, 4) : null;
    }

    static UsbPortInfo? Port(uint device)
    {
        var port = new byte[4];
        int size = port.Length;
        // CM_DRP_ADDRESS of a USB device is its port number on the parent hub.
        if (CM_Get_DevNode_Registry_PropertyW(device, 0x1D, out _, port, ref size, 0) != 0) return null;
        if (CM_Get_Parent(out var hub, device, 0) != 0) return null;
        var hubId = DeviceId(hub);
        var usbHub = new Guid("f18a0e88-c30c-11d0-8815-00a0c906bed8");
        if (CM_Get_Device_Interface_List_SizeW(out var len, ref usbHub, hubId, 0) != 0 || len <= 1) return null;
        var list = new char[len];
        if (CM_Get_Device_Interface_ListW(ref usbHub, hubId, list, len, 0) != 0) return null;
        using var h = CreateFile(new string(list).Split('\0')[0], 0x40000000, 2, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (h.IsInvalid) return null;

        // USB_NODE_CONNECTION_INFORMATION_EX: port (4), device descriptor (18), configuration (1),
        // then the speed byte: 0 low, 1 full, 2 high, 3 super.
        var ex = new byte[512];
        port.CopyTo(ex, 0);
        if (!DeviceIoControl(h, 0x220448, ex, ex.Length, ex, ex.Length, out _, IntPtr.Zero)) return null;
        var link = (UsbLink)Math.Min((int)ex[23], (int)UsbLink.Super);
        // USB_NODE_CONNECTION_INFORMATION_EX_V2 (Windows 8 and later): port, length, protocols,
        // flags — bit 1 the device can do SuperSpeed, bit 2 it runs at SuperSpeed+.
        var v2 = new byte[16];
        port.CopyTo(v2, 0);
        BitConverter.GetBytes(16).CopyTo(v2, 4);
        BitConverter.GetBytes(7).CopyTo(v2, 8);
        bool usb3 = false;
        if (DeviceIoControl(h, 0x22045C, v2, v2.Length, v2, v2.Length, out _, IntPtr.Zero))
        {
            var flags = BitConverter.ToUInt32(v2, 12);
            usb3 = (flags & 2) != 0;
            if ((flags & 4) != 0) link = UsbLink.SuperPlus;
        }
        return new UsbPortInfo(link, usb3);
    }

    static string DeviceId(uint node)
    {
        var sb = new StringBuilder(400);
        return CM_Get_Device_IDW(node, sb, sb.Capacity, 0) == 0 ? sb.ToString() : "";
    }

    // ---- P/Invoke ---------------------------------------------------------

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[]? inBuf, int inSize, byte[] outBuf, int outSize, out int returned, IntPtr overlapped);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Locate_DevNodeW(out uint node, string id, int flags);

    [DllImport("cfgmgr32.dll")]
    static extern int CM_Get_Parent(out uint parent, uint node, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_Device_IDW(uint node, StringBuilder buffer, int len, int flags);

    [DllImport("cfgmgr32.dll")]
    static extern int CM_Get_DevNode_Registry_PropertyW(uint node, int property, out int type, byte[] buffer, ref int len, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_Device_Interface_List_SizeW(out int len, ref Guid cls, string id, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_Device_Interface_ListW(ref Guid cls, string id, char[] buffer, int len, int flags);
}
