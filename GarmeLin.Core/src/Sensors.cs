using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;

namespace GarmeLin.Core;

/// <summary>
/// Watchdog sampling sensors: NVIDIA via nvidia-smi (one CSV process per
/// call), CPU frequency and utilization, thermal zones and on-AC via WMI.
/// </summary>
public static class Sensors
{
    /// <summary>
    /// Fields queried per NVIDIA GPU, in the order ParseNvidiaSmi expects:
    /// name, temp, fan, power, clock, max clock, load, and the two
    /// clocks_event_reasons HW/SW thermal-slowdown flags.
    /// </summary>
    public const string NvidiaFields =
        "name,temperature.gpu,fan.speed,power.draw,clocks.gr,clocks.max.gr," +
        "utilization.gpu,clocks_event_reasons.hw_thermal_slowdown,clocks_event_reasons.sw_thermal_slowdown";

    /// <summary>
    /// One row per GPU from nvidia-smi's CSV (nounits so power/fan/clocks
    /// are raw numbers; [N/A] for anything the driver can't report).
    /// </summary>
    public sealed record NvidiaGpu(
        string Name,
        int? TempC,
        int? FanPct,
        double? PowerW,
        int? ClockMHz,
        int? MaxClockMHz,
        int? LoadPct,
        bool? HwThermalSlowdown,
        bool? SwThermalSlowdown);

    /// <summary>
    /// Runs nvidia-smi --query-gpu with the watchdog's CSV fields (no
    /// headers, no units) and returns its output. Returns null when the
    /// tool is missing, fails, prints nothing or doesn't exit within 5 s.
    /// </summary>
    public static string? ReadNvidiaSmi()
    {
        try
        {
            string exe = Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");
            if (!File.Exists(exe)) return null;
            using var p = Process.Start(new ProcessStartInfo(exe,
                $"--query-gpu={NvidiaFields} --format=csv,noheader,nounits")
            {
                CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true,
            });
            if (p == null) return null;
            // Start reading stdout before waiting so a full pipe can't
            // keep the process from exiting.
            var readTask = p.StandardOutput.ReadToEndAsync();
            // Kill is best-effort because the process may exit between the wait and the call.
            if (!p.WaitForExit(5000)) { try { p.Kill(); } catch { } return null; }
            string output = readTask.Result.Trim();
            // A non-zero exit or empty output returns null, which ParseNvidiaSmi turns into an
            // empty list.
            return p.ExitCode == 0 && output.Length > 0 ? output : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Splits nvidia-smi's CSV into one NvidiaGpu per non-empty row.
    /// Returns an empty list on null/blank input — callers drop the
    /// section when nothing nvidia-smi reports.
    /// </summary>
    public static List<NvidiaGpu> ParseNvidiaSmi(string? csv)
    {
        var gpus = new List<NvidiaGpu>();
        if (string.IsNullOrWhiteSpace(csv)) return gpus;
        foreach (string line in csv.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Trim also strips the '\r' left by Windows line endings after splitting on '\n'.
            var f = line.Split(',').Select(x => x.Trim()).ToArray();
            if (f.Length < 9) continue;
            gpus.Add(new NvidiaGpu(f[0], I(f[1]), I(f[2]), D(f[3]), I(f[4]), I(f[5]), I(f[6]),
                ParseActiveFlag(f[7]), ParseActiveFlag(f[8])));
        }
        return gpus;

        // "[N/A]" and other non-numeric text fail TryParse and become null. The invariant culture
        // keeps "85.23" readable whatever the PC's locale is.
        int? I(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : null;
        double? D(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;
    }

    /// <summary>
    /// Effective MHz per logical processor of group 0 from the
    /// Win32_PerfFormattedData processor-information counter
    /// (Frequency x %Performance /100), plus the _Total %ProcessorTime
    /// as utilization. Keys are the processor numbers (the second Name
    /// component of "0,n" rows).
    /// </summary>
    public static Dictionary<int, double> ReadCpuMhz(out double? totalUtility)
    {
        var result = new Dictionary<int, double>();
        totalUtility = null;
        using var s = new ManagementObjectSearcher(@"root\cimv2",
            "SELECT Name,ProcessorFrequency,PercentProcessorPerformance,PercentProcessorTime " +
            "FROM Win32_PerfFormattedData_Counters_ProcessorInformation");
        using var coll = s.Get();
        foreach (ManagementBaseObject o in coll)
        {
            using (o)
            {
                string name = o["Name"] as string ?? "";
                // Missing counters read as 0, so such a processor reports 0 MHz rather than being
                // left out.
                double freq = Convert.ToDouble(o["ProcessorFrequency"] ?? 0, CultureInfo.InvariantCulture);
                double perf = Convert.ToDouble(o["PercentProcessorPerformance"] ?? 0, CultureInfo.InvariantCulture);
                // The _Total row only supplies utilization. It must skip the key parsing below.
                if (name == "_Total") { totalUtility = Convert.ToDouble(o["PercentProcessorTime"] ?? 0, CultureInfo.InvariantCulture); continue; }
                string[] parts = name.Split(',');
                // Only "0,n" rows become entries, and other groups are dropped. A "0,_Total" row
                // fails TryParse and is skipped. For example, 2400 MHz at 125% performance gives
                // 3000 MHz.
                if (parts.Length == 2 && parts[0] == "0" && int.TryParse(parts[1], out int idx))
                    result[idx] = freq * perf / 100.0;
            }
        }
        return result;
    }

    /// <summary>
    /// Max Temperature (Kelvin -> Celsius) and min PercentPassiveLimit
    /// across Win32_PerfFormattedData ThermalZone rows (Limit 100 means
    /// no passive throttle); (null, null) when there are no rows.
    /// </summary>
    public static (double? TempCelsius, int? Limit) ReadThermalZones()
    {
        double? t = null; int? limit = null;
        using var s = new ManagementObjectSearcher(@"root\cimv2",
            "SELECT Temperature,PercentPassiveLimit " +
            "FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation");
        using var coll = s.Get();
        foreach (ManagementBaseObject o in coll)
        {
            using (o)
            {
                double k = Convert.ToDouble(o["Temperature"] ?? 0, CultureInfo.InvariantCulture);
                // Only readings above 200 K count, so a zone with no reading (taken as 0) can't
                // become the maximum. For example, 318 K gives 44.85 °C.
                if (k > 200.0) t = Math.Max(t ?? double.MinValue, k - 273.15);
                int pl = Convert.ToInt32(o["PercentPassiveLimit"] ?? 100, CultureInfo.InvariantCulture);
                // A missing limit counts as 100, meaning no throttle. The lowest value across
                // zones wins, so the most throttled zone is reported.
                limit = Math.Min(limit ?? 100, pl);
            }
        }
        return (t, limit);
    }

    /// <summary>
    /// Whether the machine is on AC: WMI root\wmi BatteryStatus'
    /// PowerOnline first; otherwise no Win32_Battery at all counts as on
    /// AC. Returns null when a battery exists but PowerOnline gave no
    /// answer, or when neither probe works.
    /// </summary>
    public static bool? IsOnAc()
    {
        try
        {
            using var e = new ManagementObjectSearcher(@"root\wmi", "SELECT PowerOnline FROM BatteryStatus");
            using var c = e.Get();
            foreach (ManagementBaseObject o in c)
                using (o)
                {
                    object? v = o["PowerOnline"];
                    // The first row with a boolean PowerOnline decides, and rows without one are
                    // passed over.
                    if (v is bool b) return b;
                }
        }
        catch { }
        // This is reached when root\wmi fails or gives no boolean answer.
        try
        {
            using var e = new ManagementObjectSearcher(@"root\cimv2", "SELECT BatteryStatus FROM Win32_Battery");
            using var c = e.Get();
            // A battery without a PowerOnline answer gives null rather than a guess.
            return c.Count != 0 ? null : true;  // no battery => plugged in
        }
        catch { return null; }
    }

    /// <summary>
    /// Only these exact strings map to a flag, and anything else, such as "[N/A]", becomes null.
    /// </summary>
    internal static bool? ParseActiveFlag(string s) => s switch { "Active" => true, "Not Active" => false, _ => null };
}
