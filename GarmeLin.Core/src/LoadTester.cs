using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GarmeLin.Core;

/// <summary>Проверка под нагрузкой: несколько минут под загрузку процессора (с видеокартой, когда она есть), пока идёт замер. Чтобы убедиться, что процессор выдерживает её без перегрева и падения, и увидеть, где именно упирается по температуре.</summary>
public static class LoadTester
{
    /// <summary>Первые секунды — замер в покое, чтобы было с чем сравнить нагрев.</summary>
    public const int IdleSec = 5;

    /// <summary>Предел нагрузки, если датчика температуры нет: без него наблюдать под нагрузкой нечего, и держать прогрев дольше незачем.</summary>
    public const int NoSensorMaxSec = 120;

    /// <summary>Зона платы выше этой температуры — повод досрочно остановить: процессор это выдержит, но до предела ему недалеко.</summary>
    public const double StopZoneC = 95.0;

    /// <summary>Видеокарта выше этой температуры — та же причина.</summary>
    public const int StopGpuC = 92;

    /// <summary>Под нагрузкой. <paramref name="seconds"/> — длительность; <paramref name="gentle"/> — потоки нагрузки с низшим приоритетом и без видеокарты; <paramref name="markDir"/> — каталог, где оставить отметку «идёт нагрузочный тест»; <paramref name="gpu"/> — ещё и видеокарту (только с gentle=false).</summary>
    public static LoadTestResult Run(IReadOnlyList<CoreInfo> cores, int seconds, IProgress<LoadProgress>? progress, CancellationToken ct, bool gentle = false, bool gpu = false, string? markDir = null)
    {
        // If any core has no list of logical processors, both sets come back empty. Sample then
        // averages every logical processor as P and reports no E.
        var (pSet, eSet) = Split(cores);
        // This is probed once per run. Without an NVIDIA reading, the GPU is never sampled and
        // never loaded.
        bool hasNvidia = Sensors.ReadNvidiaSmi() != null;
        var started = DateTime.UtcNow;
        // MinValue makes the first sample write the mark at once.
        var touched = DateTime.MinValue;
        try
        {
            return Run(seconds, IdleSec, progress, ct, gentle, gpu, hasNvidia, (t, gpuNow) =>
            {
                // The mark is rewritten at most once every 10 seconds. The timestamp is captured
                // by the lambda, so it persists across samples.
                if (markDir != null && (DateTime.UtcNow - touched).TotalSeconds >= LoadMark.TouchSec)
                {
                    touched = DateTime.UtcNow;
                    LoadMark.Touch(markDir, started, touched);
                }
                return Sample(t, pSet, eSet, gpuNow);
            }, burn: true);
        }
        finally { if (markDir != null) LoadMark.Clear(markDir); }
    }

    /// <summary>Ядро без процессора и датчиков: место и скорости задаёт <paramref name="sample"/>.</summary>
    internal static LoadTestResult Run(int seconds, int idleSec, IProgress<LoadProgress>? progress, CancellationToken ct, bool gentle, bool gpu, bool hasNvidia, Func<double, bool, LoadSample> sample, bool burn, int noSensorMaxSec = NoSensorMaxSec)
    {
        var r = new LoadTestResult { StartedUtc = DateTime.UtcNow, PlannedSec = seconds, OnAc = Sensors.IsOnAc(), Gentle = gentle };
        var total = TimeSpan.FromSeconds(idleSec + seconds);
        var sw = Stopwatch.StartNew();

        // Сначала холостой замер: покой — с чем потом сравнивать нагрев.
        for (int i = 0; sw.Elapsed.TotalSeconds < idleSec && !ct.IsCancellationRequested; i++)
        {
            double t = sw.Elapsed.TotalSeconds;
            // Idle samples always get negative times, so load samples alone start at 0. With
            // idleSec = 5: t = 2.3 gives -2.7, and t = 4.97 rounds to -0.0, which is clamped to
            // -0.1. Only the last idle second reads the GPU, which gives one baseline.
            var s = sample(Math.Min(-0.1, Math.Round(t - idleSec, 1)), hasNvidia && t >= idleSec - 1);
            r.Samples.Add(s);
            progress?.Report(new LoadProgress(Share(sw.Elapsed, total), sw.Elapsed, L.T("замер в покое"), s));
            // This sleeps until the next whole stopwatch second, so samples come about once a
            // second. A cancel wakes it early.
            Wait(sw, TimeSpan.FromSeconds(Math.Floor(t) + 1), ct);
        }
        // A cancel during the idle phase starts no load, and the run ends with LoadSec 0.
        if (ct.IsCancellationRequested)
        {
            r.Stopped = true;
            r.StopReason = L.T("остановлено мастером");
            r.LoadSec = 0;
            progress?.Report(new LoadProgress(1, sw.Elapsed, r.StopReason, r.Samples.LastOrDefault()));
            return r;
        }

        // Only idle samples decide this. The total is recomputed so the progress share still
        // reaches 1 at the shortened end.
        if (!r.Samples.Any(s => s.ZoneC.HasValue)) { r.NoSensor = true; seconds = Math.Min(seconds, noSensorMaxSec); total = TimeSpan.FromSeconds(idleSec + seconds); }
        // Linked, so the burn threads stop on the caller's cancel or on the Cancel in finally.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // There is one thread per logical processor. burn=false starts none. Background threads do
        // not keep the process alive.
        var threads = Enumerable.Range(0, burn ? Environment.ProcessorCount : 0).Select(_ => new Thread(() => Burn(stop.Token)) { IsBackground = true, Priority = gentle ? ThreadPriority.Lowest : ThreadPriority.Normal }).ToList();
        threads.ForEach(t => t.Start());
        var gpuBurn = burn && gpu && !gentle && hasNvidia ? GpuBurn.Start(4318u) : null;          // на «вежливом» прогреве — без видеокарты
        r.GpuLoaded = gpuBurn?.AdapterName;
        var loadStart = sw.Elapsed;
        try
        {
            for (int i = 0; ; i++)
            {
                double onLoad = (sw.Elapsed - loadStart).TotalSeconds;
                if (onLoad >= seconds) break;
                if (ct.IsCancellationRequested) { r.Stopped = true; r.StopReason = L.T("остановлено мастером"); break; }
                // Under load, the GPU is read only on every other sample.
                var s = sample(Math.Round(onLoad, 1), hasNvidia && i % 2 == 0);
                r.Samples.Add(s);
                progress?.Report(new LoadProgress(Share(sw.Elapsed, total), sw.Elapsed, (r.GpuLoaded != null ? L.T("нагрузка на процессор и видеокарту") : L.T("нагрузка на процессор")) + (r.NoSensor ? L.F(" — датчика температуры нет: не дольше {0} мин, следите за шумом и запахом", NoSensorMaxSec / 60) : ""), s));
                // A missing reading is null, and comparing null is false, so a missing sensor
                // never triggers a stop.
                if (s.ZoneC >= StopZoneC || s.GpuC >= StopGpuC)
                {
                    // When both limits are hit, the message names the board sensor.
                    r.Stopped = true; r.ProtectionStop = true; r.StopReason = L.T("защита: температура дошла до предела (") + (s.ZoneC >= StopZoneC ? Text.Num(s.ZoneC!.Value, "0") + L.T(" °C датчик платы") : s.GpuC + L.T(" °C видеокарта")) + ")";
                    break;
                }
                Wait(sw, loadStart + TimeSpan.FromSeconds(Math.Floor(onLoad) + 1), ct);
            }
        }
        finally
        {
            // The loop can overrun the planned time slightly, so the value is capped at seconds.
            // Computing it in finally covers every exit path.
            r.LoadSec = Math.Round(Math.Min(seconds, (sw.Elapsed - loadStart).TotalSeconds), 1);
            stop.Cancel();
            // Each join waits up to 2 s. Threads still running are background and do not block
            // exit.
            threads.ForEach(t => t.Join(2000));
            // Lost is read before Dispose.
            if (gpuBurn?.Lost == true) r.GpuLoaded += L.T(" — нагрузка прервалась: видеокарта перестала отвечать");
            gpuBurn?.Dispose();
        }
        if (progress != null) progress.Report(new LoadProgress(1, sw.Elapsed, r.Stopped ? (r.StopReason ?? L.T("остановлено")) : L.T("готово"), r.Samples.LastOrDefault()));
        return r;
    }

    /// <summary>Доля прогресса под замер в покое + нагрузку: первые idleSec / (idleSec+seconds) приходятся на замер в покое.</summary>
    internal static double Share(TimeSpan elapsed, TimeSpan total) =>
        total <= TimeSpan.Zero ? 1 : Math.Clamp(elapsed / total, 0, 1);

    /// <summary>
    /// A target already passed returns at once. A cancel ends the wait early.
    /// </summary>
    private static void Wait(Stopwatch sw, TimeSpan until, CancellationToken ct)
    {
        var left = until - sw.Elapsed;
        if (left > TimeSpan.Zero) ct.WaitHandle.WaitOne(left);
    }

    /// <summary>Логические процессоры по классам эффективности: высший класс — производительные (P), остальные — энергоэффективные (E). Если у какого-то ядра нет списка логических процессоров — пустые множества.</summary>
    internal static (HashSet<int> P, HashSet<int> E) Split(IReadOnlyList<CoreInfo> cores)
    {
        var p = new HashSet<int>(); var e = new HashSet<int>();
        if (cores == null || cores.Count <= 0 || cores.Any(c => c.Logical == null)) return (p, e);
        // The highest class counts as P. If every core shares one class, all of them are P and E
        // is empty.
        int max = cores.Max(c => c.EfficiencyClass);
        foreach (var c in cores) (c.EfficiencyClass == max ? p : e).UnionWith(c.Logical!);
        return (p, e);
    }

    /// <summary>Частоты ядер, температура платы, частота уже по температуре и видеокарта. Видеокарта — только когда просит вызывающий.</summary>
    private static LoadSample Sample(double t, HashSet<int> pSet, HashSet<int> eSet, bool readGpu)
    {
        var s = new LoadSample { T = t };
        try
        {
            var mhz = Sensors.ReadCpuMhz(out var util); s.Utility = util;
            var p = mhz.Where(kv => pSet.Count == 0 || pSet.Contains(kv.Key)).Select(kv => kv.Value).ToList();
            var e = mhz.Where(kv => eSet.Contains(kv.Key)).Select(kv => kv.Value).ToList();
            if (p.Count > 0) s.PMhz = p.Average();
            if (e.Count > 0) s.EMhz = e.Average();
        }
        catch { }
        // Each sensor read has its own try, so one failing source leaves only its own fields
        // empty.
        try { (s.ZoneC, s.PassiveLimit) = Sensors.ReadThermalZones(); } catch { }
        if (readGpu)
        {
            var g = Sensors.ParseNvidiaSmi(Sensors.ReadNvidiaSmi()).FirstOrDefault();
            s.GpuC = g?.TempC;
            // This is null when the hardware flag is unknown. Otherwise it is true if the hardware
            // or software slowdown flag is set.
            s.GpuThermalSlowdown = g?.HwThermalSlowdown is bool hw ? hw || g.SwThermalSlowdown == true : null;
        }
        return s;
    }

    /// <summary>Каждый поток занимает своё ядро целиком быстрой скалярной арифметикой (много инструкций на такт — высокий ток и нагрев).</summary>
    private static void Burn(CancellationToken ct)
    {
        double x = 1.0001;
        while (!ct.IsCancellationRequested)
        {
            // Cancellation is checked only between batches of 200,000 iterations.
            for (int k = 0; k < 200_000; k++) x = Math.Sqrt(x * 1.0000001 + k) * 0.999999 + 1e-9;
            if (x == 42) Console.Write("");                                                 // x не должен исчезнуть при оптимизации
        }
    }
}
