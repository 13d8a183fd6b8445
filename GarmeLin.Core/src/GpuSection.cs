/*
 * Builds the graphics-card section from WMI video-controller rows. Each hardware adapter becomes a
 * group with its kind, whether it can be replaced, video memory, PCIe link, driver and device
 * state. Kind comes from Integrated and Kind, which read the PnP vendor code and the card name.
 * AddVram and AddPcie look up extra snapshot data (driver registry entries, PCI link widths) by
 * the same PnP ID. Advice also goes into the shared report: one entry per code-43 card, an
 * optional lane-width entry from AddPcie, and one laptop no-replacement entry after the loop.
 */
namespace GarmeLin.Core;

using System.Text.RegularExpressions;

/// <summary>Видеокарты: встроенная или отдельная + объём памяти + драйвер.</summary>
internal static class GpuSection
{
    private const long WmiCap = 0xFFE00000; // WMI AdapterRAM cap (~4094 MB)

    public static Section Build(Ctx c)
    {
        var s = new Section { Id = "gpu", Title = L.T("Видеокарты"),
            Help = L.T("Видеокарта рисует изображение. В компьютерах бывает встроенная (часть процессора, для обычной работы) и отдельная (мощная, для игр и графики). Здесь — какие стоят, сколько у них памяти и какой драйвер.") };
        var r = c.Wmi(@"Win32_VideoController");
        // Rows whose PnP ID starts with ROOT\ are dropped, so root-enumerated devices never count
        // as cards. A null WMI result is treated as an empty list.
        var rows = (r?.Rows ?? []).Where(row => !(Text.Get(row, "PNPDeviceID") ?? "").StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase)).ToList();
        // With no rows left, the section holds one "missing" item and a failure summary, and no
        // per-card groups or advice are produced.
        if (rows.Count == 0) { s.Items.Add(Ctx.Missing(L.T("Видеокарты"), L.T("Windows не выдала список видеокарт."), r)); s.Summary = L.T("не удалось прочитать"); return s; }

        var names = new List<string>();
        var summary = new List<string>();
        // These flags gather facts across all cards, so the single laptop advice after the loop
        // can be worded for one card or for both kinds.
        bool hasIntegrated = false, discreteOnLaptop = false;
        // Source note shared by the in-loop "cannot replace" findings and the closing advice.
        var NoMxm = L.T("правило: видеокарты ноутбуков распаяны на плате; модуль MXM встречается редко");
        foreach (var row in rows)
        {
            var name = Text.Clean(Text.Get(row, "Name")) ?? L.T("видеокарта");
            names.Add(name);
            var pnp = Text.Get(row, "PNPDeviceID") ?? "";
            var g = new Group { Title = name };

            // Kind is compared below by its localized string, so both sides must pass the same
            // literal through L.T. A null kind means the vendor or name was not recognised, and it
            // skips the replacement and PCIe items.
            var kind = Kind(name, pnp);
            if (kind == L.T("встроенная")) hasIntegrated = true;
            g.Items.Add(kind != null
                ? new Item(L.T("Вид"), kind, Confidence.Vendor,
                    L.T("Встроенная видеокарта — часть процессора, своей памяти у неё нет: она берёт часть оперативной. Отдельная — своя микросхема со своей быстрой памятью. Определено по производителю и названию."),
                    Grade.None, L.T("правило: производитель по коду устройства PCI и серия в названии"))
                : new Item(L.T("Вид"), L.T("не удалось определить"), Confidence.NotReported, L.T("Не удалось понять по названию, встроенная это видеокарта или отдельная.")));
            summary.Add(kind != null ? name + " (" + kind + ")" : name);
            // A card counts as a laptop part if the machine is a laptop or the name looks mobile.
            // For example, "GTX 1060M" matches \b[A-Z]?\d{3,4}M\b, while "RTX 3060" does not.
            bool laptopGpu = c.IsLaptop || Regex.IsMatch(name, @"Laptop|Mobile|Max-Q|\b[A-Z]?\d{3,4}M\b", RegexOptions.IgnoreCase);
            // Laptop discrete cards get no advice of their own. One shared advice is added after
            // the loop instead.
            if (kind == L.T("отдельная") && laptopGpu) discreteOnLaptop = true;
            // Планшеты и ноутбуки: видеокарта везде распаяна, объяснение добавляет саммари (одно на все); компактные столы — сами.
            if (c.Compact && kind == L.T("отдельная") && !laptopGpu)
                g.Items.Add(new Item(L.T("Замена"), L.T("проверить по инструкции модели"), Confidence.Manual, L.T("У моноблоков и мини-ПК отдельная видеокарта бывает и распаянной на плате, и сменной картой в разъёме. Как у этой модели — по её сервисной инструкции или вскрытием.")));
            else if (c.Compact && kind != null)
                g.Items.Add(kind == L.T("встроенная")
                    ? new Item(L.T("Замена"), L.T("невозможна — часть процессора"), Confidence.Vendor, L.T("Встроенная видеокарта находится внутри процессора, а процессор ноутбука припаян к плате. Отдельно её не заменить."), Grade.None, NoMxm)
                    : new Item(L.T("Замена"), L.T("невозможна — микросхема распаяна на плате"), Confidence.Vendor, L.T("В ноутбуках отдельная видеокарта — микросхема, припаянная к плате. Заменить её на более мощную нельзя (кроме редких моделей со сменным модулем MXM). Для мощной графики есть только внешняя видеокарта через разъём Thunderbolt/USB4 — если он есть."), Grade.None, NoMxm));

            // AddVram runs for every card, including unknown kinds; AddPcie runs only for discrete
            // ones.
            AddVram(c, g, row, pnp, kind);
            if (kind == L.T("отдельная")) AddPcie(c, g, pnp, name);
            var drv = Text.Clean(Text.Get(row, "DriverVersion"));
            // The driver date is appended only when WmiDate can parse it; otherwise just the
            // version is shown.
            if (drv != null)
                g.Items.Add(new Item(L.T("Драйвер"), drv + (Text.WmiDate(Text.Get(row, "DriverDate")) is { } dd ? L.T(" от ") + Text.Date(dd) : ""), Confidence.Measured,
                    L.T("Версия и дата драйвера — программы, через которую Windows управляет видеокартой. Очень старый драйвер бывает причиной вылетов игр и артефактов. Драйвер берут с сайта производителя компьютера или видеокарты.")));
            var status = Text.Get(row, "Status");
            // A positive Config Manager error code takes precedence over Status, with text and
            // grade from DevicesSection.Problem. A code of 0 or an unparsable value falls through
            // to the Status branch.
            if (Text.Int(Text.Get(row, "ConfigManagerErrorCode")) is { } ce && ce > 0)
            {
                var (cfgText, cfgGrade) = DevicesSection.Problem(ce);
                g.Items.Add(new Item(L.T("Состояние"), L.T("ошибка устройства, код ") + ce + " — " + cfgText, Confidence.Measured,
                    L.T("Windows сообщает об ошибке видеокарты (код из диспетчера устройств). Код 43 — устройство сообщило о сбое: сначала полностью переустановите драйвер, затем проверьте видеокарту под нагрузкой; неисправность самой видеокарты или её питания — только если сбой остаётся. Код 22 — видеокарту отключили вручную в диспетчере устройств. Код 28 — нет драйвера."),
                    cfgGrade));
                // Code 43 also raises report-level advice, one entry for each affected card.
                if (ce == 43)
                    c.Report.Advice.Add(new Advice(AdviceLevel.Recommended,
                        L.T("Видеокарта сообщает о сбое (код 43) — сначала драйвер"), name,
                        L.T("Удалить драйвер видеокарты полностью и поставить свежий с сайта производителя компьютера или видеокарты. Если код 43 остаётся — проверить видеокарту под нагрузкой и её температуру."),
                        L.T("Windows остановила видеокарту: устройство сообщило о сбое (код 43)."),
                        Confidence.Measured, "Microsoft: Device Manager error codes (learn.microsoft.com)",
                        L.T("Менять видеокарту или плату по одному коду 43 нельзя: часто его даёт драйвер.")));
            }
            else if (status != null)
                g.Items.Add(new Item(L.T("Состояние"), status == "OK" ? L.T("работает") : status, Confidence.Measured, L.T("Состояние устройства по данным Windows."), status == "OK" ? Grade.Good : Grade.Warning));
            // The group is added even when only the Kind item could be filled.
            s.Groups.Add(g);
        }

        if (c.S.Events is { } ge)
        {
            // If the snapshot time is unset (default), the current clock is used, so the 90-day
            // window is normally measured from when the data was taken.
            var now = c.S.TakenAtUtc == default ? DateTime.UtcNow : c.S.TakenAtUtc;
            // Counts blue screens at most 90 days old whose code is video-related; entries without
            // a code are skipped. For example, crashes 30 and 120 days old give a count of 1.
            var vidBsod = EventsSection.Bsods(ge).Count(b => (now - b.Utc).TotalDays <= 90 && b.Code is { } s0 && EventsSection.IsVideo(s0));
            if (vidBsod > 0)
                s.Items.Add(new Item(L.T("Синие экраны из-за видео за 3 месяца"), vidBsod + L.T(" — подробно в разделе «Сбои Windows»"), Confidence.Measured,
                    L.T("Аварийные остановки Windows с кодами видеоподсистемы. Код не говорит, какая из видеокарт дала сбой. Чаще всего причина — драйвер; реже перегрев или неисправность видеокарты."), Grade.Warning));
        }
        // The no-replacement advice is emitted once per machine, and only on compact devices where
        // a discrete laptop card was seen. hasIntegrated switches the wording to cover both cards,
        // and the subject lists every card from summary.
        if (c.Compact && discreteOnLaptop)
        {
            bool both = hasIntegrated;
            c.Report.Advice.Add(new Advice(AdviceLevel.NotNeeded,
                both ? L.T("Видеокарты — замена невозможна (обе)") : L.T("Видеокарта — замена невозможна"),
                string.Join(", ", summary),
                L.T("Не менять"),
                (both ? L.T("Ни одну не заменить: встроенная — часть процессора, отдельная — микросхема, припаянная к плате.") : L.T("Видеокарта распаяна на плате.")) + " " + L.T("При артефактах и перегреве помогает чистка системы охлаждения, а при неисправности самой микросхемы — ремонт платы, а не замена карты."),
                Confidence.Vendor, NoMxm));
        }
        // All card names are joined, so two cards give "A + B".
        s.Summary = string.Join(" + ", names);
        return s;
    }

    /// <summary>integrated / discrete / null, by vendor + name.</summary>
    internal static string? Kind(string name, string pnp) =>
        Integrated(name, pnp) is { } integrated ? (integrated ? L.T("встроенная") : L.T("отдельная")) : null;

    /// <summary>true — integrated, false — discrete, null — unknown.</summary>
    internal static bool? Integrated(string name, string pnp)
    {
        // Upper-casing both strings makes every substring and regex check below case-insensitive.
        var u = name.ToUpperInvariant();
        var p = pnp.ToUpperInvariant();
        if (p.Contains("VEN_10DE")) return false; // NVIDIA: всё дискретное (Max-Q — тоже отдельная)
        // For this vendor, a name like "ARC A770" or "ARC PRO B50" (Arc, then A or B and 2–3
        // digits, optional M) is discrete. Any other name, such as plain "ARC GRAPHICS", is
        // treated as integrated.
        if (p.Contains("VEN_8086"))
            return !Regex.IsMatch(u, @"\bARC(\(TM\))?\s+(PRO\s+)?[AB]\d{2,3}M?\b"); // Arc A/B — дискретные, Arc без буквы — графика процессора
        // For this vendor the tests run in order: VEGA (but not "VEGA M") means integrated,
        // product-family markers mean discrete, numbered HD/R5–R9 models mean discrete, and
        // anything left falls back to integrated.
        if (p.Contains("VEN_1002"))
        {
            if (u.Contains("VEGA") && !u.Contains("VEGA M")) return true; // графика процессоров Ryzen / APU
            if (u.Contains("RX ") || u.Contains(" PRO W") || u.Contains(" WX ") || u.Contains("FIREPRO") || u.Contains(" R9 ")) return false;
            // "HD 7850" matches, but "HD 8610G" does not, because the lookahead rejects a trailing
            // G. "R7 250X" matches the second pattern.
            if (Regex.IsMatch(u, @"\bHD \d{4}(?!G)\b") || Regex.IsMatch(u, @"\bR[579] \d{3}X?\b")) return false;
            return true; // Radeon(TM) Graphics, R3/R4/R5
        }
        // An unrecognised vendor yields null, which Kind turns into an unknown kind.
        return null;
    }

    /// <summary>PCIe lane width and generation; a shortfall is flagged only on desktops.</summary>
    private static void AddPcie(Ctx c, Group g, string pnp, string name)
    {
        var links = c.S.PciLinks; if (links is null) return;
        // The link entry is found by applying PciLinks.Key to the PnP ID. Without link data, a
        // matching entry, or a current width, no PCIe item is added.
        var link = links.FirstOrDefault(x => x.Id == PciLinks.Key(pnp)); if (link?.Width is not { } w) return;
        var linkHelp = L.T("По скольким линиям видеокарта обменивается данными с процессором и какого они поколения. Больше линий и новее поколение — быстрее обмен. В простое поколение законно снижается для экономии энергии — сравнивать его имеет смысл только под нагрузкой.");
        // below stays false when the card's maximum width is unknown, so the comparison text and
        // the warning are skipped.
        bool below = link.MaxWidth is { } mw && w < mw; // карта готова на больше — сравнение этого стоит
        // For example, a current width of 8 with a maximum of 16 appends the "of ×16 possible"
        // suffix. If Gen returns null, the text starts with plain "PCIe".
        var speed = (PciLinks.Gen(link.Speed) is { } gen ? "PCIe " + gen + " " : "PCIe ") + "×" + w + (below ? L.F(" из ×{0} возможных", link.MaxWidth!.Value) : "");
        // When the slot itself is no wider than the current link, the narrower link is by design
        // and is explained rather than flagged.
        bool atPortMax = link.PortMaxWidth is { } pmw && w >= pmw;
        // Only desktops are flagged. Card ×16, link ×8, port ×8 means at port max, so no warning.
        // If the port maximum is unknown, atPortMax is false and a desktop is flagged.
        bool deficient = below && c.Kind == DeviceKind.Desktop && !atPortMax;
        g.Items.Add(new Item(L.T("Линия PCIe"), speed, Confidence.Measured,
            linkHelp + (below
                ? " " + (atPortMax
                    ? L.F("Разъём, в котором стоит карта, сам рассчитан на ×{0}: так устроены процессор или плата — переставлять некуда, это не неисправность.", link.PortMaxWidth!.Value)
                    : deficient
                        ? L.T("Видеокарта работает на меньшем числе линий, чем умеет. Частые причины: карта стоит не в верхнем разъёме ×16 (нижние часто подключены четырьмя линиями), подключена через переходник (райзер) или грязные контакты разъёма.")
                        : L.T("У ноутбуков и компактных компьютеров видеокарту часто подключают меньшим числом линий по схеме платы — это не неисправность."))
                : ""),
            deficient ? Grade.Warning : Grade.None));
        // The advice is Recommended when the port is known to be wider than the link, and Optional
        // when the port maximum is unknown.
        if (deficient)
            c.Report.Advice.Add(new Advice(link.PortMaxWidth is not null ? AdviceLevel.Recommended : AdviceLevel.Optional, L.T("Видеокарта работает на неполной линии PCIe"), L.F("{0}: ×{1} из ×{2}", name, w, link.MaxWidth!.Value),
                L.T("Переставить видеокарту в верхний разъём ×16 (ближе к процессору), убрать переходник, если он есть, осмотреть и почистить контакты."),
                L.T("На неполной линии видеокарта получает данные медленнее — в играх это бывает заметно. Исправление обычно без покупки деталей."),
                Confidence.Measured, L.T("число линий сейчас и наибольшее — по сведениям Windows (измерено)"),
                L.T("Сначала посмотрите инструкцию платы: на некоторых платах второй разъём ×16 подключён только четырьмя линиями, а при занятом гнезде M.2 линии делятся. Если карта уже в верхнем разъёме и без переходника — так устроены процессор или плата (у части процессоров со встроенной графикой линий для видеокарты меньше), и ничего делать не нужно.")));
    }

    /// <summary>
    /// Shared base help for every video-memory item; the discrete branches append source-specific
    /// notes.
    /// </summary>
    private static string VramHelp => L.T("Собственная память видеокарты. Чем её больше, тем лучше для игр с высокими настройками и работы с графикой. У встроенной видеокарты своей памяти нет — она берёт часть оперативной.");

    /// <summary>Integrated → a finding with no scale. Discrete → the real size from the driver's registry entry; the
    /// WMI AdapterRAM (4 GB max in its 32-bit form) only when the registry has nothing for that card.</summary>
    private static void AddVram(Ctx c, Group g, Dictionary<string, string> r, string pnp, string? kind)
    {
        // Integrated cards return early without reading the registry or WMI.
        if (kind == L.T("встроенная"))
        {
            g.Items.Add(new Item(L.T("Видеопамять"), L.T("своей нет — берёт часть оперативной"), Confidence.Vendor, VramHelp, Grade.None, L.T("правило: встроенная видеокарта использует оперативную память")));
            return;
        }
        // Uses the first registry entry whose non-empty MatchingDeviceId is a case-insensitive
        // prefix of this card's PnP ID.
        var reg = c.S.GpuRegistry?.FirstOrDefault(x => x.MatchingDeviceId is { Length: > 0 } m && pnp.StartsWith(m, StringComparison.OrdinalIgnoreCase));
        if (reg?.MemorySizeBytes is { } bytes && bytes > 0)
        {
            g.Items.Add(new Item(L.T("Видеопамять"), Text.GiB(bytes), Confidence.Measured, VramHelp + L.T(" Прочитано из сведений драйвера (без ограничения в 4 ГБ, которое есть у старого способа Windows)."), Grade.None));
            return;
        }
        // At or above WmiCap the WMI value is treated as clipped, so only "4 GB or more" is shown,
        // at NotReported confidence.
        if (Text.Long(Text.Get(r, "AdapterRAM")) is { } ram && ram >= WmiCap)
        {
            g.Items.Add(new Item(L.T("Видеопамять"), L.T("4 ГБ или больше"), Confidence.NotReported, VramHelp + L.T(" Точное число прочитать не удалось: старый способ Windows не показывает больше 4 ГБ. Посмотрите в программе производителя видеокарты или по модели.")));
            return;
        }
        // Below the cap, a positive value is shown as measured. A zero, missing or unparsable
        // value gives "not reported".
        if (Text.Long(Text.Get(r, "AdapterRAM")) is { } ram2 && ram2 > 0)
            g.Items.Add(new Item(L.T("Видеопамять"), Text.GiB(ram2), Confidence.Measured, VramHelp));
        else
            g.Items.Add(new Item(L.T("Видеопамять"), L.T("не сообщается"), Confidence.NotReported, VramHelp));
    }
}
