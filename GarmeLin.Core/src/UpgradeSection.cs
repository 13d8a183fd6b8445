/*
 * Builds the "Варианты улучшения" report section: one group for each part that was checked
 * (memory, hard disks, battery, processor, graphics card, Wi-Fi), in the order Build calls them.
 * Each helper reads measured data from Ctx (WMI tables, storage tables, the battery report, core
 * list, network helpers) and adds its group to the shared Section. The helpers for memory and hard
 * disks also push Advice entries into c.Report.Advice. Several helpers skip their group entirely,
 * or stop after a "нет" variant, when the data is missing or rules out a change. The summary is
 * computed only after all six helpers have run.
 */
using System.Text.RegularExpressions;

namespace GarmeLin.Core;

// Раздел «Варианты улучшения»: что можно допустимо улучшить в этом компьютере. Каждый вариант
// рассчитывается как в инструкции: что у клиента сейчас (голые детали на языке разъёма), какая
// деталь подойдёт (тип нового разъёма, форм-фактор, сторона разъёма, напряжение, максимум
// платы), что изменится от этого на практике. Вариант не выдумывается: деталь рекомендуется только
// если проверка что-то нашла (другая будка, не все слоты памяти заняты). Совместимость у клиента
// проверяет сам человек по наклейкам на детали; там, где человек может перепутать, каталог
// отказывается — и этот совет скажет «перед покупкой узнайте модель и выберите её по списку,
// который даёт производитель», а не назовёт подменную деталь.
internal static class UpgradeSection
{
    public static Section Build(Ctx c)
    {
        var s = new Section { Id = "upgrades", Title = L.T("Варианты улучшения"),
            Help = L.T("Что можно улучшить в этом компьютере и что это даст на практике. Вариант появляется, только если программа уверена, что деталь подойдёт по разъёму и характеристикам. «Что изменится» — оценка для обычной работы, а не измерение.") };
        Memory(c, s);
        Disk(c, s);
        Battery(c, s);
        Cpu(c, s);
        Gpu(c, s);
        Wifi(c, s);
        // Counts groups, not items: a group counts when it holds an item titled "Вариант" whose
        // grade is Good. The "нет …" variants carry Grade.None and are left out. With n = 0 the
        // summary reads "улучшать нечего или нельзя".
        s.Summary = s.Groups.Count(g => g.Items.Any(i => i.Title == L.T("Вариант") && i.Grade == Grade.Good)) is var n && n > 0
            ? L.F("вариантов: {0}", n)
            : L.T("улучшать нечего или нельзя");
        return s;
    }

    private static Group G(string title) => new() { Title = title };

    /// <summary>
    /// Adds nothing when no modules were read. Otherwise the group is always added, even when one
    /// of the two early returns ends it after a "нет" variant. The replacement variant and its
    /// Advice appear only when every check in the large condition below passes.
    /// </summary>
    private static void Memory(Ctx c, Section sec)
    {
        var mem = MemorySection.Read(c);
        if (mem.Modules.Count == 0) return;
        var total = mem.Modules.Sum(m => m.Bytes);
        // Converts bytes to GiB by dividing by 2^30. Example: two 4 GiB modules give 8.0, which
        // Effect puts in its second tier.
        var totalGb = total / 1_073_741_824.0;
        var g = G(L.T("Оперативная память"));
        // The type and form of the first module stand for the whole set. This matches the
        // replacement check further down, which requires all modules to be identical.
        var m0 = mem.Modules[0];
        g.Items.Add(new Item(L.T("Сейчас"),
            Text.GiB(total) + (m0.Type != null ? " " + m0.Type : "")
            + (mem.UsedShare is double u ? L.F(", занято {0} %", Text.Num(u * 100, "0")) : ""),
            Confidence.Measured,
            L.T("Сколько памяти стоит и сколько занято в момент проверки. Занятость — снимок одного момента: смотрите при обычной работе клиента.")));
        // Fires only when every module is LPDDR. A mix of LPDDR and other types goes on to the
        // normal checks.
        if (mem.Modules.All(m => MemorySection.IsLp(m.Type)))
        {
            g.Items.Add(new Item(L.T("Вариант"), L.T("нет — память распаяна на плате"), Confidence.Vendor,
                L.T("Память LPDDR припаяна к плате: добавить или заменить нельзя."),
                Grade.None, L.T("правило: стандарт LPDDR не предусматривает съёмных планок")));
            sec.Groups.Add(g);
            return;
        }
        g.Items.Add(new Item(L.T("Что изменится"), Effect(totalGb), Confidence.Estimate,
            L.T("Оценка для обычной работы. Точно зависит от программ клиента.")));

        // A vendor objection overrides what the firmware tables report. The section shows the
        // objection text and its source, and gives no size suggestion.
        if (MemorySection.VendorObjection(c, mem.Slots, true) is { } no)
        {
            g.Items.Add(new Item(L.T("Вариант"), L.T("нет совета: ") + no.What, Confidence.Vendor,
                L.T("Справочник моделей по документам производителя противоречит тому, что сообщает прошивка, или знает, что память распаяна. Совет купить планки в таком случае был бы покупкой наугад."),
                Grade.None, no.Who));
            sec.Groups.Add(g);
            return;
        }
        // Two modules count as the same only when type, form and size all match. An unknown type
        // blocks the suggestion even when the modules are otherwise alike.
        var same = mem.Modules.Select(m => (m.Type, m.Form, m.Bytes)).Distinct().Count() == 1 && m0.Type != null;
        var slot = MemorySection.SlotForm(m0.Form);
        // Every slot must be occupied, and the speed, slot count, board maximum and slot form must
        // all be known. Installs of 32 GiB or more get no suggestion.
        if (same && slot != null && m0.Speed is { } spd && mem.Slots is { } slotCount && mem.Modules.Count == slotCount && mem.MaxKb > 0 && totalGb < 32)
        {
            // The suggestion doubles each module and fills every slot. Example: 2 × 4 GiB in 2
            // slots gives each = 8 GiB and all = 16 GiB.
            var each = m0.Bytes * 2;
            var all = each * slotCount;
            // MaxKb is in KiB, so it is multiplied by 1024 to compare it with a byte count.
            // Example: a 16 GiB maximum (16,777,216 KiB) accepts the 16 GiB from the example
            // above. A 12 GiB maximum would drop the suggestion silently, and the group would then
            // hold only the current state and its effect.
            if (all <= mem.MaxKb * 1024)
            {
                g.Items.Add(new Item(L.T("Вариант"), L.F("{0} × {1} {2} {3}, частота не ниже {4} МГц (итого {5})",
                        slotCount, Text.GiB(each), m0.Type, slot, spd, Text.GiB(all)),
                    Confidence.Measured,
                    L.T("Все слоты заняты, поэтому больше памяти — только заменой всех планок на большие. Тип и вид — как сейчас; частота не ниже нынешней; итог не больше, чем заявляет плата."),
                    Grade.Good,
                    L.T("тип, вид, частота, число слотов и максимум — из таблицы платы (измерено)")));
                g.Items.Add(new Item(L.T("После замены"), Effect(all / 1_073_741_824.0), Confidence.Estimate,
                    L.T("Оценка для обычной работы.")));
                // Recommended when at least 85 % is in use or less than 7.5 GiB is installed,
                // otherwise Optional. Form code 8 gets MemorySection.BeforeBuying's text; every
                // other form gets the under-the-lid warning.
                c.Report.Advice.Add(new Advice(mem.UsedShare is >= 0.85 || totalGb < 7.5 ? AdviceLevel.Recommended : AdviceLevel.Optional,
                    L.T("Больше оперативной памяти"),
                    L.F("{0} {1} ({2} × {3}, все слоты заняты)", Text.GiB(total), m0.Type, slotCount, Text.GiB(m0.Bytes)),
                    L.F("{0} × {1} {2} {3}, не ниже {4} МГц (итого {5}) — заменить все планки", slotCount, Text.GiB(each), m0.Type, slot, spd, Text.GiB(all)),
                    mem.UsedShare is >= 0.85 ? L.T("Память заполнена больше чем на 85 % уже при проверке.")
                    : totalGb < 7.5 ? L.T("Памяти меньше 8 ГБ — мало даже для Windows 11 с браузером.")
                    : totalGb < 16 ? L.T("Памяти меньше 16 ГБ — тесно для современного браузера и игр.")
                    : L.T("Сейчас памяти хватает; больше — запас для тяжёлых программ, множества вкладок и игр."),
                    Confidence.Measured, L.T("тип, вид, частота, число слотов и максимум — из таблицы платы (измерено)"),
                    m0.Form == 8
                        ? MemorySection.BeforeBuying(8)
                        : L.T("Таблица платы называет планки съёмными, но некоторые ноутбуки так же записывают и распаянную память — перед покупкой посмотрите под крышкой.")));
            }
        }
        sec.Groups.Add(g);
    }

    /// <summary>
    /// The tier limits sit below the nominal 8, 16 and 32 GB. An installed 8.0 GiB therefore lands
    /// in the "&lt; 15" tier, and 16.0 GiB in the "&lt; 31" tier. 32 GiB or more falls to the last
    /// text.
    /// </summary>
    private static string Effect(double gb) => gb switch
    {
        < 7.5 => L.T("Очень мало: Windows 11 и браузер занимают почти всё. Компьютер тормозит уже при нескольких вкладках."),
        < 15 => L.T("Хватает для почты, документов и браузера с несколькими вкладками. Тесно для 15+ вкладок одновременно и современных игр (многим нужно 16 ГБ)."),
        < 31 => L.T("Хватает для учёбы, офиса, браузера с десятками вкладок и большинства игр. Больше нужно для монтажа видео, больших фото и виртуальных машин."),
        _ => L.T("Много: хватает и для монтажа видео, и для виртуальных машин. Добавлять не нужно.")
    };

    /// <summary>
    /// Walks every physical disk but builds a group only for SATA hard disks, so a machine with
    /// none of them gets no disk group. The boot disk is located through MSFT_Disk, and the result
    /// decides between Recommended and Optional.
    /// </summary>
    private static void Disk(Ctx c, Section sec)
    {
        var phys = c.S.Get("root\\Microsoft\\Windows\\Storage", "MSFT_PhysicalDisk")?.Rows ?? [];
        // Takes the Number of the first MSFT_Disk row whose IsBoot parses as true. boot stays null
        // when the table is missing or no row is marked.
        string? boot = c.S.Get("root\\Microsoft\\Windows\\Storage", "MSFT_Disk")?.Rows.FirstOrDefault(r => Text.Bool(Text.Get(r, "IsBoot")) == true) is { } br ? Text.Get(br, "Number") : null;
        // anySsd is set when any disk has bus code 11 or 17 together with media code 4. It only
        // matters when the boot disk is unknown.
        var anySsd = phys.Any(x => Text.Int(Text.Get(x, "BusType")) is 11 or 17 && Text.Int(Text.Get(x, "MediaType")) == 4);
        foreach (var r in phys)
        {
            if (Text.Int(Text.Get(r, "BusType")) != 11 || Text.Int(Text.Get(r, "MediaType")) != 3) continue; // не SATA / не HDD
            // `windowsDisk` is true when this HDD is treated as the Windows disk. That
            // is the case when its DeviceId equals the boot disk Number. If no boot disk was
            // found, it is true only when no SSD was found at all.
            var windowsDisk = boot != null ? Text.Int(boot) == Text.Int(Text.Get(r, "DeviceId")) : !anySsd;
            // Size is printed only when it parses as a positive value. Otherwise both the
            // current-state text and the variant text leave the size out.
            var size = Text.Long(Text.Get(r, "Size"));
            var g = G(L.T("Диск ") + Text.Clean(Text.Get(r, "FriendlyName")));
            g.Items.Add(new Item(L.T("Сейчас"), L.T("жёсткий диск (HDD)") + (size is > 0 ? ", " + Text.DiskSize(size.Value) : ""), Confidence.Measured,
                L.T("Жёсткий диск с вращающимися пластинами — самая медленная деталь старого компьютера.")));
            // Desktops get the text about 3.5″ bays and adapter sleds plus the M.2 hint. Every
            // other kind gets the thickness hint instead.
            var isDesktop = c.Kind == DeviceKind.Desktop;
            g.Items.Add(new Item(L.T("Вариант"), L.T("SSD SATA 2,5″") + (size is > 0 ? L.F(" объёмом не меньше {0}", Text.DiskSize(size.Value)) : ""),
                Confidence.Measured,
                isDesktop
                    ? L.T("Подключение SATA — как у нынешнего диска, кабели те же. Если старый диск размером 3,5″ (так обычно в настольном корпусе), новый 2,5″ ставится в тот же отсек через переходные салазки. Если на плате есть свободный разъём M.2 — можно поставить и более быстрый SSD NVMe: есть ли разъём, смотрите в инструкции платы.")
                    : L.T("Подключение SATA и размер 2,5″ — как у нынешнего диска. Толщину (7 или 9,5 мм) посмотрите на старом диске."),
                Grade.Good, L.T("подключение и тип — из сведений диска (измерено)")));
            g.Items.Add(new Item(L.T("Что изменится"), windowsDisk
                ? L.T("Windows загружается в 3–5 раз быстрее, программы открываются заметно быстрее, компьютер тише и не боится ударов.")
                : L.T("Файлы на этом диске открываются и копируются быстрее, компьютер тише и не боится ударов. Windows быстрее не станет, если она уже на SSD."),
                Confidence.Estimate, L.T("Оценка: самое заметное ускорение старого компьютера.")));
            c.Report.Advice.Add(new Advice(windowsDisk ? AdviceLevel.Recommended : AdviceLevel.Optional,
                L.T("Заменить жёсткий диск на SSD"),
                L.T("жёсткий диск (HDD)"),
                isDesktop ? L.T("SSD SATA 2,5″ того же или большего объёма; в отсек 3,5″ — через переходные салазки") : L.T("SSD SATA 2,5″ того же или большего объёма; толщина — как у старого"),
                windowsDisk ? L.T("Жёсткий диск — главная причина медленной работы старого компьютера.")
                : boot != null ? L.T("Windows стоит на другом диске, а этот жёсткий диск — для файлов: замена ускорит только работу с файлами на нём.")
                : L.T("В компьютере есть и SSD. Если Windows стоит на нём, жёсткий диск — только для файлов, и замена ускорит лишь работу с ними."),
                Confidence.Measured, L.T("подключение и тип — из сведений диска (измерено)"),
                L.T("Сначала перенесите данные клиента и Windows на новый диск (клонирование).")));
            sec.Groups.Add(g);
        }
    }

    /// <summary>
    /// Uses only the first battery parsed from the battery report and adds no Advice entry. The
    /// group appears only for usable readings with at least 20 % wear.
    /// </summary>
    private static void Battery(Ctx c, Section sec)
    {
        var bat = BatterySection.Parse(c.S.BatteryReportXml).FirstOrDefault();
        // Returns when design or full capacity is missing or not positive, when the readings are
        // flagged Relative, or when full exceeds design. Any of these would make the wear figure
        // meaningless.
        if (bat is null || bat.Design is not > 0 || bat.Full is not > 0 || bat.Relative || bat.Full > bat.Design) return;
        // Example: design 50,000 and full 35,000 give wear 0.30. The current-state line divides by
        // 1000 and shows "35.0 Вт·ч из 50.0 (износ 30 %)".
        var wear = 1.0 - (double)bat.Full.Value / bat.Design.Value;
        if (wear < 0.2) return; // батарея и так нормальная — новую продавать рано
        var g = G(L.T("Батарея"));
        g.Items.Add(new Item(L.T("Сейчас"), L.F("{0} Вт·ч из {1} (износ {2} %)", Text.Num(bat.Full.Value / 1000.0, "0.0"), Text.Num(bat.Design.Value / 1000.0, "0.0"), Text.Num(wear * 100, "0")),
            Confidence.Measured, L.T("Ёмкость по оценке контроллера батареи и паспортная ёмкость.")));
        // When CodeOk accepts the Id, it is named as the exact part and the item is Measured.
        // Otherwise the item is Manual and the reader is sent to the label.
        var coded = BatterySection.CodeOk(bat.Id);
        g.Items.Add(new Item(L.T("Вариант"), coded ? L.T("батарея с кодом ") + bat.Id : L.T("батарея по коду с наклейки старой"),
            coded ? Confidence.Measured : Confidence.Manual,
            L.T("Батарею подбирают только по коду детали или по списку совместимых у производителя ноутбука."),
            Grade.Good, coded ? L.T("код батареи прочитан из её контроллера") : L.T("контроллер батареи не сообщил код детали — смотрите наклейку на батарее")));
        // The gain is the new-to-current capacity ratio minus one: 1 / (1 − 0.30) − 1 ≈ 0.43,
        // shown as 43 %.
        g.Items.Add(new Item(L.T("Что изменится"), L.F("Время работы без зарядки — примерно на {0} % больше, чем сейчас.", Text.Num((1 / (1 - wear) - 1) * 100, "0")),
            Confidence.Estimate, L.T("Оценка по ёмкости: новая батарея держит столько, сколько написано на её наклейке.")));
        sec.Groups.Add(g);
    }
    private static void Wifi(Ctx c, Section sec)
    {
        // A group is added for each internal adapter whose name maps to Wi-Fi 4 or 5 and for which
        // IsCnvi returns exactly false. An unknown CNVi result (null) gives no group.
        foreach (var name in NetworkSection.InternalWifi(c))
        {
            var std = NetworkSection.Standard(name);
            if (std == null) continue;
            if ((std.StartsWith("Wi-Fi 4") || std.StartsWith("Wi-Fi 5")) && c.Wifi.IsCnvi(name) is false)
            {
                var g = G("Wi-Fi: " + name);
                g.Items.Add(new Item(L.T("Сейчас"), std, Confidence.Vendor, L.T("Поколение Wi-Fi определено по названию карты.")));
                g.Items.Add(new Item(L.T("Вариант"), c.IsLaptop
                    ? L.T("если под крышкой съёмная карта M.2 2230 с ключом E — карта Wi-Fi 6E с подключением PCIe (например, Intel AX210)")
                    : L.T("карта Wi-Fi 6E с подключением PCIe (например, Intel AX210): в разъём M.2 с ключом E на плате или на переходнике в слот PCIe"),
                    Confidence.Manual, c.IsLaptop
                        ? L.T("Карта обычная (не CNVi), поэтому её можно заменить на обычную карту новее. Но разъём по названию не узнать: у старых ноутбуков бывает половинка mini PCIe, у тонких карта впаяна. Некоторые BIOS (старые Lenovo, HP) пускают только карты из своего списка.")
                        : L.T("Карта обычная (не CNVi), поэтому её можно заменить на обычную карту новее. Но разъём по названию не узнать: карта бывает в разъёме M.2 на плате, на переходнике в слоте PCIe или впаяна. Некоторые BIOS (старые Lenovo, HP) пускают только карты из своего списка."),
                    Source: c.Wifi.SourceText));
                g.Items.Add(new Item(L.T("Что изменится"), L.T("С роутером Wi-Fi 6 или 6E — быстрее и стабильнее связь, особенно где рядом много сетей; заодно новее Bluetooth. Со старым роутером разницы почти нет."),
                    Confidence.Estimate, L.T("Оценка: польза зависит от роутера клиента.")));
                sec.Groups.Add(g);
            }
        }
        // The "no Wi-Fi" group is for desktops only. It needs both an empty internal list and
        // AnyWifi to be exactly false, so an external adapter or an unknown result suppresses it.
        if (c.Kind == DeviceKind.Desktop && NetworkSection.InternalWifi(c).Count == 0 && NetworkSection.AnyWifi(c) == false)
        {
            var g = G("Wi-Fi");
            g.Items.Add(new Item(L.T("Сейчас"), L.T("нет"), Confidence.Measured, L.T("Windows не видит ни одной карты Wi-Fi. Компьютер подключается к сети кабелем.")));
            g.Items.Add(new Item(L.T("Вариант"), L.T("если нужен Wi-Fi — карта Wi-Fi в слот PCIe или USB-адаптер"), Confidence.Manual,
                L.T("Карта в слот PCIe x1 (с антеннами сзади корпуса) ловит лучше; USB-адаптер ставится без вскрытия корпуса. Свободный слот PCIe смотрите в корпусе или в инструкции платы.")));
            sec.Groups.Add(g);
        }
    }

    // Разъём процессора: для замены важен сам разъём, а не модель платы (по модели невозможно
    // проверить, подходят ли процессоры, которых ты никогда не видел).
    internal static string? Socket(Ctx c)
    {
        var p = c.Wmi("Win32_Processor")?.Rows.FirstOrDefault();
        var s = Text.Clean(p != null ? Text.Get(p, "SocketDesignation") : null);
        // The LGA branch is anchored only at the start, so trailing text after the digits is
        // allowed. The AMD and server branch must match the whole string.
        if (s != null && Regex.IsMatch(s, @"^(FC)?LGA\s?\d{3,4}|^(Socket\s)?(AM\d\+?|FM\d\+?|sTRX4|sWRX8|TR4|SP\d)$", RegexOptions.IgnoreCase))
            return s;
        // Falls back to the CPU package name only when the processor is known not to be soldered
        // and the name is non-empty. Otherwise it returns null, and the caller uses its generic
        // wording.
        return c.Cpu?.Soldered == false && c.Cpu.Package is { Length: > 0 } pkg ? pkg : null;
    }

    /// <summary>
    /// Desktop only. Lists the adapters that are not root-enumerated and for which Integrated
    /// returns exactly false, so an unknown answer leaves the adapter out. No group is added when
    /// none remain.
    /// </summary>
    private static void Gpu(Ctx c, Section sec)
    {
        if (c.Kind != DeviceKind.Desktop) return;
        var gpus = (c.Wmi("Win32_VideoController")?.Rows ?? [])
            .Where(r => !(Text.Get(r, "PNPDeviceID") ?? "").StartsWith("ROOT\\", StringComparison.OrdinalIgnoreCase))
            .Select(r => (Text.Clean(Text.Get(r, "Name")), Text.Get(r, "PNPDeviceID")))
            .Where(x => x.Item1 != null && GpuSection.Integrated(x.Item1, x.Item2 ?? "") == false).ToList();
        if (gpus.Count == 0) return;
        var g = G(L.T("Видеокарта"));
        g.Items.Add(new Item(L.T("Сейчас"), string.Join(", ", gpus.Select(x => x.Item1)), Confidence.Measured,
            L.T("Отдельная видеокарта по сведениям Windows.")));
        g.Items.Add(new Item(L.T("Вариант"), L.T("замена возможна — подбирать по корпусу и блоку питания"), Confidence.Manual,
            L.T("Перед покупкой проверьте руками: мощность блока питания и его разъёмы питания видеокарты (6, 8 или 16 контактов); длину и толщину новой карты — помещается ли она в корпус; слот PCIe x16 на плате. В фирменных компактных корпусах (Dell, HP, Lenovo) часто подходят только низкопрофильные карты.")));
        sec.Groups.Add(g);
    }

    /// <summary>
    /// Needs at least one core entry. Cores in the highest EfficiencyClass count as "big" and all
    /// the rest as "little". Example: 6 cores of class 1 and 8 of class 0 give big = 6, little = 8.
    /// </summary>
    private static void Cpu(Ctx c, Section sec)
    {
        if (c.S.Cores is not { Count: > 0 } cores) return;
        int maxClass = cores.Max(x => x.EfficiencyClass), big = cores.Count(x => x.EfficiencyClass == maxClass);
        int little = cores.Count - big, threads = cores.Sum(x => x.Threads);
        var g = G(L.T("Процессор — что он может"));
        string sen = little > 0
            ? L.F("Мощных ядер: {0}, экономичных: {1}, потоков всего: {2}. Мощные ядра делают тяжёлую работу (игры, монтаж), экономичные — фоновые задачи. Поток — не ядро: второй поток мощного ядра добавляет примерно 20–30 % скорости, а не вдвое.", big, little, threads)
            : L.F("Ядер: {0} (все одинаковые), потоков: {1}. Поток — не ядро: второй поток ядра добавляет примерно 20–30 % скорости, а не вдвое.", big, threads);
        g.Items.Add(new Item(L.T("Сейчас"), sen, Confidence.Measured, L.T("Разделение на мощные и экономичные ядра — по сведениям Windows.")));
        // The suitability tier depends only on the big-core count (≥ 6, ≥ 4, otherwise the basic
        // tier). Threads and little cores do not affect it.
        g.Items.Add(new Item(L.T("Для чего хватает"), big >= 6
            ? L.T("Монтаж видео, современные игры (если видеокарта позволяет), программирование, всё остальное.")
            : big >= 4
            ? L.T("Учёба, офис, браузер, фото, большинство игр (в играх обычно важнее видеокарта). Монтаж видео — медленнее.")
            : L.T("Почта, документы, браузер, видео. Для игр и монтажа слабоват."), Confidence.Estimate, L.T("Оценка по числу мощных ядер для обычной работы.")));
        // The soldered verdict is checked first, and only for compact devices. A desktop that is
        // not compact gets the socket-based text. A device that is neither desktop nor compact
        // gets no "Вариант" item at all, only the state and suitability lines.
        if (c.Compact && CpuSection.Soldered(c) is { Item1: true } so)
            g.Items.Add(new Item(L.T("Вариант"), L.T("нет — процессор припаян к плате"), Confidence.Vendor,
                L.T("Процессор этого ноутбука припаян к плате. Если ноутбук тормозит — смотрите память, диск и охлаждение."), Grade.None, so.Item2));
        else if (c.Kind == DeviceKind.Desktop)
        {
            // Joins the baseboard Manufacturer and Product, dropping the ones that are missing. An
            // empty result drops the parenthesised board name from the help text.
            var board = string.Join(" ", new[] { "Manufacturer", "Product" }.Select(k => Text.Clean(c.Wmi("Win32_BaseBoard")?.Rows.FirstOrDefault() is { } b ? Text.Get(b, k) : null)).OfType<string>());
            g.Items.Add(new Item(L.T("Вариант"), (Socket(c) is { } s ? L.F("замена возможна в пределах разъёма {0}", s) : L.T("замена возможна в пределах разъёма платы")) + L.T(" — по списку процессоров платы"),
                Confidence.Manual,
                L.T("Какие процессоры подходят, решает не только разъём, но и плата: список поддерживаемых процессоров — на сайте производителя платы") + (board.Length > 0 ? " (" + board + ")" : "") + L.T(". Для более нового процессора часто нужно сначала обновить BIOS платы. Охлаждение должно быть рассчитано на тепловыделение нового процессора."), Grade.None));
        }
        else if (c.Compact)
            g.Items.Add(new Item(L.T("Вариант"), L.T("не советуется — проверить по сервисной инструкции модели"), Confidence.Manual,
                L.T("У старых ноутбуков процессор бывает в разъёме, но подходящий по плате, BIOS и охлаждению выбрать без инструкции модели нельзя — программа такой замены не советует. Если ноутбук тормозит — смотрите память, диск и охлаждение."), Grade.None));
        sec.Groups.Add(g);
    }
}
