/*
 * Unit tests for two tools: BatteryRun, which turns timed power samples into a summary of a run on
 * battery, and SurfaceScan, which reads a disk handle in blocks and reports progress. Temporary
 * files stand in for disks, and each test deletes its file in finally.
 */
using GarmeLin.Core;
using Xunit;

namespace GarmeLin.Tests;

public class ToolTests
{
    /// <summary>
    /// Builds a sample at time t in seconds; a null field means that reading was missing.
    /// </summary>
    static BatteryRun.Sample S(double t, bool? online, long? rate, long? remaining) => new(t, online, rate, remaining);

    [Fact]
    public void BatteryRun_AveragesTheDischargeRateOnBattery()
    {
        var started = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);
        // The rates 10000, 12000 and 14000 average to 12000 mW, and 180.4 s is reported as 180
        // whole seconds.
        var r = BatteryRun.Summarize([S(0, false, 10000, 50000), S(90, false, 12000, 49500), S(180.4, false, 14000, 49000)], 45000, started);

        Assert.NotNull(r);
        Assert.Equal((started, 180, 12000.0, 45000L, true), (r.StartedUtc, r.Seconds, r.AvgMw, r.FullMwh, r.OnBattery));
        // 45000 mWh divided by 12000 mW gives 3.75 hours.
        Assert.Equal(3.75, BatteryRun.Hours(r));
    }

    [Fact]
    public void BatteryRun_FallsBackToTheCapacityDropAndMarksAPluggedRun()
    {
        // Only one of four samples has a rate (two needed): the drop of 600 mWh over 180 s is used instead.
        var dropped = BatteryRun.Summarize([S(0, false, null, 50000), S(60, false, 9000, null), S(120, false, null, null), S(180, false, null, 49400)], null, DateTime.UtcNow);
        // 600 mWh over 180 s is 600 × 3600 / 180 = 12000 mW.
        Assert.Equal(12000.0, dropped!.AvgMw);
        // No full capacity was given, so no runtime in hours can be derived.
        Assert.Null(BatteryRun.Hours(dropped));

        // One sample on mains makes the whole run invalid.
        var plugged = BatteryRun.Summarize([S(0, false, 10000, 50000), S(60, true, 10000, 49900), S(120, false, 10000, 49800)], 45000, DateTime.UtcNow);
        Assert.False(plugged!.OnBattery);
    }

    [Fact]
    public void BatteryRun_GivesNothingWithoutUsableReadings()
    {
        // A single sample yields null, even with a rate.
        Assert.Null(BatteryRun.Summarize([S(0, false, 10000, 50000)], 45000, DateTime.UtcNow));
        // Charging: no rate and the capacity grows.
        Assert.Null(BatteryRun.Summarize([S(0, true, null, 40000), S(180, true, null, 41000)], 45000, DateTime.UtcNow));
    }

    [Fact]
    public void SurfaceScan_ReadsAFileToTheEndInBlocks()
    {
        var path = Path.GetTempFileName();
        try
        {
            // Three whole blocks and a tail, of which 4096 bytes are aligned.
            File.WriteAllBytes(path, new byte[3 * SurfaceScan.Block + 5000]);
            var seen = new List<SurfaceScan.Progress>();
            SurfaceScanResult r;
            using (var h = File.OpenHandle(path))
                r = SurfaceScan.Run(h, new FileInfo(path).Length, 2, seen.Add, CancellationToken.None);

            // The 5000-byte tail is cut down to 4096, so the size is 3 blocks plus 4096.
            Assert.Equal((2, 3L * SurfaceScan.Block + 4096, 0, true), (r.Disk, r.SizeBytes, r.ReadErrors, r.Complete));
            // One progress report per full block and one for the tail.
            Assert.Equal(4, seen.Count);
            Assert.Equal(r.SizeBytes, seen[^1].Done);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void SurfaceScan_StopsOnCancelAndRefusesAnEmptyDisk()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, new byte[4 * SurfaceScan.Block]);
            using var cts = new CancellationTokenSource();
            using var h = File.OpenHandle(path);
            // The callback cancels on the first progress report, so the scan stops after one
            // block.
            var r = SurfaceScan.Run(h, 4 * SurfaceScan.Block, 0, _ => cts.Cancel(), cts.Token);

            Assert.Equal(SurfaceScan.Block, r.ScannedBytes);
            Assert.False(r.Complete);
            // The test expects IOException for a 1000-byte size, which holds no whole 4096-byte
            // unit.
            Assert.Throws<IOException>(() => SurfaceScan.Run(h, 1000, 0, _ => { }, CancellationToken.None));
        }
        finally { File.Delete(path); }
    }
}
