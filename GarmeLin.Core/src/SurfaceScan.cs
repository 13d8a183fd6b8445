namespace GarmeLin.Core;

using System;
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Reads every block of a disk and looks for two failures: blocks that fail to read and
/// blocks that take forever. Both are what a disk about to die looks like.
/// </summary>
/// <remarks>
/// Read only: nothing is ever written to the disk.
/// </remarks>
public sealed class SurfaceScanResult
{
    public int  Disk         { get; set; }
    public DateTime StartedUtc { get; set; }
    public double Seconds      { get; set; }
    /// <summary>Bytes covered, rounded down to the sector alignment.</summary>
    public long SizeBytes    { get; set; }
    public long ScannedBytes { get; set; }
    /// <summary>Start offsets (MB) of blocks that failed to read, capped.</summary>
    public List<long> ErrorAtMb { get; set; } = new();
    public int  ReadErrors    { get; set; }
    /// <summary>Blocks whose read took longer than <see cref="SurfaceScan.SlowMs"/>.</summary>
    public int  SlowBlocks    { get; set; }

    /// <summary>
    /// False after a cancel, because ScannedBytes stops short of SizeBytes.
    /// </summary>
    public bool Complete => SizeBytes > 0 && ScannedBytes >= SizeBytes;
}

public static class SurfaceScan
{
    /// <summary>Block size. Large enough that a spinning disk is near its sustained rate.</summary>
    public const int Block = 1 << 20;
    /// <summary>A read slower than this counts as a slow block.</summary>
    public const int SlowMs = 500;

    /// <param name="disk">\\.\PhysicalDriveN number.</param>
    public static SurfaceScanResult Run(int disk, Action<Progress> progress, CancellationToken ct)
    {
        // Write sharing is asked for as well as read sharing, or the open fails while others hold
        // the disk for writing. Any failure to open is reported as UnauthorizedAccessException
        // carrying the Windows message.
        using var h = CreateFile(@"\\.\PhysicalDrive" + disk, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE,
                                 IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_NO_BUFFERING, IntPtr.Zero);
        if (h.IsInvalid) throw new UnauthorizedAccessException(new Win32Exception(Marshal.GetLastWin32Error()).Message);
        // Length returns 0 when the size query fails. Run then throws IOException.
        return Run(h, Length(h), disk, progress, ct);
    }

    // Unbuffered reads straight from a device: offset, length and buffer have to be aligned
    // to the sector size, so the buffer is native memory aligned to it.
    const int Align = 4096;

    internal static unsafe SurfaceScanResult Run(SafeFileHandle h, long size, int disk, Action<Progress> progress, CancellationToken ct)
    {
        var r = new SurfaceScanResult { Disk = disk, StartedUtc = DateTime.UtcNow };
        var sw = Stopwatch.StartNew();

        // Rounds down to whole 4096-byte units, so 10000 bytes becomes 8192. The bytes past that
        // are never read.
        r.SizeBytes = size / Align * Align;
        if (r.SizeBytes <= 0) throw new IOException("size");

        // Freed in finally, so a cancel or a non-IO exception does not leak it.
        var buf = NativeMemory.AlignedAlloc((nuint)Block, (nuint)Align);
        try
        {
            var span = new Span<byte>(buf, Block);
            var timer = new Stopwatch();
            for (long off = 0; off < r.SizeBytes; off += Block)
            {
                if (ct.IsCancellationRequested) break;
                // The last block may be shorter than Block. It stays a multiple of Align because
                // both SizeBytes and off are.
                int want = (int)Math.Min(Block, r.SizeBytes - off);
                timer.Restart();
                // A failed read is timed as well, so one block can count both as an error and as
                // slow.
                try                                 { RandomAccess.Read(h, span.Slice(0, want), off); }
                catch (IOException)                 { r.ReadErrors++; if (r.ErrorAtMb.Count < 20) r.ErrorAtMb.Add(off >> 20); }
                if (timer.ElapsedMilliseconds >= SlowMs) r.SlowBlocks++;
                // Moves on even past a block that failed, so the scan always reaches the end
                // unless cancelled.
                r.ScannedBytes = off + want;
                // Called on the scanning thread once per block, so a slow callback slows the scan.
                progress(new Progress(r.ScannedBytes, r.SizeBytes, r.ReadErrors, r.SlowBlocks));
            }
        }
        finally { NativeMemory.AlignedFree(buf); }

        r.Seconds = Math.Round(sw.Elapsed.TotalSeconds, 1);
        return r;
    }

    static long Length(SafeFileHandle h)
    {
        const int IOCTL_DISK_GET_LENGTH_INFO = 0x0007405C;
        var info = new byte[8];
        // The answer is one 8-byte disk length.
        return DeviceIoControl(h, IOCTL_DISK_GET_LENGTH_INFO, IntPtr.Zero, 0, info, info.Length, out _, IntPtr.Zero)
            ? BitConverter.ToInt64(info) : 0;
    }

    public readonly record struct Progress(long Done, long Total, int Errors, int Slow);

    // ---- P/Invoke ---------------------------------------------------------

    const uint GENERIC_READ = 0x80000000, FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3;
    const uint FILE_FLAG_NO_BUFFERING = 0x20000000;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr inBuf, int inSize, byte[] outBuf, int outSize, out int returned, IntPtr overlapped);
}
