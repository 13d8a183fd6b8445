/*
 * Covers the documents around a repair: keeping intake and handover reports per serial and
 * comparing them, the part index that spots parts seen in another computer, purchase classes, the
 * passport, label and load-sheet pages, and matching a serial read from a sticker. Laptop and Made
 * build the inputs; Laptop reuses the report tests' snapshot, so its values come from there.
 */
using GarmeLin.Core;
using Xunit;

namespace GarmeLin.Tests;

public class DocumentTests
{
    /// <summary>The report tests' laptop, with a serial in its BIOS.</summary>
    static RawSnapshot Laptop()
    {
        // Adds a BIOS serial, which the store uses to group visits under one folder.
        var s = ReportTests.Laptop();
        s.Wmi[RawSnapshot.Key(@"root\cimv2", "Win32_BIOS")] = new WmiResult { Rows = { new() { ["SerialNumber"] = "PF1ABC23" } } };
        return s;
    }

    static Section Sec(Report r, string id, string title, string summary)
    {
        var s = new Section { Id = id, Title = title, Help = "", Summary = summary };
        r.Sections.Add(s);
        return s;
    }

    /// <summary>Настольный компьютер без оговорок: привязок нет, диск здоров, охлаждение проверено.</summary>
    static Report Made(string wear, Grade diskGrade)
    {
        // Every organisation item is "нет" and graded Good; only the disk wear text and its grade
        // change between calls.
        var r = new Report { Kind = DeviceKind.Desktop };
        var org = new Group { Title = L.T("Привязка к организации и защита от кражи") };
        foreach (var t in new[] { "Домен организации", "Microsoft Entra ID (Azure AD)", "Управление устройством (MDM)", "Профиль Autopilot" })
            org.Items.Add(new Item(L.T(t), "нет", Confidence.Measured, "", Grade.Good));
        Sec(r, "security", "Безопасность", "").Groups.Add(org);
        var disk = new Group { Title = "Samsung 980" };
        disk.Items.Add(new Item(L.T("Объём"), "512 ГБ", Confidence.Measured, ""));
        disk.Items.Add(new Item(L.T("Износ"), wear, Confidence.Measured, "", diskGrade));
        Sec(r, "disks", "Диски", "512 ГБ").Groups.Add(disk);
        Sec(r, "cpu", "Процессор", "Intel Core i5-12400").Items.Add(new Item("Ядра", "6", Confidence.Measured, "", Grade.Good));
        Sec(r, "cooling", "Охлаждение", "в порядке").Items.Add(new Item("Итог", "в порядке", Confidence.Measured, "", Grade.Good));
        return r;
    }

    [Fact]
    public void IntakeAndHandoverAreKeptPerSerialAndCompared()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var store = ReportStore.Default(dir);
        var snap = Laptop();
        var parts = new Dictionary<string, PartPrint> { ["battery"] = new("батарея", "AB12") };
        var t0 = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
        // The intake is saved with a fixed code; the handover two days later gets a fresh code
        // from NewCode.
        store.Save(snap, "LENOVO 20L5CTO1WW", VisitStage.Intake, "<p>priem</p>", t0, "AAAA2222", parts);
        // The battery is replaced during the repair.
        snap.BatteryReportXml = snap.BatteryReportXml!.Replace("13200", "23500");
        var last = store.Save(snap, "LENOVO 20L5CTO1WW", VisitStage.Handover, "<p>vydacha</p>", t0.AddDays(2), ReportStore.NewCode(), parts);

        var history = store.History("PF1ABC23");
        // History lists the newest visit first, and each entry points to the page saved at that
        // stage.
        Assert.Equal([VisitStage.Handover, VisitStage.Intake], history.Select(e => e.Stage));
        Assert.Equal("<p>vydacha</p>", File.ReadAllText(history[0].HtmlPath));
        Assert.StartsWith(store.FolderFor("PF1ABC23"), last.HtmlPath);
        // A saved report counts as existing data for the trial checks.
        Assert.True(Trial.HasData(dir));
        Assert.Empty(store.History("OTHER123"));
        // Computers without a serial share "bez_nomera": none is taken for another's intake.
        store.Save(new RawSnapshot(), "", VisitStage.Intake, "<p>x</p>", t0, "BBBB3333", parts);
        // LastIntake with no serial gives null rather than the serial-less intake just saved.
        Assert.Null(store.LastIntake(null));
        var intake = store.LastIntake("PF1ABC23")!;
        Assert.Equal(("AAAA2222", t0), (intake.Code, intake.TimeUtc));
        // The part prints saved with the intake load back with their hashes.
        Assert.Equal("AB12", ReportStore.LoadParts(intake)!["battery"].Hash);
        // The copy beside the page has no serial.
        var before = ReportStore.LoadSnapshot(intake)!;
        Assert.Null(ReportStore.Serial(before));

        // What masking hid gives no row; the new battery does.
        Assert.Empty(ReportDiff.Compare(ReportTests.Analyze(before), ReportTests.Analyze(Laptop())));
        var diff = ReportDiff.Compare(ReportTests.Analyze(before), ReportTests.Analyze(snap));
        // The row holds the section, the item label with the battery's part name, and the values
        // before and after.
        Assert.Contains(new DiffRow("Батарея", "Батарея 01AV423 · Износ", "45 %", "2 %"), diff);
    }

    [Fact]
    public void PartHistoryFindsForeignPartAndChange()
    {
        // Each sighting is one line of the file; these two are ten and nine days old.
        var index = new PartIndex(Path.Combine(Directory.CreateTempSubdirectory().FullName, "detali.jsonl"));
        var t = DateTime.UtcNow.AddDays(-10);
        index.Remember(new Sighting { TimeUtc = t, Serial = "AAA111", Model = "HP 250", Parts = { ["disk:d1"] = new("диск WD", "d1") } });
        index.Remember(new Sighting { TimeUtc = t.AddDays(1), Serial = "BBB222", Parts = { ["ram:DIMM0"] = new("планка DIMM0", "r1") } });
        var now = new Dictionary<string, PartPrint> { ["ram:DIMM0"] = new("планка DIMM0", "r2"), ["disk:d1"] = new("диск WD", "d1") };

        var all = index.All();
        // Disk d1 was last seen in AAA111, so it is the single foreign part; DIMM0 was only ever
        // in BBB222.
        var foreign = Assert.Single(PartIndex.Foreign(all, "BBB222", now));
        Assert.Equal(("диск WD", "AAA111", "HP 250"), (foreign.Label, foreign.OtherSerial, foreign.OtherModel));
        var since = PartIndex.SinceLast(all, "BBB222", now, DateTime.UtcNow)!;
        // DIMM0's print changed from r1 to r2, so it is reported as replaced; the disk, absent
        // from BBB222's earlier sighting, adds no line here.
        Assert.Equal([L.F("заменена: {0}", "планка DIMM0")], since.Changes);
    }

    [Fact]
    public void PurchaseClassFollowsLooksAndCaveats()
    {
        // With an empty organisation binding and a blank load test, the class in these cases
        // follows the looks and the disk wear.
        var snap = new RawSnapshot { Org = new OrgBinding(), LoadTest = new LoadTestResult() };
        Assert.Equal('A', Purchase.Evaluate(Made("2 %", Grade.Good), snap, Looks.Good).Class);
        Assert.Equal('B', Purchase.Evaluate(Made("2 %", Grade.Good), snap, Looks.LightWear).Class);
        // Without an appearance check no class is given.
        Assert.Null(Purchase.Evaluate(Made("2 %", Grade.Good), snap, Looks.NotEvaluated).Class);
        // A disk graded Warning gives Caution and class C even with good looks.
        var worn = Purchase.Evaluate(Made("40 %", Grade.Warning), snap, Looks.Good);
        Assert.Equal((PurchaseLevel.Caution, 'C'), (worn.Level, worn.Class));
    }

    [Fact]
    public void PassportLabelsAndLoadSheetCarryTheReport()
    {
        var snap = Laptop();
        var r = ReportTests.Analyze(snap);
        var sale = Purchase.Evaluate(r, snap, Looks.Good);
        var shop = new ReportHtml.Workshop("Мастерская Север", "", "", "");
        var now = new DateTime(2026, 3, 5, 12, 0, 0);

        // The passport has to carry the model, the serial, the workshop name and the memory line
        // from the report.
        var passport = PassportHtml.Build(r, "PF1ABC23", [], shop, now, "CODE1234", sale);
        foreach (var v in new[] { "LENOVO 20L5CTO1WW", "PF1ABC23", "Мастерская Север", "8 ГБ DDR4" })
            Assert.Contains(v, passport);
        foreach (var size in new[] { LabelSize.Tape62, LabelSize.A4 })
        {
            var label = LabelHtml.Build(r, sale, "PF1ABC23", shop, now, size);
            Assert.Contains("8 ГБ DDR4", label);
            Assert.Contains("55 % ёмкости новой", label);
            // Takes the first src attribute, which has to be a data image; the bytes after the
            // comma decode to the PNG signature.
            var src = label.Split("src=\"")[1].Split('"')[0];
            Assert.True(ReportHtml.IsImage(src));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String(src[(src.IndexOf(',') + 1)..])[..4]);
        }
        var sheet = LoadSheetHtml.Build(r, new LoadTestResult { StartedUtc = now.ToUniversalTime(), PlannedSec = 60 }, 1600, "PF1ABC23", shop, now);
        Assert.Contains("LENOVO 20L5CTO1WW", sheet);
        Assert.Contains("PF1ABC23", sheet);
    }

    [Fact]
    public void StickerSerialMatchesOrNot()
    {
        var lines = new List<string> { "Model No: N20C3", "S/N: NXA5CEG0O21", "PIN NH.QFXEG.002" };
        // The sticker has a letter O where the BIOS serial has a zero; this still counts as the
        // same serial, and the value given is the BIOS form.
        Assert.Contains(StickerText.Analyze(lines, "NXA5CEG0021", null), f => f.Match == StickerMatch.Same && f.Value == "NXA5CEG0021");
        var other = StickerText.Analyze(lines, "ZZ99887766", null).Single(f => f.Label == L.T("Серийный номер"));
        // Against an unrelated serial the sticker text is kept as read and marked Different.
        Assert.Equal(("NXA5CEG0O21", StickerMatch.Different), (other.Value, other.Match));
    }
}
