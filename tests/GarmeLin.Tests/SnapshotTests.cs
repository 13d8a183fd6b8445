/*
 * Covers the raw snapshot: a JSON round trip with every part filled, and MaskPrivate hiding names,
 * serials, keys and tenants both as whole values and inside longer strings. It also covers parsing
 * of processor core records, and how Device.Of reads the device kind and whether the battery
 * belongs to the machine. Sample sets one row for each WMI class and fills every optional section,
 * so a field that fails to serialise or to be masked shows up in the first two tests. Masked
 * values read back as СКРЫТО, while placeholders and values that are not private stay.
 */
using GarmeLin.Core;
using Xunit;

namespace GarmeLin.Tests;

public class SnapshotTests
{
    /// <summary>
    /// Wraps one row as a successful WMI result.
    /// </summary>
    static WmiResult Row(Dictionary<string, string> row) => new() { Rows = [row] };

    static RawSnapshot Sample()
    {
        // The capture time is in UTC, and the other times in the sample are derived from it.
        var s = new RawSnapshot { TakenAtUtc = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc), IsAdmin = true };
        s.Wmi[RawSnapshot.Key(Collector.Cimv2, "Win32_ComputerSystem")] = Row(new()
        {
            ["Name"] = "DESK-PETROV", ["Caption"] = "DESK-PETROV", ["UserName"] = @"HOME\petrov", ["Domain"] = "acme.local", ["Model"] = "X515",
        });
        s.Wmi[RawSnapshot.Key(Collector.Cimv2, "Win32_BIOS")] = Row(new() { ["SerialNumber"] = "PF2ABCDE" });
        s.Wmi[RawSnapshot.Key(Collector.Cimv2, "Win32_BaseBoard")] = Row(new() { ["SerialNumber"] = "To be filled by O.E.M." });
        s.Wmi[RawSnapshot.Key(Collector.Cimv2, "Win32_ComputerSystemProduct")] = Row(new() { ["IdentifyingNumber"] = "ID77", ["UUID"] = "4C4C4544-0042" });
        s.Wmi[RawSnapshot.Key(Collector.Cimv2, "SoftwareLicensingService")] = Row(new() { ["OA3xOriginalProductKey"] = "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE" });
        s.Wmi[RawSnapshot.Key(Collector.Storage, "MSFT_PhysicalDisk")] = Row(new() { ["SerialNumber"] = "S4EWNX0R123", ["BusType"] = "17",
            ["ObjectId"] = @"{1}\\DESK-PETROV\root/Microsoft/Windows/Storage/Providers_v2\SPACES_PhysicalDisk.ObjectId=""{1}:PD:{2}""" });
        // A class that failed with access denied, so the round trip has to keep errors as well as
        // rows.
        s.Wmi[RawSnapshot.Key(Collector.Tpm, "Win32_Tpm")] = new WmiResult { Error = "AccessDenied" };
        s.BatteryReportXml = "<Batteries><Battery><Id>DELL 7FHHV</Id><SerialNumber>9087</SerialNumber></Battery></Batteries>";
        s.Org = new OrgBinding { CloudJoins = 1, CloudTenants = ["Acme Corp"], AutopilotTenant = "acme.onmicrosoft.com",
            Enrollments = [new Enrollment { Provider = "MS DM Server", State = 1 }] };
        s.Cores = [new CoreInfo { EfficiencyClass = 1, Threads = 2, Logical = [0, 1] }];
        s.Events = [new EventInfo { Provider = "Microsoft-Windows-Kernel-Power", Id = 41, TimeUtc = s.TakenAtUtc, Data = { ["BugcheckCode"] = "0" } }];
        s.Monitors = [new MonitorEdid { Instance = @"DISPLAY\AUO\1_0", EdidBase64 = "AP///w==" }];
        s.GpuRegistry = [new GpuRegistryInfo { MatchingDeviceId = @"PCI\VEN_10DE", MemorySizeBytes = 4L << 30 }];
        // D: maps to null, so the round trip has to keep a null entry rather than drop it.
        s.BitLockerShell = new() { ["C:"] = 1, ["D:"] = null };
        s.FirmwareType = 2;
        s.LoadStartedUtc = s.TakenAtUtc.AddHours(-1);
        s.Manual = new() { ["usb"] = new ManualResult { Ok = true, TimeUtc = s.TakenAtUtc } };
        s.BatteryRun = new BatteryRunResult { Seconds = 300, AvgMw = 9000, FullMwh = 45000, OnBattery = true };
        s.LoadTest = new LoadTestResult { PlannedSec = 60, Samples = [new LoadSample { T = 1, PMhz = 3000 }] };
        s.SurfaceScans = [new SurfaceScanResult { Disk = 0, SizeBytes = 10, ScannedBytes = 10 }];
        return s;
    }

    [Fact]
    public void SnapshotSurvivesJson()
    {
        var s = Sample();
        var back = RawSnapshot.FromJson(s.ToJson());
        // Serialising the read-back copy again must give the same text, so nothing is lost on the
        // way.
        Assert.Equal(s.ToJson(), back.ToJson());
        Assert.Equal("X515", back.Get(@"root\CIMV2", "Win32_ComputerSystem")!.Rows[0]["Model"]);
        Assert.Equal("AccessDenied", back.Get(Collector.Tpm, "Win32_Tpm")!.Error);
        // The UTC kind of the capture time survives the round trip.
        Assert.Equal(DateTimeKind.Utc, back.TakenAtUtc.Kind);
        Assert.Null(back.BitLockerShell!["D:"]);
    }

    [Fact]
    public void MaskPrivateLeavesNoPrivateValue()
    {
        // Masking works on a copy read back from JSON.
        var s = RawSnapshot.FromJson(Sample().ToJson());
        // An EDID with the panel serial as a number (bytes 12–15) and as text (tag 0xFF).
        var edid = new byte[128];
        BitConverter.GetBytes(0x01020304u).CopyTo(edid, 12);
        // The descriptor starts at byte 54; its byte 3 holds the tag and its text begins at byte
        // 5.
        edid[54 + 3] = 0xFF;
        System.Text.Encoding.ASCII.GetBytes("PNL55501\n").CopyTo(edid, 54 + 5);
        s.Monitors = [new MonitorEdid { Instance = "DISPLAY\\X_0", EdidBase64 = Convert.ToBase64String(edid) }];
        s.MaskPrivate();
        var masked = Convert.FromBase64String(s.Monitors[0].EdidBase64);
        // Both the numeric serial and the text serial are wiped.
        Assert.Equal(0u, BitConverter.ToUInt32(masked, 12));
        Assert.DoesNotContain("PNL55501", System.Text.Encoding.ASCII.GetString(masked));
        s.Monitors = null;
        var json = s.ToJson();
        // The list covers host, user, domain and tenant names in both cases, the BIOS and product
        // serials, the UUID, the product key, the disk serial and the battery serial.
        foreach (var v in new[] { "DESK-PETROV", "petrov", "acme", "Acme", "PF2ABCDE", "ID77", "4C4C4544", "AAAAA", "S4EWNX0R123", "9087" })
            Assert.DoesNotContain(v, json);
        var back = RawSnapshot.FromJson(json);
        Assert.Equal("СКРЫТО", back.Get(Collector.Cimv2, "Win32_BIOS")!.Rows[0]["SerialNumber"]);
        Assert.Equal("СКРЫТО", back.Get(Collector.Cimv2, "SoftwareLicensingService")!.Rows[0]["OA3xOriginalProductKey"]);
        Assert.Equal(["СКРЫТО"], back.Org!.CloudTenants);
        Assert.Contains("<SerialNumber>СКРЫТО</SerialNumber>", back.BatteryReportXml);
        // What is not private, and a placeholder that only says the serial is missing, stay.
        Assert.Equal("X515", back.Get(Collector.Cimv2, "Win32_ComputerSystem")!.Rows[0]["Model"]);
        Assert.Equal("To be filled by O.E.M.", back.Get(Collector.Cimv2, "Win32_BaseBoard")!.Rows[0]["SerialNumber"]);
    }

    [Fact]
    public void MaskPrivateReplacesNameAndSerialsInsideOtherValues()
    {
        // Starts from the laptop capture so the analyzer can run before and after masking.
        var s = ReportTests.Laptop();
        s.Get(Collector.Cimv2, "Win32_ComputerSystem")!.Rows[0]["Name"] = "WS-IVANOVA";
        // The battery serial also begins this device id, so it must be replaced inside the string.
        s.Get(Collector.Cimv2, "Win32_Battery")!.Rows[0]["DeviceID"] = "9087LGC01AV423";
        s.BatteryReportXml = s.BatteryReportXml!.Replace("</Id>", "</Id><SerialNumber>9087</SerialNumber>");
        s.Wmi[RawSnapshot.Key(Collector.Storage, "MSFT_PhysicalDisk")] = Row(new() { ["BusType"] = "7", ["SerialNumber"] = "AA04012700017594",
            ["UniqueId"] = @"USBSTOR\DISK&VEN_KINGSTON\AA04012700017594&0:WS-IVANOVA" });
        s.Wmi[RawSnapshot.Key(Collector.Cimv2, "Win32_PnPEntity")] = Row(new() { ["PNPDeviceID"] = @"USBSTOR\DISK&VEN_KINGSTON\AA04012700017594&0" });
        var grades = ReportTests.Analyze(s).Sections.Select(x => x.Grade).ToList();

        s.MaskPrivate();
        var json = s.ToJson();
        foreach (var v in new[] { "WS-IVANOVA", "9087", "AA04012700017594" })
            Assert.DoesNotContain(v, json);
        var back = RawSnapshot.FromJson(json);
        // Only the serial part is replaced, and the rest of the id stays readable.
        Assert.Equal(@"USBSTOR\DISK&VEN_KINGSTON\СКРЫТО&0", back.Get(Collector.Cimv2, "Win32_PnPEntity")!.Rows[0]["PNPDeviceID"]);
        Assert.Equal("СКРЫТОLGC01AV423", back.Get(Collector.Cimv2, "Win32_Battery")!.Rows[0]["DeviceID"]);
        // Masking must not change the grade of any section.
        Assert.Equal(grades, ReportTests.Analyze(back).Sections.Select(x => x.Grade));
    }

    /// <summary>One SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX record with one group.</summary>
    static byte[] Record(int relationship, byte efficiencyClass, ulong mask)
    {
        // Puts the relationship at byte 0, the record size 48 at byte 4, the efficiency class at
        // byte 9, a group count of 1 at byte 30 and the 64-bit affinity mask at byte 32.
        var b = new byte[48];
        BitConverter.GetBytes(relationship).CopyTo(b, 0);
        BitConverter.GetBytes(48).CopyTo(b, 4);
        b[9] = efficiencyClass;
        BitConverter.GetBytes((ushort)1).CopyTo(b, 30);
        BitConverter.GetBytes(mask).CopyTo(b, 32);
        return b;
    }

    [Fact]
    public void ParseCoresSplitsPAndECores()
    {
        // Five records: P-cores on mask bits 0–1 and 2–3, one record with relationship 2, and
        // E-cores on bits 4 and 5. The relationship-2 record is not counted, giving four cores;
        // each core takes its thread count from the set bits and its Logical list from their
        // positions.
        byte[] bytes = [.. Record(0, 1, 0b11), .. Record(0, 1, 0b1100), .. Record(2, 0, 0xFF), .. Record(0, 0, 1 << 4), .. Record(0, 0, 1 << 5)];
        var cores = Collector.ParseCores(bytes);
        Assert.Equal(4, cores.Count);
        var p = cores.Where(c => c.EfficiencyClass == 1).ToList();
        var e = cores.Where(c => c.EfficiencyClass == 0).ToList();
        Assert.Equal([2, 2], p.Select(c => c.Threads));
        Assert.Equal([2, 3], p[1].Logical!);
        Assert.Equal([[4], [5]], e.Select(c => c.Logical!));
    }

    [Fact]
    public void DeviceOfReadsChassisSystemTypeAndBattery()
    {
        var s = new RawSnapshot();
        // These chassis and system type values give Desktop.
        s.Wmi[RawSnapshot.Key(Collector.Cimv2, "Win32_SystemEnclosure")] = Row(new() { ["ChassisTypes"] = "3" });
        s.Wmi[RawSnapshot.Key(Collector.Cimv2, "Win32_ComputerSystem")] = Row(new() { ["PCSystemType"] = "1" });
        s.Wmi[RawSnapshot.Key(Collector.Cimv2, "Win32_Battery")] = Row(new() { ["Name"] = "APC Back-UPS 650", ["PNPDeviceID"] = @"USB\VID_051D" });
        // A UPS battery does not make a desktop a laptop.
        Assert.Equal((DeviceKind.Desktop, false), Device.Of(s));
        // An ACPI battery id counts as the machine's own battery while the USB one above does not;
        // the kind stays Desktop either way.
        s.Wmi[RawSnapshot.Key(Collector.Cimv2, "Win32_Battery")] = Row(new() { ["Name"] = "DELL 7FHHV", ["PNPDeviceID"] = @"ACPI\PNP0C0A\1" });
        Assert.Equal((DeviceKind.Desktop, true), Device.Of(s));
    }
}
