using System.Globalization;

namespace GarmeLin.Core;

/// <summary>Результат расчёта доступа.</summary>
public sealed record GateResult(GateState State, int DaysLeft, string? ValidUntil, string? MinVersion);

/// <summary>
/// Решение о доступе. Логика отделена от времени и файлов: время и состояние передают извне,
/// так всё проверяется тестами, а флаг <see cref="Enforced"/> переключает поведение
/// без правок команд.
/// </summary>
public static class LicenseGate
{
    /// <summary>Предупреждать об окончании доступа за это число дней.</summary>
    public const int WarnDays = 7;

    /// <summary>Принуждение включено.</summary>
    public static readonly bool Enforced = true;

    /// <summary>
    /// Нужен ли выход в сеть: лицензия без права выдачи обязана сверяться с центром.
    /// </summary>
    public static bool MustConnect(LicenseInfo lic) => !lic.CanIssue;

    /// <summary>
    /// Просрочка и чужой носитель замораживают софт; прочие состояния — нет.
    /// </summary>
    public static bool Sleeps(GateState s) => s is GateState.Expired or GateState.WrongMedium;

    /// <summary>
    /// Решение. Порядок важен: отзыв, чужой носитель, окончание, отсутствие продления,
    /// требуемое обновление, просрочка, предупреждение за <see cref="WarnDays"/> дней.
    /// </summary>
    public static GateResult Evaluate(DateTime nowUtc, Renewal? r, string appVersion,
        bool revoked, bool enforce, bool ended = false, bool wrongMedium = false)
    {
        // Revocation is checked first, so a valid renewal never overrides it; the blocking states
        // report 0 days.
        if (revoked) return new(GateState.Revoked, 0, r?.ValidUntil, r?.MinVersion);
        if (wrongMedium) return new(GateState.WrongMedium, 0, r?.ValidUntil, r?.MinVersion);
        if (ended) return new(GateState.Ended, 0, r?.ValidUntil, r?.MinVersion);

        // With no renewal, enforcement decides between Expired and Ok, and the date fields
        // stay null.
        if (r is null)
            return new(enforce ? GateState.Expired : GateState.Ok, 0, null, null);

        // ValidUntil must be exactly yyyy-MM-dd, or ParseExact throws.
        var until = DateTime.ParseExact(r.ValidUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Only the UTC calendar date counts, so the time of day never shifts the day count.
        var dayNow = nowUtc.Date;                     // сверяемся по UTC
        // If the renewal runs until today, this gives 0; if it ran until yesterday, it gives -1.
        var days = (int)Math.Floor((until.Date - dayNow).TotalDays);

        // Обновление важнее просрочки: «обновись» и «продли» не спорят, обновление первично.
        if (enforce && Updates.IsNewer(appVersion, r.MinVersion))
            return new(GateState.NeedsUpdate, days, r.ValidUntil, r.MinVersion);

        // Only negative days expire, so the last day itself is still usable.
        if (days < 0) return new(enforce ? GateState.Expired : GateState.Ok, days, r.ValidUntil, r.MinVersion);
        // A count from 0 to 7 inclusive warns: 7 days left gives Warning and 8 gives Ok;
        // without enforcement it is always Ok.
        return new(enforce && days <= WarnDays ? GateState.Warning : GateState.Ok,
                   days, r.ValidUntil, r.MinVersion);
    }

    /// <summary>
    /// Продление по цепочке v2, выданное ключом в момент его отзыва или позже, не действует.
    /// <see cref="LicenseLocal.RevokedKeys"/> — ключ → время отзыва.
    /// </summary>
    public static bool ByRevokedKey(Delegation? d, string issued, IReadOnlyDictionary<string, string> revoked) =>
        d is { Version: >= 2 } && revoked is not null
        && revoked.TryGetValue(d.KeyId, out var at) && string.CompareOrdinal(issued, at) >= 0;

    /// <summary>
    /// Носитель, к которому лицензия не привязана. У старых лицензий пустое
    /// поле — их пропускаем, чтобы выпущенное раньше не отключилось задним числом.
    /// </summary>
    public static bool WrongMedium(LicenseInfo lic, MediumId here) =>
        lic.Medium.Length > 0 && (here == null || !lic.Media.Contains(here.Id));

    /// <summary>
    /// Срок лицензии вышел: сегодняшняя дата (UTC) позже <c>Expires</c>. Пустое поле — без срока.
    /// </summary>
    public static bool PastExpiry(LicenseInfo lic, DateTime nowUtc) =>
        lic.Expires.Length > 0 &&
        string.CompareOrdinal(nowUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), lic.Expires) > 0;

    /// <summary>
    /// Якорь времени — самое позднее из <c>now</c> и последнего виденного времени:
    /// перевод часов назад не снимает просрочку.
    /// </summary>
    public static DateTime Clock(DateTime nowUtc, DateTime? lastSeenUtc)
        => lastSeenUtc is { } seen && seen > nowUtc ? seen : nowUtc;

    /// <summary>
    /// Новый якорь после связи: время выдачи подписанного продления, а без него —
    /// то же, что <see cref="Clock"/>.
    /// </summary>
    public static DateTime AfterCheckin(DateTime nowUtc, DateTime? lastSeenUtc, Renewal? signed)
        => signed is not null && DateTime.TryParse(signed.Issued, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal, out var issued)
           ? issued : Clock(nowUtc, lastSeenUtc);

    /// <summary>
    /// Последнее виденное время опережает текущие часы больше чем на сутки.
    /// </summary>
    public static bool ClockAhead(DateTime nowUtc, DateTime? lastSeenUtc)
        => lastSeenUtc is { } seen && seen > nowUtc.AddDays(1);
}
