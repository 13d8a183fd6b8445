/*
 * Turns a finished diagnostic report and the raw snapshot into a pre-purchase verdict made of
 * points at the levels Stop, Caution, Unknown or Fine. Points come, in a fixed order, from
 * organization binding, license, theft protection, disk encryption, BIOS password, activation,
 * battery, disks, Windows failures, other hardware sections, replaced parts, cooling and manual
 * inspection. The overall level is the most severe one present. A condition class A to C is then
 * derived from that level, the points, battery capacity and the master's looks grade. Report items
 * are found by section id and localized title, so every lookup assumes the report was built with
 * the same localized strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarmeLin.Core;

/// <summary>Внешний вид — его оценивает мастер глазами; может быть не указан.</summary>
public enum Looks
{
    /// <summary>
    /// With this value, AssignClass only asks for the looks grade and assigns no class.
    /// </summary>
    NotEvaluated,
    Good,         // A — как новый
    LightWear,    // B — лёгкие следы использования
    VisibleWear   // C — заметные следы
}

/// <summary>«Подготовка к покупке»: препятствия и класс техники по требованиям площадок восстановленного оборудования.</summary>
public static class Purchase
{
    /// <summary>
    /// Fraction of design capacity. BatteryOk compares the rounded remaining percent with 80: wear
    /// 0.196 leaves 80.4, which rounds to 80 and passes, while wear 0.21 leaves 79 and fails.
    /// </summary>
    public const double BatteryMinHealth = 0.8;

    public static string ClassSource => L.T(
        "Требование площадок восстановленной техники к батарее — не меньше 80 % ёмкости новой (например, Back Market; проверено 05.10.2026). " +
        "Правила площадок меняются — сверяйтесь с правилами своей площадки.");

    /// <summary>Ёмкость в 80 % — из ClassSource; округление — как ёмкость в панели.</summary>
    public static bool BatteryOk(double wear)
        => Math.Round((1.0 - wear) * 100.0) >= 80.0;

    /// <summary>
    /// Uses the snapshot only to see whether organization data and a load test exist; every other
    /// check reads graded report items.
    /// </summary>
    public static PurchaseResult Evaluate(Report report, RawSnapshot s, Looks looks)
    {
        var points = new List<PurchasePoint>();

        // --- Привязка к организации: Autopilot / Entra / домен / MDM.
        var orgItems = new[] { L.T("Домен организации"), L.T("Microsoft Entra ID (Azure AD)"),
                               L.T("Управление устройством (MDM)"), L.T("Профиль Autopilot") }
            .Select(t => Org(report, t)).Where(i => i != null).Select(i => i!).ToList();
        // Any of the four binding items graded Warning gives Stop. Otherwise the code separates
        // three cases: no organization data in the snapshot, data read with an error, or data with
        // an item missing or not measured, and each of these gives Unknown. Fine needs all four
        // items measured with no warning.
        var bindings = orgItems.Where(i => i.Grade == Grade.Warning).ToList();
        if (bindings.Count > 0)
            points.Add(new PurchasePoint(PurchaseLevel.Stop, L.T("Компьютер привязан к организации"),
                string.Join("; ", bindings.Select(i => i.Title + " — " + i.Value)) + ". " +
                L.T("После сброса Windows он может снова попасть под управление фирмы. Брать — только после того, как организация снимет его с учёта (письменно)."),
                "security", null));
        else if (s.Org == null)
            points.Add(new PurchasePoint(PurchaseLevel.Unknown, L.T("Привязка к организации не проверена"),
                L.T("Проверка появилась в новой версии программы — нажмите «Проверить заново»."),
                "security", null));
        else if (s.Org.Error != null || orgItems.Count < 4 || orgItems.Any(i => i.Confidence != Confidence.Measured))
            points.Add(new PurchasePoint(PurchaseLevel.Unknown, L.T("Привязка к организации прочитана не полностью"),
                L.T("Windows отдала не все сведения о привязке. Перезапустите программу с правами администратора и проверьте заново."),
                "security", null));
        else
            points.Add(new PurchasePoint(PurchaseLevel.Fine, L.T("Привязки к организации нет"),
                L.T("Домен, Entra ID, управление устройством и Autopilot не найдены."), "security", null));

        // --- Лицензия: корпоративная — после сброса техника останется без ключа
        var license = Org(report, L.T("Корпоративная лицензия Windows"));
        // Only a Warning grade adds a point here; a missing item or any other grade adds nothing.
        if (license != null && license.Grade == Grade.Warning)
            points.Add(new PurchasePoint(PurchaseLevel.Caution, L.T("Корпоративная лицензия Windows"),
                license.Value + ". " + L.T("Для продажи нужна своя лицензия: ключ из BIOS (если есть) или новая — учтите в цене."),
                "security", null));

        // --- Computrace/Absolute: могут остаться следы слежения
        var computrace = Org(report, L.T("Защита от кражи (Computrace / Absolute)"));
        if (computrace != null && computrace.Grade == Grade.Warning)
            points.Add(new PurchasePoint(PurchaseLevel.Caution, L.T("Следы службы защиты от кражи"),
                L.T("Служба Computrace / Absolute была включена. Спросите у продавца документы о покупке и проверьте пункт Computrace / Absolute в BIOS: если компьютер числится за кем-то, его могут заблокировать."),
                "security", null));

        // --- BitLocker: без ключа восстановления данные после сброса недоступны навсегда
        var bitLocker = report.Sections.FirstOrDefault(section => section.Id == "security")
            ?.Items.Where(i => i.Title.StartsWith(L.T("Шифрование диска "))).ToList() ?? new List<Item>();
        // Encryption items are matched by title prefix. A Warning on any one of them outranks
        // unreadable items, and the Unknown point carries the "elevate" action.
        if (bitLocker.Any(i => i.Grade == Grade.Warning))
            points.Add(new PurchasePoint(PurchaseLevel.Caution, L.T("Диск зашифрован (BitLocker)"),
                L.T("Перед покупкой попросите продавца отключить шифрование или сбросить Windows при вас: без ключа восстановления данные на диске недоступны."),
                "security", null));
        else if (bitLocker.Any(i => i.Confidence is Confidence.NeedsAdmin or Confidence.NotReported))
            points.Add(new PurchasePoint(PurchaseLevel.Unknown, L.T("Шифрование дисков не проверено"),
                L.T("Без прав администратора Windows не всегда сообщает, зашифрован ли диск. Перезапустите программу с правами."),
                "security", "elevate"));

        // --- Пароль на BIOS: после сброса без ключа продавца Windows не установишь
        var bios = report.Sections.FirstOrDefault(section => section.Id == "security")
            ?.Items.FirstOrDefault(i => i.Title == L.T("Пароль на BIOS"));
        if (bios != null && bios.Grade == Grade.Warning)
            points.Add(new PurchasePoint(PurchaseLevel.Caution, L.T("Пароль на BIOS"),
                bios.Value + ". " + L.T("Проверьте руками, войдя в BIOS: если пароль действительно стоит, брать — только если продавец снимет его при вас (без пароля настройки BIOS не изменить и не сбросить)."),
                "security", null));

        // --- Активация: не активированная Windows — дополнительные траты на покупателя
        var activation = report.Sections.FirstOrDefault(section => section.Id == "security")
            ?.Items.FirstOrDefault(i => i.Title == L.T("Активация Windows"));
        if (activation != null && activation.Grade == Grade.Warning)
            points.Add(new PurchasePoint(PurchaseLevel.Caution, L.T("Windows не активирована"),
                activation.Value + ". " + L.T("Нужна лицензия — учтите в цене."), "security", null));

        // --- Батарея: ниже 80 % — по требованию площадок её нельзя продавать без замены
        if (report.BatteryWear is { } wear)
        {
            // Example: wear 0.25 shows "75 %" of new capacity and, because BatteryOk fails, adds a
            // Caution.
            var capacity = Text.Num((1.0 - wear) * 100, "0") + " %";
            if (!BatteryOk(wear))
                points.Add(new PurchasePoint(PurchaseLevel.Caution, L.T("Батарея изношена"),
                    L.F("Осталось {0} ёмкости новой. Ниже 80 % — батарею придётся заменить для продажи через площадки; учтите в цене.", capacity),
                    "battery", null));
            else
                points.Add(new PurchasePoint(PurchaseLevel.Fine, L.T("Батарея"),
                    L.F("Осталось {0} ёмкости новой.", capacity), "battery", null));
        }
        else if (report.IsLaptop)
            points.Add(new PurchasePoint(PurchaseLevel.Unknown, L.T("Износ батареи не измерен"),
                L.T("Windows не сообщила ёмкость батареи или источники ёмкости противоречат друг другу (см. раздел «Батарея»). Проверьте батарею отдельно (наклейка, зарядка, время работы)."),
                "battery", null));

        // --- Диски: диск, который сам сообщает о неисправности, брать нельзя — данные под угрозой.
        var disks = report.Sections.FirstOrDefault(s => s.Id == "disks");
        if (disks != null)
        {
            // Groups whose title ends with the external suffix are excluded, so only internal
            // drives count. Conditions holds their wear and error items.
            var conditions = disks.Groups.Where(g => !g.Title.EndsWith(L.T(" — внешний")))
                .SelectMany(g => g.Items).Where(i => i.Title == L.T("Износ и ошибки") || i.Title == L.T("Износ")).ToList();
            // Checks run from the worst outcome down: section Bad gives Stop, Warning gives
            // Caution, any internal item needing admin gives Unknown, missing or unmeasured wear
            // readings give Unknown, and only then Fine.
            if (disks.Grade == Grade.Bad)
                points.Add(new PurchasePoint(PurchaseLevel.Stop, L.T("Диск неисправен"),
                    L.T("Диск сообщает о неисправности: данные под угрозой, диск нужно менять."), "disks", null));
            else if (disks.Grade == Grade.Warning)
                points.Add(new PurchasePoint(PurchaseLevel.Caution, L.T("Диск с замечаниями"),
                    L.T("У диска есть признаки износа или ошибок — откройте раздел и учтите в цене."), "disks", null));
            else if (disks.Items.Concat(disks.Groups.Where(g => !g.Title.EndsWith(L.T(" — внешний"))).SelectMany(g => g.Items)).Any(i => i.Confidence == Confidence.NeedsAdmin))
                points.Add(new PurchasePoint(PurchaseLevel.Unknown, L.T("Здоровье диска не прочитано"),
                    L.T("Без прав администратора Windows не отдаёт состояние диска — перезапустите программу с правами."), "disks", null));
            else if (conditions.Count == 0 || conditions.Any(i => i.Confidence != Confidence.Measured))
                points.Add(new PurchasePoint(PurchaseLevel.Unknown, L.T("Здоровье диска не сообщается"),
                    L.T("Диск не отдаёт износ и ошибки (так бывает у старых дисков и с контроллерами RAID / Intel RST). Проверьте диск отдельной программой производителя."), "disks", null));
            else
                points.Add(new PurchasePoint(PurchaseLevel.Fine, L.T("Диски"), L.T("Признаков неисправности нет."), "disks", null));
        }

        // --- Сбои Windows
        var eventsSection = report.Sections.FirstOrDefault(s => s.Id == "events");
        // Only a Bad events section adds a point; warnings in that section are ignored here.
        if (eventsSection != null && eventsSection.Grade == Grade.Bad)
            points.Add(new PurchasePoint(PurchaseLevel.Caution, L.T("Сбои Windows"),
                eventsSection.Summary + ". " + L.T("Причины — в разделе «Сбои Windows»; проверьте до покупки."),
                "events", null));

        // --- Остальные разделы оборудования, где плохо = оговорки
        foreach (var id in new[] { "gpu", "devices", "display", "network", "memory", "cpu", "battery" })
        {
            var sec = report.Sections.FirstOrDefault(s => s.Id == id);
            if (sec == null || sec.Grade != Grade.Bad) continue;
            // When wear is known, the battery point above already covers a Bad battery section, so
            // it is not added twice.
            if (id == "battery" && report.BatteryWear is not null) continue;     // батарея изношена — уже в пункте «Батарея» выше
            points.Add(new PurchasePoint(PurchaseLevel.Caution, L.F("Неисправно: {0}", sec.Title),
                (sec.Summary.Length > 0 ? sec.Summary + ". " : "") + L.T("Подробности — в разделе; проверьте до покупки и учтите в цене."), id, null));
        }

        // --- Следы замены деталей: не обязательно дефект, но спросите продавца
        var swap = report.Sections.FirstOrDefault(s => s.Id == "system")?.Groups.FirstOrDefault(g => g.Title == L.T("Следы замены деталей"));
        // Any replacement trace graded Bad or Warning adds one Caution, however many traces there
        // are.
        if (swap != null && swap.Items.Any(i => i.Grade is Grade.Bad or Grade.Warning))
            points.Add(new PurchasePoint(PurchaseLevel.Caution, L.T("Есть следы замены деталей"),
                L.T("Детали могли менять: это не обязательно плохо, но спросите продавца, что и почему меняли."), "system", null));

        // --- Проверка под нагрузкой: без неё перегрев и сброс частоты процессора не видны.
        if (s.LoadTest == null)
            points.Add(new PurchasePoint(PurchaseLevel.Unknown, L.T("Охлаждение не проверено"),
                L.T("Запустите «Проверку под нагрузкой» (1 минута): перегрев и сброс частоты видны только под нагрузкой."),
                "cooling", "loadtest"));
        else
        {
            // With a load test done, Warning or Bad cooling becomes a Caution only when
            // overheating is suspected, and otherwise an Unknown. A missing cooling section counts
            // as Fine.
            var cooling = Sec(report, "cooling");
            if (cooling is not null && cooling.Grade is Grade.Warning or Grade.Bad)
                points.Add(report.HeatSuspected
                    ? new PurchasePoint(PurchaseLevel.Caution, L.T("Охлаждение с замечаниями"),
                        cooling.Summary + ". " + L.T("Обычно лечится чисткой и заменой термопасты — учтите в цене."),
                        "cooling", null)
                    // Без подозрения на перегрев замечания — повод повторить проверку, а не чистить охлаждение.
                    : new PurchasePoint(PurchaseLevel.Unknown, L.T("Охлаждение проверено не полностью"),
                        cooling.Summary + ". " + L.T("Признаков перегрева нет, но проверка прошла не в полную силу — повторите её от сети, прежде чем учитывать в цене."),
                        "cooling", null));
            else
                points.Add(new PurchasePoint(PurchaseLevel.Fine, L.T("Охлаждение"),
                    L.T("Под нагрузкой справляется."), "cooling", null));
        }

        // --- Ручной осмотр: неисправное — оговорка, неотмеченное — Unknown
        var manual = report.Sections.FirstOrDefault(s => s.Id == "manual");
        if (manual != null)
        {
            // One manual section can add both a Caution for items graded Bad and an Unknown for
            // items left ungraded.
            var bad = manual.Items.Where(i => i.Grade == Grade.Bad).Select(i => i.Title).ToList();
            var notChecked = manual.Items.Where(i => i.Grade == Grade.None).Select(i => i.Title).ToList();
            if (bad.Count > 0)
                points.Add(new PurchasePoint(PurchaseLevel.Caution, L.T("Неисправно при осмотре"),
                    string.Join(", ", bad), "manual", null));
            if (notChecked.Count > 0)
                points.Add(new PurchasePoint(PurchaseLevel.Unknown, L.T("Не проверено руками"),
                    string.Join(", ", notChecked), "manual", null));
        }

        // The most severe level present wins: Stop over Caution over Unknown. With no points at
        // all the result is Fine.
        var level = points.Any(point => point.Level == PurchaseLevel.Stop) ? PurchaseLevel.Stop
            : points.Any(point => point.Level == PurchaseLevel.Caution) ? PurchaseLevel.Caution
            : points.Any(point => point.Level == PurchaseLevel.Unknown) ? PurchaseLevel.Unknown
            : PurchaseLevel.Fine;

        var result = new PurchaseResult
        {
            Level = level,
            Verdict = level switch
            {
                PurchaseLevel.Stop => L.T("Не брать, пока не решено главное"),
                PurchaseLevel.Caution => L.T("Можно брать с оговорками — учтите их в цене"),
                PurchaseLevel.Unknown => L.T("Явных препятствий нет, но не всё проверено"),
                _ => L.T("Явных препятствий не найдено"),
            },
        };
        // Points are sorted by the numeric value of their level. OrderBy is stable, so points of
        // the same level keep the order in which the areas were checked.
        result.Points.AddRange(points.OrderBy(x => x.Level));

        // Class assignment reads the level and the stored points, so it must run after both are
        // set.
        AssignClass(result, report, looks);
        return result;
    }

    /// <summary>Класс A–C по площадкам. Внешний вид оценивает мастер глазами — без оценки класс не присваивается.</summary>
    private static void AssignClass(PurchaseResult res, Report report, Looks looks)
    {
        // The gates run in this order, and each one returns after adding a single reason: Stop, no
        // looks grade, any Unknown point, then a laptop without a wear reading.
        if (res.Level == PurchaseLevel.Stop)
        {
            res.ClassWhy.Add(L.T("Класс не присваивается: сначала нужно решить препятствие."));
            return;
        }

        if (looks == Looks.NotEvaluated)
        {
            res.ClassWhy.Add(L.T("Укажите внешний вид — его оценивает мастер глазами."));
            return;
        }

        var unresolved = res.Points.Where(point => point.Level == PurchaseLevel.Unknown)
            .Select(point => point.Title).ToList();
        if (unresolved.Count > 0)
        {
            // Example: Unknown points titled "Cooling not checked" and "Not checked by hand" are
            // listed by title, comma-separated.
            res.ClassWhy.Add(L.T("Класс не присваивается, пока не проверено: ") + string.Join(", ", unresolved) + ".");
            return;
        }

        if (report.IsLaptop && report.BatteryWear is null)
        {
            res.ClassWhy.Add(L.T("Класс не присваивается: износ батареи не измерен, а площадки требуют не меньше 80 % ёмкости."));
            return;
        }

        // A missing wear reading on a computer that is not a laptop counts as an acceptable
        // battery.
        var batteryOk = report.BatteryWear is not { } wear || BatteryOk(wear);
        var cleanTech = !res.Points.Any(point => point.Level == PurchaseLevel.Caution);
        if (!batteryOk)
            res.ClassWhy.Add(L.T("Батарея ниже 80 % ёмкости новой — не выше класса C, пока её не заменят."));
        if (!cleanTech)
            res.ClassWhy.Add(L.T("Есть оговорки по технике — не выше класса C."));
        // Any failure forces C regardless of looks; otherwise LightWear gives B and Good gives A.
        // Example: looks Good with 75 % battery left gives a battery Caution, so both the battery
        // reason and the caution reason are added and the class is C.
        res.Class = !batteryOk || !cleanTech || looks == Looks.VisibleWear ? 'C'
            : looks == Looks.LightWear ? 'B' : 'A';
        // The closing reason comes after any battery or caution reasons, so ClassWhy reads from
        // the causes to the summary.
        res.ClassWhy.Add(res.Class switch
        {
            'A' => L.T("Как новый на вид, техника без оговорок, батарея не меньше 80 %."),
            'B' => L.T("Лёгкие следы использования, техника без оговорок, батарея не меньше 80 %."),
            _ when looks == Looks.VisibleWear => L.T("Заметные следы использования."),
            _ => L.T("Класс C из-за оговорок выше."),
        });
    }

    private static Section? Sec(Report r, string id) =>
        r.Sections.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// Returns null when the security section, the binding group or the titled item is missing. All
    /// organization, license and theft-protection checks in Evaluate go through this lookup.
    /// </summary>
    private static Item? Org(Report r, string title) =>
        Sec(r, "security")?.Groups.FirstOrDefault(g => g.Title == L.T("Привязка к организации и защита от кражи"))?.Items
            .FirstOrDefault(i => i.Title == title);
}
