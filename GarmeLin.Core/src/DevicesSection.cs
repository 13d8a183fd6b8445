/*
 * Builds the "Devices" report section from two WMI queries: Plug and Play devices and USB
 * controllers. Build first checks that the device list could be read; if not, it returns a section
 * holding only a "missing" item. Otherwise it keeps the devices not reported as absent and scans
 * their names, classes and services to detect USB generations, USB4/Thunderbolt, a card reader, a
 * camera and sound. Devices with a Device Manager error code become a group whose wording and
 * grade come from Problem. The section summary reflects that error count.
 */
namespace GarmeLin.Core;

/// <summary>Устройства раздела «Устройства»: ошибки Windows по кодам, Thunderbolt/USB4.</summary>
internal static class DevicesSection
{
    /// <summary>
    /// Maps a Device Manager error code to a short localized description and a grade. Any code not
    /// listed, such as 2, falls to the generic "device error" with Grade.Warning, so callers always
    /// get a result.
    /// </summary>
    internal static (string How, Grade Grade) Problem(int code) => code switch
    {
        1 => (L.T("устройство настроено неправильно"), Grade.Warning),
        3 => (L.T("драйвер повреждён или не хватает памяти"), Grade.Warning),
        10 => (L.T("устройство не запускается"), Grade.Warning),
        12 => (L.T("не хватает ресурсов для устройства"), Grade.Warning),
        14 => (L.T("нужна перезагрузка"), Grade.None),
        18 => (L.T("нужно переустановить драйвер"), Grade.Warning),
        19 => (L.T("повреждены настройки устройства в реестре"), Grade.Warning),
        21 => (L.T("устройство удаляется"), Grade.None),
        22 => (L.T("устройство отключено вручную"), Grade.Warning),
        24 => (L.T("устройство отсутствует или неисправно"), Grade.Bad),
        28 => (L.T("драйвер не установлен"), Grade.Warning),
        29 => (L.T("устройство отключено в BIOS"), Grade.Warning),
        31 => (L.T("Windows не может загрузить драйвер"), Grade.Warning),
        32 => (L.T("служба драйвера отключена"), Grade.Warning),
        37 => (L.T("драйвер не смог запуститься"), Grade.Warning),
        39 => (L.T("драйвер повреждён или отсутствует"), Grade.Warning),
        40 => (L.T("ошибка настроек драйвера в реестре"), Grade.Warning),
        41 => (L.T("драйвер загружен, но устройство не найдено"), Grade.Bad),
        43 => (L.T("устройство сообщило о сбое"), Grade.Bad),
        47 => (L.T("подготовлено к безопасному извлечению"), Grade.None),
        48 => (L.T("драйвер заблокирован как несовместимый"), Grade.Warning),
        49 => (L.T("реестр устройств переполнен"), Grade.Warning),
        52 => (L.T("драйвер без цифровой подписи"), Grade.Warning),
        _ => (L.T("ошибка устройства"), Grade.Warning),
    };

    /// <summary>
    /// Fills a new Section in a fixed order. The items are USB controllers, USB4/Thunderbolt, card
    /// reader, camera and sound, followed by either one "no errors" item or an error group.
    /// </summary>
    public static Section Build(Ctx c)
    {
        var sec = new Section
        {
            Id = "devices",
            Title = L.T("Устройства"),
            Help = L.T("Разъёмы и встроенные устройства: USB, USB4/Thunderbolt, кардридер, камера, звук. И главное — устройства с ошибками в диспетчере устройств: без драйвера, с отказом, отключённые."),
        };

        // The USB controller query may be null. Only the PnP result can abort the section, because
        // every later check reads its rows.
        var pnp = c.Wmi("Win32_PnPEntity");
        var usb = c.Wmi("Win32_USBController");
        // On a null or failed PnP result the section ends here with one item and a summary, so no
        // detection runs.
        if (pnp == null || pnp.Error != null) {
            sec.Items.Add(Ctx.Missing(L.T("Устройства"), L.T("Windows не выдала список устройств."), pnp));
            sec.Summary = L.T("не удалось прочитать");
            return sec;
        }
        // Only an explicit false in Present drops a row. Rows where the value is missing or
        // unparseable are kept.
        var present = pnp.Rows.Where(r => Text.Bool(Text.Get(r, "Present")) != false).ToList();

        // Контроллеры USB по именам Host Controller (там указано поколение).
        var gens = (usb?.Rows ?? new List<Dictionary<string, string>>()).Select(r => Text.Get(r, "Name") ?? "")
            .Select(n => System.Text.RegularExpressions.Regex.Match(n, @"USB\s*(\d)\.(\d)"))
            .Where(m => m.Success)
            .Select(m => m.Groups[1].Value + "." + m.Groups[2].Value)
            .Distinct().OrderByDescending(x => x).ToList();
        // A case-insensitive match on USB4 or Thunderbolt anywhere in any present device name
        // counts as found.
        bool tb = present.Any(r => System.Text.RegularExpressions.Regex.IsMatch(Text.Get(r, "Name") ?? "", "USB4|Thunderbolt", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        // USB4 wins as the label when both words appear; Thunderbolt is used only when no name
        // contains USB4.
        string[] tbGen = present.Any(r => System.Text.RegularExpressions.Regex.IsMatch(Text.Get(r, "Name") ?? "", "USB4", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) ? new[] { "USB4" }
            : tb ? new[] { "Thunderbolt" } : Array.Empty<string>();
        // Joins the labels, e.g. tbGen {"USB4"} and gens {"3.2","2.0"} give "USB4, USB 3.2, USB
        // 2.0". The regex takes one digit after the dot, so a name like "USB 3.20" yields "3.2".
        // The list is sorted descending as strings.
        var stack = string.Join(", ", tbGen.Concat(gens.Select(g => "USB " + g)));
        // The stack is shown only when at least one generation was parsed. A USB4 match alone
        // still reports the controllers as undetermined.
        sec.Items.Add(gens.Count > 0
            ? new Item(L.T("Контроллеры USB"), stack,
                Confidence.Measured, L.T("Какие поколения USB поддерживает плата. USB 3.x — быстрые разъёмы (обычно синие или с пометкой SS), USB 2.0 — медленные. Сколько разъёмов какого поколения — видно на корпусе; работу каждого разъёма проверяют флешкой (тест «Разъёмы USB» — в «Ручных проверках»)."))
            : new Item(L.T("Контроллеры USB"), L.T("не удалось определить"), Confidence.NotReported, L.T("Windows не сообщила поколения контроллеров USB.")));

        // USB4 / Thunderbolt.
        sec.Items.Add(new Item("USB4 / Thunderbolt",
            tb ? L.T("есть — какой разъём USB-C, видно по значку молнии или надписи USB4 на корпусе") : L.T("не найден"),
            Confidence.Measured, L.T("Самый быстрый разъём USB-C (до 40 Гбит/с): через него работают док-станции, мониторы и даже внешняя видеокарта. Если его нет — к компьютеру нельзя подключить внешнюю видеокарту через USB-C.")));

        // Кардридер.
        bool reader = present.Any(r => System.Text.RegularExpressions.Regex.IsMatch(Text.Get(r, "Name") ?? "", @"Card Reader|Card-Reader|SD Host|кардридер|картридер", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
             || (Text.Get(r, "Service") ?? "") is "sdbus" or "rtsper" or "rtsuer" or "RtsUer");
        // Besides name patterns, the service check also counts as a reader. That `is` comparison
        // is case-sensitive, which is why two spellings of one service are listed.
        sec.Items.Add(new Item(L.T("Кардридер (SD)"), reader ? L.T("есть") : L.T("не найден"),
            Confidence.Measured, L.T("Разъём для карт памяти SD. «Не найден» бывает, когда его в компьютере нет, он отключён в BIOS или нет драйвера.")));

        // Камера (не считая виртуальных).
        bool cam = present.Any(r =>
            ((Text.Get(r, "PNPClass") ?? "") == "Camera" || (Text.Get(r, "PNPClass") ?? "") == "Image")
            && !System.Text.RegularExpressions.Regex.IsMatch(Text.Get(r, "Name") ?? "", "Virtual|OBS|Scanner|Сканер", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        // A missing camera is graded Warning only for laptops and all-in-ones, where one is
        // expected built in. Otherwise it gets no grade.
        sec.Items.Add(new Item(L.T("Веб-камера"), cam ? L.T("есть") : L.T("не найдена"), Confidence.Measured, L.T("Видит ли Windows камеру. Работает ли она на самом деле — проверяется картинкой: раздел «Ручные проверки», кнопка «Открыть камеру». «Не найдена» у ноутбука со встроенной камерой — отошёл шлейф, камера выключена кнопкой или в BIOS."),
            cam ? Grade.None : (c.Kind is DeviceKind.Laptop or DeviceKind.AllInOne ? Grade.Warning : Grade.None)));

        // Звук.
        bool sound = present.Any(r => (Text.Get(r, "PNPClass") ?? "") == "MEDIA" && !System.Text.RegularExpressions.Regex.IsMatch(Text.Get(r, "Name") ?? "", "Virtual|Steam", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        // Sound counts as found when any MEDIA-class device has a name without "Virtual" or
        // "Steam".
        sec.Items.Add(new Item(L.T("Звуковая карта"), sound ? L.T("есть") : L.T("не найдена"), Confidence.Measured, L.T("Видит ли Windows звуковое устройство. Работу динамиков и микрофона проверяют на слух: раздел «Ручные проверки».")));

        // Устройства с ошибками — главное для поиска скрытых неисправностей.
        var bad = present.Where(r => Text.Int(Text.Get(r, "ConfigManagerErrorCode")) is { } cm && cm > 0 && cm != 45).ToList();
        if (bad.Count == 0)
            sec.Items.Add(new Item(L.T("Устройства с ошибками"), L.T("нет"), Confidence.Measured,
                L.T("Устройства, у которых диспетчер устройств Windows показывает жёлтый или красный значок."), Grade.Good));
        else
        {
            // Error devices go into a group rather than the flat item list, with the count in the
            // title, e.g. "(3)".
            var g = new Group { Title = L.T("Устройства с ошибками (") + bad.Count + ")" };
            foreach (var r in bad) {
                int code = Text.Int(Text.Get(r, "ConfigManagerErrorCode")) ?? 0;
                // The description and grade come per device from Problem. For example, code 43
                // gives "device reported a failure" with Grade.Bad.
                var (how, grade) = Problem(code);
                // Uses the cleaned device name, or falls back to "unknown device" when none is
                // available.
                var name = Text.Clean(Text.Get(r, "Name")) ?? L.T("неизвестное устройство");
                // The value reads like "driver not installed (code 28)". The help text ends with
                // the device's PNPClass, or "not specified" when there is none.
                g.Items.Add(new Item(name, how + L.T(" (код ") + code + ")", Confidence.Measured,
                    L.T("Ошибка из диспетчера устройств Windows. Код 28 — нет драйвера: его берут с сайта производителя компьютера по модели. Код 43 и 24 — устройство само сообщило о сбое или не отвечает: частая причина — неисправность самого устройства, шлейфа или питания. Код 22 — отключено вручную. Класс устройства: ") + (Text.Get(r, "PNPClass") ?? L.T("не указан")) + ".", grade));
            }
            sec.Groups.Add(g);
        }

        // The summary uses the same filtered count as the group title, so both always agree.
        sec.Summary = bad.Count == 0 ? L.T("ошибок устройств нет") : L.T("устройств с ошибками: ") + bad.Count;
        return sec;
    }
}
