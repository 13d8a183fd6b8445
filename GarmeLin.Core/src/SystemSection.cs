using System;
using System.Collections.Generic;
using System.Linq;

namespace GarmeLin.Core;

// Make, model, board, BIOS version and date, serial, Windows version, then
// the traces of replaced parts. The vendor's own reference for the model
// (memory, storage, battery, Wi-Fi) comes from data/models.json; nothing is
// guessed when a model is not in the file.
internal static class SystemSection
{
    /// <summary>
    /// Compared with &gt;=, so a gap of exactly two years counts. It serves both as the
    /// battery-to-panel gap and as the minimum age of the oldest part before a fresh disk is noted.
    /// </summary>
    public const int AgeGapYears = 2;
    /// <summary>
    /// Compared with &lt;, so a disk at 499 hours is listed and one at 500 is not.
    /// </summary>
    public const long FreshDiskHours = 500;

    public static Section Build(Ctx c)
    {
        var noun = c.IsLaptop ? L.T("Ноутбук") : L.T("Компьютер");
        var s = new Section
        {
            Id = "system",
            Title = noun,
            Help = L.T("Кто сделал компьютер, какая модель, какая плата и прошивка. Эти сведения нужны, чтобы найти сервисную инструкцию и подобрать детали именно к этой модели.")
        };
        // First may return null, so every read below guards against a missing class.
        var cs = c.First("Win32_ComputerSystem");
        var csp = c.First("Win32_ComputerSystemProduct");
        var board = c.First("Win32_BaseBoard");
        var bios = c.First("Win32_BIOS");
        var os = c.First("Win32_OperatingSystem");

        Add(s, L.T("Производитель"), Text.Clean(cs != null ? Text.Get(cs, "Manufacturer") : null),
            L.T("Фирма, выпустившая компьютер. Записана в прошивке самим производителем."));
        Add(s, L.T("Модель"), Text.Clean(cs != null ? Text.Get(cs, "Model") : null),
            c.IsLaptop
                ? L.T("Точное название модели. По нему ищут сервисную инструкцию и совместимые детали. Если здесь «не сообщается» — модель смотрят на наклейке снизу ноутбука.")
                : L.T("Точное название модели. По нему ищут сервисную инструкцию и совместимые детали. Если здесь «не сообщается» — модель смотрят на наклейке на корпусе компьютера."));
        Add(s, L.T("Серия"), Text.Clean(cs != null ? Text.Get(cs, "SystemFamily") : null),
            L.T("Семейство моделей (например, Nitro 5). У одной серии бывают разные модели с разными деталями — детали подбирают по модели, а не по серии."));
        Add(s, L.T("Код комплектации"), Text.Clean(cs != null ? Text.Get(cs, "SystemSKUNumber") : null),
            L.T("Код конкретной комплектации модели. Многие производители его не заполняют."));

        // What the device really is, and whether three separate signals
        // (how the firmware labels the enclosure, what the OS calls itself,
        // whether a battery is fitted) agree.
        var (kind, mixed) = c.KindInfo;
        var expl = L.T("Определено по трём признакам: что прошивка пишет о корпусе, как система называет себя и есть ли встроенная батарея (ИБП батареей не считается). От этого зависят советы: у ноутбука, моноблока и мини-ПК процессор и видеокарта обычно припаяны, у настольного компьютера — стоят в разъёмах.");
        // The individual signals are computed again only here, to name each one in the
        // explanation.
        if (mixed)
        {
            var en = c.First("Win32_SystemEnclosure");
            var fromEnc = Device.FromChassis(en != null ? Text.Get(en, "ChassisTypes") : null);
            var fromSys = Device.FromSystemType(Text.Int(cs != null ? Text.Get(cs, "PCSystemType") : null));
            expl += " " + L.F("Признаки расходятся: корпус — {0}, система — {1}, встроенная батарея — {2}. Программа выбрала то, на что указывает большинство. Если вид неверный, советы по замене деталей проверьте вручную.",
                Device.Name(fromEnc), Device.Name(fromSys),
                c.Batteries.Count > 0 ? L.T("есть") : L.T("нет"));
        }
        // When the signals disagree, the kind is still shown as measured, but graded Warning with
        // a note. An unknown kind is reported as not reported, with no grade.
        s.Items.Add(kind == DeviceKind.Unknown
            ? new Item(L.T("Тип устройства"), L.T("не сообщается"), Confidence.NotReported, expl)
            : new Item(L.T("Тип устройства"), Device.Name(kind) + (mixed ? L.T(" (признаки расходятся)") : ""),
                Confidence.Measured, expl,
                mixed ? Grade.Warning : Grade.None));
        // The board name is built only when Product is present. A maker or version on its own is
        // never shown. Nulls are filtered out, so the join leaves no double spaces.
        string boardName = Text.Clean(board != null ? Text.Get(board, "Product") : null);
        if (boardName != null)
        {
            // The board's maker and version go into the shown name.
            var bm = Text.Clean(board != null ? Text.Get(board, "Manufacturer") : null);
            var bv = Text.Clean(board != null ? Text.Get(board, "Version") : null);
            boardName = string.Join(" ", new[] {
                bm, boardName, bv != null ? L.T("(версия ") + bv + ")" : null }.Where(x => x != null));
        }
        Add(s, L.T("Материнская плата"), boardName,
            L.T("Название платы, записанное производителем. У ноутбуков это внутренний код платы — по нему ищут схему и замену платы."));

        string bver = Text.Clean(bios != null ? Text.Get(bios, "SMBIOSBIOSVersion") : null);
        var biosDate = Text.WmiDate(bios != null ? Text.Get(bios, "ReleaseDate") : null);
        Add(s, L.T("Версия BIOS"), bver,
            L.T("Версия прошивки платы. Обновлять BIOS «на всякий случай» не нужно: неудачное обновление может вывести плату из строя. Обновляют только когда новая версия исправляет конкретную проблему."));
        // Unlike the Add rows, an unparsed date adds no row at all.
        if (biosDate != null)
            s.Items.Add(new Item(L.T("Дата BIOS"), Text.Date(biosDate.Value), Confidence.Measured,
                L.T("Когда выпущена установленная прошивка. Очень старая дата у свежей модели — повод проверить на сайте производителя, нет ли исправлений для вашей проблемы.")));
        // The BIOS serial, else the product's identifying number.
        var serial = Text.Clean(bios != null ? Text.Get(bios, "SerialNumber") : null) ?? Text.Clean(csp != null ? Text.Get(csp, "IdentifyingNumber") : null);
        // "СКРЫТО" marks a serial hidden in the saved info file.
        if (serial == "СКРЫТО") serial = L.T("скрыт в файле сведений");
        Add(s, L.T("Серийный номер"), serial,
            L.T("Серийный номер из прошивки. Должен совпадать с наклейкой на корпусе. Не совпадает — плату меняли (или компьютер собран из частей). Важно при покупке б/у."));

        if (os != null)
        {
            // A null caption with a known build leaves a value that starts with the build text.
            var caption = Text.Get(os, "Caption")?.Replace("Microsoft ", "");
            var build = Text.Get(os, "BuildNumber");
            s.Items.Add(new Item("Windows", caption + (build != null ? L.T(" (сборка ") + build + ")" : ""),
                Confidence.Measured, L.T("Установленная версия Windows и номер сборки.")));
        }
        // This row is always added, because other sections refer to the admin rights it reports.
        s.Items.Add(new Item(L.T("Права администратора"), c.S.IsAdmin ? L.T("есть") : L.T("нет"),
            Confidence.Measured, L.T("Без прав администратора Windows не отдаёт состояние дисков, часть данных о батарее, температуры. Такие строки помечены «нужны права администратора». Кнопка вверху окна перезапускает программу с правами.")));

        s.Groups.Add(Traces(c, cs, csp, bios));
        s.Groups.Add(Vendor(c, cs));
        var model = Text.Clean(cs != null ? Text.Get(cs, "Model") : null);
        // A missing maker leaves the model alone, and Trim removes the leading space. Without a
        // model, the summary says it is not reported even when the maker is known.
        s.Summary = model != null ? ((Text.Clean(cs != null ? Text.Get(cs, "Manufacturer") : null) ?? "") + " " + model).Trim() : L.T("модель не сообщается");
        return s;
    }

    /// <summary>
    /// A null value becomes "не сообщается" with NotReported, and a sentence is added to the help.
    /// Any other value is shown as measured.
    /// </summary>
    private static void Add(Section s, string title, string value, string help)
    {
        if (value != null)
            s.Items.Add(new Item(title, value, Confidence.Measured, help));
        else
            s.Items.Add(new Item(title, L.T("не сообщается"), Confidence.NotReported,
                help + L.T(" Производитель оставил это поле пустым или заполнил заглушкой.")));
    }

    // What the vendor's own documents say about this model: memory, storage,
    // battery, Wi-Fi. These are the vendor's claims about the model (recorded
    // in data/models.json), hence Vendor.
    private static Group Vendor(Ctx c, Dictionary<string, string> cs)
    {
        var g = new Group { Title = L.T("По данным производителя") };
        var m = c.Models.Find(Text.Clean(cs != null ? Text.Get(cs, "Manufacturer") : null),
            Text.Clean(cs != null ? Text.Get(cs, "Model") : null),
            Text.Clean(cs != null ? Text.Get(cs, "SystemFamily") : null));
        // This is checked before m == null. A catalogue that cannot be read must never be reported
        // as "model not in the reference".
        if (c.Models.IsBroken)
        {
            // The model catalogue could not be read. That is data damage, not a fact
            // about this computer: saying the model "is not in the reference" would
            // be false, the entries simply cannot be reached.
            g.Items.Add(new Item(L.T("Справочник моделей"), L.T("файл справочника повреждён"),
                Confidence.NotReported,
                L.T("Программа не смогла прочитать свой справочник моделей (файл data\\models.json рядом с программой испорчен или пуст). Поэтому сведений производителя здесь нет — это не значит, что модели нет в справочнике. Скопируйте папку программы заново или дождитесь обновления.")));
            // An early return, so no vendor facts follow a damaged catalogue.
            return g;
        }
        if (m == null)
        {
            g.Items.Add(new Item(L.T("Справочник моделей"), L.T("этой модели нет"),
                Confidence.NotReported,
                L.T("В справочнике программы нет официальных сведений об этой модели (слоты памяти, разъёмы M.2, коды батареи). Программа не подставляет «похожую» модель: смотрите описание модели на сайте производителя. Справочник пополняется без выпуска новой версии программы.")));
            // The model is not guessed: the group holds only this note.
            return g;
        }
        // The source and its check mark are attached to every vendor item below.
        var source = m.Source + " (" + m.Checked + ")";
        g.Items.Add(new Item(L.T("Модель у производителя"), m.Family, Confidence.Vendor,
            L.T("Как модель называется в документах производителя. По этому названию ищутся запчасти и инструкции по разборке."),
            Source: source));
        var mem = m.Memory;
        if (mem != null)
        {
            var parts = new List<string>();
            // A 0 in SolderedGB stands for configurations with no soldered memory. Zeros are left
            // out of the list and turned into the note instead. Example: [0, 8, 16] gives
            // "распаяно 8 или 16 ГБ (не во всех комплектациях)".
            if (mem.SolderedGB.Any(x => x > 0))
                parts.Add(L.F("распаяно {0} ГБ", string.Join(L.T(" или "), mem.SolderedGB.Where(x => x > 0))) + (mem.SolderedGB.Contains(0) ? " " + L.T("(не во всех комплектациях)") : ""));
            // A null slot count means unknown and adds nothing. Only an explicit 0 says there are
            // no slots.
            if (mem.Slots is int sl)
                parts.Add(sl == 0 ? L.T("слотов нет") : L.F("слотов: {0}", sl));
            if (mem.MaxGB.Count > 0)
                parts.Add(L.F("до {0} ГБ", string.Join(L.T(" или "), mem.MaxGB)));
            if (mem.Type != null)
                parts.Add(mem.Type);
            if (parts.Count > 0)
                g.Items.Add(new Item(L.T("Память по документам"), string.Join(", ", parts), Confidence.Vendor,
                    L.T("Сколько памяти распаяно на плате, сколько слотов для планок и какой максимум гарантирует производитель компьютера. Это главное при покупке памяти: больше заявленного максимума — на свой риск."),
                    Source: source));
        }
        var st = m.Storage;
        // The item is added only when at least one storage fact exists; otherwise its value would
        // be empty.
        if (st != null && (st.M2Slots is int || st.M2.Count > 0 || st.Bay25 != null))
        {
            var parts = new List<string>();
            string det = string.Join("; ", st.M2.Select(x => x.For(L.Lang)));
            // With a known slot count, the per-slot details follow a dash. Without one, the
            // details stand alone under an "M.2:" prefix.
            if (st.M2Slots is int msl)
                parts.Add(L.F("слотов M.2: {0}", msl) + (det.Length > 0 ? " — " + det : ""));
            else if (det.Length > 0) parts.Add("M.2: " + det);
            // Only "yes", "no" and "some" are recognised. Any other Bay25 value adds nothing.
            string? bay = st.Bay25 == "yes" ? L.T("есть отсек 2,5″") : st.Bay25 == "no" ? L.T("отсека 2,5″ нет") : st.Bay25 == "some" ? L.T("отсек 2,5″ — только в части комплектаций") : null;
            if (bay != null) parts.Add(bay);
            g.Items.Add(new Item(L.T("Накопители по документам"), string.Join(", ", parts), Confidence.Vendor,
                L.T("Сколько разъёмов для дисков предусмотрел производитель. Свободный ли разъём именно в этом компьютере — видно только при вскрытии: часть комплектаций выпускается без шлейфа или крепления."),
                Source: source));
        }
        if (m.Battery is { } bt && (bt.Parts.Count > 0 || bt.Wh.Count > 0))
        {
            var parts = new[] {
                bt.Wh.Count > 0 ? string.Join(L.T(" или "), bt.Wh.Select(x => Text.Num(x, "0.#"))) + L.T(" Вт·ч") : null,
                bt.Parts.Count > 0 ? L.T("коды: ") + string.Join(", ", bt.Parts) : null }
                .Where(x => x != null);
            g.Items.Add(new Item(L.T("Батарея по документам"), string.Join("; ", parts),
                Confidence.Vendor,
                L.T("Варианты батареи у этой модели и их коды деталей. Новую батарею подбирают по коду — сверьте с кодом в разделе «Батарея»."), Source: source));
        }
        if (m.Wifi is { } w && (w.Soldered != null || w.Slot != null))
            g.Items.Add(new Item(L.T("Wi-Fi по документам"),
                w.Soldered == true ? L.T("распаян на плате") : (w.Slot ?? L.T("съёмная карта M.2")),
                Confidence.Vendor,
                L.T("Можно ли заменить карту Wi-Fi. Распаянную — нельзя. В слот CNVi подходят только карты CNVi."),
                Source: source));
        return g;
    }

    private static Group Traces(Ctx c, Dictionary<string, string> cs, Dictionary<string, string> prod, Dictionary<string, string> bios)
    {
        var g = new Group { Title = L.T("Следы замены деталей") };

        // A board swapped in a workshop is often not given the computer's
        // serial: the maker is known, the serial is not.
        var mfr = Text.Clean(cs != null ? Text.Get(cs, "Manufacturer") : null);
        var biosSerial = bios != null ? Text.Get(bios, "SerialNumber") : null;
        // A serial hidden in the saved info file is not a missing serial, so it must not raise
        // this warning. The marker is compared before Text.Clean, which means it has to match
        // exactly. Without a known maker, a blank serial is not taken as a sign of a board swap.
        if (mfr != null && biosSerial != "СКРЫТО" && Text.Clean(biosSerial) == null)
        {
            // The product's identifying number stands in for the serial as
            // well; only when it is empty too is the serial missing.
            bool identifyingNumberPresent = Text.Clean(prod != null ? Text.Get(prod, "IdentifyingNumber") : null) != null;
            // This mirrors the fallback in Build: the warning is added only when both the BIOS
            // serial and the product's identifying number are empty.
            if (!identifyingNumberPresent)
                g.Items.Add(new Item(L.T("Серийный номер в плате"), L.T("не записан"),
                    Confidence.Measured,
                    c.IsLaptop
                        ? L.T("Производитель известен, а серийного номера в прошивке нет. Так бывает после замены платы в сервисе: новую плату не прописали номером ноутбука. Сверьте с наклейкой на дне и спросите клиента, меняли ли плату.")
                        : L.T("Производитель известен, а серийного номера в прошивке нет. Так бывает после замены платы в сервисе: новую плату не прописали номером компьютера. Сверьте с наклейкой на корпусе и спросите клиента, меняли ли плату."),
                    Grade.Warning));
        }

        // Memory sticks that never came together: different makers, or
        // different part numbers. One stick from another source is the
        // common sign of a memory upgrade done after the fact.
        var mods = MemorySection.Read(c).Modules;
        // Distinct makes two sticks from one maker count once.
        var makers = mods.Select(m => m.Maker).Where(m => m != null).Distinct().ToList();
        var parts = mods.Select(m => m.Part).Where(p => p != null).Distinct().ToList();
        // The maker check comes first, and the part check runs only when makers agree, so at most
        // one memory item is added. Modules with a null maker or part are ignored, so an unknown
        // value never counts as a difference.
        if (mods.Count > 1 && makers.Count > 1)
        {
            g.Items.Add(new Item(L.T("Планки памяти"), L.F("разных производителей: {0}", string.Join(", ", makers)),
                Confidence.Measured,
                L.T("С завода обычно ставят одинаковые планки. Разные производители — вероятно, одну планку добавили или заменили позже. Это не неисправность.")));
        }
        else if (mods.Count > 1 && parts.Count > 1)
        {
            g.Items.Add(new Item(L.T("Планки памяти"), L.F("разные коды моделей: {0}", string.Join(", ", parts)),
                Confidence.Measured,
                L.T("С завода обычно ставят одинаковые планки. Разные коды моделей — возможно, одну планку добавили или заменили позже. Это не неисправность.")));
        }

        AgeTraces(c, g);

        // This placeholder must stay after AgeTraces. It is added only when no check found
        // anything.
        if (g.Items.Count == 0)
            g.Items.Add(new Item(L.T("Найдено"), L.T("явных следов нет"), Confidence.Measured,
                L.T("Проверено: записан ли серийный номер в плате, одинаковы ли планки памяти, одного ли возраста батарея и матрица, не слишком ли мало часов у диска. Это не доказывает, что все детали заводские: точнее всего замену видно при сравнении с прошлым визитом (в отчёте выдачи) и по наклейке.")));
        return g;
    }

    // The battery's own history and the panel's own record each say how old
    // that part is. Both leave the factory together, so a gap of a few years
    // points to a replacement. An internal drive with very few hours next to
    // older parts is reported as well.
    private static void AgeTraces(Ctx c, Group g)
    {
        // Years outside the fifteen years up to the report's year come from
        // damaged data and are dropped.
        int? Plausible(int? y) => y is int v && v >= c.TakenYear - 15 && v <= c.TakenYear ? v : null;
        // The first battery entry with a known manufacture year.
        int? batt = Plausible(BatterySection.Parse(c.S.BatteryReportXml)
            .Select(b => Text.Year(b.Made)).FirstOrDefault(y => y != null));
        int? panel = Plausible(DisplaySection.InternalPanelYear(c));

        // Math.Abs flags the gap whichever part is newer. Example: battery Y-4 and panel Y-2 is a
        // gap of 2, which is reported; a gap of 1 is not.
        if (batt is int bm && panel is int pm && Math.Abs(bm - pm) >= AgeGapYears)
            g.Items.Add(new Item(L.T("Возраст батареи и матрицы"),
                L.F("батарея {0} года, матрица {1} года", bm, pm), Confidence.Measured,
                L.T("С завода батарею и матрицу ставят примерно одного года выпуска. Разница в несколько лет — вероятно, одну из них меняли (чаще батарею). Это не неисправность: спросите клиента или продавца, что и где меняли, и сверьте коды деталей.")));

        // A nearly new internal drive inside an otherwise older machine.
        int? first = new[] { batt, panel }.Where(y => y != null).Min();
        // oldestYear is the older of the two known years, because Min skips nulls. When neither year is
        // known, Min returns null and no disk is checked. Example: report year Y, panel Y-3 and
        // battery unknown gives oldestYear Y-3; the gap of 3 is at least 2, so every internal disk under
        // 500 hours is listed.
        if (first is int oldestYear && c.TakenYear - oldestYear >= AgeGapYears)
            foreach (var (disk, h) in DiskSection.InternalHours(c))
                if (h < FreshDiskHours)
                    g.Items.Add(new Item(L.T("Диск ") + disk,
                        L.F("отработал {0} ч, а детали компьютера {1} года", h, oldestYear),
                        Confidence.Measured,
                        L.T("Внутренний диск почти новый, хотя другие детали выпущены несколько лет назад. Так бывает, если диск заменили, или если компьютером почти не пользовались. Спросите, меняли ли диск и куда делся старый (на нём могли остаться данные).")));
    }
}
