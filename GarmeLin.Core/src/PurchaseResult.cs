namespace GarmeLin.Core;

/// <summary>Пункт страницы «Покупка»: что нашлось по разделу отчёта.
/// Section and Act are optional and default to null.
/// </summary>
/// <param name="Act">Что может закрыть пункт: например, «elevate» — перезапуск с правами,
/// «loadtest» — запустить проверку под нагрузкой.</param>
public sealed record PurchasePoint(PurchaseLevel Level, string Title, string Text,
    string? Section = null, string? Act = null);

/// <summary>Итог страницы «Покупка».</summary>
public sealed class PurchaseResult
{
    /// <summary>
    /// Set once from the worst point level.
    /// </summary>
    public PurchaseLevel Level { get; init; }
    /// <summary>Класс состояния A/B/C; не присвоен — null («Техника по классу» — только при пройденной оценке).</summary>
    public char? Class { get; set; }
    public string Verdict { get; init; } = "";
    /// <summary>
    /// Filled in place; Build joins ClassWhy with spaces into one paragraph.
    /// </summary>
    public List<PurchasePoint> Points { get; } = [];
    /// <summary>Почему программа дала такой класс (или не дала) — показывается под заключением.</summary>
    public List<string> ClassWhy { get; } = [];
}
