/*
 * Runs the analyzer over a captured laptop snapshot and over edited copies of it. The tests check
 * section order, grades, advice and verdict, how the reference catalogues override what the
 * firmware claims, how the display connector decides a built-in panel, how failed WMI reads
 * appear, and how each catalogue matches names. Snapshots and catalogues load from the data folder
 * next to the test binaries. Laptop reads the file again on every call, so edits made in one test
 * never reach another.
 */
using GarmeLin.Core;
using Xunit;

namespace GarmeLin.Tests;

public class ReportTests
{
    // The test's own snapshots and, linked in, the reference data the program ships in data\.
    static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    /// <summary>
    /// Loads all three catalogues from disk on each call; SnapshotTests reuses this method and
    /// Laptop.
    /// </summary>
    internal static Report Analyze(RawSnapshot s) => Analyzer.Analyze(s, CpuDatabase.Load(Data("cpu.json")),
        WifiDatabase.Load(Data("wifi.json")), ModelDatabase.Load(Data("models.json")));

    internal static RawSnapshot Laptop() => RawSnapshot.FromJson(File.ReadAllText(Data("laptop.json")));

    /// <summary>
    /// Single throws when a section id is missing or repeated, so each lookup also checks that the
    /// id is unique.
    /// </summary>
    static Section Sec(Report r, string id) => r.Sections.Single(s => s.Id == id);

    [Fact]
    public void LaptopSnapshotGivesGradedReportWithAdviceAndVerdict()
    {
        var r = Analyze(Laptop());

        Assert.True(r.IsLaptop);
        // Fixes the full section order; reordering, adding or removing a section fails here.
        Assert.Equal(["system", "cpu", "memory", "gpu", "display", "disks", "battery", "cooling", "network",
            "devices", "security", "events", "upgrades", "manual"], r.Sections.Select(s => s.Id));
        Assert.Equal("LENOVO 20L5CTO1WW", Sec(r, "system").Summary);
        Assert.Contains(Sec(r, "system").Groups.SelectMany(g => g.Items), i => i.Value == "ThinkPad T480");
        // 90 % of the memory in use at capture.
        var mem = Sec(r, "memory");
        Assert.Equal("8 ГБ DDR4", mem.Summary);
        Assert.Equal(Grade.Warning, mem.Grade);
        // The slot line shows used slots out of the total the firmware reports.
        Assert.Equal("занято 2 из 2", mem.Items.Single(i => i.Title == "Слоты").Value);
        // Wear 45 %.
        Assert.Equal(Grade.Bad, Sec(r, "battery").Grade);
        // Wear is compared as a fraction, 0.45, to three decimal places.
        Assert.Equal(0.45, r.BatteryWear!.Value, 3);
        Assert.Contains("8-е поколение Core", Sec(r, "security").Items.Single(i => i.Title == "Процессор для Windows 11").Value);
        Assert.Contains(r.Advice, a => a.Title == "Заменить батарею" && a.Level == AdviceLevel.Recommended);
        Assert.Contains(r.Advice, a => a.Title == "Больше оперативной памяти" && a.Level == AdviceLevel.Recommended
            && a.Suggestion.StartsWith("2 × 8 ГБ DDR4 SO-DIMM"));
        Assert.Contains(r.Advice, a => a.Title == "Процессор — замена невозможна" && a.Level == AdviceLevel.NotNeeded);
        // The verdict opens with the sections found faulty, led by the battery.
        Assert.StartsWith("Есть неисправности: Батарея", r.Verdict);
    }

    [Fact]
    public void CatalogueObjectionStopsMemoryPurchase()
    {
        // The firmware claims four slots where the maker's documents give two.
        var s = Laptop();
        // Raising the firmware slot count to 4 turns the catalogue check into a warning that names
        // both counts.
        s.Get(@"root\cimv2", "Win32_PhysicalMemoryArray")!.Rows[0]["MemoryDevices"] = "4";
        var r = Analyze(s);
        var check = Sec(r, "memory").Items.Single(i => i.Title == "Сверка со справочником");
        Assert.Equal((Grade.Warning, "по документам производителя слотов 2, прошивка сообщает 4"), (check.Grade, check.Value));

        // Memory the documents call soldered gets no purchase advice, whatever the firmware says.
        s = Laptop();
        // Switches the system to a model whose catalogue entry has soldered memory; the reason
        // then appears as an item in the upgrades section instead of as advice.
        var cs = s.Get(@"root\cimv2", "Win32_ComputerSystem")!.Rows[0];
        (cs["Manufacturer"], cs["Model"]) = ("Dell Inc.", "XPS 13 9310");
        r = Analyze(s);
        Assert.DoesNotContain(r.Advice, a => a.Title == "Больше оперативной памяти");
        Assert.Contains(Sec(r, "upgrades").Groups.SelectMany(g => g.Items),
            i => i.Value == "нет совета: по документам производителя память распаяна, слотов нет");
    }

    [Fact]
    public void ConnectorValueDecidesBuiltInPanel()
    {
        // A blank 128-byte EDID whose only content is a nonzero value at bytes 12–15.
        var edid = new byte[128];
        BitConverter.GetBytes(0x01020304u).CopyTo(edid, 12);
        // The first connector value is expected to mark a built-in panel and the second an
        // external screen.
        foreach (var (technology, builtIn) in new[] { ("2147483648", true), ("10", false) })
        {
            var s = Laptop();
            // Both WMI monitor classes and the stored EDID share one instance name, which links
            // the connector, the panel and the EDID.
            s.Wmi[RawSnapshot.Key(@"root\wmi", "WmiMonitorID")] = new() { Rows = [new() { ["InstanceName"] = "DISPLAY1" }] };
            s.Wmi[RawSnapshot.Key(@"root\wmi", "WmiMonitorConnectionParams")] = new()
                { Rows = [new() { ["InstanceName"] = "DISPLAY1", ["VideoOutputTechnology"] = technology }] };
            s.Monitors = [new MonitorEdid { Instance = "DISPLAY1", EdidBase64 = Convert.ToBase64String(edid) }];
            var screen = Sec(Analyze(s), "display").Groups[0];
            Assert.Equal(builtIn ? "Матрица ноутбука" : "Экран 1", screen.Title);
            Assert.Equal(builtIn, screen.Items.Any(i => i.Title == "Код матрицы"));
            // PartPrints records a panel entry only when the panel is built in.
            Assert.Equal(builtIn, PartPrints.Take(s, "salt").Keys.Any(k => k.StartsWith("panel:")));
            // A stored EDID that is not base64 only loses the EDID lines.
            s.Monitors[0].EdidBase64 = "не base64";
            Assert.Equal(builtIn ? "Матрица ноутбука" : "Экран 1", Sec(Analyze(s), "display").Groups[0].Title);
        }
    }

    [Fact]
    public void FailedWmiClassesGiveCouldNotReadItems()
    {
        var s = new RawSnapshot();
        // One error string that is not recognised and one access denial: the first reads as not
        // reported, the second as needing admin rights.
        s.Wmi[RawSnapshot.Key(@"root\cimv2", "Win32_Processor")] = new WmiResult { Error = "0x80041010" };
        s.Wmi[RawSnapshot.Key(@"root\cimv2", "Win32_PhysicalMemory")] = new WmiResult { Error = "AccessDenied" };
        // Empty catalogues leave the snapshot as the only input.
        var r = Analyzer.Analyze(s, CpuDatabase.Empty, WifiDatabase.Empty, ModelDatabase.Empty);

        // The system section stays first even with no data.
        Assert.Equal("system", r.Sections[0].Id);
        var cpu = Assert.Single(Sec(r, "cpu").Items);
        Assert.Equal(("не удалось прочитать", Confidence.NotReported), (cpu.Value, cpu.Confidence));
        var mem = Assert.Single(Sec(r, "memory").Items);
        Assert.Equal(("нужны права администратора", Confidence.NeedsAdmin), (mem.Value, mem.Confidence));
        Assert.Equal("не удалось прочитать", Sec(r, "memory").Summary);
    }

    [Fact]
    public void CataloguesFindMatchingNamesOnly()
    {
        var cpu = CpuDatabase.Load(Data("cpu.json"));
        // A neighbouring model number gets null, so matching goes by the exact model and not by
        // brand or series.
        Assert.Equal("Intel Core i5-8250U", cpu.Find("Intel(R) Core(TM) i5-8250U CPU @ 1.60GHz")?.Name);
        Assert.Null(cpu.Find("Intel(R) Core(TM) i5-8350U CPU @ 1.70GHz"));

        var wifi = WifiDatabase.Load(Data("wifi.json"));
        // IsCnvi returns a nullable bool: true or false for adapters the catalogue lists, null for
        // an adapter it does not know.
        Assert.True(wifi.IsCnvi("Intel(R) Wi-Fi 6 AX201 160MHz"));
        Assert.False(wifi.IsCnvi("Killer(R) Wi-Fi 6 AX1650x 160MHz Wireless Network Adapter (200NGW)"));
        Assert.Null(wifi.IsCnvi("Realtek RTL8822CE 802.11ac PCIe Adapter"));

        var models = ModelDatabase.Load(Data("models.json"));
        // Model lookup takes maker, type code and name; a different type code gives null.
        Assert.Equal("ThinkPad T480", models.Find("LENOVO", "20L5CTO1WW", "ThinkPad T480")?.Family);
        Assert.Null(models.Find("LENOVO", "20N2CTO1WW", "ThinkPad T490"));
    }
}
