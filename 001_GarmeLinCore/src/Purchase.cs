namespace GarmeLin.Core;

/// <summary>
/// Section and Act are optional and default to null.
/// </summary>
public sealed record PurchasePoint(PurchaseLevel Level, string Title, string Text,
    string? Section = null, string? Act = null);

public sealed class PurchaseResult
{
    public PurchaseLevel Level { get; init; }
    /// <summary>Класс состояния A/B/C; не присвоен — null.</summary>
    public char? Class { get; set; }
    public string Verdict { get; init; } = "";
    /// <summary>
    /// Filled in place; Build joins ClassWhy with spaces into one paragraph.
    /// </summary>
    public List<PurchasePoint> Points { get; } = [];
    public List<string> ClassWhy { get; } = [];
}
