namespace GarmeLin.Core;

/// <summary>Слова отчёта, общие для окна программы и HTML.</summary>
public static class ReportText
{
    /// <summary>Подпись уровня совета.</summary>
    public static string LevelName(AdviceLevel level) => level switch
    {
        AdviceLevel.Required => L.T("Сделать обязательно"),
        AdviceLevel.Recommended => L.T("Желательно сделать"),
        AdviceLevel.Optional => L.T("Можно улучшить"),
        _ => L.T("Менять не нужно или нельзя"),
    };
}
