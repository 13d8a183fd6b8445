namespace GarmeLin.Core;

/// <summary>Всё, что нужно разделам отчёта: снимок, строящийся отчёт, вид устройства и справочники.
/// Создаёт только Analyzer.</summary>
internal sealed class Ctx
{
    public required RawSnapshot S { get; init; }
    public required Report Report { get; init; }
    /// <summary>Вид устройства и признак того, что признаки разошлись (Device.Of).</summary>
    public (DeviceKind Kind, bool Corrected) KindInfo { get; init; }
    public DeviceKind Kind => KindInfo.Kind;
    public bool IsLaptop => Kind == DeviceKind.Laptop;
    public bool Compact => Device.Compact(Kind);
    /// <summary>
    /// A saved snapshot is judged by its own capture year; the clock is used only when the time is
    /// unset.
    /// </summary>
    public int TakenYear => (S.TakenAtUtc == default ? DateTime.UtcNow : S.TakenAtUtc).Year;
    /// <summary>Строка справочника процессоров; null — модели нет в справочнике.</summary>
    public CpuSpec? Cpu { get; init; }
    public required WifiDatabase Wifi { get; init; }
    public required ModelDatabase Models { get; init; }

    /// <summary>Класс из root\cimv2; другие пространства читают через S.Get.</summary>
    public WmiResult? Wmi(string cls) => S.Get(@"root\cimv2", cls);

    /// <summary>Первая строка класса; null — класса или строк нет.</summary>
    public Dictionary<string, string>? First(string cls) => Wmi(cls)?.Rows.FirstOrDefault();

    /// <summary>Батареи компьютера (Win32_Battery без ИБП).</summary>
    public List<Dictionary<string, string>> Batteries => (Wmi("Win32_Battery")?.Rows ?? []).Where(b => !Device.IsUps(b)).ToList();

    /// <summary>ИБП, подключённые по USB: Windows показывает их как батареи.</summary>
    public List<Dictionary<string, string>> Ups => (Wmi("Win32_Battery")?.Rows ?? []).Where(b => Device.IsUps(b)).ToList();

    /// <summary>
    /// The one item that stands for a class that was not read: "AccessDenied" (skipped without
    /// admin rights) gives NeedsAdmin, anything else, including an absent class or no rows, gives
    /// NotReported.
    /// </summary>
    public static Item Missing(string title, string help, WmiResult? r)
        => r?.Error == "AccessDenied"
            ? new Item(title, L.T("нужны права администратора"), Confidence.NeedsAdmin,
                help + " " + L.T("Без прав администратора Windows не отдаёт эти сведения. Кнопка вверху окна перезапускает программу с правами."))
            : new Item(title, L.T("не удалось прочитать"), Confidence.NotReported,
                help + (r?.Error is { } e ? " " + L.T("Ответ Windows: ") + e : ""));
}
