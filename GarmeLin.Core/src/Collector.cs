/*
 * Builds one RawSnapshot of the machine's hardware, OS and management state. It first runs every
 * WMI query in the Queries table, then runs a fixed sequence of native-API, registry, shell and
 * external-process readers. Most of those readers sit in their own try block, so a failure leaves
 * an error message or null on the snapshot instead of ending the collection. Order matters: the
 * EDID, PCI-link and disk-log readers work from rows the WMI loop has already stored. Progress is
 * reported through one shared done counter that every stage advances.
 */
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Win32;

namespace GarmeLin.Core;

public static partial class Collector
{
    /// <summary>
    /// The Tpm and BitLocker strings are compared by value in Collect, so the literal namespaces in
    /// Queries that spell the same text still trigger the non-admin skip.
    /// </summary>
    public const string Cimv2 = @"root\cimv2";
    public const string Wmi = @"root\wmi";
    public const string Storage = @"root\Microsoft\Windows\Storage";
    public const string StandardCimv2 = @"root\StandardCimv2";
    public const string Tpm = @"root\cimv2\Security\MicrosoftTpm";
    public const string BitLocker = @"root\cimv2\Security\MicrosoftVolumeEncryption";

    /// <summary>
    /// Passed to GetLogicalProcessorInformationEx to request per-core records, and reused in
    /// ParseCores to keep only records of that relationship.
    /// </summary>
    private const int RelationProcessorCore = 0;

    /// <summary>
    /// SetLastError is needed so Marshal.GetLastWin32Error in ReadCores returns this call's error
    /// code.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(
        int relationship, nint buffer, ref uint length);

    /// <summary>
    /// Collect uses only the boolean result; when it is false the firmware type stays null.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool GetFirmwareType(out int firmwareType);

    /// <summary>Имя этапа для строки прогресса.</summary>
    private static string StageName(string cls) => cls switch
    {
        "Win32_Processor" => L.T("процессор"),
        "Win32_PhysicalMemoryArray" or "Win32_PhysicalMemory" => L.T("память"),
        "Win32_VideoController" => L.T("видеокарты"),
        "MSFT_PhysicalDisk" or "MSFT_StorageReliabilityCounter" or
            "MSFT_Disk" or "MSFT_Partition" => L.T("диски"),
        _ when cls.StartsWith("WmiMonitor") => L.T("экран"),
        "MSFT_NetAdapter" => L.T("сеть"),
        "Win32_PnPEntity" or "Win32_USBController" => L.T("устройства и разъёмы"),
        "SoftwareLicensingService" or "SoftwareLicensingProduct" => L.T("активация Windows"),
        "Win32_Tpm" or "Win32_EncryptableVolume" => L.T("безопасность"),
        _ when cls.StartsWith("Battery") || cls == "Win32_Battery" => L.T("батарея"),
        "Win32_PerfFormattedData_Counters_ThermalZoneInformation" => L.T("датчики температуры"),
        _ => L.T("сведения о компьютере"),
    };

    /// <summary>
    /// Returns a snapshot even when many stages fail, because those stages store an error or null.
    /// The WMI loop, IsAdmin, LoadMark.Read and Sensors.ReadNvidiaSmi have no try here, so
    /// exceptions from them leave Collect.
    /// </summary>
    public static RawSnapshot Collect(IProgress<CollectProgress>? progress = null)
    {
        // The 10 extra stages are the Step calls after the loop. With the current 29 queries,
        // total is 39, and the last Step reports 38 of 39.
        int total = Queries.Length + 10; // табличные + нативные/внешние этапы ниже
        int done = 0;
        // Reports the current count and then increments it, so the first report is 0 of total.
        void Step(string stage) => progress?.Report(new CollectProgress(done++, total, stage));

        // Admin status is read once and then decides, for every query, whether the TPM and
        // encryption namespaces are queried at all.
        var snap = new RawSnapshot { TakenAtUtc = DateTime.UtcNow, IsAdmin = IsAdmin() };
        foreach (var q in Queries)
        {
            Step(StageName(q.Cls));
            // Without admin rights, queries in those two namespaces are not run and get an
            // AccessDenied placeholder. Any other pair of namespace and class is stored under
            // RawSnapshot.Key, so a repeated pair would overwrite the earlier result.
            snap.Wmi[RawSnapshot.Key(q.Ns, q.Cls)] =
                !snap.IsAdmin &&
                (q.Ns == Tpm || q.Ns == BitLocker)
                    ? new WmiResult { Error = "AccessDenied" }
                    : QueryWmi(q);
        }

        Step(L.T("ядра процессора"));
        // The core and battery stages keep the exception message, while the video-memory, EDID and
        // encryption stages store only null.
        try { snap.Cores = ReadCores(); }
        catch (Exception ex) { snap.CoresError = ex.Message; }

        Step(L.T("видеопамять"));
        try { snap.GpuRegistry = ReadGpuRegistry(); }
        catch (Exception) { snap.GpuRegistry = null; }

        Step(L.T("отчёт о батарее"));
        try { snap.BatteryReportXml = ReadBatteryReport(); }
        catch (Exception ex) { snap.BatteryReportError = ex.Message; }

        Step(L.T("код матрицы экрана"));
        // Depends on the WmiMonitorID result stored by the loop above. If that query returned no
        // rows, the list is empty rather than null.
        try { snap.Monitors = ReadEdids(snap.Get(Wmi, "WmiMonitorID")); }
        catch (Exception) { snap.Monitors = null; }

        Step(L.T("журналы ошибок Windows"));
        try { snap.Events = EventCollector.Read(); }
        catch (Exception ex) { snap.EventsError = ex.Message; }

        // Граница сеанса тестов: из метки (см. LoadMark).
        if (LoadMark.Read(AppContext.BaseDirectory) is var (started, alive))
        {
            // These fields are set only when LoadMark.Read returns a pair; otherwise they keep
            // their defaults.
            snap.LoadStartedUtc = started;
            snap.LoadAliveUtc = alive;
        }

        Step(L.T("режим загрузки"));
        try
        {
            // Both values are set independently. If the registry read throws after this line, the
            // firmware type is kept and Secure Boot stays unset.
            snap.FirmwareType = GetFirmwareType(out var fw) ? fw : null;
            using var sb = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            // Only a DWORD value counts. A missing key, a missing value or another value type
            // gives null.
            snap.SecureBootEnabled = sb?.GetValue("UEFISecureBootEnabled") is int v ? v : null;
        }
        catch (Exception) { }

        Step(L.T("температура видеокарты NVIDIA"));
        // Unlike the neighbouring stages, this call has no try here.
        snap.NvidiaSmi = Sensors.ReadNvidiaSmi();

        Step(L.T("шифрование дисков"));
        try { snap.BitLockerShell = ReadBitLockerShell(); }
        catch (Exception) { snap.BitLockerShell = null; }

        // The display-link and PCI-link reads have no Step of their own, so their time is counted
        // within the encryption stage.
        try { snap.DisplayLinks = DisplayLinks.Read(); }
        catch (Exception) { snap.DisplayLinks = null; }

        try
        {
            // Gathers the PNPDeviceID of each video controller, followed by the IDs of the
            // controllers DiskSection.NvmeControllers picks, into one array for PciLinks.Read.
            snap.PciLinks = PciLinks.Read(
                [.. (snap.Get(Cimv2, "Win32_VideoController")?.Rows ?? [])
                    .Select(r => Text.Get(r, "PNPDeviceID"))
                    .Concat(DiskSection.NvmeControllers(snap)
                    .Select(r => Text.Get(r, "PNPDeviceID")))]);
        }
        catch (Exception) { snap.PciLinks = null; }

        Step(L.T("журнал здоровья дисков"));
        try
        {
            // Starts as an empty list, so "no matching disks" (empty) differs from "reading
            // failed" (null from the catch).
            snap.NvmeLogs = [];
            foreach (var d in snap.Get(Storage, "MSFT_PhysicalDisk")?.Rows ?? [])
            {
                // Only disks whose BusType parses to 17 are read; other rows are skipped.
                if (Text.Int(Text.Get(d, "BusType")) != 17) continue;
                // A DeviceId that does not parse as an int skips the disk, because NvmeHealth.Read
                // needs the number.
                if (Text.Int(Text.Get(d, "DeviceId")) is not int n) continue;
                var log = NvmeHealth.Read(n);
                // Disks for which the reader returns null add nothing, so the list can be shorter
                // than the number of matching disks.
                if (log != null) snap.NvmeLogs.Add(log);
            }
        }
        catch (Exception) { snap.NvmeLogs = null; }

        Step(L.T("привязка к организации"));
        // A failure still yields an OrgBinding, with only Error set, so the Org field is never
        // null after this stage.
        try { snap.Org = ReadOrg(); }
        catch (Exception ex) { snap.Org = new OrgBinding { Error = ex.Message }; }

        // The final report uses total directly, because the Step counter stops one short of it.
        progress?.Report(new CollectProgress(total, total, L.T("готово")));
        return snap;
    }

    public static bool IsAdmin()
    {
        // Checks whether the current process token is in the built-in Administrators role.
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Приводит значение WMI к отображаемой строке.</summary>
    private static string? ToText(object? v) => v switch
    {
        null => null,
        string s => s,
        Array a => string.Join(",", a.Cast<object>()
            .Select(x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture))),
        _ => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture),
    };

    // ---- ядра процессора (P-ядра / E-ядра) -------------------------------

    private static List<CoreInfo> ReadCores()
    {
        uint len = 0;
        // The first call passes no buffer and only fills len with the size it needs, so its return
        // value is ignored here.
        GetLogicalProcessorInformationEx(RelationProcessorCore, nint.Zero, ref len);
        if (len == 0) throw new Problem(L.T("Windows не вернула размер данных о ядрах."));

        // The buffer is freed in finally, so it is released even when the second call fails and
        // Problem is thrown.
        nint buf = Marshal.AllocHGlobal((int)len);
        try
        {
            if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buf, ref len))
                throw new Problem(L.T("Ошибка Windows ") + Marshal.GetLastWin32Error());
            // The data is copied into a managed array so that ParseCores can be run on plain bytes
            // without native memory.
            var bytes = new byte[len];
            Marshal.Copy(buf, bytes, 0, (int)len);
            return ParseCores(bytes);
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>Запись структуры ядра: Relationship(i32) Size(i32) Flags(u8)
    /// EfficiencyClass(u8) Reserved(20) GroupCount(u16) затем GROUP_AFFINITY.</summary>
    internal static List<CoreInfo> ParseCores(byte[] bytes)
    {
        var cores = new List<CoreInfo>();
        int pos = 0;
        // Each record starts with an 8-byte header of Relationship and Size. The loop stops when
        // no full header remains.
        while (pos + 8 <= bytes.Length)
        {
            int rel = BitConverter.ToInt32(bytes, pos);
            int size = BitConverter.ToInt32(bytes, pos + 4);
            // A Size of zero or less would never move pos forward, so parsing stops there instead
            // of looping forever.
            if (size <= 0) break;
            if (rel == RelationProcessorCore)
            {
                // GroupCount sits at offset 30, after the two ints, Flags, EfficiencyClass and 20
                // reserved bytes. The affinity entries start at 32 and are 16 bytes apart.
                int groups = BitConverter.ToUInt16(bytes, pos + 30);
                int threads = 0;
                var logical = new List<int>();
                for (int g = 0; g < groups; g++)
                {
                    // The first 8 bytes of each affinity entry are the mask. For example, a mask
                    // of 0b1100 adds 2 threads and, in group 0, the logical indexes 2 and 3.
                    ulong mask = BitConverter.ToUInt64(bytes, pos + 32 + g * 16);
                    threads += System.Numerics.BitOperations.PopCount(mask);
                    // Logical lists bit indexes from the first group only, while Threads counts
                    // bits from every group.
                    if (g == 0)
                        for (int b = 0; b < 64; b++)
                            if ((mask & (1UL << b)) != 0) logical.Add(b);
                }
                cores.Add(new CoreInfo
                {
                    EfficiencyClass = bytes[pos + 9],
                    Threads = threads,
                    Logical = logical,
                });
            }
            // Size lets the parser skip any record, including ones with a different relationship.
            pos += size;
        }
        return cores;
    }

    // ---- видеопамять через реестр ----------------------------------------

    private const string DisplayClass =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    private static List<GpuRegistryInfo> ReadGpuRegistry()
    {
        var result = new List<GpuRegistryInfo>();
        // When the class key is absent, the result is an empty list, not null.
        using var cls = Registry.LocalMachine.OpenSubKey(DisplayClass);
        if (cls == null) return result;

        // Only subkeys whose names are all digits are read; other names are skipped.
        foreach (var name in cls.GetSubKeyNames().Where(n => n.All(char.IsDigit)))
        {
            try
            {
                using var k = cls.OpenSubKey(name);
                if (k == null) continue;

                result.Add(new GpuRegistryInfo
                {
                    DriverDesc = k.GetValue("DriverDesc") as string,
                    MatchingDeviceId = k.GetValue("MatchingDeviceId") as string,
                    MemorySizeBytes = ReadMemorySize(k),
                });
            }
            catch (System.Security.SecurityException) { }
        }
        return result;
    }

    /// <summary>
    /// The 64-bit value is preferred, stored as a QWORD or as binary of at least 8 bytes. Only then
    /// does it fall back to the 32-bit one.
    /// </summary>
    private static long? ReadMemorySize(RegistryKey k)
    {
        // драйвер пишет 64-битное значение; 32-битное — урезано до 4 ГБ
        if (k.GetValue("HardwareInformation.qwMemorySize") is long q) return q;
        if (k.GetValue("HardwareInformation.qwMemorySize") is byte[] bq && bq.Length >= 8)
            return BitConverter.ToInt64(bq, 0);

        // A DWORD comes back as a signed int, so it is reinterpreted as unsigned: -1 becomes
        // 4294967295 instead of a negative size.
        if (k.GetValue("HardwareInformation.MemorySize") is int m)
            return unchecked((uint)m);
        if (k.GetValue("HardwareInformation.MemorySize") is byte[] bm && bm.Length >= 4)
            return BitConverter.ToUInt32(bm, 0);

        return null;
    }

    // ---- отчёт о батарее: XML прямо из powercfg ---------------------------

    /// <summary>Утилита сама пишет отчёт в /xml /output; проще читать файл, чем
    /// ловить его в stdout.</summary>
    private static string ReadBatteryReport()
    {
        // A GUID in "N" format gives a unique file name, so parallel runs do not overwrite each
        // other's report.
        string path = Path.Combine(Path.GetTempPath(),
            "GarmeLin_battery_" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "powercfg.exe"),
                Arguments = $"/batteryreport /xml /output \"{path}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = System.Diagnostics.Process.Start(psi)
                ?? throw new Problem(L.T("powercfg не запустился."));
            // Both redirected streams are drained before waiting, so the child cannot block on a
            // full pipe. Their text is discarded.
            p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            // On timeout the process is killed before throwing. The finally block still tries to
            // delete the file.
            if (!p.WaitForExit(30_000)) { p.Kill(); throw new Problem(L.T("powercfg не ответил за 30 секунд.")); }
            // The exit code is reported only when no file appeared; a file that exists is parsed
            // whatever the exit code is.
            if (!File.Exists(path))
                throw new Problem(L.T("powercfg не создал отчёт (код ") + p.ExitCode + ").");
            var doc = XDocument.Load(path);
            // Matches by local name so that any XML namespace is ignored. It returns the first
            // Batteries element, or an empty one when there is none.
            return doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Batteries")
                      ?.ToString() ?? "<Batteries />";
        }
        finally
        {
            // Deletion errors are swallowed so that they cannot hide the result or the original
            // exception.
            try { File.Delete(path); } catch { /* временный файл */ }
        }
    }

    // ---- EDID мониторов из реестра ----------------------------------------

    private static List<MonitorEdid> ReadEdids(WmiResult? monitors)
    {
        var list = new List<MonitorEdid>();
        foreach (var row in monitors?.Rows ?? [])
        {
            string? instance = row.GetValueOrDefault("InstanceName");
            if (string.IsNullOrEmpty(instance)) continue;

            // WMI даёт имя экземпляра с хвостом "_0"; ключ реестра — без него
            string key = instance.EndsWith("_0")
                ? instance[..^2]
                : instance;
            try
            {
                using var dp = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Enum\" + key + @"\Device Parameters");
                // Rows with a missing key, a non-binary value or fewer than 128 bytes, the size of
                // a base EDID block, are skipped.
                if (dp?.GetValue("EDID") is not byte[] b || b.Length < 128) continue;
                list.Add(new MonitorEdid
                {
                    Instance = instance,
                    EdidBase64 = Convert.ToBase64String(b),
                });
            }
            catch (System.Security.SecurityException) { }
        }
        return list;
    }

    // ---- привязка к организации ------------------------------------------

    private static OrgBinding ReadOrg()
    {
        var b = new OrgBinding();
        // Counts the join subkeys; it is 0 when the key does not exist.
        using (var join = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo"))
            b.CloudJoins = join?.GetSubKeyNames().Length ?? 0;

        using (var tenants = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\TenantInfo"))
            foreach (var t in tenants?.GetSubKeyNames() ?? [])
            {
                // The loop runs only when tenants is not null, which makes the null-forgiving
                // operator hold. Tenant names that are blank after trimming are skipped.
                using var k = tenants!.OpenSubKey(t);
                if (k?.GetValue("DisplayName") is string name && name.Trim().Length > 0)
                    b.CloudTenants.Add(name.Trim());
            }

        // Unlike the tenant loop, each enrollment subkey has its own try. A denied subkey only
        // increments Unreadable and does not fail the whole binding.
        using (var enr = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Enrollments"))
            foreach (var e in enr?.GetSubKeyNames() ?? [])
                try
                {
                    using var k = enr!.OpenSubKey(e);
                    // пустого провайдера в список не записываем
                    if (k?.GetValue("ProviderID") is not string prov
                        || prov.Trim().Length == 0) continue;
                    b.Enrollments.Add(new Enrollment
                    {
                        Provider = prov.Trim(),
                        State = k.GetValue("EnrollmentState") as int?,
                        Type = k.GetValue("EnrollmentType") as int?,
                    });
                }
                catch (System.Security.SecurityException) { b.Unreadable++; }
                catch (UnauthorizedAccessException) { b.Unreadable++; }

        using (var ap = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Provisioning\Diagnostics\AutoPilot"))
            if (ap?.GetValue("CloudAssignedTenantDomain") is string t && t.Trim().Length > 0)
                b.AutopilotTenant = t.Trim();

        // Each listed path is added if it exists as either a file or a folder.
        foreach (var p in TheftAgentPaths())
            if (File.Exists(p) || Directory.Exists(p)) b.TheftAgent.Add(p);
        // A service counts when its key under Services exists. It is added with a "service:"
        // prefix so it can be told apart from file paths.
        foreach (var sn in new[] { "rpcnet", "rpcnetp" })
            using (var sk = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + sn))
                if (sk != null) b.TheftAgent.Add("service:" + sn);

        return b;
    }

    private static IEnumerable<string> TheftAgentPaths()
    {
        // Yields the two executable names under both system folders, four paths in all, before the
        // folder paths below.
        string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        foreach (var dir in new[] { "System32", "SysWOW64" })
            foreach (var f in new[] { "rpcnet.exe", "rpcnetp.exe" })
                yield return Path.Combine(win, dir, f);
        // Empty folder paths are dropped, and Distinct keeps a single entry when both
        // program-files paths resolve to the same folder.
        foreach (var pf in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        }.Where(p => p.Length > 0).Distinct())
            yield return Path.Combine(pf, "Absolute Software");
    }

    // ---- BitLocker через Shell -------------------------------------------

    /// <summary>Shell может не откликаться, и запрос зависает: тогда диск
    /// просто остаётся неопределённым вместо поспешного вывода
    /// «шифрование выключено».</summary>
    private static Dictionary<string, int?>? ReadBitLockerShell()
    {
        // The dictionary is shared with the worker thread, which can keep writing after Join times
        // out. That is why every access is locked.
        var result = new Dictionary<string, int?>();
        var t = new Thread(() =>
        {
            // When the ProgID is not registered, the thread ends at once and an empty dictionary
            // is returned.
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType == null) return;
            dynamic shell = Activator.CreateInstance(shellType)!;
            if (shell == null) return;
            foreach (var drive in DriveInfo.GetDrives().Where(
                d => d.DriveType == DriveType.Fixed))
            {
                // "C:\" becomes "C:", which is the key format of the result.
                string letter = drive.Name.TrimEnd('\\');
                try
                {
                    object? pc = shell.NameSpace(drive.Name).Self
                        .ExtendedProperty("System.Volume.BitLockerProtection");
                    // Non-integer property values are stored as null, which means "unknown" for
                    // that drive.
                    lock (result) result[letter] = pc is int i ? i : null;
                }
                catch { lock (result) result[letter] = null; }
            }
        });
        // The apartment must be set before Start. The shell object is created on this STA thread.
        t.SetApartmentState(ApartmentState.STA);
        // As a background thread, a hung shell call does not keep the process alive after the main
        // code exits.
        t.IsBackground = true;
        t.Start();
        t.Join(15_000); // STA и shell могут зависнуть; ждать бесконечно нельзя
        // Returns a copy, so later writes by a still-running worker do not change what the caller
        // holds. Drives not reached before the timeout are simply absent.
        lock (result) return new Dictionary<string, int?>(result);
    }

    /// <summary>
    /// Each query gives a namespace, a class, an optional column list (default "*") and an optional
    /// filter, and all of them go to QueryWmi. The order of Queries is the order of the progress
    /// stages, and its length sets part of Collect's total.
    /// </summary>
    public sealed record WmiQuery(
        string Ns, string Cls, string Columns = "*", string? Where = null);

    /// <summary>Таблица запросов инвентаризации.</summary>
    public static readonly WmiQuery[] Queries =
    [
        new("root\\cimv2", "Win32_ComputerSystem"),
        new("root\\cimv2", "Win32_ComputerSystemProduct"),
        new("root\\cimv2", "Win32_BaseBoard"),
        new("root\\cimv2", "Win32_SystemEnclosure", "ChassisTypes"),
        new("root\\cimv2", "Win32_BIOS"),
        new("root\\cimv2", "Win32_OperatingSystem"),
        new("root\\cimv2", "Win32_Processor"),
        new("root\\cimv2", "Win32_PhysicalMemoryArray"),
        new("root\\cimv2", "Win32_PhysicalMemory"),
        new("root\\cimv2", "Win32_VideoController"),
        new("root\\cimv2", "Win32_Battery"),
        new(Storage, "MSFT_PhysicalDisk"),
        new(Storage, "MSFT_StorageReliabilityCounter"),
        new(Storage, "MSFT_Disk", "Number,IsBoot,IsSystem"),
        new(Storage, "MSFT_Partition", "DiskNumber,DriveLetter"),
        new(Wmi, "BatteryStaticData"),
        new(Wmi, "BatteryFullChargedCapacity"),
        new(Wmi, "BatteryCycleCount"),
        new(Wmi, "WmiMonitorID"),
        new(Wmi, "WmiMonitorConnectionParams"),
        new(Wmi, "WmiMonitorBasicDisplayParams"),
        new(StandardCimv2, "MSFT_NetAdapter",
            "Name,InterfaceDescription,PnPDeviceID,PermanentAddress,Virtual,ConnectorPresent,HardwareInterface,MediaConnectState,Speed,NdisPhysicalMedium"),
        // устройства и разъёмы
        new("root\\cimv2", "Win32_USBController", "Name,PNPDeviceID,ConfigManagerErrorCode"),
        new("root\\cimv2", "Win32_PnPEntity",
            "Name,PNPClass,PNPDeviceID,ConfigManagerErrorCode,Present,Service"),
        new("root\\cimv2", "SoftwareLicensingService", "OA3xOriginalProductKey"),
        new("root\\cimv2", "SoftwareLicensingProduct",
            "Name,LicenseStatus,Description,ProductKeyChannel,GracePeriodRemaining",
            "ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL"),
        // безопасность
        new("root\\cimv2\\Security\\MicrosoftTpm", "Win32_Tpm"),
        new("root\\cimv2\\Security\\MicrosoftVolumeEncryption", "Win32_EncryptableVolume",
            "DriveLetter,ProtectionStatus,ConversionStatus,VolumeType"),
        // температура, если таблица есть
        new("root\\cimv2", "Win32_PerfFormattedData_Counters_ThermalZoneInformation",
            "Name,Temperature,PercentPassiveLimit,ThrottleReasons"),
    ];
}
