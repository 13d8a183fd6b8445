namespace GarmeLin.Core;

/// <summary>Отчёт по снимку: каждый раздел строится один раз, советы добавляют сами разделы.</summary>
public static class Analyzer
{
    public static Report Analyze(RawSnapshot snap, CpuDatabase cpuDb, WifiDatabase wifiDb, ModelDatabase models)
    {
        var kind = Device.Of(snap);
        var report = new Report { IsAdmin = snap.IsAdmin, TakenAtUtc = snap.TakenAtUtc, Kind = kind.Kind };
        var cpu = snap.Get(@"root\cimv2", "Win32_Processor")?.Rows.FirstOrDefault();
        var c = new Ctx
        {
            S = snap, Report = report, KindInfo = kind,
            Cpu = cpuDb.Find((cpu != null ? Text.Get(cpu, "Name") : null) ?? ""),
            Wifi = wifiDb, Models = models,
        };
        // This order is the order of sections and of advice in the report: the machine first
        // ("system" names it in the header), its parts, what spans them, then upgrades and the
        // manual checks the other sections point to.
        Func<Ctx, Section>[] builders =
        [
            SystemSection.Build, CpuSection.Build, MemorySection.Build, GpuSection.Build,
            DisplaySection.Build, DiskSection.Build, BatterySection.Build, CoolingSection.Build,
            NetworkSection.Build, DevicesSection.Build, SecuritySection.Build, EventsSection.Build,
            UpgradeSection.Build, ManualSection.Build,
        ];
        foreach (var build in builders)
            report.Sections.Add(build(c));
        return report;
    }
}
