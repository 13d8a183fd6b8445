/*
 * Turns a raw system snapshot into the report's disk section. It builds one group per physical
 * disk from the Windows storage provider, with rows for kind, connection, PCIe link, size,
 * firmware and health, and pushes advice entries onto the shared report. Health comes from the
 * NVMe health log when the snapshot has one for that disk number, and from the Windows reliability
 * counter otherwise. It is then combined with any surface scan and with disk errors from the event
 * log. Each Add* helper appends rows to the group and returns whether its part looks healthy, and
 * Build ANDs these flags to decide whether to say the disk need not be replaced. InternalHours
 * separately reports power-on hours for each internal disk.
 */
namespace GarmeLin.Core;

// ===== DiskSection — physical disks, SMART/NVMe health, hours =====

static class DiskSection
{
    /// Наработка внутренних дисков в часах: из счётчика надёжности Windows,
    /// а если он пуст — из журнала здоровья NVMe.
    public static List<(string Name, long Hours)> InternalHours(Ctx c)
    {
        var result = new List<(string Name, long Hours)>();
        // Both queries fall back to an empty list when the class or its rows are absent from the
        // snapshot, so a missing provider yields an empty result.
        var disks = c.S.Get(@"root\Microsoft\Windows\Storage", "MSFT_PhysicalDisk")?.Rows ?? [];
        var counters = c.S.Get(@"root\Microsoft\Windows\Storage", "MSFT_StorageReliabilityCounter")?.Rows ?? [];
        foreach (var d in disks)
        {
            // Bus types 7, 12 and 15 (USB, SD and virtual file, as Bus names them) are treated as
            // external and skipped; Build uses the same set.
            if (Text.Int(Text.Get(d, "BusType")) is not (7 or 12 or 15))
            {
                // Reliability rows are matched on the DeviceId string, while NVMe logs are matched
                // by parsing DeviceId as the disk number.
                var rel = counters.FirstOrDefault(x => Text.Get(x, "DeviceId") == Text.Get(d, "DeviceId"));
                var log = c.S.NvmeLogs?.FirstOrDefault(x =>
                    x.DiskNumber == Text.Int(Text.Get(d, "DeviceId")));
                var reported = Text.Long(rel == null ? null : Text.Get(rel, "PowerOnHours"));
                // The Windows counter wins only when it reports a positive count, and zero or a
                // missing value falls through to the NVMe log. Example: a counter of 0 and a log
                // value of 1234 gives 1234.
                var hours = reported is > 0 ? reported
                    : log == null ? null : (long?)log.PowerOnHours;
                // Disks with no positive hours from either source are left out, so the list can be
                // shorter than the number of internal disks.
                if (hours is { } h && h > 0)
                    result.Add((Text.Clean(Text.Get(d, "FriendlyName")) ?? Text.Clean(Text.Get(d, "Model")) ?? L.T("диск"), h));
            }
        }
        return result;
    }

    /// <summary>
    /// Maps the storage provider's bus-type code to a label. Unknown codes give null, which drops
    /// the connection row and the connection part of the advice text.
    /// </summary>
    static string? Bus(int? b) => b switch
    {
        1 => "SCSI", 3 => "ATA", 6 => "Fibre Channel", 7 => "USB",
        8 => "RAID", 9 => "iSCSI", 10 => "SAS", 11 => "SATA",
        12 => L.T("SD-карта"), 13 => "MMC / eMMC", 15 => L.T("виртуальный (файл)"),
        16 => "Storage Spaces", 17 => "NVMe", _ => null,
    };

    /// <summary>
    /// Only codes 3, 4 and 5 are named. Any other value counts as unreported, which also keeps the
    /// disk out of the "no replacement needed" list.
    /// </summary>
    static string? Media(int? m) => m switch
    {
        3 => L.T("жёсткий диск (HDD)"), 4 => L.T("твердотельный (SSD)"), 5 => "SCM", _ => null,
    };

    /// <summary>
    /// Picks PnP devices on the PCI bus whose driver service name contains "nvme", ignoring case;
    /// Build uses them to look up PCIe link data.
    /// </summary>
    public static IEnumerable<Dictionary<string, string>> NvmeControllers(RawSnapshot s) =>
        (s.Get(@"root\cimv2", "Win32_PnPEntity")?.Rows ?? []).Where(r =>
            (Text.Get(r, "PNPDeviceID") ?? "").StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase) &&
            (Text.Get(r, "Service") ?? "").Contains("nvme", StringComparison.OrdinalIgnoreCase));

    /// В системе есть контроллер Intel VMD (Intel RST): драйвер iaStorV / iaStorAVC
    /// или устройство с «VMD» в имени.
    static bool BehindVmd(RawSnapshot s) => (s.Get(@"root\cimv2", "Win32_PnPEntity")?.Rows ?? []).Any(r =>
        (Text.Get(r, "Service") ?? "").StartsWith("iaStorV", StringComparison.OrdinalIgnoreCase) ||
        (Text.Get(r, "Service") ?? "").Equals("iaStorAVC", StringComparison.OrdinalIgnoreCase) ||
        (Text.Get(r, "Name") ?? "").Contains(" VMD ", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Shared help text for every PCIe link row, whether the row is attached to a disk or listed at
    /// section level.
    /// </summary>
    static string LinkHelp => L.T(
        "По скольким линиям PCIe диск обменивается данными и какого они поколения. Диск PCIe 4.0 в разъёме 3.0 работает, но не на полной скорости; в простое поколение законно снижается для экономии энергии. Это справка, а не неисправность: важно при выборе нового диска — быстрее, чем умеет разъём, он работать не будет.");

    static Item LinkItem(PciLink l, string title)
    {
        // Without a known generation the text is just the lane count, for example "PCIe ×4".
        string Now() { var g = PciLinks.Gen(l.Speed); return (g != null ? "PCIe " + g + " " : "PCIe ") + "×" + l.Width; }
        // A link counts as reduced when either its current width or its current speed is below the
        // reported maximum; an unknown maximum never marks it reduced.
        var reduced = (l.MaxWidth is { } mw && l.Width < mw) ||
                      (l.MaxSpeed is { } ms && l.Speed < ms);
        // The capability string joins the maximum generation and the maximum width, and Trim drops
        // the trailing space when only the generation is known. Example: Width 2, MaxWidth 4 and
        // both generations "4.0" give, untranslated, "PCIe 4.0 ×2 (диск умеет 4.0 ×4)".
        var cap = PciLinks.Gen(l.MaxSpeed) is { } mg ? mg + " " : "";
        string capRest = l.MaxWidth is { } miw ? "×" + miw : "";
        var can = cap + capRest;
        return new Item(title, Now() + (reduced && can.Length > 0 ? L.F(" (диск умеет {0})", can.Trim()) : ""),
            Confidence.Measured, LinkHelp);
    }

    /// <summary>
    /// Builds the section in one pass over the disks. Besides returning the section it appends
    /// advice to c.Report, so calling it twice on one report duplicates that advice.
    /// </summary>
    public static Section Build(Ctx c)
    {
        var sec = new Section
        {
            Id = "disks", Title = L.T("Диски"),
            Help = L.T("Накопители, на которых хранятся Windows и файлы. Здесь — их вид, подключение, износ и ошибки. Изношенный или сбоящий диск — главная причина потери данных: его меняют до того, как он умрёт.")
        };
        var phys = c.S.Get(@"root\Microsoft\Windows\Storage", "MSFT_PhysicalDisk");
        var rel = c.S.Get(@"root\Microsoft\Windows\Storage", "MSFT_StorageReliabilityCounter");
        // Without a disk list nothing else can be judged, so the section carries only a "missing"
        // item and a summary and returns early.
        if (phys == null || phys.Rows.Count == 0)
        { sec.Items.Add(Ctx.Missing(L.T("Диски"), L.T("Windows не выдала список дисков."), phys)); sec.Summary = L.T("не удалось прочитать"); return sec; }

        int internalCount = 0;
        var healthyWithLowWear = new List<string>();
        // Link data exists only when the snapshot has PCIe links. Each NVMe controller is mapped
        // to its link through the key built from its PnP id, and controllers with no match or no
        // lane width are dropped.
        var links = c.S.PciLinks is { } pl
            ? NvmeControllers(c.S).Select(r => pl.FirstOrDefault(x => x.Id == PciLinks.Key(Text.Get(r, "PNPDeviceID") ?? "")))
                .OfType<PciLink>().Where(x => x.Width != null).ToList()
            : [];
        // Counted up front so each disk can tell whether it is the only NVMe disk.
        int nvmeCount = phys.Rows.Count(r => Text.Int(Text.Get(r, "BusType")) == 17);
        // Disks are shown in disk-number order, and a DeviceId that does not parse sorts last as
        // 99.
        foreach (var d in phys.Rows.OrderBy(r => Text.Int(Text.Get(r, "DeviceId")) ?? 99))
        {
            bool external = Text.Int(Text.Get(d, "BusType")) is (7 or 12 or 15); // USB, SD, виртуальный
            // Only internal disks count toward the summary; external ones still get a group but
            // never produce advice.
            if (!external) internalCount++;
            var name = Text.Clean(Text.Get(d, "FriendlyName")) ?? Text.Clean(Text.Get(d, "Model")) ?? L.T("диск");
            var g = new Group { Title = name + (external ? L.T(" — внешний") : ""), Outside = external };

            g.Items.Add(new Item(L.T("Расположение"), external ? L.T("внешний (подключён снаружи)") : L.T("внутренний"),
                Confidence.Measured, L.T("Внешние диски и флешки показываются отдельно, чтобы их не приняли за диск компьютера.")));
            if (Media(Text.Int(Text.Get(d, "MediaType"))) is { } media)
                g.Items.Add(new Item(L.T("Вид"), media, Confidence.Measured,
                    L.T("SSD — быстрый, без движущихся частей. HDD (жёсткий диск) — медленный, с вращающимися пластинами, боится ударов. Замена HDD на SSD — самое заметное ускорение старого компьютера.")));
            else
                g.Items.Add(new Item(L.T("Вид"), L.T("не сообщается"), Confidence.NotReported, L.T("Windows не сообщила, SSD это или жёсткий диск.")));
            if (Bus(Text.Int(Text.Get(d, "BusType"))) is { } bus)
                g.Items.Add(new Item(L.T("Подключение"), bus, Confidence.Measured,
                    L.T("Как диск подключён. NVMe — самый быстрый (разъём M.2). SATA — медленнее (2,5-дюймовый диск или M.2 SATA). Вид разъёма важен при замене: NVMe-диск не заработает в слоте M.2, рассчитанном только на SATA, и наоборот.")));
            // The link row is considered only for NVMe disks, and only when the snapshot carries
            // PCIe link data at all.
            if (Text.Int(Text.Get(d, "BusType")) == 17 && c.S.PciLinks != null)
            {
                // A link can be tied to this disk only when there is exactly one NVMe disk and
                // exactly one link. Otherwise the pairing is unknown, and the links are listed at
                // section level after the loop.
                if (nvmeCount == 1 && links.Count == 1) g.Items.Add(LinkItem(links[0], L.T("Линия PCIe")));
                else if (links.Count == 0 && BehindVmd(c.S))
                    g.Items.Add(new Item(L.T("Линия PCIe"), L.T("не сообщается"), Confidence.NotReported,
                        L.T("Диск подключён через контроллер Intel VMD (технология Intel RST): он прячет диск за собой, и Windows не отдаёт поколение и число линий. Узнать можно в программе производителя диска или в BIOS.")));
            }
            // The size must parse and be positive, so a zero or missing size leaves out the row.
            if (Text.Long(Text.Get(d, "Size")) is > 0 and var size)
                g.Items.Add(new Item(L.T("Объём"), Text.DiskSize(size), Confidence.Measured,
                    L.T("Объём в «магазинных» гигабайтах (как на коробке). Windows показывает меньшее число, потому что считает иначе.")));
            if (Text.Clean(Text.Get(d, "FirmwareVersion")) is { } fw)
                g.Items.Add(new Item(L.T("Прошивка диска"), fw, Confidence.Measured,
                    L.T("Версия встроенной программы диска. Иногда производители выпускают исправления для известных сбоев.")));
            // Общая оценка Windows — грубая: «исправен» пишется, пока диск совсем не сдох.
            var hs = Text.Int(Text.Get(d, "HealthStatus"));
            // HealthStatus values 0, 1 and 2 are shown as measured, and 1 and 2 raise the grade.
            // Any other value, including a missing one, is shown as unreported with no grade.
            g.Items.Add(new Item(L.T("Оценка Windows"), hs switch { 0 => L.T("исправен"), 1 => L.T("предупреждение"), 2 => L.T("неисправен"), _ => L.T("не сообщается") },
                hs is >= 0 and <= 2 ? Confidence.Measured : Confidence.NotReported,
                L.T("Общая оценка Windows. Она грубая: «исправен» пишется, пока диск совсем не начал отказывать. Настоящий износ и ошибки — в строках ниже."),
                hs switch { 1 => Grade.Warning, 2 => Grade.Bad, _ => Grade.None }));

            // Uses the same disk-number match as InternalHours. When an NVMe log exists, it
            // replaces the reliability counter as the source for wear and errors.
            var nvme = c.S.NvmeLogs?.FirstOrDefault(x =>
                x.DiskNumber == Text.Int(Text.Get(d, "DeviceId")));
            bool healthy = nvme != null
                ? AddNvme(g, nvme, rel, d)
                : AddReliability(g, d, rel);
            // When several scans exist for the disk, the last one in the list is used.
            var scan = c.S.SurfaceScans?.LastOrDefault(x =>
                x.Disk == Text.Int(Text.Get(d, "DeviceId")));
            // &= on bools does not short-circuit, so the scan and journal rows are always added,
            // even when the disk is already judged unhealthy.
            healthy &= AddScan(g, scan);
            healthy &= AddJournal(c, g, Text.Int(Text.Get(d, "DeviceId")));
            // Все проверенные части в норме: диск ничего не показывает.
            if (!external && hs == 0 && healthy && Media(Text.Int(Text.Get(d, "MediaType"))) != null)
                healthyWithLowWear.Add(name);
            // Advice is derived from the graded rows just added: bad rows are sorted into
            // overheating, wear and everything else.
            var bad = g.Items.Where(i => i.Grade == Grade.Bad).ToList();
            // The split compares titles with the same localized strings used in AddNvme and
            // AddReliability, so renaming a title there changes which advice is given. Example:
            // the NVMe "Тревога диска" row matches neither title and counts as a failure.
            var hot = bad.Where(i => i.Title == L.T("Температура")).ToList();
            var worn = bad.Where(i => i.Title == L.T("Износ")).ToList();
            var failed = bad.Except(hot).Except(worn).ToList();
            var conn = Bus(Text.Int(Text.Get(d, "BusType")));
            string diskId = name + (conn != null ? L.T(", подключение ") + conn : "");
            var replacement = L.T("Новый диск с тем же подключением (") + (conn ?? L.T("смотрите по старому диску")) + L.T(") и того же типоразмера. Длину M.2 (2230, 2242, 2280) программа узнать не может — посмотрите на старом диске.");

            // Any bad row other than temperature or wear makes replacement required, and its
            // details also list wear; wear alone gives only a recommendation.
            if (!external && failed.Count > 0)
                c.Report.Advice.Add(new Advice(AdviceLevel.Required, L.T("Заменить диск — сначала копия данных"), diskId,
                    replacement,
                    string.Join("; ", failed.Concat(worn).Select(i => i.Title + ": " + i.Value)),
                    Confidence.Measured, Warning: L.T("Сначала скопируйте данные клиента: диск с ошибками может отказать в любой момент. Если включено шифрование BitLocker — сохраните ключ восстановления до замены.")));
            else if (!external && worn.Count > 0)
                c.Report.Advice.Add(new Advice(AdviceLevel.Recommended, L.T("Готовить замену диска — ресурс почти израсходован"), diskId,
                    replacement,
                    string.Join("; ", worn.Select(i => i.Title + ": " + i.Value)) + L.T(". Ошибок нет: диск работает, но запас записи, обещанный производителем, почти исчерпан."),
                    Confidence.Measured, Warning: L.T("Держите свежую копию данных клиента. Если включено шифрование BitLocker — сохраните ключ восстановления до замены.")));
            // Overheating advice is independent of the two branches above, so a hot and worn disk
            // gets both.
            if (!external && hot.Count > 0)
                c.Report.Advice.Add(new Advice(AdviceLevel.Recommended, L.T("Проверить охлаждение диска"), diskId + ": " + hot[0].Value,
                    L.T("Термопрокладка или пластина над диском на месте, диск не закрыт плёнкой, обдув корпуса работает. Повторите замер в покое через несколько минут."),
                    L.T("Выше 70 °C диск снижает скорость, чтобы не перегреться. Сама по себе температура — не неисправность диска: менять его из-за этого не нужно."),
                    Confidence.Measured));
            sec.Groups.Add(g);
        }
        // Added after the loop, so these entries follow all per-disk advice.
        foreach (var name in healthyWithLowWear)
            c.Report.Advice.Add(new Advice(AdviceLevel.NotNeeded, L.T("Диск менять не нужно"), name, L.T("Не менять"), L.T("Износ меньше половины, ошибок чтения и записи нет, Windows оценивает диск как исправный."), Confidence.Measured));
        // Section-level link rows cover exactly the cases the per-disk branch skipped: several
        // links, or one link with zero or several NVMe disks.
        if (links.Count > 1 || (links.Count == 1 && nvmeCount != 1))
            for (int i = 0; i < links.Count; i++)
                sec.Items.Add(LinkItem(links[i], L.F("Линия PCIe контроллера NVMe {0}", i + 1)));
        // Counts internal disks only; external groups are not included.
        sec.Summary = Text.Plural(internalCount, L.T("внутренний диск"), L.T("внутренних диска"), L.T("внутренних дисков"));
        return sec;
    }

    /// Ошибки этого диска в журнале Windows — те же события, что в разделе «Сбои Windows».
    /// Диск считается здоровым, если за последний месяц ошибок не было.
    static bool AddJournal(Ctx c, Group g, int? number)
    {
        // Without a disk number or without event data there is nothing to count, and the disk is
        // not held back from being healthy.
        if (number == null || c.S.Events == null) return true;
        // Age is measured from the snapshot time, so an old snapshot is judged as of when it was
        // taken; a default timestamp falls back to the current time.
        var now = c.S.TakenAtUtc == default ? DateTime.UtcNow : c.S.TakenAtUtc;
        var events = c.S.Events.Where(e => EventsSection.IsDiskEvent(e) &&
                                           EventsSection.DiskNumber(e) == number).ToList();
        if (events.Count == 0) return true;
        // Example: 5 matching events, 2 of them at most 30 days before the snapshot, give a
        // warning row and a false result. Older events only show in the total.
        int recent = events.Count(e => (now - e.TimeUtc).TotalDays <= 30);
        g.Items.Add(new Item(L.T("Ошибки в журнале Windows"),
            L.F("{0} за полгода, за последний месяц — {1}", events.Count, recent),
            Confidence.Measured,
            L.T("Ошибки чтения и записи этого диска, которые записала Windows (когда и сколько — в разделе «Сбои Windows»). Оценка диска выше их не учитывает. Сотни ошибок за одну минуту у внешнего диска обычно значат, что его выдернули без «безопасного извлечения»."),
            recent > 0 ? Grade.Warning : Grade.None));
        return recent == 0;
    }

    static bool AddScan(Group g, SurfaceScanResult? s)
    {
        // No scan for this disk leaves health unchanged.
        if (s == null) return true;
        var scanHelp = L.T("Проверка поверхности кнопкой мастера: программа прочитала диск целиком (или до нажатия «Стоп») участками по 1 МБ, ничего не записывая. Нечитаемый участок — повреждённая поверхность или ячейки: данные там уже могут быть потеряны. Медленные участки (дольше 0,5 с) у жёсткого диска — слабые места, которые диск читает с повторами.");
        var whole = s.Complete
            ? L.T("весь диск") : L.F("{0} из {1}", Text.DiskSize(s.ScannedBytes), Text.DiskSize(s.SizeBytes));
        // Index 0 of ErrorAtMb is read whenever ReadErrors is positive, so the scan result must
        // then hold at least one offset.
        string msg = s.ReadErrors > 0
            ? Text.Plural(s.ReadErrors, L.T("нечитаемый участок"), L.T("нечитаемых участка"), L.T("нечитаемых участков")) + L.T(" (с ") + s.ErrorAtMb[0] + L.T(" МБ)")
            : L.T("нечитаемых участков нет");
        if (s.SlowBlocks > 0) msg += ", " + Text.Plural(s.SlowBlocks, L.T("медленный участок"), L.T("медленных участка"), L.T("медленных участков"));
        // Grades in order: any read error is bad, 10 or more slow blocks is a warning, a finished
        // clean scan is good, and a partial clean scan has no grade. Slow blocks never affect the
        // returned flag.
        g.Items.Add(new Item(L.T("Проверка поверхности"),
            whole + ": " + msg + " (" + Text.Date(s.StartedUtc.ToLocalTime()) + ")",
            Confidence.Measured, scanHelp,
            s.ReadErrors > 0 ? Grade.Bad : s.SlowBlocks >= 10 ? Grade.Warning : s.Complete ? Grade.Good : Grade.None));
        return s.ReadErrors == 0;                        // глухой участок — диск не здоров
    }

    /// <summary>
    /// Fills the group from the NVMe health log. Returns true only with no critical flag other than
    /// temperature, wear below 50 %, spare above its threshold and no media errors.
    /// </summary>
    static bool AddNvme(Group g, NvmeHealthLog n, WmiResult? rel, Dictionary<string, string> d)
    {
        var wearHelp = L.T("Износ SSD — какую часть своего ресурса записи диск уже израсходовал, по оценке самого диска. 0 % — новый, 100 % — обещанный производителем ресурс исчерпан; больше 100 % — диск записал больше обещанного: работать может, но гарантии ресурса уже нет. До 50 % — норма, 50–80 % — присматривать, больше 80 % — готовить замену и копию данных.");
        bool healthy = true;
        // Bit value 2 of the critical-warning field is the temperature flag. It gives only a
        // warning and does not make the disk unhealthy.
        if ((n.CriticalWarning & 2) != 0) g.Items.Add(new Item(L.T("Диск горячий"), L.T("температура выше порога диска сейчас"), Confidence.Measured, L.T("Диск сообщает, что сейчас горячее своего порога. После нагрузки (игры, копирование) это бывает; если держится в покое — проверьте охлаждение диска (термопрокладку, обдув)."), Grade.Warning, "NVMe SMART / Health Information (Log Page 02h)"));
        // Any other set bit is treated as a problem the disk reports itself. Example: a value of 3
        // adds both the hot row and the alarm row, and the disk is not healthy.
        if ((n.CriticalWarning & ~2) != 0) { g.Items.Add(new Item(L.T("Тревога диска"), L.T("диск сам сообщает о проблеме"), Confidence.Measured, L.T("Диск NVMe выставил флаг критического предупреждения: заканчивается запасная память, перегрев, ошибки памяти или диск перешёл в режим только чтения. Срочно — копия данных."), Grade.Bad, "NVMe SMART / Health Information (Log Page 02h)")); healthy = false; }
        g.Items.Add(new Item(L.T("Износ"), WearText(n.PercentUsed), Confidence.Measured, wearHelp, n.PercentUsed >= 80 ? Grade.Bad : n.PercentUsed >= 50 ? Grade.Warning : Grade.Good, "NVMe SMART / Health Information (Log Page 02h)"));
        // Healthy needs wear below 50, which is stricter than the 80 that makes the row bad. So a
        // disk at 60 % gets no replacement advice but is also left out of the "no replacement"
        // list.
        healthy &= n.PercentUsed < 50;
        // Shown in decimal terabytes: 12.5e12 bytes shows as 12.5.
        g.Items.Add(new Item(L.T("Записано за всё время"), Text.Num(n.BytesWritten / 1e12, "0.0") + L.T(" ТБ"), Confidence.Measured,
            L.T("Сколько данных записано на диск за всю жизнь. Производитель обещает ресурс в ТБ записи (TBW) — он указан в описании модели диска; сравните. Для б/у: большой объём записи при малом сроке — диск работал тяжело."), Grade.None, "NVMe SMART / Health Information (Log Page 02h)"));
        // A zero threshold leaves nothing to compare against, so spare is never judged low in that
        // case.
        bool spareLow = n.SpareThreshold > 0 && n.AvailableSpare <= n.SpareThreshold;
        string spareHelp = L.T("Сколько осталось запасных ячеек, которыми диск заменяет испорченные. 100 % — запас нетронут. Если запас дошёл до порога производителя — диск скоро перейдёт в режим только чтения.");
        // Both fields at zero are taken as not reported rather than as 0 % spare.
        g.Items.Add(n.AvailableSpare != 0 || n.SpareThreshold != 0
            ? new Item(L.T("Запасная память"), n.AvailableSpare + " %", Confidence.Measured, spareHelp, spareLow ? Grade.Bad : Grade.Good, "NVMe SMART / Health Information (Log Page 02h)")
            : new Item(L.T("Запасная память"), L.T("не сообщается"), Confidence.NotReported, spareHelp));
        healthy &= !spareLow;
        // A temperature from the reliability counter row for this disk is preferred. The log's own
        // value is used when the counter gives nothing positive.
        string? t = rel != null
            ? rel.Rows.FirstOrDefault(x => Text.Get(x, "DeviceId") == Text.Get(d, "DeviceId")) is { } relRow
                ? Text.Get(relRow, "Temperature") : null
            : null;
        if ((Text.Int(t) is > 0 and var relTemp ? relTemp : n.TemperatureC) is int temp)
            g.Items.Add(new Item(L.T("Температура"), temp + " °C", Confidence.Measured,
                L.T("Температура диска сейчас. Для SSD до 60 °C — норма, 60–70 °C — горячо (проверьте охлаждение), выше 70 °C — диск начинает замедляться, чтобы не перегреться."), temp >= 70 ? Grade.Bad : temp >= 60 ? Grade.Warning : Grade.Good));
        // Years assume continuous running, so 8760 hours shows as 1.
        if (n.PowerOnHours > 0) g.Items.Add(new Item(L.T("Отработал"), L.F("{0} ч (≈ {1} года непрерывно)", n.PowerOnHours, Text.Num(n.PowerOnHours / 24.0 / 365.0, "0.#")),
            Confidence.Measured, L.T("Сколько часов диск был включён за всю жизнь. У «нового» диска в б/у компьютере здесь должно быть мало часов — так проверяют, не заменили ли диск на старый."), Grade.None, "NVMe SMART / Health Information (Log Page 02h)"));
        // Unsafe shutdowns are shown but never affect health; among the remaining rows, only media
        // errors do.
        g.Items.Add(new Item(L.T("Отключения питания без подготовки (за всю жизнь диска)"), n.UnsafeShutdowns.ToString(), Confidence.Measured,
            L.T("Сколько раз питание диска пропало без правильного завершения работы: села батарея, держали кнопку питания, сбой. Само по себе это не неисправность, но много таких выключений — повод проверить батарею и то, как с компьютером обращались."), Grade.None, "NVMe SMART / Health Information (Log Page 02h)"));
        g.Items.Add(new Item(L.T("Неисправимые ошибки"), n.MediaErrors.ToString(), Confidence.Measured,
            L.T("Сколько раз диск не смог прочитать или записать данные. У исправного диска — 0. Любое число больше нуля — диск начал терять данные: срочно копия данных и замена."),
            n.MediaErrors > 0 ? Grade.Bad : Grade.Good, "NVMe SMART / Health Information (Log Page 02h)"));
        healthy &= n.MediaErrors == 0;
        return healthy;
    }

    /// <summary>
    /// Fallback for disks without an NVMe log. It returns false whenever the counter row, SSD wear
    /// or error counts are unavailable, so unknown data never counts as healthy.
    /// </summary>
    static bool AddReliability(Group g, Dictionary<string, string> d, WmiResult? rel)
    {
        var wearHelp = L.T("Износ SSD — какую часть своего ресурса записи диск уже израсходовал, по оценке самого диска. 0 % — новый, 100 % — обещанный производителем ресурс исчерпан; больше 100 % — диск записал больше обещанного: работать может, но гарантии ресурса уже нет. До 50 % — норма, 50–80 % — присматривать, больше 80 % — готовить замену и копию данных.");
        // Without the counter the disk cannot be shown to be healthy, so a missing or failed query
        // returns false.
        if (rel == null || rel.Error != null) { g.Items.Add(Ctx.Missing(L.T("Износ и ошибки"), wearHelp, rel)); return false; }
        var r = rel.Rows.FirstOrDefault(x => Text.Get(x, "DeviceId") == Text.Get(d, "DeviceId"));
        // The same applies to a disk that has no counter row of its own.
        if (r == null) { g.Items.Add(new Item(L.T("Износ и ошибки"), L.T("не сообщается"), Confidence.NotReported, wearHelp + L.T(" Диск не передаёт эти сведения через Windows (так часто бывает у внешних дисков и старых SSD).") )); return false; }
        bool healthy = true;
        // Wear is read only for SSDs (media type 4). An SSD that omits it is not counted healthy,
        // while other media get no wear row at all.
        if (Text.Int(Text.Get(d, "MediaType")) == 4 && Text.Int(Text.Get(r, "Wear")) is { } wear) // SSD
            { g.Items.Add(new Item(L.T("Износ"), WearText(wear), Confidence.Measured, wearHelp, wear >= 80 ? Grade.Bad : wear >= 50 ? Grade.Warning : Grade.Good)); healthy &= wear < 50; }
        else if (Text.Int(Text.Get(d, "MediaType")) == 4) { g.Items.Add(new Item(L.T("Износ"), L.T("не сообщается"), Confidence.NotReported, wearHelp)); healthy = false; }
        if (Text.Int(Text.Get(r, "Temperature")) is > 0 and var temp)
            g.Items.Add(new Item(L.T("Температура"), temp + " °C", Confidence.Measured,
                L.T("Температура диска сейчас. Для SSD до 60 °C — норма, 60–70 °C — горячо (проверьте охлаждение), выше 70 °C — диск начинает замедляться, чтобы не перегреться."), temp >= 70 ? Grade.Bad : temp >= 60 ? Grade.Warning : Grade.Good));
        if (Text.Long(Text.Get(r, "PowerOnHours")) is > 0 and var h)
            g.Items.Add(new Item(L.T("Отработал"), L.F("{0} ч (≈ {1} года непрерывно)", h, Text.Num(h / 24.0 / 365.0, "0.#")),
                Confidence.Measured, L.T("Сколько часов диск был включён за всю жизнь. У «нового» диска в б/у компьютере здесь должно быть мало часов — так проверяют, не заменили ли диск на старый.")));
        // A missing counter counts as 0 in the sum. Example: 2 read errors with the write counter
        // missing gives 2 and a bad row.
        long errs = new[] { "ReadErrorsUncorrected", "WriteErrorsUncorrected" }.Sum(k => Text.Long(Text.Get(r, k)) ?? 0);
        // When neither counter is present there is no error row, and the disk is not counted
        // healthy.
        if (Text.Get(r, "ReadErrorsUncorrected") != null || Text.Get(r, "WriteErrorsUncorrected") != null)
        {
            g.Items.Add(new Item(L.T("Неисправимые ошибки"), errs.ToString(), Confidence.Measured,
                L.T("Сколько раз диск не смог прочитать или записать данные. У исправного диска — 0. Любое число больше нуля — диск начал терять данные: срочно копия данных и замена."),
                errs > 0 ? Grade.Bad : Grade.Good));
            healthy &= errs == 0;
        }
        else healthy = false;
        return healthy;
    }

    /// <summary>
    /// Values above 100 get an explanatory suffix, so 112 reads "112 %" followed by the note; lower
    /// values are just the number and a percent sign.
    /// </summary>
    internal static string WearText(int pct) => pct > 100
        ? L.F("{0} % — ресурс, обещанный производителем, уже превышен", pct) : pct + " %";
}
