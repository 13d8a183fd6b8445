/*
 * Builds the processor section of the hardware report by combining three sources: the WMI
 * Win32_Processor rows, the per-core list held on the context (c.S.Cores), and an optional
 * reference-book entry (c.Cpu). Build reads the first processor row and then calls its helpers in
 * a fixed order: cores, frequency, cache, virtualization, replaceability, then the memory limit.
 * Each helper appends rows to the same Section, so the call order is the order the rows appear.
 * When sources disagree, a warning row is added instead of quietly choosing one value. AddSoldered
 * can also push an Advice entry into the shared c.Report, and Soldered is internal so other
 * sections can ask for the same verdict.
 */
using System.Text.RegularExpressions;

namespace GarmeLin.Core;

/// <summary>Раздел «Процессор»: модель, ядра и потоки (P/E), частоты, виртуализация,
/// возможность замены. Частоты — из справочника: прошивка/WMI у процессоров
/// Intel 12‑го+ поколения отдаёт базовую (P‑ядра) и не сообщает частоту E‑ядер,
/// поэтому паспортные из справочника приоритетнее.</summary>
internal static class CpuSection
{
    /// <summary>
    /// Returns the finished Section. Its Summary is the cleaned model name, or a "not reported"
    /// text when the name is missing. If no processor row can be read, it returns early with a
    /// single Missing item instead.
    /// </summary>
    public static Section Build(Ctx c)
    {
        var sec = new Section
        {
            Id = "cpu",
            Title = L.T("Процессор"),
            Help = L.T("Главная микросхема, которая выполняет все вычисления. Здесь — сколько у неё ядер и потоков, на каких частотах работает и можно ли её заменить."),
        };
        // cpus can be null, and its Rows can be empty; both cases leave p null and lead to the
        // same early return below.
        var cpus = c.Wmi("Win32_Processor");
        var p = cpus?.Rows.FirstOrDefault();
        if (p is null)
        {
            sec.Items.Add(Ctx.Missing(L.T("Процессор"), L.T("Windows не ответила на запрос о процессоре."), cpus));
            sec.Summary = L.T("не удалось прочитать");
            return sec;
        }

        // The cleaned name is reused three times: for the model row, for the summary, and as the
        // advice subject in AddSoldered.
        string? name = CleanName(Text.Get(p, "Name"));
        CpuSpec? spec = c.Cpu; // строка справочника (null — модели нет в справочнике)
        sec.Items.Add(new Item(L.T("Модель"), name ?? L.T("не сообщается"),
            name != null ? Confidence.Measured : Confidence.NotReported,
            L.T("Полное название процессора. По нему в справочнике находятся частоты, поддерживаемая память и то, припаян ли он к плате.")));

        // The null-forgiving operator is sound here because p being non-null means cpus was
        // non-null. More than one row means more than one physical processor, so this row appears
        // only for multi-socket machines.
        if (cpus!.Rows.Count > 1)
            sec.Items.Add(new Item(L.T("Процессоров на плате"), cpus.Rows.Count.ToString(),
                Confidence.Measured, c.IsLaptop ? L.T("Сколько отдельных процессоров установлено. В ноутбуках всегда один; больше — у серверов.")
                    : L.T("Сколько отдельных процессоров установлено. В ноутбуках и обычных настольных компьютерах — один; больше — у серверов.")));
        // The family row needs both Codename and GenSource; lithography is optional and is
        // appended after a " · " separator. The source text has the form "GenSource (GenChecked)".
        if (spec != null)
            if (spec.Codename != null && spec.GenSource != null)
                sec.Items.Add(new Item(L.T("Семейство"),
                    spec.Codename + (spec.Lithography != null ? " · " + spec.Lithography : ""),
                    Confidence.Vendor,
                    L.T("Кодовое имя поколения процессоров у производителя (например, Alder Lake, Phoenix) и техпроцесс — насколько мелко сделаны транзисторы. Одно поколение — одинаковые возможности: поддержка памяти, графика, энергопотребление. По кодовому имени удобно искать сведения и совместимые детали. Техпроцесс сам по себе не делает процессор лучше — у Intel и AMD он считается по-разному."), Grade.None,
                    spec.GenSource + " (" + spec.GenChecked + ")"));

        // AddCores takes every row because it sums counts across sockets, while AddFrequency only
        // reads the first row.
        AddCores(c, sec, cpus, spec);
        AddFrequency(sec, p, spec);

        // WMI gives cache sizes in kilobytes. A comparison on a null long? is false, so a missing
        // value is treated like zero and left out of the row.
        long? l2 = Text.Long(Text.Get(p, "L2CacheSize")); // КБ
        long? l3 = Text.Long(Text.Get(p, "L3CacheSize"));
        // The null entries are filtered out before joining. For example, l2 = 512 and l3 = 0 gives
        // only "2-го уровня 512 КБ".
        if (l2 > 0 || l3 > 0)
            sec.Items.Add(new Item(L.T("Кэш"),
                string.Join(", ", new[]
                {
                    l2 > 0 ? L.T("2-го уровня ") + Kb(l2.Value) : null,
                    l3 > 0 ? L.T("3-го уровня ") + Kb(l3.Value) : null,
                }.Where(x => x != null)),
                Confidence.Measured,
                L.T("Быстрая память внутри процессора. Чем больше, тем реже процессору приходится ждать оперативную память. Изменить нельзя — это часть процессора.")));

        AddVirtualization(c, sec, p);
        AddSoldered(c, sec, name, spec);

        // maxMem is non-null only when spec is non-null, which justifies spec! below. The memory
        // types are listed after a colon only when the list has entries.
        int? maxMem = spec?.MaxMemoryGB;
        if (maxMem != null)
            sec.Items.Add(new Item(L.T("Предел процессора по памяти"),
                L.T("до ") + maxMem + L.T(" ГБ") + (spec!.MemoryTypes.Count > 0 ? ": " + string.Join(", ", spec.MemoryTypes) : ""),
                Confidence.Vendor,
                L.T("Сколько и какой памяти умеет обслуживать сам процессор. Это верхний предел: плата компьютера может поддерживать меньше — смотрите раздел «Память»."),
                Source: Src(spec!)));

        sec.Summary = name ?? L.T("модель не сообщается");
        return sec;
    }

    /// <summary>Чистое имя процессора: убираем ®/™ и хвосты вроде « CPU» (Windows
    /// иногда добавляет к модели слово CPU).</summary>
    private static string? CleanName(string? raw)
    {
        // The steps run in order: drop (R)/(TM) markers, drop a trailing "CPU" or "Processor",
        // drop a "with Radeon…" tail, then collapse runs of spaces. For example, "Model(TM) 5  X
        // CPU" becomes "Model 5 X". A null from Text.Clean returns null right away.
        var n = Text.Clean(raw);
        if (n is null) return null;
        n = Regex.Replace(n, @"\((R|TM|tm|r)\)", "");
        n = Regex.Replace(n, @"\s+(CPU|Processor)\s*$", "", RegexOptions.IgnoreCase);
        n = Regex.Replace(n, @"\s+with\s+Radeon.*$", "", RegexOptions.IgnoreCase);
        return Regex.Replace(n, @"\s{2,}", " ").Trim();
    }

    /// <summary>
    /// Sizes under 1024 KB stay in KB; larger ones become MB with at most one decimal. For example,
    /// 1536 gives "1.5 МБ".
    /// </summary>
    private static string Kb(long kb)
        => kb < 1024 ? kb + L.T(" КБ") : Text.Num(kb / 1024.0, "0.#") + L.T(" МБ");

    /// <summary>Подпись источника частот/лимитов для строки «проверено YYYY‑MM‑DD».</summary>
    private static string Src(CpuSpec s) => s.Source + L.T(" — проверено ") + s.Checked;

    /// <summary>
    /// Per-row sums count a missing value as 0, so a total of 0 means no row reported anything, and
    /// it becomes null (shown as "not reported").
    /// </summary>
    private static void AddCores(Ctx c, Section sec, WmiResult cpus, CpuSpec? spec)
    {
        // WMI-суммы: у многопроцессорных — на все установленные процессоры.
        int? wmiCores = cpus.Rows.Sum(r => Text.Int(Text.Get(r, "NumberOfCores")) ?? 0);
        int? wmiThreads = cpus.Rows.Sum(r => Text.Int(Text.Get(r, "NumberOfLogicalProcessors")) ?? 0);
        if (wmiCores == 0) wmiCores = null;
        if (wmiThreads == 0) wmiThreads = null;

        // Главный источник — функция ядер Windows: у P/E она держит счётчики раздельно.
        // WMI и справочник — вторые мнения и свидетели расхождений прошивки.
        List<CoreInfo>? cores = c.S.Cores;
        // A non-null core list wins even when it is empty, and then gives 0 cores and 0 threads.
        // WMI is used only when the list itself is null.
        int? coreCount = cores != null ? cores.Count : wmiCores;
        int? threadCount = cores != null ? cores.Sum(x => x.Threads) : wmiThreads;

        string coreHelp = L.T("Ядро — отдельный «вычислитель» внутри процессора. Чем больше ядер, тем больше задач процессор делает одновременно.");
        string threadHelp = L.T("Поток — одна задача, которую ядро ведёт в данный момент. Некоторые ядра умеют вести две задачи сразу (технология Hyper-Threading у Intel, SMT у AMD), поэтому потоков бывает больше, чем ядер. Второй поток ядра — не настоящее ядро: он добавляет примерно 20–30\u00a0% скорости, а не вдвое.");
        sec.Items.Add(coreCount is int k
            ? new Item(L.T("Ядер всего"), k.ToString(), Confidence.Measured, coreHelp)
            : new Item(L.T("Ядер всего"), L.T("не сообщается"), Confidence.NotReported, coreHelp));

        // Cores are split by EfficiencyClass. The highest class counts as P and every other class
        // is grouped as E. For example, 6 cores of class 1 with 2 threads and 8 of class 0 with 1
        // thread give "6 — по 2 потока" and "8 — по 1 потоку".
        if (cores != null && cores.Count > 0)
        {
            var classes = cores.Select(x => x.EfficiencyClass).Distinct().ToList();
            if (classes.Count > 1)
            {
                int top = classes.Max();
                var p = cores.Where(x => x.EfficiencyClass == top).ToList();
                var e = cores.Where(x => x.EfficiencyClass != top).ToList();
                sec.Items.Add(new Item(L.T("Мощных ядер (P)"), p.Count + L.T(" — по ") + ThreadsWord(p), Confidence.Measured,
                    L.T("Процессор гибридный: у него два вида ядер. Мощные (P, Performance) — быстрые, для тяжёлой работы и игр. Windows сама отличает их от экономичных.")));
                sec.Items.Add(new Item(L.T("Экономичных ядер (E)"), e.Count + L.T(" — по ") + ThreadsWord(e), Confidence.Measured,
                    L.T("Экономичные ядра (E, Efficient) — медленнее и проще, зато тратят мало энергии: на них идут фоновые задачи. Это настоящие ядра, но слабее мощных. Сравнивать процессоры «по числу ядер» у гибридных нельзя.")));
            }
            else
                sec.Items.Add(new Item(L.T("Вид ядер"), L.T("все ядра одинаковые"), Confidence.Measured,
                    L.T("У процессора нет деления на мощные и экономичные ядра — все ядра равноценные.")));
        }
        else if (c.S.CoresError != null)
            sec.Items.Add(new Item(L.T("Мощные и экономичные ядра"), L.T("не удалось определить"),
                Confidence.NotReported,
                L.T("Windows не ответила, какие ядра мощные, а какие экономичные. Смотрите справочник ниже.")));

        sec.Items.Add(threadCount is int t
            ? new Item(L.T("Потоков"), t.ToString(), Confidence.Measured, threadHelp)
            : new Item(L.T("Потоков"), L.T("не сообщается"), Confidence.NotReported, threadHelp));

        // Расхождения — явное сообщение вместо тихого разноса.
        // Функция ядер — главный источник; WMI и справочник его страхуют.
        var diffs = new List<string>();
        // WMI is cross-checked only against a non-empty core list, because otherwise the displayed
        // counts already came from WMI. For example, WMI reporting 16 threads against a core-list
        // sum of 12 adds one entry.
        if (cores != null && cores.Count > 0)
        {
            if (wmiCores is int wc && wc != cores.Count)
                diffs.Add(L.F("WMI: {0} ядер, функция ядер Windows: {1}", wc, cores.Count));
            if (wmiThreads is int wt && wt != threadCount)
                diffs.Add(L.F("WMI: {0} потоков, функция ядер Windows: {1}", wt, threadCount));
        }
        // The reference check needs both PCores and ECores. For example, a spec of 6+8 against 12
        // cores seen gives "справочник: 14 ядер, в системе: 12".
        if (spec?.PCores is int pc && spec.ECores is int ec && coreCount is int seen && pc + ec != seen)
            diffs.Add(L.F("справочник: {0} ядер, в системе: {1}", pc + ec, seen));
        if (spec?.Threads is int listed && threadCount is int actual && listed != actual)
            diffs.Add(L.F("справочник: {0} потоков, в системе: {1}", listed, actual));
        // All mismatches are joined into one row with a Warning grade, so a single row carries
        // every discrepancy.
        if (diffs.Count > 0)
            sec.Items.Add(new Item(L.T("Расхождение источников"), string.Join("; ", diffs), Confidence.Measured,
                L.T("Разные источники сообщают разное число ядер или потоков. Частые причины: часть ядер или второй поток (Hyper-Threading) выключены в BIOS, ограничение в настройках Windows (msconfig), подделанная маркировка. Проверьте настройки BIOS."),
                Grade.Warning));
    }

    /// <summary>«по 2 потока» / «по 1 потоку»: все ли ядра одного вида имеют
    /// одинаковое число потоков. Число пишется, только когда оно одно.</summary>
    private static string ThreadsWord(List<CoreInfo> cores)
    {
        // If the cores in a group disagree on thread count, the text says "разному числу потоков"
        // instead of giving a number; one value gives the matching grammatical form.
        var ts = cores.Select(x => x.Threads).Distinct().ToList();
        return ts.Count != 1
            ? L.T("разному числу потоков")
            : ts[0] == 1 ? L.T("1 потоку") : ts[0] + L.T(" потока");
    }

    /// <summary>Базовая частота (гарантированная) и максимальная (кратковременная).</summary>
    private static void AddFrequency(Section sec, Dictionary<string, string> p, CpuSpec? spec)
    {
        // Паспортные частоты — из справочника (они есть и у P, и у E). То, что сообщает
        // WMI/прошивка, показываем отдельной строкой.
        if (spec?.PTurboMHz is int pt)
        {
            // Reference frequencies are shown only when PTurboMHz is known. A second set of E
            // values splits the output into P and E rows; otherwise one combined row is added.
            if (spec.ETurboMHz is int et)
            {
                sec.Items.Add(new Item(L.T("Частота мощных ядер"), Range(spec.PBaseMHz, pt), Confidence.Vendor,
                    L.T("Первое число — базовая частота (гарантированная при нормальном охлаждении), второе — максимальная (кратковременно, пока процессор не нагрелся). Чем выше частота, тем быстрее работает ядро."), Source: Src(spec)));
                sec.Items.Add(new Item(L.T("Частота экономичных ядер"), Range(spec.EBaseMHz, et), Confidence.Vendor,
                    L.T("Базовая и максимальная частота экономичных ядер. Они всегда ниже, чем у мощных."), Source: Src(spec)));
            }
            else
                sec.Items.Add(new Item(L.T("Частота"), Range(spec.PBaseMHz, pt), Confidence.Vendor,
                    L.T("Базовая частота (гарантированная) и максимальная (кратковременная)."), Source: Src(spec)));
        }

        // The firmware clock row is independent of the reference book and appears whenever WMI
        // reports a positive value. For example, 2400 becomes "2.4 ГГц".
        int? wmiClock = Text.Int(Text.Get(p, "MaxClockSpeed"));
        if (wmiClock is int clock && clock > 0)
            sec.Items.Add(new Item(L.T("Частота по прошивке"), Text.Num(clock / 1000.0, "0.0#") + L.T(" ГГц"),
                Confidence.Measured,
                L.T("Число, которое прошивка сообщает Windows (это же пишет «Диспетчер задач» как «базовая скорость»). У современных процессоров это НЕ максимальная частота и часто даже не базовая частота из паспорта. Настоящие паспортные частоты — в строках выше (если процессор есть в справочнике).")));
        // The "not in the reference" row depends only on spec being null. A spec that lacks
        // PTurboMHz produces neither this row nor the rows above.
        if (spec == null)
            sec.Items.Add(new Item(L.T("Паспортные частоты"), L.T("процессора нет в справочнике"), Confidence.Manual,
                L.T("Паспортные базовую и максимальную частоты смотрите на сайте производителя процессора (Intel ARK, AMD) по точному названию модели. Программа не подставляет «похожую» модель, чтобы не ошибиться.")));
    }

    /// <summary>
    /// With a base value the text is a range, so 2100 and 4700 give "2.1 – 4.7 ГГц". Without a base
    /// it reads "до 4.7 ГГц".
    /// </summary>
    private static string Range(int? baseMhz, int turboMhz)
        => (baseMhz is int b ? Text.Num(b / 1000.0, "0.0#") + " – " : L.T("до "))
           + Text.Num(turboMhz / 1000.0, "0.0#") + L.T(" ГГц");

    /// <summary>
    /// The hypervisor check comes first because the firmware flag reads false once Windows is
    /// running a hypervisor. Reversing the order would report virtualization as disabled. When the
    /// flag is read and false, the row gets a Warning grade.
    /// </summary>
    private static void AddVirtualization(Ctx c, Section sec, Dictionary<string, string> p)
    {
        string Help = L.T("Виртуализация нужна для виртуальных машин, эмуляторов Android (BlueStacks и подобные), WSL, песочницы Windows. Включается в BIOS.");
        bool? vfe = Text.Bool(Text.Get(p, "VirtualizationFirmwareEnabled"));
        var cs = c.First("Win32_ComputerSystem");
        string? hypervisor = cs != null ? Text.Get(cs, "HypervisorPresent") : null;
        if (Text.Bool(hypervisor) == true)
        {
            sec.Items.Add(new Item(L.T("Виртуализация"), L.T("включена (Windows уже использует её)"),
                Confidence.Measured, Help + L.T(" Когда виртуализацией уже пользуется сама Windows (Hyper-V, защита ядра), прошивка сообщает «выключено» — это не так. Поэтому программа проверяет и то, и другое.")));
        }
        else if (vfe is bool v)
            sec.Items.Add(new Item(L.T("Виртуализация"), v ? L.T("включена в BIOS") : L.T("выключена в BIOS"), Confidence.Measured,
                Help, v ? Grade.None : Grade.Warning));
        else
            sec.Items.Add(new Item(L.T("Виртуализация"), L.T("не сообщается"), Confidence.NotReported, Help));
    }

    /// <summary>Припаян ли процессор к плате и ссылка на источник: строка справочника,
    /// иначе — правило имени (буква мобильной серии в названии — признак корпуса BGA).
    /// null — неизвестно.</summary>
    internal static (bool? Soldered, string? Src) Soldered(Ctx c)
    {
        // This reads the WMI row again itself, so it can be called without Build. It uses
        // Text.Clean rather than CleanName, so the regex sees the raw markers. The explicit
        // Soldered flag from the reference book takes precedence over the name rule. With neither
        // available, it returns (null, null).
        var cpu = c.First("Win32_Processor");
        string? name = Text.Clean(cpu != null ? Text.Get(cpu, "Name") : null);
        CpuSpec? spec = c.Cpu;
        if (spec?.Soldered is bool s) return (s, Src(spec));
        return name != null && MobileBga.IsMatch(name)
            ? (true, L.T("правило: процессоры для ноутбуков с такой буквой в названии выпускаются только в корпусе BGA"))
            : (null, null);
    }

    /// <summary>Возможность замены процессора — только для компактных компьютеров
    /// (ноутбуков). Припаянный процессор получает совет «не менять»; если это
    /// неизвестно — проверить по сервисной инструкции.</summary>
    private static void AddSoldered(Ctx c, Section sec, string? name, CpuSpec? spec)
    {
        // Only compact machines get this row, because on a desktop the package type says nothing
        // about whether the processor can be replaced.
        if (!c.Compact) return; // десктоп: корпус не значит «не заменить»
        string Help = L.T("Можно ли заменить процессор. У современных ноутбуков процессор припаян к плате (корпус BGA): заменить его можно только вместе с платой или на паяльной станции. Поэтому программа никогда не советует «поставить процессор помощнее» на такой ноутбук.");
        (bool? soldered, string? src) = Soldered(c);
        // Only a confirmed true gives the "not replaceable" row plus a NotNeeded advice entry in
        // the shared report. The early return keeps the fallback row from being added as well.
        if (soldered == true)
        {
            sec.Items.Add(new Item(L.T("Замена процессора"), L.T("невозможна — припаян к плате") + (spec?.Package != null ? L.T(" (корпус ") + spec.Package + ")" : ""),
                Confidence.Vendor, Help, Source: src));
            c.Report.Advice.Add(new Advice(AdviceLevel.NotNeeded, L.T("Процессор — замена невозможна"), name ?? L.T("процессор"),
                L.T("Не менять"),
                L.T("Процессор припаян к плате. Если ноутбук тормозит — причина обычно в нехватке памяти, медленном или изношенном диске или перегреве; это проверяется в соседних разделах."), Confidence.Vendor, src));
            return;
        }
        // Both false and null end here, so a reference entry marking the processor as socketed
        // still gets the "check the service manual" row with Manual confidence.
        sec.Items.Add(new Item(L.T("Замена процессора"), L.T("проверить по сервисной инструкции модели"), Confidence.Manual,
            Help + L.T(" Для этого процессора программа не может сказать наверняка: у старых ноутбуков процессор бывает в разъёме. Смотрите сервисную инструкцию модели.")));
    }

    /// <summary>
    /// Three alternatives, ignoring case: Intel Core with a mobile suffix ("i7-1165G7"), Core Ultra
    /// with a letter suffix ("Ultra 7 155H"), and Ryzen mobile ("Ryzen 7 7840HS"). Desktop suffixes
    /// such as K, F, T or X do not match.
    /// </summary>
    static readonly Regex MobileBga = new(
        @"(\b(i[3579]|Ultra [3579])[- ]\d{3,5}(U|H|HQ|HX|HK|HS|P|G[1-7]|Y|V)\b)|(\bUltra [3579] \d{3}(?![KFT])[A-Z]{1,2}\b)|(\bRyzen (AI )?[3579]( PRO)? \d{3,4}(U|H|HS|HX)\b)",
        RegexOptions.IgnoreCase);
}
