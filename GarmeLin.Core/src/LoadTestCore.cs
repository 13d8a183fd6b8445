using System.Text.Json.Serialization;

namespace GarmeLin.Core;

/// <summary>Один отсчёт проверки: время, частоты и температуры.</summary>
public sealed class LoadSample
{
    /// <summary>
    /// Time in seconds. Samples with negative T are left out of the chart and of LoadSeconds.
    /// </summary>
    public double T { get; set; }
    public double? PMhz { get; set; }
    public double? EMhz { get; set; }
    public double? Utility { get; set; }
    public double? ZoneC { get; set; }
    public int? PassiveLimit { get; set; }
    public int? GpuC { get; set; }
    public bool? GpuThermalSlowdown { get; set; }
}

/// <summary>Итог проверки: основное измерение и подробности для отчёта.</summary>
public sealed class LoadTestResult
{
    public DateTime StartedUtc { get; set; }
    public int PlannedSec { get; set; }
    /// <summary>Секунды, которые действительно шла нагрузка.</summary>
    public double? LoadSec { get; set; }
    /// <summary>Датчики не ответили ни разу.</summary>
    public bool NoSensor { get; set; }
    public bool Stopped { get; set; }
    public string? StopReason { get; set; }
    public bool ProtectionStop { get; set; }
    public bool? OnAc { get; set; }
    public bool Gentle { get; set; }
    /// <summary>
    /// Any non-null value makes the sheet say the video card was loaded.
    /// </summary>
    public string? GpuLoaded { get; set; }
    /// <summary>
    /// When LoadSec is null, LoadSeconds counts samples with T &gt;= 0. That equals seconds only at
    /// one sample per second. LoadSeconds is not serialized.
    /// </summary>
    public List<LoadSample> Samples { get; set; } = [];

    /// <summary>Сколько секунд действительно нагружалось.</summary>
    [JsonIgnore] public double LoadSeconds => LoadSec ?? Samples.Count(s => s.T >= 0);
}

/// <summary>Шаг проверки для экрана: доля, прошедшее время, фаза и самый свежий отсчёт.</summary>
public sealed record LoadProgress(double Fraction, TimeSpan Elapsed, string Stage, LoadSample? Last);
