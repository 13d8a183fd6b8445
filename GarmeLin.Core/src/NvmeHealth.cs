using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GarmeLin.Core;

/// <summary>
/// NVMe SMART / Health Information log (log 02h), read in-box over
/// IOCTL_STORAGE_QUERY_PROPERTY (StorageDeviceProtocolSpecificProperty). No
/// vendor driver and no elevation required.
///
/// The ATA SMART attribute names (Reallocated_Sector_Ct, Program_Fail_Cnt,
/// Uncorrectable_Error_Cnt, ...) do NOT exist on NVMe — they are the SATA/IDE
/// vocabulary. NVMe has no equivalent of a bad-block count because flash is
/// managed below the protocol; the spare-capacity percentages here are how an
/// NVMe drive reports end-of-life, the same job those attributes do on SATA.
///
/// Layout of the 512-byte log page is NVMe 1.4 section 5.1.12.1.
/// </summary>
public sealed class NvmeHealthLog
{
    public int DiskNumber { get; set; }
    public byte CriticalWarning { get; set; }        // bitfield; 0 == all healthy
    public int PercentUsed { get; set; }             // may exceed 100 = past rated life
    public int AvailableSpare { get; set; }          // percent of spare blocks remaining
    public int SpareThreshold { get; set; }          // vendor floor below which the critical bit trips
    public int? TemperatureC { get; set; }
    public double BytesWritten { get; set; }         // NVMe data units are 512000 bytes
    public double BytesRead { get; set; }
    public long PowerOnHours { get; set; }
    public long UnsafeShutdowns { get; set; }
    public long MediaErrors { get; set; }
}

public static class NvmeHealth
{
    const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
    const int StorageDeviceProtocolSpecificProperty = 50;
    const int ProtocolTypeNvme = 3;
    const int NVMeDataTypeLogPage = 2;
    const int HealthLog = 0x02;
    const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint sa,
        uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code,
        byte[] inBuf, int inSize, byte[] outBuf, int outSize, out int returned, nint overlapped);

    public static NvmeHealthLog? Read(int diskNumber)
    {
        try
        {
            // Query access only: opening \\.\PhysicalDriveN with GENERIC_READ would
            // need read rights that unprivileged runs do not hold.
            using var h = CreateFile($@"\\.\PhysicalDrive{diskNumber}", 0,
                FILE_SHARE_READ | FILE_SHARE_WRITE, 0, OPEN_EXISTING, 0, 0);
            // An unopenable drive, such as a disk number with no device, returns null here rather
            // than throwing.
            if (h.IsInvalid) return null;

            // STORAGE_PROPERTY_QUERY header (8) + STORAGE_PROTOCOL_SPECIFIC_DATA (40)
            // + the 512-byte log.
            var buf = new byte[8 + 40 + 512];
            // Integers go in machine byte order, which is little-endian on Windows, as these
            // structures expect.
            void Put(int off, int v) => BitConverter.GetBytes(v).CopyTo(buf, off);
            Put(0, StorageDeviceProtocolSpecificProperty);   // PropertyId
            Put(4, 0);                                       // PropertyStandardQuery
            Put(8, ProtocolTypeNvme);                        // ProtocolType
            Put(12, NVMeDataTypeLogPage);                    // DataType
            Put(16, HealthLog);                              // ProtocolDataRequestValue
            Put(20, 0);                                      // ProtocolDataRequestSubValue
            // Offset 40 counts from the start of STORAGE_PROTOCOL_SPECIFIC_DATA, which itself
            // starts at byte 8, so the log lands at byte 48.
            Put(24, 40);                                     // data offset from struct start
            Put(28, 512);                                    // data length

            // Request and reply share one buffer, so offsets 24 and 28 are read back from the
            // reply. Fewer than 48 bytes returned means the protocol block is incomplete and its
            // offset and length cannot be used.
            if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY,
                    buf, buf.Length, buf, buf.Length, out int returned, 0)
                || returned < 48)
                return null;

            // The offset in the reply is relative to byte 8 as well, hence the added 8.
            int dataOff = 8 + BitConverter.ToInt32(buf, 24);
            int dataLen = BitConverter.ToInt32(buf, 28);
            // Parse reads up to byte 176, the end of the 16-byte media error counter at 160, so
            // 192 bytes covers every field used. The second test keeps the slice inside the
            // 560-byte buffer.
            if (dataLen < 192 || dataOff + 192 > buf.Length) return null;

            return Parse(buf.AsSpan(dataOff, 192), diskNumber);
        }
        // P/Invoke against an absent kernel32 or a device the caller cannot open.
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or System.IO.IOException or UnauthorizedAccessException)
        { return null; }
    }

    static double U128(ReadOnlySpan<byte> p, int off)
    {
        // 128-bit little-endian counter, composed byte by byte from the most
        // significant end.
        double v = 0;
        // Example: bytes 10 27 followed by zeros give 0x2710 = 10000.
        for (int i = 15; i >= 0; i--) v = v * 256 + p[off + i];
        return v;
    }

    /// <summary>Test seam: parse a health log page already in hand.</summary>
    public static NvmeHealthLog Parse(ReadOnlySpan<byte> p, int diskNumber)
    {
        // A span shorter than 176 bytes throws IndexOutOfRangeException.
        var log = new NvmeHealthLog
        {
            DiskNumber = diskNumber,
            CriticalWarning = p[0],
            AvailableSpare = p[3],
            SpareThreshold = p[4],
        };
        // Bytes 1 and 2 hold a little-endian Kelvin value. For example 0x0136 = 310 K gives 37 °C,
        // and the accepted range maps to -72..126 °C.
        int kelvin = p[1] | (p[2] << 8);
        // Sanity-gate the reading: 0 K means "no sensor", and values outside
        // 201..399 K are not plausible drive temperatures.
        log.TemperatureC = (kelvin > 200 && kelvin < 400) ? kelvin - 273 : null;
        // A single byte, so 0 to 255.
        log.PercentUsed = p[5];
        // A count of 1000 data units reads as 512,000,000 bytes.
        log.BytesRead = U128(p, 32) * 512_000.0;
        log.BytesWritten = U128(p, 48) * 512_000.0;
        log.PowerOnHours = (long)U128(p, 128);
        log.UnsafeShutdowns = (long)U128(p, 144);
        log.MediaErrors = (long)U128(p, 160);
        return log;
    }
}
