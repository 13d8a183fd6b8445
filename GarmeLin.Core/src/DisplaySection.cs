/*
 * Builds the "display" report section from WMI monitor data. For each monitor listed by
 * WmiMonitorID, it pairs the stored EDID and the connection parameters by instance name, then
 * decodes the maker, panel code, size, native mode, colour depth and date into one group of items.
 * AddLink and AddMode add rows about which adapter drives that output and which mode Windows is
 * using, and they may push advice into c.Report.Advice. If no monitor got a live mode from
 * DisplayLinks, Build compares the first Win32_VideoController reporting a refresh rate against
 * the native mode of the internal panel or the only monitor. InternalPanelYear reuses the same
 * pairing to read the built-in panel's EDID year.
 */
using System.Text;

namespace GarmeLin.Core;

/// <summary>
/// The display section: actual (measured) vs connected (EDID).
/// </summary>
internal static class DisplaySection
{
    // EDID three-letter maker ids and the panel makers' names.
    static readonly Dictionary<string, string> Makers = new()
    {
        ["AUO"] = "AU Optronics", ["BOE"] = "BOE", ["LGD"] = "LG Display",
        ["SDC"] = "Samsung Display", ["SEC"] = "Samsung", ["SHP"] = "Sharp",
        ["CMN"] = "Innolux (Chimei)", ["IVO"] = "InfoVision", ["NCP"] = "Panda",
        ["CSO"] = "CSOT", ["TMA"] = "Tianma", ["LEN"] = "Lenovo",
        ["HWP"] = "HP", ["DEL"] = "Dell", ["SAM"] = "Samsung", ["GSM"] = "LG",
        ["ACR"] = "Acer", ["AUS"] = "ASUS", ["BNQ"] = "BenQ", ["PHL"] = "Philips",
        ["APP"] = "Apple",
    };

    /// <summary>Which output connector a value names: the (name, internal) pair for WmiMonitorConnectionParams.VideoOutputTechnology.</summary>
    static (string Name, bool Internal)? Output(long? v) => v switch
    {
        0 => (L.T("внешний, через VGA"), false),
        4 => (L.T("внешний, через DVI"), false),
        5 => (L.T("внешний, через HDMI"), false),
        6 => (L.T("встроенный экран (LVDS, старый интерфейс)"), true),
        10 => (L.T("внешний, через DisplayPort / USB-C"), false),
        11 => (L.T("встроенный экран (eDP)"), true),
        13 => (L.T("встроенный экран (UDI)"), true),
        15 => (L.T("беспроводной (Miracast)"), false),
        0x80000000 => (L.T("встроенный экран компьютера"), true),
        _ => null,
    };

    /// <summary>
    /// Whether a raw connector value names the built-in panel.
    /// </summary>
    public static bool IsInternal(long? v) => Output(v)?.Internal == true;

    /// <summary>
    /// Adds the "outputs image" row naming the adapter that drives this monitor instance. The panel
    /// flag picks the explanation text, and only a non-panel monitor can be flagged. On a desktop,
    /// a monitor driven by the integrated adapter is warned about and advised on when no active
    /// output uses a discrete adapter and a discrete one is present.
    /// </summary>
    static void AddLink(Ctx c, Group g, string inst, bool panel = true)
    {
        var links = c.S.DisplayLinks;
        // Without DisplayLinks no row is added at all, unlike a monitor with no matching link,
        // which gets a "not reported" row below.
        if (links is null) return;
        var why = panel
            ? L.T("Видеокарта, к которой шлейфом подключена матрица. В ноутбуках с двумя видеокартами матрицу обычно подключают к встроенной: отдельная видеокарта считает картинку в играх и передаёт её через встроенную — так экономится батарея, но в играх кадров немного меньше. У части моделей есть переключатель (MUX) в программе производителя, который подключает матрицу прямо к отдельной видеокарте; есть ли он у этой модели — по её описанию. Внешний монитор через HDMI или USB-C часто подключён напрямую к отдельной видеокарте.")
            : L.T("Видеокарта, к которой подключён кабель этого монитора. У настольного компьютера с отдельной видеокартой монитор подключают к разъёму самой видеокарты (на задней стенке внизу, разъёмы идут горизонтально). Разъём на материнской плате (выше, рядом с USB) выводит встроенную видеокарту процессора — она намного слабее, и игры тормозят.");
        var mine = LinkFor(links, inst);
        if (mine is null)
        {
            g.Items.Add(new(L.T("Выводит изображение"), L.T("не сообщается"), Confidence.NotReported, why));
            return;
        }
        var found = c.Wmi("Win32_VideoController");
        // These are the ids IsIntegrated compares against: the adapter ids of every link plus each
        // WMI PNPDeviceID. A null WMI result leaves only the link ids.
        var ids = links.Select(l => l.AdapterId)
            .Concat(found?.Rows.Select(r => r.Get("PNPDeviceID")) ?? []);
        // The result is a nullable bool, and null leaves the adapter name without any suffix.
        var integrated = DisplayLinks.IsIntegrated(mine.AdapterId, ids, mine.Adapter);
        // Whether some active output is already driven by a discrete adapter.
        var lit = links.Any(l =>
            DisplayLinks.IsIntegrated(l.AdapterId, links.Select(x => x.AdapterId), l.Adapter) == false && l.Active);
        // All of these must hold: a non-panel monitor, a desktop, the integrated adapter as
        // driver, no lit discrete output, and at least one named discrete adapter. For a built-in
        // panel the warning never fires, since that panel is expected on the integrated adapter.
        var wrongGpu = !panel && c.Kind == DeviceKind.Desktop && integrated == true && !lit
            && Discrete(c, links).Any();
        g.Items.Add(new(L.T("Выводит изображение"),
            mine.Adapter + (integrated == true ? L.T(" (встроенная видеокарта)") : integrated == false ? L.T(" (отдельная видеокарта)") : ""),
            Confidence.Measured, why, wrongGpu ? Grade.Warning : Grade.None));
        // The advice is deduplicated by its translated title, so several monitors on the
        // integrated adapter add it only once. This relies on L.T returning the same text for the
        // same key.
        if (wrongGpu && !c.Report.Advice.Any(x => x.Title == L.T("Монитор подключён к материнской плате, а не к видеокарте")))
            c.Report.Advice.Add(new(AdviceLevel.Recommended, L.T("Монитор подключён к материнской плате, а не к видеокарте"), L.F("монитор выводит {0} (встроенная), а {1} простаивает", mine.Adapter, Discrete(c, links).First()),
                L.T("Переключить кабель монитора в разъём видеокарты (на задней стенке ниже, разъёмы расположены горизонтально)."), L.T("Встроенная видеокарта процессора намного слабее отдельной: игры и программы для видео работают медленно, хотя мощная видеокарта стоит в компьютере. Исправление — без покупки деталей."), Confidence.Measured, L.T("какая видеокарта выводит изображение на монитор — по сведениям Windows (измерено)")));
    }

    /// <summary>The DisplayLinks row behind a panel's connector instance (its name minus the last _ suffix).</summary>
    static DisplayLink? LinkFor(List<DisplayLink> links, string inst)
    {
        // The instance name is cut at its last underscore, so "X_0" becomes "X". A name without an
        // underscore is used whole.
        var key = inst.Contains('_') ? inst[..inst.LastIndexOf('_')] : inst;
        // The match ignores case. Sorting by Active puts an active link ahead of an inactive one
        // for the same monitor; among equals, the order of the list is kept.
        return links.Where(l => l.Monitor.Equals(key, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(l => l.Active).FirstOrDefault();
    }

    /// <summary>
    /// The current Windows mode line; the below-native advice is given only when the mode
    /// has the panel's native resolution and the panel can do at least 90 Hz.
    /// </summary>
    static void AddMode(Ctx c, List<Item> items, int w, int h, int rate,
        (int W, int H, double Hz)? native, string suffix, string help, string? who)
    {
        // Example: native 2560 × 1440 at 165 Hz and current 2560 × 1440 at 60 Hz gives 60 < 160,
        // so the mode is below. At 162 Hz the 5 Hz tolerance keeps it not below. A 60 Hz panel, a
        // different current resolution, or a null native mode never counts as below.
        var below = native is { } n && w == n.W && h == n.H && n.Hz >= 90 && rate < n.Hz - 5;
        items.Add(new(L.T("Режим Windows сейчас"), $"{w} × {h}, {rate}" + L.T(" Гц") + suffix
            + (below ? L.F(" — матрица умеет до {0} Гц", Text.Num(Math.Round(native!.Value.Hz), "0")) : ""), Confidence.Measured,
            help, below ? Grade.Warning : Grade.None));
        if (!below) return;
        // When a monitor name is given it prefixes the details. The closing hint differs for
        // laptops (battery-saving rate) and for other kinds (cable or connector limit).
        c.Report.Advice.Add(new(AdviceLevel.Optional, L.T("Экран работает на пониженной частоте — поднять в настройках Windows"),
            (who is not null ? who + ": " : "") + L.F("сейчас {0} Гц, матрица умеет до {1} Гц", rate, Text.Num(Math.Round(native!.Value.Hz), "0")),
            L.T("Параметры Windows → Система → Дисплей → Расширенные параметры дисплея → Частота обновления: выбрать наибольшую. Клиент получит плавную картинку, за которую заплатил при покупке."),
            L.T("Матрица сообщает о себе бо́льшую частоту, чем та, на которой Windows выводит изображение сейчас."),
            Confidence.Measured, null, c.IsLaptop ? L.T("От батареи частоту иногда снижает сам ноутбук для экономии (режим производителя или «динамическая частота» Windows) — проверьте на зарядке. Деталь менять не нужно.") : L.T("Если нужной частоты нет в списке — её не пропускает кабель или разъём: подключите монитор кабелем DisplayPort или HDMI 2.0 и новее, к разъёму видеокарты. Деталь менять не нужно.")));
    }

    /// <summary>The names of the display adapters that are not integrated.</summary>
    static IEnumerable<string> Discrete(Ctx c, List<DisplayLink> links)
    {
        // A missing Win32_VideoController result gives an empty row list, so no discrete names are
        // returned.
        var found = c.Wmi("Win32_VideoController")?.Rows ?? [];
        var all = links.Select(l => l.AdapterId)
            .Concat(found.Select(r => r.Get("PNPDeviceID"))).ToList();
        // Keeps only rows that IsIntegrated reports as false, so an unknown (null) result is
        // excluded. Names are cleaned, and empty ones are dropped.
        return found.Where(r => DisplayLinks.IsIntegrated(r.Get("PNPDeviceID"), all, r.Get("Name")) == false)
            .Select(r => Text.Clean(r.Get("Name")) ?? "").Where(n => n.Length > 0);
    }

    /// <summary>Year parsed from the internal panel's own EDID, for correlation with the chassis model year.</summary>
    public static int? InternalPanelYear(Ctx c)
    {
        // With no connection data every monitor fails the internal check below, and the method
        // returns null.
        var conn = c.S.Get("root\\wmi", "WmiMonitorConnectionParams")?.Rows ?? [];
        foreach (var m in c.S.Monitors ?? [])
        {
            // Pairing uses exact string equality on the instance name, unlike LinkFor, which
            // ignores case.
            var p = conn.FirstOrDefault(x => x.Get("InstanceName") == m.Instance);
            // Monitors on an unknown or external connector are skipped.
            if (!IsInternal(Text.Long(p?.Get("VideoOutputTechnology")))) continue;
            // The first internal monitor whose EDID parses and carries a year wins. A bad base64
            // string or a parse with no year moves on to the next monitor.
            try { if (Edid.Parse(Convert.FromBase64String(m.EdidBase64))?.Year is { } y) return y; }
            catch (FormatException) { }
        }
        return null;
    }

    /// <summary>
    /// Adds one group per WmiMonitorID row, in row order, then at most one section-level mode row.
    /// It fills Summary from the internal panel's code, resolution and rate, or else from the
    /// monitor count.
    /// </summary>
    public static Section Build(Ctx c)
    {
        var section = new Section { Id = "display", Title = L.T("Экран"),
            Help = c.IsLaptop
                ? L.T("Матрица ноутбука и подключённые мониторы. Главное здесь — код матрицы: по нему заказывают замену. Битые пиксели и засветы программа не видит — для них будет тест экрана.")
                : L.T("Встроенная матрица (если есть) и подключённые мониторы. Главное здесь — код матрицы: по нему заказывают замену. Битые пиксели и засветы программа не видит — для них будет тест экрана.") };
        var ids = c.S.Get("root\\wmi", "WmiMonitorID");
        var conn = c.S.Get("root\\wmi", "WmiMonitorConnectionParams")?.Rows ?? [];
        // With no monitor rows the section holds only the Missing item and a "could not read"
        // summary, and no mode comparison is made.
        if (ids is null || ids.Rows.Count == 0)
        { section.Items.Add(Ctx.Missing(L.T("Экраны"), L.T("Windows не выдала список экранов. Так бывает, если экран отключён или нет драйвера видеокарты."), ids)); section.Summary = L.T("не удалось прочитать"); return section; }
        string? display = null;
        // Native mode of the internal panel, or of the only monitor (feeds the mode compare).
        (int W, int H, double Hz)? native = null;
        var live = false; // some panel was compared against a live adapter mode
        // A 1-based counter over all rows, including the internal panel, so an external monitor
        // after the panel is titled "Screen 2".
        var monitor = 0;
        foreach (var r in ids.Rows)
        {
            monitor++;
            var inst = r.Get("InstanceName") ?? "";
            // The stored EDID record is matched by exact instance name. With no match, e stays
            // null and every EDID-based row is skipped.
            var raw = c.S.Monitors?.FirstOrDefault(m => m.Instance == inst);
            Edid? e = null;
            // A stored EDID that is not base64 is skipped, as in InternalPanelYear.
            try { e = raw is null ? null : Edid.Parse(Convert.FromBase64String(raw.EdidBase64)); }
            catch (FormatException) { }
            var cp = conn.FirstOrDefault(x => x.Get("InstanceName") == inst);
            // An unknown connector value gives null: no connection row, a numbered group title,
            // and the monitor is treated as not internal.
            var output = Output(Text.Long(cp?.Get("VideoOutputTechnology")));
            // The EDID's maker id, else the printable ASCII of Windows's ManufacturerName.
            var make = e?.MakerId ?? Ascii(r.Get("ManufacturerName"));
            // A known id shows as the full name with its code, for example "LG Display (LGD)". An
            // unknown id is shown as the bare code.
            var maker = make is not null && Makers.TryGetValue(make, out var named) ? $"{named} ({make})" : make;
            var group = new Group { Title = output?.Internal == true ? (c.IsLaptop ? L.T("Матрица ноутбука") : L.T("Встроенная матрица")) : L.T("Экран ") + monitor };
            if (output is not null) group.Items.Add(new(L.T("Подключение"), output.Value.Name, Confidence.Measured, L.T("Как экран подключён. Встроенная матрица компьютера подключается шлейфом eDP (у старых компьютеров — LVDS).")));
            group.Items.Add(maker is not null
                ? new(L.T("Производитель матрицы"), maker, Confidence.Measured, L.T("Кто сделал матрицу (не компьютер). В одну модель компьютера производитель ставит матрицы разных фирм."))
                : new(L.T("Производитель матрицы"), L.T("не сообщается"), Confidence.NotReported, L.T("Экран не сообщил производителя.")));
            var codeWhy = L.T("Код детали матрицы. Замену подбирают ПО КОДУ: у матриц одной диагонали бывают разные разъёмы (30 или 40 контактов), крепления, частоты и яркость. Подходит та же матрица или совместимая по разъёму, креплению и частоте — это сверяют по коду у продавца.");
            // This test is true for internal and for unknown connectors, so the panel-code row is
            // omitted only for known external outputs. A missing code is marked Manual, pointing
            // to the sticker on the panel.
            if (output?.Internal is not false)
                group.Items.Add(e?.PanelCode is { } pc
                    ? new(L.T("Код матрицы"), pc, Confidence.Measured, codeWhy)
                    : new(L.T("Код матрицы"), L.T("не сообщается"), Confidence.Manual,
                        codeWhy + L.T(" Этот экран код не сообщает — он напечатан на наклейке сзади матрицы (нужно снять рамку)."), Grade.None));
            var name = Ascii(r.Get("UserFriendlyName"));
            if (name is not null) group.Items.Add(new(L.T("Название"), name, Confidence.Measured, L.T("Название, которое экран сообщает о себе.")));
            if (e?.DiagonalInches is { } inches) group.Items.Add(new(L.T("Диагональ"), "≈ " + Text.Num(inches, "0.0") + "″ (" + e.WidthCm + " × " + e.HeightCm + L.T(" см)"), Confidence.Measured,
                L.T("Размер видимой части по данным самого экрана. Экран сообщает размер в целых сантиметрах, поэтому диагональ примерная: 17,3″ может показаться как 17,2″ или 17,4″.")));
            if (e?.Native is { } nat)
            {
                // The refresh rate is read at the native resolution. If it is null, the rate row
                // is absent and this monitor does not set native.
                var hz = e.MaxHz(nat.W, nat.H);
                group.Items.Add(new(L.T("Родное разрешение"),
                    $"{nat.W} × {nat.H}", Confidence.Measured,
                    L.T("Сколько точек у матрицы по ширине и высоте. На родном разрешении картинка самая чёткая. Замена должна быть с тем же разрешением, если клиент не просит другое (и разъём совпадает).")));
                if (hz is not null)
                {
                    // Only the internal panel or a sole monitor feeds the fallback comparison; if
                    // several rows qualify, the last one wins. With several external monitors
                    // native stays null, so the fallback mode row can never warn.
                    if (output?.Internal == true || ids.Rows.Count == 1) native = (nat.W, nat.H, hz.Value);
                    group.Items.Add(new(L.T("Частота обновления"), L.T("до ") + Text.Num(Math.Round(hz.Value), "0") + L.T(" Гц"), Confidence.Measured,
                        L.T("Сколько раз в секунду обновляется картинка. 60 Гц — обычные матрицы, 120–165 Гц — игровые (плавнее движение). Игровую матрицу меняют на такую же частоту, иначе клиент заметит разницу.")));
                }
            }
            if (e?.BitsPerColor is { } bits) group.Items.Add(new(L.T("Глубина цвета"), bits + L.T(" бит на цвет"), Confidence.Measured,
                L.T("Сколько оттенков различает матрица. 6 бит — бюджетные матрицы (цвета беднее, бывают полосы на градиентах), 8 бит — обычные хорошие, 10 бит — для работы с цветом.")));
            if (e?.Year is { } year) group.Items.Add(new(L.T("Выпущена"), e.Week is { } w ? L.F("{0}-я неделя {1} года", w, year) : L.F("{0} года", year), Confidence.Measured,
                L.T("Когда изготовлена матрица. Если матрица намного новее компьютера — её меняли. Для б/у компьютера это повод проверить качество замены.")));
            AddLink(c, group, inst, output?.Internal == true);
            // The mode the desktop is using: live measurement (advisory on the internal panel).
            if (c.S.DisplayLinks is { } links && LinkFor(links, inst) is { Active: true } mine
                && mine.Width is { } mw && mine.Height is { } mh && mine.Hz is { } mhz)
            {
                live = true;
                // Each monitor is compared against its own EDID native mode, whether or not it is
                // internal.
                AddMode(c, group.Items, mw, mh, mhz, e?.Native is { } nat2 && e.MaxHz(nat2.W, nat2.H) is { } h2 ? (nat2.W, nat2.H, h2) : null,
                    "", L.T("Разрешение и частота, на которых Windows сейчас выводит изображение на этот экран. Если частота ниже, чем умеет экран (например, 60 вместо 144 Гц), её можно поднять в настройках экрана Windows."),
                    ids.Rows.Count > 1 ? group.Title : null);
            }
            // The non-null parts are joined, for example "CODE, 1920×1080, 144 Гц". Every part
            // null gives an empty string, which the summary treats as absent; a later internal
            // panel overwrites an earlier one.
            if (output?.Internal == true)
                display = string.Join(", ", new[] { e?.PanelCode, e?.Native is { } nn ? $"{nn.W}×{nn.H}" : null,
                    e?.Native is { } nx && e.MaxHz(nx.W, nx.H) is { } hh ? Text.Num(Math.Round(hh), "0") + L.T(" Гц") : null }.Where(x => x is not null));
            if (output?.Internal == true) group.Items.Add(new(L.T("Битые пиксели, засветы, полосы"), L.T("проверить глазами"), Confidence.Manual,
                L.T("Программа не видит дефекты изображения. Их проверяют заливками экрана одним цветом и плавными переходами (тест экрана — в разделе «Ручные проверки») и осмотром при разных углах.")));
            section.Groups.Add(group);
        }
        // This fallback runs only when no monitor got a live mode, and it takes the first
        // controller whose refresh rate parses above zero.
        var adapter = live ? null : c.Wmi("Win32_VideoController")?.Rows.FirstOrDefault(r => Text.Int(r.Get("CurrentRefreshRate")) is > 0);
        // All three current values must parse. With several monitors the row is marked as the main
        // screen, and no name is passed for the advice.
        if (adapter is not null && Text.Int(adapter.Get("CurrentHorizontalResolution")) is { } w2 && Text.Int(adapter.Get("CurrentVerticalResolution")) is { } h && Text.Int(adapter.Get("CurrentRefreshRate")) is { } rate)
            AddMode(c, section.Items, w2, h, rate, native, ids.Rows.Count > 1 ? L.T(" (основной экран)") : "",
                L.T("Разрешение и частота, на которых Windows сейчас выводит изображение на основной экран. Если частота ниже, чем умеет матрица (например, 60 вместо 144 Гц), её можно поднять в настройках экрана Windows."), null);
        section.Summary = display is { Length: > 0 } ? display : L.F("экранов: {0}", ids.Rows.Count);
        return section;
    }

    /// <summary>
    /// Turns a comma-separated list of character codes into text. For example, "65,66,0,x" gives
    /// "AB": unparsable entries become 0, and anything outside 32–126 is dropped. A blank input or
    /// an empty result after trimming gives null.
    /// </summary>
    static string? Ascii(string? codes)
    {
        if (string.IsNullOrWhiteSpace(codes)) return null;
        var s = new string(codes.Split(',').Select(x => int.TryParse(x, out var v) ? v : 0)
            .Where(v => v >= 32 && v < 127).Select(v => (char)v).ToArray()).Trim();
        return s.Length > 0 ? s : null;
    }
}
