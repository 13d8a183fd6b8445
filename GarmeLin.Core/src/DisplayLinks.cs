/*
 * Pairs each monitor with the graphics adapter driving it by calling the Win32 EnumDisplayDevices
 * and EnumDisplaySettings functions. It also offers helpers to normalise a monitor's interface
 * path and to guess whether an adapter is integrated. Read walks the adapters, then the monitors
 * of each adapter, and builds a DisplayLink for each monitor whose path parses. For active
 * monitors it copies the adapter's current width, height and refresh rate.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace GarmeLin.Core;

public sealed class DisplayLink
{
    public string Adapter { get; set; } = "";
    public string? AdapterId { get; set; }
    public string Monitor { get; set; } = "";
    public bool Active { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public int? Hz { get; set; }
}

/// <summary>Связка «монитор ↔ видеокарта» через EnumDisplayDevices; для активных мониторов — текущий режим.</summary>
public static class DisplayLinks
{
    public static List<DisplayLink> Read()
    {
        var result = new List<DisplayLink>();
        // Adapters are enumerated by index until the call fails, capped at 32. Monitors per
        // adapter stop at the first failure or after 8.
        for (uint ai = 0; ai < 32; ai++)
        {
            // cb must hold the structure size before each call, and the monitor query reuses the
            // same size.
            var d = new DD { cb = Marshal.SizeOf<DD>() };
            if (!EnumDisplayDevices(null, ai, ref d, 0)) break;
            for (uint mi = 0; mi < 8; mi++)
            {
                var m = new DD { cb = d.cb };
                // Flag 1 asks for the device interface path in Id, which is the form MonitorKey
                // parses. Monitors whose path does not parse are skipped.
                if (!EnumDisplayDevices(d.Name, mi, ref m, 1)) break;
                var key = MonitorKey(m.Id);
                if (key is null) continue;
                var link = new DisplayLink
                {
                    Adapter = d.Str.Trim(), AdapterId = string.IsNullOrWhiteSpace(d.Id) ? null : d.Id.Trim(),
                    Monitor = key, Active = (m.Flags & 1) != 0,
                };
                var mode = new DM { dmSize = (short)Marshal.SizeOf<DM>() };
                // Mode index -1 requests the current settings, and they are read for the adapter,
                // so every active monitor on one adapter gets the same mode. A frequency of 0 or 1
                // leaves Width, Height and Hz null.
                if (link.Active && EnumDisplaySettings(d.Name, -1, ref mode) && mode.dmPelsWidth > 0 && mode.dmDisplayFrequency > 1)
                    (link.Width, link.Height, link.Hz) = (mode.dmPelsWidth, mode.dmPelsHeight, mode.dmDisplayFrequency);
                result.Add(link);
            }
        }
        return result;
    }

    /// <summary>Ключ монитора из пути устройства: первые три части пути через обратную косую черту.</summary>
    public static string? MonitorKey(string? path)
    {
        if (string.IsNullOrEmpty(path) || !path.StartsWith(@"\\?\DISPLAY#", StringComparison.OrdinalIgnoreCase)) return null;
        var parts = path[4..].Split('#'); // код, модель, экземпляр; остальное — идентификатор интерфейса
        // Example: \\?\DISPLAY#MODEL#INST#{IF} loses its four-character prefix, splits into four
        // parts and becomes DISPLAY\MODEL\INST. Fewer than three parts give null.
        return parts.Length < 3 ? null : string.Join(@"\", parts[..3]);
    }

    /// <summary>Встроенная ли видеокарта: по имени, если оно известно, иначе по коду производителя.</summary>
    public static bool? IsIntegrated(string? adapterId, IEnumerable<string> allAdapterIds, string? adapterName = null)
    {
        if (adapterId is null) return null;          // кода нет — про карту ничего не известно
        // When a name is given, the decision is left entirely to GpuSection.Integrated. The
        // vendor-code checks below run only when no name is passed.
        if (adapterName is not null) return GpuSection.Integrated(adapterName, adapterId);

        if (adapterId.Contains("VEN_8086", StringComparison.OrdinalIgnoreCase))
            return adapterName is not null && Regex.IsMatch(adapterName, @"Arc.*\bA\d{3}M\b", RegexOptions.IgnoreCase) ? false : true;  // Intel UHD/Iris Xe — интегрированная; Arc A-серии — дискретные
        if (adapterId.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase))
            return false;                            // NVIDIA — решения дискретные
        if (adapterId.Contains("VEN_1002", StringComparison.OrdinalIgnoreCase))
            return allAdapterIds.Any(x => x?.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase) == true) ? true : null;  // Radeon — интегрированная только рядом с NVIDIA
        // Any other vendor code stays undecided.
        return null;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DD dd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int mode, ref DM dm);

    /// <summary>
    /// Field order and fixed string sizes mirror the native structure, since marshalling copies it
    /// by position. Reordering or resizing fields breaks every call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DD
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Str;
        public int Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Key;
    }

    /// <summary>
    /// Laid out like the native display-mode structure. Only dmSize is set on input, and only the
    /// width, height and frequency fields are read back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DM
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields;
        public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
