/*
 * Lists the checks a person has to do by hand and filters that list by device kind. Test items
 * have the program show a colour, tone, volume bar or connection while the person judges the
 * result; Inspection items are things to look at or listen for. For passes each item of All
 * through Applies, which drops ids by DeviceKind. Ids are plain strings, so every id named in
 * Applies must match an id in All exactly, or the filter quietly keeps that item.
 */
namespace GarmeLin.Core;

/// <summary>Итог пункта: попробовали и сработало / попробовали и не сработало.</summary>
public sealed class ManualResult
{
    /// <summary>
    /// True means the check was tried and worked, false means it was tried and failed; this class
    /// has no value for a check that was never tried.
    /// </summary>
    public bool Ok { get; set; }
    /// <summary>
    /// The caller sets this; the class neither fills it in nor checks that the value is in UTC.
    /// </summary>
    public DateTime TimeUtc { get; set; }
}

/// <summary>Пункт ручной проверки: ключ, вид, заголовок и подсказка.</summary>
public sealed record ManualCheck(string Id, ManualKind Kind, string Title, string Help);

/// <summary>Проверки, которые программа не может выполнить сама.</summary>
public static class ManualChecks
{
    /// <summary>
    /// The getter builds a fresh list of 16 records on every access (6 Test, 10 Inspection) and
    /// calls L.T for each title and hint every time. Every id is unique, so Find and Applies can
    /// rely on one record per id.
    /// </summary>
    public static IReadOnlyList<ManualCheck> All =>
    [
        new("screen", ManualKind.Test, L.T("Экран: битые пиксели, засветы, полосы"), L.T("Экран по очереди заливается одним цветом: белым, чёрным, красным, зелёным, синим, серым, затем — плавными переходами от чёрного к белому и по всем цветам. На каждом цвете ищите точки другого цвета (битые пиксели), светлые пятна по краям на чёрном (засветы) и полосы. На переходах ищите ступеньки и полосы вместо плавного цвета: так выглядит бюджетная матрица или неисправность шлейфа.")),
        new("keyboard", ManualKind.Test, L.T("Клавиатура"), L.T("Нажмите по очереди все клавиши: нажатая подсвечивается. Клавиша, которая не подсветилась, не работает. Клавиша Fn сама по себе ничего не передаёт Windows — её проверяют в сочетаниях (яркость, звук).")),
        new("speakers", ManualKind.Test, L.T("Динамики"), L.T("Программа играет тон отдельно в левый и в правый динамик. Если слышно не с той стороны, тихо или с хрипом — динамик или его разъём неисправен.")),
        new("microphone", ManualKind.Test, L.T("Микрофон"), L.T("Скажите что-нибудь: полоска должна двигаться. Звук никуда не записывается и не сохраняется, программа только показывает громкость.")),
        new("usb", ManualKind.Test, L.T("Разъёмы USB"), L.T("Вставьте флешку по очереди в каждый разъём USB. Программа отмечает каждое подключение и скорость, на которой флешка подключилась. Разъём, в котором флешка не появилась, неисправен (или поломан внутри). Флешка USB 3 в разъёме USB 3 должна работать на 5 Гбит/с и выше; если она работает только на USB 2.0 — разъём USB 2.0 (так бывает по устройству компьютера, сверьте с описанием модели) или не работают контакты USB 3. Для проверки скорости нужна флешка USB 3.")),
        new("camera", ManualKind.Test, L.T("Веб-камера"), L.T("Откроется приложение «Камера» Windows. Если картинки нет — проверьте шторку или кнопку отключения камеры (у многих ноутбуков она на клавише Fn) и включена ли камера в BIOS.")),
        new("touchpad", ManualKind.Inspection, L.T("Тачпад"), L.T("Курсор движется плавно по всей площади, левая и правая кнопки нажимаются. Тугой или приподнятый тачпад бывает из-за вздутой батареи под ним.")),
        new("battery_swollen", ManualKind.Inspection, L.T("Вздутие батареи"), L.T("Корпус снизу выпуклый, крышка неплотно закрывается, тачпад приподнят или плохо нажимается — признаки вздутой батареи. Это опасно: такая батарея может загореться.")),
        new("liquid", ManualKind.Inspection, L.T("Следы жидкости"), L.T("Пятна и разводы на клавиатуре, липкие клавиши, белый или зелёный налёт на плате и разъёмах. После залития плата может отказать позже, даже если сейчас всё работает.")),
        new("power_jack", ManualKind.Inspection, L.T("Разъём питания"), L.T("Штекер зарядки сидит плотно, зарядка идёт без покачивания. Если заряжается только под углом — разъём или кабель зарядки неисправен.")),
        new("hinges", ManualKind.Inspection, L.T("Петли экрана"), L.T("Крышка держит положение, не скрипит и не хрустит, корпус у петель не треснул. Сломанная петля со временем ломает корпус и перетирает шлейф экрана.")),
        new("case", ManualKind.Inspection, L.T("Корпус"), L.T("Трещины, сколы, отломанные крепления, недостающие винты и резиновые ножки.")),
        new("panel_physical", ManualKind.Inspection, L.T("Матрица снаружи"), L.T("Трещины, царапины, пятна от давления клавиатуры на выключенном экране.")),
        new("front_panel", ManualKind.Inspection, L.T("Передняя панель"), L.T("Кнопки включения и перезагрузки срабатывают, разъёмы USB и звука спереди держат штекер, индикаторы горят. Передние разъёмы подключены к плате отдельными кабелями — их часто просто забывают подключить после ремонта.")),
        new("psu", ManualKind.Inspection, L.T("Блок питания"), L.T("Перепишите с наклейки блока производителя, модель и мощность в ваттах: программа узнать их не может. Вентилятор блока крутится ровно, без треска; нет запаха гари, сквозь решётку не видно вздутых конденсаторов.")),
        new("fan_noise", ManualKind.Inspection, L.T("Шум вентилятора"), L.T("Под нагрузкой вентилятор шумит ровно. Треск, скрежет или вой — изношен подшипник или лопасть задевает корпус.")),
    ];

    /// <summary>
    /// A linear, case-sensitive search over a newly built All. It returns null for an unknown id,
    /// and also for null, because no record has a null Id.
    /// </summary>
    public static ManualCheck? Find(string id) => All.FirstOrDefault(c => c.Id == id);

    /// <summary>Какие проверки к такому оборудованию вообще имеют смысл: у настольного ПК — ни тачпада, ни петель, ни батареи, зато корпус, передняя панель и блок питания; у моноблока — без тачпада, петель, батареи и блока питания; у мини-ПК — как у настольного, но с разъёмом питания и без блока питания; у остальных — без передней панели и блока питания.</summary>
    public static IReadOnlyList<ManualCheck> For(DeviceKind k) => All.Where(c => Applies(c.Id, k)).ToList();

    /// <summary>
    /// Keeps an id unless its device kind's pattern names it. Desktop drops 7 of the 16 and keeps
    /// 9; besides touchpad, battery and hinges it also drops camera, panel_physical, power_jack and
    /// microphone. AllInOne drops 4 and keeps 12. MiniPc drops 7 and keeps 9, keeping power_jack
    /// and front_panel. Every other kind drops only front_panel and psu and keeps 14. An id named
    /// in no pattern is kept for every kind.
    /// </summary>
    private static bool Applies(string id, DeviceKind k) => k switch
    {
        DeviceKind.Desktop => id is not ("touchpad" or "battery_swollen" or "hinges" or "camera" or "panel_physical" or "power_jack" or "microphone"),
        DeviceKind.AllInOne => id is not ("touchpad" or "battery_swollen" or "hinges" or "psu"),
        DeviceKind.MiniPc => id is not ("touchpad" or "battery_swollen" or "hinges" or "camera" or "panel_physical" or "microphone" or "psu"),
        _ => id is not ("front_panel" or "psu"),
    };
}
