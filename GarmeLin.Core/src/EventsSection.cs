/*
 * Builds the "Windows failures" report section from the System log events in the snapshot, and
 * adds advice entries to the shared report. Build returns early with a single "not read" item when
 * no events were captured. Otherwise it fixes a reference time and runs the blue-screen, shutdown,
 * hardware-error and disk passes in that order. Each pass appends items and groups to the section
 * and short phrases to a shared list, which is joined in that same order into the section summary.
 * Blue screens are merged from error-report and Kernel-Power 41 entries and classified through the
 * code table. Ages are measured from the reference time: 90 days counts as recent for blue
 * screens, shutdowns and hardware errors, and 30 days for disk errors.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace GarmeLin.Core;

internal static class EventsSection
{
    /// <summary>Коды синих экранов, на которых задерживаться имеет смысл. Причина — с осторожностью:
    /// по одному коду бывают виновны разные устройства и разная среда.</summary>
    private static Dictionary<uint, (string Name, string Cause, bool Video, bool Hardware)> Codes => new()
    {
        [0x0A] = ("IRQL_NOT_LESS_OR_EQUAL", L.T("чаще всего драйвер, реже неисправная память"), false, false),
        [0x19] = ("BAD_POOL_HEADER", L.T("драйвер или память"), false, false),
        [0x1A] = ("MEMORY_MANAGEMENT", L.T("часто неисправная или плохо вставленная оперативная память"), false, true),
        [0x1E] = ("KMODE_EXCEPTION_NOT_HANDLED", L.T("драйвер"), false, false),
        [0x3B] = ("SYSTEM_SERVICE_EXCEPTION", L.T("драйвер или системный файл"), false, false),
        [0x50] = ("PAGE_FAULT_IN_NONPAGED_AREA", L.T("драйвер, память или диск"), false, false),
        [0x7A] = ("KERNEL_DATA_INPAGE_ERROR", L.T("сбой чтения с диска: диск, его разъём или шлейф"), false, true),
        [0x7E] = ("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", L.T("драйвер"), false, false),
        [0x7F] = ("UNEXPECTED_KERNEL_MODE_TRAP", L.T("драйвер, память или перегрев"), false, false),
        [0x9C] = ("MACHINE_CHECK_EXCEPTION", L.T("аппаратная ошибка процессора, питания или перегрев"), false, true),
        [0x9F] = ("DRIVER_POWER_STATE_FAILURE", L.T("драйвер при переходе в сон или выходе из него"), false, false),
        [0xC2] = ("BAD_POOL_CALLER", L.T("драйвер"), false, false),
        [0xD1] = ("DRIVER_IRQL_NOT_LESS_OR_EQUAL", L.T("драйвер (часто сетевой или видео)"), false, false),
        [0xEF] = ("CRITICAL_PROCESS_DIED", L.T("повреждение Windows или сбой диска"), false, false),
        [0xF4] = ("CRITICAL_OBJECT_TERMINATION", L.T("часто сбой диска или его подключения"), false, true),
        [0x101] = ("CLOCK_WATCHDOG_TIMEOUT", L.T("процессор завис: перегрев, питание, разгон или неисправность"), false, true),
        [0x10E] = ("VIDEO_MEMORY_MANAGEMENT_INTERNAL", L.T("драйвер видеокарты или сама видеокарта"), true, false),
        [0x113] = ("VIDEO_DXGKRNL_FATAL_ERROR", L.T("драйвер видеокарты"), true, false),
        [0x116] = ("VIDEO_TDR_FAILURE", L.T("видеокарта перестала отвечать: драйвер, перегрев или неисправность"), true, false),
        [0x117] = ("VIDEO_TDR_TIMEOUT_DETECTED", L.T("видеокарта перестала отвечать: драйвер, перегрев или неисправность"), true, false),
        [0x119] = ("VIDEO_SCHEDULER_INTERNAL_ERROR", L.T("драйвер видеокарты или сама видеокарта"), true, false),
        [0x124] = ("WHEA_UNCORRECTABLE_ERROR", L.T("аппаратная ошибка: процессор, память, перегрев, питание"), false, true),
        [0x12B] = ("FAULTY_HARDWARE_CORRUPTED_PAGE", L.T("неисправная оперативная память"), false, true),
        [0x133] = ("DPC_WATCHDOG_VIOLATION", L.T("драйвер (часто диска или видео) или прошивка SSD"), false, false),
        [0x139] = ("KERNEL_SECURITY_CHECK_FAILURE", L.T("драйвер или повреждение памяти"), false, false),
        [0x154] = ("UNEXPECTED_STORE_EXCEPTION", L.T("часто сбой диска"), false, true),
    };

    public static Section Build(Ctx c)
    {
        var s = new Section { Id = "events", Title = L.T("Сбои Windows"), Help = L.T("Что Windows записала о сбоях за последние полгода: синие экраны, внезапные выключения, аппаратные ошибки, ошибки дисков. Это скрытые признаки неисправностей, которые клиент мог не заметить или не упомянуть.") };

        // A null event list means the log could not be read, as opposed to an empty one. The
        // stored error text is appended after a colon when present, and no other pass runs.
        if (c.S.Events is null)
        {
            s.Items.Add(new Item(L.T("Журналы Windows"), L.T("не прочитаны"), Confidence.NotReported,
                L.T("Не удалось прочитать журнал «Система»") + (c.S.EventsError is null ? "" : ": " + c.S.EventsError) + "."));
            s.Summary = L.T("не удалось прочитать");
            return s;
        }

        // An unset snapshot time falls back to the current UTC time, so every age comparison below
        // is measured from when the data was taken, not from when the report is built.
        var now = c.S.TakenAtUtc == default ? DateTime.UtcNow : c.S.TakenAtUtc;
        var ev = c.S.Events;
        // Shared by the four passes below. Each adds at most a few phrases, and the order of the
        // calls decides their order in the summary.
        var bad = new List<string>();

        AddBsod(c, s, ev, now, bad);
        AddShutdowns(c, s, ev, now, bad);
        AddWhea(c, s, ev, now, bad);
        AddDisks(c, s, ev, now, bad);

        // When no pass reported anything serious, the summary falls back to the "no serious
        // failures" text.
        s.Summary = bad.Count > 0 ? string.Join(", ", bad) : L.T("за полгода серьёзных сбоев нет");
        return s;
    }

    /// <summary>
    /// Event times are kept in UTC and converted to local time only when they are shown.
    /// </summary>
    private static string D(DateTime utc) => Text.Date(utc.ToLocalTime());

    /// <summary>
    /// Returns the bug-check code of an event, or null when none can be found. A BugcheckCode field
    /// is read as a decimal number first. If it is absent or not numeric, the first data value
    /// starting with "0x" followed by one to eight hex digits and a word boundary is used. For
    /// example, "0x00000116" yields 0x116. Eight digits at most keeps the parse within uint range,
    /// and a longer hex run fails the boundary and is skipped.
    /// </summary>
    internal static uint? BugCode(EventInfo e)
    {
        if (e.Data.TryGetValue("BugcheckCode", out var v))
            if (uint.TryParse(v, out var x)) return x;
        foreach (var x in e.Data.Values)
        {
            var m = Regex.Match(x, @"^0x([0-9a-fA-F]{1,8})\b");
            if (m.Success) return uint.Parse(m.Groups[1].Value, NumberStyles.HexNumber);
        }
        return null;
    }

    /// <summary>
    /// Codes missing from the table are never treated as video codes.
    /// </summary>
    internal static bool IsVideo(uint code) => Codes.TryGetValue(code, out var k) && k.Video;

    /// <summary>
    /// An event counts as a disk error purely by its provider name. No age filter is applied here,
    /// so the disk pass covers every captured event from these providers.
    /// </summary>
    internal static bool IsDiskEvent(EventInfo e) =>
        e.Provider is "disk" or "Ntfs" or "stornvme" or "storahci";

    /// <summary>Синие экраны без повторов: один падает в WER-1001 и в Kernel-Power 41 одновременно.</summary>
    internal static List<(DateTime Utc, uint? Code, bool FromPowerEvent)> Bsods(List<EventInfo> ev)
    {
        // Error-report entries are kept whenever a code was found, including a code of zero.
        // Kernel-Power 41 entries are kept only with a nonzero code and only if no report lies
        // within 30 minutes of them. For example, a report at 10:00 suppresses a power event at
        // 10:20 but not one at 10:40. Every returned entry therefore has a code, which later code
        // relies on when it reads Code!.Value.
        var reports = ev.Where(e => e.Provider == "Microsoft-Windows-WER-SystemErrorReporting" && e.Id == 1001)
            .Select(e => (e.TimeUtc, Code: BugCode(e), FromPowerEvent: false)).Where(x => x.Code is not null).ToList();
        var fromEvents = ev.Where(e => e.Provider == "Microsoft-Windows-Kernel-Power" && e.Id == 41)
            .Select(e => (e.TimeUtc, Code: BugCode(e), FromPowerEvent: true))
            .Where(x => x.Code is > 0)
            .Where(x => !reports.Any(r => Math.Abs((r.TimeUtc - x.Item1).TotalMinutes) <= 30))
            .ToList();
        // Sorted newest first, so callers that take the first few entries get the most recent
        // ones.
        return reports.Concat(fromEvents).OrderByDescending(x => x.TimeUtc).ToList();
    }

    /// <summary>
    /// The total count spans every captured blue screen, while the grade and both advice checks
    /// look only at the last 90 days.
    /// </summary>
    private static void AddBsod(Ctx c, Section sec, List<EventInfo> ev, DateTime now, List<string> parts)
    {
        var help = L.T("Синий экран — аварийная остановка Windows. Один случай за полгода бывает у любого компьютера; повторяющиеся — признак проблемы. По коду ошибки видно, в какую сторону копать. Причина указана как «часто»: один и тот же код бывает от разных причин.");
        var reports = Bsods(ev);

        if (reports.Count == 0)
        {
            sec.Items.Add(new Item(L.T("Синие экраны за полгода"), L.T("нет"), Confidence.Measured, help, Grade.Good));
            return;
        }

        // For example, with 3 blue screens of which 1 is within 90 days, the value reads "3 — of
        // them in the last 3 months: 1" and the grade is Warning. Two or more recent ones make it
        // Bad, and none recent leaves it ungraded.
        var recent = reports.Count(b => (now - b.Utc).TotalDays <= 90);
        sec.Items.Add(new Item(L.T("Синие экраны за полгода"), reports.Count + (recent == reports.Count ? L.T(" — все за последние 3 месяца") : recent > 0 ? L.F(" — из них за последние 3 месяца: {0}", recent) : ""), Confidence.Measured, help,
            recent >= 2 ? Grade.Bad : recent == 1 ? Grade.Warning : Grade.None));
        parts.Add(L.T("синих экранов: ") + reports.Count);

        var grp = new Group { Title = L.T("Синие экраны") };
        // One row per code, with codes ordered by their latest occurrence. Inside each group the
        // entries keep the newest-first order from Bsods.
        foreach (var bc in reports.GroupBy(b => b.Code!.Value).OrderByDescending(x => x.Max(b => b.Utc)))
        {
            var code = bc.Key;
            var known = Codes.TryGetValue(code, out var k);
            // Shows the five newest dates. With 7 occurrences, five dates are listed followed by
            // "and 2 more".
            var dates = string.Join(", ", bc.Take(5).Select(b => D(b.Utc)));
            if (bc.Count() > 5) dates += L.F(" и ещё {0}", bc.Count() - 5);

            // "X2" pads short codes to two digits, so 0xA prints as 0x0A while 0x116 stays 0x116.
            // Known codes add their name and likely cause. Unknown codes get generic help text and
            // no source line. A code seen twice or more is graded Bad, and a single one Warning.
            grp.Items.Add(new Item("0x" + code.ToString("X2") + (known ? " " + k.Name : ""),
                Text.Plural(bc.Count(), L.T("раз"), L.T("раза"), L.T("раз")) + ": " + dates + (known ? L.T(" — часто: ") + k.Cause : ""), Confidence.Measured,
                (known ? L.T("Частая причина: ") + k.Cause + "." : L.T("Код ошибки из журнала Windows. Его описание есть в справочнике Microsoft «Bug Check Code Reference».")) +
                (bc.Any(b => b.FromPowerEvent) ? " " + L.T("Часть случаев взята из записи о выключении (Kernel-Power 41): отчёт о синем экране Windows сохранить не успела.") : ""),
                bc.Count() >= 2 ? Grade.Bad : Grade.Warning,
                known ? "Microsoft: Bug Check Code Reference (learn.microsoft.com)" : null));
        }
        // The group is added only when there is at least one blue screen, because the empty case
        // returned earlier.
        sec.Groups.Add(grp);

        // Required advice needs at least two recent blue screens with video codes. They may have
        // different codes, for example one 0x116 and one 0x119.
        var videoAll = reports.Where(b => (now - b.Utc).TotalDays <= 90
            && (Codes.TryGetValue(b.Code!.Value, out var k) && k.Video)).ToList();
        if (videoAll.Count >= 2)
        {
            // When more than one physical adapter is found, the advice text names all of them,
            // because the code alone does not show which adapter failed.
            var names = GpuNames(c);
            c.Report.Advice.Add(new Advice(AdviceLevel.Required, L.T("Синие экраны из-за видеокарты — переустановить драйвер"),
                string.Join(", ", videoAll.Select(b => "0x" + b.Code!.Value.ToString("X2") + " " + D(b.Utc))),
                names is { Count: > 1 }
                    ? L.F("Код ошибки не говорит, какая из видеокарт дала сбой ({0}): удалить полностью и поставить свежие драйверы обеих — с сайта производителя компьютера или видеокарт. Если синие экраны повторятся — проверить отдельную видеокарту нагрузкой и её температуру.", string.Join(", ", names))
                    : L.T("Удалить драйвер видеокарты полностью и поставить свежий с сайта производителя видеокарты или компьютера. Если синие экраны повторятся — проверить видеокарту нагрузкой и её температуру."),
                L.T("Повторяющиеся синие экраны с кодами видеоподсистемы за последние 3 месяца."),
                Confidence.Measured, "Microsoft: Bug Check Code Reference (learn.microsoft.com)",
                L.T("Менять видеокарту (или плату) по одним только синим экранам нельзя: сначала драйвер, затем проверка под нагрузкой.")));
        }

        // Unlike the video check, a single recent blue screen with a hardware-flagged code is
        // enough to produce this advice.
        var hw = reports.Where(b => (now - b.Utc).TotalDays <= 90
            && Codes.TryGetValue(b.Code!.Value, out var k) && k.Hardware).ToList();
        if (hw.Count >= 1)
        {
            c.Report.Advice.Add(new Advice(AdviceLevel.Recommended, L.T("Синие экраны с аппаратными кодами — проверить железо"),
                string.Join(", ", hw.Select(b => "0x" + b.Code!.Value.ToString("X2") + " " + D(b.Utc))),
                L.T("Проверить температуры под нагрузкой, диск и оперативную память. Теста памяти в этой программе нет: его делают с загрузочной флешки мастера или «Средством проверки памяти Windows» — оно перезагружает компьютер, только с согласия клиента. Менять детали — только по результатам проверки."),
                L.T("За последние 3 месяца были синие экраны с кодами, которые обычно указывают на железо."),
                Confidence.Measured, "Microsoft: Bug Check Code Reference (learn.microsoft.com)"));
        }
    }

    /// <summary>
    /// Lists adapter names from WMI and skips devices whose PNP id starts with ROOT\, which are
    /// root-enumerated rather than physical devices. Names that clean to null are dropped by
    /// OfType, and a missing WMI result gives an empty list.
    /// </summary>
    private static List<string> GpuNames(Ctx c) =>
        (c.Wmi("Win32_VideoController")?.Rows ?? [])
        .Where(r => !(Text.Get(r, "PNPDeviceID") ?? "").StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase))
        .Select(r => Text.Clean(Text.Get(r, "Name"))).OfType<string>().ToList();

    private static void AddShutdowns(Ctx c, Section sec, List<EventInfo> ev, DateTime now, List<string> parts)
    {
        // Laptop and desktop variants differ only in wording: battery and charger for laptops,
        // mains, outlet and power supply for desktops.
        var lap = c.IsLaptop;
        var help = lap
            ? L.T("Выключения без завершения работы (событие Kernel-Power 41). Программа разделяет их: после синего экрана (учтено выше), удержание кнопки питания (обычно компьютер завис) и внезапное — пропало питание, отключилась батарея, сработала защита от перегрева. Частые внезапные выключения — повод проверить батарею, разъём питания и охлаждение.")
            : L.T("Выключения без завершения работы (событие Kernel-Power 41). Программа разделяет их: после синего экрана (учтено выше), удержание кнопки питания (обычно компьютер завис) и внезапное — пропало напряжение в розетке, отказал блок питания, сработала защита от перегрева. Частые внезапные выключения — повод проверить розетку, блок питания и охлаждение.");
        // Only Kernel-Power 41 entries from the last 90 days are counted. Entries with a bug-check
        // code are counted here again as "after blue screen", regardless of the de-duplication
        // done in Bsods.
        var all = ev.Where(e => e.Provider == "Microsoft-Windows-Kernel-Power" && e.Id == 41 && (now - e.TimeUtc).TotalDays <= 90).ToList();
        // An entry with no code or a zero code is an unexplained shutdown. Among those, a
        // non-empty PowerButtonTimestamp other than "0" marks a held power button, and the rest
        // count as sudden.
        var sudden = all.Where(e => (BugCode(e) ?? 0) == 0).ToList();
        var button = sudden.Count(e => e.Data.TryGetValue("PowerButtonTimestamp", out var t) && t != "0" && t.Length > 0);
        var hard = sudden.Count - button;
        // For example, 5 entries, 2 with a bug-check code and 1 with a button timestamp, read "5
        // (after blue screen — 2, power button — 1, sudden — 2)" and get Warning.
        var desc = all.Count == 0
            ? L.T("нет")
            : L.F("{0} (после синего экрана — {1}, кнопкой питания — {2}, внезапно — {3})", all.Count, all.Count - sudden.Count, button, hard);
        // Only sudden shutdowns drive the grade: 3 or more give Bad and 1–2 give Warning. None at
        // all gives Good. Shutdowns that are all explained by a blue screen or the power button
        // are left ungraded.
        sec.Items.Add(new Item(L.T("Аварийные выключения за 3 месяца"), desc, Confidence.Measured, help,
            hard >= 3 ? Grade.Bad : hard >= 1 ? Grade.Warning : all.Count == 0 ? Grade.Good : Grade.None));
        if (hard > 0) parts.Add(L.T("внезапных выключений: ") + hard);

        // Receives the 90-day Kernel-Power list, so a load-test crash is detected only when its
        // shutdown entry falls inside that window.
        AddLoadCrash(c, sec, ev, all);

        // For desktops, the advice text adds a UPS battery hint when a UPS was detected. Otherwise
        // it adds a hint that links shutdowns to flickering lights.
        if (hard >= 3)
            c.Report.Advice.Add(new Advice(AdviceLevel.Recommended, L.T("Частые внезапные выключения — проверить питание и охлаждение"),
                L.F("{0} за 3 месяца", hard),
                lap
                    ? L.T("Проверить по порядку: износ батареи и её разъём (раздел «Батарея»), разъём питания и родную зарядку, охлаждение под нагрузкой (раздел «Охлаждение»). Спросите клиента, выключался ли ноутбук сам или его выключали, когда он завис.")
                    : L.T("Проверить по порядку: розетку, удлинитель или сетевой фильтр (включите в другую розетку), блок питания и его кабель, охлаждение под нагрузкой (раздел «Охлаждение»). Спросите клиента, выключался ли компьютер сам или его выключали, когда он завис, и не мигает ли в доме свет.") + " " +
                      (c.Ups.Count > 0 ? L.T("Компьютер подключён к ИБП: проверьте его батарею — изношенная батарея ИБП не держит даже короткий провал напряжения.")
                                       : L.T("Если выключения совпадают с миганием света, причина в сети, а не в компьютере.")),
                L.T("Windows записала выключения без завершения работы, без синего экрана и без удержания кнопки питания."),
                Confidence.Measured, null,
                lap ? L.T("По одному этому счёту детали не меняют: так выглядят и выключения от полностью севшей батареи.") : L.T("По одному этому счёту детали не меняют: так же выглядят выключения при пропадании света в доме.")));
    }

    /// <summary>Проверка под нагрузкой, после которой компьютер выключился сам, — прямое доказательство перегрева или слабого питания: Windows этот случай не называет никак.</summary>
    private static void AddLoadCrash(Ctx c, Section sec, List<EventInfo> ev, List<EventInfo> kp)
    {
        // Runs only when the snapshot holds both the load-test start time and its last alive mark.
        if (c.S.LoadAliveUtc is not { } alive || c.S.LoadStartedUtc is not { } started) return;
        // Takes the earliest Kernel-General event 12 after the last alive mark. It must have a
        // Kernel-Power 41 entry within 5 minutes of it, which means the test ended in an unclean
        // shutdown rather than an ordinary restart.
        var boot = ev.Where(e => e.Provider == "Microsoft-Windows-Kernel-General" && e.Id == 12 && e.TimeUtc > alive).MinBy(e => e.TimeUtc);
        if (boot is null || !kp.Any(e => Math.Abs((e.TimeUtc - boot.TimeUtc).TotalMinutes) <= 5)) return;
        // The start time is shown as local date plus HH:mm, formatted with the invariant culture
        // so the time format does not depend on system settings.
        var t = started.ToLocalTime();
        sec.Items.Add(new Item(L.T("Выключение во время проверки под нагрузкой"), Text.Date(t) + " " + t.ToString("HH:mm", CultureInfo.InvariantCulture), Confidence.Measured,
            L.T("Проверка под нагрузкой не дошла до конца, а следующий запуск Windows был после аварийного выключения. Значит, компьютер выключился под полной нагрузкой: обычно это перегрев или питание, которое не держит нагрузку."), Grade.Bad));
        c.Report.Advice.Add(new Advice(AdviceLevel.Recommended, L.T("Компьютер выключился во время проверки под нагрузкой"), Text.Date(t),
            c.IsLaptop ? L.T("Проверьте охлаждение (раздел «Охлаждение»), батарею и родную зарядку. Повторите проверку от сети, следя за температурой: если снова выключится при нормальной температуре — причина в питании.") : L.T("Проверьте охлаждение (раздел «Охлаждение») и блок питания: хватает ли его мощности на процессор и видеокарту, не старый ли он. Повторите проверку, следя за температурой: если снова выключится при нормальной температуре — причина в питании."),
            L.T("Проверка под нагрузкой не завершилась, и Windows записала аварийное выключение при следующем запуске."), Confidence.Measured, null,
            L.T("Если проверку прервали, выдернув шнур или удержав кнопку питания, эта строка тоже появится — спросите, как было.")));
    }

    private static void AddWhea(Ctx c, Section sec, List<EventInfo> ev, DateTime now, List<string> parts)
    {
        var help = L.T("Аппаратные ошибки, которые записывает сам процессор (журнал WHEA): сбои памяти, кэша, шины PCI Express. «Исправленные» — железо справилось само, но это признак начинающейся проблемы. «Неисправимые» приводят к синему экрану.");
        // All WHEA-Logger entries from the last 90 days. Ids 1 and 18 are counted as uncorrectable
        // and all others as corrected. Among the corrected ones, ids 17, 19 and 47 are split out
        // as PCI Express, processor and memory. Because those ids are not in the uncorrectable
        // set, the "other" remainder can never go negative.
        var all = ev.Where(e => e.Provider == "Microsoft-Windows-WHEA-Logger" && (now - e.TimeUtc).TotalDays <= 90).ToList();
        var fatal = all.Count(e => e.Id is 1 or 18);
        var corrected = all.Count - fatal;
        var pci = all.Count(e => e.Id == 17);
        var cpu = all.Count(e => e.Id == 19);
        var mem = all.Count(e => e.Id == 47);
        var other = corrected - pci - cpu - mem;
        // Corrected PCI Express errors alone, fewer than 1000 and with nothing uncorrectable, are
        // left ungraded and kept out of the summary. For example, 40 errors with id 17 give no
        // grade, while 1200 give Warning and a summary phrase.
        var pciOnly = fatal == 0 && corrected > 0 && corrected == pci && pci < 1000;
        sec.Items.Add(new Item(L.T("Аппаратные ошибки за 3 месяца"), all.Count == 0 ? L.T("нет") : L.F("неисправимых — {0}, исправленных — {1}", fatal, corrected), Confidence.Measured, help,
            fatal > 0 ? Grade.Bad : pciOnly ? Grade.None : corrected > 0 ? Grade.Warning : Grade.Good));

        if (corrected > 0)
        {
            var grp = new Group { Title = L.T("Исправленные аппаратные ошибки") };
            if (pci > 0)
                grp.Items.Add(new Item(L.T("Шина PCI Express"), pci.ToString(), Confidence.Measured, L.T("Ошибки передачи по шине, которые железо исправило само. У многих компьютеров они появляются из-за режима экономии питания шины и ничем не грозят. Повод для проверки — если их тысячи или одновременно сбоит устройство (диск, видеокарта, Wi-Fi пропадают)."), pci >= 1000 ? Grade.Warning : Grade.None));
            if (cpu > 0)
                grp.Items.Add(new Item(L.T("Процессор"), cpu.ToString(), Confidence.Measured, L.T("Ошибки ядра, кэша или внутренней шины процессора, которые он исправил сам. Бывают от перегрева, недостаточного питания и разгона; повторяющиеся — признак начинающейся неисправности."), Grade.Warning));
            if (mem > 0)
                grp.Items.Add(new Item(L.T("Оперативная память"), mem.ToString(), Confidence.Measured, L.T("Ошибки памяти, исправленные самим контроллером. Признак ненадёжной планки или плохого контакта в слоте."), Grade.Warning));
            if (other > 0)
                grp.Items.Add(new Item(L.T("Другие"), other.ToString(), Confidence.Measured, L.T("Исправленные аппаратные ошибки другого вида. Подробности — в журнале Windows «Система», источник WHEA-Logger."), Grade.Warning));
            sec.Groups.Add(grp);
        }
        if (all.Count > 0 && !pciOnly) parts.Add(L.T("аппаратных ошибок: ") + all.Count);

        // The date shown is the newest uncorrectable entry. The Max call cannot run on an empty
        // set, because this branch needs fatal > 0.
        if (fatal > 0)
            c.Report.Advice.Add(new Advice(AdviceLevel.Recommended, L.T("Неисправимые аппаратные ошибки — проверить железо"),
                L.F("{0} за 3 месяца, последняя {1}", fatal, D(all.Where(e => e.Id is 1 or 18).Max(e => e.TimeUtc))),
                L.T("Проверить температуры под нагрузкой и оперативную память (тестом с загрузочной флешки мастера — в этой программе его нет); при повторе — искать неисправную деталь по очереди."),
                L.T("Процессор сам записал неисправимые аппаратные ошибки."), Confidence.Measured));
    }

    private static void AddDisks(Ctx c, Section sec, List<EventInfo> ev, DateTime now, List<string> parts)
    {
        var help = L.T("Ошибки дисков из журнала Windows: сбойные блоки, ошибки чтения, сбросы контроллера. Программа показывает, какой именно диск ошибается и когда. Сотни ошибок за одну секунду у внешнего диска обычно значат, что его отключили без «безопасного извлечения» или отошёл кабель. Ошибки внутреннего диска за последний месяц — серьёзный признак: нужна копия данных.");

        var all = ev.Where(IsDiskEvent).ToList();
        if (all.Count == 0)
        {
            sec.Items.Add(new Item(L.T("Ошибки дисков за полгода"), L.T("нет"), Confidence.Measured, help, Grade.Good));
            return;
        }
        // Physical disks from the Storage WMI namespace are used to turn the disk numbers found in
        // events into names and bus types. With no result the list is empty, and every group is
        // then reported by number only.
        var disks = c.S.Get(@"root\Microsoft\Windows\Storage", "MSFT_PhysicalDisk")?.Rows ?? [];
        var grp = new Group { Title = L.T("Ошибки дисков") };
        var worst = Grade.None;
        var internalErrors = 0; var externalErrors = 0; var unknownErrors = 0; var internalDisks = 0;

        // Events are grouped by the disk number parsed from their data. Groups without a number
        // sort last, via 99.
        foreach (var g in all.GroupBy(e => DiskNumber(e)).OrderBy(x => x.Key ?? 99))
        {
            // A number is matched to the disk whose DeviceId equals it. An unmatched number or a
            // missing number leaves d null, and such a disk counts as neither internal nor
            // external.
            var d = g.Key is { } n ? disks.FirstOrDefault(d => Text.Int(Text.Get(d, "DeviceId")) == n) : null;
            var name = d is null ? (g.Key is { } idx ? L.T("диск № ") + idx : L.T("диск не указан")) : Text.Clean(Text.Get(d, "FriendlyName")) ?? L.T("диск ") + g.Key;
            // Bus types 7 and 12 are treated as external. A disk that could not be matched is
            // never external.
            var external = d is not null && Text.Int(Text.Get(d, "BusType")) is 7 or 12;
            var first = g.Min(e => e.TimeUtc);
            var last = g.Max(e => e.TimeUtc);
            var recent = g.Count(e => (now - e.TimeUtc).TotalDays <= 30);
            // Errors spread over less than a minute are shown as a single burst with the last
            // date. Otherwise the first and last dates are shown as a range.
            var when = (last - first).TotalMinutes < 1 ? L.T("все за одну минуту ") + D(last) : L.T("с ") + D(first) + L.T(" по ") + D(last);
            var knownInternal = d is not null && !external;
            // Errors in the last 30 days make a matched internal disk Bad and any other disk
            // Warning. Older errors are ignored only for external disks; internal and unidentified
            // disks still get Warning.
            var grade = recent > 0 ? (knownInternal ? Grade.Bad : Grade.Warning) : (external ? Grade.None : Grade.Warning);
            // This relies on Grade values being ordered so that Warning and Bad compare above
            // None. The worst grade then becomes the grade of the summary row.
            if (grade > worst) worst = grade;
            // Only Warning or Bad groups feed the summary counts, so old errors on external disks
            // stay out of the summary.
            if (grade >= Grade.Warning)
            {
                if (d is null) unknownErrors += g.Count();
                else if (external) externalErrors += g.Count();
                else { internalErrors += g.Count(); internalDisks++; }
            }
            grp.Items.Add(new Item(name + (external ? L.T(" (внешний)") : ""), Text.Plural(g.Count(), L.T("ошибка"), L.T("ошибки"), L.T("ошибок")) + ", " + when + L.T("; за последний месяц — ") + (recent == 0 ? L.T("нет") : recent.ToString()), Confidence.Measured, help, grade));

            // Required advice is added per matched internal disk with errors in the last 30 days,
            // so two such disks produce two entries.
            if (recent > 0 && knownInternal)
                c.Report.Advice.Add(new Advice(AdviceLevel.Required, L.T("Диск сообщает об ошибках — сначала копия данных"),
                    name + ": " + recent + L.T(" ошибок за последний месяц"), L.T("Скопировать данные клиента, затем проверить диск (состояние SMART с правами администратора, раздел «Диски»). Если ошибки подтверждаются — заменить диск."),
                    L.T("Windows записала ошибки этого внутреннего диска за последний месяц."), Confidence.Measured,
                    Warning: L.T("Ошибки бывают и от разъёма или шлейфа диска — перед покупкой нового диска проверьте подключение.")));
        }
        // The total covers every disk error in the log. When there is a single disk group, its
        // title is appended so the summary row names the disk.
        sec.Items.Add(new Item(L.T("Ошибки дисков за полгода"), all.Count + (grp.Items.Count == 1 ? " — " + grp.Items[0].Title : ""), Confidence.Measured, help, worst));
        sec.Groups.Add(grp);
        // The singular or plural wording follows the number of internal disks counted, not the
        // number of errors.
        if (internalErrors > 0) parts.Add((internalDisks > 1 ? L.T("ошибки внутренних дисков: ") : L.T("ошибки внутреннего диска: ")) + internalErrors);
        if (externalErrors > 0) parts.Add(L.T("ошибки внешнего диска: ") + externalErrors);
        if (unknownErrors > 0) parts.Add(L.T("ошибки неопознанного диска: ") + unknownErrors);
    }

    /// <summary>
    /// Returns the number from the first "HarddiskN" found in any data value, ignoring case, or
    /// null when none is found. For example, "\Device\Harddisk1\DR1" gives 1.
    /// </summary>
    internal static int? DiskNumber(EventInfo e)
    {
        foreach (var v in e.Data.Values)
        {
            var m = Regex.Match(v, @"Harddisk(\d+)", RegexOptions.IgnoreCase);
            if (m.Success) return int.Parse(m.Groups[1].Value);
        }
        return null;
    }
}
