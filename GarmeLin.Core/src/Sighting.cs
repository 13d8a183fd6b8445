namespace GarmeLin.Core;

/// <summary>Одна проверка одного компьютера на этом рабочем месте (строка detali.jsonl).</summary>
public sealed class Sighting
{
    public DateTime TimeUtc { get; set; }
    public string? Serial { get; set; }
    public string? Model { get; set; }
    /// <summary>Оттиски деталей (<see cref="PartPrints.Take"/>).</summary>
    public Dictionary<string, PartPrint> Parts { get; set; } = new();
    /// <summary>Показатели износа (<see cref="Trends.Take"/>); у старых записей пусто.</summary>
    public Dictionary<string, double> Readings { get; set; } = new();
}

/// <summary>Что сменилось в деталях с предыдущей проверки (тексты <see cref="PartPrints.Compare"/>).</summary>
public sealed record PartChanges(DateTime TimeUtc, List<string> Changes);
