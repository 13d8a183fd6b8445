namespace GarmeLin.Core;

using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

/// <summary>Результат оценки пробного периода.</summary>
public sealed record TrialResult(bool Active, int DaysLeft, DateTime LastDay, DateTime StartUtc);

/// <summary>
/// Пробный период на этом носителе: 30 дней с начала, дата начала хранится по носителю
/// в локальном кеше лицензии.
/// </summary>
public static class Trial
{
    public const int Days = 30;

    /// <summary>Пробный период действует? Аргументы — чем диагностика располагает.</summary>
    /// <param name="state">Состояние основной лицензии.</param>
    /// <param name="lic">Её данные; нужны, когда работает основная (сверяем машину).</param>
    /// <param name="here">Этот носитель.</param>
    /// <param name="closed">Отчёты на нём уже отправлялись — тогда пробный не нужен.</param>
    public static bool Applies(LicenseState state, LicenseInfo? lic, MediumId here,
                               bool closed = false, bool notSeat = false)
    {
        if (here == null) return false;
        // Without a license, the trial runs only if this medium has not sent reports yet.
        if (state == LicenseState.Missing) return !closed;          //лицензии нет — пробный период, если этот носитель ещё не отчитывался
        if (state != LicenseState.Valid || lic == null) return false;
        //лицензия есть — пробный период только на чужом носителе или не на своём месте
        return LicenseGate.WrongMedium(lic, here) | notSeat;
    }

    /// <summary>Владеет ли этот носитель основными данными: при известном владельце — только он,
    /// иначе — если пробный период не идёт или база ещё без данных.</summary>
    public static bool OwnsData(string? owner, string here, bool trial, bool baseHasData)
        => owner is null ? !trial || !baseHasData : owner == here;

    /// <summary>В базе уже ведут учёт заказов или отчётов — значит, основными данными владеет
    /// полная программа.</summary>
    public static bool HasData(string dir)
        => new[] { "zakazy", "otchety", "outbox" }.Any(d => Directory.Exists(Path.Combine(dir, d))
            && Directory.EnumerateFiles(Path.Combine(dir, d), "*", SearchOption.AllDirectories).Any());

    /// <summary>Короткий отпечаток текста лицензии (первые 16 знаков SHA-256);
    /// пустая строка, если текста нет.</summary>
    public static string FileHash(string? licenseText)
        => licenseText is null ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(licenseText)))[..16];

    /// <summary>Дата начала пробного периода этого носителя: сохранённая или сейчас;
    /// более ранняя дата с сервера берётся вместо неё. Результат сохраняется в кеше.</summary>
    public static DateTime Begin(LicenseLocal local, string medium, DateTime nowUtc,
                                 DateTime? serverStartUtc = default)
    {
        // The stored start survives runs. Server data can only move it earlier, never later.
        DateTime start = local.Trials.TryGetValue(medium, out DateTime s) ? s : nowUtc;
        if (serverStartUtc is { } srv && srv < start)
            start = srv;
        // The start is written back even when unchanged, so the first call fixes it. The caller
        // must save local.
        local.Trials[medium] = start;
        return start;
    }

    /// <summary>Состояние пробного периода этого носителя или <c>null</c>, если он ещё не начат.</summary>
    public static TrialResult? Started(LicenseLocal local, string medium, DateTime nowUtc)
        => local.Trials.TryGetValue(medium, out DateTime start) ? Evaluate(start, nowUtc) : null;

    /// <summary>Есть ли в базе заказы (в том числе в корзине). Неудачный обход — считаем, что нет.</summary>
    public static bool HasOrders(string dir)
    {
        string ord = Path.Combine(dir, "zakazy");
        try
        {
            // Only top-level .json files and those in korzina count as orders.
            return Directory.Exists(ord) && (
                    Directory.EnumerateFiles(ord, "*.json", SearchOption.TopDirectoryOnly).Any()
                    || Directory.Exists(Path.Combine(ord, "korzina")) &&
                       Directory.EnumerateFiles(Path.Combine(ord, "korzina"), "*.json").Any());
        }
        catch
        {
            return false; //неудачный обход; не знаем, есть ли
        }
    }

    /// <summary>Считает дни от начала пробного периода (часы этого компьютера).</summary>
    public static TrialResult Evaluate(DateTime startUtc, DateTime nowUtc)
    {
        // Only UTC calendar days count; the time of day is ignored. Example: start on day 1 makes
        // day 30 the last. On day 30 left is 1 and the trial is active. On day 31 left is 0 and it
        // is inactive.
        DateTime last = startUtc.Date.AddDays(Days - 1);
        int left = (last - nowUtc.Date).Days + 1;   //последний день включительно
        return new TrialResult(left > 0, Math.Max(left, 0), last, startUtc);
    }

    /// <summary>Идентификатор этого компьютера по MachineGuid из реестра.</summary>
    public static string? MachineId()
    {
        try
        {
            using RegistryKey view = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? k = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A value of eight characters or fewer is treated as absent.
            return k?.GetValue("MachineGuid") is string g && g.Length > 8 ? MachineIdFrom(g) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Идентификатор компьютера из его MachineGuid.</summary>
    public static string MachineIdFrom(string machineGuid)
        => MediumId.Encode("GarmeLin-machine-1\n" + machineGuid.Trim().ToUpperInvariant());
}
