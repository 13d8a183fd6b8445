namespace GarmeLin.Core;

/// <summary>Раздел «Память»: планки по слотам (объём, тип, вид, частота, производитель),
/// слоты и максимум по таблице платы, занятость в момент проверки и сверка со справочником
/// моделей. Read отдаёт те же сведения другим разделам.</summary>
internal static class MemorySection
{
    public static Section Build(Ctx c)
    {
        var sec = new Section
        {
            Id = "memory",
            Title = L.T("Память"),
            Help = L.T("Оперативная память — рабочее место процессора: в ней открытые программы и вкладки. Здесь — сколько её, какая, в каких слотах стоят планки и сколько занято."),
        };
        var fx = Read(c);
        // With no module at all, the section ends with a single "missing" item.
        if (fx.Modules.Count == 0)
        {
            sec.Items.Add(Ctx.Missing(L.T("Планки памяти"), L.T("Windows не выдала список планок памяти."), c.Wmi("Win32_PhysicalMemory")));
            sec.Summary = L.T("не удалось прочитать");
            return sec;
        }
        long total = fx.Modules.Sum(m => m.Bytes);
        // The type is named only when all modules agree on it.
        var types = fx.Modules.Select(m => m.Type).Distinct().ToList();
        string type = types is [string t] ? " " + t : "";
        sec.Items.Add(new Item(L.T("Установлено"), Text.GiB(total) + type + L.F(", планок: {0}", fx.Modules.Count),
            Confidence.Measured, L.T("Сумма объёмов всех планок по таблице платы. Распаянная на плате память тоже видна здесь как планка.")));

        if (fx.UsedShare is double u)
            sec.Items.Add(new Item(L.T("Занято при проверке"), Text.Num(u * 100, "0") + " %", Confidence.Measured,
                L.T("Сколько памяти занято в момент проверки. Больше 85 % уже при проверке — Windows начинает выгружать программы на диск, и компьютер тормозит."),
                u >= 0.85 ? Grade.Warning : Grade.None));
        sec.Items.Add(fx.Slots is int slots
            ? new Item(L.T("Слоты"), L.F("занято {0} из {1}", fx.Modules.Count, slots), Confidence.Measured,
                L.T("Сколько мест для памяти записано в таблице платы и сколько из них занято. Свободный слот — место для ещё одной планки."))
            : new Item(L.T("Слоты"), L.T("не сообщается"), Confidence.NotReported,
                L.T("Таблица платы не сообщает число слотов. Смотрите описание модели или под крышкой.")));
        if (fx.MaxKb > 0)
            sec.Items.Add(new Item(L.T("Максимум платы"), Text.GiB(fx.MaxKb * 1024), Confidence.Measured,
                L.T("Сколько памяти плата поддерживает по своей таблице. Производители заполняют её небрежно: надёжнее максимум из документов модели (раздел «Ноутбук» или «Компьютер»).")));
        if (VendorObjection(c, fx.Slots, false) is { } no)
            sec.Items.Add(new Item(L.T("Сверка со справочником"), no.What, Confidence.Vendor,
                L.T("Справочник моделей по документам производителя противоречит тому, что сообщает прошивка. Прежде чем покупать память, посмотрите под крышкой."),
                Grade.Warning, no.Who));

        var g = new Group { Title = L.T("Планки по слотам") };
        foreach (var m in fx.Modules)
            g.Items.Add(new Item(m.Slot ?? L.T("слот не назван"),
                string.Join(", ", new[] {
                    Text.GiB(m.Bytes) + (m.Type != null ? " " + m.Type : "") + (SlotForm(m.Form) is { } f ? " " + f : ""),
                    m.Speed is int spd ? L.F("{0} МГц", spd) : null, m.Maker, m.Part }.Where(x => x != null)),
                Confidence.Measured,
                L.T("Объём, тип, вид, частота, производитель и код модели планки — по таблице платы. Новую планку подбирают по типу и виду; одинаковые планки в паре работают быстрее (двухканальный режим).")));
        sec.Groups.Add(g);
        sec.Summary = Text.GiB(total) + type;
        return sec;
    }

    /// <summary>
    /// Pure: SystemSection and UpgradeSection call it again on the same snapshot. Only arrays used
    /// as system memory (Use 3, or no Use at all) count towards slots and the maximum.
    /// </summary>
    public static MemoryFacts Read(Ctx c)
    {
        var fx = new MemoryFacts();
        foreach (var r in c.Wmi("Win32_PhysicalMemory")?.Rows ?? [])
            fx.Modules.Add(new MemoryModule
            {
                Slot = Text.Clean(Text.Get(r, "DeviceLocator")) ?? Text.Clean(Text.Get(r, "BankLabel")),
                Bytes = Text.Long(Text.Get(r, "Capacity")) ?? 0,
                Type = TypeName(Text.Int(Text.Get(r, "SMBIOSMemoryType"))),
                Form = Text.Int(Text.Get(r, "FormFactor")) is > 0 and var f ? f : null,
                Speed = Text.Int(Text.Get(r, "Speed")) is > 0 and var s ? s : null,
                Maker = Text.Clean(Text.Get(r, "Manufacturer")),
                Part = Text.Clean(Text.Get(r, "PartNumber")),
            });
        var arrays = (c.Wmi("Win32_PhysicalMemoryArray")?.Rows ?? []).Where(a => Text.Int(Text.Get(a, "Use")) is null or 3).ToList();
        var devices = arrays.Select(a => Text.Int(Text.Get(a, "MemoryDevices"))).OfType<int>().Where(n => n > 0).ToList();
        fx.Slots = devices.Count > 0 ? devices.Sum() : null;
        // MaxCapacityEx (KB, 64-bit) is set when the 32-bit MaxCapacity cannot hold the value.
        fx.MaxKb = arrays.Sum(a => Text.Long(Text.Get(a, "MaxCapacityEx")) is > 0 and var x ? x : Text.Long(Text.Get(a, "MaxCapacity")) ?? 0);
        var os = c.First("Win32_OperatingSystem");
        long? visible = Text.Long(os != null ? Text.Get(os, "TotalVisibleMemorySize") : null);
        long? free = Text.Long(os != null ? Text.Get(os, "FreePhysicalMemory") : null);
        fx.UsedShare = visible is > 0 && free is long fr ? 1 - (double)fr / visible.Value : null;
        return fx;
    }

    /// <summary>SMBIOS memory type (DMTF SMBIOS, type 17); LPDDR4X is reported as LPDDR4.</summary>
    private static string? TypeName(int? smbios) => smbios switch
    {
        18 => "DDR", 19 => "DDR2", 24 => "DDR3", 26 => "DDR4", 34 => "DDR5",
        27 => "LPDDR", 28 => "LPDDR2", 29 => "LPDDR3", 30 => "LPDDR4", 35 => "LPDDR5",
        _ => null,
    };

    /// <summary>LPDDR is soldered by its standard: no module of that type goes in a slot.</summary>
    public static bool IsLp(string? type) => type?.StartsWith("LPDDR", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Вид планки по FormFactor: 8 — DIMM (настольные), 12 — SO-DIMM (ноутбуки); иначе null.</summary>
    public static string? SlotForm(int? form) => form switch { 8 => "DIMM", 12 => "SO-DIMM", _ => null };

    /// <summary>Предупреждение к совету купить планки этого вида.</summary>
    public static string BeforeBuying(int form)
        => L.F("Перед покупкой сверьте наклейку нынешней планки (вид {0}, тип, частота) и список совместимой памяти на сайте производителя платы. Берите комплект одинаковых планок.", SlotForm(form) ?? "?");

    /// <summary>
    /// What the model catalogue says against the firmware: a different slot count (compared only
    /// when nothing is soldered, since soldered memory is a device in the firmware table too) and,
    /// for an upgrade, memory that is soldered. Who is the catalogue source; null — no objection
    /// or the model is not in the catalogue.
    /// </summary>
    public static (string What, string? Who)? VendorObjection(Ctx c, int? slots, bool upgrade)
    {
        var cs = c.First("Win32_ComputerSystem");
        var spec = c.Models.Find(Text.Clean(cs != null ? Text.Get(cs, "Manufacturer") : null),
            Text.Clean(cs != null ? Text.Get(cs, "Model") : null),
            Text.Clean(cs != null ? Text.Get(cs, "SystemFamily") : null));
        if (spec?.Memory is not { } mem) return null;
        var who = spec.Source + " (" + spec.Checked + ")";
        bool soldered = mem.SolderedGB.Any(x => x > 0);
        if (upgrade && (mem.Slots == 0 || IsLp(mem.Type)))
            return (L.T("по документам производителя память распаяна, слотов нет"), who);
        if (upgrade && soldered)
            return (L.F("по документам производителя часть памяти распаяна ({0} ГБ)", string.Join(L.T(" или "), mem.SolderedGB.Where(x => x > 0))), who);
        if (!soldered && mem.Slots is int vs && slots is int fs && vs != fs)
            return (L.F("по документам производителя слотов {0}, прошивка сообщает {1}", vs, fs), who);
        return null;
    }
}

/// <summary>Сведения о памяти из таблиц платы и Windows.</summary>
internal sealed class MemoryFacts
{
    public List<MemoryModule> Modules { get; } = new();
    /// <summary>Доля занятой памяти (0..1) в момент проверки; null — неизвестно.</summary>
    public double? UsedShare { get; set; }
    public int? Slots { get; set; }
    /// <summary>Максимум платы в КБ; 0 — неизвестно.</summary>
    public long MaxKb { get; set; }
}

/// <summary>Одна планка (строка Win32_PhysicalMemory).</summary>
internal sealed class MemoryModule
{
    public string? Slot { get; init; }
    public long Bytes { get; init; }
    public string? Type { get; init; }
    /// <summary>FormFactor по SMBIOS: 8 — DIMM, 12 — SO-DIMM.</summary>
    public int? Form { get; init; }
    /// <summary>МГц.</summary>
    public int? Speed { get; init; }
    public string? Maker { get; init; }
    public string? Part { get; init; }
}
