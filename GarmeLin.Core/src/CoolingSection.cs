/*
 * Builds the "cooling" section of the report from a system snapshot and, if one was run, a load
 * test result. Build adds items that need no test: CPU temperature marked unavailable, the fan of
 * the first parsed nvidia-smi GPU, the hottest ACPI thermal zone, a firmware frequency limit at
 * idle, and the current GPU temperature. Without a load test it returns with a summary saying so.
 * Otherwise AddLoad adds a group of measured details, then picks one verdict in a fixed order:
 * battery power, firmware or GPU throttling, too little data, end frequency below base, then good.
 * Several paths set c.Report.HeatSuspected and append an Advice entry to the shared report.
 */
namespace GarmeLin.Core;

/// <summary>
/// Охлаждение и проверка под нагрузкой: здесь измеряем, снижает ли компьютер
/// частоту под нагрузкой.
/// </summary>
internal static class CoolingSection
{
    /// <summary>Короче этого проверка не даёт право делать вывод о перегреве: процессор за
    /// первые секунды нагрузки не успевает прогреться.</summary>
    public const int MinLoadSec = 20;

    /// <summary>
    /// Returns the filled section. When there is no load test it returns early, and AddLoad sets
    /// the section summary otherwise.
    /// </summary>
    public static Section Build(Ctx c)
    {
        var sec = new Section { Id = "cooling", Title = L.T("Охлаждение"),
            Help = L.T("Справляется ли охлаждение. Главный признак перегрева — процессор или видеокарта сами снижают частоту, чтобы не сгореть (троттлинг). Проверяется кнопкой «Проверка под нагрузкой»: программа нагружает процессор и смотрит, держит ли он частоту.") };

        // Чего не умеем читать — называем прямо, а не выдаём за ошибку.
        sec.Items.Add(new Item(L.T("Температура процессора"), L.T("недоступна без драйвера датчиков"), Confidence.NotReported,
            L.T("Температуру самого процессора Windows отдаёт только через драйвер ядра. Программа его не ставит без вашего разрешения. Вместо неё перегрев определяется по сбросу частоты и по датчику платы — это тоже надёжный признак.")));

        // Only the first GPU from the parsed nvidia-smi output is used. When nothing was parsed, g
        // is null: the fan item falls back to the generic unavailable text and the GPU temperature
        // item is skipped.
        var g = Sensors.ParseNvidiaSmi(c.S.NvidiaSmi).FirstOrDefault();

        // A null fan value, from a missing GPU or a missing field, selects the second, NotReported
        // item in the ternary below.
        var fanV = g?.FanPct;
        sec.Items.Add(fanV is { } fv
            ? new Item(L.T("Вентилятор видеокарты"), fv + " %", Confidence.Measured,
                L.T("Скорость вентилятора видеокарты в процентах от максимума, по данным её драйвера."))
            : new Item(L.T("Обороты вентиляторов"), L.T("недоступны без драйвера датчиков"), Confidence.NotReported,
                L.T("Обороты вентиляторов компьютера хранит контроллер платы, и Windows отдаёт их только через драйвер ядра. Проверьте на слух: при проверке под нагрузкой вентилятор должен заметно раскрутиться. Не раскрутился, а частота упала — вентилятор неисправен или не получает команду.")));

        // Внешний датчик тепла (тепловая зона прошивки).
        var tz = c.Wmi("Win32_PerfFormattedData_Counters_ThermalZoneInformation")?.Rows
                 ?? new List<Dictionary<string, string>>();
        // A null from Text.Long fails the lifted comparison k > 200, so nulls are dropped along
        // with the zero readings, which makes k!.Value safe. For example, 318 K becomes 44.85 °C
        // and is shown as "45".
        var kTemp = tz.Select(z => Text.Long(Text.Get(z, "Temperature")))
            .Where(k => k > 200) // кельвины; зоны без показаний отдают 0
            .Select(k => k!.Value - 273.15);
        // DefaultIfEmpty(NaN) keeps Max from throwing when no zone passed the filter. NaN then
        // means "no reading", and the item below is skipped.
        double internalC = kTemp.DefaultIfEmpty(double.NaN).Max();
        string boardNote = L.T("Датчик прошивки компьютера (тепловая зона ACPI). Это НЕ температура процессора: производитель ставит его где-то на плате, и показывает он обычно меньше. Важен не сам градус, а то, снижает ли прошивка частоту по этому датчику.");
        if (!double.IsNaN(internalC))
            sec.Items.Add(new Item(L.T("Датчик на плате сейчас (не процессор)"), Text.Num(internalC, "0") + " °C", Confidence.Measured,
                boardNote + L.T(" Снято в момент сбора сведений: если компьютер был чем-то занят, значение выше, чем в покое.")));

        // Прошивка ограничивает частоту ещё в покое — охлаждение не справляется уже без
        // нагрузки. Это вывод из снимка состояния, не из проверки.
        var limits = tz.Select(z => Text.Int(Text.Get(z, "PercentPassiveLimit"))).Where(x => x.HasValue);
        // For an empty sequence DefaultIfEmpty yields a single null, and Min over int? returns
        // null, so the "is < 100" test is false. For zones reporting 100 and 75, minLimit is 75
        // and the item reads "up to 75 %".
        int? minLimit = limits.DefaultIfEmpty().Min();
        if (minLimit is < 100)
        {
            sec.Items.Add(new Item(L.T("Снижение частоты в покое"), L.T("прошивка ограничивает до ") + minLimit + " %", Confidence.Measured,
                L.T("Даже без нагрузки прошивка снижает частоту из-за температуры — охлаждение явно не справляется."), Grade.Bad));
            // The flag lives on the shared report, so it stays set for the rest of the run
            // whichever verdict the load test later gives.
            c.Report.HeatSuspected = true;
            c.Report.Advice.Add(new Advice(AdviceLevel.Recommended,
                L.T("Частота снижается уже в покое — проверить охлаждение"),
                L.T("прошивка ограничивает до ") + minLimit + " %",
                L.T("Запустить «Проверку под нагрузкой» от сети, затем осмотреть радиатор и вентилятор: при пыли — чистка и замена термопасты. После — повторить проверку."),
                L.T("Прошивка снижала частоту из-за температуры в момент сбора сведений, без нагрузки."),
                Confidence.Measured, null,
                L.T("Значение снято один раз: если компьютер перед этим был чем-то занят, повторите проверку через несколько минут покоя.")));
        }

        // The two texts differ only in whether they call the temperature range normal "for
        // laptops".
        string gpuHelp = c.IsLaptop
            ? L.T("Температура отдельной видеокарты NVIDIA по данным её драйвера. В покое обычно 35–55 °C, под нагрузкой до 80–87 °C — норма для ноутбуков. Выше — повод чистить охлаждение.")
            : L.T("Температура отдельной видеокарты NVIDIA по данным её драйвера. В покое обычно 35–55 °C, под нагрузкой до 80–87 °C — норма. Выше — повод чистить охлаждение.");
        // Both the value and the grade come from the same snapshot reading. 70 °C or more is
        // graded Warning, and anything lower gets no grade.
        if (g?.TempC is { } gHot)
        {
            // When Text.Clean returns null, the value is only the temperature, with no " — name"
            // suffix.
            string? gName = Text.Clean(g.Name);
            sec.Items.Add(new Item(L.T("Видеокарта сейчас"), gHot + " °C" + (gName != null ? " — " + gName : ""), Confidence.Measured,
                gpuHelp + L.T(" Снято в момент сбора сведений."),
                gHot >= 70 ? Grade.Warning : Grade.None));
        }

        var load = c.S.LoadTest;
        // With no load test, the section ends with a Manual item pointing to the button. AddLoad
        // is not called, and no verdict or advice from the test is produced.
        if (load is null)
        {
            sec.Items.Add(new Item(L.T("Проверка под нагрузкой"), L.T("не запускалась — кнопка «Проверка под нагрузкой» вверху окна"), Confidence.Manual,
                c.IsLaptop ? L.T("Нажмите «Проверка под нагрузкой» вверху окна. Перед проверкой подключите зарядку и закройте программы. Ноутбук будет шуметь и греться — это нормально, проверка сама остановится при опасной температуре.")
                           : L.T("Нажмите «Проверка под нагрузкой» вверху окна. Перед проверкой закройте программы. Компьютер будет шуметь и греться — это нормально, проверка сама остановится при опасной температуре.")));
            sec.Summary = L.T("проверка под нагрузкой не запускалась");
            return sec;
        }
        AddLoad(c, sec, load);
        return sec;
    }

    /// <summary>
    /// Converts MHz to GHz with the "0.00" pattern. For example, 2450 MHz becomes 2.45 plus the
    /// unit.
    /// </summary>
    private static string Ghz(double mhz) => Text.Num(mhz / 1000.0, "0.00") + L.T(" ГГц");

    private static void AddLoad(Ctx c, Section sec, LoadTestResult lt)
    {
        // Samples with negative T are excluded here, and every average and maximum below is taken
        // from this filtered list.
        var good = lt.Samples.Where(s => s.T >= 0).ToList();

        var det = new Group { Title = L.T("Проверка под нагрузкой") };
        sec.Groups.Add(det);

        // The rounded value is used both for display and for the MinLoadSec check in the verdict.
        // A 19.6 s test rounds to 20 and counts as long enough.
        int secs = (int)Math.Round(lt.LoadSeconds);
        det.Items.Add(new Item(L.T("Длительность"),
            Text.Plural(secs, L.T("секунда"), L.T("секунды"), L.T("секунд")) + (lt.Stopped ? " — " + (lt.StopReason ?? L.T("остановлена")) : ""),
            Confidence.Measured,
            L.T("Сколько длилась нагрузка. Для вывода об охлаждении нужно не меньше ") + MinLoadSec +
                L.T(" секунд: за первые секунды компьютер ещё не успевает прогреться."),
            lt.ProtectionStop ? Grade.Warning : Grade.None));

        // This item only informs. The verdict below does not depend on NoSensor.
        if (lt.NoSensor)
            det.Items.Add(new Item(L.T("Защита по температуре"), L.F("не работала — датчика нет, нагрузка не дольше {0} мин", 2), Confidence.Measured,
                L.T("Windows не отдала ни одного показания температуры процессора или платы (так бывает у настольных компьютеров и без прав администратора). Остановить проверку при перегреве программе было нечем, поэтому она ограничена по времени. Сам процессор от перегрева защищён: он снижает частоту. Если во время проверки сильно шумели вентиляторы, был запах или компьютер выключился — осмотрите охлаждение.")));

        // A protection stop marks heat as suspected and adds advice, but the verdict still comes
        // from the throttling and frequency checks below, so it can still end as Good.
        if (lt.ProtectionStop)
        {
            c.Report.HeatSuspected = true;
        }
        if (lt.ProtectionStop)
        {
            c.Report.Advice.Add(new Advice(AdviceLevel.Recommended,
                L.T("Очень высокая температура — проверить охлаждение"),
                lt.StopReason ?? L.T("остановлена"),
                L.T("Осмотреть радиатор и вентилятор, при пыли — чистка и замена термопасты. После — повторить проверку."),
                L.T("Проверка остановлена защитой программы: температура дошла до ") + Text.Num(LoadTester.StopZoneC, "0") + L.T(" °C по датчику платы (или ") + LoadTester.StopGpuC + L.T(" °C у видеокарты)."),
                Confidence.Measured, null,
                L.T("Остановка защитой сама по себе не доказывает неисправность: смотрите итог — снижала ли прошивка частоту.")));
        }

        // A null GpuLoaded is displayed as "no, CPU only".
        det.Items.Add(new Item(L.T("Нагружалась видеокарта"), lt.GpuLoaded ?? L.T("нет — только процессор"), Confidence.Measured,
            L.T("Нагружала ли программа вместе с процессором и видеокарту. В игровых ноутбуках у них общее охлаждение — совместная нагрузка ближе к игре.")));

        // onBatt is true only when OnAc is explicitly false. Unknown power (null) is shown as "not
        // reported" but does not block the verdict.
        bool onBatt = lt.OnAc == false;
        det.Items.Add(new Item(L.T("Питание во время проверки"), lt.OnAc is true ? L.T("от сети") : lt.OnAc is false ? L.T("от батареи") : L.T("не сообщается"),
            lt.OnAc is null ? Confidence.NotReported : Confidence.Measured,
            L.T("От батареи ноутбук специально снижает частоту, чтобы дольше работать. Поэтому оценку охлаждения программа ставит только по проверке от сети."),
            onBatt ? Grade.Warning : Grade.None));

        // The average is NaN when no sample carries a utilization value, and then the item is
        // skipped. Below 85 % it is graded Warning.
        double avgU = good.Where(s => s.Utility is not null).Select(s => s.Utility!.Value).DefaultIfEmpty(double.NaN).Average();
        if (!double.IsNaN(avgU))
            det.Items.Add(new Item(L.T("Загрузка процессора"), Text.Num(avgU, "0") + " %", Confidence.Measured,
                L.T("Насколько процессор был занят. Должно быть около 100 %. Меньше — мешали другие программы или ограничения Windows."),
                avgU < 85 ? Grade.Warning : Grade.None));

        var pVals = good.Where(s => s.PMhz is not null).ToList();
        // The starting frequency averages the P-core samples taken between 2 and 10 s inclusive.
        // It is NaN when none fall in that range.
        double startP = pVals.Where(s => s.T >= 2 && s.T <= 10).Select(s => s.PMhz!.Value).DefaultIfEmpty(double.NaN).Average();
        // The end window is half the load time, capped at 30 s. A 40 s test gives 20 s, and a 100
        // s test gives 30 s. A zero-length test gives 0, which later makes endMhz null.
        double window = Math.Min(30, lt.LoadSeconds / 2.0);
        // The end window is counted back from the T of the last sample in the list. For example, a
        // last T of 40 with a 20 s window keeps samples with T of 20 or more.
        var endP = pVals.Count > 0
            ? pVals.Where(s => s.T >= pVals[^1].T - window).ToList()
            : new List<LoadSample>();
        // endMhz is null when the window is zero or empty. The verdict treats that as "no
        // frequency data".
        double? endMhz = window > 0 && endP.Count > 0 ? endP.Average(s => s.PMhz!.Value) : null;

        // A CPU whose cores report more than one distinct EfficiencyClass is treated as hybrid,
        // and the labels then speak of the powerful cores.
        string pLabel = (c.S.Cores is { Count: > 0 } cs && cs.Select(x => x.EfficiencyClass).Distinct().Count() > 1)
            ? L.T("мощных ядер") : L.T("ядер");
        // The constant pattern double.NaN matches NaN, so this skips the item exactly when no
        // starting samples existed.
        if (startP is var sp && sp is not double.NaN)
            det.Items.Add(new Item(L.T("Частота ") + pLabel + L.T(" в начале"), Ghz(sp), Confidence.Measured,
                L.T("Средняя частота в первые секунды нагрузки: процессор разгоняется выше базовой, пока холодный.")));
        if (endMhz is { } ep)
            det.Items.Add(new Item(L.T("Частота ") + pLabel + L.T(" устоявшаяся"), Ghz(ep), Confidence.Measured,
                L.T("Средняя частота в конце проверки. Через 30–60 секунд процессор по правилам производителя переходит с разгона на длительный режим — снижение от начальной частоты само по себе НОРМА. Плохо, если частота падает ниже базовой (гарантированной) — это признак перегрева или проблем с питанием.")));

        // E-core samples use the same end window as the P cores. If there are no P-core samples at
        // all, every E-core sample is averaged.
        double avgE = good.Where(s => s.EMhz is not null && (pVals.Count == 0 || s.T >= pVals[^1].T - window))
            .Select(s => s.EMhz!.Value).DefaultIfEmpty(double.NaN).Average();
        if (!double.IsNaN(avgE))
            det.Items.Add(new Item(L.T("Частота экономичных ядер устоявшаяся"), Ghz(avgE), Confidence.Measured,
                L.T("Средняя частота экономичных ядер в конце проверки.")));

        // The NaN default means no zone reading during the test, and then the item is skipped.
        double zMax = good.Where(s => s.ZoneC is not null).Select(s => s.ZoneC!.Value).DefaultIfEmpty(double.NaN).Max();
        if (!double.IsNaN(zMax))
            det.Items.Add(new Item(L.T("Датчик платы, максимум"), Text.Num(zMax, "0") + " °C", Confidence.Measured,
                L.T("Самая высокая температура датчика прошивки за проверку. Это не температура процессора — он горячее.")));
        // -1 marks "no GPU reading", since real temperatures are at least 0.
        int gMax = good.Where(s => s.GpuC is not null).Select(s => s.GpuC!.Value).DefaultIfEmpty(-1).Max();
        if (gMax >= 0)
            det.Items.Add(new Item(L.T("Видеокарта, максимум"), gMax + " °C", Confidence.Measured,
                L.T("Температура видеокарты NVIDIA во время проверки. Нагружается процессор, но видеокарта греется от общего радиатора.")));

        // A default of 100 means "no limit seen", so only a reported limit below 100 % counts as
        // throttling.
        int passMin = good.Where(s => s.PassiveLimit is not null).Select(s => s.PassiveLimit!.Value).DefaultIfEmpty(100).Min();
        bool slowGpu = good.Any(s => s.GpuThermalSlowdown == true);
        string resultNote = L.T("Итог проверки. «Прошивка снижала частоту из-за перегрева» — самый надёжный признак: компьютер сам признал, что охлаждение не справляется. «Ниже базовой частоты» — вероятный перегрев, но без датчика процессора причину нельзя доказать: бывает и режим экономии, и слабый блок питания.");

        // tBase is null when the CPU or its base frequency is unknown, which selects the last
        // verdict.
        var tBase = c.Cpu?.PBaseMHz;
        // The verdict branches are ordered, and each one returns. Battery power overrides
        // everything, so even throttling during a battery test is not reported.
        if (onBatt)
        {
            det.Items.Add(new Item(L.T("Итог"), L.T("оценка не ставится: проверка шла от батареи"), Confidence.Measured, resultNote, Grade.Warning));
            sec.Summary = L.T("проверка от батареи — повторите от сети");
            return;
        }

        // Throttling is checked before test length and frequency data, so even a short test
        // reports it as Bad. The firmware limit wins the wording if both occurred.
        if (passMin < 100 || slowGpu)
        {
            string what = passMin < 100 ? L.T("прошивка снижала частоту процессора из-за перегрева (до ") + passMin + " %)" : L.T("видеокарта снижала частоту из-за перегрева");
            det.Items.Add(new Item(L.T("Итог"), what, Confidence.Measured, resultNote, Grade.Bad));
            sec.Summary = L.T("перегрев: сброс частоты");
            c.Report.HeatSuspected = true;
            c.Report.Advice.Add(new Advice(AdviceLevel.Recommended,
                L.T("Перегрев под нагрузкой — чистка системы охлаждения"), what,
                L.T("Почистить радиатор и вентилятор, заменить термопасту (и термопрокладки, если есть). После — повторить проверку."),
                L.T("Во время проверки компьютер сам снижал частоту из-за температуры (троттлинг)."),
                Confidence.Measured, null,
                L.T("Процессор и видеокарту из-за перегрева НЕ меняют — меняют термопасту и чистят охлаждение.")));
            return;
        }

        // Only proven throttling can give a verdict for a test shorter than MinLoadSec or one
        // without end frequency data. Any frequency-based result needs both.
        if (secs < MinLoadSec || endMhz is null)
        {
            det.Items.Add(new Item(L.T("Итог"), secs < MinLoadSec ? L.T("мало данных — проверка короче ") + MinLoadSec + L.T(" секунд")
                : L.T("мало данных — частота ядер не сообщается"), Confidence.Measured, resultNote));
            sec.Summary = secs < MinLoadSec ? L.T("проверка слишком короткая") : L.T("нет данных о частоте");
            return;
        }

        // Allows a 5 % margin below base. With a base of 2400 MHz the threshold is 2280, so 2200
        // gives a Warning while 2300 passes. endMhz is non-null here because of the previous
        // branch.
        if (tBase is { } bb && endMhz < bb * 0.95)
        {
            // c.Cpu is non-null here, since tBase was read through c.Cpu?.
            det.Items.Add(new Item(L.T("Итог"), L.F("частота {0} ниже базовой: {1} при гарантированных {2}", pLabel, Ghz(endMhz.Value), Ghz(bb)), Confidence.Measured, resultNote, Grade.Warning, c.Cpu!.Source + L.T(" — проверено ") + c.Cpu.Checked));
            sec.Summary = L.T("частота ниже базовой");
            c.Report.HeatSuspected = true;
            c.Report.Advice.Add(new Advice(AdviceLevel.Recommended,
                L.T("Процессор не держит базовую частоту — проверить охлаждение"),
                L.F("{0} при базовой {1}", Ghz(endMhz.Value), Ghz(bb)),
                L.T("Проверить: зарядка родная и нужной мощности, режим питания Windows «Максимальная производительность»; затем чистка охлаждения и замена термопасты. Повторить проверку."),
                L.T("Под нагрузкой от сети частота мощных ядер держалась ниже гарантированной базовой."),
                Confidence.Measured, c.Cpu!.Source + L.T(" — проверено ") + c.Cpu.Checked,
                L.T("Без датчика температуры процессора перегрев не доказан — сначала исключите питание и режим экономии.")));
            return;
        }

        // Reached only from mains or unknown power, with no throttling and enough data, and with
        // the end frequency at least 95 % of base.
        if (tBase is not null)
        {
            det.Items.Add(new Item(L.T("Итог"), L.T("охлаждение справляется: частота не ниже базовой, сброса от перегрева нет"), Confidence.Measured, resultNote, Grade.Good));
            sec.Summary = L.T("охлаждение справляется");
            return;
        }

        // Without a base frequency, the only remaining claim is that no throttling was seen, yet
        // it is still graded Good.
        det.Items.Add(new Item(L.T("Итог"), L.T("сброса частоты от перегрева нет; базовой частоты процессора нет в справочнике"), Confidence.Measured, resultNote + L.T(" Сравнить с базовой частотой нельзя: процессора нет в справочнике."), Grade.Good));
        sec.Summary = L.T("сброса от перегрева нет");
    }
}
