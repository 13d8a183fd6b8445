/*
 * Builds the network section of the report from the MSFT_NetAdapter rows in root\StandardCimv2 and
 * from the Win32_PnPEntity rows. Build narrows the adapters to physical PCI or USB cards and sorts
 * each one as Wi-Fi, wired or other. Every card then gets a group with its link state and link
 * speed; Wi-Fi cards also get their generation and whether the card can be replaced. The same
 * filter and sorting back AnyWifi and InternalWifi, which give the Wi-Fi findings to other code.
 * Bluetooth is checked last as one item on the section, and the short card names become the
 * section summary.
 */
using System.Text.RegularExpressions;

namespace GarmeLin.Core;

internal static class NetworkSection
{
    /// <summary>
    /// Items on the section itself report a failed adapter query, a missing Wi-Fi card and
    /// Bluetooth, while each card gets its own group.
    /// </summary>
    public static Section Build(Ctx c)
    {
        var sec = new Section
        {
            Id = "network",
            Title = L.T("Сеть"),
            Help = L.T("Wi-Fi, проводная сеть и Bluetooth. Здесь — какие стоят карты, работают ли они и можно ли заменить Wi-Fi-карту на более новую."),
        };
        // The raw query result is used only for its Error field: it reports a failed query here,
        // and later it decides whether a missing Wi-Fi card may be reported at all.
        var adapters = c.S.Get("root\\StandardCimv2", "MSFT_NetAdapter");
        var list = Adapters(c);
        // The loop below still runs after a failed query, over whatever Adapters returned; that
        // list is empty when the query result is null.
        if (adapters is null || adapters.Error is not null)
            sec.Items.Add(Ctx.Missing(L.T("Сетевые карты"), L.T("Windows не выдала список сетевых карт."), adapters));

        var summary = new List<string>();
        // Records whether any card in the loop was Wi-Fi, so that a "not found" item can be added
        // after the loop.
        bool sawWifi = false;
        foreach (var r in list)
        {
            // The name falls back from InterfaceDescription to Name to a generic label, so desc is
            // never null when it reaches the regexes in KindOf and Standard.
            string desc = Text.Clean(Text.Get(r, "InterfaceDescription")) ?? Text.Clean(Text.Get(r, "Name")) ?? L.T("сетевая карта");
            var kind = KindOf(r, desc);
            // The Wi-Fi title prefix is a fixed string, the wired prefix goes through L.T, and
            // cards of any other kind get no prefix.
            var g = new Group
            {
                Title = (kind == Kind.WiFi ? "Wi-Fi: " : kind == Kind.Ethernet ? L.T("Проводная сеть: ") : "") + desc,
            };
            // Only the PnP ID prefix decides whether the card is external; AddWifi also uses this
            // flag to skip the replacement advice.
            bool usb = (Text.Get(r, "PnPDeviceID") ?? "").StartsWith("USB", StringComparison.OrdinalIgnoreCase);
            if (usb)
                g.Items.Add(new Item(L.T("Расположение"), L.T("внешняя (USB)"), Confidence.Measured,
                    L.T("Сетевая карта подключена через USB — это отдельное устройство, а не часть компьютера.")));
            // Only 1 (connected) and 2 (not connected) are treated as known states; any other or
            // missing value is shown as not reported, with NotReported confidence.
            var media = Text.Int(Text.Get(r, "MediaConnectState"));
            g.Items.Add(new Item(L.T("Подключение"),
                media == 1 ? L.T("подключено") : media == 2 ? L.T("не подключено") : L.T("не сообщается"),
                media is 1 or 2 ? Confidence.Measured : Confidence.NotReported,
                kind == Kind.WiFi
                    ? L.T("Подключён ли сейчас Wi-Fi к сети. «Не подключено» — не неисправность: возможно, просто нет сети рядом.")
                    : L.T("Вставлен ли сейчас сетевой кабель и есть ли связь.")));
            // Speed is shown only for a connected card with a positive value. Values of one
            // billion or more are divided by 1e9, so 2500000000 gives 2.5 Gbit/s. Smaller values
            // are divided by 1e6 and shown with no decimals, so 866700000 gives about 867 Mbit/s.
            if (media == 1 && Text.Long(Text.Get(r, "Speed")) is long speed && speed > 0)
                g.Items.Add(new Item(L.T("Скорость связи"),
                    speed >= 1_000_000_000 ? $"{Text.Num(speed / 1e9, "0.#")}{L.T(" Гбит/с")}" : $"{Text.Num(speed / 1e6, "0")}{L.T(" Мбит/с")}",
                    Confidence.Measured,
                    L.T("Скорость соединения с роутером в этот момент. У Wi-Fi она зависит от расстояния и помех; это не скорость интернета.")));
            if (kind == Kind.WiFi)
            {
                sawWifi = true;
                AddWifi(c, g, desc, usb);
            }
            // Every card adds its shortened name to the summary, whatever its kind.
            summary.Add(ShortName(desc));
            sec.Groups.Add(g);
        }
        // Skipped when the query gave no result or reports an error, since then a missing Wi-Fi
        // card cannot be told apart from a failed query.
        if (!sawWifi && adapters is { Error: null })
            sec.Items.Add(new Item("Wi-Fi", L.T("не найден"), Confidence.Measured,
                L.T("Windows не видит Wi-Fi-карту. Возможные причины: карта выключена в BIOS или кнопкой, нет драйвера (смотрите «Устройства с ошибками» в разделе «Устройства»), карта неисправна или отсутствует, отошли антенны."),
                Grade: c.IsLaptop ? Grade.Warning : Grade.None));
        AddBluetooth(c, sec);
        // When the filter leaves no cards, the summary falls back to the "no network cards found"
        // text.
        sec.Summary = summary.Count > 0 ? string.Join(", ", summary) : L.T("сетевые карты не найдены");
        return sec;
    }

    /// <summary>
    /// A row is kept unless HardwareInterface reads false or Virtual reads true, and only if its
    /// PnPDeviceID begins with PCI or USB. A null query result gives an empty list.
    /// </summary>
    private static List<Dictionary<string, string>> Adapters(Ctx c) => (c.S.Get("root\\StandardCimv2", "MSFT_NetAdapter")?.Rows ?? [])
        .Where(r => Text.Bool(Text.Get(r, "HardwareInterface")) != false && Text.Bool(Text.Get(r, "Virtual")) != true)
        .Where(r => (Text.Get(r, "PnPDeviceID") ?? "").StartsWith("PCI", StringComparison.OrdinalIgnoreCase)
                    || (Text.Get(r, "PnPDeviceID") ?? "").StartsWith("USB", StringComparison.OrdinalIgnoreCase))
        .ToList();

    /// <summary>Есть ли в компьютере Wi-Fi-карта; null, если неизвестно.</summary>
    internal static bool? AnyWifi(Ctx c)
    {
        var rows = c.S.Get("root\\StandardCimv2", "MSFT_NetAdapter");
        // Returns null when the query result is null or carries an error; otherwise the answer
        // comes from the filtered list.
        if (rows is null || rows.Error is not null) return null;
        // Uses the same name fallback as Build, but with an empty string last, so a row with no
        // name can still be classed by its NdisPhysicalMedium value.
        return Adapters(c).Any(r => KindOf(r, Text.Clean(Text.Get(r, "InterfaceDescription")) ?? Text.Clean(Text.Get(r, "Name")) ?? "") == Kind.WiFi);
    }

    /// <summary>Названия Wi-Fi-карт, вставленных внутрь компьютера (не USB).</summary>
    internal static List<string> InternalWifi(Ctx c) => Adapters(c)
        .Where(r => !(Text.Get(r, "PnPDeviceID") ?? "").StartsWith("USB", StringComparison.OrdinalIgnoreCase))
        .Select(r => (r, desc: Text.Clean(Text.Get(r, "InterfaceDescription")) ?? Text.Clean(Text.Get(r, "Name")) ?? ""))
        .Where(x => x.desc != "" && KindOf(x.r, x.desc) == Kind.WiFi).Select(x => x.desc).ToList();

    /// <summary>
    /// The NdisPhysicalMedium value decides first: 9 is mapped to Wi-Fi and 14 to wired. Name
    /// patterns are tried only when that value is missing or is some other number, and the Wi-Fi
    /// words come before the wired ones. For example, "Intel(R) Ethernet Controller I225-V" with no
    /// medium value matches "Ethernet" and is classed as wired.
    /// </summary>
    private static Kind KindOf(Dictionary<string, string> r, string desc)
    {
        var medium = Text.Int(Text.Get(r, "NdisPhysicalMedium"));
        if (medium == 9) return Kind.WiFi;
        if (medium == 14) return Kind.Ethernet;
        if (Regex.IsMatch(desc, @"Wi-?Fi|Wireless|WLAN|802\.11", RegexOptions.IgnoreCase)) return Kind.WiFi;
        if (Regex.IsMatch(desc, @"Ethernet|GbE|Gigabit|Family Controller|2\.5G", RegexOptions.IgnoreCase)) return Kind.Ethernet;
        return Kind.Other;
    }

    /// <summary>
    /// Example: "Intel(R) Ethernet Controller I225-V" loses "(R)" and "Controller". This leaves a
    /// double space, which Replace turns into one, giving "Intel Ethernet I225-V".
    /// </summary>
    private static string ShortName(string desc) =>
        Regex.Replace(desc, @"\((R|TM)\)|Wireless Network Adapter|Network Adapter|Controller|\(\w+NGW\)", "", RegexOptions.IgnoreCase).Replace("  ", " ").Trim();

    /// <summary>Поколение Wi-Fi по обозначению карты; null, если не узнать.</summary>
    internal static string? Standard(string desc)
    {
        // Checks run from the newest generation down, and the first match wins.
        if (Regex.IsMatch(desc, @"Wi-?Fi 7|\bBE\d{3,4}", RegexOptions.IgnoreCase)) return "Wi-Fi 7 (802.11be)";
        // This must come before the Wi-Fi 6 check. "Intel Wi-Fi 6E AX211" also matches that
        // pattern, through both "Wi-Fi 6" and "AX211", so only this earlier check returns 6E.
        if (Regex.IsMatch(desc, @"Wi-?Fi 6E|AX21[01]|AX411|AX1675|AX1690", RegexOptions.IgnoreCase)) return L.T("Wi-Fi 6E (802.11ax, 6 ГГц)");
        // Any AX model with three or four digits that the 6E list did not catch, such as AX200 or
        // AX201, counts as Wi-Fi 6.
        if (Regex.IsMatch(desc, @"Wi-?Fi 6|\bAX\d{3,4}", RegexOptions.IgnoreCase)) return "Wi-Fi 6 (802.11ax)";
        // \bAC\b needs AC as a whole word, so the letters AC inside a longer model code do not
        // count.
        if (Regex.IsMatch(desc, @"Wireless-AC|802\.11ac|\bAC\b|Wi-?Fi 5", RegexOptions.IgnoreCase)) return "Wi-Fi 5 (802.11ac)";
        if (Regex.IsMatch(desc, @"Wireless-N|802\.11n|Wi-?Fi 4", RegexOptions.IgnoreCase)) return "Wi-Fi 4 (802.11n)";
        // A name with none of these markers gives null, and AddWifi then shows that the generation
        // could not be determined.
        return null;
    }

    private static void AddWifi(Ctx c, Group g, string desc, bool usb)
    {
        var std = Standard(desc);
        // The generation is read from the card name alone, so a match carries Vendor confidence
        // plus the rule text as Source, and a null result carries NotReported.
        g.Items.Add(std is not null
            ? new Item(L.T("Стандарт"), std, Confidence.Vendor,
                L.T("Поколение Wi-Fi. Чем новее, тем быстрее и стабильнее связь — если роутер тоже поддерживает это поколение. 6E и 7 умеют диапазон 6 ГГц (свободный от помех, но нужен такой же роутер). Определено по названию карты."), Source: L.T("правило: поколение по обозначению модели (AC — Wi-Fi 5, AX — Wi-Fi 6/6E, BE — Wi-Fi 7)"))
            : new Item(L.T("Стандарт"), L.T("не удалось определить по названию"), Confidence.NotReported,
                L.T("Поколение Wi-Fi не удалось понять по названию карты. Посмотрите модель карты на её наклейке.")));
        if (usb) return;   // USB-карта стоит на своём месте: менять нечего
        // This text opens every card-type item below; the two branches for unknown models add
        // their own advice after it.
        const string how = "Как карта подключена к плате. Обычная карта (PCIe) — самостоятельная, её обычно можно заменить на другую карту того же разъёма. Карта CNVi — «половинка»: вторая часть радиомодуля находится в чипсете Intel. Она работает только в слоте CNVi и только с подходящим поколением процессора, а обычная карта в слоте CNVi может не заработать.";
        // IsCnvi gives true, false or null. A null result goes to the two last branches, where
        // IsBroken separates a damaged wifi.json from a model that is not listed.
        bool? cnvi = c.Wifi.IsCnvi(desc);
        if (cnvi == true)
        {
            g.Items.Add(new Item(L.T("Вид карты"), L.T("CNVi (часть радиомодуля в чипсете Intel)"), Confidence.Vendor,
                L.T(how), Source: c.Wifi.SourceText));
            g.Items.Add(new Item(L.T("Замена карты"), L.T("только на CNVi-карту, которую поддерживает этот процессор (надёжнее — такую же)"), Confidence.Vendor,
                L.T("Надёжнее всего — такая же модель. Другая CNVi-карта подойдёт, только если её поддерживает этот процессор (например, AX1650i/AX201 — для 10-го поколения Intel и новее, AX1675i/AX211 — для 11-го и новее). Обычную карту (AX200, AX210) в слот CNVi ставить нельзя без проверки по инструкции компьютера: слот может быть без линий PCIe."), Source: c.Wifi.SourceText));
        }
        else if (cnvi == false)
        {
            g.Items.Add(new Item(L.T("Вид карты"), L.T("обычная, PCIe"), Confidence.Vendor,
                L.T(how), Source: c.Wifi.SourceText));
            // For a card that is not CNVi, the advice text depends on IsLaptop. It carries Manual
            // confidence because the slot type cannot be read from the name.
            g.Items.Add(new Item(L.T("Замена карты"), L.T("на обычную PCIe-карту того же разъёма — разъём посмотреть под крышкой"), Confidence.Manual,
                L.T(c.IsLaptop
                    ? "По названию карты не узнать, как она стоит: чаще всего это съёмная M.2 2230 с ключом E (подойдёт, например, AX210), у старых ноутбуков — половинка mini PCIe, у тонких — карта впаяна в плату (M.2 1216), тогда замена невозможна. Внимание: BIOS некоторых ноутбуков (особенно старых Lenovo и HP) пускает только карты из своего списка — перед покупкой проверьте по модели ноутбука."
                    : "По названию карты не узнать, как она стоит: чаще всего это съёмная M.2 2230 с ключом E (подойдёт, например, AX210) — на плате или на переходнике в слоте PCIe; бывает и карта, впаянная в плату (M.2 1216), тогда замена невозможна. Внимание: BIOS некоторых компьютеров (особенно старых Lenovo и HP) пускает только карты из своего списка — перед покупкой проверьте по модели компьютера."), Source: c.Wifi.SourceText));
        }
        else if (c.Wifi.IsBroken)
        {
            g.Items.Add(new Item(L.T("Вид карты"), L.T("справочник Wi-Fi повреждён — проверить руками"), Confidence.Manual,
                L.T(how) + L.T(" Программа не смогла прочитать свой справочник карт Wi-Fi (файл data\\wifi.json испорчен) — посмотрите модель на наклейке карты и скопируйте папку программы заново.")));
        }
        else
        {
            g.Items.Add(new Item(L.T("Вид карты"), L.T("модели нет в справочнике"), Confidence.Manual,
                L.T(how) + L.T(" Для этой карты программа не может сказать наверняка — посмотрите модель на наклейке карты.")));
        }
    }

    /// <summary>
    /// Adds exactly one Bluetooth item to the section: a Missing item when the Win32_PnPEntity
    /// query fails, "not found" when no device matches, and otherwise a status item.
    /// </summary>
    private static void AddBluetooth(Ctx c, Section sec)
    {
        var reason = L.T("Bluetooth — связь с беспроводными мышками, наушниками, телефонами. В компьютерах он обычно стоит на одной карте с Wi-Fi: если пропали оба — вероятно, дело в этой карте.");
        var pnp = c.Wmi("Win32_PnPEntity");
        if (pnp is null || pnp.Error is not null)
        {
            sec.Items.Add(Ctx.Missing("Bluetooth", reason, pnp));
            return;
        }
        // Only the first PNPClass Bluetooth entry whose PNPDeviceID starts with USB or PCI is
        // used; entries with other ID prefixes are skipped.
        var dev = pnp.Rows.FirstOrDefault(r => Text.Get(r, "PNPClass") == "Bluetooth"
            && ((Text.Get(r, "PNPDeviceID") ?? "").StartsWith("USB", StringComparison.OrdinalIgnoreCase)
                || (Text.Get(r, "PNPDeviceID") ?? "").StartsWith("PCI", StringComparison.OrdinalIgnoreCase)));
        if (dev is null)
        {
            // As with Wi-Fi, a missing module is graded Warning only on laptops.
            sec.Items.Add(new Item("Bluetooth", L.T("не найден"), Confidence.Measured,
                reason + L.T(" Windows не видит модуль Bluetooth: он выключен, без драйвера или отсутствует."), Grade: c.IsLaptop ? Grade.Warning : Grade.None));
            return;
        }
        // A missing, zero or negative ConfigManagerErrorCode counts as working with Good grade;
        // any positive code is shown in the text and graded Warning.
        var err = Text.Int(Text.Get(dev, "ConfigManagerErrorCode"));
        sec.Items.Add(new Item("Bluetooth", err is null or <= 0 ? L.T("есть, работает") : $"{L.T("есть, но с ошибкой (код ")}{err}{")"}",
            Confidence.Measured, reason, Grade: err is > 0 ? Grade.Warning : Grade.Good));
    }

    /// <summary>
    /// Cards of kind Other still get a group, only without a title prefix and without the Wi-Fi
    /// details.
    /// </summary>
    private enum Kind { WiFi, Ethernet, Other }
}
