using System.Globalization;
using System.Management;

namespace GarmeLin.Core;

/// <summary>
/// Battery runtime measurement: repeated samples from WMI (root\wmi), from them the average
/// draw and an estimate of runtime from the battery's full capacity.
/// </summary>
public static class BatteryRun
{
    public const int Seconds = 180;
    public const int MinSeconds = 60;

    /// <summary>One sample; without a battery or on a WMI error, returns a sample with empty values.</summary>
    public static Sample Read(double t)
    {
        try
        {
            using ManagementObjectSearcher s = new(
                @"root\wmi", "SELECT PowerOnline, DischargeRate, RemainingCapacity FROM BatteryStatus");
            bool? online = null;
            long? rate = null;
            long? remaining = null;
            foreach (ManagementObject o in s.Get())
                using (o)
                {
                    // With several batteries, any one reporting online makes the whole sample
                    // online.
                    if (o["PowerOnline"] is bool on) online = online == true || on;
                    long? Lv(string n) => o[n] is { } v
                        ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : null;
                    // Values add up across batteries and stay null if no battery reports them.
                    if (Lv("DischargeRate") is { } r) rate = (rate ?? 0) + r;
                    if (Lv("RemainingCapacity") is { } m) remaining = (remaining ?? 0) + m;
                }
            return new(t, online, rate, remaining);
        }
        catch (ManagementException) { }
        catch (UnauthorizedAccessException) { }
        return new(t, null, null, null);
    }

    public static long? FullCapacity()
    {
        try
        {
            // Sum of FullChargedCapacity over all batteries.
            using ManagementObjectSearcher s = new(
                @"root\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity");
            long? sum = null;
            foreach (ManagementObject o in s.Get())
                using (o)
                    if (o["FullChargedCapacity"] is { } v)
                        sum = (sum ?? 0) + Convert.ToInt64(v, CultureInfo.InvariantCulture);
            return sum;
        }
        catch (ManagementException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Computes the average draw from the samples. The DischargeRate average is taken only when
    /// at least half the samples have it; otherwise the drop in remaining capacity is used.
    /// Returns null without usable data.
    /// </summary>
    public static BatteryRunResult? Summarize(
        IReadOnlyList<Sample> s, long? fullMwh, DateTime startedUtc)
    {
        if (s.Count < 2) return null;
        // Duration is rounded to whole seconds from the first and last sample, so samples must be
        // in time order.
        int sec = (int)Math.Round(s[^1].T - s[0].T);
        // This counts as on battery only if some sample reports offline and none reports online;
        // unknown samples are ignored.
        bool onBat = s.Any(x => x.Online == false) && !s.Any(x => x.Online == true);
        List<double> rates = s.Where(x => x.Online == false && x.RateMw is > 0)
            .Select(x => (double)x.RateMw!.Value).ToList();
        // The threshold uses integer division, so 5 samples need 2 rates. The Count > 0 check
        // keeps Average from running on an empty list.
        double? avg = rates.Count >= s.Count / 2 && rates.Count > 0
            ? rates.Average() : null;
        // Without DischargeRate: effective drain = difference of the remaining capacities over the run.
        if (avg is null && s[0].RemainingMwh is { } a && s[^1].RemainingMwh is { } b
            && a > b && sec > 0)
            avg = (a - b) * 3600.0 / sec;
        if (avg is not > 0) return null;
        return new() { StartedUtc = startedUtc, Seconds = sec,
            AvgMw = avg.Value, FullMwh = fullMwh, OnBattery = onBat };
    }

    /// <summary>
    /// For example, 45000 mWh / 15000 mW gives 3 hours. Returns null when full capacity is unknown
    /// or zero.
    /// </summary>
    public static double? Hours(BatteryRunResult r)
        => r.FullMwh is > 0 and var f ? f / r.AvgMw : null;

    public sealed record Sample(
        double T, bool? Online, long? RateMw, long? RemainingMwh);
}
