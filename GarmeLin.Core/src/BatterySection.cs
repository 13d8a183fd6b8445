/*
 * Builds the battery or power section of the report. Batteries are parsed from the powercfg
 * battery-report XML, UPS entries are dropped, and each remaining battery is paired by position
 * with the WMI battery state. Build picks one of three outcomes: a laptop with no battery, mains
 * power only, or one group per battery. For each battery, Describe fills its group and returns a
 * summary fragment. AddAdvice and Describe also write into the shared c.Report: advice entries,
 * and the largest wear seen across batteries. AddRun then adds a single section-level item for the
 * measured runtime.
 */
using System.Xml.Linq;

namespace GarmeLin.Core;
/// <summary>The battery section: laptop batteries from battery-report.xml (design and full-charge capacity, wear, cycles)
/// with the current charge from WMI, a UPS connected over USB, and the measured runtime on battery.</summary>
static class BatterySection
{
    /// <summary>
    /// UPS items always come first; then either the no-battery path returns early or per-battery
    /// groups, the runtime item and the report-error item follow, in that order.
    /// </summary>
    public static Section Build(Ctx c)
    {
        var ups = c.Ups;
        var wmiBatteries = c.Batteries;
        // A UPS can show up in the report as a battery, so entries whose Id or maker matches a UPS
        // name are removed before any wear is computed.
        var batteries = Parse(c.S.BatteryReportXml).Where(b => !Device.IsUpsName(b.Id) && !Device.IsUpsName(b.Maker)).ToList();
        if (ups.Count > 0 && wmiBatteries.Count == 0) batteries.Clear(); // a UPS with no battery of its own: only the UPS
        // powerOnly only switches the title and help text; the items still come from the UPS loop
        // and the no-battery branch below.
        bool powerOnly = !c.IsLaptop && batteries.Count == 0 && wmiBatteries.Count == 0;
        var sec = new Section
        {
            Id = "battery",
            Title = powerOnly ? L.T("Питание") : L.T("Батарея"),
            Help = powerOnly
                ? L.T("Как компьютер получает питание. Батареи у настольного компьютера, моноблока и мини-ПК нет. ИБП виден, если он подключён к компьютеру кабелем USB. Блок питания Windows не описывает: его модель и мощность — на наклейке.")
                : L.T("Аккумулятор ноутбука. Со временем он теряет ёмкость — держит заряд всё меньше. Здесь — сколько ёмкости осталось от новой, и нужна ли замена."),
        };
        foreach (var u in ups)
        {
            // A charge outside 0–100, or a missing one, drops the ", заряд N %" suffix and keeps
            // only the name.
            int? pct = Text.Int(Text.Get(u, "EstimatedChargeRemaining"));
            sec.Items.Add(new Item(L.T("Источник бесперебойного питания"), $"{Text.Clean(Text.Get(u, "Name")) ?? L.T("ИБП")}{(pct is >= 0 and <= 100 ? L.F(", заряд {0} %", pct) : "")}", Confidence.Measured,
                L.T("ИБП подключён к компьютеру кабелем USB. Windows показывает его как батарею, но это не батарея компьютера: износ, время работы и советы по замене к нему не относятся. Заряд — по данным самого ИБП.")));
        }
        // Neither source knows a battery, so no groups and no runtime item are added on this path.
        if (batteries.Count == 0 && wmiBatteries.Count == 0)
        {
            sec.Items.Add(new Item(L.T("Батарея"), c.IsLaptop ? L.T("не найдена") : L.F("нет ({0})", Device.Name(c.Kind)), Confidence.Measured,
                L.T("Windows не видит батарею. У ноутбука это значит: батарея отключена, неисправна или её контроллер не отвечает. Проверьте разъём батареи на плате. У настольного компьютера, моноблока и мини-ПК батареи нет — это нормально."),
                c.IsLaptop ? Grade.Bad : Grade.None));
            // A laptop with no battery ends here with a Bad grade and no power-supply item.
            if (c.IsLaptop) { sec.Summary = L.T("не найдена"); return sec; }
            // Windows does not describe the power supply, so point to where its data can be found.
            sec.Items.Add(new Item(L.T("Блок питания"), L.T("не сообщается"), Confidence.Manual,
                c.Kind == DeviceKind.Desktop
                    ? L.T("Windows не сообщает модель, мощность и состояние блока питания. Они написаны на наклейке блока внутри корпуса. Мощности должно хватать на процессор и видеокарту с запасом; слабый или старый блок — частая причина внезапных выключений под нагрузкой.")
                    : L.T("Windows не сообщает модель и мощность блока питания. У моноблока и мини-ПК он обычно внешний — мощность на его наклейке. Замена — только той же мощности и с тем же разъёмом.")));
            // The summary tells mains-only apart from mains with a UPS, since UPS items may
            // already be listed above.
            sec.Summary = ups.Count > 0 ? L.T("от сети, есть ИБП") : L.T("от сети");
            return sec;
        }
        // The all-null placeholder makes Describe report the code and wear as not reported, while
        // it still shows the WMI charge and status from state index 0.
        if (batteries.Count == 0) batteries.Add(new Battery(null, null, null, null, null, null, false, null)); // a battery WMI reports but the report lacks: its own group, the charge still shown

        var wmi = c.S.Get("root\\wmi", "BatteryFullChargedCapacity");
        // Only the first WMI row is read, and below it is passed to the first battery only, so
        // later batteries are never cross-checked.
        long? wmiFull = Text.Long(wmi?.Rows.FirstOrDefault() is { } row ? Text.Get(row, "FullChargedCapacity") : null);
        var parts = new List<string>();
        for (int i = 0; i < batteries.Count; i++)
        {
            Battery b = batteries[i];
            var g = new Group
            {
                Title = (batteries.Count > 1 ? L.T("Батарея ") + (i + 1) : L.T("Батарея"))
                    + (CodeOk(b.Id) ? " " + b.Id : ""),
            };
            // When WMI lists fewer batteries than the report, this is null and Describe skips the
            // charge and power-status items for that battery.
            var state = wmiBatteries.ElementAtOrDefault(i); // current charge, in the same order as the report
            parts.Add(Describe(c, g, b, state, i == 0 ? wmiFull : null));
            sec.Groups.Add(g);
        }
        // With two batteries returning "износ 12 %" and "износ 45 %", the summary becomes "1:
        // износ 12 %; 2: износ 45 %".
        string? summary = parts.Count switch { 0 => null, 1 => parts[0], _ => string.Join("; ", parts.Select((x, i) => $"{i + 1}: {x}")) };
        AddRun(c, sec);
        if (c.S.BatteryReportError is not null)
            sec.Items.Add(new Item(L.T("Отчёт о батарее"), L.T("не получен"), Confidence.NotReported,
                L.T("Windows не выдала отчёт о батарее (powercfg). Паспортная ёмкость и износ поэтому могут быть неизвестны.")));
        sec.Summary = summary ?? "";
        return sec;
    }

    /// <summary>The user's measured runtime on battery: how long the battery holds the measured load.
    /// On mains (a plugged laptop) the measurement is invalid and said so.</summary>
    static void AddRun(Ctx c, Section sec)
    {
        string help = L.T("Замер: ноутбук работает от батареи, программа несколько минут записывает расход энергии. Время — сколько продержится "
            + "полностью заряженная батарея (её нынешняя, а не паспортная ёмкость) при таком же расходе: та же яркость экрана, те же программы. "
            + "Ярче экран, игры, видео — меньше; экономный режим — больше. Замер запускается кнопкой над этим разделом.");
        BatteryRunResult? r = c.S.BatteryRun;
        // There are three outcomes: never measured (Manual, no grade), measured while plugged in
        // (Warning, no time shown), or a valid run.
        if (r is null) { sec.Items.Add(new Item(L.T("Время работы от батареи"), L.T("не замерялось"), Confidence.Manual, help)); return; }
        if (!r.OnBattery) { sec.Items.Add(new Item(L.T("Время работы от батареи"), L.T("замер недействителен: зарядка была подключена"), Confidence.Measured, help, Grade.Warning)); return; }
        double? hours = BatteryRun.Hours(r);
        // AvgMw is in milliwatts, so 8500 becomes "8.5 Вт".
        string w = Text.Num(r.AvgMw / 1000.0, "0.0") + L.T(" Вт");
        // The time is split into hours and minutes. When BatteryRun.Hours gives null, only the
        // power draw is shown, with the reason no time could be computed.
        string value = hours is double h
            ? L.F("≈ {0} ч {1} мин при расходе {2}", Text.HoursMinutes(h).Hours, Text.HoursMinutes(h).Minutes, w)
            : L.T("расход ") + w + L.T(" (полная ёмкость не сообщается — время не посчитать)");
        // A run shorter than a minute still shows its number, with an accuracy note added.
        if (r.Seconds < 60) value += L.T(" — замер короткий, цифра неточная");
        sec.Items.Add(new Item(L.T("Время работы от батареи"), value, Confidence.Measured, help));
    }

    /// <summary>Batteries from battery-report.xml; an empty list when the report is missing or unreadable.</summary>
    internal static List<Battery> Parse(string? xml)
    {
        var list = new List<Battery>();
        // A blank input or malformed XML gives an empty list instead of an exception, so Build
        // treats it as "no batteries from the report".
        if (string.IsNullOrWhiteSpace(xml)) return list;
        XElement root;
        try { root = XElement.Parse(xml); }
        catch { return list; }
        // Matching on LocalName ignores XML namespaces; DescendantsAndSelf finds Battery elements
        // at any depth, including the root itself.
        foreach (var e in root.DescendantsAndSelf().Where(x => x.Name.LocalName == "Battery"))
        {
            // Takes the first direct child with that local name, trimmed; a missing child gives
            // null.
            string? Raw(string n) => e.Elements().FirstOrDefault(x => x.Name.LocalName == n)?.Value.Trim();
            string? Clean(string n) => Text.Clean(Raw(n));
            // Relative is true only for the exact text "1"; a missing or other value means
            // absolute capacities.
            list.Add(new Battery(Clean("Id"), Clean("Manufacturer"), Clean("Chemistry"), Text.Long(Raw("DesignCapacity")), Text.Long(Raw("FullChargeCapacity")),
                Text.Int(Raw("CycleCount")), Raw("RelativeCapacity") == "1", Clean("ManufactureDate")));
        }
        return list;
    }

    /// <summary>Whether a battery name looks like a model code ("SP48-33", "L17M3P55"): digits and letters, no spaces.</summary>
    internal static bool CodeOk(string? id) => id != null && id.Any(char.IsDigit) && id.Any(char.IsLetter) && !id.Contains(' ');

    /// <summary>
    /// The lookup ignores case; a known code is shown as "name (code)" and an unknown maker as
    /// reported.
    /// </summary>
    private static readonly Dictionary<string, string> Makers = new(StringComparer.OrdinalIgnoreCase)
    { ["LGC"] = "LG Chem", ["SMP"] = "Simplo", ["SDI"] = "Samsung SDI" };

    /// <summary>Describes one battery, fills the group's items and advice, returns a summary.
    /// <paramref name="wmiFull"/> is the WMI full-charge capacity, given for the first battery only and compared with the report.</summary>
    static string Describe(Ctx c, Group g, Battery b, Dictionary<string, string>? w, long? wmiFull)
    {
        // Relative capacities print the raw number with a unit note; otherwise the value is
        // treated as milliwatt-hours, so 50000 becomes "50.0 Вт·ч".
        string Cap(long cb) => b.Relative ? cb.ToString() + L.T(" (отн. ед.)") : Text.Num(cb / 1000.0, "0.0") + L.T(" Вт·ч");
        string hCode = L.T("Код модели батареи. Замену подбирают ТОЛЬКО по этому коду (или по списку совместимых кодов от производителя), а не по ёмкости или внешнему виду.");
        bool code = CodeOk(b.Id);
        g.Items.Add(b.Id != null
            ? new Item(L.T("Код батареи"), b.Id, Confidence.Measured, hCode)
            : new Item(L.T("Код батареи"), L.T("не сообщается"), Confidence.NotReported, hCode + L.T(" Смотрите на наклейке батареи.")));
        if (b.Maker != null) g.Items.Add(new Item(L.T("Производитель элементов"), Makers.TryGetValue(b.Maker, out var m) ? $"{m} ({b.Maker})" : b.Maker, Confidence.Measured,
            L.T("Кто сделал батарею (или её элементы). У неоригинальных батарей здесь часто странное название.")));
        // The chemistry code is compared in upper case; unrecognised codes are shown unchanged.
        if (b.Chemistry != null) g.Items.Add(new Item(L.T("Химия"), b.Chemistry.ToUpperInvariant() switch { "LI-I" or "LION" or "LI-ION" => L.T("литий-ионная"), "LIP" or "LI-P" or "LIPO" => L.T("литий-полимерная"), _ => b.Chemistry }, Confidence.Measured,
            L.T("Тип аккумулятора. Для подбора замены значения не имеет — важен код батареи.")));
        string? sum = null;
        string hWear = L.T("Износ — сколько ёмкости батарея потеряла по сравнению с новой. До 20 % — норма, 20–40 % — заметно меньше держит, больше 40 % — пора менять. Значение «полной ёмкости» оценивает сам контроллер батареи; после долгой работы только от сети оно бывает неточным — поможет полный цикл разряда-заряда (калибровка).");
        // Both capacities must be present and positive, or wear is reported as unknown and no
        // advice is given.
        if (b.Design is > 0 and var dw && b.Full is > 0 and var fw)
        {
            g.Items.Add(new Item(L.T("Ёмкость новой (по паспорту)"), Cap(dw), Confidence.Measured, L.T("Паспортная ёмкость, записанная в контроллер батареи на заводе. Должна совпадать с числом «Wh» на наклейке батареи.")));
            g.Items.Add(new Item(L.T("Ёмкость сейчас"), Cap(fw), Confidence.Measured, L.T("Сколько батарея вмещает сейчас при полной зарядке, по оценке её контроллера.")));
            double wear = 1.0 - (double)fw / dw;
            // For example, design 50000 and full 56000 exceeds 55000, so the data is marked
            // contradictory: no wear grade, no advice, and BatteryWear is left unchanged.
            if (fw > dw * 1.1)
            {
                g.Items.Add(new Item(L.T("Износ"), L.T("сведения противоречат друг другу"), Confidence.Measured, hWear + L.T(" Сейчас ёмкость больше паспортной более чем на 10 % — так не бывает у исправной оригинальной батареи: контроллер сбит или батарея неоригинальная с неверными данными."), Grade.Warning));
                sum = L.T("сведения противоречивы");
            }
            else
            {
                // A full capacity slightly above design, such as 52000 against 50000, gives −0.04,
                // which is shown as 0 %.
                wear = Math.Max(0, wear);
                // For example, design 50000 and full 28000 give wear 0.44, which is Bad.
                Grade wg = wear >= 0.4 ? Grade.Bad : wear >= 0.2 ? Grade.Warning : Grade.Good;
                g.Items.Add(new Item(L.T("Износ"), Text.Num(wear * 100, "0") + " %", Confidence.Measured, hWear, wg));
                sum = L.T("износ ") + Text.Num(wear * 100, "0") + " %";
                AddAdvice(c, b, wear, code);
                // With several batteries, the report keeps the worst wear; a missing earlier value
                // counts as 0.
                c.Report.BatteryWear = Math.Max(c.Report.BatteryWear ?? 0, wear);
            }
            // Compared only for absolute units and only when they differ by more than 2 %. For
            // example, 40000 against 41000 differs by 1000, which is over 800, so a warning is
            // added.
            if (wmiFull is > 0 && !b.Relative && Math.Abs(wmiFull.Value - fw) > fw * 0.02)
                g.Items.Add(new Item(L.T("Расхождение источников"), L.F("отчёт Windows: {0}, датчик батареи: {1}", Cap(fw), Cap(wmiFull.Value)), Confidence.Measured,
                    L.T("Два способа Windows показывают разную ёмкость. Обычно это значит, что батарея только что пересчитала ёмкость; проверьте ещё раз после полной зарядки."), Grade.Warning));
        }
        else g.Items.Add(new Item(L.T("Износ"), L.T("не сообщается"), Confidence.NotReported, hWear + L.T(" Батарея не сообщила паспортную или текущую ёмкость.")));
        string hCyc = L.T("Сколько полных циклов разряда-заряда прошла батарея. Обычно батарея ноутбука рассчитана на 300–1000 циклов. Многие батареи этот счётчик не ведут и всегда показывают 0.");
        // Wear is recomputed here without clamping, so the cycle-counter note below also applies
        // when the capacities were marked contradictory.
        double? wearV = b.Design is > 0 and var dcw && b.Full is > 0 and var f ? 1.0 - (double)f / dcw : null;
        // A count of 0 is treated like a missing one. The extra note appears only for an explicit
        // 0 together with more than 5 % wear.
        if (b.Cycles is > 0) g.Items.Add(new Item(L.T("Циклов зарядки"), b.Cycles.Value.ToString(), Confidence.Measured, hCyc));
        else g.Items.Add(new Item(L.T("Циклов зарядки"), L.T("не сообщается"), Confidence.NotReported, hCyc
            + (b.Cycles == 0 && wearV > 0.05 ? L.T(" Здесь батарея пишет «0», но она уже изношена — значит, счётчик не ведётся, а не «0 циклов».") : "")));
        if (b.Made != null) g.Items.Add(new Item(L.T("Дата выпуска"), b.Made, Confidence.Measured, L.T("Когда изготовлена батарея. Батарея намного новее ноутбука — её меняли.")));
        if (w != null)
        {
            int? pct = Text.Int(Text.Get(w, "EstimatedChargeRemaining"));
            if (pct is >= 0 and <= 100) g.Items.Add(new Item(L.T("Заряд сейчас"), pct.Value.ToString() + " %", Confidence.Measured, L.T("Текущий уровень заряда.")));
            // Status codes not in this list give null, and then no power item is added.
            string? st = Text.Int(Text.Get(w, "BatteryStatus")) switch { 1 => L.T("работает от батареи"), 2 => L.T("от сети (зарядка подключена)"), 3 => L.T("полностью заряжена"), 6 or 7 or 8 or 9 => L.T("заряжается"), 4 or 5 => L.T("заряд низкий"), _ => null };
            if (st != null) g.Items.Add(new Item(L.T("Питание"), st, Confidence.Measured, L.T("Откуда сейчас питается ноутбук. Если зарядка подключена, а здесь «работает от батареи» — неисправен блок питания, кабель или разъём питания ноутбука.")));
        }
        // This fallback covers both the placeholder battery and a battery missing either capacity.
        return sum ?? L.T("износ не сообщается");
    }

    private static void AddAdvice(Ctx c, Battery b, double wear, bool codeOk)
    {
        // Wear of 0.4 or more recommends a replacement, and under 0.2 says none is needed. From
        // 0.2 up to 0.4 no advice is added; only the Warning grade on the wear item shows it.
        // codeOk decides whether the advice names the read code or points to the sticker.
        if (wear >= 0.4)
            c.Report.Advice.Add(new Advice(AdviceLevel.Recommended, L.T("Заменить батарею"), L.T("износ ") + Text.Num(wear * 100, "0") + " %", codeOk ? L.T("Батарея с кодом ") + b.Id + L.T(" (или код из списка совместимых у производителя ноутбука)") : L.T("Батарея по коду с наклейки старой батареи — программа не смогла прочитать код"),
                L.T("Батарея потеряла больше 40 % ёмкости и держит заряд заметно меньше новой."), Confidence.Measured, codeOk ? L.T("код батареи прочитан из её контроллера") : null,
                L.T("Вздутая батарея (корпус или тачпад приподняты) — менять срочно, это опасно. Вздутие видно только глазами.")));
        else if (wear < 0.2)
            c.Report.Advice.Add(new Advice(AdviceLevel.NotNeeded, L.T("Батарею менять не нужно"), L.T("износ ") + Text.Num(wear * 100, "0") + " %", L.T("Не менять"),
                L.T("Батарея потеряла меньше 20 % ёмкости — это норма."), Confidence.Measured, null, L.T("Если батарея вздута — менять всё равно нужно; это видно только при осмотре.")));
    }

    /// <summary>
    /// Design and Full keep the report's raw numbers, which are relative units when Relative is
    /// true. Made is kept as the report's text, unparsed.
    /// </summary>
    internal sealed record Battery(string? Id, string? Maker, string? Chemistry, long? Design, long? Full, int? Cycles, bool Relative, string? Made);
}
